using System;
using HarmonyLib;
using MelonLoader;
using S1API.Products;
using S1API.Lifecycle;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.DevUtilities;
using DP_VapeLab.ZenroLix;
using Il2CppSystem.Collections.Generic;

namespace DP_VapeLab.DordeTia
{
    // Mixing for our nine drugs. The map is the thing that glues a product to a station,
    // and the four maps there are mean a product can only mix once it's a kind the game
    // already has one for. Two of our drugs have a kind the game has, so they borrow its
    // slot by being that type while the mixer and the finish run. The rest can't borrow
    // one without changing somebody else's button, so their stations refuse them outright
    // rather than letting them in to produce nonsense.
    internal static partial class LabMixing
    {
        /// <summary>
        /// Hooks mixing up for one registered product. A failure anywhere is logged and leaves the
        /// product with no mixing profile.
        /// </summary>
        public static void Register(LabDef def, ProductKind kind)
        {
            try
            {
                // Before any map is read, or the first one keeps a prefix we won't want.
                MixGuard.Install();
                ProductMixingMap map;
                // Only these six drug types get a mixer map. Every other type falls to the default
                // branch and is refused at the station.
                switch (def.Compat)
                {
                    case DrugType.LSD: map = ProductMixingMap.AcidOnly; break;
                    case DrugType.Meth: map = ProductMixingMap.MethOnly; break;
                    case DrugType.Cocaine: map = ProductMixingMap.CokeOnly; break;
                    case DrugType.Shrooms: map = ProductMixingMap.Shroom; break;
                    // Ketamine mixes through the meth map and takes on the meth type while a mix
                    // finishes.
                    case DrugType.Ketamine:
                        map = ProductMixingMap.MethOnly;
                        Borrow(def, EDrugType.Methamphetamine);
                        break;
                    case DrugType.MDMA:
                        map = ProductMixingMap.CokeOnly;
                        Borrow(def, EDrugType.Cocaine);
                        break;
                    default:
                        Kit.Log?.Msg("Mixing isn't available for " + def.KindName +
                                     " yet (the mod API has no mixer for this drug type), so the mixing station won't take it.");
                        Block(def);
                        return;
                }

                // A profile already exists for this kind, so the look patch, the load watch and
                // the builder are not added a second time.
                if (ProductMixingProfiles.Get(kind) != null) return;

                // Two reads at once and the station goes back to the apple, so we put the
                // mixed product's own name and colours on it instead.
                new Harmony(def.Ns + ".mixlook").Patch(
                    AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(LookPostfix)) { priority = Priority.Last } );
                GameLifecycle.OnLoadComplete += MixLooks.Watch;

                // The output price is the source price times 1.15, rounded, then kept between 1
                // and 999. For example, 40 gives 46 and 0 gives 1. An empty or blank mix name
                // becomes "Mixed " plus the kind's name.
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

        // --- a product the station won't accept ---

        private static string _ns;

        /// <summary>
        /// _ns holds a single prefix, so a later call replaces the earlier one.
        /// </summary>
        private static void Block(LabDef def)
        {
            try
            {
                _ns = def.Ns + ":";
                new Harmony(def.Ns + ".mixblock").Patch(
                    AccessTools.Method(typeof(MixingStation), nameof(MixingStation.CanStartMix)),
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(BlockPostfix)));
            }
            catch (Exception ex) { Kit.Log?.Warning("Mixing guard failed: " + ex.Message); }
        }

        /// <summary>
        /// Runs after CanStartMix and can only turn a true result into false; it never allows a mix
        /// the game refused. The trailing colon in _ns means "ns:" matches this namespace's IDs but
        /// not "nsx:". If anything throws, the game's own answer stands.
        /// </summary>
        private static void BlockPostfix(MixingStation __instance, ref bool __result)
        {
            if (!__result || _ns == null) return;
            try
            {
                var item = __instance.GetProduct();
                string id = item != null ? item.ID : null;
                if (id != null && id.StartsWith(_ns, StringComparison.OrdinalIgnoreCase)) __result = false;
            }
            catch { }
        }

