/*
 * Changes how customers choose what to order. Init registers a settings toggle and, once per
 * process under one Harmony id, patches Customer.TryGenerateContract and
 * GetOrderableProductsWithQuantities. The contract prefix records which customer is choosing and
 * on which frame, and the postfix clears it, so _choosing names a customer only around that call
 * or during the survey. Choose ranks a customer's products by appeal and, when there are more than
 * four, makes a weighted pick that favours the top. Loaded and Update run a DevKeys-only survey
 * that lists extra products for a while and logs what customers would order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using FortifyApi = DP_LsdLab.ElleFen.FortifyApi;

namespace DP_LsdLab.DordeTia;

internal static partial class AnyListed
{
    /// <summary>
    /// Init checks this id with Harmony.HasAnyPatches, so when several copies of this code load,
    /// only the first one to run patches the game.
    /// </summary>
    private const string HarmonyId = "EldeLio.AnyListed";
    /// <summary>
    /// Products whose appeal is below this are left out of Choose's weighted pick.
    /// </summary>
    private const float MinAppeal = 0.05f;

    private static MelonPreferences_Entry<bool> _on;
    /// <summary>
    /// Reads as on until Init has created the entry.
    /// </summary>
    public static bool On => _on?.Value ?? true;

    private struct Option { public Il2CppSystem.Tuple<ProductDefinition, int> E; public float Appeal; }

    private static readonly List<Option> Sorted = new();
    private static readonly List<Option> Ok = new();
    /// <summary>
    /// Appeal per product pointer, filled by AppealOf. The key ignores the customer, so Choose
    /// clears this at its start and it only holds one customer's values at a time.
    /// </summary>
    private static readonly Dictionary<IntPtr, float> Appeals = new();
    private static int _choosingFrame = -1;

    /// <summary>Whether this copy installed the patches.</summary>
    private static bool _mine;
    private static IntPtr _choosing = IntPtr.Zero;
    private static int _prefixed, _replaced;
    private static bool _warned;
    /// <summary>The time the survey's next step is due (DevKeys only).</summary>
    private static float _surveyAt = -1f;
    /// <summary>The survey's step: 0 lists products, then it waits for the listing to settle, then the survey proper.</summary>
    private static int _surveyStep;
    private static readonly List<string> Listed = new();

    public static void Init(string by)
    {
        try
        {
            // Getting the category or entry before creating it lets several copies share one of
            // each instead of adding a duplicate.
            var cat = MelonPreferences.GetCategory("EldeLioOrders") ?? MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
            _on = cat.GetEntry<bool>("OrderAnyListed") ?? cat.CreateEntry("OrderAnyListed", true,
                       "Customers order anything you list",
                       "On: customers can ask for any product you list that they'd buy, still mostly what they like best. Off: the game's own way (each customer only ever orders one of their top 4).");

            if (!Harmony.HasAnyPatches(HarmonyId))
            {
                var h = new Harmony(HarmonyId);
                h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.TryGenerateContract)),
                    prefix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)),
                    postfix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
                h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.GetOrderableProductsWithQuantities)),
                    postfix: new HarmonyMethod(typeof(AnyListed), nameof(OrderablePostfix)) { priority = Priority.Last });
                // Only the copy that installed the patches runs the survey in Update.
                _mine = true;
                Kit.Log?.Msg($"Customers order anything you list (set up by {by}{(On ? "" : "; switched off in [EldeLioOrders]")}).");
            }
        }
        catch (Exception e) { Kit.Log?.Warning("Customer orders: " + e.Message); }
    }

    private static void ContractPrefix(Customer __instance)
    {
        _prefixed++;
        // A null instance is stored as IntPtr.Zero.
        _choosing = __instance != null ? __instance.Pointer : IntPtr.Zero;
        _choosingFrame = UnityEngine.Time.frameCount;
    }

    private static void ContractPostfix() => _choosing = IntPtr.Zero;

    /// <summary>A product's appeal to one customer: how much they enjoy it, plus a bonus that falls from 1 to -1 as its price rises to twice its market value. Cached per product for one choice.</summary>
    private static float AppealOf(Customer c, ProductDefinition p)
    {
        if (Appeals.TryGetValue(p.Pointer, out var a)) return a;
        float mv = p.MarketValue, price = p.Price;
        // Example: with a market value of 40, a price of 40 gives x 0.5 and a bonus of 0, a price
        // of 80 or more gives x 1 and -1, and a price of 0 gives +1. With no market value, any
        // positive price counts as the worst case.
        float x = mv > 0f ? Mathf.Clamp01(price / mv * 0.5f) : (price > 0f ? 1f : 0f);
        a = c.GetProductEnjoyment(p) + (1f - 2f * x);
        Appeals[p.Pointer] = a;
        return a;
    }

    private static Il2CppSystem.Tuple<ProductDefinition, int> Choose(Customer c, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> list, out int rank, out int buyable)
    {
        rank = -1; buyable = 0;
        Sorted.Clear(); Appeals.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e?.Item1 == null) continue;
            var n = new Option { E = e, Appeal = AppealOf(c, e.Item1) };
            int at = Sorted.Count;
            while (at > 0 && Sorted[at - 1].Appeal < n.Appeal) at--;
            Sorted.Insert(at, n);
        }
        // With four or fewer options it returns null, with rank -1 and buyable 0, and leaves the
        // pick to the caller.
        if (Sorted.Count <= 4) return null;
        float r = UnityEngine.Random.Range(0f, 1f);
        // Chooses rank 0, 1, 2 or 3 with chances of 1/2, 1/4, 1/8 and 1/8. If that option is below
        // MinAppeal, it is returned as it is and the wider pick is skipped.
        int basic = r <= 0.5f ? 0 : r <= 0.75f ? 1 : r <= 0.875f ? 2 : 3;
        if (Sorted[basic].Appeal < MinAppeal) return Sorted[basic].E;
        Ok.Clear();
        foreach (var o in Sorted) if (o.Appeal >= MinAppeal) Ok.Add(o);
        buyable = Ok.Count;
        float total = 0f;
        // Each weight is 1/(rank+1). With three buyable options the total is about 1.83, so they
        // are picked about 55%, 27% and 18% of the time.
        for (int i = 0; i < Ok.Count; i++) total += 1f / (i + 1);
        float roll = UnityEngine.Random.Range(0f, total);
        for (int i = 0; i < Ok.Count; i++)
        {
            roll -= 1f / (i + 1);
            if (roll <= 0f) { rank = i; return Ok[i].E; }
        }
        // Reached only when float rounding leaves roll above zero after the last weight.
        rank = Ok.Count - 1; return Ok[Ok.Count - 1].E;
    }

    /// <summary>Dev survey (DevKeys only): 30 seconds after loading, list more discovered products (up to 12 listed in all) so the log shows who'd order what, then unlist them again.</summary>
    public static void Loaded() { _surveyAt = UnityEngine.Time.unscaledTime + 30f; _surveyStep = 0; }
    public static void Update()
    {
        // Runs only in the installing copy, once Loaded has scheduled the survey, when it is due
        // and while in game.
        if (!_mine || _surveyAt < 0f || UnityEngine.Time.unscaledTime < _surveyAt || !FortifyApi.InGame) return;
        // Without DevKeys the pending survey is dropped, not retried.
        if (!FortifyApi.DevKeys) { _surveyAt = -1f; return; }
        try
        {
            var pm = ProductManager.Instance;
            if (_surveyStep == 0)
            {
                Listed.Clear();
                int n = ProductManager.ListedProducts?.Count ?? 0;
                var all = ProductManager.DiscoveredProducts;
                // Lists discovered, unlisted products until 12 are listed in all, and remembers
                // each one it adds so it can unlist it at the end.
                for (int i = 0; all != null && i < all.Count && n < 12; i++)
                {
                    var p = all[i];
                    if (p == null || ProductManager.ListedProducts.Contains(p)) continue;
                    pm.SetProductListed(p.ID, true);
                    Listed.Add(p.ID);
                    n++;
                }
                _surveyStep = 1;
                _surveyAt = UnityEngine.Time.unscaledTime + 4f;
                return;
            }
            // Waits in 2-second steps while the listing changed within the last 3.3 seconds, and
            // stops waiting at step 30.
            if (pm.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30) { _surveyStep++; _surveyAt = UnityEngine.Time.unscaledTime + 2f; return; }
            _surveyAt = -1f;
            var sb = new System.Text.StringBuilder(
                $"Survey: {ProductManager.ListedProducts?.Count ?? 0} listed ({Listed.Count} listed just for this), accepting orders {ProductManager.IsAcceptingOrders}, listing changed {pm.TimeSinceProductListingChanged:0.0} ago.");
            // The first unlocked customer: the game's pick, ours, and one order with DEBUG on.
            var uc = Customer.UnlockedCustomers;
            if (uc != null && uc.Count > 0 && uc[0] != null)
            {
                var c = uc[0];
                // The same customer picks twice, first with _choosing as it stands and then with
                // it set to this customer and frame, as ContractPrefix would set it. The change in
                // _replaced shows whether the second pick had its list swapped.
                var before = c.GetWeightedRandomProduct(null, out float ra, out int ra_buy);
                _choosing = c.Pointer; _choosingFrame = UnityEngine.Time.frameCount;
                { int rep = _replaced; var mine = c.GetWeightedRandomProduct(null, out float ba, out int ba_buy);
                  sb.Append($"\n  step by step: game's pick {before?.ID} ({ra:0.00}, {ra_buy}); ours {mine?.ID} ({ba:0.00}, {ba_buy}, list swapped {_replaced - rep})"); }
                // DEBUG is on for this one contract only and is restored afterwards.
                bool dbg = c.DEBUG; c.DEBUG = true;
                int was = _prefixed;
                var mine3 = c.TryGenerateContract(null);
                c.DEBUG = dbg;
                sb.Append($"; an order: {(mine3 == null ? "none" : mine3.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - was})");
            }
            // Up to four unlocked customers: what they ask for over 200 orders.
            var all2 = Customer.UnlockedCustomers;
            int shown = 0;
            for (int ci = 0; all2 != null && ci < all2.Count && shown < 4; ci++)
            {
                var c = all2[ci];
                if (c == null) continue;
                var n = new System.Collections.Generic.Dictionary<string, int>();
                int none = 0;
                // Tallies the first product of each of 200 contracts, and counts contracts with no
                // products as no order.
                for (int i = 0; i < 200; i++)
                {
                   var contract = c.TryGenerateContract(null);
                   var ord = contract?.Products?.entries;
                   if (ord == null || ord.Count == 0) { none++; continue; }
                   string pid = ord[0].ProductID ?? "?";
                   n.TryGetValue(pid, out int have);
                   n[pid] = have + 1;
                }
                // The name lookup is guarded, so a customer without a usable NPC still gets a
                // line.
                string who = ""; try { who = c.NPC != null ? c.NPC.FullName : ""; } catch { }
                var top = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(n);
                top.Sort((x, y) => y.Value.CompareTo(x.Value));
                var lines = new System.Collections.Generic.List<string>();
                foreach (var kv in top) lines.Add($"{kv.Key} {kv.Value}");
                sb.Append($"\n  {who}: {n.Count} different, no order {none}/200: {string.Join(", ", lines)}");
                shown++;
            }
            Kit.Log?.Msg(sb.ToString());
            // Unlists only the products the survey listed itself.
            foreach (var id in Listed) pm.SetProductListed(id, false);
            Listed.Clear();
        }
        catch (Exception e) { _surveyAt = -1f; Kit.Log?.Warning("Survey: " + e.Message); }
    }

}
