#if IL2CPP
using System;
using HarmonyLib;
using S1API.Products;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;
using EvlaTo.ZenroLix;
using ProductDefinition = Il2CppScheduleOne.Product.ProductDefinition;
using ProductManager = Il2CppScheduleOne.Product.ProductManager;

namespace EvlaTo.DordeTia
{
    /// <summary>
    /// Sets up the mixing station for a lab's products. Kinds that match one of the game's
    /// mixer maps use it; kinds without their own borrow another drug type while a mix is
    /// made and get their own put back afterwards; any other kind is refused by the station.
    /// </summary>
    internal static partial class LabMixing
    {
        /// <summary>The lab's id prefix ("{ns}:"), and its own drug type and the one it borrows while mixing.</summary>
        private static string _ns, _ownNs;
        private static EDrugType _own, _borrowed;
        private static ProductDefinition _swapped;

        /// <summary>Registers the mixing profile of a product kind, or blocks it at the mixing station.</summary>
        public static void Register(LabDef def, ProductKind kind)
        {
            try
            {
                MixGuard.Install();
                ProductMixingMap map;
                switch (def.Compat)
                {
                    case S1API.Products.DrugType.Marijuana: map = ProductMixingMap.Marijuana; break;
                    case S1API.Products.DrugType.Methamphetamine: map = ProductMixingMap.Methamphetamine; break;
                    case S1API.Products.DrugType.Cocaine: map = ProductMixingMap.Cocaine; break;
                    case S1API.Products.DrugType.Shrooms: map = ProductMixingMap.Shrooms; break;
                    case S1API.Products.DrugType.MDMA: map = ProductMixingMap.Methamphetamine; Borrow(def, EDrugType.Methamphetamine); break;
                    case S1API.Products.DrugType.Heroin: map = ProductMixingMap.Cocaine; Borrow(def, EDrugType.Cocaine); break;
                    default:
                        Kit.Log?.Msg("Mixing isn't available for " + def.KindName +
                            " yet (the mod API has no mixer for this drug type), so the mixing station won't take it.");
                        Block(def);
                        return;
                }

                if (ProductMixingProfiles.Get(kind) != null) return; // already, this run

                new Harmony(def.Ns + ".mixlook").Patch(
                    AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(LookPostfix)) { priority = Priority.Last });
                S1API.Lifecycle.GameLifecycle.OnLoadComplete += MixLooks.Watch;

                // S1API makes this product's mixes and their names, through this
                new ProductMixingProfileBuilder(kind)
                    .WithMixerMap(map)
                    .WithOutputFactory(o => new ProductMixingOutputDefinition(
                        string.IsNullOrWhiteSpace(o.MixName) ? "Mixed " + def.KindName : o.MixName,
                        kind,
                        Mathf.Clamp(Mathf.Round(o.SourcePrice * 1.15f), 1f, 999f)))
                    .WithOutputFactoryCompatibility(def.Ns + ":mixing", 1)
                    .Build();
            }
            catch (Exception e) { Kit.Log?.Warning("Mixing setup failed: " + e.Message); }
        }

        /// <summary>The mixing station refuses to start a mix with one of this lab's products.</summary>
        private static void Block(LabDef def)
        {
            try
            {
                _ns = def.Ns + ":";
                new Harmony(def.Ns + ".mixblock").Patch(
                    AccessTools.Method(typeof(MixingStation), nameof(MixingStation.CanStartMix)),
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(BlockPostfix)));
            }
            catch (Exception e) { Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
        }

        private static void BlockPostfix(MixingStation __instance, ref bool __result)
        {
            if (!__result || _ns == null) return;
            try
            {
                var id = __instance.GetProduct()?.ID;
                if (id != null && id.StartsWith(_ns, StringComparison.OrdinalIgnoreCase)) __result = false;
            }
            catch { }
        }

        private static void Borrow(LabDef def, EDrugType borrowed)
        {
            try
            {
                _ownNs = def.Ns + ":"; _own = (EDrugType)Enum.Parse(typeof(EDrugType), def.Compat.ToString()); _borrowed = borrowed;
                var h = new Harmony(def.Ns + ".mixborrow");
                h.Patch(AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                    prefix: new HarmonyMethod(typeof(LabMixing), nameof(MixPrefix)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(MixPostfix)) { priority = Priority.Last });
                h.Patch(AccessTools.Method(typeof(ProductManager), nameof(ProductManager.GetMixerMap)),
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(MapPostfix)));
                S1API.Lifecycle.GameLifecycle.OnLoadComplete += FixLoaded;
            }
            catch (Exception e) { Kit.Log?.Warning("Mixing setup failed: " + e.Message); }
        }

        private static bool Ours(string id) => id != null && _ownNs != null && id.StartsWith(_ownNs, StringComparison.OrdinalIgnoreCase);

        /// <summary>Sets a product's first drug type.</summary>
        private static void SetType(ProductDefinition d, EDrugType t)
        {
            if (d?.DrugTypes != null && d.DrugTypes.Count > 0 && d.DrugTypes[0] != null)
                d.DrugTypes[0].DrugType = t;
        }

        private static void MixPrefix(string productID)
        {
            _swapped = null;
            try
            {
                if (!Ours(productID)) return;
                if (Registry.GetItem(productID) is ProductDefinition p && p.DrugType == _own)
                {
                    SetType(p, _borrowed);
                    _swapped = p;
                }
            }
            catch { }
        }

        private static void MixPostfix(string mixID)
        {
            try { if (_swapped != null) SetType(_swapped, _own); FixLoaded(); }
            catch { }
            _swapped = null;
        }

        private static void FixLoaded()
        {
            try
            {
                var pm = ProductManager.Instance;
                if (pm?.AllProducts == null) return;
                foreach (var p in pm.AllProducts)
                    if (p != null && Ours(p.ID) && p != _swapped && p.DrugType == _borrowed)
                        SetType(p, _own);
            }
            catch { }
        }

        /// <summary>After a mix is named, the looks of the mixes are bound again.</summary>
        private static void LookPostfix(string productID, string mixID)
        {
            try { MixLooks.BindAll(); }
            catch { }
        }
    }
}
#endif
