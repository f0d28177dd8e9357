/*
 * Sets up one custom product kind and builds a product for each lab spec on a borrowed game
 * product, with loose, baggie and jar looks. It also hooks customer code so the lab's products are
 * ordered and offered the way the lab wants. Init stamps product ids, builds the kind and
 * subscribes BuildAll to the game's pre-load event. BuildAll picks a template through Template and
 * creates every product; Profiles registers each product's looks on the first pass. Update is
 * meant to be polled: it runs Tidy, which unlists flagged products once per save after a delay on
 * the host, and retries giving the kind its Product Manager section. Patch installs the Harmony
 * hooks that throttle repeat deals and narrow the lab's customers' orders.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using S1API.Items;
using S1API.Lifecycle;
using S1API.Products;
using S1API.Rendering;
using UnityEngine;
using FybApi = DP_AngelDustLab.ElleFen.FortifyApi;
using Kit = DP_AngelDustLab.ZenroLix.Kit;
using ProductDefinition = S1API.Products.ProductDefinition;
using PackagingDefinition = S1API.Products.PackagingDefinition;
using DrugType = S1API.Products.DrugType;
using Quality = S1API.Products.Quality;
using LegalStatus = S1API.Items.LegalStatus;
using NativeProduct = Il2CppScheduleOne.Product.ProductDefinition;
using ProductManager = Il2CppScheduleOne.Product.ProductManager;

namespace DP_AngelDustLab.DordeTia
{
    /// <summary>
    /// The lab's products: one custom product kind, a product per spec built on a
    /// borrowed game product (so every product has a model), their loose and
    /// packaged looks, a Product Manager section for the kind, and the filtering of
    /// what the lab's own customers order.
    /// </summary>
    internal static class LabProducts
    {
        /// <summary>
        /// Set only by Init, so Update skips all Product Manager work while this is still null.
        /// </summary>
        public static ProductKind Kind;

        /// <summary>
        /// _built makes later pre-load events return at once; _profiles keeps Profiles from
        /// registering a product's looks twice; _metaDone ends Update's section attempts.
        /// </summary>
        static bool _built, _profiles, _metaDone;
        /// <summary>
        /// Update stops once this exceeds 6. It is counted after the check, so there are at most
        /// seven attempts, spaced by _nextMeta at least four seconds apart.
        /// </summary>
        static int _metaTries;
        static float _nextMeta;

        public static void Init()
        {
            LabDef def = LabHost.Def;
            foreach (var p in def.Products)
            {
                // Ids must exist before BuildAll and Native run; a namespace "lab" and key "x"
                // give "lab:products/x".
                p.Id = def.Ns + ":products/" + p.Key;
            }
            // The kind's id is the namespace and short name joined by a colon, tied to the
            // configured compatible drug type.
            Kind = new ProductKindBuilder(def.Ns + ":" + def.Short)
                .WithCompatibilityDrugType(def.Compat)
                .Build();
            LabMixing.Register(def, Kind);

            // Fires on every load, but _built turns every call after a successful build into a
            // no-op.
            GameLifecycle.OnPreLoad += BuildAll;
            GameLifecycle.OnLoadComplete += () => LabIcons.SaveWhenReady(LabHost.Def.Products);
        }

        static ProductDefinition Template()
        {
            // The template is sought in this order: a "type:" search, then Template as a literal
            // item id, then the first base-game product of the compatible drug type, then
            // "ogkush". The result can still be null.
            LabDef def = LabHost.Def;
            // a "type:XXX" template borrows any game product of that drug type
            if (!string.IsNullOrEmpty(def.Template)
                && def.Template.StartsWith("type:")
                && Enum.TryParse(def.Template.Substring(5), true, out DrugType t))
            {
                // Substring(5) drops the five characters of "type:", and the parse ignores case;
                // if no game item of that type is found, the code falls through to the next step.
                string actual = LabInv.AnyOfTypeId(t);
                if (actual != null
                    && ItemManager.GetDefinition(actual) is ProductDefinition better)
                {
                    Kit.Log?.Msg(def.Title + ": products borrow from '" + actual + "'.");
                    return better;
                }
            }
            // A Template that fails the type search is also tried as a plain item id.
            if (!string.IsNullOrEmpty(def.Template)
                && ItemManager.GetDefinition(def.Template) is ProductDefinition tpl)
                return tpl;
            try
            {
                // Any exception during the registry scan is swallowed and leads to the last-resort
                // lookup.
                var items = Singleton<Registry>.Instance.GetAllItems();
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    var pd = items[i]?.TryCast<NativeProduct>();
                    // Ids with a colon are namespaced, which skips this lab's own
                    // "ns:products/..." items.
                    if (pd == null || pd.ID.Contains(":")) continue;   // base game only
                    // The game's enum and S1API's DrugType are separate types, so they are
                    // compared by their numeric values.
                    if ((int)pd.DrugType != (int)def.Compat) continue;
                    if (ItemManager.GetDefinition(pd.ID) is ProductDefinition found)
                    {
                        Kit.Log?.Msg(def.Title + ": products borrow from '" + pd.ID + "'.");
                        return found;
                    }
                }
            }
            catch { }
            // last resort: the common base-game weed
            return ItemManager.GetDefinition("ogkush") as ProductDefinition;
        }

        static void BuildAll()
        {
            // Set only after a pass reaches the end, so an early return leaves the next load free
            // to try again.
            if (_built) return;
            LabDef def = LabHost.Def;
            try
            {
                // With no template, _built stays false and the next pre-load event retries.
                var template = Template();
                if (template == null)
                { Kit.Log?.Error(def.Title + ": no game product to borrow from, " +
                    "so the products aren't there this time."); return; }

                // baggie and jar, plus the lab's own pack when it's ready
                var valid = new List<PackagingDefinition>();
                // A packaging id that isn't found is left out, so the list may hold fewer than
                // three entries.
                var bag = ProductPopulator.GetPackaging("baggie");
                var jar = ProductPopulator.GetPackaging("jar");
                if (bag != null) valid.Add(bag);
                if (jar != null) valid.Add(jar);
                // Register the lab's packaging BEFORE looking it up, or the
                // lookup below comes back empty.
                try
                {
                    // Registering only when the id is absent lets repeated builds skip adding the
                    // same packaging again. A failure here is swallowed and left to the lookup
                    // below.
                    if (LabPack.Def != null
                        && !Registry.ItemExists(LabPack.Def.ID))
                        Singleton<Registry>.Instance.AddToRegistry(LabPack.Def);
                }
                catch { }
                // The lab's pack is offered only when the lookup yields a PackagingDefinition. The
                // warning appears only when the lab configures a pack at all.
                if (LabPack.Def != null
                    && ItemManager.GetDefinition(LabPack.Def.ID)
                        is PackagingDefinition mkit)
                    valid.Add(mkit);
                else if (def.Pack != null)
                    Kit.Log?.Warning(def.Title + ": the " + def.Pack.Name
                        + " isn't ready, so products only go in baggies and jars this time.");

                // Each product has its own try, so one bad spec is logged and the rest are still
                // built.
                foreach (var p in def.Products)
                {
                    try
                    {
                        // Profiles runs only during the first pass that reaches the end; _profiles
                        // is set only after the loop.
                        if (!_profiles) Profiles(p);
                        p.Def = CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                            .WithName(p.Name)
                            .WithDescription(p.Description ?? "")
                            .WithProductPrice(p.Price)
                            .WithProperties(p.Properties)
                            .WithLegalStatus(LegalStatus.ControlledSubstance)
                            .WithBaseAddictiveness(p.Addictiveness)
                            .WithDefaultQuality(Quality.Standard)
                            .WithValidPackaging(valid.ToArray())
                            // a product with no model spawns empty
                            .WithRepresentationsFrom(template)
                            .Build();
                    }
                    catch (Exception e)
                    {
                        Kit.Log?.Error($"{def.Title}: {p.Name} couldn't be made ({e.Message}).");
                    }
                }
                _profiles = true;
                _built = true;
                Kit.Log?.Msg($"{def.Title}: {def.Products.Length} products ready.");
            }
            catch (Exception e)
            {
                Kit.Log?.Error(def.Title + ": the products couldn't be made (" + e.Message + ").");
            }
        }

        static ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale)
            => new ProductPresentationTransform(pos, euler, Vector3.one * scale);

        /// <summary>
        /// Registers a product's loose look and icon, then its baggie and jar content profiles. The
        /// same results are kept in MixLooks, keyed by the spec's Key.
        /// </summary>
        static void Profiles(ProductSpec p)
        {
            var def = LabHost.Def;
            // A factory instead of an instance: every use calls ProductSource again.
            Func<GameObject> visual = () => LabModels.ProductSource(p);

            var d = new ProductPresentationProfileBuilder()
                .WithLooseVisual(visual, Pose(Vector3.zero, p.Euler, p.Scale))
                .WithFunctionalProductConvexMeshColliders();
            // a saved icon if there is one, else one generated from the loose visual
            Sprite cachedIcon = LabIcons.Load(p);
            // Generating an icon is needed only when LabIcons has no saved sprite for this
            // product.
            if (cachedIcon != null)
                d.WithIcon(() => cachedIcon);
            else
                d.WithGeneratedIconFromLooseVisual(512, true, 0.82f)
                 .WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale));
            var res = d.Build();
            ProductPresentationProfileRegistry.RegisterForProduct(def.Ns, p.Id, res);
            MixLooks.Pres[p.Key] = res;

            // a baggie may hold more than one, so Baggie is a pose list
            var bagB = new ProductPackagingContentProfileBuilder().WithContent(visual);
            // With no Baggie poses there is one at the origin. The rotation falls back to Euler,
            // and the size is Scale times BagScale, so 0.5 and 0.6 give 0.3.
            foreach (var loc in p.Baggie ?? new[] { Vector3.zero })
                bagB.AddPlacement(Pose(loc, p.BagEuler ?? p.Euler,
                    p.Scale * p.BagScale));
            var bprofile = bagB.Build();
            ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id,
                "baggie", bprofile);
            MixLooks.Bag[p.Key] = bprofile;

            var jarB = new ProductPackagingContentProfileBuilder().WithContent(visual);
            // The default jar pose sits 0.02 up. Jars also use BagScale, and JarEuler falls back
            // to Euler.
            foreach (var loc in p.Jar ?? new[] { new Vector3(0f, 0.02f, 0f) })
                jarB.AddPlacement(Pose(loc, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
            var jprofile = jarB.Build();
            ProductPackagingContentProfileRegistry.Register(def.Ns, p.Id, "jar", jprofile);
            MixLooks.Jar[p.Key] = jprofile;
        }

        /// <summary>The game's own definition of a lab product, or null.</summary>
        public static NativeProduct Native(ProductSpec p)
        {
            // A null spec, a null id or any lookup exception all give null.
            try { return p == null || p.Id == null ? null : Registry.GetItem<NativeProduct>(p.Id); }
            catch { return null; }
        }

        /// <summary>
        /// A negative value means no tidy time is set yet; Reset re-arms Tidy for another session.
        /// </summary>
        static float _tidyAt = -1f;
        public static void Reset() { _tidyAt = -1f; _tidied = false; }

        static bool _tidied;
        static void Tidy()
        {
            // Waits until the persistent data can be read, because the once-per-save marks live
            // there.
            if (_tidied || !FybApi.DataReady) return;
            // The first call after the data is ready only schedules the tidy 8 seconds of unscaled
            // time ahead.
            if (_tidyAt < 0f) { _tidyAt = Time.unscaledTime + 8f; return; }   // let the world finish loading
            if (Time.unscaledTime < _tidyAt) return;
            // Set before the host check, so clients also stop calling in after this point.
            _tidied = true;
            // changing the listing is the host's job
            if (!FybApi.IsHost) return;
            LabDef def = LabHost.Def;
            try
            {
                var listed = ProductManager.ListedProducts;
                ProductManager pm = NetworkSingleton<ProductManager>.Instance;
                foreach (var p in def.Products)
                    if (p.UnlistOnce)
                    {
                        // The mark is written before the listing check, so a product that isn't
                        // listed is also marked and never checked again in this save.
                        string key = "Unlisted:" + p.Key;
                        if (FybApi.GetData(key) == "1") continue;       // already done once in this save
                        FybApi.SetData(key, "1");
                        // only products that are actually listed
                        var native = Native(p);
                        bool mine = false;
                        // A product counts as listed only when its native definition's ID is in
                        // the listed products; with no native definition it is never unlisted.
                        for (int i = 0; native != null && listed != null && i < listed.Count; i++)
                            if (listed[i] != null && listed[i].ID == native.ID) { mine = true; break; }
                        if (!mine || pm == null) continue;
                        // Unlisting uses the spec's Id, which is the same id the product was built
                        // with.
                        pm.SetProductListed(p.Id, false);
                        FybApi.Notify(def.Title, p.Name + " aren't listed for sale any more, "
                            + "so customers stop asking for them. List them in your Product Manager "
                            + "if you want to sell them.");
                        Kit.Log?.Msg(def.Title + ": " + p.Name + " were listed for sale by an earlier version; "
                            + "taken off the list (once per save).");
                    }
            }
            catch (Exception e) { Kit.Log?.Warning(def.Title + ": tidying the product list (" + e.Message + ").");  }
        }

        /// <summary>Runs the one-time tidy and, a few tries apart, gives the kind its
        /// Product Manager section with a name, color and an icon rendered from one
        /// of the lab's products.</summary>
        public static void Update()
        {
            Tidy();
            // Every gate is checked before the attempt counter moves.
            if (_metaDone || Kind == null || _metaTries > 6 || Time.unscaledTime < _nextMeta) return;
            _nextMeta = Time.unscaledTime + 4f;
            _metaTries++;
            LabDef def = LabHost.Def;
            ProductSpec face = null;
            // The icon comes from the first non-base product, else from the first product; with no
            // products at all, the section is given up.
            foreach (var p in def.Products)
                if (!p.Base) { face = p; break; }
            if (face == null) face = def.Products.Length != 0 ? def.Products[0] : null;
            if (face == null) { _metaDone = true; return; }
            GameObject stage = null;
            try
            {
                // render the product far below the world
                stage = new GameObject(Kit.Prefix + "KindIconTemp");
                // The temporary model is placed 540 units down, away from the playable area, while
                // the icon is rendered.
                stage.transform.position = new Vector3(0f, -540f, 0f);
                GameObject model = UnityEngine.Object.Instantiate(LabModels.ProductSource(face), stage.transform);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.Euler(face.IconEuler);
                Sprite icon = IconFactory.GenerateIconSprite(stage.transform, 256, false, true, 0.8f);
                // A null icon returns without setting _metaDone, so the attempt is retried while
                // tries remain; the finally block still removes the stage.
                if (icon == null) return;
                icon.name = Kit.Prefix + "KindIcon";
                // The flags keep the sprite and its texture from being unloaded as unused assets.
                icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (icon.texture != null) icon.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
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
            catch (Exception e)
            {
                Kit.Log?.Warning(def.Title + ": Product Manager section (" + e.Message + ").");
                // An exception on the third or a later attempt ends the retries; a null icon does
                // not.
                if (_metaTries > 2) _metaDone = true;
            }
            finally
            {
                // Runs on every path, including the early return, so no stage object is left
                // behind.
                if (stage != null) UnityEngine.Object.Destroy(stage);
            }
        }

        /// <summary>
        /// Each hook is patched on its own, so a method that can't be found costs only that one
        /// hook.
        /// </summary>
        public static void Patch(HarmonyLib.Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProducts"),
                    postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderablePostfix)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            try
            {
                h.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProductsWithQuantities"),
                    postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderableQtyPostfix)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            try
            {
                // A prefix that returns false makes the game skip OfferContract, so no offer is
                // made.
                h.Patch(AccessTools.Method(typeof(Customer), "OfferContract"),
                    prefix: new HarmonyMethod(typeof(LabProducts), nameof(OfferPrefix)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ")."); }
        }

        /// <summary>A deal that asks for the lab's products is held back when the same
        /// customer asked for one less than ten minutes ago; the first ask always gets
        /// through.</summary>
        static bool OfferPrefix(Customer __instance, ContractInfo info)
        {
            try
            {
                var list = info?.Products?.entries;
                if (__instance == null || list == null) return true;
                // A customer who already holds an offered contract passes through without a
                // timestamp being recorded.
                if (__instance.OfferedContractInfo != null) return true;
                bool ours = false;
                for (int i = 0; i < list.Count; i++)
                    if (LabHost.Def.IsOurs(list[i]?.ProductID)) { ours = true; break; }
                if (!ours) return true;
                string nm = ""; try { nm = __instance.NPC != null ? __instance.NPC.FullName : ""; } catch { }
                // The key is the NPC's full name, or the instance id when no name can be read.
                string key = string.IsNullOrEmpty(nm) ? __instance.GetInstanceID().ToString() : nm;
                float now = Time.unscaledTime;
                // Asks at 100 s and then at 400 s: the gap of 300 is under 600, so the second is
                // held. An ask at 750 s passes and becomes the new time, because held asks don't
                // update it.
                if (LastOffer.TryGetValue(key, out float at) && now - at < 600f)
                {
                    // The warning is rate-limited to once per 120 seconds across all customers.
                    if (now - _repeatLoggedAt > 120f)
                    {
                        _repeatLoggedAt = now;
                        string what = ""; try { what = info.Products.GetCommaSeperatedString(); } catch { }
                        Kit.Log?.Warning(LabHost.Def.Title + ": " + nm + " asked for another deal (" + what + ") " + (now - at).ToString("0") + " s after the last one; held back (one ask every 10 minutes).");
                    }
                    return false;                              // the repeat: no offer
                }
                LastOffer[key] = now;
            }
            catch { }
            // Any exception lets the offer through.
            return true;
        }

        static bool OurCustomer(Customer c)
        {
            try
            {
                // A customer is the lab's when the NPC's ID starts with the lab prefix, ignoring
                // case.
                string id = c?.NPC?.ID;
                return id != null
                    && id.StartsWith(LabHost.Def.Prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>When one of the lab's customers can order the lab's products,
        /// those are all they order.</summary>
        static void OrderablePostfix(Customer __instance,
            Il2CppSystem.Collections.Generic.List<NativeProduct> __result)
        {
            try
            {
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool any = false;
                for (int i = 0; i < __result.Count; i++)
                    if (LabHost.Def.IsOurs(__result[i]?.ID)) { any = true; break; }
                // When none of the lab's products are in the list, it is left as is, so the
                // customer can still order other products.
                if (!any) return;
                // Removal runs backwards so the indices still to be visited don't shift.
                for (int i = __result.Count - 1; i >= 0; i--)
                    if (!LabHost.Def.IsOurs(__result[i]?.ID)) __result.RemoveAt(i);
            }
            catch { }
        }

        /// <summary>The same for the list with quantities.</summary>
        static void OrderableQtyPostfix(Customer __instance,
            Il2CppSystem.Collections.Generic.List<
                Il2CppSystem.Tuple<NativeProduct, int>> __result)
        {
            try
            {
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool any = false;
                for (int i = 0; i < __result.Count; i++)
                    if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) { any = true; break; }
                // As in OrderablePostfix, but the product is read from each tuple's Item1.
                if (!any) return;
                for (int i = __result.Count - 1; i >= 0; i--)
                    if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) __result.RemoveAt(i);
            }
            catch { }
        }

        /// <summary>
        /// Keyed by customer name or instance id and static, so times stay for as long as the class
        /// is loaded.
        /// </summary>
        static readonly Dictionary<string, float> LastOffer = new Dictionary<string, float>();
        /// <summary>
        /// Starting far in the past lets the first held repeat be logged at once.
        /// </summary>
        static float _repeatLoggedAt = -1000f;
    }

}
