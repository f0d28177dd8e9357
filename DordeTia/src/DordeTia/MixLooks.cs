/*
 * Gives each mix generated from one of this lab's products the presentation and packaging profiles
 * registered for its source. A mix id is matched to a source key by searching the id for a
 * registered key, and then the ids of the products it was generated from; those parents are found
 * through S1API's mixing identity by reflection and cached. Bind registers the profiles once per
 * mix id, and BindAll runs Bind over every loaded product. Watch binds at once and then again
 * whenever the product count changes.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using S1API.Products;

namespace DordeTia;

// What a custom mix LOOKS like in the world: a mix of one of this lab's products gets the presentation and packaging
// profiles registered for the product it was made from.
internal static class MixLooks
{
    // The longest registered key found in the mix id, or in the id of one of its parents, wins.
    static string SourceKey(string mixId)
    {
        var id = mixId;
        // Walks at most 24 generations, which bounds the walk even if parent lookups never run
        // out.
        for (int d = 0; id != null && d < 24; d++)
        {
            // A trailing slash lets a key at the very end of the id match its "/products/<key>/"
            // marker.
            var k = SourceKeyIn(id + "/");
            if (k != null) return k;
            id = ParentOf(id);
        }
        return null;
    }

    static string SourceKeyIn(string mixId)
    {
        string best = null;
        foreach (var key in Pres.Keys)
        {
            var marked = "/products/" + key + "/";
            // Keys are compared ignoring case and must sit between slashes.
            if (mixId.IndexOf(marked, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // With keys "x" and "x/y", an id containing "/products/x/y/" matches both, and "x/y"
            // is chosen as the longer.
            if (best == null || key.Length > best.Length) best = key;
        }
        return best;
    }

    /// <summary>
    /// Resolved by reflection on first use. While the type or method can't be found it stays null,
    /// and the lookup is tried again on the next call.
    /// </summary>
    static System.Reflection.MethodInfo _isGen;

    // The product a mix id was generated from, asked of S1API's own mixing identity.
    static string ParentOf(string mixId)
    {
        // Only found parents are ever cached, so a miss is asked again every time.
        if (Parents.TryGetValue(mixId, out var cached)) return cached;
        string best = null;
        try
        {
            _isGen ??= HarmonyLib.AccessTools.TypeByName("S1API.Internal.Products.CustomProductMixingIdentity")
                ?.GetMethod("IsGeneratedIdForSource", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
            if (_isGen != null && pm?.AllProducts != null)
            {
                // Only this lab's ids are candidates.
                var pre = LabHost.Def.Ns + ":";
                foreach (var prod in pm.AllProducts)
                {
                    // A mix is never its own parent, and only ids with the lab's namespace prefix
                    // are asked.
                    if (prod == null || prod.ID == null || string.Equals(prod.ID, mixId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!prod.ID.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) continue;
                    bool ok = false;
                    // A call that throws counts as no. Among several sources that claim the mix,
                    // the longest id wins.
                    try { ok = (bool)_isGen.Invoke(null, new object[] { prod.ID, mixId }); } catch { }
                    if (ok && (best == null || prod.ID.Length > best.Length)) best = prod.ID;
                }
            }
        }
        catch { }
        // Remember the yes, never remember a no: prefix knowledge can grow as products load.
        if (best != null) Parents[mixId] = best;
        return best;
    }

    // --- bind ------------------------------------------------------------------------------------

    public static void Bind(string id)
    {
        var D = LabHost.Def; if (D == null) return;
        // Only ids under the lab's "mix/" prefix are handled, and each only once.
        if (string.IsNullOrEmpty(id) || Bound.Contains(id) || !id.StartsWith(D.Ns + ":mix/", StringComparison.OrdinalIgnoreCase)) return;
        var key = SourceKey(id);
        // An id whose source key can't be found yet is not marked, so a later pass can still bind
        // it.
        if (key == null) return;
        // Marked before registering, so an id whose registration throws is logged and not tried
        // again.
        Bound.Add(id);
        try
        {
            // Presentation always comes from the source key's Pres entry; baggie and jar packaging
            // are registered only where that key has an entry.
            S1API.Products.ProductPresentationProfileRegistry.RegisterForProduct(D.Ns, id, Pres[key]);
            if (Bag.TryGetValue(key, out var b)) S1API.Products.ProductPackagingContentProfileRegistry.Register(D.Ns, id, "baggie", b);
            if (Jar.TryGetValue(key, out var j)) S1API.Products.ProductPackagingContentProfileRegistry.Register(D.Ns, id, "jar", j);
        }
        catch (Exception e) { ZenroLix.Kit.Log?.Warning($"Mix look for {id}: {e.Message}"); }
    }

    // The product list has no changed-event, so it is rescanned whenever its count changes.
    static bool _watching;
    static int _lastCount = -1;
    public static void Watch()
    {
        BindAll();
        // _watching keeps this to a single loop however often Watch is called.
        if (!_watching) { _watching = true; Schedule2.Co.Start(WatchLoop()); }
    }

    static System.Collections.IEnumerator WatchLoop()
    {
        while (true)
        {
            // A real-time wait, so the check keeps its 4-second pace whatever the game's time
            // scale.
            yield return new UnityEngine.WaitForSecondsRealtime(4f);
            try
            {
                // A missing manager or list counts as -1, the same as the starting value, so
                // nothing is rescanned until a list is there.
                var n = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance?.AllProducts?.Count ?? -1;
                if (n != _lastCount) { _lastCount = n; BindAll(); }
            }
            catch { }
        }
    }

    public static void BindAll()
    {
        try
        {
            // Failures end the pass quietly. Bind skips ids already bound, so repeating the pass
            // redoes no registrations.
            var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
            if (pm?.AllProducts == null) return;
            foreach (var d in pm.AllProducts)
                if (d != null) Bind(d.ID);
        }
        catch { }
    }

    /// <summary>
    /// Profiles keyed by source key, ignoring case. Only Pres keys are searched for, so a key needs
    /// a Pres entry to be found at all; Bag and Jar entries are optional.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, S1API.Products.ProductPresentationProfile> Pres =
        new System.Collections.Generic.Dictionary<string, S1API.Products.ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);
    public static readonly System.Collections.Generic.Dictionary<string, S1API.Products.ProductPackagingContentProfile> Bag =
        new System.Collections.Generic.Dictionary<string, S1API.Products.ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
    public static readonly System.Collections.Generic.Dictionary<string, S1API.Products.ProductPackagingContentProfile> Jar =
        new System.Collections.Generic.Dictionary<string, S1API.Products.ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Mix ids that already have their looks.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> Bound = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a mix id to the source product id found for it; only found parents are stored.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string> Parents =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
