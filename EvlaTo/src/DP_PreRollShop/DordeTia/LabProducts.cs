/*
 * Creates and maintains one lab's custom products in the game and steers the lab's customers
 * towards them. Init gives each product its id, creates the product kind, registers mixing and
 * hooks BuildAll to every pre-load. BuildAll picks a game product to copy visuals from, collects
 * the allowed packaging, registers the presentation profiles and builds the definitions. Update is
 * polled repeatedly: it runs Tidy, which unlists flagged products once per save on the host after
 * a delay, and it retries adding the kind's Product Manager section. Patch installs Harmony hooks
 * that narrow what the lab's own customers can order and space out their deal offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DP_PreRollShop.ElleFen;
using DP_PreRollShop.ZenroLix;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Quests;
using S1API.Items;
using S1API.Lifecycle;
using S1API.Products;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Core.Items.Framework;

namespace DP_PreRollShop.DordeTia
{
    // Lab products: one product kind per lab, each product sold in baggies, jars and the lab's own pack.
    // Per-lab data in LabDef.Products.
    internal static class LabProducts
    {
        /// <summary>
        /// Created in Init and shared by every product builder; Update's section step does nothing
        /// while it is null.
        /// </summary>
        public static ProductKind Kind;
        /// <summary>
        /// _built and _profiles are set together only after the product loop finishes, so an early
        /// return leaves both false and the next pre-load tries again; _metaDone ends Update's
        /// section attempts.
        /// </summary>
        static bool _built, _profiles, _metaDone;
        /// <summary>
        /// Counts Product Manager section attempts, and _nextMeta holds the unscaled time before
        /// which no new attempt starts.
        /// </summary>
        static int _metaTries;
        static float _nextMeta;
        static bool _tidied;
        /// <summary>
        /// A value of -1 means Tidy has not yet scheduled its delay.
        /// </summary>
        static float _tidyAt = -1f;

        public static void Init()
        {
            LabDef d = LabHost.Def;
            // Ids are namespaced, e.g. Ns "lab" and Key "kush" give "lab:products/kush"; BuildAll,
            // Profiles and Native all read p.Id, so this must come first.
            foreach (ProductSpec p in d.Products) p.Id = d.Ns + ":products/" + p.Key;
            Kind = new ProductKindBuilder(d.Ns + ":" + d.Short)
                .WithCompatibilityDrugType(d.Compat)
                .Build();
            LabMixing.Register(d, Kind);
            // Subscribed for every pre-load, but the _built guard makes calls after a successful
            // build return at once.
            GameLifecycle.OnPreLoad += BuildAll;
            GameLifecycle.OnLoadComplete += () => LabIcons.SaveWhenReady(LabHost.Def.Products);
        }

        /// <summary>
        /// Tries, in order: a product of a named drug type, an item id given by Template, any
        /// un-namespaced registry product of the Compat drug type, then "ogkush".
        /// </summary>
        static ProductDefinition Template()
        {
            LabDef d = LabHost.Def;
            DrugType type;
            // Substring(5) drops the "type:" prefix and the rest is parsed case-insensitively, so
            // "type:X" looks for a DrugType named X.
            if (!string.IsNullOrEmpty(d.Template) && d.Template.StartsWith("type:")
                && Enum.TryParse(d.Template.Substring(5), true, out type))
            {
                string any = LabInv.AnyOfTypeId(type);
                if (any != null && ItemManager.GetDefinition(any) is ProductDefinition a)
                {
                    Kit.Log?.Msg(d.Title + ": products borrow from '" + any + "'.");
                    return a;
                }
            }
            // A Template without the "type:" prefix, or one that found nothing, is tried as a
            // plain item id.
            if (!string.IsNullOrEmpty(d.Template) && ItemManager.GetDefinition(d.Template) is ProductDefinition t)
                return t;
            // Otherwise borrow a vanilla product of the same drug type, scanning every item in the registry.
            try
            {
                var all = Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems();
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    var pd = all[i]?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                    // Ids with a colon are namespaced, like the ones Init assigns, so added
                    // products such as this lab's own are never used as the template.
                    if (pd == null || pd.ID.Contains(":")) continue;
                    // The native and S1API drug types are different enums, so they are compared by
                    // their integer values.
                    if ((int)pd.DrugType != (int)d.Compat) continue;
                    if (ItemManager.GetDefinition(pd.ID) is ProductDefinition b)
                    {
                        Kit.Log?.Msg(d.Title + ": products borrow from '" + pd.ID + "'.");
                        return b;
                    }
                }
            }
            catch { }
            // Can still be null, which BuildAll logs as an error before leaving the build undone.
            return ItemManager.GetDefinition("ogkush") as ProductDefinition;
        }

        static void BuildAll()
        {
            if (_built) return;
            LabDef d = LabHost.Def;
            try
            {
                ProductDefinition template = Template();
                if (template == null)
                {
                    Kit.Log?.Error(d.Title + ": no game product to borrow from, so the products aren't there this time.");
                    return;
                }
                // The packaging order is baggie, jar, then the lab's pack, and any pack that can't
                // be found is left out.
                List<PackagingDefinition> packs = new List<PackagingDefinition>();
                var baggie = ProductPopulator.GetPackaging("baggie");
                var jar = ProductPopulator.GetPackaging("jar");
                if (baggie != null) packs.Add(baggie);
                if (jar != null) packs.Add(jar);
                // Also allow the lab's own pack, registered with the game's registry first; without it,
                // products still go in baggies and jars.
                try
                {
                    // The pack is added to the native registry first, so that the ItemManager
                    // lookup below can find it by id.
                    if (LabPack.Def != null && !Il2CppScheduleOne.Registry.ItemExists(LabPack.Def.ID))
                        Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.AddToRegistry(LabPack.Def);
                }
                catch { }
                if (LabPack.Def != null && ItemManager.GetDefinition(LabPack.Def.ID) is PackagingDefinition ours)
                    packs.Add(ours);
                else if (d.Pack != null)
                    Kit.Log?.Warning(d.Title + ": the " + d.Pack.Name + " isn't ready, so products only go in baggies and jars this time.");
                foreach (ProductSpec p in d.Products)
                {
                    try
                    {
                        // Each product's look profiles are registered before its definition is
                        // built, and only during a build that hasn't completed yet.
                        if (!_profiles)
                            Profiles(p);
                        // A failure is caught per product, so the other products still get built;
                        // a failed product keeps whatever p.Def it had.
                        p.Def = CustomProductItemCreator.CreateBuilder(p.Id, Kind)
                            .WithName(p.Name)
                            .WithDescription(p.Description ?? "")
                            .WithProductPrice(p.Price)
                            .WithProperties(p.Properties)
                            .WithLegalStatus(S1API.Items.LegalStatus.ControlledSubstance)
                            .WithBaseAddictiveness(p.Addictiveness)
                            .WithDefaultQuality(S1API.Products.Quality.Standard)
                            .WithValidPackaging(packs.ToArray())
                            .WithRepresentationsFrom(template)
                            .Build();
                    }
                    catch (Exception e)
                    {
                        Kit.Log?.Error($"{d.Title}: {p.Name} couldn't be made ({e.Message}).");
                    }
                }
                // Set even when some products failed, and the count logged is the number of specs,
                // not the number actually built.
                _profiles = true;
                _built = true;
                Kit.Log?.Msg($"{d.Title}: {d.Products.Length} products ready.");
            }
            catch (Exception ex)
            {
                Kit.Log?.Error(d.Title + ": the products couldn't be made (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Builds a pose with a uniform scale on all three axes.
        /// </summary>
        static ProductPresentationTransform Pose(Vector3 pos, Vector3 euler, float scale)
        {
            return new ProductPresentationTransform(pos, euler, Vector3.one * scale);
        }

        static void Profiles(ProductSpec p)
        {
            LabDef d = LabHost.Def;
            // A factory rather than a model, so each builder can create the source object when it
            // needs one.
            Func<GameObject> src = () => LabModels.ProductSource(p);
            var b = new ProductPresentationProfileBuilder()
                .WithLooseVisual(src, Pose(Vector3.zero, p.Euler, p.Scale));
            // A cached icon for the product is used when there is one; otherwise the icon is
            // rendered at 512 px from the loose visual.
            var cachedIcon = LabIcons.Load(p);
            if (cachedIcon != null) b.WithIcon(() => cachedIcon);
            else b.WithGeneratedIconFromLooseVisual(512, true, 0.82f)
                  .WithGeneratedIconTransform(Pose(Vector3.zero, p.IconEuler, p.Scale));
            var prof = b.Build();
            // No defaultProfileId: this product's own profile.
            ProductPresentationProfileRegistry.RegisterForProduct(d.Ns, p.Id, prof);
            // MixLooks keeps every registered profile under the product's Key, for reuse
            // elsewhere.
            MixLooks.Pres[p.Key] = prof;
            var bag = new ProductPackagingContentProfileBuilder().WithContent(src);
            // With no Baggie placements there is one at the origin; the rotation falls back to
            // Euler, and the scale is Scale times BagScale, e.g. 1.2 × 0.5 = 0.6.
            foreach (var pl in p.Baggie ?? new Vector3[] { Vector3.zero })
                bag.AddPlacement(Pose(pl, p.BagEuler ?? p.Euler, p.Scale * p.BagScale));
            var bagProf = bag.Build();
            ProductPackagingContentProfileRegistry.Register(d.Ns, p.Id, "baggie", bagProf);
            MixLooks.Bag[p.Key] = bagProf;
            var jb = new ProductPackagingContentProfileBuilder().WithContent(src);
            // The jar's default placement is raised 0.02 on y, and the jar also scales by
            // BagScale.
            foreach (var pl in p.Jar ?? new Vector3[] { new Vector3(0f, 0.02f, 0f) })
                jb.AddPlacement(Pose(pl, p.JarEuler ?? p.Euler, p.Scale * p.BagScale));
            var jarProf = jb.Build();
            ProductPackagingContentProfileRegistry.Register(d.Ns, p.Id, "jar", jarProf);
            MixLooks.Jar[p.Key] = jarProf;
        }

        // The in-game ProductDefinition of one of our products, once built.
        public static Il2CppScheduleOne.Product.ProductDefinition Native(ProductSpec p)
        {
            // Returns null for a missing spec or id, or when the lookup throws, for example before
            // BuildAll has run.
            try { return (p != null && p.Id != null) ? Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.Product.ProductDefinition>(p.Id) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Only restarts the tidy schedule; the built products and the Product Manager section are
        /// left as they are.
        /// </summary>
        public static void Reset() { _tidyAt = -1f; _tidied = false; }   // once per session

        // Take the once-per-save UnlistOnce products off the Product Manager list (the game auto-lists every
        // new product, which puts them in customer orders too), once the game's data is loaded.
        static void Tidy()
        {
            // Runs on every Update but waits for the save data to be ready.
            if (_tidied || !FortifyApi.DataReady) return;
            // The first call after the data is ready schedules an 8 s delay, e.g. ready at 100 s
            // means the work happens on the first call at or after 108 s.
            if (_tidyAt < 0f) { _tidyAt = Time.unscaledTime + 8f; return; }
            if (Time.unscaledTime < _tidyAt) return;
            // Set before the host check, so non-host players also stop checking after the delay.
            _tidied = true;
            if (!FortifyApi.IsHost) return;   // one player does it per save
            LabDef d = LabHost.Def;
            try
            {
                var listed = Il2CppScheduleOne.Product.ProductManager.ListedProducts;
                Il2CppScheduleOne.Product.ProductManager pm = NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
                foreach (ProductSpec p in d.Products)
                {
                    if (!p.UnlistOnce) continue;
                    string key = "Unlisted:" + p.Key;
                    // The per-save flag is written before checking the listing, so a product that
                    // wasn't listed is still marked done and is never checked again.
                    if (FortifyApi.GetData(key) == "1") continue;   // done once, per save
                    FortifyApi.SetData(key, "1");
                    var nat = Native(p);
                    bool was = false;
                    // A linear search by id; if the native definition is missing, was stays false
                    // and nothing is unlisted.
                    for (int i = 0; nat != null && listed != null && i < listed.Count; i++)
                        if (listed[i] != null && listed[i].ID == nat.ID) { was = true; break; }
                    if (!was || pm == null) continue;
                    pm.SetProductListed(p.Id, false);
                    FortifyApi.Notify(d.Title, p.Name + " aren't listed for sale any more, so customers stop asking for them. List them in your Product Manager if you want to sell them.");
                    Kit.Log?.Msg(d.Title + ": " + p.Name + " were listed for sale by an earlier version; taken off the list (once per save).");
                }
            }
            catch (Exception e) { Kit.Log?.Warning(d.Title + ": tidying the product list (" + e.Message + ")."); }
        }

        /// <summary>
        /// Must be called repeatedly, because both of its jobs wait on time and retry.
        /// </summary>
        public static void Update()
        {
            Tidy();
            // Give the lab's products their own section in the Product Manager (once). Lazy and retried.
            if (_metaDone || Kind == null || _metaTries > 6 || Time.unscaledTime < _nextMeta) return;
            // The next attempt time is pushed back before this one runs, so a failed or null-icon
            // attempt still waits 4 s.
            _nextMeta = Time.unscaledTime + 4f;
            _metaTries++;
            LabDef d = LabHost.Def;
            // Icon from a non-base product.
            ProductSpec icon = null;
            // Uses the first non-base product, or else the first product; with no products at all,
            // the attempts end.
            foreach (ProductSpec p in d.Products) if (!p.Base) { icon = p; break; }
            if (icon == null) icon = d.Products.Length > 0 ? d.Products[0] : null;
            if (icon == null) { _metaDone = true; return; }
            GameObject holder = null;
            try
            {
                holder = new GameObject(Kit.Prefix + "KindIconTemp");
                // The temporary model is rendered from a holder placed at y -540, away from the
                // scene.
                holder.transform.position = new Vector3(0f, -540f, 0f);
                var model = UnityEngine.Object.Instantiate(LabModels.ProductSource(icon), holder.transform);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.Euler(icon.IconEuler);
                Sprite icn = S1API.Rendering.IconFactory.GenerateIconSprite(holder.transform, 256, false, true, 0.8f);
                // A null sprite doesn't set _metaDone, so the step is retried until the attempts
                // run out.
                if (icn != null)
                {
                    icn.name = Kit.Prefix + "KindIcon";
                    // Marked so that Unity's unused-asset cleanup keeps the sprite and its texture
                    // after the holder is destroyed.
                    icn.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    if (icn.texture != null) icn.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    new ProductKindMetadataBuilder(Kind)
                        .WithDisplayName(d.KindName)
                        .WithColor(d.Accent)
                        .WithIcon(icn)
                        .WithSortOrder(60)
                        .WithProductManagerVisibility(true)
                        .Build();
                    _metaDone = true;
                    Kit.Log?.Msg(d.Title + ": '" + d.KindName + "' section added to the Product Manager.");
                }
            }
            catch (Exception e)
            {
                Kit.Log?.Warning(d.Title + ": Product Manager section (" + e.Message + ").");
                // After an exception, attempts stop once at least three have been made.
                if (_metaTries > 2) _metaDone = true;
            }
            finally
            {
                // The holder and the model under it are destroyed whether the attempt worked,
                // failed or threw.
                if (holder != null) UnityEngine.Object.Destroy(holder);
            }
        }

        // ---- customer orders: the lab's own customers, when they can order lab products, order only those ----
        static bool OurCustomer(Customer c)
        {
            // A customer counts as the lab's when its NPC id starts with the lab's Prefix,
            // ignoring case; any exception counts as not the lab's.
            try { string id = c?.NPC?.ID; return id != null && id.StartsWith(LabHost.Def.Prefix, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        /// <summary>
        /// Each patch has its own try, so a method that can't be found doesn't stop the other
        /// patches.
        /// </summary>
        public static void Patch(Harmony h)
        {
            try { h.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProducts"),
                postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderablePostfix))); }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            try { h.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProductsWithQuantities"),
                postfix: new HarmonyMethod(typeof(LabProducts), nameof(OrderableQtyPostfix))); }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": customer orders (" + e.Message + ")."); }
            // Space out deal requests for lab products per customer.
            try { h.Patch(AccessTools.Method(typeof(Customer), "OfferContract"),
                prefix: new HarmonyMethod(typeof(LabProducts), nameof(OfferPrefix))); }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": deal texts (" + e.Message + ")."); }
        }

        // Spaced per customer: one ask per ~10 minutes, so a customer isn't asking you every minute.
        static bool OfferPrefix(Customer __instance, ContractInfo info)
        {
            try
            {
                // Returning true lets the game's OfferContract run, and false skips it; missing
                // data always lets it run.
                var pe = info?.Products?.entries; if (__instance == null || pe == null) return true;
                // A customer that already holds an offered contract isn't held back by this check.
                if (__instance.OfferedContractInfo != null) return true;
                bool ours = false;
                for (int i = 0; i < pe.Count; i++) if (LabHost.Def.IsOurs(pe[i]?.ProductID)) { ours = true; break; }
                if (!ours) return true;
                string who = "";
                try { who = __instance.NPC != null ? __instance.NPC.FullName : ""; } catch { }
                // Keyed by the NPC's full name, or by the Unity instance id when there is no name.
                string key = string.IsNullOrEmpty(who) ? __instance.GetInstanceID().ToString() : who;
                float now = Time.unscaledTime;
                // E.g. with the last offer at 1000 s, an ask at 1300 s (300 s later) is blocked,
                // while one at 1650 s goes through and is stored; blocked asks don't reset the
                // clock.
                if (LastOffer.TryGetValue(key, out float prev) && now - prev < 600f)
                {
                    // Say so at most once every 120 s.
                    if (now - _repeatLoggedAt > 120f)
                    {
                        _repeatLoggedAt = now;
                        string asked = ""; try { asked = info.Products.GetCommaSeperatedString(); } catch { }
                        Kit.Log?.Warning($"{LabHost.Def.Title}: {who} asked for another deal ({asked}) {now - prev:0} s" +
                                         " after the last one; held back (one ask every 10 minutes).");
                    }
                    return false;
                }
                LastOffer[key] = now;
            }
            catch { }
            return true;
        }

        // When a held-back ask was last logged, for all customers.
        static float _repeatLoggedAt = -1000f;

        // Remembers when each customer was last asked.
        static readonly Dictionary<string, float> LastOffer = new Dictionary<string, float>();

        static void OrderablePostfix(Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductDefinition> __result)
        {
            try
            {
                // The list is filtered only when it holds at least one lab product, so a lab
                // customer with none on offer can still order ordinary products.
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool any = false;
                for (int i = 0; i < __result.Count; i++)
                    if (LabHost.Def.IsOurs(__result[i]?.ID)) { any = true; break; }
                if (!any) return;
                // Removing from the end keeps the indices of the entries still to be checked
                // valid.
                for (int i = __result.Count - 1; i >= 0; i--)
                    if (!LabHost.Def.IsOurs(__result[i]?.ID)) __result.RemoveAt(i);
            }
            catch { }
        }

        static void OrderableQtyPostfix(Customer __instance,
            Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>> __result)
        {
            try
            {
                // Same rule as OrderablePostfix, applied to the product in each tuple's Item1.
                if (__result == null || __result.Count == 0 || !OurCustomer(__instance)) return;
                bool any = false;
                for (int i = 0; i < __result.Count; i++)
                    if (LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) { any = true; break; }
                if (!any) return;
                for (int i = __result.Count - 1; i >= 0; i--)
                    if (!LabHost.Def.IsOurs(__result[i]?.Item1?.ID)) __result.RemoveAt(i);
            }
            catch { }
        }
    }
}
