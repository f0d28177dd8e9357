/*
 * Registers one custom product kind and its products with the game through S1API, then keeps the
 * game's product list, customer orders, deal offers and packaging station pieces in line with
 * them. Init gives each product its ID and hooks BuildAll to pre-load. BuildAll picks a game
 * product to borrow visual representations from, gathers the packaging, and builds each product
 * along with its presentation and packaging-content profiles. Update is called repeatedly: it runs
 * the once-per-save unlisting in Tidy and retries adding the kind's Product Manager section,
 * rendering its icon off-screen. Patch installs Harmony hooks for orders, offers and station
 * physics, and static flags carry state between all these calls.
 */
using System;
using System.Collections.Generic;
using ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using S1API.Items;
using S1API.Products;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DordeTia;

internal static class LabProducts
{
    /// <summary>
    /// Assigned in Init before BuildAll is hooked, so every build sees it; Update does no metadata
    /// work while it is still null.
    /// </summary>
    public static ProductKind Kind;
    /// <summary>
    /// Set only after a whole build pass completes, so later pre-load events return at once; a pass
    /// that fails early leaves it false and the next load tries again.
    /// </summary>
    private static bool _built;
    /// <summary>
    /// Presentation and packaging-content profiles are registered on the first build pass only,
    /// even when BuildAll runs again.
    /// </summary>
    private static bool _profiles;
    private static bool _metaDone;
    /// <summary>
    /// Counts Product Manager section attempts: Update refuses once it exceeds 6, so there are at
    /// most seven attempts, spaced four seconds apart by the time in _nextMeta.
    /// </summary>
    private static int _metaTries;
    private static float _nextMeta;
    private static bool _tidied;

    /// <summary>
    /// Must run before any load: product IDs are assigned here, and BuildAll, Native and the
    /// Harmony hooks all match on them.
    /// </summary>
    public static void Init()
    {
        var def = LabHost.Def;
        foreach (var p in def.Products)
        {
            // For example, namespace "ns" and key "k" give "ns:products/k"; the colon is what
            // makes Template skip these IDs when it scans the game's own products.
            p.Id = def.Ns + ":products/" + p.Key;
        }

        // The kind ID joins the namespace and short name, and the compatibility drug type is the
        // same value that Template compares game products against.
        Kind = new ProductKindBuilder(def.Ns + ":" + def.Short)
            .WithCompatibilityDrugType(def.Compat)
            .Build();

        LabMixing.Register(def, Kind);

        // Hooked rather than called now, and guarded by _built, so the products are built once
        // even though pre-load can fire on every save loaded.
        S1API.Lifecycle.GameLifecycle.OnPreLoad += BuildAll;
        // After loading finishes, the products go to LabIcons.SaveWhenReady; on a later run
        // Profiles gets them back through LabIcons.Load and uses that icon instead of generating
        // one.
        S1API.Lifecycle.GameLifecycle.OnLoadComplete += delegate
        {
            LabIcons.SaveWhenReady(LabHost.Def.Products);
        };
    }

    /// <summary>
    /// Tries in order: a "type:" template resolved through any item of that drug type, the template
    /// string as an item ID, the first game product of the compatible drug type, and finally
    /// "ogkush"; the result can still be null.
    /// </summary>
    private static ProductDefinition Template()
    {
        var def = LabHost.Def;
        // Substring(5) drops the five characters of "type:", and the rest is parsed as a drug type
        // ignoring case; a failed parse falls through to the next attempts.
        if (!string.IsNullOrEmpty(def.Template) && def.Template.StartsWith("type:")
                                                && Enum.TryParse(def.Template.Substring(5), true, out DrugType dt))
        {
            var any = LabInv.AnyOfTypeId(dt);
            if (any != null
                && (ItemManager.GetDefinition(any) as ProductDefinition) is { } t1)
            {
                Kit.Log?.Msg(def.Title + ": products borrow from '" + any + "'.");
                return t1;
            }
        }

        if (!string.IsNullOrEmpty(def.Template)
            && (ItemManager.GetDefinition(def.Template) as ProductDefinition) is { } t0)
        {
            return t0;
        }

        try
        {
            // The registry scan is wrapped so that any failure in it only skips ahead to the fixed
            // default.
            var all = Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems();
            for (var i = 0; all != null && i < all.Count; i++)
            {
                var pd = all[i]?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                // IDs containing a colon are skipped, which excludes namespaced products such as
                // these; both drug types are cast to int because they are two different enum types
                // compared by value.
                if (pd == null || pd.ID.Contains(":") || (int)pd.DrugType != (int)def.Compat)
                {
                    continue;
                }

                // A game product is only used if the S1API lookup also resolves it, otherwise the
                // scan continues.
                if ((ItemManager.GetDefinition(pd.ID) as ProductDefinition) is { } td)
                {
                    Kit.Log?.Msg(def.Title + ": products borrow from '" + pd.ID + "'.");
                    return td;
                }
            }
        }
        catch { /* fall through */ }

        return ItemManager.GetDefinition("ogkush") as ProductDefinition;
    }

