/*
 * Gives this lab's mix results the presentation and packaging profiles of the product they came
 * from. The tables map a source product key to its profiles. Bind matches a mix id to a key
 * through a "/products/<key>/" segment and registers those profiles under the mix id. Watch binds
 * whatever exists now, then polls the product list every four real-time seconds and rescans
 * whenever its count changes. Bound makes each id be handled at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using S1API.Products;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using DP_PoppyLab.ElleFen;
using DP_PoppyLab.ZenroLix;

namespace DP_PoppyLab.DordeTia;

internal static class MixLooks
{
    /// <summary>
    /// All three tables ignore case in their keys; only keys in Pres can be matched, and Bag and
    /// Jar entries are optional per key.
    /// </summary>
    public static readonly Dictionary<string, ProductPresentationProfile> Pres =
        new Dictionary<string, ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, ProductPackagingContentProfile> Bag =
        new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, ProductPackagingContentProfile> Jar =
        new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);

    // mix results examined so far, so every scan is quick
    private static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// If several keys appear as segments of the mix id, the longest one wins; null when none
    /// appears.
    /// </summary>
    private static string SourceKey(string mixId)
    {
        string best = null;
        foreach (var k in Pres.Keys)
        {
            string seg = "/products/" + k + "/";
            if (mixId.IndexOf(seg, StringComparison.OrdinalIgnoreCase) >= 0)
                if (best == null || k.Length > best.Length) best = k;
        }
        return best;
    }

    // give one mix result the look of the drug it came from, so a lab
    // mix doesn't come out wearing a vanilla look
    public static void Bind(string id)
    {
        var d = LabHost.Def;
        if (d == null || string.IsNullOrEmpty(id) || Bound.Contains(id)) return;
        if (!id.StartsWith(d.Ns + ":mix/", StringComparison.OrdinalIgnoreCase)) return;
        string src = SourceKey(id);
        if (src == null) return;
        // Marked before registering, so an id whose registration throws is not retried on later
        // scans.
        Bound.Add(id);
        try
        {
            ProductPresentationProfileRegistry.RegisterForProduct(d.Ns, id, Pres[src]);
            if (Bag.TryGetValue(src, out var bg))
                ProductPackagingContentProfileRegistry.Register(d.Ns, id, "baggie", bg);
            if (Jar.TryGetValue(src, out var jr))
                ProductPackagingContentProfileRegistry.Register(d.Ns, id, "jar", jr);
        }
        catch (Exception e) { Kit.Log?.Warning("Mix look for " + id + ": " + e.Message); }
    }

    private static bool _watching;

    public static void Watch()
    {
        BindAll();     // anything saved from an earlier session
        // _watching keeps a second Watch call from starting a second loop.
        if (!_watching) { _watching = true; Schedule2.Co.Start(WatchLoop()); }
    }

    private static int _lastCount = -1;

    private static IEnumerator WatchLoop()
    {
        while (true)
        {
            yield return new UnityEngine.WaitForSecondsRealtime(4f);
            try
            {
                // A missing manager or list reads as -1, the same as the starting _lastCount, so
                // nothing is scanned until products exist; any change in count triggers a full
                // rescan.
                int n = ProductManager.Instance?.AllProducts?.Count ?? -1;
                if (n != _lastCount) { _lastCount = n; BindAll(); }
            }
            catch { }
        }
    }

    public static void BindAll()
    {
        try
        {
            var pm = ProductManager.Instance;
            if (pm?.AllProducts == null) return;
            foreach (var prod in pm.AllProducts)
                if (prod != null) Bind(prod.ID);
        }
        catch { }
    }
}
