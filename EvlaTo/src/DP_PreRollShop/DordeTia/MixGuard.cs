using System;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;
using Il2CppSystem.Collections.Generic;
using MelonLoader;
using UnityEngine;
using DP_PreRollShop.ZenroLix;

namespace DP_PreRollShop.DordeTia
{
    // ProductManager.GetKnownProduct can hand back a product of another family (another lab's drug, or a game drug)
    // that happens to share the effects. While a mix is worked out from a known source product, an answer from a
    // different family is swapped for a match from the source's own family, or for none, which makes it a new mix.
    public static class MixGuard
    {
        /// <summary>
        /// AppDomain data is shared by every assembly in the process, so a second copy of this
        /// guard sees the key and skips installing, and the hooks are not doubled. The value names
        /// the installing type, which DevKnown prints.
        /// </summary>
        const string Key = "EldeLio.MixGuard.1";

        // Who is doing the work right now, so the post-fix can tell which family it was after. Set around our own
        // questions, and set from the mixing station around a whole mix.
        static string _src;
        /// <summary>
        /// Caps Note at 12 messages for the whole process. It is never reset.
        /// </summary>
        static int _logged;

        public static void Install()
        {
            try
            {
                // Set before any hook is placed, so an Install that fails part-way is not tried
                // again in this process.
                if (AppDomain.CurrentDomain.GetData(Key) != null) return;
                AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);

                var h = new HarmonyLib.Harmony("EldeLio.mixguard");
                var pm = typeof(ProductManager);
                int n = 0;

                // 1) Fix what the product manager hands back.
                n += Patch(h, AccessTools.Method(pm, "GetKnownProduct"), null, "KnownPost");
                n += Patch(h, AccessTools.Method(pm, "GetRecipe", new System.Type[] { typeof(string), typeof(string) }), null, "RecipeIdPost");
                n += Patch(h, AccessTools.Method(pm, "GetRecipe", new System.Type[] { typeof(List<Effect>), typeof(Effect) }), null, "RecipePost");

                // 2) The operation's own questions run with its product as the source.
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "IsOutputKnown"), "OpPre", "CtxPost");
                // Each prefix saves the outer source in __state and CtxPost puts it back. Nested
                // hooked calls (station, then panel, then operation) therefore unwind in order,
                // and the innermost source holds only while it runs.
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "GetOutput"), "OpPre", "CtxPost");

                // 3) The station panel runs with the station's product as the source.
                foreach (var n2 in new[] { "UpdatePreview", "CheckForUnknownMix", "MixingDone", "StationContentsChanged", "UpdateDisplayMode",
                    "BeginMix", "UpdateInstruction", "UpdateBeginButton" })
                    n += Patch(h, Declared(typeof(MixingStationInterface), n2), "UiPre", "CtxPost");

                // 4) So does the station itself while it mixes and creates the output.
                foreach (var n2 in new[] { "MixingDone", "MixingStart", "TryCreateOutputItems", "IsCurrentMixingOperationComplete", "DoesOutputHaveSpace" })
                {
                    // Declared sees only methods a class declares itself. A step declared on both
                    // station classes is hooked on each, and a step a class doesn't declare adds
                    // no hook.
                    n += Patch(h, Declared(typeof(MixingStation), n2), "StationPre", "CtxPost");
                    n += Patch(h, Declared(typeof(MixingStationMk2), n2), "StationPre", "CtxPost");
                }

                // n counts only hooks that took. A missing method or a failed patch adds 0.
                Kit.Log?.Msg($"Mixing guard on ({n} hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
            }
            catch (Exception e) { Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
        }

        // Only a method declared on the exact class.
        static MethodInfo Declared(System.Type t, string name)
        {
            // Returns the first method with that name, so only one overload of an overloaded name
            // is hooked.
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (m.Name == name) return m;
            return null;
        }

        static int Patch(HarmonyLib.Harmony h, MethodInfo target, string pre, string post)
        {
            // A method the class doesn't declare is skipped quietly, not logged.
            if (target == null) return 0;
            try
            {
                h.Patch(target, prefix: pre == null ? null : new HarmonyMethod(typeof(MixGuard), pre),
                    postfix: post == null ? null : new HarmonyMethod(typeof(MixGuard), post));
                return 1;
            }
            catch (Exception e) { Kit.Log?.Warning($"Mixing guard: couldn't hook {target.DeclaringType?.Name}.{target.Name}: {e.Message}"); return 0; }
        }

        // The id's prefix before ':', lower-cased, or "game" for an id without one.
        internal static string Family(string id)
        {
            // Returns "" for a null or empty id, so such an id matches only another empty family.
            if (string.IsNullOrEmpty(id)) return "";
            int i = id.IndexOf(':');
            // Examples: "Lab:mix/x" gives "lab", "ogkush" gives "game", and ":x" gives "game"
            // because a leading ':' counts as no prefix.
            return i <= 0 ? "game" : id.Substring(0, i).ToLowerInvariant();
        }

        /// <summary>
        /// Any non-null value turns the guard off for every lookup in the process, not only
        /// DevKnown's.
        /// </summary>
        static bool Off() => AppDomain.CurrentDomain.GetData(OffKey) != null;

        // Set by DevKnown for the one unguarded lookup.
        const string OffKey = "EldeLio.MixGuard.off";

        static string SrcOf(MixingStation s)
        {
            if (s == null) return null;
            // Uses the running operation's product first. The station's contents are used only
            // when there is no operation or its id is empty. Errors fall through to the next try.
            try { var op = s.CurrentMixOperation; if (op != null && !string.IsNullOrEmpty(op.ProductID)) return op.ProductID; } catch { }
            try { var p = s.GetProduct(); return p == null ? null : p.ID; } catch { return null; }
        }

        // 1) GetOutput, IsOutputKnown, and everything they do: the drug in the mixer.
        static void OpPre(MixOperation __instance, out string __state)
        {
            // __state must be assigned on every path and holds the outer source for CtxPost.
            __state = _src;
            // A missing or empty product id leaves the outer source in place.
            try { string p = __instance == null ? null : __instance.ProductID; if (!string.IsNullOrEmpty(p)) _src = p; } catch { }
        }
        // 2) The panel update: the drug in its station.
        static void UiPre(MixingStationInterface __instance, out string __state)
        {
            __state = _src;
            try { string p = SrcOf(__instance == null ? null : __instance.Station); if (!string.IsNullOrEmpty(p)) _src = p; } catch { }
        }
        // 3) The station's own mixing steps: the drug in that station.
        static void StationPre(MixingStation __instance, out string __state)
        {
            __state = _src;
            string p = SrcOf(__instance);
            if (!string.IsNullOrEmpty(p)) _src = p;
        }
        static void CtxPost(string __state) => _src = __state;

        static void KnownPost(EDrugType type, List<Effect> properties, ref ProductDefinition __result)
        {
            try
            {
                // A lookup with no source is outside any mix and passes through untouched. So does
                // any lookup while DevKnown's off switch is set.
                if (__result == null || _src == null || Off()) return;
                string from = Family(_src);
                // An answer from the source's own family is kept as is.
                if (Family(__result.ID) == from) return;

                var alt = Find(type, properties, from);
                Note(_src, __result, alt);
                __result = alt; // null is fine: the caller reads that as "new unknown mix"
            }
            catch { }
        }

        static ProductDefinition Find(EDrugType type, List<Effect> props, string family)
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null || pm.AllProducts == null || props == null) return null;
            foreach (var d in pm.AllProducts)
            {
                // The first product in AllProducts order with the same drug type, family and
                // effect set wins.
                if (d == null || d.DrugType != type || Family(d.ID) != family) continue;
                if (Same(d.Properties, props)) return d;
            }
            return null;
        }

        static bool Same(List<Effect> a, List<Effect> b)
        {
            // The order of effects doesn't matter and ids compare case-insensitively. Lists of
            // different length never match. A null entry in a is skipped, but a null entry in b
            // fails the match.
            if (a == null || b == null || a.Count != b.Count) return false;
            var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var e in a) if (e != null) set.Add(e.ID);
            foreach (var e in b) if (e == null || !set.Contains(e.ID)) return false;
            return true;
        }

        static void Note(string src, ProductDefinition wrong, ProductDefinition alt)
        {
            if (_logged >= 12) return;
            _logged++;
            Kit.Log?.Msg($"Mixing: {src} would have turned into {wrong.Name} ({wrong.ID}), which is a different drug; " +
                        (alt != null ? $"it makes {alt.Name} instead." : "it makes a new mix instead."));
        }

        // Debug: the same recipe word for word, first with the guard doing its job and then with it switched off
        // for one call, so both answers can be put side by side.
        public static string DevKnown(string productId, string mixerId)
        {
            // The guarded answer comes first, while the off key is still clear.
            string mine = Look(productId, mixerId);
            AppDomain.CurrentDomain.SetData(OffKey, "1");
            string raw;
            try { raw = Look(productId, mixerId); }
            finally { AppDomain.CurrentDomain.SetData(OffKey, null); }
            return $"{productId}+{mixerId} -> guarded: {mine} | unguarded: {raw} | guard in {AppDomain.CurrentDomain.GetData(Key)}";
        }

        static string Look(string productId, string mixerId)
        {
            try
            {
                // One Standard-quality unit. IsOutputKnown and GetOutput are hooked, so OpPre
                // makes productId the source for both calls.
                var op = new MixOperation(productId, EQuality.Standard, mixerId, 1);
                ProductDefinition d;
                var known = op.IsOutputKnown(out d);
                List<Effect> outp;
                op.GetOutput(out outp);
                string names = "";
                if (outp != null) foreach (var e in outp) names += (names.Length > 0 ? "/" : "") + e?.ID;
                return known && d != null ? $"{d.Name} [{d.ID}] {{{names}}}" : $"new mix {{{names}}}";
            }
            catch (Exception e) { return "err " + e.Message; }
        }
    }

    // Mixes made from this lab's products get the look of the product they're made from. They're bound once the
    // product manager lists them, and again whenever its product count changes.
    internal static class MixLooks
    {
        /// <summary>
        /// Keyed by the source product's key, case-insensitively. Pres decides whether a key can be
        /// a source at all, while Bag and Jar are optional per key.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, S1API.Products.ProductPresentationProfile> Pres =
            new System.Collections.Generic.Dictionary<string, S1API.Products.ProductPresentationProfile>(System.StringComparer.OrdinalIgnoreCase);
        public static readonly System.Collections.Generic.Dictionary<string, S1API.Products.ProductPackagingContentProfile> Bag =
            new System.Collections.Generic.Dictionary<string, S1API.Products.ProductPackagingContentProfile>(System.StringComparer.OrdinalIgnoreCase);
        public static readonly System.Collections.Generic.Dictionary<string, S1API.Products.ProductPackagingContentProfile> Jar =
            new System.Collections.Generic.Dictionary<string, S1API.Products.ProductPackagingContentProfile>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each mix id is bound at most once per process.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> Bound = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // The longest known product key whose "/products/<key>/" appears in the mix id.
        static string SourceKey(string mixId)
        {
            // Markers end in '/', so the key "kush" never matches "/products/kush2/". The longest
            // key wins only when an id holds several markers.
            string best = null;
            foreach (var key in Pres.Keys)
            {
                var marker = "/products/" + key + "/";
                if (mixId.IndexOf(marker, System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (best == null || key.Length > best.Length)) best = key;
            }
            return best;
        }

        public static void Bind(string id)
        {
            LabDef L = LabHost.Def;
            // Only ids in the lab's own "<Ns>:mix/" space are bound.
            if (L == null || string.IsNullOrEmpty(id) || Bound.Contains(id) || !id.StartsWith(L.Ns + ":mix/", System.StringComparison.OrdinalIgnoreCase)) return;
            string src = SourceKey(id);
            // An id with no known source isn't marked bound, so a later BindAll tries it again.
            if (src == null) return;
            // Marked before registering, so a registration that throws is not retried.
            Bound.Add(id);
            try
            {
                // Pres[src] always exists, because src came from Pres.Keys.
                S1API.Products.ProductPresentationProfileRegistry.RegisterForProduct(L.Ns, id, Pres[src]);
                if (Bag.ContainsKey(src)) S1API.Products.ProductPackagingContentProfileRegistry.Register(L.Ns, id, "baggie", Bag[src]);
                if (Jar.ContainsKey(src)) S1API.Products.ProductPackagingContentProfileRegistry.Register(L.Ns, id, "jar", Jar[src]);
            }
            catch (Exception e) { Kit.Log?.Warning($"Mix look for {id}: {e.Message}"); }
        }

        static bool _watching;
        public static void Watch()
        {
            // Every Watch call binds at once, but the loop is started only once.
            BindAll();
            if (_watching) return;
            _watching = true;
            Schedule2.Co.Start(WatchLoop());
        }

        // New mixes show up as new products: checked every few seconds, and only bound again when the product
        // count changes.
        static int _lastCount = -1;
        static System.Collections.IEnumerator WatchLoop()
        {
            while (true)
            {
                // Realtime, so checks keep running while the game's time scale is 0.
                yield return new UnityEngine.WaitForSecondsRealtime(4f);
                try
                {
                    // -1 while there is no manager or list. It equals the starting _lastCount, so
                    // nothing is bound until a list exists.
                    int n = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance?.AllProducts?.Count ?? -1;
                    // Only the count is compared, so a change that keeps the count the same goes
                    // unnoticed.
                    if (n != _lastCount) { _lastCount = n; BindAll(); }
                }
                catch { }
            }
        }

        public static void BindAll()
        {
            try
            {
                var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
                if (pm == null || pm.AllProducts == null) return;
                foreach (var d in pm.AllProducts)
                    if (d != null) Bind(d.ID);
            }
            catch { }
        }
    }

    // Oscar's shop gets the lab's supplier items, in person and in the Delivery app, once the player's rank is
    // high enough to buy them.
    internal static class OscarSales
    {
        /// <summary>
        /// Unscaled time of the next attempt. Attempts are 3 seconds apart.
        /// </summary>
        static float _next;
        static bool _done;
        static bool _told;
        static string _shopName;

        // Lists the lab gear on his Delivery app page too; returns how many entries were added.
        static int AddDelivery(S1API.Shops.Shop shop)
        {
            // Supplier item ids, matched case-insensitively against the shop's listings.
            var listed = new System.Collections.Generic.HashSet<string>(LabNpcs.SupplierItems(), System.StringComparer.OrdinalIgnoreCase);
            Il2CppScheduleOne.UI.Shop.ShopInterface face = null;
            foreach (var i in UnityEngine.Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Shop.ShopInterface>())
            {
                // The shop interface is matched by its exact name.
                if (i != null && i.ShopName == shop.Name) { face = i; break; }
            }
            if (face == null || face.Listings == null) return 0;

            // The lab's listings are marked deliverable.
            var forReal = new System.Collections.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing>();
            foreach (var l in face.Listings)
            {
                if (l == null || l.Item == null) continue;
                if (!listed.Contains(l.Item.ID)) continue;
                l.CanBeDelivered = true;
                forReal.Add(l);
            }
            int added = 0;

            // And onto his page itself, which only builds its entries once. Pages outside a scene are prefabs.
            foreach (var page in UnityEngine.Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop>())
            {
                // Prefab pages have no valid scene and are skipped.
                if (page == null || !page.gameObject.scene.IsValid() || page.MatchingShopInterfaceName != face.ShopName) continue;
                if (page.ListingEntryPrefab == null || page.ListingContainer == null) continue;
                // Item ids already on the page, so running this again adds no duplicates.
                var have = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                if (page.listingEntries != null)
                    foreach (var entry in page.listingEntries)
                        if (entry != null && entry.MatchingListing != null && entry.MatchingListing.Item != null)
                            have.Add(entry.MatchingListing.Item.ID);
                foreach (var l in forReal)
                {
                    if (have.Contains(l.Item.ID)) continue;
                    var entry = UnityEngine.Object.Instantiate(page.ListingEntryPrefab, page.ListingContainer);
                    entry.Initialize(l);
                    // Added to listingEntries so the next run counts this entry in have.
                    if (page.listingEntries != null) page.listingEntries.Add(entry);
                    added++;
                }
                try
                {
                    // Entries are already added if these refreshes throw, so errors are ignored.
                    page.RefreshEntryOrder();
                    page.RefreshEntriesLocked();
                }
                catch { }
            }
            return added;
        }

        public static void Reset() { _done = false; _next = 0f; }

        public static void Update()
        {
            if (_done || UnityEngine.Time.unscaledTime < _next) return;
            _next = UnityEngine.Time.unscaledTime + 3f;
            try
            {
                if (!DP_PreRollShop.ElleFen.FortifyApi.InGame) return;
                S1API.Shops.Shop shop = null;
                foreach (var s in S1API.Shops.ShopManager.GetAllShops())
                {
                    if (s == null) continue;
                    string n = s.Name ?? "";
                    // The first shop whose name contains "Oscar", in any case.
                    if (n.IndexOf("Oscar", System.StringComparison.OrdinalIgnoreCase) >= 0) { shop = s; _shopName = n; break; }
                }
                if (shop == null) return;
                var lvl = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Levelling.LevelManager>.Instance;
                if (lvl == null) return;

                // The rank needed is the chemistry station's purchase rank, or Hoodlum 5 when it has none.
                var needed = new Il2CppScheduleOne.Levelling.FullRank(Il2CppScheduleOne.Levelling.ERank.Hoodlum, 5);
                string why = "warehouse rank";
                try
                {
                    var chem = Il2CppScheduleOne.Registry.GetItem("chemistrystation")?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                    if (chem != null)
                    {
                        why = "chemistry station " + (chem.RequiresLevelToPurchase ? chem.RequiredRank.ToString() : "no rank");
                        if (chem.RequiresLevelToPurchase) needed = chem.RequiredRank;
                    }
                }
                catch { }
                // Below the needed rank, nothing is done and it is retried 3 seconds later.
                if (lvl.GetFullRank() < needed) return;

                int stocked = 0;
                foreach (var item in LabNpcs.SupplierItems())
                {
                    try
                    {
                        // Items already in the shop are skipped, so a pass after Reset doesn't
                        // stock them twice.
                        if (string.IsNullOrEmpty(item) || shop.HasItem(item)) continue;
                        var def = S1API.Items.ItemManager.GetItemDefinition(item);
                        if (def == null) continue;
                        if (shop.AddItem(def)) stocked++;
                    }
                    catch { }
                }
                // One pass is enough: anything that wasn't ready just doesn't get a second chance until Reset.
                _done = true;
                int delivery = 0;
                // A delivery failure is logged but doesn't undo the in-person stock.
                try { delivery = AddDelivery(shop); } catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: delivery listing: {e.Message}"); }
                // Log and notice only when this pass stocked something new. A pass after Reset
                // that finds everything stocked stays quiet.
                if (stocked > 0)
                {
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {stocked} item(s) now sold at {_shopName} (in person, {delivery} in the Delivery app), from {needed} ({why}).");
                    // Told only once.
                    if (!_told && DP_PreRollShop.ElleFen.FortifyApi.GetData("OscarTold") != "1")
                    {
                        _told = true;
                        DP_PreRollShop.ElleFen.FortifyApi.SetData("OscarTold", "1");
                        DP_PreRollShop.ElleFen.FortifyApi.Notify(LabHost.Def.Title, $"Oscar now stocks {LabHost.Def.KindName.ToLowerInvariant()} gear. Buy it at his shop or order it through the Delivery app.");
                    }
                }
            }
            catch (Exception e) { _done = true; Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't add the lab gear to Oscar's ({e.Message})."); }
        }
    }
}
