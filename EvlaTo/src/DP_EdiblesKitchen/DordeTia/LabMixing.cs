/*
 * Hooks a mod drug kind into the game's mixing by choosing a mixer map from the definition's
 * compatible drug type. Types with no map of their own either borrow a nearby type or are refused
 * by the station. Borrowing uses static fields shared by MixPrefix, MixPostfix and FixLoaded. The
 * prefix records the definition it swapped, and the postfix restores it and then sweeps all
 * products, so the two must run as a pair around the same call. The look patch, load hook and
 * mixing profile with its output factory are added only when no profile exists yet for the kind.
 */
using System;
using DP_EdiblesKitchen.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using S1API.Lifecycle;
using S1API.Products;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DP_EdiblesKitchen.DordeTia;

/// <summary>
/// Makes a new drug type count as mixable, using the API's own mixing profiles.
/// A drug that has a mixer map of its own uses it; a drug that doesn't borrows the
/// nearest mixer type while it is being mixed, then has its own type back. A drug
/// with no match at all is kept out of the mixing station.
/// </summary>
static partial class LabMixing
{
    public static void Register(LabDef def, ProductKind kind)
    {
        try
        {
            // MixGuard.Install runs before the switch, so it is called for every kind, including
            // ones that end up blocked.
            MixGuard.Install();
            ProductMixingMap map;
            switch (def.Compat)
            {
                case DrugType.Marijuana:
                    map = ProductMixingMap.Marijuana;
                    break;
                case DrugType.Methamphetamine:
                    map = ProductMixingMap.Methamphetamine;
                    break;
                case DrugType.Cocaine:
                    map = ProductMixingMap.Cocaine;
                    break;
                case DrugType.Shrooms:
                    map = ProductMixingMap.Shrooms;
                    break;
                // MDMA mixes with the meth map, and Borrow makes it report as meth while a mix is
                // being finished.
                case DrugType.MDMA:
                    map = ProductMixingMap.Methamphetamine;
                    Borrow(def, EDrugType.Methamphetamine);
                    break;
                // Heroin mixes with the cocaine map and borrows the cocaine type the same way.
                case DrugType.Heroin:
                    map = ProductMixingMap.Cocaine;
                    Borrow(def, EDrugType.Cocaine);
                    break;
                // Any other compat type gets no map: Block patches the station, and the method
                // returns before any profile is built.
                default:
                    ZenroLix.Kit.Log?.Msg("Mixing isn't available for " + def.KindName
                        + " yet (the mod API has no mixer for this drug type), so the mixing station won't take it.");
                    Block(def);
                    return;
            }

            // Guarding on an existing profile keeps a second registration of the same kind from
            // adding the look patch, the load hook and the profile again.
            if (ProductMixingProfiles.Get(kind) == null)
            {
                // Priority.Last places this postfix after the other postfixes on the finish-mix
                // method.
                new Harmony(def.Ns + ".mixlook").Patch(
                    original: AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                    postfix: new HarmonyMethod(typeof(LabMixing), nameof(LookPostfix)) { priority = Priority.Last });

                GameLifecycle.OnLoadComplete += MixLooks.Watch;

                // Output price is the source price plus 15%, rounded and held between 1 and 999: a
                // source price of 40 gives 46, and 0.5 gives 0.575, which rounds to 1. A blank mix
                // name becomes "Mixed " plus the kind name.
                new ProductMixingProfileBuilder(kind)
                    .WithMixerMap(map)
                    .WithOutputFactory(o => new ProductMixingOutputDefinition(
                        string.IsNullOrWhiteSpace(o.MixName) ? "Mixed " + def.KindName : o.MixName,
                        kind,
                        Mathf.Clamp(Mathf.Round(o.SourcePrice * 1.15f), 1f, 999f)))
                    .WithOutputFactoryCompatibility(def.Ns + ":mixing", 1)
                    .Build();
            }
        }
        catch (Exception error) { ZenroLix.Kit.Log?.Warning("Mixing setup failed: " + error.Message); }
    }

    /// <summary>
    /// Prefix that marks our product IDs for BlockPostfix; while it is null the postfix leaves the
    /// game's answer alone.
    /// </summary>
    private static string _ns;

    /// <summary>Keeps the mixing station from starting a mix while one of our
    /// products is in it.</summary>
    private static void Block(LabDef def)
    {
        try
        {
            _ns = def.Ns + ":";
            new Harmony(def.Ns + ".mixblock").Patch(
                original: AccessTools.Method(typeof(MixingStation), "CanStartMix"),
                postfix: new HarmonyMethod(typeof(LabMixing), nameof(BlockPostfix)));
        }
        catch (Exception error) { ZenroLix.Kit.Log?.Warning("Mixing guard failed: " + error.Message); }
    }