    private static void BuildAll()
    {
        if (_built)
        {
            return;
        }

        var def = LabHost.Def;
        try
        {
            // A null template returns before _built is set, so the next pre-load makes a fresh
            // attempt.
            var tpl = Template();
            if (tpl == null)
            {
                Kit.Log?.Error(def.Title + ": no game product to borrow from, so the products aren't there this time.");
                return;
            }

            // Each product accepts whichever of baggie, jar and the custom packaging resolve; any
            // that are missing are simply left out.
            var packs = new List<PackagingDefinition>();
            var baggie = ProductPopulator.GetPackaging("baggie");
            var jar = ProductPopulator.GetPackaging("jar");
            if (baggie != null)
            {
                packs.Add(baggie);
            }

            if (jar != null)
            {
                packs.Add(jar);
            }

            try
            {
                // The custom packaging is put in the game registry only when its ID is absent, so
                // reloading does not add it twice; failures here are ignored.
                if (LabPack.Def != null
                    && !Il2CppScheduleOne.Registry.ItemExists(LabPack.Def.ID))
                {
                    Singleton<Il2CppScheduleOne.Registry>.Instance.AddToRegistry(LabPack.Def);
                }
            }
            catch { }

            // When the custom packaging cannot be resolved, the warning is only logged if the
            // definition configures a pack at all.
            if (LabPack.Def != null
                && (ItemManager.GetDefinition(LabPack.Def.ID) as PackagingDefinition) is { } pk)
            {
                packs.Add(pk);
            }
            else if (def.Pack != null)
            {
                Kit.Log?.Warning(def.Title + ": the " + def.Pack.Name +
                                 " isn't ready, so products only go in baggies and jars this time.");
            }

            // Each product is built in its own try, so one failing product is logged and the rest
            // are still made.
            foreach (var p in def.Products)
            {
                try
                {
                    if (!_profiles)
                    {
                        Profiles(p);
                    }

                    // All products share the same packaging array and borrow their representations
                    // from the one template found above.
                    p.Def = CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                        .WithName(p.Name)
                        .WithDescription(p.Description ?? "")
                        .WithProductPrice(p.Price)
                        .WithProperties(p.Properties)
                        .WithLegalStatus(LegalStatus.ControlledSubstance)
                        .WithBaseAddictiveness(p.Addictiveness)
                        .WithDefaultQuality(Quality.Standard)
                        .WithValidPackaging(packs.ToArray())
                        .WithRepresentationsFrom(tpl)
                        .Build();
                }
                catch (Exception e)
                {
                    Kit.Log?.Error($"{def.Title}: {p.Name} couldn't be made ({e.Message}).");
                }
            }

            // Both flags are set once the loop ends, even if single products failed inside it;
            // only an exception outside the loop leaves them unset.
            _profiles = true;
            _built = true;
            Kit.Log?.Msg($"{def.Title}: {def.Products.Length} products ready.");
        }
        catch (Exception e)
        {
            Kit.Log?.Error(def.Title + ": the products couldn't be made (" + e.Message + ").");
        }
    }

