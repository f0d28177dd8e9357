/*
 * Mix products of this lab take on the look of the product they were made from. Bind accepts only
 * ids in the lab's namespace that start with ":mix/" after it. It finds the source key in the id
 * and registers that key's presentation profile, plus its baggie and jar contents where those
 * exist. Watch binds every product now, then starts one coroutine that calls BindAll again
 * whenever the product count changes. The Bound set keeps each id from being registered twice.
 * Pres, Bag and Jar need their entries before an id can be bound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DP_PillPress.ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using MelonLoader;
using S1API.Products;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    internal static class MixLooks
    {
        private static bool _watching;

        // A mix id names the product it came from; the longest key found in it is the source.
        private static string SourceKey(string mixId)
        {
            // When more than one key's segment appears in the id, the longest key wins. With keys
            // "x" and "x/y" and an id holding "/products/x/y/", both keys match and "x/y" is
            // picked.
            string best = null;
            foreach (string key in Pres.Keys)
            {
                string part = "/products/" + key + "/";
                if (mixId.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (best == null || key.Length > best.Length) best = key;
            }
            return best;
        }

        public static void Bind(string id)
        {
            LabDef d = LabHost.Def;
            if (d == null || string.IsNullOrEmpty(id) || Bound.Contains(id)) return;
            if (!id.StartsWith(d.Ns + ":mix/", StringComparison.OrdinalIgnoreCase)) return;

            string src = SourceKey(id);
            // An id with no known source is not added to Bound, so a later BindAll tries it again.
            if (src == null) return;

            // The id is marked bound before registering, so if registration throws, the error is
            // logged once and the id is not retried.
            Bound.Add(id);

            try
            {
                // The indexer can't miss here, because src was taken from Pres.Keys.
                ProductPresentationProfileRegistry.RegisterForProduct(d.Ns, id, Pres[src]);

                ProductPackagingContentProfile b;
                if (Bag.TryGetValue(src, out b)) ProductPackagingContentProfileRegistry.Register(d.Ns, id, "baggie", b);

                ProductPackagingContentProfile j;
                if (Jar.TryGetValue(src, out j)) ProductPackagingContentProfileRegistry.Register(d.Ns, id, "jar", j);
            }
            catch (Exception ex) { Kit.Log?.Warning("Mix look for " + id + ": " + ex.Message); }
        }

        // Binds every product there is now, then again whenever the number of products changes.
        public static void Watch()
        {
            BindAll();

            // _watching keeps repeated Watch calls from starting a second loop, though each call
            // still runs BindAll.
            if (_watching) return;
            _watching = true;
            Schedule2.Co.Start(WatchLoop());
        }

        private static IEnumerator WatchLoop()
        {
            while (true)
            {
                // The wait uses real time, so pausing or scaling game time doesn't stop the
                // polling.
                yield return new WaitForSecondsRealtime(4f);
                try
                {
                    int n = Il2CppScheduleOne.Product.ProductManager.Instance?.AllProducts?.Count ?? -1;
                    // Only a change in count triggers a rebind. _lastCount starts at -1, so the
                    // first poll that finds products binds them.
                    if (n != _lastCount) { _lastCount = n; BindAll(); }
                }
                catch { }
            }
        }

        public static void BindAll()
        {
            try
            {
                Il2CppScheduleOne.Product.ProductManager pm = Il2CppScheduleOne.Product.ProductManager.Instance;
                if (pm?.AllProducts == null) return;

                foreach (Il2CppScheduleOne.Product.ProductDefinition def in pm.AllProducts)
                {
                    if (def != null) Bind(def.ID);
                }
            }
            catch { }
        }

        // Looks by source product key; the baggie and the jar have their own lists.
        public static readonly Dictionary<string, ProductPresentationProfile> Pres =
            new Dictionary<string, ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Bag =
            new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Jar =
            new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ids already handled, compared without case.
        /// </summary>
        private static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static int _lastCount = -1;
    }
}
