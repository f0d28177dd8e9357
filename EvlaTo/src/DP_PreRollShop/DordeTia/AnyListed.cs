using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using MelonLoader;
using UnityEngine;
using DP_PreRollShop.ElleFen;
using DP_PreRollShop.ZenroLix;
using Random = UnityEngine.Random;

namespace DP_PreRollShop.DordeTia
{
    /// <summary>
    /// Lets a customer order any product you list that he'd buy, still weighted towards what he
    /// likes best. On by default; switched in the [EldeLioOrders] preferences.
    /// </summary>
    internal static partial class AnyListed
    {
        /// <summary>
        /// Also the key checked by Harmony.HasAnyPatches, so the patches go on once per process
        /// however often Init is called.
        /// </summary>
        private const string HarmonyId = "EldeLio.AnyListed";
        private const float MinAppeal = 0.05f;

        private static MelonPreferences_Entry<bool> _on;
        /// <summary>
        /// True only after an Init call has applied the patches; the survey runs only then.
        /// </summary>
        private static bool _mine;
        /// <summary>
        /// Native pointer of the customer whose TryGenerateContract is running; IntPtr.Zero between
        /// calls.
        /// </summary>
        private static IntPtr _choosing;
        /// <summary>
        /// Counts prefix runs; the survey compares it before and after a call to see whether the
        /// patch fired.
        /// </summary>
        private static int _prefixed;
        private static int _replaced;
        private static bool _warned;
        private static int _surveyStep;

        /// <summary>
        /// Reads as on before Init has made the entry.
        /// </summary>
        public static bool On => _on?.Value ?? true;

