/*
 * Supplies shared helpers for the labs: customer ordering, dead-drop lookup and recipe pacing.
 * AnyListed hooks the game's Customer through Harmony. A prefix and a postfix on
 * TryGenerateContract mark which customer is choosing and on which frame, and a postfix on
 * GetOrderableProductsWithQuantities is added at last priority. Choose ranks orderable products by
 * appeal and draws a weighted pick. Loaded schedules, and Update drives, a one-off survey that
 * lists extra products, samples orders and unlists them again. DeadDrops maps drop names to GUIDs
 * and finds an unused one, and LabBalance raises recipe times once from item and product prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DP_EdiblesKitchen.ElleFen;
using DP_EdiblesKitchen.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine;
using DrugType = S1API.Products.DrugType;

// Small shared support pieces the labs draw on: customer orders, dead drops, pricing.
#pragma warning disable CS8618
namespace DP_EdiblesKitchen.DordeTia
{
    // Customers may order any product you list that they'd buy, still mostly what they like best.
    internal static partial class AnyListed
    {
        /// <summary>
        /// Patches are registered under this id, and Init checks for it so that a second caller
        /// does not patch twice.
        /// </summary>
        private const string HarmonyId = "EldeLio.AnyListed";
        /// <summary>
        /// Appeal floor: products scoring below this are left out of the weighted pick in Choose.
        /// </summary>
        private const float MinAppeal = 0.05f;

        private static MelonPreferences_Entry<bool> _on;
        private static bool _mine;
        /// <summary>
        /// Pointer of the customer whose contract is being generated, plus the frame it was set on;
        /// ContractPrefix sets both and ContractPostfix clears the pointer.
        /// </summary>
        private static IntPtr _choosing;
        private static int _choosingFrame = -1;
        /// <summary>
        /// Counters the survey compares before and after a call: _prefixed counts ContractPrefix
        /// runs, and the change in _replaced is reported as list swaps.
        /// </summary>
        private static int _prefixed;
        private static int _replaced;
        private static bool _warned;
        /// <summary>
        /// Unscaled time of the next survey step, or -1 when no survey is pending; _surveyStep says
        /// which step runs next.
        /// </summary>
        private static float _surveyAt = -1f;
        private static int _surveyStep;

        private static readonly List<Option> Sorted = new List<Option>();
        private static readonly List<Option> Ok = new List<Option>();
        /// <summary>
        /// Appeal cache keyed by product pointer; Choose clears it on every call because appeal
        /// depends on the customer.
        /// </summary>
        private static readonly Dictionary<IntPtr, float> Appeals = new Dictionary<IntPtr, float>();
        /// <summary>
        /// IDs the survey listed itself, so that only those are unlisted afterwards.
        /// </summary>
        private static readonly List<string> Listed = new List<string>();

        private struct Option
        {
            public Il2CppSystem.Tuple<ProductDefinition, int> E;
            public float Appeal;
        }

        /// <summary>
        /// Reads as on until Init has created or found the preference entry.
        /// </summary>
        public static bool On => _on?.Value ?? true;

        public static void Init(string by)
        {
            try
            {
                // The category and entry are looked up before being created, so repeated Init
                // calls and saved settings reuse what already exists.
                MelonPreferences_Category category = MelonPreferences.GetCategory("EldeLioOrders") ?? MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
                _on = category.GetEntry<bool>("OrderAnyListed") ?? category.CreateEntry("OrderAnyListed", true, "Customers order anything you list", "On: customers can ask for any product you list that they'd buy, still mostly what they like best. Off: the game's own way (each customer only ever orders one of their top 4).", false, false, null, null);
                // When patches under this id already exist, Init returns before patching and
                // leaves _mine false, so this copy's Update never runs the survey.
                if (Harmony.HasAnyPatches(HarmonyId))
                    return;
                var harmony = new Harmony(HarmonyId);
                harmony.Patch(AccessTools.Method(typeof(Customer), "TryGenerateContract"),
                    prefix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)),
                    postfix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
                // Priority.Last runs this postfix after other postfixes on the same method, so it
                // sees the list as they left it.
                harmony.Patch(AccessTools.Method(typeof(Customer), "GetOrderableProductsWithQuantities"),
                    postfix: new HarmonyMethod(typeof(AnyListed), "OrderablePostfix") { priority = Priority.Last });
                _mine = true;
                Kit.Log?.Msg("Customers order anything you list (set up by " + by + (On ? "" : "; switched off in [EldeLioOrders]") + ").");
            }
            catch (Exception e)
            {
                Kit.Log?.Warning("Customer orders: " + e.Message);
            }
        }

        /// <summary>
        /// Runs before the game generates a contract and records which customer is choosing and on
        /// which frame.
        /// </summary>
        private static void ContractPrefix(Customer __instance)
        {
            _prefixed++;
            _choosing = __instance != null ? __instance.Pointer : IntPtr.Zero;
            _choosingFrame = Time.frameCount;
        }

        private static void ContractPostfix()
        {
            _choosing = IntPtr.Zero;
        }

        // how much the customer enjoys it, less for a product priced well over its market value
        private static float AppealOf(Customer c, ProductDefinition p)
        {
            if (Appeals.TryGetValue(p.Pointer, out float appeal))
                return appeal;
            float market = p.MarketValue;
            float price = p.Price;
            // Worked example: a price equal to market value gives a dearness of 0.5 and an appeal
            // equal to enjoyment; twice market value gives 1 and enjoyment minus 1; a free product
            // gets enjoyment plus 1. A product with no market value but a price counts as fully
            // dear.
            float dearness = market > 0f ? Mathf.Clamp01(price / market * 0.5f) : price > 0f ? 1f : 0f;
            appeal = c.GetProductEnjoyment(p) + 1f - 2f * dearness;
            Appeals[p.Pointer] = appeal;
            return appeal;
        }

        // null when the game's own top four already covers everything; otherwise a pick weighted toward the best liked
        private static Il2CppSystem.Tuple<ProductDefinition, int> Choose(Customer c, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> list, out int rank, out int buyable)
        {
            // Rank stays -1 and buyable stays 0 on every early return; buyable counts the products
            // at or above MinAppeal.
            rank = -1;
            buyable = 0;
            Sorted.Clear();
            Appeals.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                Il2CppSystem.Tuple<ProductDefinition, int> entry = list[i];
                if (entry?.Item1 == null)
                    continue;
                var option = new Option { E = entry, Appeal = AppealOf(c, entry.Item1) };
                int at = Sorted.Count;
                // Insertion keeps Sorted in descending appeal, and the strict < keeps entries with
                // equal appeal in the order the game listed them.
                while (at > 0 && Sorted[at - 1].Appeal < option.Appeal)
                    at--;
                Sorted.Insert(at, option);
            }
            if (Sorted.Count <= 4)
                return null;

            // The roll picks a top-four slot with odds of 1/2, 1/4, 1/8 and 1/8; for example, a
            // roll of 0.8 gives slot 2.
            float roll = UnityEngine.Random.Range(0f, 1f);
            int top = roll <= 0.5f ? 0 : roll <= 0.75f ? 1 : roll <= 0.875f ? 2 : 3;
            // If the rolled slot is below the appeal floor, it is returned as rolled instead of
            // widening the choice, with rank left at -1.
            if (Sorted[top].Appeal < MinAppeal)
                return Sorted[top].E;

            Ok.Clear();
            foreach (Option option in Sorted)
                if (option.Appeal >= MinAppeal)
                    Ok.Add(option);
            buyable = Ok.Count;

            // Weights are 1, 1/2, 1/3 and so on by rank. With three buyable products the total is
            // about 1.83, and a pick of 1.2 passes rank 0 with 0.2 left and lands on rank 1.
            float total = 0f;
            for (int i = 0; i < Ok.Count; i++)
                total += 1f / (i + 1);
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
            // Reached only if rounding leaves pick just above zero after the last weight. Ok is
            // non-empty here because the rolled slot passed the floor.
            rank = Ok.Count - 1;
            return Ok[Ok.Count - 1].E;
        }

        public static void Loaded()
        {
            // Schedules the survey's first step 30 unscaled seconds after a load; Update does
            // nothing until then.
            _surveyAt = Time.unscaledTime + 30f;
            _surveyStep = 0;
        }

        // With dev keys on: a one-off survey of what customers order once more products are listed.
        public static void Update()
        {
            // Returns early before the scheduled time, when this copy did not patch, or outside a
            // game.
            if (!_mine || _surveyAt < 0f || Time.unscaledTime < _surveyAt || !FortifyApi.InGame)
                return;
            // With dev keys off, the pending survey is dropped rather than retried.
            if (!FortifyApi.DevKeys)
            {
                _surveyAt = -1f;
                return;
            }
            try
            {
                ProductManager manager = NetworkSingleton<ProductManager>.Instance;
                if (_surveyStep == 0)
                {
                    // list up to twelve discovered products just for the survey
                    Listed.Clear();
                    // The count includes products that are already listed, so the survey tops the
                    // listing up to twelve at most and never unlists anything here.
                    int listedCount = ProductManager.ListedProducts?.Count ?? 0;
                    var discovered = ProductManager.DiscoveredProducts;
                    for (int i = 0; discovered != null && i < discovered.Count && listedCount < 12; i++)
                    {
                        ProductDefinition product = discovered[i];
                        if (product == null || ProductManager.ListedProducts.Contains(product))
                            continue;
                        manager.SetProductListed(product.ID, true);
                        Listed.Add(product.ID);
                        listedCount++;
                    }
                    // Step 1 runs 4 seconds later, giving the listing change time to settle.
                    _surveyStep = 1;
                    _surveyAt = Time.unscaledTime + 4f;
                    return;
                }
                // While the listing changed less than 3.3 seconds ago, the survey waits 2 seconds
                // more, up to step 30, and then reports anyway.
                if (manager.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30)
                {
                    _surveyStep++;
                    _surveyAt = Time.unscaledTime + 2f;
                    return;
                }
                _surveyAt = -1f;

                var listed = ProductManager.ListedProducts;
                var report = new StringBuilder($"Survey: {(listed != null ? listed.Count : 0)} listed ({Listed.Count} listed just for this), accepting orders {ProductManager.IsAcceptingOrders}, listing changed {manager.TimeSinceProductListingChanged:0.0} ago.");
                var customers = Customer.UnlockedCustomers;
                int surveyed = 0;
                Customer first = customers != null && customers.Count > 0 ? customers[0] : null;
                if (first != null)
                {
                    // The first call runs with whatever _choosing holds. The second call points
                    // _choosing at this customer on the current frame, and the change in _replaced
                    // across it is reported as list swaps.
                    ProductDefinition gamePick = first.GetWeightedRandomProduct(null, out float gameWeight, out int gameRank);
                    _choosing = first.Pointer;
                    _choosingFrame = Time.frameCount;
                    int swapsBefore = _replaced;
                    ProductDefinition ourPick = first.GetWeightedRandomProduct(null, out float ourWeight, out int ourRank);
                    report.Append($"\n  step by step: game's pick {gamePick?.ID} ({gameWeight:0.00}, {gameRank}); ours {ourPick?.ID} ({ourWeight:0.00}, {ourRank}, list swapped {_replaced - swapsBefore})");

                    // DEBUG is turned on for a single contract and then restored from the saved
                    // value.
                    bool debug = first.DEBUG;
                    first.DEBUG = true;
                    int prefixedBefore = _prefixed;
                    ContractInfo contract = first.TryGenerateContract(null);
                    first.DEBUG = debug;
                    report.Append($"; an order: {(contract == null ? "none" : contract.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - prefixedBefore})");
                }

                // Up to four non-null unlocked customers each get 200 contract attempts, tallied
                // by the first product of each order; attempts with no products count as no order.
                for (int i = 0; customers != null && i < customers.Count && surveyed < 4; i++)
                {
                    Customer customer = customers[i];
                    if (customer == null)
                        continue;
                    var counts = new Dictionary<string, int>();
                    int none = 0;
                    for (int tries = 0; tries < 200; tries++)
                    {
                        var entries = customer.TryGenerateContract(null)?.Products?.entries;
                        if (entries == null || entries.Count == 0)
                        {
                            none++;
                            continue;
                        }
                        string id = entries[0].ProductID ?? "?";
                        counts.TryGetValue(id, out int seen);
                        counts[id] = seen + 1;
                    }
                    string name = "";
                    // If the name lookup fails, the name is left empty and the report carries on.
                    try
                    {
                        name = customer.NPC != null ? customer.NPC.FullName : "";
                    }
                    catch
                    {
                    }
                    var byCount = new List<KeyValuePair<string, int>>(counts);
                    // Sorted by descending count, so each line starts with the product ordered
                    // most.
                    byCount.Sort((x, y) => y.Value.CompareTo(x.Value));
                    var parts = new List<string>();
                    foreach (KeyValuePair<string, int> count in byCount)
                        parts.Add($"{count.Key} {count.Value}");
                    report.Append($"\n  {name}: {counts.Count} different, no order {none}/200: {string.Join(", ", parts)}");
                    surveyed++;
                }

                Kit.Log?.Msg(report.ToString());
                // Only the products this survey listed are unlisted.
                foreach (string productId in Listed)
                    manager.SetProductListed(productId, false);
                Listed.Clear();
            }
            catch (Exception e)
            {
                // Any exception ends the survey for this load.
                _surveyAt = -1f;
                Kit.Log?.Warning("Survey: " + e.Message);
            }
        }
    }

    // The game's dead drops, by name and GUID.
    internal static class DeadDrops
    {
        /// <summary>
        /// The order matters, because FirstFree walks this array cyclically.
        /// </summary>
        private static readonly (string Name, string Id)[] All =
        {
            ("BehindSupermarket", "fe1782b0-64e5-4ae6-a3f9-56af509af104"),
            ("BehindMotelOffice", "d66b3fd6-7b7f-4e98-b000-6d5a197f7437"),
            ("SkatePark", "eda8c6a4-07be-4d8f-97f4-ddd6dfca19df"),
            ("BehindGasMart", "64d10032-64a9-4cd9-8750-8048d71c5029"),
            ("UnderWestBridge", "0fd91cf3-ac6a-41ce-968f-1f356f996a83"),
            ("BehindCasino", "f5614c42-2c74-42d5-bee2-025e84718792"),
            ("TacoTicklersExteriorWall", "79200bb6-7d39-44d9-ab22-c63f136d8cdf"),
            ("TownHallFountain", "d28c727e-5175-4989-8c33-2a36c159c817"),
            ("PawnShopWestWall", "fde97bca-d21a-476c-bf03-b00768a45030"),
            ("BehindSlopShop", "58ec86b5-647e-456d-9266-4cd77413e9c3"),
            ("Gazebo", "94eef741-d688-4380-ac64-cf190e812b10"),
            ("BehindRandysBaitAndTackle", "baf08ceb-a0e7-4e4a-baa8-6b4cc992cb15"),
            ("BehindBank", "e5399b56-22a5-4a2c-a254-cc81e3ab2f75"),
            ("BehindCrimsonCanary", "51e8f8ec-adcb-4800-8020-55cc24f9ba40"),
            ("BehindThompsonConstruction", "766389cd-b2e3-44ec-84fe-9c59eccfcdd7"),
            ("CentralCanal", "4ac50ff1-ad3c-415b-aa77-c80249dfa473"),
            ("NorthArcadeWall", "dd3d22f1-da56-4673-9203-640eeaf915fc"),
            ("BrownApartmentBlock", "b77ed1a0-c729-41d5-b8a2-81b480ca971f"),
            ("BehindMedicalPractice", "683fa5b9-c55d-4b3f-8026-6f29857d09d1"),
            ("BehindLaundromat", "555e565d-2f65-4882-9edb-7167168b2e00"),
            ("BehindAutoShop", "aaea12a7-ee38-47ba-aeb8-fb0d45a03957"),
            ("GreyDocksBuilding", "eff8fff2-0f89-4936-aef5-c4d383ea4f50"),
            ("BehindGroceryStore", "5aeef10c-955d-4fdb-9061-38f4ad7a6289"),
            ("BehindFireStation", "86835825-f5f8-454d-9c74-c31e257f9cc2"),
            ("BehindTopTattoo", "3ed706ba-458d-44b5-95cd-d65e4a699043"),
        };

        public static string Names => string.Join(", ", All.Select(d => d.Name));

        /// <summary>
        /// Keeps only letters and digits, lowercased, so names match regardless of case, spacing or
        /// punctuation; null gives an empty key.
        /// </summary>
        private static string Key(string s)
        {
            return new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        // the next drop after `after` that isn't taken
        public static string FirstFree(IEnumerable<string> taken, string after)
        {
            // If after is not found, start is -1 and scanning begins at index 1 and wraps round to
            // index 0 last. The drop equal to after is always skipped, and null is returned when
            // every other drop is taken.
            var used = new HashSet<string>(taken ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            int start = Array.FindIndex(All, d => string.Equals(d.Id, after, StringComparison.OrdinalIgnoreCase));
            for (int step = 1; step <= All.Length; step++)
            {
                var drop = All[(Math.Max(start, 0) + step) % All.Length];
                if (!used.Contains(drop.Id) && !string.Equals(drop.Id, after, StringComparison.OrdinalIgnoreCase))
                    return drop.Id;
            }
            return null;
        }

        public static string Guid(string name)
        {
            string key = Key(name);
            foreach (var drop in All)
            {
                // Accepts either a drop name in any spacing or case, or the GUID itself after
                // trimming.
                if (Key(drop.Name) == key || string.Equals(drop.Id, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return drop.Id;
            }
            return null;
        }

        public static string NameOf(string guid)
        {
            foreach (var drop in All)
            {
                if (string.Equals(drop.Id, guid, StringComparison.OrdinalIgnoreCase))
                    return drop.Name;
            }
            // Unknown GUIDs come back unchanged, and null comes back as an empty string.
            return guid ?? "";
        }
    }

    // Recipe times paced to the value a recipe adds.
    internal static class LabBalance
    {
        /// <summary>
        /// Dollars of value a recipe adds per in-game hour of recipe time.
        /// </summary>
        public const float ValuePerHour = 160f;
        private static bool _done;

        /// <summary>
        /// Value counted for an any-of-type input, by drug type; types not listed here count as 50.
        /// </summary>
        private static float BaseValue(DrugType t)
        {
            switch (t)
            {
                case DrugType.Marijuana:
                    return 38f;
                case DrugType.Methamphetamine:
                    return 70f;
                case DrugType.Cocaine:
                    return 150f;
                default:
                    return 50f;
            }
        }

        public static void Apply(LabDef def)
        {
            // _done makes this run once per process, for the first non-null def only; recipes of
            // labs passed in later are not paced.
            if (_done || def == null)
                return;
            _done = true;
            int changed = 0;
            foreach (StationSpec station in def.Stations)
            {
                if (station?.Recipes == null)
                    continue;
                foreach (RecipeSpec recipe in station.Recipes)
                {
                    if (recipe == null)
                        continue;
                    float output = 0f;
                    if (recipe.OutProduct != null)
                        output = (def.Product(recipe.OutProduct)?.Price ?? 0f) * recipe.OutQty;
                    else if (recipe.OutItem != null)
                        output = (def.Item(recipe.OutItem)?.Price ?? 0f) * recipe.OutQty;
                    // Recipes whose output id is unknown or has a zero price are left alone.
                    if (output <= 0f)
                        continue;

                    float input = 0f;
                    foreach (InputSpec spec in recipe.Inputs)
                    {
                        if (spec == null)
                            continue;
                        int qty = Math.Max(1, spec.Qty);
                        if (spec.Item != null)
                            input += (def.Item(spec.Item)?.Price ?? 0f) * qty;
                        else if (spec.Product != null)
                            input += (def.Product(spec.Product)?.Price ?? 0f) * qty;
                        else if (spec.AnyOfType)
                            input += BaseValue(spec.Type ?? def.InputType) * qty;
                    }

                    // Worked example: an output of 10 at $20 is 200, and one any-of-type marijuana
                    // input is 38. The larger of 50 and 162 is 162, which is 60.75 minutes at 160
                    // an hour; that is 12.15 steps of five, ceiled to 13, so 65 minutes. The 25%
                    // floor keeps a time even when the inputs cost more than the output.
                    float minutes = Mathf.Ceil(Mathf.Max(output * 0.25f, output - input) / ValuePerHour * 60f / 5f) * 5f;
                    // Only raises times; a recipe that is already slower than the pace keeps its
                    // minutes.
                    if (minutes > recipe.Minutes)
                    {
                        recipe.Minutes = minutes;
                        changed++;
                    }
                }
            }
            if (changed > 0)
                Kit.Log?.Msg(def.Title + ": " + changed + " recipe time(s) set to the Drug Pack pace (about $" + ValuePerHour + " of value an in-game hour).");
        }
    }
}
