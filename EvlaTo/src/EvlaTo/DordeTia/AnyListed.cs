/*
 * Init installs three Harmony hooks once, and together they steer which products a customer
 * orders. The prefix on TryGenerateContract records which customer is choosing and in which frame.
 * The postfix on GetOrderableProductsWithQuantities then swaps the returned list for the single
 * product Choose picks. The contract postfix clears the marker afterwards. Update runs a separate
 * survey, scheduled by Loaded, which lists extra products, samples many orders, logs the counts
 * and unlists those products again.
 */
using ZenroLix;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using MelonLoader;
using UnityEngine;

namespace DordeTia
{
    // Orders take any listed product a customer would buy, not just their favourites.
    // The offered products are sorted by appeal (enjoyment less a price penalty) and the
    // pick favours the best of them, skipping anything below a small appeal floor. With
    // dev keys on, a survey some time after loading logs sample orders.
    static partial class AnyListed
    {
        /// <summary>
        /// Init also uses this id to see whether the patches are already in place, so a second Init
        /// call patches nothing.
        /// </summary>
        const string HarmonyId = "EldeLio.AnyListed";
        const float MinAppeal = 0.05f;
        /// <summary>
        /// Stays null until Init runs, so On reads true before then.
        /// </summary>
        static MelonPreferences_Entry<bool> _on;
        /// <summary>
        /// Set only by the Init call that installed the patches; Update runs the survey only when
        /// this is set.
        /// </summary>
        static bool _mine;
        /// <summary>
        /// Pointer of the customer whose contract is being made, or zero when no contract is under
        /// way.
        /// </summary>
        static System.IntPtr _choosing;
        /// <summary>
        /// Counts prefix runs; the survey compares it before and after a contract to show whether
        /// the hook fired.
        /// </summary>
        static int _prefixed;
        /// <summary>
        /// Counts lists replaced by OrderablePostfix; the survey reads the difference across one
        /// call.
        /// </summary>
        static int _replaced;
        static bool _warned;

        public static bool On => _on?.Value ?? true;