        // --- a product that borrows another kind's slot ---

        private static string _ownNs;
        /// <summary>
        /// This is the definition whose type was changed between MixPrefix and MixPostfix. It is
        /// null at any other time.
        /// </summary>
        private static ProductDefinition _swapped;
        private static EDrugType _own, _borrowed;

        private static void Borrow(LabDef def, EDrugType borrowed)
        {
            try
            {
                // The cast assumes DrugType and EDrugType use the same number for this kind.
                _ownNs = def.Ns + ":"; _own = (EDrugType)def.Compat; _borrowed = borrowed;
                var h = new Harmony(def.Ns + ".mixborrow");
                // Before the others, so what's left afterwards is the game's.
                h.Patch(AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                        prefix:  new HarmonyMethod(typeof(LabMixing), nameof(MixPrefix)) { priority = Priority.First },
                        postfix: new HarmonyMethod(typeof(LabMixing), nameof(MixPostfix)) { priority = Priority.Last });
                // And the other way: when two of these are mixed together the game renames
                // the finish after them, and that name is the map lookup that fails.
                h.Patch(AccessTools.Method(typeof(ProductManager), nameof(ProductManager.GetMixerMap)),
                        postfix: new HarmonyMethod(typeof(LabMixing), nameof(MapPostfix)));
                // Products loaded from a save can still carry the borrowed type, so they get their
                // own type back once loading completes.
                GameLifecycle.OnLoadComplete += FixLoaded;
            }
            catch (Exception ex) { Kit.Log?.Warning("Mixing setup failed: " + ex.Message); }
        }

        /// <summary>
        /// This is false for every ID until Borrow has set _ownNs.
        /// </summary>
        private static bool Ours(string id) =>
            id != null && _ownNs != null && id.StartsWith(_ownNs, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the first entry of DrugTypes is changed. A null or empty list is left as it is.
        /// </summary>
        private static void SetType(ProductDefinition d, EDrugType t)
        {
            if (d?.DrugTypes != null && d.DrugTypes.Count > 0 && d.DrugTypes[0] != null)
                d.DrugTypes[0].DrugType = t;
        }

        /// <summary>
        /// Cleared first so a swap left over from an earlier failed call isn't undone a second
        /// time.
        /// </summary>
        private static void MixPrefix(string productID)
        {
            _swapped = null;
            try
            {
                if (!Ours(productID)) return;
                var def = Registry.GetItem(productID) as ProductDefinition;
                // Only a product that currently has its own type is swapped, so one that already
                // has the borrowed type isn't recorded and then flipped back later.
                if (def == null || def.DrugType != _own) return;
                SetType(def, _borrowed);
                _swapped = def;
            }
            catch { }
        }

        private static void MixPostfix(string mixID)
        {
            try
            {
                if (_swapped != null) SetType(_swapped, _own);
                // Every copy of a mixed product goes through this same map, so the rest
                // are found by their own name rather than by whichever copy came last.
                FixLoaded();
            }
            catch { }
            // This is outside the try, so an exception can't leave a definition marked as swapped
            // for the next mix.
            _swapped = null;
        }

        /// <summary>A mixed product keeps our own look, so the station sends it back loaded.</summary>
        private static void LookPostfix(string productID, string mixID)
        {
            // Errors are swallowed so the game's own finish is never interrupted by the look
            // update.
            try { MixLooks.BindAll(); } catch { }
        }

        private static void FixLoaded()
        {
            try
            {
                var pm = NetworkSingleton<ProductManager>.Instance;
                if (pm?.AllProducts == null) return;
                var it = pm.AllProducts.GetEnumerator();
                while (it.MoveNext())
                {
                    var d = it.Current;
                    // The definition being mixed is skipped, so its borrowed type stays in place
                    // until MixPostfix restores it.
                    if (d == null || !Ours(d.ID) || d == _swapped) continue;
                    // A mixed copy renames the finish after our name, so the map won't find it.
                    if (d.DrugType == _borrowed) SetType(d, _own);
                }
            }
            catch { }
        }
    }
}
