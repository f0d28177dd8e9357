/*
 * Registers the lab's products with the game through S1API and ties them to the lab's own
 * customers. Init assigns ids, builds the product kind and hooks BuildAll to preload. BuildAll
 * picks a game product to borrow visuals from, registers packaging and presentation profiles, and
 * builds each product definition. Update runs on unscaled time across repeated calls: it runs a
 * delayed unlisting pass for flagged products on the host and retries the Product Manager header
 * icon a limited number of times. Patch installs Harmony hooks that narrow lab customers'
 * orderable products to the lab's own and hold back repeat deal offers for lab products.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using S1API.Lifecycle;
using S1API.Products;
using S1API.Rendering;
using G = Il2CppScheduleOne.Registry;
using PM = Il2CppScheduleOne.Product.ProductManager;
using Fort = EvlaTo.ElleFen.FortifyApi;
using Kit = EvlaTo.ZenroLix.Kit;
namespace EvlaTo.DordeTia { internal static class LabProducts {
    /// <summary>
    /// Built in Init; Update does nothing for the header while it is null.
    /// </summary>
    public static ProductKind Kind;
    /// <summary>
    /// _built stops BuildAll from running twice; _profiles is set together with it, so profiles are
    /// registered only on the build that completes.
    /// </summary>
    private static bool _built, _profiles;
    public static void Init()
    {
        var def = LabHost.Def;
        // Ids take the form namespace:products/key, which Native later uses to look the product up
        // in the game registry.
        foreach (var p in def.Products) p.Id = def.Ns + ":products/" + p.Key;
        Kind = new ProductKindBuilder(def.Ns + ":" + def.Short).WithCompatibilityDrugType(def.Compat).Build();
        LabMixing.Register(def, Kind);
        // Products are built before the save loads; icons are saved once loading has completed.
        GameLifecycle.OnPreLoad += BuildAll;
        GameLifecycle.OnLoadComplete += () => LabIcons.SaveWhenReady(LabHost.Def.Products);
    }
    private static ProductDefinition Template()
    {
        var def = LabHost.Def;
        // A template of the form "type:" followed by a DrugType name, parsed case-insensitively,
        // first tries the product of that type that LabInv reports.
        if (!string.IsNullOrEmpty(def.Template) && def.Template.StartsWith("type:") && Enum.TryParse<DrugType>(def.Template.Substring(5), true, out var t))
        {
            string anyOwned = LabInv.AnyOfTypeId(t);
            if (anyOwned != null && S1API.Items.ItemManager.GetDefinition(anyOwned) is ProductDefinition owned)
            {
                Kit.Log?.Msg(def.Title + ": products borrow from '" + anyOwned + "'.");
                return owned;
            }
        }
        if (!string.IsNullOrEmpty(def.Template))
            if (S1API.Items.ItemManager.GetDefinition(def.Template) is ProductDefinition wanted) return wanted;
        // The named borrow isn't around: use another game product of the same drug type.
        try
        {
            var all = G.Instance.GetAllItems();
            for (int i = 0; all != null && i < all.Count; i++)
            {
                var pd = all[i]?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>(); if (pd == null) continue;
                // Skips ids with a colon, the namespaced form this code gives its own products,
                // and products whose drug type differs from the compatibility type.
                if (pd.ID.Contains(":") || (int)pd.DrugType != (int)def.Compat) continue;
                if (S1API.Items.ItemManager.GetDefinition(pd.ID) is ProductDefinition owned)
                { Kit.Log?.Msg(def.Title + ": products borrow from '" + pd.ID + "'."); return owned; }
            }
        }
        catch { }
        return S1API.Items.ItemManager.GetDefinition("ogkush") as ProductDefinition; // last resort
    }
    private static void BuildAll()
    {
        if (_built) return;
        var def = LabHost.Def;
        try
        {
            var template = Template();
            // Returning before _built is set lets a later preload try again.
            if (template == null) { Kit.Log?.Error(def.Title + ": no game product to borrow from, so the products aren't there this time."); return; }
            var packs = new List<PackagingDefinition>();
            var b = ProductPopulator.GetPackaging("baggie"); if (b != null) packs.Add(b);
            var j = ProductPopulator.GetPackaging("jar");    if (j != null) packs.Add(j);
            // The lab's packaging is added to the registry when absent; errors here are swallowed,
            // and if the lookup below then finds nothing, products fall back to baggies and jars.
            if (LabPack.Def != null) { try { if (!G.ItemExists(LabPack.Def.ID)) G.Instance.AddToRegistry(LabPack.Def); } catch { } }
            if (LabPack.Def != null && S1API.Items.ItemManager.GetDefinition(LabPack.Def.ID) is PackagingDefinition mine) packs.Add(mine);
            else if (def.Pack != null) Kit.Log?.Warning(def.Title + ": the " + def.Pack.Name + " isn't ready, so products only go in baggies and jars this time.");
            foreach (var p in def.Products)
                try
                {
                    if (!_profiles) Profiles(p);
                    // A product that throws is logged and skipped, so the others are still built.
                    p.Def = CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                        .WithName(p.Name).WithDescription(p.Description ?? "")
                        .WithProductPrice(p.Price).WithProperties(p.Properties)
                        .WithLegalStatus(S1API.Items.LegalStatus.Legal).WithBaseAddictiveness(p.Addictiveness)
                        .WithDefaultQuality(Quality.Standard)
                        .WithValidPackaging(packs.ToArray()).WithRepresentationsFrom(template).Build();
                }
                catch (Exception e) { Kit.Log?.Error($"{def.Title}: {p.Name} couldn't be made ({e.Message})."); }
            // Set even when single products failed, so those are not retried this session.
            _profiles = true; _built = true;
            Kit.Log?.Msg($"{def.Title}: {def.Products.Length} products ready.");
        }
        catch (Exception e) { Kit.Log?.Error(def.Title + ": the products couldn't be made (" + e.Message + ")."); }
    }
    private static ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale)
        => new ProductPresentationTransform(pos, euler, Vector3.one * scale);
    private static void Profiles(ProductSpec p)
    {
        var def = LabHost.Def;
        Func<GameObject> source = () => LabModels.ProductSource(p);
        // The loose visual and every packaging placement share one factory that builds the
        // product's model.
        var presB = new ProductPresentationProfileBuilder().WithLooseVisual(source, Pose(Vector3.zero, p.Euler, p.Scale));
        // An icon saved on disk beats the generated render.
        var cachedIcon = LabIcons.Load(p);
        if (cachedIcon != null)
            presB.WithIcon(() => cachedIcon);
        else
            presB.WithGeneratedIconFromLooseVisual(512, true, 0.82f)
                 .WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale));
        var pres = presB.Build();
        // Each profile is also kept in MixLooks under the product key.
        ProductPresentationProfileRegistry.RegisterForProduct(def.Ns, p.Id, pres); MixLooks.Pres[p.Key] = pres;
        var bagB = new ProductPackagingContentProfileBuilder().WithContent(source);
        // Without configured offsets the baggie gets one placement at the origin and the jar one
        // raised 0.02 on y; both use the bag scale multiplier and fall back to the product's
        // general rotation.
        foreach (var o in p.Baggie ?? new[] { Vector3.zero }) bagB.AddPlacement(Pose(o, p.BagEuler ?? p.Euler, p.Scale * p.BagScale));
        var bag = bagB.Build();
        ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id, "baggie", bag); MixLooks.Bag[p.Key] = bag;
        var jarB = new ProductPackagingContentProfileBuilder().WithContent(source);
        foreach (var o in p.Jar ?? new[] { new Vector3(0, 0.020f, 0) }) jarB.AddPlacement(Pose(o, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
        var jar = jarB.Build();
        ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id, "jar", jar); MixLooks.Jar[p.Key] = jar;
    }
    public static Il2CppScheduleOne.Product.ProductDefinition Native(ProductSpec p)
    {
        // A missing spec or id, or any registry error, gives null instead of an exception.
        try { return p == null || p.Id == null ? null : G.GetItem<Il2CppScheduleOne.Product.ProductDefinition>(p.Id); } catch { return null; }
    }
    /// <summary>
    /// Reset rearms Tidy, so the next session waits and runs the pass again.
    /// </summary>
    private static float _tidyAt = -1f;      public static void Reset() { _tidyAt = -1f; _tidied = false; }
    private static bool _tidied;
    private static void Tidy()
    {
        if (_tidied || !Fort.DataReady) return;
        // The first call after data is ready only starts an 8-second wait; later calls return
        // until it has passed, then the pass runs once.
        if (_tidyAt < 0f) { _tidyAt = Time.unscaledTime + 8f; return; }
        if (Time.unscaledTime < _tidyAt) return;
        _tidied = true;
        // _tidied is set before the host check, so clients also stop checking after one pass.
        if (!Fort.IsHost) return;
        var def = LabHost.Def;
        try
        {
            var listed = PM.ListedProducts;
            var pm = PM.Instance;
            foreach (var p in def.Products)
            {
                if (!p.UnlistOnce) continue;
                string k = "Unlisted:" + p.Key;
                // The saved flag is written before the listing is checked, so each flagged product
                // is handled at most once per save, even if it was not listed.
                if (Fort.GetData(k) == "1") continue;
                Fort.SetData(k, "1");
                var nat = Native(p);
                bool were = false;
                for (int i = 0; nat != null && listed != null && i < listed.Count; i++)
                    if (listed[i] != null && listed[i].ID == nat.ID) { were = true; break; }
                // Only products that were actually listed are unlisted and announced.
                if (!were || pm == null) continue;
                pm.SetProductListed(p.Id, false);
                Fort.Notify(def.Title, p.Name + " aren't listed for sale any more, so customers stop asking for them. List them in your Product Manager if you want to sell them.");
                Kit.Log?.Msg(def.Title + ": " + p.Name + " were listed for sale by an earlier version; taken off the list (once per save).");
            }
        }
        catch (Exception e) { Kit.Log?.Warning(def.Title + ": tidying the product list (" + e.Message + ").");}
    }
    private static bool _metaDone; private static int _metaTries; private static float _nextMeta;
    public static void Update()
    {
        Tidy();
        // At most seven attempts at least 4 seconds apart: attempts run while _metaTries is 0
        // through 6 before the increment.
        if (_metaDone || Kind == null || _metaTries > 6 || Time.unscaledTime < _nextMeta) return;
        _nextMeta = Time.unscaledTime + 4f; _metaTries++;
        var def = LabHost.Def;
        // Header icon: the first product that isn't a base one, else the first product.
        ProductSpec iconProduct = null;
        foreach (var pp in def.Products) if (!pp.Base) { iconProduct = pp; break; }
        if (iconProduct == null && def.Products.Length > 0) iconProduct = def.Products[0];
        // With no products at all, the header is given up.
        if (iconProduct == null) { _metaDone = true; return; }
        // The holder and the model under it are destroyed in finally whether or not an icon was
        // made.
        GameObject holder = null;
        try
        {
            holder = new GameObject(Kit.Prefix + "KindIconTemp");
            // The temporary holder sits at y = -540 while the icon is rendered.
            holder.transform.position = new Vector3(0, -540f, 0);
            var item = UnityEngine.Object.Instantiate(LabModels.ProductSource(iconProduct), holder.transform);
            item.transform.localPosition = Vector3.zero;
            item.transform.localRotation = Quaternion.Euler(iconProduct.IconEuler);
            var icon = IconFactory.GenerateIconSprite(holder.transform, 256, false, true, 0.8f);
            // With no sprite, _metaDone stays false and a later Update retries.
            if (icon != null)
            {
                // The sprite and its texture are flagged so unloading unused assets leaves them in
                // place.
                icon.name = Kit.Prefix + "KindIcon"; icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (icon.texture != null) icon.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                new ProductKindMetadataBuilder(Kind)
                    .WithDisplayName(def.KindName).WithColor(def.Accent).WithIcon(icon)
                    .WithSortOrder(60).WithProductManagerVisibility(true).Build();
                _metaDone = true; Kit.Log?.Msg(def.Title + ": '" + def.KindName + "' section added to the Product Manager.");
            }
        }
        catch (Exception e) { Kit.Log?.Warning(def.Title + ": Product Manager section (" + e.Message + ")."); if (_metaTries > 2) _metaDone = true; }
        finally { if (holder != null) UnityEngine.Object.Destroy(holder); }
    }
    /// <summary>
    /// Starts far in the past so the first held-back offer is always logged.
    /// </summary>
    private static float _repeatLoggedAt = -1000f;
    /// <summary>
    /// Time of the last offer let through, per customer, keyed by NPC full name or, without one,
    /// the Unity instance id.
    /// </summary>
    private static readonly Dictionary<string, float> LastOffer = new Dictionary<string, float>();
    public static void Patch(Harmony h)
    {
        // Each hook is patched in its own try, so one failing target does not stop the others.
        try { h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), nameof(Il2CppScheduleOne.Economy.Customer.GetOrderableProducts)), postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderablePostfix))); }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
        try { h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), nameof(Il2CppScheduleOne.Economy.Customer.GetOrderableProductsWithQuantities)), postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderableQtyPostfix))); }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
        try { h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), nameof(Il2CppScheduleOne.Economy.Customer.OfferContract)), prefix: new HarmonyMethod(typeof(LabProducts), nameof(OfferPrefix))); }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ").");}
    }
    private static bool OfferPrefix(Il2CppScheduleOne.Economy.Customer __instance, Il2CppScheduleOne.Quests.ContractInfo info)
    {
        try
        {
            var entries = info?.Products?.entries;
            if (__instance == null || entries == null) return true;
            // When the customer already has an offered contract, the call goes through untouched.
            if (__instance.OfferedContractInfo != null) return true;
            // Only our own deals: never hold a base game customer's message back.
            bool ours = false;
            for (int i = 0; i < entries.Count; i++) if (LabHost.Def.IsOurs(entries[i]?.ProductID)) { ours = true; break; }
            if (!ours) return true;
            string who = "";
            try { who = __instance.NPC != null ? __instance.NPC.FullName : ""; } catch { }
            string key = string.IsNullOrEmpty(who) ? __instance.GetInstanceID().ToString() : who;
            float now = Time.unscaledTime;
            // A second offer for the same key within 600 seconds is skipped by returning false; an
            // offer 300 s after the last is held back, one at 650 s goes through and resets the
            // time, since held-back offers never update it.
            if (LastOffer.TryGetValue(key, out float last) && now - last < 600f)
            {
                // Warnings about held-back offers are logged at most once every 120 seconds across
                // all customers.
                if (now - _repeatLoggedAt > 120f) { _repeatLoggedAt = now;
                    string what = ""; try { what = info.Products.GetCommaSeperatedString(); } catch { }
                    Kit.Log?.Warning($"{LabHost.Def.Title}: {who} asked for another deal ({what}) {now - last:0} s after the last one; held back (one ask every 10 minutes)."); }
                return false;
            }
            LastOffer[key] = now;
        }
        catch { }
        // Any exception lets the original method run.
        return true;
    }
    private static bool OurCustomer(Il2CppScheduleOne.Economy.Customer c)
    {
        // Lab customers are recognized by an NPC id starting with the lab's prefix, ignoring case.
        try { var id = c?.NPC?.ID; return id != null && id.StartsWith(LabHost.Def.Prefix, StringComparison.OrdinalIgnoreCase); } catch { return false; }
    }
    private static void OrderablePostfix(Il2CppScheduleOne.Economy.Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductDefinition> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
            bool any = false;
            for (int i = 0; i < __result.Count; i++) if (LabHost.Def.IsOurs(__result[i]?.ID)) { any = true; break; }
            // A list with none of the lab's products is left whole, so this filter never empties a
            // customer's list.
            if (!any) return;
            // Walks backwards so removing an entry does not shift the ones still to be checked.
            for (int i = __result.Count - 1; i >= 0; i--) if (!LabHost.Def.IsOurs(__result[i]?.ID)) __result.RemoveAt(i);
        }
        catch { }
    }
    private static void OrderableQtyPostfix(Il2CppScheduleOne.Economy.Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>> __result)
    {
        try
        {
            if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
            bool any = false;
            for (int i = 0; i < __result.Count; i++) if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) { any = true; break; }
            if (!any) return;
            // Same filter as OrderablePostfix, matching on the product in each tuple.
            for (int i = __result.Count - 1; i >= 0; i--) if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) __result.RemoveAt(i);
        }
        catch { }
    }
} }
