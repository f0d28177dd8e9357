/*
 * Gives the lab's products their IDs, their product kind and their looks, builds them each time a
 * game is loaded, and shapes how the lab's customers order them. Init sets each spec's ID, builds
 * the kind and hooks loading. BuildAll then runs before a load and creates every product from a
 * borrowed game product, with its packaging and presentation profiles. Update is polled and does
 * two later jobs: Tidy, which unlists flagged products on the host once per save, and retries of
 * the kind's Product Manager metadata. Patch adds Harmony hooks that narrow the lab customers'
 * want lists and space out their deal offers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using S1API.Entities;
using S1API.Items;
using S1API.Products;
using S1API.Rendering;
using UnityEngine;
using DP_EdiblesKitchen.ElleFen;
using DP_EdiblesKitchen.ZenroLix;
using NativeCustomer = Il2CppScheduleOne.Economy.Customer;
using NativeProduct = Il2CppScheduleOne.Product.ProductDefinition;
using NativeProductManager = Il2CppScheduleOne.Product.ProductManager;
using NativeRegistry = Il2CppScheduleOne.Registry;

namespace DP_EdiblesKitchen.DordeTia
{
    // The lab's sellable goods: one product kind (so the lab's products get their own section
    // in the Product Manager), the products themselves, built when a game loads, their looks
    // loose and in packaging, what the lab's customers want, and how often they ask for a deal.
    static class LabProducts
    {
        /// <summary>
        /// Set once by Init and shared by every product builder; Update checks it for null before
        /// building metadata.
        /// </summary>
        public static ProductKind Kind;
        /// <summary>
        /// _built stops BuildAll after its first full pass, and _profiles keeps the presentation
        /// profiles from being registered twice; both are set together. _metaDone ends the Update
        /// retries, whether the metadata was built or given up on.
        /// </summary>
        static bool _built, _profiles, _metaDone;
        /// <summary>
        /// Counts metadata attempts; Update stops once it passes 6, so at most seven tries.
        /// </summary>
        static int _metaTries;
        /// <summary>
        /// Unscaled time before which Update skips the metadata attempt; each try pushes it four
        /// seconds ahead.
        /// </summary>
        static float _nextMeta;

        /// <summary>
        /// Must run before a game loads, because BuildAll is only reached through the OnPreLoad
        /// hook it adds.
        /// </summary>
        public static void Init()
        {
            var d = LabHost.Def;
            // IDs are namespace + ":products/" + key, so key k under namespace n becomes
            // "n:products/k". Native, the registrations and BuildAll all read these IDs, so they
            // must be set first.
            foreach (var p in d.Products) p.Id = d.Ns + ":products/" + p.Key;
            // The kind's display metadata (name, colour, icon) is applied later, in Update().
            Kind = new ProductKindBuilder(d.Ns + ":" + d.Short)
                .WithCompatibilityDrugType(d.Compat)
                .Build();
            // Mixing is registered with the kind that was just built, so the kind has to exist
            // before this call.
            LabMixing.Register(d, Kind);
            S1API.Lifecycle.GameLifecycle.OnPreLoad += BuildAll;
            // Saving icons waits for load completion and reads LabHost.Def at that time, not when
            // Init ran.
            S1API.Lifecycle.GameLifecycle.OnLoadComplete += () =>
                LabIcons.SaveWhenReady(LabHost.Def.Products);
        }

        /// <summary>
        /// Returns null only when even the "ogkush" lookup fails, and BuildAll then stops without
        /// making products.
        /// </summary>
        static ProductDefinition Template()
        {
            var d = LabHost.Def;
            // The products borrow their representations from a game product: one of the family the
            // sheet names, else the sheet's own template, else a game product of the same drug
            // type, else OG Kush.
            if (!string.IsNullOrEmpty(d.Template) && d.Template.StartsWith("type:")
                && Enum.TryParse<DrugType>(d.Template.Substring(5), true, out var dt))
            {
                // The "type:" prefix is cut off with Substring(5) and the rest is parsed
                // case-insensitively. A failed parse or a missing product falls through to the
                // lookups below.
                var anyId = LabInv.AnyOfTypeId(dt);
                if (anyId != null && ItemManager.GetDefinition(anyId) is ProductDefinition pd)
                {
                    Kit.Log?.Msg($"{d.Title}: products borrow from '{anyId}'.");
                    return pd;
                }
            }
            // The whole template string is looked up as an item ID, including a "type:" value
            // whose family lookup failed.
            if (!string.IsNullOrEmpty(d.Template) && ItemManager.GetDefinition(d.Template) is ProductDefinition direct) return direct;
            try
            {
                // Registry IDs that contain ':' are skipped, which leaves only un-namespaced
                // entries. The first one whose drug type matches Compat, compared as ints, wins.
                // Any exception falls through to the last fallback.
                var aItems = NativeRegistry.Instance.GetAllItems();
                for (int i = 0; aItems != null && i < aItems.Count; i++)
                {
                    var nat = aItems[i]?.TryCast<NativeProduct>();
                    if (nat == null || nat.ID.Contains(":")) continue;
                    if ((int)nat.DrugType != (int)d.Compat) continue;
                    if (ItemManager.GetDefinition(nat.ID) is ProductDefinition borrowed) { Kit.Log?.Msg($"{d.Title}: products borrow from '{nat.ID}'."); return borrowed; }
                }
            } catch { }
            // The 'as' cast yields null when "ogkush" is missing or isn't a ProductDefinition.
            return (ItemManager.GetDefinition("ogkush") as ProductDefinition);
        }

        /// <summary>
        /// Hooked to every pre-load but does its work only once. An early return for a missing
        /// template leaves _built false, so the next load tries again.
        /// </summary>
        static void BuildAll()
        {
            if (_built) return;
            var d = LabHost.Def;
            try
            {
                var template = Template();
                if (template == null) { Kit.Log?.Error($"{d.Title}: no game product to borrow from, so the products aren't there this time."); return; }
                // Valid packaging is made only from what resolves: baggie, jar and the lab's pack.
                // A missing one is left out instead of failing the build.
                var packs = new List<PackagingDefinition>();
                var baggie = ProductPopulator.GetPackaging("baggie");
                var jar = ProductPopulator.GetPackaging("jar");
                if (baggie != null) packs.Add(baggie);
                if (jar != null) packs.Add(jar);
                // The lab's own packaging goes on the list as well, and is put in the game's
                // registry first if it isn't there yet.
                try { if (LabPack.Def != null && !NativeRegistry.ItemExists(LabPack.Def.ID)) NativeRegistry.Instance.AddToRegistry(LabPack.Def); } catch { }
                // The pack counts only once ItemManager resolves its ID as a PackagingDefinition.
                // The warning appears only when the sheet names a pack.
                if (LabPack.Def != null && ItemManager.GetDefinition(LabPack.Def.ID) is PackagingDefinition mine) packs.Add(mine);
                else if (d.Pack != null) Kit.Log?.Warning(d.Title + ": the " + d.Pack.Name + " isn't ready, so products only go in baggies and jars this time.");
                foreach (var p in d.Products)
                {
                    try
                    {
                        // Profiles are registered before each product is built. A failure in one
                        // product is logged and the loop moves on to the next.
                        if (!_profiles) Profiles(p);
                        p.Def = CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                            .WithName(p.Name).WithDescription(p.Description ?? "").WithProductPrice(p.Price).WithProperties(p.Properties)
                            .WithLegalStatus(LegalStatus.ControlledSubstance).WithBaseAddictiveness(p.Addictiveness)
                            .WithDefaultQuality(Quality.Standard)
                            .WithValidPackaging(packs.ToArray())
                            .WithRepresentationsFrom(template)
                            .Build();
                    } catch (Exception e) { Kit.Log?.Error($"{d.Title}: {p.Name} couldn't be made ({e.Message})."); }
                }
                // Set even when some products failed, so those are not retried on later loads.
                _profiles = true; _built = true;
                // The count is the number of specs, not the number of products that were actually
                // built.
                Kit.Log?.Msg($"{d.Title}: {d.Products.Length} products ready.");
            }
            catch (Exception e) { Kit.Log?.Error(d.Title + ": the products couldn't be made (" + e.Message + ")."); }
        }

        /// <summary>
        /// Scale is uniform: one factor applied to all three axes.
        /// </summary>
        static ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale)
            => new(pos, euler, Vector3.one * scale);

        /// <summary>
        /// Registers three looks per product, loose, in a baggie and in a jar, and keeps each in
        /// MixLooks under the product key. The model comes from a factory, so each use asks
        /// LabModels for it again.
        /// </summary>
        static void Profiles(ProductSpec p)
        {
            var d = LabHost.Def;
            Func<GameObject> src = () => LabModels.ProductSource(p);
            // Loose product
            var pb = new ProductPresentationProfileBuilder()
                .WithLooseVisual(src, Pose(Vector3.zero, p.Euler, p.Scale));
            // The inspect icon: a saved one if there is one, else rendered from the loose product.
            var cachedIcon = LabIcons.Load(p);
            // A saved icon is used as it is; otherwise a 512-pixel icon is rendered from the loose
            // visual with its own rotation.
            if (cachedIcon != null) pb.WithIcon(() => cachedIcon);
            else pb.WithGeneratedIconFromLooseVisual(512, true, 0.82f).WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale));
            var looseProfile = pb.Build();
            ProductPresentationProfileRegistry.RegisterForProduct(d.Ns, p.Id, looseProfile);
            MixLooks.Pres[p.Key] = looseProfile;
            // Packaging contents
            var baggie = new ProductPackagingContentProfileBuilder().WithContent(src);
            // With no baggie positions there is a single placement at the origin. Both baggie and
            // jar scale by Scale × BagScale, and their rotations fall back to Euler.
            foreach (var bp in p.Baggie ?? new[] { Vector3.zero })
                baggie.AddPlacement(Pose(bp, p.BagEuler ?? p.Euler, p.Scale * p.BagScale));
            var bagProfile = baggie.Build();
            ProductPackagingContentProfileRegistry.Register(d.Ns, p.Id, "baggie", bagProfile);
            MixLooks.Bag[p.Key] = bagProfile;
            var jb = new ProductPackagingContentProfileBuilder().WithContent(src);
            // The jar's default is one placement raised 0.02 on y.
            foreach (var jp in p.Jar ?? new[] { new Vector3(0f, 0.02f, 0f) })
                jb.AddPlacement(Pose(jp, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
            var jarProfile = jb.Build();
            ProductPackagingContentProfileRegistry.Register(d.Ns, p.Id, "jar", jarProfile);
            MixLooks.Jar[p.Key] = jarProfile;
        }

        // The game's own copy of one of the lab's products, or null while it isn't registered.
        public static NativeProduct Native(ProductSpec p)
        {
            // A null spec or ID, or a lookup that throws, both give null.
            try { return p != null && p.Id != null ? NativeRegistry.GetItem<NativeProduct>(p.Id) : null; }
            catch { return null; }
        }

        // Products flagged to be unlisted are taken off the game's listed products once per save,
        // by the host, a few seconds after the save data is ready.
        static float _tidyAt = -1f;

        /// <summary>
        /// Clears only the tidy state, so the next save gets its own check. The build and metadata
        /// flags stay as they are.
        /// </summary>
        public static void Reset() { _tidyAt = -1f; _tidied = false; }

        static bool _tidied;

        /// <summary>
        /// Called on every Update. The first call after the data is ready schedules the work eight
        /// seconds later; the call after that time does it. Example: data ready at t=100 gives
        /// _tidyAt=108, and the first Update at or after 108 runs it.
        /// </summary>
        static void Tidy()
        {
            if (_tidied || !FortifyApi.DataReady) return;
            if (_tidyAt < 0f) { _tidyAt = UnityEngine.Time.unscaledTime + 8f; return; }
            if (UnityEngine.Time.unscaledTime < _tidyAt) return;
            // Marked done before the host check, so clients stop polling too, and a failure below
            // isn't retried in this save.
            _tidied = true;
            if (!FortifyApi.IsHost) return;
            var d = LabHost.Def;
            try
            {
                var listed = NativeProductManager.ListedProducts;
                var pm = NetworkSingleton<NativeProductManager>.Instance;
                foreach (var p in d.Products)
                {
                    if (!p.UnlistOnce) continue;
                    var key = "Unlisted:" + p.Key;
                    // The per-save flag is written before the listed check, so each flagged
                    // product is looked at once per save whether or not it was listed.
                    if (FortifyApi.GetData(key) == "1") continue;
                    FortifyApi.SetData(key, "1");
                    var native = Native(p);
                    bool isListed = false;
                    // A listed entry is matched by ID. A product that isn't registered leaves
                    // isListed false and is skipped.
                    for (int i = 0; native != null && listed != null && i < listed.Count; i++)
                        if (listed[i] != null && listed[i].ID == native.ID) { isListed = true; break; }
                    if (isListed && pm != null)
                    {
                        pm.SetProductListed(p.Id, false);
                        FortifyApi.Notify(d.Title, p.Name + " aren't listed for sale any more, so customers stop asking for them. List them in your Product Manager if you want to sell them.");
                        Kit.Log?.Msg(d.Title + ": " + p.Name + " were listed for sale by an earlier version; taken off the list (once per save).");
                    }
                }
            }
            catch (Exception e) { Kit.Log?.Warning(d.Title + ": tidying the product list (" + e.Message + ")."); }
        }

        // The kind's Product Manager section (name, colour, icon), tried a few times after
        // loading; the icon is rendered from one of the lab's products.
        public static void Update()
        {
            // Tidy runs before the metadata early returns, so it keeps running after the metadata
            // is finished.
            Tidy();
            if (_metaDone || Kind == null || _metaTries > 6 || UnityEngine.Time.unscaledTime < _nextMeta) return;
            _nextMeta = UnityEngine.Time.unscaledTime + 4f;
            _metaTries++;
            var d = LabHost.Def;
            ProductSpec pick = null;
            // The first product not marked Base is preferred, then the first product of any kind.
            // With no products at all, the attempts stop.
            foreach (var p in d.Products) if (!p.Base) { pick = p; break; }
            if (pick == null) pick = d.Products.Length > 0 ? d.Products[0] : null;
            if (pick == null) { _metaDone = true; return; }
            GameObject tmp = null;
            try
            {
                tmp = new GameObject(Kit.Prefix + "KindIconTemp");
                // The holder is placed far below the scene, at y=-540, for the icon render.
                tmp.transform.position = new Vector3(0f, -540f, 0f);
                var model = UnityEngine.Object.Instantiate(LabModels.ProductSource(pick), tmp.transform);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.Euler(pick.IconEuler);
                var icon = IconFactory.GenerateIconSprite(tmp.transform, 256, false, true, 0.8f);
                // This return still goes through finally, which destroys tmp. _metaDone stays
                // false, so another try comes four seconds later.
                if (icon == null) return;    // no icon yet; it's tried again next time
                icon.name = Kit.Prefix + "KindIcon";
                // Both the sprite and its texture are flagged so unused-asset cleanup doesn't
                // unload them.
                icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (icon.texture != null) icon.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                new ProductKindMetadataBuilder(Kind)
                    .WithDisplayName(d.KindName)
                    .WithColor(d.Accent)
                    .WithIcon(icon)
                    .WithSortOrder(60)
                    .WithProductManagerVisibility(true)
                    .Build();
                _metaDone = true;
                Kit.Log?.Msg(d.Title + ": '" + d.KindName + "' section added to the Product Manager.");
            }
            catch (Exception e) { Kit.Log?.Warning(d.Title + ": Product Manager section (" + e.Message + ")."); if (_metaTries > 2) _metaDone = true; }
            finally { if (tmp != null) UnityEngine.Object.Destroy(tmp); }
        }

        /// <summary>
        /// Each patch has its own try, so one that can't be applied leaves the others in place.
        /// </summary>
        public static void Patch(Harmony h)
        {
            try
            {
                // For the lab's own customers, a want list that holds any of the lab's products
                // keeps only those; the same for the list with quantities.
                h.Patch(AccessTools.Method(typeof(NativeCustomer), nameof(NativeCustomer.GetOrderableProducts)),
                    postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderablePostfix)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            try
            {
                h.Patch(AccessTools.Method(typeof(NativeCustomer), nameof(NativeCustomer.GetOrderableProductsWithQuantities)),
                    postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderableQtyPostfix)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            // Not more than one deal offer for the lab's products every ten minutes per customer;
            // one that's held back is logged at most every two minutes.
            try
            {
                h.Patch(AccessTools.Method(typeof(NativeCustomer), nameof(NativeCustomer.OfferContract)),
                    prefix: new HarmonyMethod(typeof(LabProducts), nameof(OfferPrefix)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ")."); }
        }

        /// <summary>
        /// Keyed by the NPC's full name, or by the instance ID when the name is empty. Holds the
        /// unscaled time of the last offer that was let through; only OfferPrefix writes it, and
        /// Reset leaves it.
        /// </summary>
        static readonly Dictionary<string, float> LastOffer = new Dictionary<string, float>();
        /// <summary>
        /// Starts far in the past, so the first held-back offer is always logged.
        /// </summary>
        static float _repeatLoggedAt = -1000f;

        /// <summary>
        /// Returning false skips the game's OfferContract. Example: an offer allowed at t=1000
        /// blocks one at t=1300 (300 &lt; 600). It is logged if no hold was logged in the last 120
        /// s. At t=1600 offers are allowed again and the time is recorded.
        /// </summary>
        static bool OfferPrefix(NativeCustomer __instance, ContractInfo info)
        {
            try
            {
                var entries = info?.Products?.entries;
                if (__instance == null || entries == null) return true;
                // an offer that's already open goes through as usual
                if (__instance.OfferedContractInfo != null) return true;
                bool ours = false;
                // One of the lab's products anywhere in the contract puts the whole offer under
                // the limit.
                for (int i = 0; i < entries.Count; i++) if (LabHost.Def.IsOurs(entries[i]?.ProductID)) { ours = true; break; }
                if (!ours) return true;
                string name = "";
                try { name = __instance.NPC != null ? __instance.NPC.FullName : ""; } catch { }
                var key = string.IsNullOrEmpty(name) ? __instance.GetInstanceID().ToString() : name;
                float now = UnityEngine.Time.unscaledTime;
                if (LastOffer.TryGetValue(key, out var t) && now - t < 600f)
                {
                    if (now - _repeatLoggedAt > 120f)
                    {
                        _repeatLoggedAt = now;
                        string what = ""; try { what = info.Products.GetCommaSeperatedString(); } catch { }
                        Kit.Log?.Warning($"{LabHost.Def.Title}: {name} asked for another deal ({what}) {now - t:0} s after the last one; held back (one ask every 10 minutes).");
                    }
                    return false;
                }
                // The time is recorded only for offers that go through, so held-back asks don't
                // extend the wait.
                LastOffer[key] = now;
            }
            catch { }
            return true;
        }

        // Only the lab's own customers (by their NPC ID's prefix).
        static bool OurCustomer(NativeCustomer c)
        {
            try
            {
                // Matched by a case-insensitive prefix on the NPC ID; an exception counts as not
                // ours.
                var id = c?.NPC?.ID;
                return id != null && id.StartsWith(LabHost.Def.Prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // When the want list holds any of the lab's products, everything else is removed.
        static void OrderablePostfix(NativeCustomer __instance, Il2CppSystem.Collections.Generic.List<NativeProduct> __result)
        {
            try
            {
                // Empty lists and other customers' lists are left alone. The list is edited in
                // place, so the game sees the trimmed list.
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool ours = false;
                for (int i = 0; i < __result.Count; i++) if (LabHost.Def.IsOurs(__result[i]?.ID)) { ours = true; break; }
                if (!ours) return;
                // Removal runs backwards so RemoveAt doesn't shift entries that haven't been
                // checked yet. Example: [A ours, B, C ours] keeps C, removes B, keeps A.
                for (int i = __result.Count - 1; i >= 0; i--)
                    if (!LabHost.Def.IsOurs(__result[i]?.ID)) __result.RemoveAt(i);
            }
            catch { }
        }

        // The same, for the list with quantities.
        static void OrderableQtyPostfix(NativeCustomer __instance, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<NativeProduct, int>> __result)
        {
            try
            {
                // Same rules as OrderablePostfix, with the product read from Item1 of each pair.
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool ours = false;
                for (int i = 0; i < __result.Count; i++) if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) { ours = true; break; }
                if (!ours) return;
                for (int i = __result.Count - 1; i >= 0; i--)
                    if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) __result.RemoveAt(i);
            }
            catch { }
        }
    }
}
