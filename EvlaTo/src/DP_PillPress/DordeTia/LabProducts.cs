/*
 * Defines one custom product kind and its products, builds their game items and visuals, adds a
 * Product Manager section for the kind, and changes how some customers order. Init must run first:
 * it fixes each product's id and the kind, then hooks BuildAll to pre-load and icon saving to load
 * completion. BuildAll borrows models from a game product found by Template, and on its first
 * successful run registers loose, baggie and jar looks through Profiles. Update is called
 * repeatedly; it runs the once-per-save Tidy and retries the kind metadata on a timer. Patch
 * installs Harmony hooks on Customer that keep our own customers on our products and hold back
 * repeated deal offers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using DP_PillPress.ZenroLix;
using S1API.Items;
using S1API.Lifecycle;
using S1API.Products;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    internal static class LabProducts
    {
        /// <summary>
        /// Built in Init; while it is null, Update skips the Product Manager section.
        /// </summary>
        public static ProductKind Kind;
        /// <summary>
        /// _built makes later pre-load events do nothing after a full build, and _profiles keeps
        /// presentation profiles from being registered twice. _metaTries and _nextMeta pace the
        /// metadata attempts in Update.
        /// </summary>
        private static bool _built, _profiles, _metaDone, _tidied; private static int _metaTries; private static float _nextMeta;
        public static void Init()
        {
            LabDef d = LabHost.Def;
            // Ids take the form Ns + ":products/" + Key, so namespace "n" and key "k" give
            // "n:products/k"; BuildAll, Native and Tidy all use this id.
            foreach (var p in d.Products) p.Id = d.Ns + ":products/" + p.Key;
            // The kind id is Ns + ":" + Short, and it is made compatible with the game drug type
            // in d.Compat.
            Kind = new ProductKindBuilder(d.Ns + ":" + d.Short)
                .WithCompatibilityDrugType(d.Compat)
                .Build();
            LabMixing.Register(d, Kind);
            GameLifecycle.OnPreLoad += BuildAll;
            // Reads LabHost.Def again when loading completes instead of using the local d.
            GameLifecycle.OnLoadComplete += () => LabIcons.SaveWhenReady(LabHost.Def.Products);
        }
        /// <summary>
        /// Picks the game product whose representations every product copies. It tries, in order: a
        /// "type:" template resolved through LabInv to an item of that drug type, the template as a
        /// plain item id, the first registry product with no ':' in its id whose drug type matches
        /// Compat, and finally "ogkush". It can still return null.
        /// </summary>
        private static ProductDefinition Template()
        {
            LabDef d = LabHost.Def;
            // Substring(5) strips "type:", and the enum parse ignores case, so "type:X" looks for
            // a DrugType named X.
            if (!string.IsNullOrEmpty(d.Template) && d.Template.StartsWith("type:") && System.Enum.TryParse(d.Template.Substring(5), true, out DrugType dt))
            {
                string id = LabInv.AnyOfTypeId(dt);
                if (id != null) { var pd = ItemManager.GetDefinition(id) as ProductDefinition; if (pd != null) { Kit.Log?.Msg(d.Title + ": products borrow from '" + id + "'."); return pd; } }
            }
            if (!string.IsNullOrEmpty(d.Template)) { var pd = ItemManager.GetDefinition(d.Template) as ProductDefinition; if (pd != null) return pd; }
            // Ids containing ':' are skipped so that only non-namespaced products are borrowed,
            // and the match must also resolve through ItemManager. Any exception falls through to
            // the last default.
            try { var all = Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems(); for (int i = 0; all != null && i < all.Count; i++) { var pd = all[i]?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>(); if (pd == null || pd.ID.Contains(":") || (int)pd.DrugType != (int)d.Compat) continue; var own = ItemManager.GetDefinition(pd.ID) as ProductDefinition; if (own != null) { Kit.Log?.Msg(d.Title + ": products borrow from '" + pd.ID + "'."); return own; } } } catch {}
            return ItemManager.GetDefinition("ogkush") as ProductDefinition;
        }
        private static void BuildAll()
        {
            if (_built) return;
            LabDef d = LabHost.Def;
            try {
                var src = Template();
                // Returns without setting _built, so the next pre-load event tries the whole build
                // again.
                if (src == null) { Kit.Log?.Error(d.Title + ": no game product to borrow from, so the products aren't there this time."); return; }
                var packs = new List<PackagingDefinition>();
                // Baggie and jar are added only if the game returns them, so the packaging list
                // can be shorter than two.
                var baggie = ProductPopulator.GetPackaging("baggie");
                var jar = ProductPopulator.GetPackaging("jar");
                if (baggie != null) packs.Add(baggie);
                if (jar != null) packs.Add(jar);
                // The custom pack is added to the game registry only if it isn't there already.
                // Failures are ignored here, and the next line checks whether the pack now
                // resolves.
                try { if (LabPack.Def != null && !Il2CppScheduleOne.Registry.ItemExists(LabPack.Def.ID)) Singleton<Il2CppScheduleOne.Registry>.Instance.AddToRegistry(LabPack.Def); } catch {}
                // The warning appears only when the lab defines a pack, so a lab without one
                // quietly uses baggies and jars.
                if (LabPack.Def != null && ItemManager.GetDefinition(LabPack.Def.ID) is PackagingDefinition pk) packs.Add(pk); else if (d.Pack != null) Kit.Log?.Warning(d.Title + ": the " + d.Pack.Name + " isn't ready, so products only go in baggies and jars this time.");
                foreach (var p in d.Products)
                {
                    try {
                        // Profiles are registered only during the first full build.
                        if (!_profiles) Profiles(p);
                        // If one product fails, the error is logged and the loop goes on, and that
                        // product's p.Def keeps its earlier value.
                        p.Def = CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                            .WithName(p.Name)
                            .WithDescription(p.Description ?? "")
                            .WithProductPrice(p.Price)
                            .WithProperties(p.Properties)
                            .WithLegalStatus(LegalStatus.ControlledSubstance)
                            .WithBaseAddictiveness(p.Addictiveness)
                            .WithDefaultQuality(Quality.Standard)
                            .WithValidPackaging(packs.ToArray())
                            .WithRepresentationsFrom(src)
                            .Build();
                    } catch (Exception e) { Kit.Log?.Error(d.Title + ": " + p.Name + " couldn't be made (" + e.Message + ")."); }
                }
                // Both flags are set even if some products failed, and the log counts every spec
                // whether or not it was built.
                _profiles = true; _built = true;
                Kit.Log?.Msg(d.Title + ": " + d.Products.Length + " products ready."); }
            catch (Exception e) { Kit.Log?.Error(d.Title + ": the products couldn't be made (" + e.Message + ")."); }
        }
        /// <summary>
        /// Scale is applied uniformly on all three axes.
        /// </summary>
        private static ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale)
            => new ProductPresentationTransform(pos, euler, Vector3.one * scale);
        /// <summary>
        /// Registers each look under the lab namespace and product id, and also keeps it in
        /// MixLooks under the product key so LabMixing can reuse it.
        /// </summary>
        private static void Profiles(ProductSpec p)
        {
            LabDef d = LabHost.Def;
            // A single factory is shared by the loose visual and by the baggie and jar contents.
            Func<GameObject> prodSrc = () => LabModels.ProductSource(p);
            var ppb = new ProductPresentationProfileBuilder()
                .WithLooseVisual(prodSrc, Pose(Vector3.zero, p.Euler, p.Scale))
                .WithFunctionalProductConvexMeshColliders();
            // An icon cached by LabIcons is used first. Without one, a 512 px icon is rendered
            // from the loose visual at IconEuler, which LabIcons.SaveWhenReady can store after
            // loading.
            Sprite cachedIcon = LabIcons.Load(p);
            if (cachedIcon != null) ppb.WithIcon(() => cachedIcon);
            else ppb.WithGeneratedIconFromLooseVisual(512, true, 0.82f).WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale));
            var presentation = ppb.Build();
            ProductPresentationProfileRegistry.RegisterForProduct(d.Ns, p.Id, presentation);
            MixLooks.Pres[p.Key] = presentation;
            var bag = new ProductPackagingContentProfileBuilder()
                .WithContent(prodSrc);
            // With no Baggie positions, there is a single placement at the origin. Rotation is
            // BagEuler, or Euler if that is missing, and scale is Scale * BagScale, so 0.5 and 0.8
            // give 0.4.
            foreach (Vector3 v in p.Baggie ?? new[] { Vector3.zero })
                bag.AddPlacement(Pose(v, p.BagEuler ?? p.Euler, p.Scale * p.BagScale));
            var bagPresentation = bag.Build();
            ProductPackagingContentProfileRegistry.Register(d.Ns, p.Id, "baggie", bagPresentation);
            MixLooks.Bag[p.Key] = bagPresentation;
            var jarPro = new ProductPackagingContentProfileBuilder().WithContent(prodSrc);
            // The default jar placement is raised to y = 0.02. Jar contents also use BagScale.
            foreach (Vector3 v in p.Jar ?? new[] { new Vector3(0f, 0.02f, 0f) })
                jarPro.AddPlacement(Pose(v, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
            var jarPresentation = jarPro.Build();
            ProductPackagingContentProfileRegistry.Register(d.Ns, p.Id, "jar", jarPresentation);
            MixLooks.Jar[p.Key] = jarPresentation;
        }
        // The game's own drug item behind one of our products, or null.
        public static Il2CppScheduleOne.Product.ProductDefinition Native(ProductSpec p)
        {
            // A null spec, a null id or a failed lookup all give null.
            try { return p != null && p.Id != null ? Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.Product.ProductDefinition>(p.Id) : null; }
            catch { return null; }
        }
        /// <summary>
        /// Re-arms Tidy, including its 8 s wait, for the next save. LastOffer and the metadata
        /// state are left as they are.
        /// </summary>
        public static void Reset() { _tidyAt = -1f; _tidied = false; }
        // Once per save, on the host, products marked to be unlisted once are taken off the list if they are still listed.
        private static float _tidyAt = -1f;
        private static void Tidy()
        {
            // Nothing is done until FortifyApi reports that its data is ready.
            if (_tidied || !ElleFen.FortifyApi.DataReady) return;
            if (_tidyAt < 0f) { _tidyAt = Time.unscaledTime + 8f; return; }  // let the session sync
            if (Time.unscaledTime < _tidyAt) return;
            // _tidied is set before the host check, so clients also stop checking after the first
            // pass.
            _tidied = true;
            if (!ElleFen.FortifyApi.IsHost) return;
            LabDef d = LabHost.Def;
            try {
                var listed = Il2CppScheduleOne.Product.ProductManager.ListedProducts; var pm = NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
                foreach (var p in d.Products)
                {
                    if (!p.UnlistOnce) continue;
                    // The marker is saved before checking whether the product is listed, so each
                    // product is considered once per save even when it wasn't listed.
                    string key = "Unlisted:" + p.Key; if (ElleFen.FortifyApi.GetData(key) == "1") continue; ElleFen.FortifyApi.SetData(key, "1");
                    var def = Native(p); bool on = false;
                    // Listing is found by comparing the game definition's ID with ListedProducts.
                    // If Native returns null, on stays false and the product is skipped.
                    for (int i = 0; def != null && listed != null && i < listed.Count; i++) if (listed[i] != null && listed[i].ID == def.ID) { on = true; break; }
                    if (!on || pm == null) continue;
                    pm.SetProductListed(p.Id, false);
                    ElleFen.FortifyApi.Notify(d.Title, p.Name + " aren't listed for sale any more, so customers stop asking for them. List them in your Product Manager if you want to sell them.");
                    Kit.Log?.Msg(d.Title + ": " + p.Name + " were listed for sale by an earlier version; taken off the list (once per save).");
                }
            } catch (Exception e) { Kit.Log?.Warning(d.Title + ": tidying the product list (" + e.Message + ")."); }
        }
        public static void Update()
        {
            Tidy();
            // Attempts run at most seven times (tries 0 through 6), at least 4 s apart. An
            // exception on the third or a later attempt ends them early.
            if (_metaDone || Kind == null || _metaTries > 6 || Time.unscaledTime < _nextMeta) return;
            _nextMeta = Time.unscaledTime + 4f; _metaTries++;
            LabDef d = LabHost.Def;
            ProductSpec s = null;
            // The icon shows the first product that isn't marked Base, or else the first product.
            // An empty list ends the attempts.
            foreach (var p in d.Products) if (!p.Base) { s = p; break; }
            if (s == null) s = d.Products.Length > 0 ? d.Products[0] : null;
            if (s == null) { _metaDone = true; return; }
            GameObject stage = null;
            try {
                // The model is staged at y = -540 to render it away from the scene, and finally
                // destroys the stage on every path.
                stage = new GameObject(Kit.Prefix + "KindIconTemp"); stage.transform.position = new Vector3(0f, -540f, 0f);
                var vis = UnityEngine.Object.Instantiate(LabModels.ProductSource(s), stage.transform); vis.transform.localPosition = Vector3.zero; vis.transform.localRotation = Quaternion.Euler(s.IconEuler);
                var icon = S1API.Rendering.IconFactory.GenerateIconSprite(stage.transform, 256, false, true, 0.8f);
                // A null icon returns without setting _metaDone, so a later Update retries. The
                // hide flags keep the sprite and texture from being unloaded as unused assets.
                if (icon == null) return; icon.name = Kit.Prefix + "KindIcon"; icon.hideFlags = HideFlags.DontUnloadUnusedAsset; if (icon.texture != null) icon.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                new ProductKindMetadataBuilder(Kind).WithDisplayName(d.KindName).WithColor(d.Accent).WithIcon(icon).WithSortOrder(60).WithProductManagerVisibility(true).Build();
                _metaDone = true; Kit.Log?.Msg(d.Title + ": '" + d.KindName + "' section added to the Product Manager.");
            } catch (Exception e) { Kit.Log?.Warning(d.Title + ": Product Manager section (" + e.Message + ")."); if (_metaTries > 2) _metaDone = true; }
            finally { if (stage != null) UnityEngine.Object.Destroy(stage); }
        }
        // Our own customers ask only for our products whenever any of them is among what they could order.
        public static void Patch(Harmony h)
        {
            try { h.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProducts"), postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderablePostfix))); }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            try { h.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProductsWithQuantities"), postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderableQtyPostfix))); }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            // A second deal for our products from the same customer within ten minutes is held back.
            try { h.Patch(AccessTools.Method(typeof(Customer), "OfferContract"), prefix: new HarmonyMethod(typeof(LabProducts), nameof(OfferPrefix))); }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ")."); }
        }
        /// <summary>
        /// Returning false skips the game's OfferContract. The offer goes through when the customer
        /// already has a pending offer, when no product in the deal is ours, or when anything
        /// throws.
        /// </summary>
        private static bool OfferPrefix(Customer __instance, ContractInfo info)
        {
            try {
                var entries = info?.Products?.entries;
                if (__instance == null || entries == null) return true;
                if (__instance.OfferedContractInfo != null) return true;
                bool ours = false;
                for (int i = 0; i < entries.Count; i++) if (LabHost.Def.IsOurs(entries[i]?.ProductID)) { ours = true; break; }
                if (!ours) return true;
                string cid = "";
                try { cid = __instance.NPC != null ? __instance.NPC.FullName : ""; } catch {}
                // Customers are keyed by NPC full name, or by instance id when the name is empty.
                string who = string.IsNullOrEmpty(cid) ? __instance.GetInstanceID().ToString() : cid;
                float now = Time.unscaledTime;
                // Within 600 s of the last allowed offer, the offer is refused. The log line is
                // throttled to once per 120 s across all customers.
                if (LastOffer.TryGetValue(who, out float last) && now - last < 600f)
                {
                    if (now - _repeatLoggedAt > 120f)
                    {
                        _repeatLoggedAt = now;
                        string what = ""; try { what = info.Products.GetCommaSeperatedString(); } catch {}
                        Kit.Log?.Warning(LabHost.Def.Title + ": " + cid + " asked for another deal (" + what + ") " + (now - last).ToString("0") + " s after the last one; held back (one ask every 10 minutes).");
                    }
                    return false;
                }
                // Only allowed offers reset the timer, so the window counts from the last deal
                // that went through.
                LastOffer[who] = now;
            } catch {}
            return true;
        }
        /// <summary>
        /// Entries are only added or overwritten, and Reset leaves them in place.
        /// </summary>
        private static readonly Dictionary<string, float> LastOffer = new();
        /// <summary>
        /// Starting at -1000 lets the first refused offer always be logged.
        /// </summary>
        private static float _repeatLoggedAt = -1000f;
        /// <summary>
        /// Our customers are NPCs whose ID starts with Def.Prefix, compared without regard to case.
        /// </summary>
        private static bool OurCustomer(Customer c) { try { string id = c?.NPC?.ID; return id != null && id.StartsWith(LabHost.Def.Prefix, StringComparison.OrdinalIgnoreCase); } catch { return false; } }
        private static void OrderablePostfix(Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductDefinition> __result)
        {
            try {
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool ours = false;
                for (int i = 0; i < __result.Count; i++) if (LabHost.Def.IsOurs(__result[i]?.ID)) { ours = true; break; }
                if (!ours) return;
                // The list is walked backwards so that RemoveAt doesn't skip entries. For example,
                // [a, ours1, b] becomes [ours1], while a list with none of ours is left unchanged.
                for (int i = __result.Count - 1; i >= 0; i--) if (!LabHost.Def.IsOurs(__result[i]?.ID)) __result.RemoveAt(i);
            } catch {}
        }
        /// <summary>
        /// Uses the same rule as OrderablePostfix on (product, quantity) pairs, checking each
        /// pair's product.
        /// </summary>
        private static void OrderableQtyPostfix(Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>> __result)
        {
            try {
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool ours = false;
                for (int i = 0; i < __result.Count; i++) if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) { ours = true; break; }
                if (!ours) return;
                for (int i = __result.Count - 1; i >= 0; i--) if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) __result.RemoveAt(i);
            } catch {}
        }
    }
}
