using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using DP_PoppyLab.ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;

namespace DP_PoppyLab.DordeTia;

// The game's contracts only ever ask for one of a customer's top four
// products. This keeps the game's weights for which of the four comes up,
// but unless that pick is one the customer wouldn't buy, the draw is made
// over every listed product they would buy, best first. A product priced
// far above its market value counts as wanted less.
internal static partial class AnyListed
{
    /// <summary>
    /// Init patches only while nothing is patched under this id, so when several labs call it, only
    /// the first one patches and gets _mine set.
    /// </summary>
    private const string HarmonyId = "EldeLio.AnyListed";
    /// <summary>
    /// A product with appeal below this counts as one the customer wouldn't buy.
    /// </summary>
    private const float MinAppeal = 0.05f;
    private static MelonPreferences_Entry<bool> _on;

    /// <summary>
    /// Reads as on until the preference entry exists.
    /// </summary>
    public static bool On => _on?.Value ?? true;

    // A listed product with how much this customer wants it.
    private struct Option
    {
        public Il2CppSystem.Tuple<ProductDefinition, int> E;
        public float Appeal;
    }

    private static bool _mine;
    /// <summary>
    /// Pointer of the customer whose contract is being made; zero outside the contract prefix and
    /// postfix.
    /// </summary>
    private static nint _choosing;
    private static int _prefixed, _replaced;
    private static bool _warned;
    private static readonly List<Option> Sorted = new();
    private static readonly List<Option> Ok = new();
    /// <summary>
    /// Keyed by product only, so it is cleared at the start of every Choose call, before another
    /// customer's appeals are computed.
    /// </summary>
    private static readonly Dictionary<nint, float> Appeals = new();

