using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using S1API.Items;
using S1API.Lifecycle;
using S1API.Products;
using S1API.Rendering;
using UnityEngine;
using Registry = Il2CppScheduleOne.Registry;

namespace DP_VapeLab.DordeTia;

/// <summary>
/// The lab's own products: their kind, their definitions and their looks in each packaging,
/// the kind's section in the Product Manager, a one-time tidy of the list of products for sale,
/// and the patches that keep this lab's own customers ordering only its wares.
/// </summary>
internal static class LabProducts
{
    /// <summary>
    /// Set once in Init. Update leaves the Product Manager section alone while this is still null.
    /// </summary>
    public static ProductKind Kind;
    /// <summary>
    /// A negative value means the eight-second countdown before the tidy has not started yet.
    /// </summary>
    static float _tidyAt = -1f;

    public static void Init()
    {
        LabDef def = LabHost.Def;
        // Ids must be set before BuildAll and Native use them. For example, Ns "lab" and Key
        // "mint" give "lab:products/mint".
        foreach (ProductSpec p in def.Products) p.Id = def.Ns + ":products/" + p.Key;
        Kind = new ProductKindBuilder(def.Ns + ":" + def.Short)
            .WithCompatibilityDrugType(def.Compat)
            .Build();
        LabMixing.Register(def, Kind);          // the mixing options of this Kind (if it mixes anything)
        // This runs on every pre-load, but _built lets only the first successful build do the
        // work.
        GameLifecycle.OnPreLoad += BuildAll;
        GameLifecycle.OnLoadComplete += () =>
            LabIcons.SaveWhenReady(LabHost.Def.Products);
    }

    /// <summary>The game product these wares borrow their representations from: the lab's template
    /// (a "type:" template takes any product of that drug type), else any base-game product of the
    /// lab's compatible drug type, else OG Kush.</summary>
    static ProductDefinition Template()
    {
        LabDef d = LabHost.Def;
        // Substring(5) drops the five-character "type:" prefix. The drug type name is parsed
        // without regard to case.
        if (!string.IsNullOrEmpty(d.Template) && d.Template.StartsWith("type:")
            && Enum.TryParse(d.Template.Substring(5), true, out DrugType ty))
        {
            string keep = LabInv.AnyOfTypeId(ty);
            if (keep != null && ItemManager.GetDefinition(keep) is ProductDefinition kp) { DP_VapeLab.ZenroLix.Kit.Log?.Msg(d.Title + ": products borrow from '" + keep + "'."); return kp; }
        }
        // Any other template is looked up directly as an item id.
        if (!string.IsNullOrEmpty(d.Template))
        { ProductDefinition t = ItemManager.GetDefinition(d.Template) as ProductDefinition; if (t != null) return t; }
        try
        {
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemDefinition> all = Singleton<Registry>.Instance.GetAllItems();
            for (int i = 0; all != null && i < all.Count; i++)
            {
                Il2CppScheduleOne.Product.ProductDefinition p = all[i]?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                // Ids containing ':' are skipped, so only unprefixed products qualify. The drug
                // types are compared as ints because they belong to two different enum types.
                if (p == null || p.ID.Contains(":") || (int)p.DrugType != (int)d.Compat) continue;
                if (ItemManager.GetDefinition(p.ID) is ProductDefinition ok) { DP_VapeLab.ZenroLix.Kit.Log?.Msg(d.Title + ": products borrow from '" + p.ID + "'."); return ok; }
            }
        }
        catch { }
        // This can still be null, and BuildAll treats null as "nothing to borrow from".
        return ItemManager.GetDefinition("ogkush") as ProductDefinition;
    }

