using System;
using UnityEngine;
using HarmonyLib;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppSystem.Collections.Generic;
using DP_PreRollShop.ZenroLix;
using ProductKind = S1API.Products.ProductKind;
using ModDrugType = S1API.Products.DrugType;
using ModMap = S1API.Products.ProductMixingMap;
using ModOut = S1API.Products.ProductMixingOutput;
using ModOutDef = S1API.Products.ProductMixingOutputDefinition;
using ModProfiles = S1API.Products.ProductMixingProfiles;
using ModProfile = S1API.Products.ProductMixingProfile;

using S1API.Lifecycle;

namespace DP_PreRollShop.DordeTia
{
    /// <summary>
    /// Lets the player mix the lab's own product at the game's mixing station.
    /// <para>
    /// Drug types with a mixer map in S1API get a mixing profile on that map.
    /// Types without their own map use a related one and borrow the game's drug
    /// type while a mix is being finished. Types with no usable map are blocked
    /// at the mixing station.
    /// </para>
    /// </summary>
    internal static class LabMixing
    {
        public static void Register(LabDef def, ProductKind kind)
        {
            try
            {
                MixGuard.Install();
                ModMap map;
                switch (def.Compat)
                {
                    case ModDrugType.Marijuana: map = ModMap.Weed; break;
                    case ModDrugType.Methamphetamine: map = ModMap.Meth; break;
                    case ModDrugType.Cocaine: map = ModMap.CrackCocaine; break;
                    case ModDrugType.Shrooms: map = ModMap.PsychoShrooms; break;
                    case ModDrugType.MDMA:
                        map = ModMap.Meth;
                        Borrow(def, EDrugType.Methamphetamine);
                        break;
                    case ModDrugType.Heroin:
                        map = ModMap.CrackCocaine;
                        Borrow(def, EDrugType.Cocaine);
                        break;
                    default:
                        Kit.Log?.Msg("Mixing isn't available for " + def.KindName + " yet (the mod API has no mixer for this drug type), so the mixing station won't take it.");
                        Block(def);
                        return;
                }
                if (ModProfiles.Get(kind) != null) { return; }
                new Harmony(def.Ns + ".mixlook").Patch(
                    AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                    postfix: new HarmonyMethod(typeof(LabMixing), "LookPostfix") { priority = Priority.Last });
                GameLifecycle.OnLoadComplete += MixLooks.Watch;
                new S1API.Products.ProductMixingProfileBuilder(kind)
                    .WithMixerMap(map)
                    .WithOutputFactory(o => new ModOutDef(
                        string.IsNullOrWhiteSpace(o.MixName) ? "Mixed " + def.KindName : o.MixName,
                        kind,
                        Mathf.Clamp(Mathf.Round(o.SourcePrice * 1.15f), 1f, 999f)))
                    .WithOutputFactoryCompatibility(def.Ns + ":mixing", 1)
                    .Build();
            }
            catch (Exception ex) { Kit.Log?.Warning("Mixing setup failed: " + ex.Message); }
        }

        private static string _ns;

        /// <summary>
        /// No recipes are known for this drug type, so the mixing station refuses
        /// to start a mix with one of the lab's products.
        /// </summary>
        private static void Block(LabDef def)
        {
            try
            {
                _ns = def.Ns + ":";
                new Harmony(def.Ns + ".mixblock").Patch(
                    AccessTools.Method(typeof(MixingStation), "CanStartMix"),
                    postfix: new HarmonyMethod(typeof(LabMixing), "BlockPostfix"));
            }
            catch (Exception ex) { Kit.Log?.Warning("Mixing guard failed: " + ex.Message); }
        }

        private static void BlockPostfix(MixingStation __instance, ref bool __result)
        {
            if (!__result || _ns == null) { return; }
            try
            {
                string pid = __instance.GetProduct()?.ID;
                if (pid != null && pid.StartsWith(_ns, StringComparison.OrdinalIgnoreCase))
                {
                    __result = false;
                }
            }
            catch { }
        }

        private static string _ownNs;
        private static EDrugType _own, _borrowed;

        /// <summary>
        /// While a mix of one of the lab's products is being finished, the product
        /// reads as the borrowed drug type, so the borrowed type's mixer map
        /// applies. Afterwards, and after a save loads, the lab's products get
        /// their own type back.
        /// </summary>
        private static void Borrow(LabDef def, EDrugType borrowed)
        {
            try
            {
                _ownNs = def.Ns + ":";
                _own = (EDrugType)def.Compat;
                _borrowed = borrowed;
                var h = new Harmony(def.Ns + ".mixborrow");
                h.Patch(AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                    prefix: new HarmonyMethod(typeof(LabMixing), "MixPrefix") { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(LabMixing), "MixPostfix") { priority = Priority.Last });
                h.Patch(AccessTools.Method(typeof(ProductManager), nameof(ProductManager.GetMixerMap)),
                    postfix: new HarmonyMethod(typeof(LabMixing), "MapPostfix"));
                GameLifecycle.OnLoadComplete += FixLoaded;
            }
            catch (Exception ex) { Kit.Log?.Warning("Mixing setup failed: " + ex.Message); }
        }

        private static bool Ours(string id)
        { return id != null && _ownNs != null && id.StartsWith(_ownNs, StringComparison.OrdinalIgnoreCase); }

        private static void SetType(ProductDefinition d, EDrugType t)
        { if (d?.DrugTypes != null && d.DrugTypes.Count > 0 && d.DrugTypes[0] != null) { d.DrugTypes[0].DrugType = t; } }

        private static ProductDefinition _swapped;
        private static void MixPrefix(string productID)
        {
            _swapped = null;
            try
            {
                if (!Ours(productID)) { return; }
                var p = Registry.GetItem(productID) as ProductDefinition;
                if (p != null && p.DrugType == _own) { SetType(p, _borrowed); _swapped = p; }
            }
            catch { }
        }
        private static void MixPostfix(string mixID)
        {
            try { if (_swapped != null) { SetType(_swapped, _own); } FixLoaded(); }
            catch { }
            _swapped = null;
        }

        /// <summary>
        /// Gives every one of the lab's products that still reads as the borrowed
        /// type its own type back, except the one a running mix has swapped.
        /// </summary>
        private static void FixLoaded()
        {
            try
            {
                var pm = NetworkSingleton<ProductManager>.Instance;
                if (pm?.AllProducts == null) { return; }
                var en = pm.AllProducts.GetEnumerator();
                while (en.MoveNext())
                {
                    var p = en.Current;
                    if (p == null || !Ours(p.ID) || p == _swapped) { continue; }
                    if (p.DrugType == _borrowed) { SetType(p, _own); }
                }
            }
            catch { }
        }

        private static void LookPostfix(string productID, string mixID) { try { MixLooks.BindAll(); } catch { } }
    }
}
