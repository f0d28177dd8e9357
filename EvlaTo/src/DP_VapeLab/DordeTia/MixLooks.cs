/*
 * Gives each of the lab's own mix products the look and packaging of the base product its id
 * names. Pres, Bag and Jar hold presentation, baggie and jar profiles keyed by base product key.
 * Bind accepts only ids of the form "<ns>:mix/...", finds the key through SourceKey and registers
 * those profiles through S1API, and the Bound set lets each id through only once. Watch binds
 * everything listed now and starts one coroutine that repeats that whenever the game's product
 * count changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using S1API.Products;
using Il2CppInterop.Runtime;
using DP_VapeLab.ElleFen;
using DP_VapeLab.ZenroLix;

namespace DP_VapeLab.DordeTia
{
    // Gives each lab mix the presentation and packaging profiles of the base product whose key its id
    // contains, registered once per mix id through S1API.
    internal static class MixLooks
    {
        /// <summary>
        /// Pres keys alone decide which base keys SourceKey can find; a key present only in Bag or
        /// Jar is never matched.
        /// </summary>
        public static readonly Dictionary<string, ProductPresentationProfile> Pres = new Dictionary<string, ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Bag = new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Jar = new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids are added before registration, so an id whose registration throws is not tried
        /// again.
        /// </summary>
        static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The base key named in the mix id as "/products/<key>/"; the longest match wins.
        static string SourceKey(string mixId)
        {
            string best = null;
            foreach (var baseKey in Pres.Keys)
            {
                // Example: an id containing both "/products/a/" and "/products/ab/" resolves to
                // "ab". The trailing slash keeps "a" from matching "/products/ab/" alone.
                var anchor = "/products/" + baseKey + "/";
                if (mixId.IndexOf(anchor, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (best == null || baseKey.Length > best.Length) best = baseKey;
            }

            return best;
        }

        // Only the lab's own mixes ("<ns>:mix/..."), each once.
        public static void Bind(string id)
        {
            var c = LabHost.Def;
            if (c == null || string.IsNullOrEmpty(id) || Bound.Contains(id)
                || !id.StartsWith(c.Ns + ":mix/", StringComparison.OrdinalIgnoreCase)) return;
            string key = SourceKey(id);
            if (key == null) return;
            Bound.Add(id);
            try
            {
                // Pres[key] can't miss because key came from Pres.Keys; baggie and jar profiles
                // are optional.
                ProductPresentationProfileRegistry.RegisterForProduct(c.Ns, id, Pres[key]);
                ProductPackagingContentProfile bag;
                if (Bag.TryGetValue(key, out bag)) ProductPackagingContentProfileRegistry.Register(c.Ns, id, "baggie", bag);
                ProductPackagingContentProfile jar2;
                if (Jar.TryGetValue(key, out jar2)) ProductPackagingContentProfileRegistry.Register(c.Ns, id, "jar", jar2);
            }
            catch (Exception e) { Kit.Log?.Warning("Mix look for " + id + ": " + e.Message); }
        }

        // Binds what is listed now, then again whenever the number of products changes.
        public static void Watch()
        {
            BindAll();
            // _watching lets only one polling coroutine run, however often Watch is called.
            if (!_watching) { _watching = true; Schedule2.Co.Start(WatchLoop()); }
        }
        static bool _watching;
        /// <summary>
        /// Starts at -1, so the first poll that reads a real count binds again; a missing
        /// ProductManager also reads -1 and triggers nothing.
        /// </summary>
        static int _lastCount = -1;
        static IEnumerator WatchLoop()
        {
            while (true)
            {
                // Real-time wait, so the poll keeps running when game time is paused or scaled.
                yield return new UnityEngine.WaitForSecondsRealtime(4f);
                try
                {
                    int n = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance?.AllProducts?.Count ?? -1;
                    // Only the count is compared: a product swapped for another one at the same
                    // total does not trigger a pass.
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
                foreach (var def in pm.AllProducts)
                    if (def != null) Bind(def.ID);
            }
            catch { }
        }
    }
}
