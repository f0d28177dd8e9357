/*
 * Copies a lab product's presentation and its baggie and jar contents onto each of the lab's mix
 * products whose id names that product. Pres, Bag and Jar are keyed by the lab product key. Bind
 * matches a mix id to one of those keys and registers the profiles with S1API under the lab's
 * namespace. Watch binds every known product at once, then starts one polling coroutine that runs
 * BindAll again whenever the number of products changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace DP_LsdLab.DordeTia
{
    // Gives a mix of one of the lab's products the look and packaging of the product it
    // was mixed from. New mixes are picked up by the watcher.
    internal static class MixLooks
    {
        public static readonly Dictionary<string, S1API.Products.ProductPresentationProfile> Pres = new Dictionary<string, S1API.Products.ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, S1API.Products.ProductPackagingContentProfile> Bag = new Dictionary<string, S1API.Products.ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, S1API.Products.ProductPackagingContentProfile> Jar = new Dictionary<string, S1API.Products.ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mix ids already handled. An id is added before its profiles are registered, so one whose
        /// registration throws is not tried again.
        /// </summary>
        private static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Longest product key that appears in the mix id wins.
        private static string SourceKey(string mixId)
        {
            string best = null;
            foreach (var key in Pres.Keys)
            {
                // The key must appear as a whole path segment. For an id containing
                // "/products/blotgold/", the key "blot" does not match, because "/products/blot/"
                // is not in it, while "blotgold" does.
                var part = "/products/" + key + "/";
                if (mixId.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (best == null || key.Length > best.Length) best = key;
            }

            return best;
        }

        public static void Bind(string id)
        {
            var lab = LabHost.Def;
            if (lab == null || string.IsNullOrEmpty(id) || Bound.Contains(id)) return;
            if (!id.StartsWith(lab.Ns + ":mix/", StringComparison.OrdinalIgnoreCase)) return;
            var key = SourceKey(id);
            if (key == null) return; // no lab product in the mix id
            Bound.Add(id);
            try
            {
                // Pres is indexed directly because SourceKey only returns keys taken from it. Bag
                // and Jar entries are optional.
                S1API.Products.ProductPresentationProfileRegistry.RegisterForProduct(lab.Ns, id, Pres[key]);
                // The packaging contents follow the source product too.
                if (Bag.TryGetValue(key, out var spec))
                    S1API.Products.ProductPackagingContentProfileRegistry.Register(lab.Ns, id, "baggie", spec);
                if (Jar.TryGetValue(key, out spec))
                    S1API.Products.ProductPackagingContentProfileRegistry.Register(lab.Ns, id, "jar", spec);
            }
            catch (Exception ex)
            {
                ZenroLix.Kit.Log?.Warning("Mix look for " + id + ": " + ex.Message);
            }
        }

        private static bool _watching;

        public static void Watch()
        {
            BindAll(); // binds at once, not after the first wait
            if (_watching) return;
            _watching = true;
            Schedule2.Co.Start(WatchLoop());
        }

        private static IEnumerator WatchLoop()
        {
            while (true)
            {
                yield return new WaitForSecondsRealtime(4f);
                try
                {
                    // -1 stands for no product manager or list. Since _lastCount also starts at
                    // -1, nothing rebinds until products exist, and only a change in the count
                    // triggers BindAll.
                    var n = NetworkSingleton<ProductManager>.Instance?.AllProducts?.Count ?? -1;
                    if (n != _lastCount)
                    {
                        _lastCount = n;
                        BindAll();
                    }
                }
                catch { }
            }
        }

        private static int _lastCount = -1;

        public static void BindAll()
        {
            try
            {
                var pm = NetworkSingleton<ProductManager>.Instance;
                if (pm?.AllProducts == null) return;
                foreach (var p in pm.AllProducts)
                    if (p != null) Bind(p.ID);
            }
            catch { }
        }
    }
}
