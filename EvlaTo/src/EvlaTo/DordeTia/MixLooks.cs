using System;
using System.Collections.Generic;
using EvlaTo.ZenroLix;
using S1API.Products;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Stations;

namespace EvlaTo.DordeTia
{
    // The look of a MIX made from a lab product. A mix's definition is computed by the
    // game, so the look registered for the lab's own products doesn't carry over to it.
    // This walks the catalogue on a slow clock and gives every mix the look of whichever
    // of this lab's products it is made from. It only ever adds a registration.
    internal static class MixLooks
    {
        /// <summary>
        /// All three tables are keyed by the lab product key and ignore case. Bag and Jar may lack
        /// a key that Pres has.
        /// </summary>
        public static readonly Dictionary<string, ProductPresentationProfile> Pres
            = new Dictionary<string, ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Bag
            = new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Jar
            = new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mix ids already handled. An id is added before registering, so a failing registration
        /// isn't retried on every pass.
        /// </summary>
        private static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 also stands for "no catalogue", so a missing manager never triggers BindAll.
        /// </summary>
        private static int _lastCount = -1;
        private static bool _watching;
        // The lab product a mix id was made from: the longest key that appears in it as
        // "/products/<key>/".
        private static string SourceKey(string mixId)
        {
            // Example: with keys "blue" and "blue/ice" and an id holding "/products/blue/ice/",
            // both match and "blue/ice" wins.
            string best = null;
            foreach (var k in Pres.Keys)
            {
                var mark = "/products/" + k + "/";
                if (mixId.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0)
                    if (best == null || k.Length > best.Length) best = k;
            }
            return best;
        }
        public static void Bind(string id)
        {
            var def = LabHost.Def;
            // Only ids under "<Ns>:mix/" that haven't been bound yet.
            if (def == null || string.IsNullOrEmpty(id) || Bound.Contains(id) || !id.StartsWith(def.Ns + ":mix/", StringComparison.OrdinalIgnoreCase)) return;
            string only = SourceKey(id);
            if (only == null) return;
            Bound.Add(id);
            try
            {
                // Pres[only] can't miss, because SourceKey only returns Pres keys.
                ProductPresentationProfileRegistry.RegisterForProduct(def.Ns, id, Pres[only]);
                ProductPackagingContentProfile b;
                if (Bag.TryGetValue(only, out b))
                    ProductPackagingContentProfileRegistry.Register(def.Ns, id, "baggie", b);
                ProductPackagingContentProfile j;
                if (Jar.TryGetValue(only, out j))
                    ProductPackagingContentProfileRegistry.Register(def.Ns, id, "jar", j);
            }
            catch (Exception e) { Kit.Log?.Warning("Mix look for " + id + ": " + e.Message); }
        }
        // Mixes that already exist get their look here, the rest when the catalogue grows.
        public static void Watch()
        {
            BindAll();
            // BindAll runs on every call, but only one loop is ever started.
            if (_watching) return;
            _watching = true;
            Schedule2.Co.Start(WatchLoop());
        }
        private static System.Collections.IEnumerator WatchLoop()
        {
            while (true)
            {
                // Realtime, so the check goes on while game time is paused or scaled.
                yield return new UnityEngine.WaitForSecondsRealtime(4f);
                try
                {
                    // Only a change in the product count triggers a rebind.
                    int c = NetworkSingleton<ProductManager>.Instance?.AllProducts?.Count ?? -1;
                    if (c != _lastCount)
                    {
                        _lastCount = c;
                        BindAll();
                    }
                }
                catch { }
            }
        }
        public static void BindAll()
        {
            try
            {
                var pm = NetworkSingleton<ProductManager>.Instance;
                if (pm?.AllProducts == null) return;
                foreach (var p in pm.AllProducts)
                {
                    if (p != null) Bind(p.ID);
                }
            }
            catch { }
        }
    }
}