        public static void Init(string by)
        {
            try
            {
                var cat = MelonPreferences.GetCategory("EldeLioOrders") ??
                          MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
                _on = cat.GetEntry<bool>("OrderAnyListed") ??
                      cat.CreateEntry("OrderAnyListed", true,
                          "Customers order anything you list",
                          "On: customers can ask for any product you list that they'd buy, still mostly what they " +
                          "like best. Off: the game's own way (each customer only ever orders one of their top 4).");

                // A later call finds the patches already in place and stops here, leaving _mine as
                // it was.
                if (Harmony.HasAnyPatches(HarmonyId)) return;
                var h = new Harmony(HarmonyId);
                h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.TryGenerateContract)),
                        prefix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)),
                        postfix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
                // Priority.Last so this postfix runs after other postfixes on the same method.
                h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.GetOrderableProductsWithQuantities)),
                        postfix: new HarmonyMethod(typeof(AnyListed), nameof(OrderablePostfix)) { priority = Priority.Last });
                _mine = true;
                Kit.Log?.Msg("Customers order anything you list (set up by " + by + (On ? "" : "; switched off in [EldeLioOrders]") + ").");
            }
            catch (Exception e) { Kit.Log?.Warning("Customer orders: " + e.Message); }
        }

        /// <summary>
        /// Marks which customer is choosing, and on which frame, for the length of the
        /// TryGenerateContract call.
        /// </summary>
        private static void ContractPrefix(Customer __instance)
        {
            _prefixed++;
            // A null instance stores IntPtr.Zero, the same as no customer choosing.
            _choosing = __instance != null ? ((Il2CppObjectBase)__instance).Pointer : IntPtr.Zero;
            _choosingFrame = Time.frameCount;
        }
        /// <summary>
        /// Cleared so that _choosing is set only while a contract is being generated.
        /// </summary>
        private static void ContractPostfix() { _choosing = IntPtr.Zero; }

        // ---- the rule ----------------------------------------------------------

        // One option: a listed product in the order (item + quantity), and how much he'd give for it.
        private struct Option { public Il2CppSystem.Tuple<ProductDefinition, int> E; public float Appeal; }

        /// <summary>
        /// Scratch lists reused by every Choose call rather than allocated each time; their
        /// contents hold only until the next call.
        /// </summary>
        private static readonly List<Option> Sorted = new List<Option>();
        private static readonly List<Option> Ok = new List<Option>();

        // Appeal of a listed product for this buyer, worked out once per call and remembered by product.
        private static readonly Dictionary<IntPtr, float> Appeals = new Dictionary<IntPtr, float>();

        /// <summary>
        /// Example: enjoyment 0.6, market value 40, price 60 gives discomfort 60/40*0.5 = 0.75 and
        /// appeal 0.6+1-1.5 = 0.1. Priced at market value, appeal equals enjoyment; at twice the
        /// value or more, it is enjoyment - 1.
        /// </summary>
        private static float AppealOf(Customer c, ProductDefinition p)
        {
            // Keyed by the product's native pointer. Choose clears the cache first, so entries
            // never carry over to another customer.
            if (Appeals.TryGetValue(((Il2CppObjectBase)p).Pointer, out var cached)) return cached;
            // His enjoyment, less a penalty that grows as the price climbs towards twice the market value.
            float value = p.MarketValue, price = p.Price;
            // With no market value, any positive price counts as full discomfort and a free
            // product as none.
            float discomfort = value > 0 ? Mathf.Clamp01(price / value * 0.5f) : (price > 0 ? 1f : 0f);
            cached = c.GetProductEnjoyment(p) + 1f - 2f * discomfort;
            Appeals[((Il2CppObjectBase)p).Pointer] = cached;
            return cached;
        }

        // Sorts the listed products by appeal. With no more than 4 of them the game's own pick stands.
        // Otherwise one of his top 4 is drawn (halving odds down the ranks); if that one isn't worth
        // buying it's returned as is, else the pick is drawn from everything he'd buy, weighted 1/rank.
        private static Il2CppSystem.Tuple<ProductDefinition, int> Choose(Customer c,
            Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> list,
            out int rank, out int buyable)
        {
            rank = -1;
            buyable = 0;
            Sorted.Clear();
            Appeals.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                // Entries with no tuple or no product are skipped and never ranked.
                if (e?.Item1 == null) continue;
                var opt = new Option { E = e, Appeal = AppealOf(c, e.Item1) };
                // Inserted after any of equal appeal, so equal ones keep the list's order.
                int at = Sorted.Count;
                while (at > 0 && Sorted[at - 1].Appeal < opt.Appeal) at--;
                Sorted.Insert(at, opt);
            }
            // Null, with rank -1 and buyable 0, leaves the game's own pick in place.
            if (Sorted.Count <= 4) return null;
            var u = Random.Range(0f, 1f);
            // Odds are 0.5, 0.25, 0.125 and 0.125. u is at most 1, so rank 3 takes the whole last
            // eighth. Sorted holds at least 5 here, so index 3 exists.
            var top = u <= 0.5f ? 0 : u <= 0.75f ? 1 : u <= 0.875f ? 2 : 3;
            // On this path rank stays -1 and buyable stays 0.
            if (Sorted[top].Appeal < MinAppeal) return Sorted[top].E;  // can't be sold anything, as the game does
            Ok.Clear();
            // Ok keeps Sorted's descending order, so it is a prefix of Sorted that holds at least
            // ranks 0..top, and its index is the rank.
            foreach (var a in Sorted)
                if (a.Appeal >= MinAppeal) Ok.Add(a);
            buyable = Ok.Count;
            float sum = 0f;
            // Harmonic total. With 5 buyable it is about 2.283, which gives the best one about 44%
            // and the fifth about 9%.
            for (int i = 0; i < Ok.Count; i++) sum += 1f / (i + 1);
            u = Random.Range(0f, sum);
            for (int i = 0; i < Ok.Count; i++)
            {
                u -= 1f / (i + 1);
                if (u <= 0f) { rank = i; return Ok[i].E; }
            }
            // Float rounding can leave u just above 0 after the last subtraction; the lowest
            // buyable one then takes it.
            rank = Ok.Count - 1;
            return Ok[Ok.Count - 1].E;
        }

        // ---- developer survey --------------------------------------------------

        public static void Loaded()
        {
            // Real seconds, so pausing or the time scale doesn't delay or hasten the survey.
            _surveyAt = Time.unscaledTime + 30f;
            _surveyStep = 0;
        }

        // With dev keys on, a while after loading: lists up to 12 discovered products, waits for the
        // listing to settle, logs what the first customer would pick with and without the rule and
        // what 200 orders of up to 4 customers come out as, then unlists what it listed.
        public static void Update()
        {
            // _surveyAt below 0 means nothing is due; the survey runs only where this Init did the
            // patching.
            if (!_mine || _surveyAt < 0f || Time.unscaledTime < _surveyAt || !FortifyApi.InGame) return;
            // Without dev keys the survey is cancelled until the next Loaded.
            if (!FortifyApi.DevKeys) { _surveyAt = -1f; return; }
            try
            {
                var mgr = NetworkSingleton<ProductManager>.Instance;
                if (_surveyStep == 0)
                {
                    Listed.Clear();
                    // Products already listed count towards the 12, so with 12 or more listed
                    // nothing new is added.
                    int listed = ProductManager.ListedProducts?.Count ?? 0;
                    var discovered = ProductManager.DiscoveredProducts;
                    for (int i = 0; discovered != null && i < discovered.Count && listed < 12; i++)
                    {
                        var p = discovered[i];
                        if (p == null || ProductManager.ListedProducts.Contains(p)) continue;
                        mgr.SetProductListed(p.ID, true);
                        // Only the IDs listed here are kept, so unlisting at the end leaves the
                        // player's own listings alone.
                        Listed.Add(p.ID);
                        listed++;
                    }
                    _surveyStep = 1;
                    _surveyAt = Time.unscaledTime + 4f;
                    return;
                }
                // While the listing changed less than 3.3 s ago, it checks again every 2 s. Steps
                // stop at 30, so after about 58 s more it goes ahead anyway.
                if (mgr.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30)
                {
                    _surveyStep++;
                    _surveyAt = Time.unscaledTime + 2f;
                    return;
                }
                // Cleared before the work, so the survey runs once even if it throws.
                _surveyAt = -1f;

                var all = ProductManager.ListedProducts;
                var sb = new StringBuilder($"Survey: {(all != null ? all.Count : 0)} listed ({Listed.Count} listed just for this), accepting orders {ProductManager.IsAcceptingOrders}, listing changed {mgr.TimeSinceProductListingChanged:0.0} ago.");
                var customers = Customer.UnlockedCustomers;
                int shown = 0;
                var first = customers != null && customers.Count > 0 ? customers[0] : null;
                if (first != null)
                {
                    // Drawn first before _choosing is set, then again with it set to this customer
                    // on this frame. The rise in _replaced between the two draws is logged as
                    // swaps.
                    var gamePick = first.GetWeightedRandomProduct(null, out float gameAppeal, out int gameCount);
                    _choosing = ((Il2CppObjectBase)first).Pointer;
                    _choosingFrame = Time.frameCount;
                    int swappedBefore = _replaced;
                    var ourPick = first.GetWeightedRandomProduct(null, out float ourAppeal, out int ourCount);
                    sb.Append($"\n  step by step: game's pick {gamePick?.ID} ({gameAppeal:0.00}, {gameCount}); ours {ourPick?.ID} ({ourAppeal:0.00}, {ourCount}, list swapped {_replaced - swappedBefore})");

                    // DEBUG is on for this one contract only, then restored to its earlier value.
                    bool wasDebug = first.DEBUG;
                    first.DEBUG = true;
                    // A rise of 0 in the prefix count shows the Harmony prefix didn't run for this
                    // call.
                    int prefixedBefore = _prefixed;
                    var contract = first.TryGenerateContract(null);
                    first.DEBUG = wasDebug;
                    sb.Append($"; an order: {(contract == null ? "none" : contract.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - prefixedBefore})");
                }

                // Up to 4 non-null customers get 200 contracts each. Only the first product of
                // each order is tallied; a missing or empty order counts as none.
                for (int i = 0; customers != null && i < customers.Count && shown < 4; i++)
                {
                    var c = customers[i];
                    if (c == null) continue;
                    var counts = new Dictionary<string, int>();
                    int none = 0;
                    for (int n = 0; n < 200; n++)
                    {
                        var entries = c.TryGenerateContract(null)?.Products?.entries;
                        if (entries == null || entries.Count == 0) { none++; continue; }
                        var id = entries[0].ProductID ?? "?";
                        counts.TryGetValue(id, out var had);
                        counts[id] = had + 1;
                    }
                    var name = "";
                    // If the name lookup throws, the customer is logged with a blank name.
                    try { name = c.NPC != null ? c.NPC.FullName : ""; } catch { }
                    var byCount = new List<KeyValuePair<string, int>>(counts);
                    // Most-ordered first.
                    byCount.Sort((x, y) => y.Value.CompareTo(x.Value));
                    var parts = new List<string>();
                    foreach (var kv in byCount) parts.Add($"{kv.Key} {kv.Value}");
                    sb.Append($"\n  {name}: {counts.Count} different, no order {none}/200: {string.Join(", ", parts)}");
                    shown++;
                }

                Kit.Log?.Msg(sb.ToString());
                foreach (var id in Listed) mgr.SetProductListed(id, false);
                Listed.Clear();
            }
            catch (Exception e)
            {
                _surveyAt = -1f;
                Kit.Log?.Warning("Survey: " + e.Message);
            }
        }

        /// <summary>
        /// Frame on which _choosing was last set.
        /// </summary>
        private static int _choosingFrame = -1;

        // When the next survey step runs; below 0 when none is due.
        private static float _surveyAt = -1f;
        // Products listed only for the survey, unlisted when it's done.
        private static readonly List<string> Listed = new List<string>();
    }
}