    /// <summary>
    /// The scale is uniform: one factor on all three axes.
    /// </summary>
    private static ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale)
    {
        return new ProductPresentationTransform(pos, euler, Vector3.one * scale);
    }

    /// <summary>
    /// Registers the product's presentation profile and its baggie and jar content profiles under
    /// the namespace and product ID, and stores each one in MixLooks under the product key,
    /// replacing any earlier entry.
    /// </summary>
    private static void Profiles(ProductSpec p)
    {
        var def = LabHost.Def;

        // One factory is shared by the loose visual and both packaging contents, so all three show
        // the same model source.
        System.Func<GameObject> loose = () => LabModels.ProductSource(p);

        var pb = new ProductPresentationProfileBuilder()
            .WithLooseVisual(loose, Pose(Vector3.zero, p.Euler, p.Scale));
        // A positive StationThick is the same test Patch uses to decide whether the station piece
        // hook is installed at all.
        if (p.StationThick > 0f)
        {
            pb.WithFunctionalProductVisual(() => LabModels.StationSource(p),
                Pose(Vector3.zero, p.Euler, p.Scale));
        }

        pb.WithFunctionalProductConvexMeshColliders();
        var cachedIcon = LabIcons.Load(p);
        if (cachedIcon != null)
        {
            // The icon file is ready from an earlier run, so the saved sprite is used as it is.
            pb.WithIcon(() => cachedIcon);
        }
        else
        {
            // Without a saved icon, one is rendered from the loose visual at 512 pixels, posed
            // with the product's separate icon rotation.
            pb.WithGeneratedIconFromLooseVisual(512, true, 0.82f)
                .WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale));
        }

        var prof = pb.Build();
        ProductPresentationProfileRegistry.RegisterForProduct(def.Ns, p.Id, prof);
        MixLooks.Pres[p.Key] = prof;

        var binb = new ProductPackagingContentProfileBuilder().WithContent(loose);
        // With no baggie positions there is one placement at the origin; the rotation falls back
        // to Euler, and the scale is Scale times BagScale, so 0.5 and 0.8 give 0.4.
        foreach (var at in p.Baggie ?? new[] { Vector3.zero })
        {
            binb.AddPlacement(Pose(at, p.BagEuler ?? p.Euler, p.Scale * p.BagScale));
        }

        var bag = binb.Build();
        ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id, "baggie", bag);
        MixLooks.Bag[p.Key] = bag;

        var jarb = new ProductPackagingContentProfileBuilder().WithContent(loose);
        // The jar default is a single placement 0.02 up; jars fall back from JarEuler to Euler and
        // use BagScale too.
        foreach (var at in p.Jar ?? new[] { new Vector3(0f, 0.02f, 0f) })
        {
            jarb.AddPlacement(Pose(at, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
        }

        var jar = jarb.Build();
        ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id, "jar", jar);
        MixLooks.Jar[p.Key] = jar;
    }

    /// <summary>A finished batch of a product: the game now knows the product, so it can be listed and sold.</summary>
    public static void Made(ProductSpec p)
    {
        // DiscoverProduct is only called for a product not yet in DiscoveredProducts, so repeated
        // batches do nothing more; any failure is ignored.
        try
        {
            var pm = NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
            var d = Native(p);
            if (pm != null && d != null && !Il2CppScheduleOne.Product.ProductManager.DiscoveredProducts.Contains(d)) pm.DiscoverProduct(d.ID);
        }
        catch { }
    }

    // ------------------------------------------------------------------ which product is which

    /// The game's own product definition for a lab product: the definition the rest of the game knows it by.
    /// Found by ID in the registry.
    public static Il2CppScheduleOne.Product.ProductDefinition Native(ProductSpec p)
    {
        // A null spec or ID, or any registry exception, gives null.
        try
        {
            return p != null && p.Id != null ? Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.Product.ProductDefinition>(p.Id) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rearms only Tidy, so the next save gets its own delay and check; build and metadata flags
    /// are left as they are.
    /// </summary>
    public static void Reset()
    {
        _tidyAt = -1f;
        _tidied = false;
    }

    /// <summary>
    /// A negative value means no tidy time has been scheduled yet.
    /// </summary>
    private static float _tidyAt = -1f;

    // ------------------------------------------------------------------ a cleaner product list

    /// <summary>
    /// Products marked to be unlisted once are taken off the game's listed products, on the host, a few seconds
    /// after the save data is ready, and only once per save. The player is told, and putting them back on in the
    /// Product Manager stays up to them.
    /// </summary>
    private static void Tidy()
    {
        if (_tidied || !ElleFen.FortifyApi.DataReady)
        {
            return;
        }

        // The first call after the data is ready only schedules the tidy eight seconds later on
        // the unscaled clock, which pausing does not slow.
        if (_tidyAt < 0f)
        {
            _tidyAt = Time.unscaledTime + 8f;
            return;
        }

        if (Time.unscaledTime < _tidyAt)
        {
            return;
        }

        // Marked done before the host check, so clients stop checking as well and only the host
        // changes listings.
        _tidied = true;
        if (!ElleFen.FortifyApi.IsHost)
        {
            return;
        }

        var def = LabHost.Def;
        try
        {
            var listed = Il2CppScheduleOne.Product.ProductManager.ListedProducts;
            var pm = NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
            foreach (var p in def.Products)
            {
                if (!p.UnlistOnce)
                {
                    continue;
                }

                // The flag is kept in the save data per product key; it is set before the listing
                // check, so a product that is not listed now is never unlisted later in that save.
                var flag = "Unlisted:" + p.Key;
                if (ElleFen.FortifyApi.GetData(flag) == "1")
                {
                    continue;
                }

                ElleFen.FortifyApi.SetData(flag, "1");
                var nat = Native(p);
                var isListed = false;
                // The listed products are matched by the game definition's ID; a product with no
                // game definition counts as not listed.
                for (var i = 0; nat != null && listed != null && i < listed.Count; i++)
                {
                    if (listed[i] != null && listed[i].ID == nat.ID)
                    {
                        isListed = true;
                        break;
                    }
                }

                if (!isListed || pm == null)
                {
                    continue;
                }

                pm.SetProductListed(p.Id, false);
                ElleFen.FortifyApi.Notify(def.Title, p.Name + " aren't listed for sale any more, so customers stop asking for them. List them in your Product Manager if you want to sell them.");
                Kit.Log?.Msg(def.Title + ": " + p.Name + " were listed for sale by an earlier version; taken off the list (once per save).");
            }
        }
        catch (Exception e)
        {
            Kit.Log?.Warning(def.Title + ": tidying the product list (" + e.Message + ").");
        }
    }

    public static void Update()
    {
        // Tidy runs on every call, before any of the metadata gates below.
        Tidy();
        if (_metaDone || Kind == null || _metaTries > 6 || Time.unscaledTime < _nextMeta)
        {
            return;
        }

        // The next attempt is scheduled before doing the work, so a failing attempt also waits
        // four seconds.
        _nextMeta = Time.unscaledTime + 4f;
        _metaTries++;

        var def = LabHost.Def;
        ProductSpec rep = null;
        // The representative for the icon is the first product not marked Base, else the first
        // product; with no products at all the section is given up for good.
        foreach (var p in def.Products)
        {
            if (!p.Base)
            {
                rep = p;
                break;
            }
        }

        if (rep == null)
        {
            rep = def.Products.Length > 0 ? def.Products[0] : null;
        }

        if (rep == null)
        {
            _metaDone = true;
            return;
        }

        GameObject holder = null;
        try
        {
            // The temporary holder is put 540 units below the origin, out of the way of the scene,
            // and the model is posed with the icon rotation before rendering at 256 pixels.
            holder = new GameObject(Kit.Prefix + "KindIconTemp");
            holder.transform.position = new Vector3(0f, -540f, 0f);
            var t = Object.Instantiate(LabModels.ProductSource(rep), holder.transform);
            t.transform.localPosition = Vector3.zero;
            t.transform.localRotation = Quaternion.Euler(rep.IconEuler);
            var icon = S1API.Rendering.IconFactory.GenerateIconSprite(holder.transform, 256, false, true, 0.8f);
            // A null icon leaves _metaDone false, so Update tries again until the attempt limit is
            // reached.
            if (icon != null)
            {
                icon.name = Kit.Prefix + "KindIcon";
                // DontUnloadUnusedAsset keeps Unity's unused-asset sweep from freeing the sprite
                // and its texture after the holder is destroyed.
                icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (icon.texture != null)
                {
                    icon.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }

                new ProductKindMetadataBuilder(Kind)
                    .WithDisplayName(def.KindName)
                    .WithColor(def.Accent)
                    .WithIcon(icon)
                    .WithSortOrder(60)
                    .WithProductManagerVisibility(true)
                    .Build();
                _metaDone = true;
                Kit.Log?.Msg(def.Title + ": '" + def.KindName + "' section added to the Product Manager.");
            }
        }
        catch (Exception e)
        {
            Kit.Log?.Warning(def.Title + ": Product Manager section (" + e.Message + ").");
            // _metaTries was raised before this attempt, so the third failing attempt (count 3)
            // ends all retries.
            if (_metaTries > 2)
            {
                _metaDone = true;
            }
        }
        finally
        {
            // The holder and the model copy under it are destroyed on every path; the sprite was
            // already rendered from them.
            if (holder != null)
            {
                Object.Destroy(holder);
            }
        }
    }

    /// <summary>
    /// Our own customers only order our products, a repeated deal offer to the same customer is held back, and
    /// packaging station pieces of our products get a sturdier collision mode.
    /// </summary>
    public static void Patch(Harmony h)
    {
        // Each patch has its own try, so a game method that cannot be found only disables that one
        // feature.
        try
        {
            h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "GetOrderableProducts"),
                postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderablePostfix)));
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }

        try
        {
            h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "GetOrderableProductsWithQuantities"),
                postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderableQtyPostfix)));
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }

        try
        {
            h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), nameof(Il2CppScheduleOne.Economy.Customer.OfferContract)),
                prefix: new HarmonyMethod(typeof(LabProducts), nameof(OfferPrefix)));
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ")."); }

        // The station hook is only installed when at least one product sets a positive
        // StationThick.
        var anyStation = false;
        foreach (var s in LabHost.Def.Products)
        {
            if (s.StationThick > 0f)
            {
                anyStation = true;
            }
        }
        if (anyStation)
        {
            try
            {
                // The overload is picked by its four parameter types.
                var mi = AccessTools.Method(typeof(Il2CppScheduleOne.Product.FunctionalProduct), "Initialize",
                    new[] { typeof(Il2CppScheduleOne.ObjectScripts.PackagingStation), typeof(Il2CppScheduleOne.ItemFramework.ItemInstance), typeof(Transform), typeof(bool) });
                h.Patch(mi, postfix: new HarmonyMethod(typeof(LabProducts), nameof(StationPiecePostfix)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": packaging station pieces (" + e.Message + ")."); }
        }
    }

    /// <summary>
    /// For a station piece whose item ID matches, ignoring case, a product with a positive
    /// StationThick, its rigidbody (from Rb, else the component) gets speculative continuous
    /// collision and a depenetration speed capped at 1.
    /// </summary>
    private static void StationPiecePostfix(Il2CppScheduleOne.Product.FunctionalProduct __instance,
        Il2CppScheduleOne.ItemFramework.ItemInstance item)
    {
        try
        {
            var id = item?.Definition?.ID;
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            foreach (var p in LabHost.Def.Products)
            {
                if (p.StationThick <= 0f || !string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var rigid = __instance.Rb ?? __instance.GetComponent<Rigidbody>();
                if (rigid != null)
                {
                    rigid.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                    rigid.maxDepenetrationVelocity = 1f;
                }
                break;
            }
        }
        catch { /* the piece falls back to its convex colliders */ }
    }

    /// <summary>
    /// When each customer (by name, or by instance when there is no name) was last offered a deal with our products.
    /// </summary>
    private static readonly Dictionary<string, float> LastOffer = new Dictionary<string, float>();

    /// <summary>
    /// Starting far in the past lets the first held-back offer log at once; after that at most one
    /// warning is logged every 120 seconds.
    /// </summary>
    private static float _repeatLoggedAt = -1000f;

    /// <summary>
    /// A second deal with our products for the same customer within 10 minutes is held back. Deals without our
    /// products, and customers who already have a deal on offer, go through as before.
    /// </summary>
    private static bool OfferPrefix(Il2CppScheduleOne.Economy.Customer __instance,
        Il2CppScheduleOne.Quests.ContractInfo info)
    {
        try
        {
            // Returning false skips the game's OfferContract, and true lets it run; any missing
            // customer or product list lets it run.
            var entries = info?.Products?.entries;
            if (__instance == null || entries == null)
            {
                return true;
            }

            if (__instance.OfferedContractInfo != null)
            {
                return true; // a deal is already on offer
            }

            var ours = false;
            for (var i = 0; i < entries.Count; i++)
            {
                if (LabHost.Def.IsOurs(entries[i]?.ProductID))
                {
                    ours = true;
                    break;
                }
            }

            if (!ours)
            {
                return true;
            }

            var who = "";
            try
            {
                if (__instance.NPC != null)
                {
                    who = __instance.NPC.FullName;
                }
            }
            catch { /* no name to go by */ }

            // Customers with the same full name share one key; only nameless ones fall back to
            // their instance ID.
            var key = string.IsNullOrEmpty(who) ? __instance.GetInstanceID().ToString() : who;
            var now = Time.unscaledTime;
            // 600 seconds is the 10 minutes: with the last offer at 100 s, an offer at 500 s is
            // held back, and one at 750 s goes through and restarts the window.
            if (LastOffer.TryGetValue(key, out var last) && now - last < 600f)
            {
                if (now - _repeatLoggedAt > 120f)
                {
                    _repeatLoggedAt = now;
                    var asked = "";
                    try
                    {
                        asked = info.Products.GetCommaSeperatedString();
                    }
                    catch { /* nothing to say about what was asked for */ }

                    Kit.Log?.Warning($"{LabHost.Def.Title}: {who} asked for another deal ({asked}) {now - last:0} s after the last one; held back (one ask every 10 minutes).");
                }

                return false;
            }

            // The time is only recorded for offers that go through, so held-back attempts do not
            // extend the window.
            LastOffer[key] = now;
        }
        catch { /* never get in the way of a deal */ }

        return true;
    }

    private static bool OurCustomer(Il2CppScheduleOne.Economy.Customer c)
    {
        try
        {
            var id = c?.NPC?.ID;
            // A customer counts as ours when the NPC ID starts with the definition's prefix,
            // ignoring case.
            return id != null && id.StartsWith(LabHost.Def.Prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Changes the game's result list in place: only for our customers, and only when it holds at
    /// least one of our products, are all the other products removed.
    /// </summary>
    private static void OrderablePostfix(Il2CppScheduleOne.Economy.Customer __instance,
        Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductDefinition> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0 || !OurCustomer(__instance))
            {
                return;
            }

            // If none of our products are in the list, it is left as it is, since removing the
            // others would leave it empty.
            var ours = false;
            for (var i = 0; i < __result.Count; i++)
            {
                if (LabHost.Def.IsOurs(__result[i]?.ID))
                {
                    ours = true;
                    break;
                }
            }

            if (!ours)
            {
                return;
            }

            // Removing from the end keeps the indices of the entries still to be checked valid.
            for (var i = __result.Count - 1; i >= 0; i--)
            {
                if (!LabHost.Def.IsOurs(__result[i]?.ID))
                {
                    __result.RemoveAt(i);
                }
            }
        }
        catch { /* leave the game's answer untouched */ }
    }

    /// <summary>
    /// The same rule as OrderablePostfix for the list with quantities, matching on each tuple's
    /// product.
    /// </summary>
    private static void OrderableQtyPostfix(Il2CppScheduleOne.Economy.Customer __instance,
        Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0 || !OurCustomer(__instance))
            {
                return;
            }

            var ours = false;
            for (var i = 0; i < __result.Count; i++)
            {
                if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID))
                {
                    ours = true;
                    break;
                }
            }

            if (!ours)
            {
                return;
            }

            for (var i = __result.Count - 1; i >= 0; i--)
            {
                if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID))
                {
                    __result.RemoveAt(i);
                }
            }
        }
        catch { /* leave the game's answer untouched */ }
    }
}