    private static void BlockPostfix(MixingStation __instance, ref bool __result)
    {
        // Only a true result is examined, so this patch can turn a mix off but never on.
        if (!__result || _ns == null) { return; }
        try
        {
            // An empty station gives a null ID and keeps the result; the prefix match ignores
            // case, and any exception leaves the game's answer standing.
            var held = __instance.GetProduct()?.ID;
            if (held != null
                && held.StartsWith(_ns, StringComparison.OrdinalIgnoreCase)) { __result = false; }
        }
        catch { }
    }

    // ---- borrowing a drug type -------------------------------------------
    // A drug with its own type has no mixer row of its own. While one is being
    // mixed the nearest mixer type goes in instead; the result is then switched
    // back to its own type.
    private static string _ownNs;
    private static EDrugType _own;
    private static EDrugType _borrowed;
    /// <summary>
    /// The definition MixPrefix changed, kept so MixPostfix can restore it and FixLoaded can skip
    /// it in the meantime.
    /// </summary>
    private static ProductDefinition _swapped;

    private static void Borrow(LabDef def, EDrugType borrowed)
    {
        try
        {
            _ownNs = def.Ns + ":";
            // def.Compat is cast straight to EDrugType, so the own type is the game enum value
            // with the same number.
            _own = (EDrugType)def.Compat;
            _borrowed = borrowed;
            var harmony = new Harmony(def.Ns + ".mixborrow");
            // The prefix runs first and the postfix last, so every other patch on the finish-mix
            // method sees the borrowed type.
            harmony.Patch(
                original: AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                prefix: new HarmonyMethod(typeof(LabMixing), nameof(MixPrefix)) { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(LabMixing), nameof(MixPostfix)) { priority = Priority.Last });
            harmony.Patch(
                original: AccessTools.Method(typeof(ProductManager), "GetMixerMap"),
                postfix: new HarmonyMethod(typeof(LabMixing), nameof(MapPostfix)));
            // After a load, products that still carry the borrowed type get their own type back.
            GameLifecycle.OnLoadComplete += FixLoaded;
        }
        catch (Exception error) { ZenroLix.Kit.Log?.Warning("Mixing setup failed: " + error.Message); }
    }

    private static bool Ours(string id)
        => id != null && _ownNs != null && id.StartsWith(_ownNs, StringComparison.OrdinalIgnoreCase);

    private static void SetType(ProductDefinition d, EDrugType t)
    {
        // Only the first drug-type entry is changed; a definition with no entries is left as it
        // is.
        if (d?.DrugTypes != null && d.DrugTypes.Count > 0 && d.DrugTypes[0] != null)
        {
            d.DrugTypes[0].DrugType = t;
        }
    }

    private static void MixPrefix(string productID)
    {
        // Cleared first so that a definition from an earlier call is never restored by mistake.
        _swapped = null;
        try
        {
            if (!Ours(productID)) { return; }
            // Only a product still of its own type is swapped and recorded; one already carrying
            // the borrowed type is left unrecorded.
            if (Registry.GetItem(productID) is ProductDefinition p && p.DrugType == _own)
            {
                SetType(p, _borrowed);
                _swapped = p;          // put back in the postfix
            }
        }
        catch { }
    }

    private static void MixPostfix(string mixID)
    {
        try
        {
            // Restores the swapped definition, then sweeps every product so that a new mix result
            // carrying the borrowed type gets the own type as well.
            if (_swapped != null) { SetType(_swapped, _own); }
            FixLoaded();
        }
        catch { }
        // Cleared even if restoring throws, so later sweeps stop skipping that definition.
        _swapped = null;
    }

    /// <summary>Gives any of our products that still carry the borrowed type
    /// their own type back.</summary>
    private static void FixLoaded()
    {
        try
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm?.AllProducts == null) { return; }
            foreach (var d in pm.AllProducts)
            {
                // The swapped definition is skipped so that a sweep during a mix cannot undo the
                // prefix's swap early.
                if (d == null || !Ours(d.ID) || d == _swapped) { continue; }
                if (d.DrugType == _borrowed) { SetType(d, _own); }
            }
        }
        catch { }
    }

    // ---- the look --------------------------------------------------------

    private static void LookPostfix(string productID, string mixID)
    {
        // Both parameters go unused; every look is bound again after each finished mix.
        try { MixLooks.BindAll(); }
        catch { }
    }

}
