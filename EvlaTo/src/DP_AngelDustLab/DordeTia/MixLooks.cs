/*
 * Gives this lab's mix products the presentation and packaging profiles of the product they were
 * made from. Bind recognises a mix by an ID starting with def.Ns followed by ":mix/", finds its
 * source through a "/products/<key>/" segment in that ID, and registers the stored profiles under
 * the mix ID. Watch binds everything once, then polls the product list and rebinds whenever its
 * count changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using S1API.Products;
using Schedule2;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using DP_AngelDustLab.ZenroLix;
using UnityEngine;
using ProductManager = Il2CppScheduleOne.Product.ProductManager;

namespace DP_AngelDustLab.DordeTia
{
    internal static class MixLooks
    {
        private static bool _watching;
        private static int _lastCount = -1;
        /// <summary>
        /// Profiles keyed by source product key; the keys of Pres decide which products count as
        /// sources, while Bag and Jar entries are optional per key.
        /// </summary>
        public static readonly Dictionary<string, ProductPresentationProfile> Pres = new Dictionary<string, ProductPresentationProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Bag = new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, ProductPackagingContentProfile> Jar = new Dictionary<string, ProductPackagingContentProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mix IDs already handled, so each is registered at most once, even if its registration
        /// threw.
        /// </summary>
        private static readonly HashSet<string> Bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When several keys appear in the ID the longest one wins.
        /// </summary>
        private static string SourceKey(string mixId)
        {
            string found = null;
            foreach (var key in Pres.Keys)
            {
                string seg = "/products/" + key + "/";
                if (mixId.IndexOf(seg, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (found == null || key.Length > found.Length) { found = key; }
                }
            }
            return found;
        }

        public static void Bind(string id)
        {
            var def = LabHost.Def;
            if (def == null || string.IsNullOrEmpty(id) || Bound.Contains(id)) { return; }
            if (!id.StartsWith(def.Ns + ":mix/", StringComparison.OrdinalIgnoreCase)) { return; }
            string source = SourceKey(id);
            if (source == null) { return; }
            // Marked before registering, so a mix whose registration fails is not retried on later
            // passes.
            Bound.Add(id);
            try
            {
                ProductPresentationProfileRegistry.RegisterForProduct(def.Ns, id, Pres[source]);
                if (Bag.TryGetValue(source, out var bagP)) { ProductPackagingContentProfileRegistry.Register(def.Ns, id, "baggie", bagP); }
                if (Jar.TryGetValue(source, out var jarP)) { ProductPackagingContentProfileRegistry.Register(def.Ns, id, "jar", jarP); }
            }
            catch (Exception e) { Kit.Log?.Warning("Mix look for " + id + ": " + e.Message); }
        }

        public static void Watch()
        {
            BindAll();
            // Later calls only rebind; the polling loop is started once.
            if (_watching) { return; }
            _watching = true;
            Co.Start(WatchLoop());
        }

        private static IEnumerator WatchLoop()
        {
            while (true)
            {
                // Real-time wait, so polling continues while game time is paused or scaled.
                yield return new WaitForSecondsRealtime(4f);
                try
                {
                    // Gives -1 when the manager or its list is missing, so the list appearing
                    // later also counts as a change.
                    int n = NetworkSingleton<ProductManager>.Instance?.AllProducts?.Count ?? -1;
                    if (n != _lastCount) { _lastCount = n; BindAll(); }
                }
                catch { }
            }
        }

        public static void BindAll()
        {
            try
            {
                var pm = NetworkSingleton<ProductManager>.Instance;
                if (pm?.AllProducts == null) { return; }
                foreach (var all in pm.AllProducts)
                {
                    if (all != null) { Bind(all.ID); }
                }
            }
            catch { }
        }
    }
}
