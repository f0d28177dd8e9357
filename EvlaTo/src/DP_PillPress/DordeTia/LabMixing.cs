/*
 * Hooks this lab's product kind into the mixing station by picking a mixer map from the
 * definition's compatible drug type and building a mixing profile for the kind once. Kinds the
 * station already mixes go straight through. MDMA and Heroin borrow the Methamphetamine or Cocaine
 * type, and any other kind is refused through a CanStartMix postfix that matches its ID prefix.
 * Borrowing runs on shared static state: the prefix on the mix-finishing call gives the product
 * the borrowed type, the postfix gives its own back, and a sweep puts back any product left with
 * the borrowed type, also after every load. Block and Borrow are reached only through Register.
 */
using DP_PillPress.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Product;
using Il2CppSystem.Collections.Generic;
using S1API.Lifecycle;
using S1API.Products;
using System;
using UnityEngine;
using ProductDefinition = Il2CppScheduleOne.Product.ProductDefinition;
using ProductManager = Il2CppScheduleOne.Product.ProductManager;

namespace DP_PillPress.DordeTia;

// Makes the lab's products mixable at the mixing station through the mod API.
//   - A drug type the station doesn't know borrows one it does while a mix is made, and gets its own back afterwards.
//   - A drug type with no mixer map is refused by the station, instead of doing nothing.
internal static partial class LabMixing
{
    private static string? _ns;                       // a blocked product is left alone by the mixing station
    private static string? _ownNs;                    // borrowing drug types — our own ones only
    /// <summary>
    /// _own is Compat cast by number, so it names the game drug type with the same numeric value;
    /// _borrowed is the type it stands in as during a mix.
    /// </summary>
    private static EDrugType _own, _borrowed;
    /// <summary>
    /// The product whose type MixPrefix changed during the current mix, or null; it carries the
    /// swap over to MixPostfix and keeps the sweep from touching that product.
    /// </summary>
    private static ProductDefinition? _swapped;

