/*
 * Lets customers order any listed product they would buy, not only their favourites, and can be
 * switched off through a MelonPreferences entry. Init creates the setting and patches
 * Customer.TryGenerateContract with a prefix and a postfix that mark which customer is choosing
 * and in which frame. It also adds a last-priority postfix on GetOrderableProductsWithQuantities.
 * Choose ranks a customer's options by appeal and picks one with weights that fall by rank. Loaded
 * arms a one-off developer survey that Update runs in steps across frames: it lists extra
 * products, samples orders, logs the results and then unlists what it listed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using MelonLoader;
using DP_DmtLab.ElleFen;
using DP_DmtLab.ZenroLix;
using UnityEngine;

namespace DP_DmtLab.DordeTia;

internal static partial class AnyListed
{
    /// <summary>
    /// Used both to create the patcher and to detect that the patches already exist, so a second
    /// Init call does not patch twice.
    /// </summary>
    private const string HarmonyId = "EldeLio.AnyListed";

    /// <summary>
    /// Options with appeal below this count as ones the customer would not buy.
    /// </summary>
    private const float MinAppeal = 0.05f;

    private static MelonPreferences_Entry<bool> _on;

    /// <summary>
    /// Reads true until Init has created the entry.
    /// </summary>
    public static bool On => _on?.Value ?? true;

    /// <summary>
    /// Set only by the Init call that applied the patches; Update does nothing without it.
    /// </summary>
    private static bool _mine;

    /// <summary>
    /// Counts prefix runs; the survey compares it before and after a contract to show whether the
    /// patch fired.
    /// </summary>
    private static int _prefixed;

    /// <summary>
    /// The survey reports its change across one call as the number of lists swapped.
    /// </summary>
    private static int _replaced;

    private static bool _warned;

    public static void Init(string by)
    {
        try
        {
            var cat = MelonPreferences.GetCategory("EldeLioOrders")
                      ?? MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
            _on = cat.GetEntry<bool>("OrderAnyListed")
                  ?? cat.CreateEntry<bool>("OrderAnyListed", true, "Customers order anything you list",
                      "On: customers can ask for any product you list that they'd buy, still mostly what " +
                      "they like best. Off: the game's own way (each customer only ever orders one of " +
                      "their top 4).");
            // Patches from an earlier call are left in place, and _mine keeps whatever value that
            // call gave it.
            if (Harmony.HasAnyPatches(HarmonyId))
                return;
            var harmony = new Harmony(HarmonyId);
            harmony.Patch(
                AccessTools.Method(typeof(Customer), nameof(Customer.TryGenerateContract)),
                prefix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)),
                postfix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(Customer), nameof(Customer.GetOrderableProductsWithQuantities)),
                postfix: new HarmonyMethod(typeof(AnyListed), nameof(OrderablePostfix)) { priority = Priority.Last });
            _mine = true;
            Kit.Log?.Msg("Customers order anything you list (set up by " + by
                                                    + (On ? "" : "; switched off in [EldeLioOrders]") + ").");
        }
        catch (Exception e)
        {
            Kit.Log?.Warning("Customer orders: " + e.Message);
        }
    }

    /// <summary>
    /// Pointer of the customer inside TryGenerateContract, or zero once it returns; the survey also
    /// sets it by hand.
    /// </summary>
    private static nint _choosing;

    /// <summary>
    /// Frame in which _choosing was last set, or -1 before any.
    /// </summary>
    private static int _choosingFrame = -1;

    private static void ContractPrefix(Customer __instance)
    {
        _prefixed++;
        // Records the calling customer and frame before the game builds the contract; the postfix
        // clears the pointer but leaves the frame.
        _choosing = __instance != null ? __instance.Pointer : IntPtr.Zero;
        _choosingFrame = Time.frameCount;
    }

    private static void ContractPostfix()
    {
        _choosing = IntPtr.Zero;
    }

    private struct Option
    {
        /// <summary>
        /// The game's own list entry, returned as it is so the caller gets back an item from its
        /// own list.
        /// </summary>
        public Il2CppSystem.Tuple<ProductDefinition, int> E;
        public float Appeal;
    }

    private static readonly List<Option> Sorted = new List<Option>();

    private static readonly List<Option> Ok = new List<Option>();

    /// <summary>
    /// Appeal per product pointer, cleared at the start of each Choose so it only holds values for
    /// one customer.
    /// </summary>
    private static readonly Dictionary<nint, float> Appeals = new Dictionary<nint, float>();

    private static float AppealOf(Customer c, ProductDefinition p)
    {
        if (Appeals.TryGetValue(p.Pointer, out var appeal))
            return appeal;
        var value = p.MarketValue;
        var price = p.Price;
        // Price at half of market value gives ratio 0.25, and at twice market value ratio 1. With
        // price equal to value the ratio is 0.5, so appeal equals enjoyment. A product with no
        // market value but a price gets ratio 1.
        float ratio = value > 0f ? Mathf.Clamp01(price / value * 0.5f) : (price > 0f ? 1f : 0f);
        appeal = c.GetProductEnjoyment(p) + 1f - 2f * ratio;
        Appeals[p.Pointer] = appeal;
        return appeal;
    }

    // The starting pick is 50%, 25%, 12.5% and 12.5% over the top four.
    private static Il2CppSystem.Tuple<ProductDefinition, int> Choose(
        Customer c, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> list,
        out int rank, out int buyable)
    {
        rank = -1;
        buyable = 0;
        Sorted.Clear();
        Appeals.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            // Entries with no product are skipped and can never be chosen.
            if (e?.Item1 == null)
                continue;
            var o = new Option { E = e, Appeal = AppealOf(c, e.Item1) };
            // Insertion keeps Sorted in falling appeal; equal appeals stay in list order because
            // the scan stops at the first entry that is not lower.
            int j = Sorted.Count;
            while (j > 0 && Sorted[j - 1].Appeal < o.Appeal)
                j--;
            Sorted.Insert(j, o);
        }

        // With four or fewer options there is nothing beyond the top four, so null comes back with
        // rank -1 and buyable 0.
        if (Sorted.Count <= 4)
            return null;
        float roll = UnityEngine.Random.Range(0f, 1f);
        // A roll of 0.6 gives start 1.
        int start = roll <= 0.5f ? 0 : roll <= 0.75f ? 1 : roll <= 0.875f ? 2 : 3;
        // If the starting pick is one the customer would not buy, it is returned as is with rank
        // -1 and buyable 0, and the wider pick is skipped.
        if (Sorted[start].Appeal < MinAppeal)
            return Sorted[start].E;
        Ok.Clear();
        foreach (var o in Sorted)
            if (o.Appeal >= MinAppeal)
                Ok.Add(o);
        buyable = Ok.Count;
        // Weights are 1, 1/2, 1/3 and so on by rank among buyable options; three options total
        // about 1.833.
        float weight = 0f;
        for (int i = 0; i < Ok.Count; i++)
            weight += 1f / (i + 1);
        float pick = UnityEngine.Random.Range(0f, weight);
        // With a pick of 1.2, the first step leaves 0.2 and the second leaves -0.3, so rank 1 is
        // chosen.
        for (int i = 0; i < Ok.Count; i++)
        {
            pick -= 1f / (i + 1);
            if (pick <= 0f)
            {
                rank = i;
                return Ok[i].E;
            }
        }

        // Reached only if float rounding leaves pick just above zero after the last step.
        rank = Ok.Count - 1;
        return Ok[Ok.Count - 1].E;
    }

    private static float _surveyAt = -1f;

    private static int _surveyStep;

    private static readonly List<string> Listed = new List<string>();

    public static void Loaded()
    {
        // Arms the survey 30 seconds of unscaled time after a load and restarts it at step 0.
        _surveyAt = Time.unscaledTime + 30f;
        _surveyStep = 0;
    }

    public static void Update()
    {
        // Runs only while a survey is armed and due, while in game, and after this class applied
        // the patches.
        if (!_mine || _surveyAt < 0f || Time.unscaledTime < _surveyAt || !FortifyApi.InGame)
            return;
        // Without developer keys the survey is disarmed instead of left waiting.
        if (!FortifyApi.DevKeys)
        {
            _surveyAt = -1f;
            return;
        }
        try
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            // Step 0 lists discovered products until 12 are listed in total, counting ones already
            // listed. It remembers its own additions so it can unlist them.
            if (_surveyStep == 0)
            {
                Listed.Clear();
                int listed = ProductManager.ListedProducts?.Count ?? 0;
                var discovered = ProductManager.DiscoveredProducts;
                for (int i = 0; discovered != null && i < discovered.Count && listed < 12; i++)
                {
                    var p = discovered[i];
                    if (p == null || ProductManager.ListedProducts.Contains(p))
                        continue;
                    pm.SetProductListed(p.ID, true);
                    Listed.Add(p.ID);
                    listed++;
                }

                _surveyStep = 1;
                // Gives the listing 4 seconds to settle before the report.
                _surveyAt = Time.unscaledTime + 4f;
                return;
            }
            // While the listing changed less than 3.3 seconds ago, waits 2 more seconds, at most
            // 29 times, then reports anyway.
            if (pm.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30)
            {
                _surveyStep++;
                _surveyAt = Time.unscaledTime + 2f;
                return;
            }

            _surveyAt = -1f;
            var s = new StringBuilder(
                $"Survey: {ProductManager.ListedProducts?.Count ?? 0} listed ({Listed.Count} listed just for this), " +
                $"accepting orders {ProductManager.IsAcceptingOrders}, listing changed {pm.TimeSinceProductListingChanged:0.0} ago.");
            var unlocked = Customer.UnlockedCustomers;
            int left = 0;
            var first = unlocked != null && unlocked.Count > 0 ? unlocked[0] : null;
            if (first != null)
            {
                // The first call runs without _choosing set; the second sets it as the contract
                // prefix would, so the two picks can be compared.
                var spendPd = first.GetWeightedRandomProduct(null, out float spendSc, out int spendBe);
                _choosing = first.Pointer;
                _choosingFrame = Time.frameCount;
                int swapped0 = _replaced;
                var myPd = first.GetWeightedRandomProduct(null, out float mySc, out int myBe);
                s.Append($"\n  step by step: game's pick {spendPd?.ID} ({spendSc:0.00}, {spendBe}); " +
                         $"ours {myPd?.ID} ({mySc:0.00}, {myBe}, list swapped {_replaced - swapped0})");
                // DEBUG is switched on for this one contract only and then restored.
                bool dbg = first.DEBUG;
                first.DEBUG = true;
                int pre0 = _prefixed;
                var ci = first.TryGenerateContract(null);
                first.DEBUG = dbg;
                s.Append($"; an order: {(ci == null ? "none" : ci.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - pre0})");
            }
            // Samples up to four non-null unlocked customers with 200 contracts each, counting the
            // first product of each order.
            for (int i = 0; unlocked != null && i < unlocked.Count && left < 4; i++)
            {
                var c = unlocked[i];
                if (c == null)
                    continue;
                var counts = new Dictionary<string, int>();
                int none = 0;
                for (int n = 0; n < 200; n++)
                {
                    var ci = c.TryGenerateContract(null);
                    var entries = ci?.Products?.entries;
                    if (entries == null || entries.Count == 0)
                    {
                        none++;
                        continue;
                    }
                    var id = entries[0].ProductID ?? "?";
                    counts.TryGetValue(id, out int k);
                    counts[id] = k + 1;
                }
                string name = "";
                // A failure reading the name leaves it blank rather than ending the survey.
                try
                {
                    name = c.NPC != null ? c.NPC.FullName : "";
                }
                catch
                {
                }
                var pairs = new List<KeyValuePair<string, int>>(counts);
                pairs.Sort((x, y) => y.Value.CompareTo(x.Value));
                var shown = new List<string>();
                foreach (var kv in pairs)
                    shown.Add($"{kv.Key} {kv.Value}");
                s.Append($"\n  {name}: {counts.Count} different, no order {none}/200: " + string.Join(", ", shown));
                left++;
            }
            Kit.Log?.Msg(s.ToString());
            // Unlists only the products step 0 listed.
            foreach (var p in Listed)
                pm.SetProductListed(p, false);
            Listed.Clear();
        }
        catch (Exception e)
        {
            // Any failure disarms the survey so it is not retried every frame.
            _surveyAt = -1f;
            Kit.Log?.Warning("Survey: " + e.Message);
        }
    }
}
