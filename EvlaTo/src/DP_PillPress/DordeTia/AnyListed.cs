using System;
using System.Collections.Generic;
using System.Text;
using DP_PillPress.ElleFen;
using DP_PillPress.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using MelonLoader;
using UnityEngine;
using Tuple = Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>;

namespace DP_PillPress.DordeTia
{
    // Lets customers order a product on your list they'd buy, rather than
    // only one of their four favourites. The switch is in MelonPreferences.cfg.

    internal static partial class AnyListed
    {
        // Our own id, so Init can tell the patches are already in.
        private const string HarmonyId = "EldeLio.AnyListed";
        /// <summary>
        /// Products whose appeal falls below this count as ones the customer wouldn't buy; Choose
        /// draws only from those at or above it.
        /// </summary>
        private const float MinAppeal = 0.05f;

        private static MelonPreferences_Entry<bool> _on;
        /// <summary>
        /// True only when this Init put the patches in. If another copy got there first, this stays
        /// false and Update never runs a survey.
        /// </summary>
        private static bool _mine;
        // The customer the prefix is serving, swapped back off when the method ends.
        private static IntPtr _choosing;
        // How many times the prefix ran.
        private static int _prefixed;
        /// <summary>
        /// The survey reads this as a before-and-after difference, not as a total.
        /// </summary>
        private static int _replaced;
        /// <summary>
        /// Stays -1 until a prefix has run.
        /// </summary>
        private static int _choosingFrame = -1;

        /// <summary>
        /// Sorted runs from highest appeal down. Ok is the part of it at or above MinAppeal, in the
        /// same order. Both are reused and cleared at the start of each pick.
        /// </summary>
        private struct Option { public Tuple E; public float Appeal; }
        private static readonly List<Option> Sorted = new List<Option>();
        private static readonly List<Option> Ok = new List<Option>();
        // What a product means to this customer, reset each pick.
        private static readonly Dictionary<IntPtr, float> Appeals = new Dictionary<IntPtr, float>();

        private static bool _warned;
        /// <summary>
        /// Counts as on until Init has made the entry.
        /// </summary>
        public static bool On => _on?.Value ?? true;

