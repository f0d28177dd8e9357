// Stand-in for the parts of S1API's internals that the mods reach by name (S1API.Internal.*):
// the check that the supplier's delivery van can be made in this process (ready once a save is
// loaded), and the products made in play (mixes) kept with the save: each comes back at the next
// load, rebuilt from its source product without its own assets, with a warning that says so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using UnityEngine;
using G = Il2CppScheduleOne.Product;

namespace S1API.Internal.Deliveries
{
    public static class SupplierDeliveryVehicleRuntime
    {
        public static bool PrefabsReadyForLocalProcess
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Singleton<LoadManager>.Instance != null && Singleton<LoadManager>.Instance.IsGameLoaded;
        }
    }
}

namespace S1API.Internal.Products
{
    public static class CustomProductSavePersistence
    {
        /// <summary>Mixes of custom products (ids with ":mix/"): id, name and the product each was mixed from.</summary>
        internal static readonly Dictionary<string, (string Name, string Source)> Mixes = new();

        static string FileIn(string folder) => Path.Combine(folder, "CustomProducts.txt");

        /// <summary>Writes the mixes of custom products made so far into the save folder.</summary>
        internal static void Save(string folder)
        {
            var pm = NetworkSingleton<G.ProductManager>.Instance;
            if (pm != null)
                foreach (var r in pm.Recipes)
                    if (r.Output?.ID != null && r.Output.ID.Contains(":mix/")) Mixes[r.Output.ID] = (r.Output.Name, r.ProductID);
            var lines = new List<string>();
            foreach (var kv in Mixes) lines.Add(kv.Key + "\t" + kv.Value.Name + "\t" + kv.Value.Source);
            File.WriteAllLines(FileIn(folder), lines);
        }

        /// <summary>Brings back each saved mix the game does not have (again).</summary>
        internal static void Load(string folder)
        {
            Mixes.Clear();
            if (!File.Exists(FileIn(folder))) return;
            foreach (var line in File.ReadAllLines(FileIn(folder)))
            {
                var f = line.Split('\t');
                if (f.Length < 3) continue;
                Mixes[f[0]] = (f[1], f[2]);
                if (Registry.GetItem(f[0]) == null) RestoreFallback(f[0], f[1], f[2]);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RestoreFallback(string id, string name, string sourceId)
        {
            object found = Registry.GetItem(sourceId);
            var source = found as G.ProductDefinition;
            if (source == null) { Warn("Couldn't restore '" + id + "': its source product '" + sourceId + "' is gone."); return; }
            var mix = ScriptableObject.CreateInstance<G.ProductDefinition>();
            mix.ID = id; mix.Name = name; mix.Price = source.Price; mix.MarketValue = source.MarketValue;
            foreach (var t in source.DrugTypes) mix.DrugTypes.Add(t);
            foreach (var e in source.Properties) mix.Properties.Add(e);
            S1API.Products.ProductMixingProfiles.Mix(source, mix);
            NetworkSingleton<G.ProductManager>.Instance?.AllProducts.Add(mix);
            G.ProductManager.Mixed.Add(mix);
            Warn("Restored '" + id + "' with the asset-free fallback.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Warn(string message) => MelonLoader.MelonLogger.Warning("[S1API] " + message);
    }
}