    static void BuildAll()
    {
        // Set only after a full pass, so a pass that found no template is tried again on the next
        // pre-load.
        if (_built) return;
        LabDef def = LabHost.Def;
        try
        {
        ProductDefinition proto = Template();
        if (proto == null)
        { DP_VapeLab.ZenroLix.Kit.Log?.Error(def.Title + ": no game product to borrow from, so the products aren't there this time."); return; }

        System.Collections.Generic.List<PackagingDefinition> packs = new System.Collections.Generic.List<PackagingDefinition>();
        // Each packaging is offered only if the game returns it.
        PackagingDefinition bag = ProductPopulator.GetPackaging("baggie");
        PackagingDefinition jar = ProductPopulator.GetPackaging("jar");
        if (bag != null) packs.Add(bag);
        if (jar != null) packs.Add(jar);
        // The pack is added to the game's registry before the lookup so ItemManager can find it. A
        // failure here only shows up as pk being null.
        try { if (LabPack.Def != null && !Registry.ItemExists(LabPack.Def.ID)) Singleton<Registry>.Instance.AddToRegistry(LabPack.Def); } catch { }
        PackagingDefinition pk = LabPack.Def != null ? ItemManager.GetDefinition(LabPack.Def.ID) as PackagingDefinition : null;
        if (pk != null) packs.Add(pk);
        else if (def.Pack != null) DP_VapeLab.ZenroLix.Kit.Log?.Warning(def.Title + ": the " + def.Pack.Name + " isn't ready, so products only go in baggies and jars this time.");

        foreach (ProductSpec p in def.Products)
        {
            try
            {
                // Looks are registered once for every product, on the first pass through this
                // loop.
                if (!_profiles) Profiles(p);   // one pass for all of this lab's products
                p.Def = CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                    .WithName(p.Name)
                    .WithDescription(p.Description ?? "")
                    .WithProductPrice(p.Price)
                    .WithProperties(p.Properties)
                    .WithLegalStatus(S1API.Items.LegalStatus.ControlledSubstance)
                    .WithBaseAddictiveness(p.Addictiveness)
                    .WithDefaultQuality(S1API.Products.Quality.Standard)
                    .WithValidPackaging(packs.ToArray())
                    .WithRepresentationsFrom(proto)
                    .Build();
            }
            catch (Exception e) { DP_VapeLab.ZenroLix.Kit.Log?.Error($"{def.Title}: {p.Name} couldn't be made ({e.Message})."); }
        }
        // This is set after the loop, not inside it, so every product of this pass gets its looks.
        _profiles = true;
        // One product failing to build does not stop the others, and does not cause a rebuild.
        _built = true;
        DP_VapeLab.ZenroLix.Kit.Log?.Msg($"{def.Title}: {def.Products.Length} products ready.");
        }
        catch (Exception e) { DP_VapeLab.ZenroLix.Kit.Log?.Error(def.Title + ": the products couldn't be made (" + e.Message + ")."); }
    }

    static bool _built;

