/*
 * Lets customers order from every product the player lists that they would still buy, not just
 * their top four, and runs a development-only survey that logs what customers order. Init reads or
 * creates the on/off setting and, once per Harmony id, patches the customer's contract generation
 * and its orderable-product list. The contract prefix and postfix record which customer is
 * choosing and in which frame. Choose ranks a customer's orderable products by AppealOf and draws
 * one. Loaded schedules the survey, and Update steps through it.
 */
using System;
using HarmonyLib;
using DP_AngelDustLab.ElleFen;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine;
namespace DP_AngelDustLab.DordeTia
{
    internal static class AnyListed
    {
        /// <summary>
        /// Harmony.HasAnyPatches checks this id, so a second Init call in the same process leaves
        /// the patches in place and does not add them again.
        /// </summary>
        private const string HarmonyId = "EldeLio.AnyListed";
        /// <summary>
        /// Products whose appeal is below this count as ones the customer would not buy.
        /// </summary>
        private const float MinAppeal = 0.05f;
        private static MelonPreferences_Entry<bool> _on;
        /// <summary>
        /// Before Init has made the entry, or if it failed, this reads as on.
        /// </summary>
        public static bool On => _on?.Value ?? true;
        /// <summary>
        /// Set only by the Init call that actually installed the patches. Update does nothing
        /// unless it is set.
        /// </summary>
        private static bool _mine;
        /// <summary>
        /// The pointer of the customer whose contract is being generated, paired with the frame it
        /// was set in. ContractPrefix sets both, ContractPostfix clears the pointer, and the survey
        /// sets both by hand.
        /// </summary>
        private static IntPtr _choosing;
        private static int _choosingFrame = -1;
        /// <summary>
        /// Counts ContractPrefix runs. The survey compares it before and after a call to show
        /// whether the patch fired.
        /// </summary>
        private static int _prefixed;
        private static int _replaced;
        private static bool _warned;