    public static void Register(LabDef def, ProductKind kind)
    {
        try
        {
            MixGuard.Install();
            ProductMixingMap map;
            // Example: a Heroin kind mixes with the Cocaine map and borrows the Cocaine type,
            // while a Cocaine kind uses the same map with no borrowing.
            switch (def.Compat)
            {
                case DrugType.Marijuana: map = ProductMixingMap.Marijuana; break;
                case DrugType.Methamphetamine: map = ProductMixingMap.Methamphetamine; break;
                case DrugType.Cocaine: map = ProductMixingMap.Cocaine; break;
                case DrugType.Shrooms: map = ProductMixingMap.Shrooms; break;
                case DrugType.MDMA:
                    map = ProductMixingMap.Methamphetamine; Borrow(def, EDrugType.Methamphetamine); break;
                case DrugType.Heroin:
                    map = ProductMixingMap.Cocaine; Borrow(def, EDrugType.Cocaine); break;
                default:
                    ZenroLix.Kit.Log?.Msg($"Mixing isn't available for {def.KindName} yet (the mod API has no mixer for this drug type), so the mixing station won't take it.");
                    // Returning here skips the profile, so a blocked kind never gets one.
                    Block(def); return;
            }
            // Patches and the load handler are added only when the kind has no profile yet, so
            // registering the same kind again doesn't add a second patch or handler.
            if (ProductMixingProfiles.Get(kind) == null)
            {
                var h = new Harmony(def.Ns + ".mixlook");
                h.Patch(AccessTools.Method(typeof(ProductManager), nameof(ProductManager.RpcLogic___FinishAndNameMix_4237212381)), postfix: new HarmonyMethod(typeof(LabMixing), nameof(LookPostfix)) { priority = Priority.Last });
                GameLifecycle.OnLoadComplete += MixLooks.Watch;
                // Price example: a source worth 20 gives round(23.0) = 23; a source worth 0.4
                // gives 0, clamped up to 1; a source worth 900 gives 1035, clamped down to 999.
                new ProductMixingProfileBuilder(kind)
                    .WithMixerMap(map)
                    // An unnamed mix is called "Mixed <kind>", priced a touch above its source.
                    .WithOutputFactory(o => new ProductMixingOutputDefinition(
                        string.IsNullOrWhiteSpace(o.MixName) ? "Mixed " + def.KindName : o.MixName, kind,
                        UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Round(o.SourcePrice * 1.15f), 1f, 999f)))
                    .WithOutputFactoryCompatibility(def.Ns + ":mixing", 1)
                    .Build();
            }
        }
        catch (Exception e) { Kit.Log?.Warning("Mixing setup failed: " + e.Message); }
    }

    // The mod API has no mixer entry for this drug type, so a product of it is denied by CanStartMix instead of
    // quietly failing later. Only its recipe is stopped; the station still runs everyone else's.
    private static void Block(LabDef def)
    {
        try
        {
            // The trailing colon makes the prefix test match only IDs in this namespace, so
            // "lab:pill" matches and "labx:pill" does not.
            _ns = def.Ns + ":";
            var h = new Harmony(def.Ns + ".mixblock");
            h.Patch(AccessTools.Method(typeof(MixingStation), nameof(MixingStation.CanStartMix)), postfix: new HarmonyMethod(typeof(LabMixing), nameof(BlockPostfix)));
        }
        catch (Exception e) { Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
    }

    private static void BlockPostfix(MixingStation __instance, ref bool __result)
    {
        // It can only turn an allowed start into a refused one, never the other way round, and
        // without a Block call _ns is null and it does nothing.
        if (!__result || _ns == null) return;
        // The match ignores case; any exception leaves the station's own answer unchanged.
        try { var id = __instance.GetProduct()?.ID; if (id != null && id.StartsWith(_ns, StringComparison.OrdinalIgnoreCase)) { __result = false; } }
        catch { }
    }

    // The station won't take a drug type it doesn't know, so while a mix is made our product gets one it does,
    // and its own type is put back afterwards.
    private static void Borrow(LabDef def, EDrugType borrowed)
    {
        try
        {
            // This is one static slot, so a later Borrow call replaces these values.
            _ownNs = def.Ns + ":"; _own = (EDrugType)def.Compat; _borrowed = borrowed;
            var h = new Harmony(def.Ns + ".mixborrow");
            // The VeryHigh prefix runs ahead of most other prefixes, so they already see the
            // borrowed type; the Last postfix restores it after the other postfixes have run.
            h.Patch(AccessTools.Method(typeof(ProductManager), nameof(ProductManager.RpcLogic___FinishAndNameMix_4237212381)),
                prefix: new HarmonyMethod(typeof(LabMixing), nameof(MixPrefix)) { priority = Priority.VeryHigh },
                postfix: new HarmonyMethod(typeof(LabMixing), nameof(MixPostfix)) { priority = Priority.Last });
            h.Patch(AccessTools.Method(typeof(ProductManager), nameof(ProductManager.GetMixerMap)), postfix: new HarmonyMethod(typeof(LabMixing), nameof(MapPostfix)));
            // Products loaded from a save that still carry the borrowed type get their own type
            // back once loading completes.
            GameLifecycle.OnLoadComplete += FixLoaded;
        }
        catch (Exception e) { Kit.Log?.Warning("Mixing setup failed: " + e.Message); }
    }

    /// <summary>
    /// It is false until Borrow has set _ownNs, so with no borrowing nothing counts as ours.
    /// </summary>
    private static bool Ours(string? id) => id != null && _ownNs != null && id.StartsWith(_ownNs, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the first DrugTypes entry changes; a null or empty list leaves the definition
    /// untouched.
    /// </summary>
    private static void SetType(ProductDefinition d, EDrugType t) { if (d?.DrugTypes != null && d.DrugTypes.Count > 0) { var dt = d.DrugTypes[0]; if (dt != null) dt.DrugType = t; } }

    /// <summary>
    /// Clearing first means a swap from an earlier call never carries over into this one.
    /// </summary>
    private static void MixPrefix(string productID) { _swapped = null;
        // The swap happens only for our products that still have their own type, for example an
        // MDMA product that reads as Methamphetamine while the mix is finished.
        try { if (Ours(productID) && Registry.GetItem(productID) is ProductDefinition d && d.DrugType == _own) { SetType(d, _borrowed); _swapped = d; } } catch { } }
    /// <summary>
    /// The type is restored and then the sweep runs; _swapped is cleared even if either step
    /// throws.
    /// </summary>
    private static void MixPostfix(string mixID) { try { if (_swapped != null) SetType(_swapped, _own); FixLoaded(); } catch { } _swapped = null; }
    private static void FixLoaded() { try
    { var pm = NetworkSingleton<ProductManager>.Instance; if (pm?.AllProducts == null) return;
      // The swapped product is skipped because MixPostfix has already restored it; any other
      // product of ours that reads as the borrowed type, such as one made during the swap, is set
      // back to its own type.
      var e = pm.AllProducts.GetEnumerator(); while (e.MoveNext()) { var cur = e.Current; if (cur != null && Ours(cur.ID) && cur != _swapped && cur.DrugType == _borrowed) SetType(cur, _own); } } catch { } }

    // Once a mix is finished and named, the product looks are bound again.
    private static void LookPostfix(string productID, string mixID) { try { MixLooks.BindAll(); } catch { } }
}
