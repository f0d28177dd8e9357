using System;
using System.Collections;
using System.Collections.Generic;
using DP_EdiblesKitchen.ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using S1API.Products;
using UnityEngine;

namespace DP_EdiblesKitchen.DordeTia
{
    // Makes a lab drug you MIX carry its own look.
    // Every mix of one of our products gets the presentation and packaging profiles of the product it came from,
    // keyed by the mix's product ID.
    internal static class MixLooks
    {
        /// <summary>
        /// All three maps are keyed by the source product's key, case-insensitive. Pres keys are
        /// the only candidates SourceKey tries.
        /// </summary>
        public static readonly Dictionary<string, ProductPresentationProfile> Pres =
            new Dictionary<string, ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Bag =
            new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Jar =
            new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ids already handled, so rescans don't register twice. An id is added before registering,
        /// so a registration that throws is not retried.
        /// </summary>
        private static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at -1, the same value read when there is no product manager, so no rescan runs
        /// until one exists.
        /// </summary>
        private static int _lastCount = -1;
        private static bool _watching;

        // Which source product a mix belongs to: the longest key that appears as a path segment.
        private static string SourceKey(string mixId)
        {
            string best = null;
            foreach (string key in Pres.Keys) {
                // Slashes on both sides mean key "ab" does not match "/products/abc/". When
                // several keys appear as whole segments, the longest wins.
                string seg = "/products/" + key + "/";
                if (mixId.IndexOf(seg, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (best == null || key.Length > best.Length) best = key;
            }
            return best;
        }

        public static void Bind(string id)
        {
            var lab = LabHost.Def; if (lab == null || string.IsNullOrEmpty(id) || Bound.Contains(id)) return;
            // Only mixes in our own namespace.
            if (!id.StartsWith(lab.Ns + ":mix/", StringComparison.OrdinalIgnoreCase)) return;
            string src = SourceKey(id); if (src == null) return;
            Bound.Add(id);
            try {
                ProductPresentationProfileRegistry.RegisterForProduct(lab.Ns, id, Pres[src]);
                ProductPackagingContentProfile b;
                if (Bag.TryGetValue(src, out b)) ProductPackagingContentProfileRegistry.Register(lab.Ns, id, "baggie", b);
                ProductPackagingContentProfile j;
                if (Jar.TryGetValue(src, out j)) ProductPackagingContentProfileRegistry.Register(lab.Ns, id, "jar", j);
            } catch (Exception e) { Kit.Log?.Warning("Mix look for " + id + ": " + e.Message); }
        }

        // Mixes are created at runtime, so rescan whenever the product count changes.
        public static void Watch()
        {
            BindAll();
            // _watching keeps a single loop running however often Watch is called.
            if (!_watching) { _watching = true; Schedule2.Co.Start(WatchLoop()); }
        }

        private static IEnumerator WatchLoop()
        {
            while (true) {
                // Realtime wait, so pausing or changing the time scale does not stop the rescans.
                yield return new WaitForSecondsRealtime(4f);
                try {
                    int n = NetworkSingleton<ProductManager>.Instance?.AllProducts?.Count ?? -1;
                    // Only a change in count triggers a rescan; a product replaced without
                    // changing the count is not seen.
                    if (n != _lastCount) { _lastCount = n; BindAll(); }
                } catch { }
            }
        }

        public static void BindAll()
        {
            try {
                var pm = NetworkSingleton<ProductManager>.Instance;
                if (pm?.AllProducts == null) return;
                foreach (var def in pm.AllProducts)
                    if (def != null) Bind(def.ID);
            } catch { }
        }
    }
}
