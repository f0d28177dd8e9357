/*
 * Registers the lab's custom product kind and its products with the game, builds each product's
 * item definition and 3D presentation at pre-load, and changes customer ordering through Harmony
 * patches. Init must run first: it assigns product IDs, creates Kind and hooks BuildAll to
 * pre-load. BuildAll takes visual representations from an existing game product chosen by Template
 * and registers loose, baggie and jar profiles through Profiles. Update is called repeatedly; it
 * drives the one-time, delayed unlisting in Tidy and retries the Product Manager section for Kind.
 * The patches limit customers whose NPC ID carries the lab prefix to lab products and hold back
 * repeated contract offers.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using S1API.Items;
using S1API.Lifecycle;
using S1API.Products;
using S1API.Rendering;
using DP_DmtLab.ZenroLix;

namespace DP_DmtLab.DordeTia;

internal static class LabProducts
{
    /// <summary>
    /// Built in Init; it stays null until then, and Update skips the Product Manager step while it
    /// is null.
    /// </summary>
    public static ProductKind Kind;
    /// <summary>
    /// One-shot flags: _built stops BuildAll after a completed build, _profiles stops presentation
    /// profiles from being registered again, _metaDone ends the Product Manager retries, and
    /// _tidied makes Tidy act once until Reset.
    /// </summary>
    private static bool _built, _profiles, _metaDone, _tidied;
    /// <summary>
    /// Counts Update's attempts at the Product Manager section; attempts stop once it passes 6.
    /// </summary>
    private static int _metaTries;
    /// <summary>
    /// Unscaled time before which Update makes no new Product Manager attempt.
    /// </summary>
    private static float _nextMeta;

    public static void Init()
    {
        var def = LabHost.Def;
        // IDs are namespaced, so Ns "lab" and Key "tea" give "lab:products/tea"; they must be set
        // before BuildAll and Native read p.Id.
        foreach (var p in def.Products) p.Id = def.Ns + ":products/" + p.Key;
        // The kind's ID is Ns + ":" + Short, and it is marked compatible with the def.Compat drug
        // type.
        Kind = new ProductKindBuilder(def.Ns + ":" + def.Short).WithCompatibilityDrugType(def.Compat).Build();
        LabMixing.Register(def, Kind);
        // BuildAll runs on every pre-load but returns at once after a completed build.
        GameLifecycle.OnPreLoad += BuildAll;
        GameLifecycle.OnLoadComplete += () => LabIcons.SaveWhenReady(LabHost.Def.Products);
    }

    /// <summary>
    /// Picks the existing product whose representations the custom products copy, in this order: a
    /// "type:" template parsed case-insensitively, so "type:X" parses "X"; then the template as a
    /// plain item ID; then the first registry product matching def.Compat; then the fixed "ogkush"
    /// ID. It returns null only if all of these fail to resolve.
    /// </summary>
    private static ProductDefinition Template()
    {
        var def = LabHost.Def;
        if (!string.IsNullOrEmpty(def.Template) && def.Template.StartsWith("type:") &&
            Enum.TryParse<DrugType>(def.Template.Substring(5), true, out var t))
        {
            var id = LabInv.AnyOfTypeId(t);
            if (id != null && ItemManager.GetDefinition(id) is ProductDefinition d)
            {
                Kit.Log?.Msg(def.Title + ": products borrow from '" + id + "'.");
                return d;
            }
        }
        if (!string.IsNullOrEmpty(def.Template) && ItemManager.GetDefinition(def.Template) is ProductDefinition explicitDef) return explicitDef;
        try
        {
            // The registry scan sits in a try, so any failure there falls through to the fixed
            // fallback.
            var all = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems();
            for (int i = 0; all != null && i < all.Count; i++)
            {
                var pd = all[i]?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                if (pd == null) continue;
                // Skips IDs containing a colon, which excludes namespaced IDs like the ones Init
                // makes.
                if (pd.ID.Contains(":")) continue;
                // The registry's drug type and def.Compat are compared by numeric value.
                if ((int)pd.DrugType != (int)def.Compat) continue;
                // A match is used only if the API's ItemManager also resolves it as a
                // ProductDefinition.
                if (ItemManager.GetDefinition(pd.ID) is ProductDefinition bd)
                {
                    Kit.Log?.Msg(def.Title + ": products borrow from '" + pd.ID + "'.");
                    return bd;
                }
            }
        }
        catch { }
        return ItemManager.GetDefinition("ogkush") as ProductDefinition;
    }

    private static void BuildAll()
    {
        if (_built) return;
        var def = LabHost.Def;
        try
        {
            var todo = Template();
            // Returning here leaves _built false, so the next pre-load tries again.
            if (todo == null) { Kit.Log?.Error(def.Title + ": no game product to borrow from, so the products aren't there this time."); return; }
            // Packaging that doesn't resolve is left out rather than failing the build.
            var pack = new List<PackagingDefinition>();
            var bag = ProductPopulator.GetPackaging("baggie");
            var jar = ProductPopulator.GetPackaging("jar");
            if (bag != null) pack.Add(bag);
            if (jar != null) pack.Add(jar);
            // Adds the custom packaging to the game registry if it isn't there yet; errors are
            // swallowed because the next line checks whether it resolves anyway.
            try { if (LabPack.Def != null && !Il2CppScheduleOne.Registry.ItemExists(LabPack.Def.ID)) Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.AddToRegistry(LabPack.Def); } catch { }
            // The tube joins the valid packaging only if it resolves as a PackagingDefinition; the
            // warning is logged only when def.Pack is configured.
            if (LabPack.Def != null && ItemManager.GetDefinition(LabPack.Def.ID) is PackagingDefinition tube) pack.Add(tube);
            else if (def.Pack != null) Kit.Log?.Warning(def.Title + ": the " + def.Pack.Name + " isn't ready, so products only go in baggies and jars this time.");

            foreach (var p in def.Products)
            {
                try
                {
                    // Presentation profiles are registered only before _profiles is set, after the
                    // first pass over all products.
                    if (!_profiles) Profiles(p);
                    // A failure for one product is logged and the loop goes on; p.Def is not
                    // assigned for that product.
                    p.Def = CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                        .WithName(p.Name)
                        .WithDescription(p.Description ?? "")
                        .WithProductPrice(p.Price)
                        .WithProperties(p.Properties)
                        .WithLegalStatus(LegalStatus.ControlledSubstance)
                        .WithBaseAddictiveness(p.Addictiveness)
                        .WithDefaultQuality(Quality.Standard)
                        .WithValidPackaging(pack.ToArray())
                        .WithRepresentationsFrom(todo)
                        .Build();
                }
                catch (Exception e) { Kit.Log?.Error($"{def.Title}: {p.Name} couldn't be made ({e.Message})."); }
            }
            _profiles = true;
            _built = true;
            Kit.Log?.Msg($"{def.Title}: {def.Products.Length} products ready.");
        }
        catch (Exception e) { Kit.Log?.Error(def.Title + ": the products couldn't be made (" + e.Message + ")."); }
    }

    /// <summary>
    /// Uniform scale: scale 0.5 gives (0.5, 0.5, 0.5).
    /// </summary>
    private static ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale) =>
        new ProductPresentationTransform(pos, euler, Vector3.one * scale);

    /// <summary>
    /// Registers three visuals per product, all from the same model factory: the loose item, the
    /// baggie contents and the jar contents. Each is also stored in MixLooks by the product's Key.
    /// </summary>
    private static void Profiles(ProductSpec p)
    {
        var def = LabHost.Def;
        Func<GameObject> src = () => LabModels.ProductSource(p);
        var loose = new ProductPresentationProfileBuilder()
            .WithLooseVisual(src, Pose(Vector3.zero, p.Euler, p.Scale))
            .WithFunctionalProductConvexMeshColliders();
        // A cached icon is reused; otherwise one is generated from the loose visual at 512 px,
        // posed with IconEuler instead of Euler.
        var cachedIcon = LabIcons.Load(p);
        if (cachedIcon != null) loose.WithIcon(() => cachedIcon);
        else loose.WithGeneratedIconFromLooseVisual(512, true, 0.82f)
                  .WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale));
        var prof = loose.Build();
        ProductPresentationProfileRegistry.RegisterForProduct(def.Ns, p.Id, prof);
        MixLooks.Pres[p.Key] = prof;

        var bag = new ProductPackagingContentProfileBuilder().WithContent(src);
        // With no baggie placements one goes at the origin; each uses BagEuler, or Euler if that
        // is null, and is scaled Scale × BagScale, so 2 × 0.5 gives 1.
        foreach (var o in p.Baggie ?? new[] { Vector3.zero })
            bag.AddPlacement(Pose(o, p.BagEuler ?? p.Euler, p.Scale * p.BagScale));
        var baggie = bag.Build();
        ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id, "baggie", baggie);
        MixLooks.Bag[p.Key] = baggie;

        var jarB = new ProductPackagingContentProfileBuilder().WithContent(src);
        // The jar defaults to one placement raised 0.02 on y and is also scaled by BagScale, with
        // JarEuler falling back to Euler.
        foreach (var o in p.Jar ?? new[] { new Vector3(0, 0.02f, 0) })
            jarB.AddPlacement(Pose(o, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
        var jarP = jarB.Build();
        ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id, "jar", jarP);
        MixLooks.Jar[p.Key] = jarP;
    }

    /// <summary>
    /// Looks up the game's own registry definition for a spec, returning null for a null spec or ID
    /// or when the lookup throws.
    /// </summary>
    public static Il2CppScheduleOne.Product.ProductDefinition Native(ProductSpec p)
    {
        try { return p == null || p.Id == null ? null : Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.Product.ProductDefinition>(p.Id); }
        catch { return null; }
    }

    /// <summary>
    /// Below zero means the Tidy delay hasn't been scheduled yet.
    /// </summary>
    private static float _tidyAt = -1f;
    /// <summary>
    /// Re-arms Tidy so it schedules its delay and runs again.
    /// </summary>
    public static void Reset() { _tidyAt = -1f; _tidied = false; }
    /// <summary>
    /// Waits until FortifyApi data is ready, then 8 more seconds of unscaled time, then runs once.
    /// Only the host unlists anything, but other players also set _tidied and stop checking.
    /// </summary>
    private static void Tidy()
    {
        if (_tidied || !ElleFen.FortifyApi.DataReady) return;
        if (_tidyAt < 0f) { _tidyAt = Time.unscaledTime + 8f; return; }
        if (Time.unscaledTime < _tidyAt) return;
        _tidied = true;
        if (!ElleFen.FortifyApi.IsHost) return;
        var def = LabHost.Def;
        try
        {
            var listed = Il2CppScheduleOne.Product.ProductManager.ListedProducts;
            var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
            foreach (var p in def.Products)
            {
                if (!p.UnlistOnce) continue;
                var k = "Unlisted:" + p.Key;
                // The "Unlisted:<Key>" flag is written before the listing check, so each product
                // is handled at most once per stored data, whether or not it was listed.
                if (ElleFen.FortifyApi.GetData(k) == "1") continue;
                ElleFen.FortifyApi.SetData(k, "1");
                var nat = Native(p);
                bool isListed = false;
                // Listing is matched by the native definition's ID; if Native returns null,
                // isListed stays false and the product is skipped.
                for (int i = 0; nat != null && listed != null && i < listed.Count; i++)
                    if (listed[i] != null && listed[i].ID == nat.ID) { isListed = true; break; }
                if (!isListed || pm == null) continue;
                pm.SetProductListed(p.Id, false);
                ElleFen.FortifyApi.Notify(def.Title, p.Name + " aren't listed for sale any more, so customers stop asking for them. " +
                    "List them in your Product Manager if you want to sell them.");
                Kit.Log?.Msg(def.Title + ": " + p.Name + " were listed for sale by an earlier version; taken off the list (once per save).");
            }
        }
        catch (Exception e) { Kit.Log?.Warning(def.Title + ": tidying the product list (" + e.Message + ")."); }
    }

    /// <summary>
    /// Calls Tidy every time, then tries the Product Manager section at most every 4 seconds, for
    /// up to 7 attempts (_metaTries 0 to 6).
    /// </summary>
    public static void Update()
    {
        Tidy();
        if (_metaDone || Kind == null || _metaTries > 6) return;
        if (Time.unscaledTime < _nextMeta) return;
        _nextMeta = Time.unscaledTime + 4f;
        _metaTries++;
        var def = LabHost.Def;
        ProductSpec show = null;
        // The icon model is the first non-base product, else the first product; with no products
        // at all the step gives up for good.
        foreach (var p in def.Products) if (!p.Base) { show = p; break; }
        if (show == null) show = def.Products.Length > 0 ? def.Products[0] : null;
        if (show == null) { _metaDone = true; return; }
        GameObject holder = null;
        try
        {
            holder = new GameObject(Kit.Prefix + "KindIconTemp");
            // The temporary holder is placed at y -540, away from the scene origin, while the icon
            // is rendered.
            holder.transform.position = new Vector3(0, -540f, 0);
            var src = LabModels.ProductSource(show);
            var kid = UnityEngine.Object.Instantiate(src, holder.transform);
            kid.transform.localPosition = Vector3.zero;
            kid.transform.localRotation = Quaternion.Euler(show.IconEuler);
            var sprite = IconFactory.GenerateIconSprite(holder.transform, 256, false, true, 0.8f);
            if (sprite != null)
            {
                sprite.name = Kit.Prefix + "KindIcon";
                // These flags keep the sprite and its texture from being unloaded as unused assets
                // while the kind's metadata still refers to them.
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (sprite.texture != null) sprite.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                new ProductKindMetadataBuilder(Kind)
                    .WithDisplayName(def.KindName)
                    .WithColor(def.Accent)
                    .WithIcon(sprite)
                    .WithSortOrder(60)
                    .WithProductManagerVisibility(true)
                    .Build();
                // Set only when a sprite was made, so a null sprite means another try 4 seconds
                // later.
                _metaDone = true;
                Kit.Log?.Msg(def.Title + ": '" + def.KindName + "' section added to the Product Manager.");
            }
        }
        catch (Exception e) { Kit.Log?.Warning(def.Title + ": Product Manager section (" + e.Message + ")."); if (_metaTries > 2) _metaDone = true; }
        finally { if (holder != null) UnityEngine.Object.Destroy(holder); }
    }

    /// <summary>
    /// Each patch has its own try, so one that fails to apply doesn't block the others.
    /// </summary>
    public static void Patch(HarmonyLib.Harmony h)
    {
        try
        {
            h.Patch(HarmonyLib.AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "GetOrderableProducts"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(LabProducts), "OrderablePostfix"));
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
        try
        {
            h.Patch(HarmonyLib.AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "GetOrderableProductsWithQuantities"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(LabProducts), "OrderableQtyPostfix"));
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
        try
        {
            h.Patch(HarmonyLib.AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "OfferContract"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(LabProducts), "OfferPrefix"));
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ")."); }
    }

    /// <summary>
    /// Time of the last allowed offer for each customer, keyed by NPC full name, or by instance ID
    /// when there is no name.
    /// </summary>
    private static readonly Dictionary<string, float> LastOffer = new Dictionary<string, float>();
    /// <summary>
    /// Starts far in the past so the first held-back offer is logged at once.
    /// </summary>
    private static float _repeatLoggedAt = -1000f;

    /// <summary>
    /// Returning false skips the game's OfferContract. Offers pass when there's no customer or
    /// product list, when a contract is already offered, or when no lab product is involved.
    /// Otherwise a second offer from the same customer within 600 s is held back: with an offer at
    /// 100 s, one at 400 s is blocked and one at 750 s passes and becomes the new time. Blocked
    /// offers don't move the time, warnings are logged at most every 120 s, and any exception lets
    /// the offer through.
    /// </summary>
    private static bool OfferPrefix(Il2CppScheduleOne.Economy.Customer __instance, Il2CppScheduleOne.Quests.ContractInfo info)
    {
        try
        {
            var list = info?.Products?.entries;
            if (__instance == null || list is null) return true;
            if (__instance.OfferedContractInfo != null) return true;
            bool hasOurs = false;
            for (int i = 0; i < list.Count; i++) if (LabHost.Def.IsOurs(list[i]?.ProductID)) { hasOurs = true; break; }
            if (!hasOurs) return true;
            string who = "";
            try { who = __instance.NPC != null ? __instance.NPC.FullName : ""; } catch { }
            string key = string.IsNullOrEmpty(who) ? __instance.GetInstanceID().ToString() : who;
            float now = Time.unscaledTime;
            if (LastOffer.TryGetValue(key, out float last) && now - last < 600f)
            {
                if (now - _repeatLoggedAt > 120f)
                {
                    _repeatLoggedAt = now;
                    string	 what = ""; try { what = info.Products.GetCommaSeperatedString(); } catch { }
                    Kit.Log?.Warning($"{LabHost.Def.Title}: {who} asked for another deal ({what}) {now - last:0} s after the last one; held back (one ask every 10 minutes).");
                }
                return false;
            }
            LastOffer[key] = now;
        }
        catch { }
        return true;
    }

    private static bool OurCustomer(Il2CppScheduleOne.Economy.Customer c)
    {
        // Matches the NPC ID's start against the lab prefix, ignoring case; a null ID or an
        // exception counts as not ours.
        try { var id = c?.NPC?.ID; return id != null && id.StartsWith(LabHost.Def.Prefix, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// If the orderable list holds at least one lab product, every other product is removed; a list
    /// with no lab products is left as it is. It walks backwards so RemoveAt doesn't skip entries.
    /// </summary>
    private static void OrderablePostfix(Il2CppScheduleOne.Economy.Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductDefinition> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
            bool hasOurs = false;
            for (int i = 0; i < __result.Count; i++) if (LabHost.Def.IsOurs(__result[i]?.ID)) { hasOurs = true; break; }
            if (!hasOurs) return;
            for (int i = __result.Count - 1; i >= 0; i--)
                if (!LabHost.Def.IsOurs(__result[i]?.ID)) __result.RemoveAt(i);
        }
        catch { }
    }

    /// <summary>
    /// Same filter as OrderablePostfix, applied to product and quantity pairs through each pair's
    /// Item1.
    /// </summary>
    private static void OrderableQtyPostfix(Il2CppScheduleOne.Economy.Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
            bool hasOurs = false;
            for (int i = 0; i < __result.Count; i++) if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) { hasOurs = true; break; }
            if (!hasOurs) return;
            for (int i = __result.Count - 1; i >= 0; i--)
                if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) __result.RemoveAt(i);
        }
        catch { }
    }
}