    static ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale)
    {
        // The scale is applied evenly on all three axes.
        return new ProductPresentationTransform(pos, euler, Vector3.one * scale);
    }

    /// <summary>Whether the looks of this lab's products have been registered (done once, on the
    /// first build).</summary>
    static bool _profiles;

    static void Profiles(ProductSpec p)
    {
        LabDef def = LabHost.Def;
        // the source of this product's own look
        Func<GameObject> src = () => LabModels.ProductSource(p);
        ProductPresentationProfileBuilder wb = new ProductPresentationProfileBuilder()
            .WithLooseVisual(src, Pose(Vector3.zero, p.Euler, p.Scale));
        // A saved icon is used when one exists. Otherwise a 512-pixel icon is drawn from the loose
        // model.
        Sprite cachedIcon = LabIcons.Load(p);
        if (cachedIcon != null) wb.WithIcon(() => cachedIcon);
        else wb.WithGeneratedIconFromLooseVisual(512, renderExtras: true, paddingMultiplier: 0.82f)
                .WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale));
        ProductPresentationProfile pres = wb.Build();
        ProductPresentationProfileRegistry.RegisterForProduct(def.Ns, p.Id, pres);
        // MixLooks is keyed by Key, while the registries are keyed by Id.
        MixLooks.Pres[p.Key] = pres;   // mixes borrow this look

        ProductPackagingContentProfileBuilder b = new ProductPackagingContentProfileBuilder().WithContent(src);
        // With no placements given, the baggie holds one copy at the origin.
        foreach (Vector3 pl in p.Baggie ?? new[] { Vector3.zero })
            b.AddPlacement(Pose(pl, p.BagEuler ?? p.Euler, p.Scale * p.BagScale));
        ProductPackagingContentProfile bag = b.Build();
        ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id, "baggie", bag);
        MixLooks.Bag[p.Key] = bag;

        ProductPackagingContentProfileBuilder j = new ProductPackagingContentProfileBuilder().WithContent(src);
        // The jar default is one copy raised 0.02 on y. Jar placements also use BagScale.
        foreach (Vector3 pl in p.Jar ?? new[] { new Vector3(0f, 0.02f, 0f) })
            j.AddPlacement(Pose(pl, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
        ProductPackagingContentProfile jar = j.Build();
        ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id, "jar", jar);
        MixLooks.Jar[p.Key] = jar;
    }

    /// <summary>
    /// This ware in the game's own registry, or null while the registry doesn't have it.
    /// </summary>
    public static Il2CppScheduleOne.Product.ProductDefinition Native(ProductSpec p)
    {
        // A throwing lookup counts as "not in the registry yet".
        try { return (p != null && p.Id != null) ? Registry.GetItem<Il2CppScheduleOne.Product.ProductDefinition>(p.Id) : null; }
        catch { return null; }
    }

    /// <summary>Starts the tidy-up of the product list over for a newly loaded game.</summary>
    public static void Reset() { _tidyAt = -1f; _tidied = false; }

    static bool _tidied;

    /// <summary>A few seconds into a hosted game (once the save data is ready), the products marked
    /// to be unlisted once are taken off the list of products for sale, once per save.</summary>
    static void Tidy()
    {
        // Nothing happens until the save data is ready.
        if (_tidied || !ElleFen.FortifyApi.DataReady) return;
        // The first ready frame starts an eight-second wait. Unscaled time keeps it running even
        // when the game's time scale changes.
        if (_tidyAt < 0f) { _tidyAt = Time.unscaledTime + 8f; return; }
        if (Time.unscaledTime < _tidyAt) return;
        // This is marked done before the host check, so clients stop checking too. It runs again
        // only after Reset.
        _tidied = true;
        if (!ElleFen.FortifyApi.IsHost) return;
        LabDef def = LabHost.Def;
        try
        {
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductDefinition> listed = Il2CppScheduleOne.Product.ProductManager.ListedProducts;
            Il2CppScheduleOne.Product.ProductManager pm = NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
            foreach (ProductSpec p in def.Products)
            {
                if (!p.UnlistOnce) continue;
                string key = "Unlisted:" + p.Key;
                if (ElleFen.FortifyApi.GetData(key) == "1") continue;     // already tidied once this save
                // The flag is stored before checking whether the product is listed. A product that
                // is unlisted at this moment is never unlisted later in the same save.
                ElleFen.FortifyApi.SetData(key, "1");
                Il2CppScheduleOne.Product.ProductDefinition native = Native(p);
                bool listed0 = false;
                // Products are matched by ID, not by reference.
                for (int k = 0; native != null && listed != null && k < listed.Count; k++)
                    if (listed[k] != null && listed[k].ID == native.ID) { listed0 = true; break; }
                if (!listed0 || pm == null) continue;                       // not listed, or no product manager
                pm.SetProductListed(p.Id, false);
                ElleFen.FortifyApi.Notify(def.Title, p.Name + " aren't listed for sale any more, so customers stop asking for them. List them in your Product Manager if you want to sell them.");
                DP_VapeLab.ZenroLix.Kit.Log?.Msg(def.Title + ": " + p.Name + " were listed for sale by an earlier version; taken off the list (once per save).");
            }
        }
        catch (Exception e) { DP_VapeLab.ZenroLix.Kit.Log?.Warning(def.Title + ": tidying the product list (" + e.Message + ")."); }
    }

    /// <summary>
    /// Each frame: tidies the product list, and once the lab's kind exists gives that kind its own
    /// section in the Product Manager, with an icon drawn from one of its products. Tried every
    /// four seconds, a few times at most.
    /// </summary>
    static float _nextMeta;
    static int _metaTries;
    static bool _metaDone;

    public static void Update()
    {
        Tidy();
        // The counter is checked before it is increased, so there are at most seven tries, four
        // seconds apart.
        if (_metaDone || Kind == null || _metaTries > 6 || Time.unscaledTime < _nextMeta) return;
        _nextMeta = Time.unscaledTime + 4f;
        _metaTries++;
        LabDef def = LabHost.Def;
        ProductSpec sample = null;
        // A non-Base product is preferred for the icon, with the first product as the fallback.
        foreach (ProductSpec p in def.Products) if (!p.Base) { sample = p; break; }
        if (sample == null) sample = def.Products.Length > 0 ? def.Products[0] : null;
        if (sample == null) { _metaDone = true; return; }      // nothing to show a Product Manager
        GameObject rig = null;
        try
        {
            rig = new GameObject(DP_VapeLab.ZenroLix.Kit.Prefix + "KindIconTemp");
            // The model is kept out of the way, at y = -540, while the icon is drawn.
            rig.transform.position = new Vector3(0f, -540f, 0f);
            GameObject model = UnityEngine.Object.Instantiate(LabModels.ProductSource(sample), rig.transform);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.Euler(sample.IconEuler);
            Sprite icon = IconFactory.GenerateIconSprite(rig.transform, 256, requireUnlit: false, renderExtras: true, paddingMultiplier: 0.8f);
            // The finally block still destroys the rig. _metaDone stays false, so the next try
            // runs four seconds later.
            if (icon == null) return;                           // nothing drawn yet: a later try
            icon.name = DP_VapeLab.ZenroLix.Kit.Prefix + "KindIcon";
            // Without these flags the icon could be unloaded while the section still shows it.
            icon.hideFlags = HideFlags.DontUnloadUnusedAsset;   // kept when unused assets are unloaded
            if (icon.texture != null) icon.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            new ProductKindMetadataBuilder(Kind)
                .WithDisplayName(def.KindName)
                .WithColor(def.Accent)
                .WithIcon(icon)
                .WithSortOrder(60)
                .WithProductManagerVisibility(true)
                .Build();
            _metaDone = true;
            DP_VapeLab.ZenroLix.Kit.Log?.Msg(def.Title + ": '" + def.KindName + "' section added to the Product Manager.");
        }
        catch (Exception e) { DP_VapeLab.ZenroLix.Kit.Log?.Warning(def.Title + ": Product Manager section (" + e.Message + ")."); if (_metaTries > 2) _metaDone = true; }
        finally { if (rig != null) UnityEngine.Object.Destroy(rig); }
    }

    // A customer of this lab's own, offered any of this lab's wares, may order only those.

    static void OrderablePostfix(Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductDefinition> __result)
    {
        try
        {
            // Only this lab's own customers are changed. An empty or missing list is left as it
            // is.
            if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
            bool anyOurs = false;
            for (int i = 0; i < __result.Count; i++)
                if (LabHost.Def.IsOurs(__result[i]?.ID)) { anyOurs = true; break; }
            if (!anyOurs) return;   // none of this lab's wares on offer: left as it is
            // The list is walked backwards so RemoveAt does not skip the entry that moves into the
            // removed slot.
            for (int i = __result.Count - 1; i >= 0; i--)
                if (!LabHost.Def.IsOurs(__result[i]?.ID)) __result.RemoveAt(i);
        }
        catch { }
    }

    static void OrderableQtyPostfix(Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
            bool anyOurs = false;
            for (int i = 0; i < __result.Count; i++)
                if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) { anyOurs = true; break; }
            if (!anyOurs) return;
            for (int i = __result.Count - 1; i >= 0; i--)
                if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) __result.RemoveAt(i);
        }
        catch { }
    }

    // A deal offer of this lab's wares is held back when the same customer was offered one
    // less than ten minutes before.

    static bool OfferPrefix(Customer __instance, Il2CppScheduleOne.Quests.ContractInfo info)
    {
        try
        {
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductList.Entry> entries = info?.Products?.entries;
            // With no customer or products, the game's own OfferContract runs unchanged.
            if (__instance == null || entries == null) return true;
            // A customer who already holds an offer is left to the game, and no time is recorded.
            if (__instance.OfferedContractInfo != null) return true;
            bool oursWare = false;
            for (int i = 0; i < entries.Count; i++)
                if (LabHost.Def.IsOurs(entries[i]?.ProductID)) { oursWare = true; break; }
            if (!oursWare) return true;
            string name = "";
            try { name = __instance.NPC != null ? __instance.NPC.FullName : ""; } catch { }
            // Customers with the same full name share one timer. The instance id is used only when
            // there is no name.
            string who = string.IsNullOrEmpty(name) ? __instance.GetInstanceID().ToString() : name;
            float now = Time.unscaledTime;
            // For example, a last offer at 100 s holds back a new one at 650 s (550 < 600) but
            // lets one through at 700 s.
            if (LastOffer.TryGetValue(who, out float last) && now - last < 600f)
            {
                // This warning is logged at most once every 120 s across all customers.
                if (now - _repeatLoggedAt > 120f)
                {
                    _repeatLoggedAt = now;
                    string what = ""; try { what = info.Products.GetCommaSeperatedString(); } catch { }
                    DP_VapeLab.ZenroLix.Kit.Log?.Warning($"{LabHost.Def.Title}: {name} asked for another deal ({what}) {now - last:0} s after the last one; held back (one ask every 10 minutes).");
                }
                // Returning false skips the game's OfferContract.
                return false;
            }
            // The time is recorded only for offers that are let through.
            LastOffer[who] = now;
        }
        catch { }
        // Any exception above lets the offer go ahead.
        return true;
    }

    static readonly System.Collections.Generic.Dictionary<string, float> LastOffer = new System.Collections.Generic.Dictionary<string, float>();
    /// <summary>
    /// Starting far in the past means the first held-back offer is logged right away.
    /// </summary>
    static float _repeatLoggedAt = -1000f;

    public static void Patch(Harmony h)
    {
        // Each patch has its own try, so a missing method does not stop the other patches.
        try
        {
            h.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProducts"),
                postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderablePostfix)));
        }
        catch (Exception e) { DP_VapeLab.ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
        try
        {
            h.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProductsWithQuantities"),
                postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderableQtyPostfix)));
        }
        catch (Exception e) { DP_VapeLab.ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
        try
        {
            h.Patch(AccessTools.Method(typeof(Customer), "OfferContract"),
                prefix: new HarmonyMethod(typeof(LabProducts), nameof(OfferPrefix)));
        }
        catch (Exception e) { DP_VapeLab.ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ")."); }
    }

    /// <summary>Whether a customer is one of this lab's own (its NPC id starts with the lab's prefix).</summary>
    static bool OurCustomer(Customer c)
    {
        try
        {
            string n = c?.NPC?.ID;
            // Matched without regard to case, so "ABC_" and "abc_" are the same prefix.
            return n != null && n.StartsWith(LabHost.Def.Prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