    public static void Init(string by)
    {
        try
        {
            var se = MelonPreferences.GetCategory("EldeLioOrders")
                     ?? MelonPreferences.CreateCategory("EldeLioOrders", "EldeLio: customer orders");
            _on = se.GetEntry<bool>("OrderAnyListed") ?? se.CreateEntry("OrderAnyListed", true,
                "Customers order anything you list",
                "On: customers can ask for any product you list that they'd buy, still mostly what they like best. " +
                "Off: the game's own way (each customer only ever orders one of their top 4).");

            // The prefix remembers which customer is making a contract and the
            // postfix forgets it again; the orderable list is handled after
            // every other patch.
            if (!Harmony.HasAnyPatches(HarmonyId))
            {
                var h = new Harmony(HarmonyId);
                h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.TryGenerateContract)),
                    prefix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPrefix)),
                    postfix: new HarmonyMethod(typeof(AnyListed), nameof(ContractPostfix)));
                h.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.GetOrderableProductsWithQuantities)),
                    postfix: new HarmonyMethod(typeof(AnyListed), nameof(OrderablePostfix)) { priority = Priority.Last });
                _mine = true;
                Kit.Log?.Msg($"Customers order anything you list (set up by {by}" +
                             (On ? "" : "; switched off in [EldeLioOrders]") + ").");
            }
        }
        catch (System.Exception ex)
        {
            Kit.Log?.Warning($"Customer orders: {ex.Message}");
        }
    }

    private static void ContractPrefix(Customer __instance)
    {
        _prefixed++;
        _choosing = __instance != null ? __instance.Pointer : System.IntPtr.Zero;
        _choosingFrame = Time.frameCount;
    }

    private static void ContractPostfix() => _choosing = System.IntPtr.Zero;

    private static int _choosingFrame = -1;

    // How much a customer wants a product: how much they enjoy it, shifted by
    // its price against its market value (a point up when free, nothing at
    // market value, a point down at double it or more).
    private static float AppealOf(Customer c, ProductDefinition p)
    {
        // Only valid within one Choose call, which clears the cache first.
        if (Appeals.TryGetValue(p.Pointer, out var v)) return v;
        var market = p.MarketValue; var price = p.Price;
        // With market 100, price 50 gives fit 0.25 and +0.5, price 100 gives 0.5 and 0, and price
        // 200 or more gives 1 and -1. With no market value, any price counts as fully overpriced
        // and a free product as free.
        var fit = market > 0f ? Mathf.Clamp01(price / market * 0.5f) : price > 0f ? 1f : 0f;
        Appeals[p.Pointer] = v = c.GetProductEnjoyment(p) + 1f - 2f * fit;
        return v;
    }

    // Which listed product a customer asks for; null leaves the game's own pick.
    private static Il2CppSystem.Tuple<ProductDefinition, int> Choose(Customer c,
        Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> list,
        out int rank, out int buyable)
    {
        rank = -1; buyable = 0;
        Sorted.Clear();
        Appeals.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            var r = list[i];
            if (r?.Item1 == null) continue;
            var o = new Option { E = r, Appeal = AppealOf(c, r.Item1) };
            // Insertion keeps Sorted in descending appeal. A tie goes after the equal ones, so
            // equal products keep the list's order.
            int at = Sorted.Count;
            while (at > 0 && Sorted[at - 1].Appeal < o.Appeal) at--;
            Sorted.Insert(at, o);
        }
        // From here on at least five options exist, so indices 0 to 3 are valid.
        if (Sorted.Count <= 4) return null;             // the game's own top four already cover the list
        // The game's own pick among the four best.
        float g = Random.Range(0f, 1f);
        // Weights 1/2, 1/4, 1/8, 1/8 over the four best.
        int own = g <= 0.5f ? 0 : g <= 0.75f ? 1 : g <= 0.875f ? 2 : 3;
        // A pick they wouldn't buy stays as it is.
        if (Sorted[own].Appeal < MinAppeal) return Sorted[own].E;
        // Otherwise every product they'd buy is in play, weighted 1, 1/2,
        // 1/3, ... from the one they want most.
        Ok.Clear();
        // Ok keeps the descending order and is never empty here, because Sorted[own] passed the
        // threshold.
        foreach (var o in Sorted) if (o.Appeal >= MinAppeal) Ok.Add(o);
        buyable = Ok.Count;
        float sum = 0f;
        // For 5 buyable products, sum = 1 + 0.5 + 0.333 + 0.25 + 0.2 ≈ 2.283, so the favourite
        // comes up about 44% of the time and the fifth about 9%.
        for (int i = 0; i < Ok.Count; i++) sum += 1f / (i + 1);
        float r2 = Random.Range(0f, sum);
        for (int i = 0; i < Ok.Count; i++)
        {
            r2 -= 1f / (i + 1);
            if (r2 <= 0f) { rank = i; return Ok[i].E; }
        }
        // Reached only when float rounding leaves r2 slightly above zero after the last
        // subtraction.
        rank = Ok.Count - 1;
        return Ok[Ok.Count - 1].E;
    }

    // Listed just for the survey, and taken back off once it's done.
    private static readonly List<string> Listed = new();
    /// <summary>
    /// Below zero means no survey is pending.
    /// </summary>
    private static float _surveyAt = -1f;

    // Survey: what the game would order from the first customers, read in
    // the running game.
    public static void Loaded() { _surveyAt = Time.unscaledTime + 30f; _surveyStep = 0; }

    private static int _surveyStep;

    public static void Update()
    {
        // Only the instance that installed the patches runs the survey.
        if (!_mine || _surveyAt < 0f || Time.unscaledTime < _surveyAt || !DP_PoppyLab.ElleFen.FortifyApi.InGame) return;
        // Without dev keys the survey is dropped for this session.
        if (!DP_PoppyLab.ElleFen.FortifyApi.DevKeys) { _surveyAt = -1f; return; }
        try
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (_surveyStep == 0)
            {
                // List discovered products for this pass until twelve are listed.
                Listed.Clear();
                // Products already listed count toward the twelve.
                int n = ProductManager.ListedProducts?.Count ?? 0;
                var all = ProductManager.DiscoveredProducts;
                for (int i = 0; all != null && i < all.Count && n < 12; i++)
                {
                    var d = all[i]; if (d == null) continue;
                    // Only products this pass lists go into Listed, so the end of the survey
                    // unlists just those.
                    if (!ProductManager.ListedProducts.Contains(d))
                    {
                        pm.SetProductListed(d.ID, true);
                        Listed.Add(d.ID); n++;
                    }
                }
                _surveyStep = 1; _surveyAt = Time.unscaledTime + 4f;
                return;
            }

            // Wait until the listing has settled, or the customers would roll
            // against a list that isn't there yet.
            if (pm.TimeSinceProductListingChanged < 3.3f && _surveyStep < 30)
            {
                _surveyStep++;
                _surveyAt = Time.unscaledTime + 2f;
                return;
            }
            _surveyAt = -1f;

            var listed = ProductManager.ListedProducts;
            var sb = new System.Text.StringBuilder(
                $"Survey: {listed?.Count ?? 0} listed ({Listed.Count} listed just for this), accepting orders {ProductManager.IsAcceptingOrders}, listing changed {pm.TimeSinceProductListingChanged:0.0} ago.");
            var all2 = Customer.UnlockedCustomers;
            int shown = 0;
            // One roll traced in full, to see whether our own method is what
            // is misbehaving or the game is just using it.
            var one = all2 != null && all2.Count > 0 ? all2[0] : null;
            if (one != null)
            {
                // Here _choosing is zero, so this is the game's own pick. The same call is then
                // repeated with the customer marked as choosing.
                var step = one.GetWeightedRandomProduct(null, out var e1, out var t1);
                _choosing = one.Pointer; _choosingFrame = Time.frameCount;
                int p0 = _replaced;
                // The count of _replaced before and after brackets this call alone. _choosing
                // stays set until the contract call below clears it in its postfix.
                var our = one.GetWeightedRandomProduct(null, out var e2, out var t2);
                sb.Append($"\n  step by step: game's pick {step?.ID} ({e1:0.00}, {t1}); ours {our?.ID} ({e2:0.00}, {t2}, list swapped {_replaced - p0})");
                // The customer's debug flag is restored right after the traced contract.
                bool was = one.DEBUG; one.DEBUG = true;
                // The change in _prefixed shows whether the contract prefix ran on this call.
                int p1 = _prefixed;
                var trace = one.TryGenerateContract(null);
                one.DEBUG = was;
                sb.Append($"; an order: {(trace == null ? "none" : trace.Products?.GetCommaSeperatedString())} (prefix ran {_prefixed - p1})");
            }
            // At most four customers, with 200 contract rolls each, counted by the first entry's
            // product.
            for (int ci = 0; all2 != null && ci < all2.Count && shown < 4; ci++)
            {
                var c = all2[ci]; if (c == null) continue;
                var hist = new System.Collections.Generic.Dictionary<string, int>();
                int empty = 0;
                for (int tries = 0; tries < 200; tries++)
                {
                    var es = c.TryGenerateContract(null)?.Products?.entries;
                    if (es == null || es.Count == 0) { empty++; continue; }
                    string key = es[0].ProductID ?? "?";
                    hist.TryGetValue(key, out int cnt); hist[key] = cnt + 1;
                }
                // Reading the name can throw; the customer is then shown unnamed.
                string who = ""; try { who = c.NPC != null ? c.NPC.FullName : ""; } catch { }
                var top = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(hist);
                top.Sort((x, y) => y.Value.CompareTo(x.Value));
                var top6 = new System.Collections.Generic.List<string>();
                foreach (var p in top) { var all = top6; all.Add($"{p.Key} {p.Value}"); }
                sb.Append($"\n  {who}: {hist.Count} different, no order {empty}/200: {string.Join(", ", top6)}");
                shown++;
            }
            Kit.Log?.Msg(sb.ToString());
            // Undoes the listing from the first step.
            foreach (var id in Listed) pm.SetProductListed(id, false);
            Listed.Clear();
        }
        catch (System.Exception ex) { _surveyAt = -1f; Kit.Log?.Warning($"Survey: {ex.Message}"); }
    }
}