        public static void Init(string by)
        {
            try
            {
                var cat = MelonPreferences.GetCategory("EldeLioOrders") ?? MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
                _on = cat.GetEntry<bool>("OrderAnyListed") ?? cat.CreateEntry("OrderAnyListed", true, "Customers order anything you list",
                    "On: customers can ask for any product you list that they'd buy, still mostly what they like best. Off: the game's own way (each customer only ever orders one of their top 4).");
                // Guarding on the Harmony id keeps repeat Init calls from the same or another
                // caller from stacking a second prefix and postfix.
                if (!Harmony.HasAnyPatches(HarmonyId))
                {
                    var h = new Harmony(HarmonyId);
                    h.Patch(AccessTools.Method(typeof(Customer), "TryGenerateContract"),
                        new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)), new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
                    // Priority 0 makes this postfix run after Harmony's default-priority postfixes
                    // on the same method.
                    h.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProductsWithQuantities"),
                        postfix: new HarmonyMethod(typeof(AnyListed), "OrderablePostfix") { priority = 0 });
                    _mine = true;
                    ZenroLix.Kit.Log?.Msg("Customers order anything you list (set up by " + by + (On ? "" : "; switched off in [EldeLioOrders]") + ").");
                }
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning("Customer orders: " + e.Message); }
        }

        /// <summary>Which of a customer's orderable products to take, ranked by appeal. With four or fewer there's no
        /// pick here. If the game's own roll over the top four lands on one they wouldn't buy, that one is returned;
        /// otherwise the draw runs over everything they would buy, weighted toward the ones they like best.</summary>
        private static Il2CppSystem.Tuple<ProductDefinition, int> Choose(Customer c,
            Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> list, out int rank, out int buyable)
        {
            rank = -1;
            buyable = 0;
            // Appeals is cleared with Sorted because AppealOf caches by product pointer alone, so
            // values from one customer must not carry over to the next.
            Sorted.Clear();
            Appeals.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                var t = list[i];
                if (t?.Item1 == null) continue;
                var option = new Option { E = t, Appeal = AppealOf(c, t.Item1) };
                int at = Sorted.Count;
                while (at > 0 && Sorted[at - 1].Appeal < option.Appeal) at--;
                Sorted.Insert(at, option);
            }
            if (Sorted.Count <= 4) return null;
            float roll = UnityEngine.Random.Range(0f, 1f);
            // Indices 0 to 3 are drawn with odds 1/2, 1/4, 1/8 and 1/8.
            int drew = roll <= 0.5f ? 0 : roll <= 0.75f ? 1 : roll <= 0.875f ? 2 : 3;
            // On this early return rank stays -1 and buyable stays 0.
            if (Sorted[drew].Appeal < MinAppeal) return Sorted[drew].E;
            Ok.Clear();
            foreach (var o in Sorted) if (o.Appeal >= MinAppeal) Ok.Add(o);
            buyable = Ok.Count;
            float total = 0;
            // Weights are 1, 1/2, 1/3 and so on by rank. With six buyable products the total is
            // about 2.45, so the top one is picked about 41% of the time and the sixth about 7%.
            for (int i = 0; i < Ok.Count; i++) total += 1f / (i + 1);
            float r = UnityEngine.Random.Range(0f, total);
            for (int i = 0; i < Ok.Count; i++) { r -= 1f / (i + 1); if (r <= 0f) { rank = i; return Ok[i].E; } }
            // Reached only if float rounding leaves r just above zero after the last subtraction.
            rank = Ok.Count - 1;
            return Ok[Ok.Count - 1].E;
        }

        public static void Loaded()
        {
            // The survey waits 30 seconds of unscaled time after the save loads, so game pause or
            // time scale does not delay it.
            _surveyAt = UnityEngine.Time.unscaledTime + 30f;
            _surveyStep = 0;
        }

        // Development only: once the save is in, lists extra products for a moment and logs what customers would order.
        private static float _surveyAt = -1f;
        private static int _surveyStep;
        private static readonly System.Collections.Generic.List<string> Listed = new System.Collections.Generic.List<string>();

        public static void Update()
        {
            // The survey is off while _surveyAt is negative or not yet due.
            if (!_mine || _surveyAt < 0 || UnityEngine.Time.unscaledTime < _surveyAt
                || !FortifyApi.InGame) return;
            // Without dev keys the survey is cancelled for this load instead of being retried.
            if (!FortifyApi.DevKeys) { _surveyAt = -1; return; }
            try
            {
                var pm = NetworkSingleton<ProductManager>.Instance;
                if (_surveyStep == 0)
                {
                    Listed.Clear();
                    int have = ProductManager.ListedProducts?.Count ?? 0;
                    var all = ProductManager.DiscoveredProducts;
                    // Lists discovered, unlisted products until 12 are listed in all. Listed keeps
                    // the ids it added so they can be unlisted afterwards.
                    for (int i = 0; all != null && i < all.Count && have < 12; i++)
                    {
                        var p = all[i];
                        if (p == null || ProductManager.ListedProducts.Contains(p)) continue;
                        pm.SetProductListed(p.ID, true);
                        Listed.Add(p.ID);
                        have++;
                    }
                    _surveyStep = 1; _surveyAt = UnityEngine.Time.unscaledTime + 4f;
                    return;
                }
                // While the listing changed less than 3.3 seconds ago, the survey checks again
                // every 2 seconds, up to about 29 times, before reporting anyway.
                if (pm.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30)
                { _surveyStep++; _surveyAt = UnityEngine.Time.unscaledTime + 2f; return; }
                _surveyAt = -1;

                var list = ProductManager.ListedProducts;
                var sb = new System.Text.StringBuilder($"Survey: {list?.Count ?? 0} listed ({Listed.Count} listed just for this), accepting orders {ProductManager.IsAcceptingOrders}, listing changed {pm.TimeSinceProductListingChanged:0.0} ago.");
                var all = Il2CppScheduleOne.Economy.Customer.UnlockedCustomers;
                int set = 0;
                Il2CppScheduleOne.Economy.Customer probe = all != null && all.Count > 0 ? all[0] : null;
                if (probe != null)
                {
                    // The first call runs with whatever _choosing holds. The second runs with
                    // _choosing set to this customer in the current frame, and the change in
                    // _replaced shows whether the list was swapped.
                    var g = probe.GetWeightedRandomProduct(null, out float gAppeal, out int gQty);
                    _choosing = probe.Pointer; _choosingFrame = UnityEngine.Time.frameCount;
                    int swaps = _replaced;
                    var mine = probe.GetWeightedRandomProduct(null, out float mAppeal, out int mQty);
                    sb.Append($"\n  step by step: game's pick {g?.ID} ({gAppeal:0.00}, {gQty}); ours {mine?.ID} ({mAppeal:0.00}, {mQty}, list swapped {_replaced - swaps})");
                    // DEBUG is turned on for one contract only and then set back to its previous
                    // value.
                    bool dbg = probe.DEBUG; probe.DEBUG = true; int before = _prefixed;
                    var oc = probe.TryGenerateContract(null);
                    probe.DEBUG = dbg;
                    sb.Append($"; an order: {(oc == null ? "none" : oc.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - before})");
                }
                // Samples up to four unlocked customers, skipping nulls, with 200 contracts each.
                // It tallies only the first product of each order and counts the attempts that
                // gave none.
                for (int s = 0; all != null && s < all.Count && set < 4; s++)
                {
                    var c = all[s];
                    if (c == null) continue;
                    var spread = new System.Collections.Generic.Dictionary<string, int>();
                    int empty = 0;
                    for (int i = 0; i < 200; i++)
                    {
                        var o = c.TryGenerateContract(null);
                        var e = o?.Products?.entries;
                        if (e == null || e.Count == 0) { empty++; continue; }
                        string p = e[0].ProductID ?? "?";
                        spread.TryGetValue(p, out int n); spread[p] = n + 1;
                    }
                    // An error while reading the name leaves it blank instead of ending the
                    // survey.
                    string cn = ""; try { cn = c.NPC != null ? c.NPC.FullName : ""; } catch { }
                    var ranked = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(spread);
                    ranked.Sort((x, y) => y.Value.CompareTo(x.Value));
                    var show = new System.Collections.Generic.List<string>();
                    foreach (var kv in ranked) show.Add($"{kv.Key} {kv.Value}");
                    sb.Append($"\n  {cn}: {spread.Count} different, no order {empty}/200: {string.Join(", ", show)}");
                    set++;
                }
                ZenroLix.Kit.Log?.Msg(sb.ToString());
                // Unlists only the products the survey itself listed.
                foreach (string id in Listed) pm.SetProductListed(id, false);
                Listed.Clear();
            }
            catch (Exception e) { _surveyAt = -1; ZenroLix.Kit.Log?.Warning("Survey: " + e.Message); }
        }

        private static void ContractPrefix(Il2CppScheduleOne.Economy.Customer __instance)
        {
            _prefixed++;
            _choosing = __instance != null ? __instance.Pointer : IntPtr.Zero;
            _choosingFrame = UnityEngine.Time.frameCount;
        }
        private static void ContractPostfix() => _choosing = IntPtr.Zero;

        /// <summary>How much a customer wants a product: their enjoyment of it, less a penalty for its markup over market
        /// value. Kept for one pass over the list.</summary>
        private static readonly System.Collections.Generic.Dictionary<IntPtr, float> Appeals = new System.Collections.Generic.Dictionary<IntPtr, float>();
        private static float AppealOf(Il2CppScheduleOne.Economy.Customer c, ProductDefinition p)
        {
            if (Appeals.TryGetValue(p.Pointer, out float a)) return a;
            float mv = p.MarketValue, pr = p.Price;
            // For a price equal to market value, dear is 0.5 and appeal equals enjoyment. For
            // twice market value or more it is 1, which takes 1 off enjoyment. A free product adds
            // 1. With no market value, any price counts as fully dear.
            float dear = mv > 0 ? Mathf.Clamp01(pr / mv * 0.5f) : (pr > 0 ? 1f : 0f);
            a = c.GetProductEnjoyment(p) + 1f - 2f * dear;
            Appeals[p.Pointer] = a;
            return a;
        }

        private struct Option { public Il2CppSystem.Tuple<ProductDefinition, int> E; public float Appeal; }
        private static readonly System.Collections.Generic.List<Option> Sorted = new System.Collections.Generic.List<Option>();
        private static readonly System.Collections.Generic.List<Option> Ok = new System.Collections.Generic.List<Option>();
    }
}
