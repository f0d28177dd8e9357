/*
 * Builds the lab's products on top of an existing game product and keeps them working during play.
 * Init names the shared kind, registers mixing and hooks BuildAll to pre-load. BuildAll picks a
 * template through Template, gathers packaging and, on its first full pass, registers each
 * product's look through Profiles before creating the definition. Update is polled each frame: it
 * runs Tidy, which unlists marked products once per save on the host, and retries the kind's
 * Product Manager section a limited number of times. Patch installs Harmony hooks that keep the
 * lab's own customers ordering only lab products and space out deal offers for them.
 */
using System.Collections.Generic;
using MelonLoader;
using S1API.Items;
using S1API.Lifecycle;
using S1API.Products;
using S1API.Rendering;
using UnityEngine;
using DP_PoppyLab.ElleFen;
using DP_PoppyLab.ZenroLix;
using HarmonyLib;

namespace DP_PoppyLab.DordeTia
{
    /// <summary>
    /// The lab's own sellable products: each its own definition, name,
    /// price, effects, look and packaging, all under one product kind.
    /// </summary>
    internal static class LabProducts
    {
        /// <summary>
        /// One kind for the whole lab, named for the mod, with the
        /// configured base drug type for compatibility.
        /// </summary>
        public static ProductKind Kind;

        /// <summary>
        /// The products are built once, in OnPreLoad; a failed attempt is
        /// retried on the next load.
        /// </summary>
        private static bool _built;
        /// <summary>
        /// Keeps Profiles from registering the looks again on a later build; it is set together
        /// with _built after the product loop.
        /// </summary>
        private static bool _profiles;
        /// <summary>
        /// Ends the Product Manager section attempts in Update, whether on success, when there is
        /// no product, or after repeated failures.
        /// </summary>
        private static bool _metaDone;
        /// <summary>
        /// Counts section attempts; Update stops once this exceeds 6, so at most seven tries run.
        /// </summary>
        private static int _metaTries;
        /// <summary>
        /// Unscaled time before which Update skips the next section attempt; each try pushes it 4
        /// seconds ahead.
        /// </summary>
        private static float _nextMeta;

        /// <summary>
        /// IDs are assigned before Kind is built and before BuildAll is subscribed, so every
        /// product has its Id by the time any builder or registry call reads it.
        /// </summary>
        public static void Init()
        {
            var def = LabHost.Def;
            // IDs under the mod's own namespace: no two mods collide.
            foreach (var p in def.Products) p.Id = def.Ns + ":products/" + p.Key;
            // The kind ID is Ns + ":" + Short, so there is one kind per lab.
            Kind = new ProductKindBuilder(def.Ns + ":" + def.Short)
                .WithCompatibilityDrugType(def.Compat)
                .Build();
            LabMixing.Register(def, Kind);
            GameLifecycle.OnPreLoad += BuildAll;
            // Icons are saved to the cache once the game has loaded.
            GameLifecycle.OnLoadComplete += () => LabIcons.SaveWhenReady(LabHost.Def.Products);
        }

        /// <summary>
        /// The game product the lab is built on top of: any product the same
        /// base kind already uses.
        /// </summary>
        private static ProductDefinition Template()
        {
            // Tries four sources in order: a "type:" lookup, the exact template id, a scan of the
            // native registry, and finally a fixed id.
            var def = LabHost.Def;
            // A "type:" template means "borrow from any game substance with
            // this base drug type".
            if (!string.IsNullOrEmpty(def.Template) && def.Template.StartsWith("type:")
                && System.Enum.TryParse(def.Template.Substring(5), true, out DrugType kindTyped))
            {
                // AnyOfTypeId gives an item id of that type or null; a null id or a non-product
                // item drops through to the later steps. Substring(5) cuts the five characters of
                // "type:", and TryParse ignores case, so an unknown type name also skips this
                // step.
                string typeId = LabInv.AnyOfTypeId(kindTyped);
                if (typeId != null)
                {
                    var viaKind = ItemManager.GetDefinition(typeId) as ProductDefinition;
                    if (viaKind != null)
                    {
                        Kit.Log?.Msg(def.Title + ": products borrow from '" + typeId + "'.");
                        return viaKind;
                    }
                }
            }

            // Then try the exact configured template id.
            if (!string.IsNullOrEmpty(def.Template))
            {
                // Falls through when the id is unknown or the item is not a product definition.
                var direct = ItemManager.GetDefinition(def.Template) as ProductDefinition;
                if (direct != null) return direct;
            }

            // Finally, search the runtime registry for any game product of the
            // expected base kind.
            try
            {
                var items = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems();
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    var pd = items[i]?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                    if (pd == null) continue;
                    string id = pd.ID;
                    // IDs containing a colon, such as the namespaced ones Init assigns, are
                    // skipped.
                    if (id.Contains(":")) continue;
                    // Both enums are cast to int so the native item's drug type can be compared
                    // with the configured one.
                    if ((int)pd.DrugType != (int)def.Compat) continue;

                    // The match is fetched again through ItemManager so that the S1API
                    // ProductDefinition is returned rather than the native one; any exception in
                    // the scan is swallowed and the fixed fallback is used.
                    var variant = ItemManager.GetDefinition(id) as ProductDefinition;
                    if (variant != null)
                    {
                        Kit.Log?.Msg(def.Title + ": products borrow from '" + id + "'.");
                        return variant;
                    }
                }
            }
            catch { }