        public static void Init(string by)
        {
            try
            {
                // Get-or-create, so a second Init finds the same category and entry instead of
                // making another.
                var cat = MelonPreferences.GetCategory("EldeLioOrders")
                          ?? MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
                _on = cat.GetEntry<bool>("OrderAnyListed")
                      ?? cat.CreateEntry("OrderAnyListed", true, "Customers order anything you list",
                          "On: customers can ask for any product you list that they'd buy, still mostly " +
                          "what they like best. Off: the game's own way (each customer only ever orders " +
                          "one of their top 4).");
                // The patches are keyed by HarmonyId, so a second call or copy leaves them as they
                // are and logs nothing.
                if (!HarmonyLib.Harmony.HasAnyPatches(HarmonyId))
                {
                    var h = new HarmonyLib.Harmony(HarmonyId);
                    h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.TryGenerateContract)),
                        prefix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)),
                        postfix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
                    // Priority.Last puts this postfix after other postfixes on the method, so it
                    // sees their result.
                    h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.GetOrderableProductsWithQuantities)),
                        postfix: new HarmonyMethod(typeof(AnyListed), nameof(OrderablePostfix)) { priority = Priority.Last });
                    _mine = true;
                    Kit.Log?.Msg("Customers order anything you list (set up by " + by + (On ? "" : "; switched off in [EldeLioOrders]") + ").");
                }
            }
            catch (Exception e) { Kit.Log?.Warning("Customer orders: " + e.Message); }
        }

        // Marks the customer a contract is being generated for, for the length of the call.
        private static void ContractPrefix(Customer __instance) { _prefixed++; _choosing = __instance != null ? __instance.Pointer : IntPtr.Zero; _choosingFrame = Time.frameCount; }
        /// <summary>
        /// Harmony skips a plain postfix when the original throws, so _choosing can outlive the
        /// call. _choosingFrame records when it was set.
        /// </summary>
        private static void ContractPostfix() { _choosing = IntPtr.Zero; }

        // What a product means to this customer: taste, less the price against
        // its market value.
        private static float AppealOf(Customer c, ProductDefinition p)
        {
            // The cache is cleared at the start of every Choose, because enjoyment differs from
            // customer to customer.
            if (Appeals.TryGetValue(p.Pointer, out float a)) return a;
            var mv = p.MarketValue;
            // Half the price over market value, clamped to 0-1. At market value frac is 0.5, at
            // twice market it is 1, and free is 0. With no market value, any price counts as the
            // worst case.
            var frac = mv > 0 ? Mathf.Clamp01(p.Price / mv * 0.5f) : p.Price > 0 ? 1f : 0f;
            // Appeal spans enjoyment - 1 to enjoyment + 1. At market price it equals enjoyment.
            a = c.GetProductEnjoyment(p) + 1f - 2f * frac;
            Appeals[p.Pointer] = a;
            return a;
        }

        // The game's pick given the freedom: a draw over their own catalogue,
        // but only among the products they'd buy. Null when there's nothing to
        // widen, the game's own try stands.
        private static Tuple Choose(Customer c, Il2CppSystem.Collections.Generic.List<Tuple> list, out int rank, out int buyable)
        {
            // A null return leaves rank at -1 and buyable at 0.
            rank = -1; buyable = 0;
            Sorted.Clear(); Appeals.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                var t = list[i];
                if (t == null || t.Item1 == null) continue;
                var o = new Option { E = t, Appeal = AppealOf(c, t.Item1) };
                // Insertion sort, highest first. The strict < leaves equal appeals in catalogue
                // order.
                int j = Sorted.Count;
                while (j > 0 && Sorted[j - 1].Appeal < o.Appeal) j--;
                Sorted.Insert(j, o);
            }
            // The game's own try is already the best of the catalogue.
            if (Sorted.Count <= 4) return null;
            // The same 0-0.5-0.75-0.875-1 steps the customer's own favourites are
            // rolled over, so the draw keeps the game's shape.
            float r = UnityEngine.Random.Range(0f, 1f);
            // Ranks 0 to 3 with chances of 50%, 25%, 12.5% and 12.5%.
            var rank0 = r <= 0.5f ? 0 : r <= 0.75f ? 1 : r <= 0.875f ? 2 : 3;
            // A favourite they wouldn't buy stays the game's pick.
            if (Sorted[rank0].Appeal < MinAppeal) return Sorted[rank0].E;
            // Ok can't be empty here, since Sorted[rank0] passed MinAppeal.
            Ok.Clear();
            foreach (var o in Sorted) if (o.Appeal >= MinAppeal) Ok.Add(o);
            buyable = Ok.Count;
            // 1 for the best of these, then 1/2, 1/3 and so on.
            float total = 0f;
            // With 3 buyable, total is 1 + 0.5 + 0.333 = 1.833, giving about 55%, 27% and 18%.
            for (int i = 0; i < Ok.Count; i++) total += 1f / (i + 1);
            float x = UnityEngine.Random.Range(0f, total);
            for (int i = 0; i < Ok.Count; i++)
            {
                x -= 1f / (i + 1);
                if (x <= 0f) { rank = i; return Ok[i].E; }
            }
            // Reached only when float rounding leaves x just above zero after the last step.
            rank = Ok.Count - 1;
            return Ok[Ok.Count - 1].E;
        }

        // A survey 30 seconds after a save loads: samples orders and logs what
        // customers ask for. Needs Fortify's dev keys on, so it never runs in a
        // shipped save.
        public static void Loaded() { _surveyAt = Time.unscaledTime + 30f; _surveyStep = 0; }
        /// <summary>
        /// -1 means no survey is pending.
        /// </summary>
        private static float _surveyAt = -1f;
        private static int _surveyStep;
        // What's been put on the list only so this has something to aim at, to
        // take off again afterwards.
        private static readonly List<string> Listed = new List<string>();
        public static void Update()
        {
            // The survey is pending until _surveyAt passes, and then waits for a save in play.
            if (!_mine || _surveyAt < 0 || Time.unscaledTime < _surveyAt || !FortifyApi.InGame) return;
            // Without dev keys, the survey is dropped for this load.
            if (!FortifyApi.DevKeys) { _surveyAt = -1; return; }
            try
            {
                var pm = NetworkSingleton<ProductManager>.Instance;
                if (_surveyStep == 0)
                {
                    // List up to 12 discovered products for the survey only.
                    Listed.Clear();
                    // Starts from what's already listed, so the total stays at 12 or below.
                    int n0 = ProductManager.ListedProducts?.Count ?? 0;
                    var disc = ProductManager.DiscoveredProducts;
                    for (int i = 0; disc != null && i < disc.Count && n0 < 12; i++)
                    {
                        var p = disc[i];
                        if (p == null || ProductManager.ListedProducts.Contains(p)) continue;
                        pm.SetProductListed(p.ID, true); Listed.Add(p.ID); n0++;
                    }
                    // Gives the listing change 4 seconds before sampling.
                    _surveyStep = 1; _surveyAt = Time.unscaledTime + 4f;
                    return;
                }
                // Waits until the listing has been unchanged for 3.3 s, checking every 2 s. Once
                // _surveyStep reaches 30 it stops waiting and samples anyway.
                if (pm.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30) { _surveyStep++; _surveyAt = Time.unscaledTime + 2f; return; }
                // One shot per load.
                _surveyAt = -1;
                var list0 = ProductManager.ListedProducts;
                var s = new StringBuilder($"Survey: {list0?.Count ?? 0} listed ({Listed.Count} listed just for this), accepting orders {ProductManager.IsAcceptingOrders}, listing changed {pm.TimeSinceProductListingChanged:0.0} ago.");
                var all = Customer.UnlockedCustomers;
                int n = 0;
                var c0 = (all != null && all.Count > 0) ? all[0] : null;
                if (c0 != null)
                {
                    // The first call is unmarked, so it shows the game's own pick.
                    var gp = c0.GetWeightedRandomProduct(null, out float q, out int ci);
                    // Marks c0 as if a contract were being made, so the next call takes the
                    // widened path. The mark is left set; the TryGenerateContract below overwrites
                    // it and its postfix clears it.
                    _choosing = c0.Pointer; _choosingFrame = Time.frameCount;
                    int r0 = _replaced;
                    var gq = c0.GetWeightedRandomProduct(null, out float p3, out int i3);
                    s.Append($"\n  step by step: game's pick {gp?.ID} ({q:0.00}, {ci}); ours {gq?.ID} ({p3:0.00}, {i3}, list swapped {_replaced - r0})");
                    // DEBUG is on for this one order only and restored right after.
                    bool dbg = c0.DEBUG; c0.DEBUG = true; int p2 = _prefixed;
                    var co0 = c0.TryGenerateContract(null); c0.DEBUG = dbg;
                    s.Append($"; an order: {(co0 == null ? "none" : co0.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - p2})");
                }
                // Samples at most 4 customers with 200 tries each, counting the first product of
                // every order.
                for (int i = 0; all != null && i < all.Count && n < 4; i++)
                {
                    var c = all[i];
                    if (c == null) continue;
                    var seen = new Dictionary<string, int>();
                    int none = 0;
                    for (int a = 0; a < 200; a++)
                    {
                        var co = c.TryGenerateContract(null);
                        var items = co?.Products?.entries;
                        if (items == null || items.Count == 0) { none++; continue; }
                        var k = items[0].ProductID ?? "?"; seen.TryGetValue(k, out int c2); seen[k] = c2 + 1;
                    }
                    // A failed name lookup leaves the name blank rather than stopping the survey.
                    string who = ""; try { who = c.NPC != null ? c.NPC.FullName : ""; } catch { }
                    var order = new List<KeyValuePair<string, int>>(seen);
                    // Most often ordered first.
                    order.Sort((x, y) => y.Value.CompareTo(x.Value));
                    var names = new List<string>();
                    foreach (var kv in order) names.Add(kv.Key + " " + kv.Value);
                    s.Append($"\n  {who}: {seen.Count} different, no order {none}/200: {string.Join(", ", names)}");
                    n++;
                }
                Kit.Log?.Msg(s.ToString());
                // Take off again what was listed only for this.
                foreach (var id in Listed) pm.SetProductListed(id, false);
                Listed.Clear();
            }
            catch (Exception e) { _surveyAt = -1; Kit.Log?.Warning("Survey: " + e.Message); }
        }

    }
}
