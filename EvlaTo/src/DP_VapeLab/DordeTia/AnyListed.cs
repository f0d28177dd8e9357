/*
 * Changes which product a customer asks for when a contract is written, and runs an optional
 * developer survey of the result. Init reads the on/off preference and installs the Harmony
 * patches once; the contract prefix records the customer and frame, the postfix clears them, and
 * Choose ranks the offered entries by AppealOf and draws one. Loaded arms a timer that Update
 * polls: it lists extra products, waits for the listing to settle, samples orders, logs them and
 * unlists what it added. The static lists and the appeal cache are reused between calls, so each
 * choice clears them first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DP_VapeLab.ElleFen;
using DP_VapeLab.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DP_VapeLab.DordeTia;

/// <summary>
/// Lets a customer order any listed product they would buy, not only one of their four favourites.
/// When more than four listed products are on offer, the pick among the ones they'd buy is weighted by
/// how well they like each one (1, then 1/2, 1/3, 1/4 ... for the 1st, 2nd, 3rd, 4th best), so it is
/// usually still mostly what they like best.
/// </summary>
internal static partial class AnyListed
{
    /// <summary>
    /// Shared Harmony ID; a later Init under the same ID finds the patches already there and leaves
    /// them alone.
    /// </summary>
    const string HarmonyId = "EldeLio.AnyListed";

    /// <summary>Below this appeal a product counts as one the customer would not buy.</summary>
    const float MinAppeal = 0.05f;

    /// <summary>
    /// Null until Init runs, and On reads as true while it is.
    /// </summary>
    static MelonLoader.MelonPreferences_Entry<bool>? _on;
    /// <summary>
    /// True only when this Init installed the patches; the survey in Update never runs otherwise.
    /// </summary>
    static bool _mine;
    /// <summary>
    /// Native pointer of the customer whose contract is being generated; set by the prefix and by
    /// the survey, and reset to zero by the postfix.
    /// </summary>
    static nint _choosing;
    /// <summary>
    /// Running counters; the survey compares them before and after a call to see whether the prefix
    /// ran or a list was swapped.
    /// </summary>
    static int _prefixed;
    static int _replaced;
    static bool _warned;
    /// <summary>
    /// 0 means the survey has not listed products yet; each later step is one wait for the listing
    /// to settle, capped at 30.
    /// </summary>
    static int _surveyStep;
    /// <summary>
    /// Frame of the last recorded choice; -1 means none yet.
    /// </summary>
    static int _choosingFrame = -1;
    /// <summary>
    /// Unscaled time at which Update next acts; negative means no survey is pending.
    /// </summary>
    static float _surveyAt = -1f;

    /// <summary>
    /// Sorted holds every offered entry by descending appeal, Ok the part at or above MinAppeal.
    /// </summary>
    static readonly List<Option> Sorted = new();
    static readonly List<Option> Ok = new();
    /// <summary>
    /// Keyed by product pointer and valid for one Choose call only.
    /// </summary>
    static readonly Dictionary<nint, float> Appeals = new();
    /// <summary>
    /// IDs the survey listed itself, so it can unlist exactly those afterwards.
    /// </summary>
    static readonly List<string> Listed = new();

    struct Option
    {
        public Il2CppSystem.Tuple<ProductDefinition, int> E;
        public float Appeal;
    }

    public static bool On => _on?.Value ?? true;

    /// <summary>
    /// A failure anywhere here is logged as a warning, not thrown, and leaves _mine false.
    /// </summary>
    public static void Init(string by)
    {
        try
        {
            MelonPreferences_Category c =
                MelonPreferences.GetCategory("EldeLioOrders") ?? MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
            _on = c.GetEntry<bool>("OrderAnyListed")
                  ?? c.CreateEntry("OrderAnyListed", true, "Customers order anything you list",
                      "On: customers can ask for any product you list that they'd buy, still mostly what they like best. "
                      + "Off: the game's own way (each customer only ever orders one of their top 4).");
            if (Harmony.HasAnyPatches(HarmonyId))
                return;

            Harmony h = new(HarmonyId);
            h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.TryGenerateContract)),
                prefix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)), postfix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
            // Harmony priority 0 is the lowest, so this postfix runs after other postfixes on the
            // same method and sees the list they leave.
            h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.GetOrderableProductsWithQuantities)),
                postfix: new HarmonyMethod(typeof(AnyListed), nameof(OrderablePostfix)) { priority = 0 });

            _mine = true;
            Kit.Log?.Msg("Customers order anything you list (set up by " + by + (On ? "" : "; switched off in [EldeLioOrders]") + ").");
        }
        catch (Exception ex)
        {
            Kit.Log?.Warning("Customer orders: " + ex.Message);
        }
    }

    /// <summary>Records which customer a contract is being written for, and in which frame.</summary>
    static void ContractPrefix(Customer __instance)
    {
        _prefixed++;
        // A null customer records a zero pointer.
        _choosing = __instance != null ? __instance.Pointer : IntPtr.Zero;
        _choosingFrame = Time.frameCount;
    }

    static void ContractPostfix()
    {
        // So _choosing is nonzero only during a contract, or after the survey sets it itself.
        _choosing = IntPtr.Zero;
    }

    /// <summary>How much the customer enjoys the product, less a penalty that grows as its price
    /// climbs towards twice its market value. Cached per product for one choice.</summary>
    static float AppealOf(Customer c, ProductDefinition p)
    {
        if (Appeals.TryGetValue(p.Pointer, out float appeal))
            return appeal;
        float market = p.MarketValue;
        float price = p.Price;
        // Example: market 20 and price 20 give dear 0.5, so appeal equals enjoyment; price 40 or
        // more gives enjoyment minus 1; price 0 gives enjoyment plus 1. With no market value, any
        // positive price counts as fully dear.
        float dear = market > 0f ? Mathf.Clamp01(price / market * 0.5f) : price > 0f ? 1f : 0f;
        appeal = c.GetProductEnjoyment(p) + 1f - 2f * dear;
        Appeals[p.Pointer] = appeal;
        return appeal;
    }

    /// <summary>Picks the entry the customer orders, or null when four or fewer products are on offer
    /// and the game's own pick stands.</summary>
    static Il2CppSystem.Tuple<ProductDefinition, int>? Choose(Customer c,
        Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> list, out int rank, out int buyable)
    {
        rank = -1;
        buyable = 0;
        Sorted.Clear();
        Appeals.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            Il2CppSystem.Tuple<ProductDefinition, int> entry = list[i];
            // Entries with no product are skipped and never count towards the five needed.
            if (entry?.Item1 == null)
                continue;
            Option o = new() { E = entry, Appeal = AppealOf(c, entry.Item1) };
            int at = Sorted.Count;
            // Inserts from the back; the strict comparison keeps entries of equal appeal in list
            // order.
            while (at > 0 && Sorted[at - 1].Appeal < o.Appeal)
                at--;
            Sorted.Insert(at, o);
        }
        // With four or fewer products the caller keeps the game's own pick; rank stays -1 and
        // buyable 0.
        if (Sorted.Count <= 4)
            return null;

        // The game's own way first: one of the top four, each half as likely as the one above it.
        float roll = UnityEngine.Random.Range(0f, 1f);
        // Chances are 0.5, 0.25, 0.125 and 0.125 for places 0 to 3.
        int top = roll <= 0.5f ? 0 : roll <= 0.75f ? 1 : roll <= 0.875f ? 2 : 3;
        // A drawn favourite the customer would not buy is returned as is, with rank left at -1.
        if (Sorted[top].Appeal < MinAppeal)
            return Sorted[top].E;

        Ok.Clear();
        foreach (Option o in Sorted)
        {
            if (o.Appeal >= MinAppeal)
                Ok.Add(o);
        }
        // Ok always holds at least Sorted[top], which passed the MinAppeal test above.
        buyable = Ok.Count;

        float total = 0f;
        for (int i = 0; i < Ok.Count; i++)
            total += 1f / (i + 1);
        // Example with three buyable: total is 1 + 0.5 + 0.333 = 1.833; a roll of 1.2 leaves 0.2
        // after the first weight and -0.3 after the second, so rank 1 is ordered.
        float pick = UnityEngine.Random.Range(0f, total);
        for (int i = 0; i < Ok.Count; i++)
        {
            pick -= 1f / (i + 1);
            if (pick <= 0f)
            {
                rank = i;
                return Ok[i].E;
            }
        }
        // Reached only when float rounding leaves pick just above zero; the least-liked buyable
        // entry is taken.
        rank = Ok.Count - 1;
        return Ok[Ok.Count - 1].E;
    }

    /// <summary>Schedules the developer survey half a minute after a save is loaded.</summary>
    public static void Loaded()
    {
        // Also restarts the survey from step 0 on every load.
        _surveyAt = Time.unscaledTime + 30f;
        _surveyStep = 0;
    }

    /// <summary>With developer keys on: lists up to twelve products, waits for the listing to settle,
    /// then logs what a few customers order out of 200 tries each, and unlists what it listed.</summary>
    public static void Update()
    {
        // Runs only in the copy that installed the patches, once its time has come and a game is
        // running.
        if (!_mine || _surveyAt < 0f || Time.unscaledTime < _surveyAt || !FortifyApi.InGame)
            return;
        if (!FortifyApi.DevKeys)
        {
            // Without developer keys the pending survey is dropped, not delayed.
            _surveyAt = -1f;
            return;
        }
        try
        {
            ProductManager pm = NetworkSingleton<ProductManager>.Instance;
            if (_surveyStep == 0)
            {
                Listed.Clear();
                int listedCount = ProductManager.ListedProducts?.Count ?? 0;
                Il2CppSystem.Collections.Generic.List<ProductDefinition> discovered = ProductManager.DiscoveredProducts;
                // Stops once 12 products are listed in all, counting the player's own; products
                // already listed are never put in Listed.
                for (int i = 0; discovered != null && i < discovered.Count && listedCount < 12; i++)
                {
                    ProductDefinition p = discovered[i];
                    if (p == null || ProductManager.ListedProducts.Contains(p))
                        continue;
                    pm.SetProductListed(p.ID, true);
                    Listed.Add(p.ID);
                    listedCount++;
                }
                _surveyStep = 1;
                _surveyAt = Time.unscaledTime + 4f;
                return;
            }
            // While the listing changed under 3.3 seconds ago, checks again every 2 seconds, up to
            // 29 more times, then goes ahead anyway.
            if (pm.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30)
            {
                _surveyStep++;
                _surveyAt = Time.unscaledTime + 2f;
                return;
            }
            _surveyAt = -1f;

            Il2CppSystem.Collections.Generic.List<ProductDefinition> listed = ProductManager.ListedProducts;
            StringBuilder sb = new($"Survey: {(listed != null ? listed.Count : 0)} listed ({Listed.Count} listed just for this), accepting orders {ProductManager.IsAcceptingOrders}, listing changed {pm.TimeSinceProductListingChanged:0.0} ago.");
            Il2CppSystem.Collections.Generic.List<Customer> customers = Customer.UnlockedCustomers;
            int shown = 0;
            Customer? first = customers != null && customers.Count > 0 ? customers[0] : null;
            if (first != null)
            {
                ProductDefinition gamePick = first.GetWeightedRandomProduct(null, out float gameScore, out int gameIndex);
                // Marks the first customer as choosing in this frame; the change in _replaced
                // shows whether the second call's list was swapped.
                _choosing = first.Pointer;
                _choosingFrame = Time.frameCount;
                int replacedBefore = _replaced;
                ProductDefinition ourPick = first.GetWeightedRandomProduct(null, out float ourScore, out int ourIndex);
                sb.Append($"\n  step by step: game's pick {gamePick?.ID} ({gameScore:0.00}, {gameIndex}); ours {ourPick?.ID} ({ourScore:0.00}, {ourIndex}, list swapped {_replaced - replacedBefore})");

                bool debug = first.DEBUG;
                // DEBUG is on only for this one contract and restored after it; the change in
                // _prefixed shows the prefix ran.
                first.DEBUG = true;
                int prefixedBefore = _prefixed;
                ContractInfo order = first.TryGenerateContract(null);
                first.DEBUG = debug;
                sb.Append($"; an order: {(order == null ? "none" : order.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - prefixedBefore})");
            }

            // Up to four non-null customers, 200 contract attempts each, tallying only the first
            // product of each order.
            for (int i = 0; customers != null && i < customers.Count && shown < 4; i++)
            {
                Customer c = customers[i];
                if (c == null)
                    continue;
                Dictionary<string, int> counts = new();
                int none = 0;
                for (int t = 0; t < 200; t++)
                {
                    Il2CppSystem.Collections.Generic.List<ProductList.Entry>? entries = c.TryGenerateContract(null)?.Products?.entries;
                    if (entries == null || entries.Count == 0)
                    {
                        none++;
                    }
                    else
                    {
                        string id = entries[0].ProductID ?? "?";
                        counts.TryGetValue(id, out int k);
                        counts[id] = k + 1;
                    }
                }
                string name = "";
                // A failure reading the name leaves it blank instead of ending the survey.
                try
                {
                    name = c.NPC != null ? c.NPC.FullName : "";
                }
                catch
                {
                }
                List<KeyValuePair<string, int>> byCount = new(counts);
                byCount.Sort((x, y) => y.Value.CompareTo(x.Value));
                List<string> parts = new();
                foreach (KeyValuePair<string, int> kv in byCount)
                    parts.Add($"{kv.Key} {kv.Value}");
                sb.Append($"\n  {name}: {counts.Count} different, no order {none}/200: {string.Join(", ", parts)}");
                shown++;
            }

            Kit.Log?.Msg(sb.ToString());
            // Unlists only what step 0 listed, leaving the player's own listing as it was.
            foreach (string id in Listed)
                pm.SetProductListed(id, false);
            Listed.Clear();
        }
        catch (Exception ex)
        {
            // An error cancels the survey until Loaded schedules it again.
            _surveyAt = -1f;
            Kit.Log?.Warning("Survey: " + ex.Message);
        }
    }
}