            // Last resort.
            return ItemManager.GetDefinition("ogkush") as ProductDefinition;
        }

        /// <summary>
        /// Runs on every pre-load but only does work until _built is set. A null template, or an
        /// exception thrown outside the per-product loop, leaves _built false so the next load
        /// tries again. A single product's failure is logged and skipped without stopping the
        /// others.
        /// </summary>
        private static void BuildAll()
        {
            if (_built) return;
            var def = LabHost.Def;
            try
            {
                var baseProduct = Template();
                if (baseProduct == null)
                {
                    Kit.Log?.Error(def.Title + ": no game product to borrow from, so the products aren't there this time.");
                    return;
                }

                // One packaging list is passed to every product: the baggie and the jar when the
                // game has them, plus the lab's own pack when it is registered.
                var pkgs = new List<PackagingDefinition>();
                var baggie = ProductPopulator.GetPackaging("baggie");
                var jar = ProductPopulator.GetPackaging("jar");
                if (baggie != null) pkgs.Add(baggie);
                if (jar != null) pkgs.Add(jar);

                try
                {
                    // The lab pack is added to the native registry only if its ID is not already
                    // there, so a repeated build does not add it again; errors here are swallowed
                    // and the check below decides.
                    if (LabPack.Def != null && !Il2CppScheduleOne.Registry.ItemExists(LabPack.Def.ID))
                        Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.AddToRegistry(LabPack.Def);
                }
                catch { }

                // The pack is used only once ItemManager returns it as a packaging definition;
                // otherwise, if the lab defines a pack, a warning is logged and products go
                // without it.
                if (LabPack.Def != null && ItemManager.GetDefinition(LabPack.Def.ID) is PackagingDefinition pkg)
                {
                    pkgs.Add(pkg);
                }
                else if (def.Pack != null)
                {
                    Kit.Log?.Warning(def.Title + ": the " + def.Pack.Name + " isn't ready, so products only go in baggies and jars this time.");
                }

                foreach (var p in def.Products)
                {
                    try
                    {
                        // Profiles are registered once, before the product is built.
                        if (!_profiles) Profiles(p);
                        // The template supplies the representations, and the built definition is
                        // kept on the spec in p.Def.
                        p.Def = CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                            .WithName(p.Name)
                            .WithDescription(p.Description ?? "")
                            .WithProductPrice(p.Price)
                            .WithProperties(p.Properties)
                            .WithLegalStatus(LegalStatus.ControlledSubstance)
                            .WithBaseAddictiveness(p.Addictiveness)
                            .WithDefaultQuality(Quality.Standard)
                            .WithValidPackaging(pkgs.ToArray())
                            .WithRepresentationsFrom(baseProduct)
                            .Build();
                    }
                    catch (System.Exception e)
                    {
                        Kit.Log?.Error($"{def.Title}: {p.Name} couldn't be made ({e.Message}).");
                    }
                }
                // Both flags are set once the loop finishes, whatever each product's outcome.
                _profiles = true;
                _built = true;
                Kit.Log?.Msg($"{def.Title}: {def.Products.Length} products ready.");
            }
            catch (System.Exception ex)
            {
                // A failed attempt is not recorded as success, so it can be retried.
                Kit.Log?.Error(def.Title + ": the products couldn't be made (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Scales uniformly, so a scale of 0.5 gives (0.5, 0.5, 0.5).
        /// </summary>
        private static ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale)
            => new ProductPresentationTransform(pos, euler, Vector3.one * scale);

        // The product's look: loose visual, icon, and the contents of a
        // baggie and a jar, each registered under the product's ID.
        private static void Profiles(ProductSpec p)
        {
            // One source delegate feeds the loose visual and both packaging profiles, so each
            // builds its model from LabModels.ProductSource for this spec.
            var def = LabHost.Def;
            System.Func<GameObject> source = () => LabModels.ProductSource(p);
            var pb = new ProductPresentationProfileBuilder()
                .WithLooseVisual(source, Pose(Vector3.zero, p.Euler, p.Scale))
                .WithFunctionalProductConvexMeshColliders();
            // A cached icon when there is one, else one generated from the
            // loose visual.
            Sprite cachedIcon = LabIcons.Load(p);
            if (cachedIcon != null) pb.WithIcon(() => cachedIcon);
            else
            {
                // A generated icon is posed by IconEuler rather than Euler, at the same Scale.
                pb.WithGeneratedIconFromLooseVisual(512, true, 0.82f)
                    .WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale));
            }
            ProductPresentationProfile pres = pb.Build();
            ProductPresentationProfileRegistry.RegisterForProduct(LabHost.Def.Ns, p.Id, pres);
            // Keep our own references to the profiles.
            MixLooks.Pres[p.Key] = pres;

            var bag = new ProductPackagingContentProfileBuilder().WithContent(source);
            // Without configured baggie placements, a single placement at the origin is used. Each
            // placement takes BagEuler if set, else Euler, and a scale of Scale times BagScale,
            // e.g. 0.8 × 0.5 = 0.4.
            foreach (var s in p.Baggie ?? new[] { Vector3.zero })
                bag.AddPlacement(Pose(s, p.BagEuler ?? p.Euler, p.Scale * p.BagScale));
            var bagProfile = bag.Build();
            ProductPackagingContentProfileRegistry.Register(LabHost.Def.Ns, p.Id, "baggie", bagProfile);
            MixLooks.Bag[p.Key] = bagProfile;

            var jr = new ProductPackagingContentProfileBuilder().WithContent(source);
            // The jar default is a single placement lifted 0.02 on Y; jar contents also scale by
            // BagScale, like the baggie.
            foreach (var s in p.Jar ?? new[] { new Vector3(0f, 0.02f, 0f) })
                jr.AddPlacement(Pose(s, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
            var jarProfile = jr.Build();
            ProductPackagingContentProfileRegistry.Register(LabHost.Def.Ns, p.Id, "jar", jarProfile);
            MixLooks.Jar[p.Key] = jarProfile;
        }

        /// <summary>The native item for a product of ours, or null.</summary>
        public static Il2CppScheduleOne.Product.ProductDefinition Native(ProductSpec p)
        {
            // Returns null for a null spec or an unset Id, and turns any lookup exception into
            // null as well.
            try { return p == null || p.Id == null ? null : Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.Product.ProductDefinition>(p.Id); }
            catch { return null; }
        }

        /// <summary>Sandbox reset: re-tidy once on the next foothold.</summary>
        public static void Reset() { _tidyAt = -1f; _tidied = false; }

        // Products marked to be unlisted are taken off the sale list once per
        // save (remembered with their own key), by the host only, a few
        // seconds after the save's data is ready, and with a note about it.
        private static float _tidyAt = -1f;
        /// <summary>
        /// Set once the delay has passed, on host and client alike, so Tidy does nothing further
        /// until Reset.
        /// </summary>
        private static bool _tidied;

        /// <summary>
        /// Called from Update each frame. The first call after the data is ready arms an 8-second
        /// timer: ready at t=100 gives _tidyAt=108, and the work runs on the first call at or after
        /// 108.
        /// </summary>
        private static void Tidy()
        {
            if (_tidied || !FortifyApi.DataReady) return;
            if (_tidyAt < 0f) { _tidyAt = Time.unscaledTime + 8f; return; }
            if (Time.unscaledTime < _tidyAt) return;
            _tidied = true;
            // Non-hosts stop here with _tidied already true, so they never retry.
            if (!FortifyApi.IsHost) return;
            var def = LabHost.Def;
            try
            {
                var listed = Il2CppScheduleOne.Product.ProductManager.ListedProducts;
                var mgr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
                foreach (var p in def.Products)
                {
                    if (!p.UnlistOnce) continue;
                    string key = "Unlisted:" + p.Key;
                    // The "Unlisted:" flag is written before the listing is checked, so each
                    // product is considered at most once per save even when it was not listed.
                    if (FortifyApi.GetData(key) == "1") continue;
                    FortifyApi.SetData(key, "1");
                    var nat = Native(p);
                    bool isListed = false;
                    // Compares native IDs against the game's listed products; a missing native
                    // item or list counts as not listed.
                    for (int i = 0; nat != null && listed != null && i < listed.Count; i++)
                        if (listed[i] != null && listed[i].ID == nat.ID) { isListed = true; break; }
                    if (!isListed || mgr == null) continue;
                    mgr.SetProductListed(p.Id, false);
                    FortifyApi.Notify(def.Title, p.Name + " aren't listed for sale any more, so customers stop asking for them. List them in your Product Manager if you want to sell them.");
                    Kit.Log?.Msg(def.Title + ": " + p.Name + " were listed for sale by an earlier version; taken off the list (once per save).");
                }
            }
            catch (System.Exception ex) { Kit.Log?.Warning(def.Title + ": tidying the product list (" + ex.Message + ")."); }
        }

        /// <summary>
        /// After Tidy, builds the kind's Product Manager entry. This needs Kind set, tries at most
        /// once every 4 seconds, and gives up after seven tries.
        /// </summary>
        public static void Update()
        {
            Tidy();
            if (_metaDone || Kind == null || _metaTries > 6 || Time.unscaledTime < _nextMeta) return;
            _nextMeta = Time.unscaledTime + 4f;
            _metaTries++;
            var def = LabHost.Def;
            ProductSpec head = null;
            // The icon uses the first product not marked Base, else the first product; with no
            // products at all, the section is never made.
            foreach (var p in def.Products) if (!p.Base) { head = p; break; }
            if (head == null) head = def.Products.Length > 0 ? def.Products[0] : null;
            if (head == null) { _metaDone = true; return; }
            GameObject pose = null;
            try
            {
                pose = new GameObject(Kit.Prefix + "KindIconTemp");
                // The temporary object sits at y = -540 while the icon is rendered; the finally
                // block destroys it, and with it the copied model, which is its child.
                pose.transform.position = new Vector3(0f, -540f, 0f);
                var copy = UnityEngine.Object.Instantiate(LabModels.ProductSource(head), pose.transform);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.Euler(head.IconEuler);
                var sprite = IconFactory.GenerateIconSprite(pose.transform, 256, false, true, 0.8f);
                if (sprite != null)
                {
                    sprite.name = Kit.Prefix + "KindIcon";
                    // Marked DontUnloadUnusedAsset so that Unity's unused-asset unloading does not
                    // free the sprite and its texture once the temporary object is gone.
                    sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    if (sprite.texture != null) sprite.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    new ProductKindMetadataBuilder(Kind)
                        .WithDisplayName(def.KindName)
                        .WithColor(def.Accent)
                        .WithIcon(sprite)
                        .WithSortOrder(60)
                        .WithProductManagerVisibility(true)
                        .Build();
                    // A null sprite leaves _metaDone false, so the attempt repeats after the
                    // 4-second wait.
                    _metaDone = true;
                    Kit.Log?.Msg(def.Title + ": '" + def.KindName + "' section added to the Product Manager.");
                }
            }
            catch (System.Exception ex)
            {
                Kit.Log?.Warning(LabHost.Def.Title + ": Product Manager section (" + ex.Message + ").");
                // After an exception, _metaDone is set only once more than two tries have run,
                // that is, from the third try on.
                if (_metaTries > 2) _metaDone = true;
            }
            finally { if (pose != null) UnityEngine.Object.Destroy(pose); }
        }

        /// <summary>
        /// Each patch is wrapped on its own, so a missing method only loses that one hook and logs
        /// a warning.
        /// </summary>
        public static void Patch(Harmony h)
        {
            // Our own customers order only our products when any are orderable.
            try
            {
                h.Patch(
                    AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "GetOrderableProducts"),
                    postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderablePostfix)));
            }
            catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            try
            {
                h.Patch(
                    AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "GetOrderableProductsWithQuantities"),
                    postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderableQtyPostfix)));
            }
            catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            // Deal offers for our products are held back when repeated too soon.
            try
            {
                h.Patch(
                    AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Customer), "OfferContract"),
                    prefix: new HarmonyMethod(typeof(LabProducts), nameof(OfferPrefix)));
            }
            catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ")."); }
        }

        // One ask for our products per customer per 10 minutes at most.
        private static readonly System.Collections.Generic.Dictionary<string, float> LastOffer
            = new System.Collections.Generic.Dictionary<string, float>();
        private static float _repeatLoggedAt = -1000f;

        /// <summary>
        /// Harmony prefix: returning false skips OfferContract. It returns true for null input, an
        /// offer already pending, offers without our products, or any exception. Otherwise a second
        /// offer from the same customer within 600 seconds is blocked: with the last at 1000 s, one
        /// at 1300 s is blocked, while one at 1601 s is allowed and recorded.
        /// </summary>
        private static bool OfferPrefix(Il2CppScheduleOne.Economy.Customer __instance,
            Il2CppScheduleOne.Quests.ContractInfo info)
        {
            try
            {
                var list = info?.Products?.entries;
                if (__instance == null || list == null) return true;
                // A deal already going is left alone.
                if (__instance.OfferedContractInfo != null) return true;
                bool ours = false;
                for (int i = 0; i < list.Count; i++)
                    if (LabHost.Def.IsOurs(list[i]?.ProductID)) { ours = true; break; }
                if (!ours) return true;
                string name = "";
                try { name = __instance.NPC != null ? __instance.NPC.FullName : ""; } catch { }
                // Customers are keyed by the NPC's full name, or by the Unity instance ID when the
                // name is empty or cannot be read.
                string key = string.IsNullOrEmpty(name) ? __instance.GetInstanceID().ToString() : name;
                float now = Time.unscaledTime;
                if (LastOffer.TryGetValue(key, out float last) && now - last < 600f)
                {
                    // The warning is limited to one per 120 seconds across all customers.
                    if (now - _repeatLoggedAt > 120f)
                    {
                        _repeatLoggedAt = now;
                        string asked = "";
                        try { asked = info.Products.GetCommaSeperatedString(); } catch { }
                        Kit.Log?.Warning($"{LabHost.Def.Title}: {name} asked for another deal ({asked}) {now - last:0} s after the last one; held back (one ask every 10 minutes).");
                    }
                    return false;
                }
                // Only allowed offers update the timestamp, so blocked offers do not extend the
                // 600-second window.
                LastOffer[key] = now;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// A customer counts as ours when its NPC ID starts with the lab Prefix, ignoring case; any
        /// error or missing NPC means not ours.
        /// </summary>
        private static bool OurCustomer(Il2CppScheduleOne.Economy.Customer c)
        {
            try
            {
                string id = c?.NPC?.ID;
                return id != null && id.StartsWith(LabHost.Def.Prefix, System.StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Harmony postfix that edits the returned list in place. For our customers, if at least
        /// one orderable product is ours, all others are removed; if none are ours, the list is
        /// left whole.
        /// </summary>
        private static void OrderablePostfix(Il2CppScheduleOne.Economy.Customer __instance,
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductDefinition> __result)
        {
            try
            {
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool ours = false;
                for (int i = 0; i < __result.Count; i++)
                    if (LabHost.Def.IsOurs(__result[i]?.ID)) { ours = true; break; }
                if (!ours) return;
                // Walks backwards so that RemoveAt does not shift entries still to be checked.
                for (int i = __result.Count - 1; i >= 0; i--)
                    if (!LabHost.Def.IsOurs(__result[i]?.ID)) __result.RemoveAt(i);
            }
            catch { }
        }

        /// <summary>
        /// Same filter as OrderablePostfix, reading the product from Item1 of each
        /// product-and-quantity tuple.
        /// </summary>
        private static void OrderableQtyPostfix(Il2CppScheduleOne.Economy.Customer __instance,
            Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>> __result)
        {
            try
            {
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool ours = false;
                for (int i = 0; i < __result.Count; i++)
                    if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) { ours = true; break; }
                if (!ours) return;
                for (int i = __result.Count - 1; i >= 0; i--)
                    if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) __result.RemoveAt(i);
            }
            catch { }
        }
    }
}
