/*
 * Gives each mixed product the same look and packaging content as the source product it was mixed
 * from. Profiles are looked up by source key in the three dictionaries. Bind matches a mix id to a
 * key through its '/products/<key>/' segment and registers the profiles under the lab's namespace.
 * Watch binds every current product once and starts a polling loop that binds again whenever the
 * product count changes. Bound keeps each id from being registered twice.
 */
using System;
using System.Collections.Generic;
using DP_DmtLab.ZenroLix;
using S1API.Products;

namespace DP_DmtLab.DordeTia;

internal static class MixLooks
{
    // One look per source product and packaging, shared by every mix made from it.
    public static readonly Dictionary<string, ProductPresentationProfile> Pres =
        new Dictionary<string, ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bag and Jar are optional per source key; a key missing here only skips that packaging for
    /// its mixes.
    /// </summary>
    public static readonly Dictionary<string, ProductPackagingContentProfile> Bag =
        new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, ProductPackagingContentProfile> Jar =
        new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids already handled. An id is added before the registry calls, so it is attempted once even
    /// if they throw.
    /// </summary>
    private static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Which known source product's folder ('/products/<key>/') a mix id sits under; the longest match wins.
    private static string SourceKey(string mixId)
    {
        // Example: with keys 'a' and 'a/b', an id containing '/products/a/b/' matches both
        // segments, and 'a/b' wins as the longer key. The result is null when no key matches.
        string best = null;
        foreach (var k in Pres.Keys)
        {
            string seg = "/products/" + k + "/";
            if (mixId.IndexOf(seg, StringComparison.OrdinalIgnoreCase) >= 0 && (best == null || k.Length > best.Length)) best = k;
        }
        return best;
    }

    public static void Bind(string id)
    {
        var def = LabHost.Def;
        // Only ids under '<Ns>:mix/' qualify, so base products and other namespaces are skipped.
        if (def == null || string.IsNullOrEmpty(id) || Bound.Contains(id)
            || !id.StartsWith(def.Ns + ":mix/", StringComparison.OrdinalIgnoreCase)) return;
        string src = SourceKey(id);
        if (src == null) return;
        Bound.Add(id);
        try
        {
            // Pres[src] cannot miss, since src was taken from Pres.Keys.
            ProductPresentationProfileRegistry.RegisterForProduct(def.Ns, id, Pres[src]);
            if (Bag.TryGetValue(src, out var b))
                ProductPackagingContentProfileRegistry.Register(def.Ns, id, "baggie", b);
            if (Jar.TryGetValue(src, out var j))
                ProductPackagingContentProfileRegistry.Register(def.Ns, id, "jar", j);
        }
        catch (Exception e) { ZenroLix.Kit.Log?.Warning("Mix look for " + id + ": " + e.Message); }
    }

    // Bind once up front for whatever already exists, then keep catching products created later.
    public static void Watch()
    {
        BindAll();
        // _watching ensures a second Watch call only rebinds and does not start another loop.
        if (!_watching) { _watching = true; Schedule2.Co.Start(WatchLoop()); }
    }

    private static bool _watching;
    /// <summary>
    /// -1 is also the value read when the product manager is absent, so no pass runs until a real
    /// count appears.
    /// </summary>
    private static int _lastCount = -1;

    // Polls the product count; when it changes, there are products to bind.
    private static System.Collections.IEnumerator WatchLoop()
    {
        while (true)
        {
            yield return new UnityEngine.WaitForSecondsRealtime(4f);
            try
            {
                int n = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance?.AllProducts?.Count ?? -1;
                // A pass runs only when the count differs from the last one read. Bind skips ids
                // already in Bound, so repeating a full pass is cheap.
                if (n != _lastCount) { _lastCount = n; BindAll(); }
            }
            catch { }
        }
    }

    public static void BindAll()
    {
        try
        {
            var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
            if (pm?.AllProducts == null) return;
            foreach (var p in pm.AllProducts) if (p != null) Bind(p.ID);
        }
        catch { }
    }
}
