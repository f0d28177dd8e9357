/*
 * Lets a customer order any listed product they would buy, not only one of their top four.
 * TryGenerateContract gets a prefix and a postfix that mark which customer is generating a
 * contract and on which frame. GetOrderableProductsWithQuantities gets a postfix with last
 * priority. Choose ranks a candidate list by AppealOf and draws a pick, using the shared Sorted,
 * Ok and Appeals buffers, so it is not reentrant. With dev keys on, Update also runs a one-off
 * survey 30 s after Loaded: it temporarily lists products and logs sampled orders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElleFen;
using HarmonyLib;
using MelonLoader;
using I = Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using ZenroLix;
using Watch = System.Diagnostics.Stopwatch;

namespace DordeTia;

// Customers may ask for anything you've listed, not only one of their top four. Mostly what they like best.
internal static partial class AnyListed
{
    /// <summary>
    /// HasAnyPatches on this id means a second Init call patches nothing; _mine is true only for
    /// the call that did patch, and only then does Update survey.
    /// </summary>
    const string HarmonyId = "EldeLio.AnyListed";
    const float MinAppeal = 0.05f;
    static MelonPreferences_Entry<bool> _on;
    /// <summary>
    /// Reads as on before Init has run or when the entry is missing.
    /// </summary>
    public static bool On => _on?.Value ?? true;
    static bool _mine;

    // The customer whose contract is being generated, set while TryGenerateContract runs.
    static nint _choosing;
    /// <summary>
    /// Counters the survey compares before and after a call to see whether the prefix ran and
    /// whether a list was swapped.
    /// </summary>
    static int _prefixed, _replaced;
    static bool _warned;
    public static void Init(string by)
    {
        try
        {
            var cat = MelonPreferences.GetCategory("EldeLioOrders")
                ?? MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
            // Reuses an existing category and entry, so a saved value survives; the default is on.
            _on = cat.GetEntry<bool>("OrderAnyListed") ?? cat.CreateEntry("OrderAnyListed", true,
                "Customers order anything you list", "On: customers can ask for any product you list that they'd buy, still mostly what they like best. Off: the game's own way (each customer only ever orders one of their top 4).");
            if (!Harmony.HasAnyPatches(HarmonyId))
            {
                var h = new Harmony(HarmonyId);
                h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.TryGenerateContract)),
                    prefix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)),
                    postfix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
                var orderable = AccessTools.Method(typeof(Customer), nameof(Customer.GetOrderableProductsWithQuantities));
                h.Patch(orderable, postfix: new HarmonyMethod(typeof(AnyListed), nameof(OrderablePostfix)) { priority = Priority.Last });
                _mine = true;
                Kit.Log?.Msg("Customers order anything you list (set up by " + by + (On ? "" : "; switched off in [EldeLioOrders]") + ").");
            }
        }
        catch (System.Exception e) { Kit.Log?.Warning("Customer orders: " + e.Message); }
    }
    /// <summary>
    /// A null customer stores a zero pointer; the frame count is recorded alongside it.
    /// </summary>
    static void ContractPrefix(Customer __instance) { _prefixed++; _choosing = __instance != null ? __instance.Pointer : System.IntPtr.Zero; _choosingFrame = UnityEngine.Time.frameCount; }
    /// <summary>
    /// Cleared after every contract so the marker never outlives the call that set it.
    /// </summary>
    static void ContractPostfix() { _choosing = System.IntPtr.Zero; }
    static int _choosingFrame = -1;
    static readonly System.Collections.Generic.List<Option> Sorted = new System.Collections.Generic.List<Option>();
    static readonly System.Collections.Generic.List<Option> Ok = new System.Collections.Generic.List<Option>();
    /// <summary>
    /// Keyed by product pointer and cleared at the start of each Choose, so cached appeals belong
    /// to one customer and one call.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<System.IntPtr, float> Appeals = new System.Collections.Generic.Dictionary<System.IntPtr, float>();

    // The customer's enjoyment of a product, less how far its price sits against market value (neutral at market value).
    static float AppealOf(Customer c, ProductDefinition p)
    {
        // val is price over market value times 0.5, clamped to 0..1, so pricing at market value
        // gives 0.5 and the offset 1 - 2 * 0.5 = 0. Example: enjoyment 0.3, price 30, market 60
        // gives val 0.25 and appeal 0.3 + 1 - 0.5 = 0.8. With no market value, any price counts as
        // 1 (appeal minus 1) and a free product as 0 (appeal plus 1).
        if (Appeals.TryGetValue(p.Pointer, out var v)) return v;
        var q = p.MarketValue; var price = p.Price;
        float val = q > 0 ? Mathf.Clamp01(price / q * 0.5f) : (price > 0 ? 1f : 0f);
        v = c.GetProductEnjoyment(p) + 1f - 2f * val;
        Appeals[p.Pointer] = v;
        return v;
    }
    struct Option { public Il2CppSystem.Tuple<ProductDefinition, int> E; public float Appeal; }

    // Picks one of the top four (1/2, 1/4, 1/8, 1/8); one below the minimum appeal is returned as it is, otherwise the pick is drawn from everything above the minimum, weighted 1/rank.
    static Il2CppSystem.Tuple<ProductDefinition, int> Choose(Customer c, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> list, out int rank, out int buyable)
    {
        rank = -1; buyable = 0;
        Sorted.Clear(); Appeals.Clear();
        // Insertion sort into Sorted, highest appeal first; the scan stops at the first entry
        // whose appeal is not lower, so equal appeals keep the game's order.
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e?.Item1 == null) continue;  // partially loaded save
            var o = new Option { E = e, Appeal = AppealOf(c, e.Item1) };
            var at = Sorted.Count;           // strict less, ties keep the order the game listed them
            while (at > 0 && Sorted[at - 1].Appeal < o.Appeal) at--;
            Sorted.Insert(at, o);
        }
        if (Sorted.Count <= 4) return null; // nothing new, the game's own entries stand
        float r = Random.Range(0f, 1f);
        // The band is a top-four index; for example r = 0.6 falls in band 1, the second-best
        // product.
        int band = r <= 0.5f ? 0 : r <= 0.75f ? 1 : r <= 0.875f ? 2 : 3;
        // A band below the minimum is returned as is, leaving rank at -1 and buyable at 0.
        if (Sorted[band].Appeal < MinAppeal) return Sorted[band].E;
        Ok.Clear();
        foreach (var o in Sorted) if (o.Appeal >= MinAppeal) Ok.Add(o);
        buyable = Ok.Count;
        float total = 0;
        // The weights are 1, 1/2, 1/3 and so on; with three buyable options the total is about
        // 1.83. A roll of 1.2 minus 1 leaves 0.2, minus 0.5 goes below zero, so rank 1 is picked.
        for (int i = 0; i < Ok.Count; i++) total += 1f / (i + 1);
        float roll = Random.Range(0f, total);
        for (int i = 0; i < Ok.Count; i++) { roll -= 1f / (i + 1); if (roll <= 0) { rank = i; return Ok[i].E; } }
        // Reached only when rounding leaves a roll just above zero after the last subtraction; the
        // lowest-weighted option is taken.
        rank = Ok.Count - 1; return Ok[Ok.Count - 1].E;
    }

    private static float _surveyAt = -1;               // when the survey's due, -1 once done
    static readonly System.Collections.Generic.List<string> Listed = new System.Collections.Generic.List<string>();
    /// <summary>
    /// Schedules the survey 30 s after load and restarts it at step 0.
    /// </summary>
    public static void Loaded() { _surveyAt = UnityEngine.Time.unscaledTime + 30f; _surveyStep = 0; }
    static int _surveyStep;
    public static void Update()
    {
        // Gated on this instance having patched, a pending survey that is due, and being in game;
        // without dev keys the survey is cancelled for good.
        if (!_mine || _surveyAt < 0 || UnityEngine.Time.unscaledTime < _surveyAt || !FortifyApi.InGame) return;
        if (!FortifyApi.DevKeys) { _surveyAt = -1; return; }
        try
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (_surveyStep == 0)
            {
                // list discovered products just for the survey, up to a dozen listed in all
                Listed.Clear();
                // had counts products already listed, so with 9 listed at most 3 more are added;
                // each added id is remembered for unlisting at the end.
                int had = ProductManager.ListedProducts?.Count ?? 0;
                var disc = ProductManager.DiscoveredProducts;
                for (int i = 0; disc != null && i < disc.Count && had < 12; i++)
                {
                    var p = disc[i];
                    if (p != null && !ProductManager.ListedProducts.Contains(p))
                    { pm.SetProductListed(p.ID, true); Listed.Add(p.ID); had++; }
                }
                _surveyStep = 1; _surveyAt = UnityEngine.Time.unscaledTime + 4f;
                return;
            }
            // wait for the listing to settle, a few more times if it hasn't
            if (pm.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30)
            { _surveyStep++; _surveyAt = UnityEngine.Time.unscaledTime + 2f; return; }
            // Marked done before sampling, so the survey runs once even if it throws below.
            _surveyAt = -1;
            var listed = ProductManager.ListedProducts;
            var sb = new System.Text.StringBuilder($"Survey: {listed?.Count ?? 0} listed ({Listed.Count} listed just for this), accepting orders {ProductManager.IsAcceptingOrders}, listing changed {pm.TimeSinceProductListingChanged:0.0} ago.");
            var cust = Customer.UnlockedCustomers;
            int shown = 0;
            var first = cust != null && cust.Count > 0 ? cust[0] : null;
            if (first != null)
            {
                // the game's own pick first, then one made while this customer counts as choosing
                var orig = first.GetWeightedRandomProduct(null, out var gv, out var gi);
                // Marks the customer as choosing by hand, because GetWeightedRandomProduct is
                // called outside TryGenerateContract; the postfix of the TryGenerateContract call
                // below clears the mark again.
                _choosing = first.Pointer; _choosingFrame = UnityEngine.Time.frameCount;
                int r0 = _replaced;
                var alt = first.GetWeightedRandomProduct(null, out var av, out var ai);
                sb.Append($"\n  step by step: game's pick {orig?.ID} ({gv:0.00}, {gi}); ours {alt?.ID} ({av:0.00}, {ai}, list swapped {_replaced - r0})");
                // The customer's DEBUG flag is saved and restored around one contract attempt.
                bool dbg = first.DEBUG; first.DEBUG = true;
                int pf0 = _prefixed; var would = first.TryGenerateContract(null); first.DEBUG = dbg;
                sb.Append($"; an order: {(would == null ? "none" : would.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - pf0})");
            }
            for (int i = 0; cust != null && i < cust.Count && shown < 4; i++)
            {
                var c = cust[i];
                if (c == null) continue;
                var counts = new System.Collections.Generic.Dictionary<string, int>();
                int none = 0;
                // Samples 200 contracts for each of up to four customers, counting only the first
                // product of each order; a null contract or an empty one counts as no order.
                for (int k = 0; k < 200; k++)
                {
                    var co = c.TryGenerateContract(null);
                    var ent = co?.Products?.entries;
                    if (ent == null || ent.Count == 0) { none++; continue; }
                    string pid = ent[0].ProductID ?? "?";
                    counts.TryGetValue(pid, out var n0); counts[pid] = n0 + 1;
                }
                string who = "";
                try { who = c.NPC != null ? c.NPC.FullName : ""; } catch { }
                var lines = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(counts);
                // Sorted by count, most frequent first.
                lines.Sort((x, y) => y.Value.CompareTo(x.Value));
                var l9 = new System.Collections.Generic.List<string>();
                foreach (var kv in lines) l9.Add($"{kv.Key} {kv.Value}");
                sb.Append($"\n  {who}: {counts.Count} different, no order {none}/200: {string.Join(", ", l9)}");
                shown++;
            }
            Kit.Log?.Msg(sb.ToString());
            // Unlists only the products the survey listed itself.
            foreach (var id in Listed) pm.SetProductListed(id, false);
            Listed.Clear();
        }
        catch (System.Exception e) { _surveyAt = -1; Kit.Log?.Warning("Survey: " + e.Message); }
    }
}