        public static void Init(string by)
        {
            try
            {
                // Reuses the category if it already exists, so other code sharing it keeps its
                // entries.
                var cat = MelonPreferences.GetCategory("EldeLioOrders") ?? MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
                _on = cat.GetEntry<bool>("OrderAnyListed")
                      ?? cat.CreateEntry("OrderAnyListed", true, "Customers order anything you list",
                          "On: customers can ask for any product you list that they'd buy, still mostly what they like best. Off: the game's own way (each customer only ever orders one of their top 4).");
                if (Harmony.HasAnyPatches(HarmonyId)) return;
                var h = new Harmony(HarmonyId);
                h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.TryGenerateContract)),
                    prefix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)),
                    postfix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
                // Priority.Last makes this postfix run after other postfixes, so the single pick
                // is the final result.
                h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.GetOrderableProductsWithQuantities)),
                    postfix: new HarmonyMethod(typeof(AnyListed), nameof(OrderablePostfix)) { priority = Priority.Last });
                _mine = true;
                Kit.Log?.Msg("Customers order anything you list (set up by " + by + (On ? "" : "; switched off in [EldeLioOrders]") + ").");
            }
            catch (System.Exception e) { Kit.Log?.Warning("Customer orders: " + e.Message); }
        }

        /// <summary>
        /// Frame of the last prefix run; OrderablePostfix acts only in that same frame.
        /// </summary>
        static int _choosingFrame = -1;

        static void ContractPrefix(Customer __instance)
        {
            ++_prefixed;
            // A null customer stores zero, which never equals a real customer's pointer, so no
            // list is swapped.
            _choosing = __instance != null ? __instance.Pointer : System.IntPtr.Zero;
            _choosingFrame = UnityEngine.Time.frameCount;
        }

        static void ContractPostfix() => _choosing = System.IntPtr.Zero;

        // While a contract is being made for this customer, the orderable list becomes the one
        // product Choose picks from everything listed; with four or fewer the game's list stands.
        static void OrderablePostfix(Customer __instance, ref Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> __result)
        {
            // The pointer and frame must both match, so a marker left over from an earlier frame
            // has no effect.
            if (!On || __instance == null || __result == null || _choosing != __instance.Pointer || UnityEngine.Time.frameCount != _choosingFrame) return;
            // Rank and buyable count are discarded here.
            var pick = Choose(__instance, __result, out _, out _);
            if (pick == null) return;
            // A new list is built rather than clearing the game's own one.
            __result = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>>();
            __result.Add(pick);
            _replaced++;
        }

        /// <summary>
        /// Appeal per product pointer; Choose clears it at the start of each call, so entries last
        /// only for that call.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<System.IntPtr, float> Appeals = new System.Collections.Generic.Dictionary<System.IntPtr, float>();

        // Enjoyment plus one, less twice a price penalty (price against market value),
        // cached per product for this pull.
        static float AppealOf(Customer c, ProductDefinition p)
        {
            float cached;
            // A product that appears twice in the list is scored only once.
            if (Appeals.TryGetValue(p.Pointer, out cached))
                return cached;
            float m = p.MarketValue, pr = p.Price;
            // With market value 100, a price of 100 gives 0.5 and a price of 200 or more gives 1.
            // With no market value, any price above zero gives the full penalty of 1.
            float pen = m > 0f ? Mathf.Clamp01(pr / m * 0.5f) : (pr > 0f ? 1f : 0f);
            // For example, enjoyment 0.6 at a price equal to market value gives 0.6 + 1 − 1 = 0.6.
            // At double the market value it gives −0.4, which is below the floor.
            cached = (c.GetProductEnjoyment(p) + 1f - 2f * pen);
            Appeals[p.Pointer] = cached;
            return cached;
        }

        // The pick: the pool best to worst by appeal, then a pick weighted 1/rank among
        // those that clear the floor. Null with four options or fewer.
        struct Option { public Il2CppSystem.Tuple<ProductDefinition, int> E; public float Appeal; }
        /// <summary>
        /// Buffers reused on each call to avoid new allocations; Choose clears both before filling
        /// them.
        /// </summary>
        static readonly System.Collections.Generic.List<Option> Sorted = new System.Collections.Generic.List<Option>();
        static readonly System.Collections.Generic.List<Option> Ok = new System.Collections.Generic.List<Option>();

        static Il2CppSystem.Tuple<ProductDefinition, int> Choose(Customer c, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> list, out int rank, out int buyable)
        {
            // The out values stay at −1 and 0 when nothing is picked or when the early return
            // below is taken.
            rank = -1; buyable = 0;
            Sorted.Clear();
            Appeals.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e?.Item1 == null) continue;
                var o = new Option { E = e, Appeal = AppealOf(c, e.Item1) };
                // This is an insertion sort from best to worst. The strict < keeps products with
                // equal appeal in the game's order.
                int at = Sorted.Count;
                while (at > 0 && Sorted[at - 1].Appeal < o.Appeal) --at;
                Sorted.Insert(at, o);
            }
            // With four or fewer usable entries, the result is null and the caller keeps the
            // game's list.
            if (Sorted.Count <= 4) return null;
            float r = UnityEngine.Random.Range(0f, 1f);
            // This gives indexes 0 to 3 with odds of 1/2, 1/4, 1/8 and 1/8.
            int n = r <= 0.5f ? 0 : r <= 0.75f ? 1 : (r <= 0.875f ? 2 : 3);
            // When the product at that index falls below the floor, it is returned straight away
            // without the weighted pick.
            if (Sorted[n].Appeal < MinAppeal) return Sorted[n].E;
            Ok.Clear();
            // Because Sorted runs from best to worst, Ok is its leading run. It holds at least n +
            // 1 entries, since Sorted[n] cleared the floor.
            foreach (var o in Sorted)
                if (o.Appeal >= MinAppeal) Ok.Add(o);
            buyable = Ok.Count;
            float sum = 0f;
            // For three options the sum is 1 + 0.5 + 0.333 = 1.833. A pull of 1.2 drops to 0.2
            // after the first option and to −0.3 after the second, so rank 1 is picked.
            for (int i = 0; i < Ok.Count; ++i) sum += 1f / (i + 1);
            float pull = UnityEngine.Random.Range(0f, sum);
            for (int i = 0; i < Ok.Count; ++i)
            {
                pull -= 1f / (i + 1);
                if (pull <= 0f) { rank = i; return Ok[i].E; }
            }
            // This is reached only if rounding leaves pull just above zero; the last option is
            // then taken.
            rank = Ok.Count - 1;
            return Ok[Ok.Count - 1].E;
        }

        static float _surveyAt = -1f;
        static readonly System.Collections.Generic.List<string> Listed = new System.Collections.Generic.List<string>();

        public static void Loaded()
        {
            // The survey starts 30 s after loading; step 0 begins it from scratch.
            _surveyAt = UnityEngine.Time.unscaledTime + 30f;
            _surveyStep = 0;
        }
        static int _surveyStep;

        public static void Update()
        {
            // A value of −1 means no survey is pending.
            if (!_mine || _surveyAt < 0f || Time.unscaledTime < _surveyAt) return;
            if (!ElleFen.FortifyApi.InGame) return;
            // Without dev keys, the pending survey is dropped instead of postponed.
            if (!ElleFen.FortifyApi.DevKeys) { _surveyAt = -1f; return; }
            try
            {
                if (_surveyStep == 0)
                {
                    var pm0 = ProductManager.Instance;
                    Listed.Clear();
                    // Discovered products that are not listed yet get listed for the
                    // survey, until twelve are listed in all.
                    int have = ProductManager.ListedProducts?.Count ?? 0;
                    var all = ProductManager.DiscoveredProducts;
                    // The have < 12 check stops listing once twelve products are listed in all;
                    // products already listed count toward that.
                    for (int i = 0; all != null && i < all.Count && have < 12; ++i)
                    {
                        var p = all[i];
                        if (p != null && !ProductManager.ListedProducts.Contains(p))
                        {
                            pm0.SetProductListed(p.ID, true);
                            // This remembers what the survey listed, so the same products can be
                            // unlisted at the end.
                            Listed.Add(p.ID);
                            ++have;
                        }
                    }
                    _surveyStep = 1;
                    // The survey gives the listing change 4 s to take effect before sampling.
                    _surveyAt = Time.unscaledTime + 4f;
                    return;
                }
                // Wait while the listing changed less than 3.3 s ago, re-checking every
                // two seconds, up to 30 steps.
                if (ProductManager.Instance.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30)
                {
                    ++_surveyStep;
                    _surveyAt = Time.unscaledTime + 2f;
                    return;
                }
                // Clearing this first means the survey runs once even if the code below throws.
                _surveyAt = -1f;
                var pm = ProductManager.Instance;
                var sb = new System.Text.StringBuilder($"Survey: {ProductManager.ListedProducts?.Count ?? 0} listed ({Listed.Count} listed just for this), accepting orders {ProductManager.IsAcceptingOrders}, listing changed {pm.TimeSinceProductListingChanged:0.0} ago.");
                var cs = Customer.UnlockedCustomers;
                int shown = 0;
                // For the first customer: the game's weighted pick, the same pick with
                // ours in effect, then one contract made in debug mode.
                var first = cs != null && cs.Count > 0 ? cs[0] : null;
                if (first != null)
                {
                    // The first call sees whatever _choosing holds at this point.
                    var theirs = first.GetWeightedRandomProduct(null, out float fAvail, out int fQty);
                    // These lines set the marker by hand, as the prefix would, so OrderablePostfix
                    // can act during the next call.
                    _choosing = first.Pointer;
                    _choosingFrame = UnityEngine.Time.frameCount;
                    int swapped = _replaced;
                    var ours = first.GetWeightedRandomProduct(null, out float oAvail, out int oQty);
                    sb.Append($"\n  step by step: game's pick {theirs?.ID} ({fAvail:0.00}, {fQty}); ours {ours?.ID} ({oAvail:0.00}, {oQty}, list swapped {_replaced - swapped})");
                    // DEBUG is switched on for one contract only and then restored to its earlier
                    // value.
                    var was = first.DEBUG;
                    first.DEBUG = true;
                    int before = _prefixed;
                    var made = first.TryGenerateContract(null);
                    first.DEBUG = was;
                    sb.Append($"; an order: {(made == null ? "none" : made.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - before})");
                }
                for (int i = 0; cs != null && i < cs.Count && shown < 4; ++i)
                {
                    var c = cs[i];
                    if (c == null) continue;
                    var seen = new System.Collections.Generic.Dictionary<string, int>();
                    int none = 0;
                    // This makes 200 contract attempts per customer and counts the first product
                    // of each order. Empty results are tallied as no order.
                    for (int t = 0; t < 200; ++t)
                    {
                        var ct = c.TryGenerateContract(null);
                        var es = ct?.Products?.entries;
                        if (es == null || es.Count == 0) { ++none; continue; }
                        string id = es[0].ProductID ?? "?";
                        seen.TryGetValue(id, out int n);
                        seen[id] = n + 1;
                    }
                    string nm = "";
                    try { nm = c.NPC != null ? c.NPC.FullName : ""; } catch { }
                    var items = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(seen);
                    // Products are sorted from most ordered to least.
                    items.Sort((x, y) => y.Value.CompareTo(x.Value));
                    var parts = new System.Collections.Generic.List<string>();
                    foreach (var kv in items) parts.Add($"{kv.Key} {kv.Value}");
                    sb.Append($"\n  {nm}: {seen.Count} different, no order {none}/200: {string.Join(", ", parts)}");
                    ++shown;
                }
                Kit.Log?.Msg(sb.ToString());
                // What was listed just for the survey goes back off.
                foreach (var id in Listed) pm.SetProductListed(id, false);
                Listed.Clear();
            }
            catch (System.Exception e) { _surveyAt = -1f; Kit.Log?.Warning("Survey: " + e.Message); }
        }
    }
}
