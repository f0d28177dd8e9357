/*
 * Sets up mixing for one lab install from its LabDef. Register picks a game mixer map by the
 * install's type: MDMA and Heroin borrow Methamphetamine's or Cocaine's, and any type outside the
 * listed six gets a patch that refuses mixing jobs holding its products. The borrow patches share
 * static fields: MixPrefix swaps a product's type and records it, MixPostfix swaps it back and
 * heals the install's products left on the borrowed type, and FixLoaded does that healing once a
 * save has loaded.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.Product;
using S1API.Products;
using UnityEngine;
using ZenroLix;

namespace DordeTia
{
    /// <summary>Mixing, for every product the lab ships. The mixing station only takes drug types it has
    /// a mixer for, so a type without one borrows a type already in the game while the result is made,
    /// and gets its own type back afterwards. A type with no mixer at all is kept off the station.</summary>
    internal static partial class LabMixing
    {
        public static void Register(LabDef def, ProductKind kind)
        {
            try
            {
                MixGuard.Install();
                ProductMixingMap map;
                switch (def.Compat)
                {
                    case DrugType.Marijuana:       map = ProductMixingMap.Marijuana; break;
                    case DrugType.Methamphetamine: map = ProductMixingMap.Methamphetamine; break;
                    case DrugType.Cocaine:         map = ProductMixingMap.Cocaine; break;
                    case DrugType.Shrooms:         map = ProductMixingMap.Shrooms; break;
                    // MDMA and Heroin take the map of the type they borrow, and Borrow patches the
                    // mix so their products pass as that type while the result is made.
                    case DrugType.MDMA:            map = ProductMixingMap.Methamphetamine; Borrow(def, EDrugType.Methamphetamine); break;
                    case DrugType.Heroin:          map = ProductMixingMap.Cocaine; Borrow(def, EDrugType.Cocaine); break;
                    default:
                        Kit.Log?.Msg($"Mixing isn't available for {def.KindName} yet (the mod API has no mixer for this drug type), so the mixing station won't take it.");
                        // Returns before any profile is built, so such a type ends up with only
                        // the blocking patch.
                        Block(def); return;
                }
                // A profile already registered for this kind ends setup here, so the look patch,
                // the load hook and the profile are not added a second time.
                if (ProductMixingProfiles.Get(kind) != null) { return; }
                new Harmony(def.Ns + ".mixlook").Patch(
                    AccessTools.Method(typeof(Il2CppScheduleOne.Product.ProductManager), nameof(Il2CppScheduleOne.Product.ProductManager.RpcLogic___FinishAndNameMix_4237212381)),
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(LookPostfix)) { priority = Priority.Last });
                S1API.Lifecycle.GameLifecycle.OnLoadComplete += MixLooks.Watch;
                // The output price is the source price times 1.15, rounded and held to 1..999: a
                // 40 source gives 46, and a 900 source gives 1035, held at 999. An empty or blank
                // mix name falls back to "Mixed " plus the kind name.
                new ProductMixingProfileBuilder(kind)
                    .WithMixerMap(map)
                    .WithOutputFactory(o => new ProductMixingOutputDefinition(
                        string.IsNullOrWhiteSpace(o.MixName) ? "Mixed " + def.KindName : o.MixName,
                        kind,
                        Mathf.Clamp(Mathf.Round(o.SourcePrice * 1.15f), 1f, 999f)))
                    .WithOutputFactoryCompatibility(def.Ns + ":mixing", 1)
                    .Build();
            }
            catch (Exception ex) { Kit.Log?.Warning("Mixing setup failed: " + ex.Message); }
        }

        /// <summary>A mixing station won't start a job that carries one of our products - for any of it.</summary>
        private static void Block(LabDef def)
        {
            try
            {
                // The trailing colon makes only ids in this namespace match, not ones in a longer
                // namespace that starts with the same text.
                _ns = def.Ns + ":";
                new Harmony(def.Ns + ".mixblock").Patch(
                    AccessTools.Method(typeof(Il2CppScheduleOne.ObjectScripts.MixingStation), nameof(Il2CppScheduleOne.ObjectScripts.MixingStation.CanStartMix)),
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(BlockPostfix)));
            }
            catch (Exception ex) { Kit.Log?.Warning("Mixing guard failed: " + ex.Message); }
        }

        static void BlockPostfix(Il2CppScheduleOne.ObjectScripts.MixingStation __instance, ref bool __result)
        {
            // Only a start the game already allows is checked; a false result stays false.
            if (!__result || _ns == null) { return; }
            try
            {
                var id = __instance.GetProduct()?.ID;
                if (id != null && id.StartsWith(_ns, StringComparison.OrdinalIgnoreCase)) { __result = false; }
            }
            catch { }
        }

        static string _ns;

        static void Borrow(LabDef def, EDrugType borrowed)
        {
            try
            {
                _ownNs = def.Ns + ":";
                // The enum cast goes by underlying number, not by name.
                _own = (EDrugType)def.Compat;
                _borrowed = borrowed;
                var h = new Harmony(def.Ns + ".mixborrow");
                // Priority.First on the prefix and Priority.Last on the postfix put other patches'
                // prefixes and postfixes inside the window where the product carries the borrowed
                // type.
                h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Product.ProductManager), nameof(Il2CppScheduleOne.Product.ProductManager.RpcLogic___FinishAndNameMix_4237212381)),
                    prefix: new HarmonyMethod(typeof(LabMixing), nameof(MixPrefix)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(MixPostfix)) { priority = Priority.Last });
                h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Product.ProductManager), nameof(Il2CppScheduleOne.Product.ProductManager.GetMixerMap)),
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(MapPostfix)));
                // Products from a save can come back on the borrowed type; FixLoaded resets them
                // once loading finishes.
                S1API.Lifecycle.GameLifecycle.OnLoadComplete += FixLoaded;
            }
            catch (Exception ex) { Kit.Log?.Warning($"Mixing setup failed: {ex.Message}"); }
        }

        static string _ownNs;

        static bool Ours(string id) => id != null && _ownNs != null && id.StartsWith(_ownNs, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the first DrugTypes entry changes, and a definition with no entries is left alone.
        /// </summary>
        static void SetType(Il2CppScheduleOne.Product.ProductDefinition d, EDrugType t) { if (d?.DrugTypes is {Count: > 0} ts && ts[0] != null) { ts[0].DrugType = t; } }

        /// <summary>
        /// One set of these fields serves the whole process, so a second Borrow call replaces the
        /// first install's values.
        /// </summary>
        static EDrugType _own, _borrowed;
        static Il2CppScheduleOne.Product.ProductDefinition _swapped;

        /// <summary>Our product gets the borrowed type just before the result is made; the postfix puts
        /// ours back, and any of our products still carrying the borrowed type is healed.</summary>
        static void MixPrefix(string productID)
        {
            _swapped = null;
            try
            {
                // Only a product of ours still on its own type is swapped; one already on the
                // borrowed type is left for FixLoaded.
                if (Ours(productID) && Il2CppScheduleOne.Registry.GetItem(productID) is Il2CppScheduleOne.Product.ProductDefinition p && p.DrugType == _own)
                {
                    SetType(p, _borrowed);
                    _swapped = p;
                }
            }
            catch { }
        }

        static void MixPostfix(string mixID)
        {
            try
            {
                if (_swapped != null) { SetType(_swapped, _own); }
                FixLoaded();
            }
            catch { }
            // Cleared outside the try, so a failed restore doesn't leave the product marked as
            // swapped.
            _swapped = null;
        }

        static void FixLoaded()
        {
            try
            {
                var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
                if (pm?.AllProducts == null) { return; }
                var it = pm.AllProducts.GetEnumerator();
                while (it.MoveNext())
                {
                    var p = it.Current;
                    // The product being mixed is skipped, so a load-time run can't undo a swap
                    // still in progress.
                    if (p != null && Ours(p.ID) && p != _swapped && p.DrugType == _borrowed) { SetType(p, _own); }
                }
            }
            catch { }
        }

        /// <summary>The game has no mixer map for our own type: it uses the borrowed type's.</summary>
        static void MapPostfix(EDrugType __0, ref MixerMap __result)
        {
            // The _own != _borrowed check matters: with equal types the nested GetMixerMap call
            // would re-enter this postfix with a null result and recurse without end.
            if (__result == null && __0 == _own && _own != _borrowed)
                __result = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance?.GetMixerMap(_borrowed);
        }

        static void LookPostfix(string productID, string mixID)
        {
            // Runs after every finished mix; a failure in BindAll is swallowed so the game's mix
            // still completes.
            try { MixLooks.BindAll(); } catch { }
        }
    }
}
