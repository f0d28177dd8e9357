/*
 * Connects a lab's product kind to the game's mixing station through the S1API mixing-profile
 * builder and Harmony patches on ProductManager and MixingStation. Register picks a mixer map from
 * the lab's compatible drug type. MDMA and Heroin reuse the meth and cocaine maps and go through
 * Borrow. Any other type goes through Block, which makes CanStartMix return false for products in
 * the lab's id namespace. While borrowing, MixPrefix switches one product's first drug type to the
 * borrowed type just before the game finishes a mix, and MixPostfix switches it back, with
 * _swapped carrying that product between the two; FixLoaded restores any of our products still
 * showing the borrowed type, after a load and after each mix.
 */
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using DP_AngelDustLab.ZenroLix;
using S1API.Lifecycle;
using S1API.Products;
using UnityEngine;
using ProductDefinition = Il2CppScheduleOne.Product.ProductDefinition;
using ProductManager = Il2CppScheduleOne.Product.ProductManager;

namespace DP_AngelDustLab.DordeTia;

/// <summary>
/// Hands a lab's products to the game's mixing station. A drug type without a mixer
/// of its own borrows a related type for the length of a mix; a type with no mixer
/// at all is refused at the station.
/// </summary>
internal static partial class LabMixing
{
    // Id prefix of the products the station refuses.
    private static string _ns;

    /// <summary>Called from a lab Mod, once per lab: hands its products to the mixer.</summary>
    public static void Register(LabDef def, ProductKind kind)
    {
        try
        {
            MixGuard.Install();
            ProductMixingMap map;
            // The four types with a mixer of their own use it directly; every case sets map before
            // the profile is built below.
            switch (def.Compat)
            {
                case DrugType.Marijuana: map = ProductMixingMap.Marijuana; break;
                case DrugType.Methamphetamine: map = ProductMixingMap.Meth; break;
                case DrugType.Cocaine: map = ProductMixingMap.Cocaine; break;
                case DrugType.Shrooms: map = ProductMixingMap.Psychedelics; break;

                // No mixer of their own: they run on a related one, with the type
                // borrowed for the mix.
                case DrugType.MDMA: map = ProductMixingMap.Meth; Borrow(def, EDrugType.Methamphetamine); break;
                case DrugType.Heroin: map = ProductMixingMap.Cocaine; Borrow(def, EDrugType.Cocaine); break;

                // Any other type gets no profile: Block makes the station refuse its products, and
                // the early return skips the look patch and the builder.
                default:
                    ZenroLix.Kit.Log?.Msg($"Mixing isn't available for {def.KindName} yet " +
                        $"(the mod API has no mixer for this drug type), so the mixing station won't take it.");
                    Block(def);
                    return;
            }

            // A product kind that already has a profile isn't re-registered.
            if (ProductMixingProfiles.Get(kind) != null) return;
            // Postfix on the finish-mix RPC, so MixLooks.BindAll runs after every completed mix;
            // priority 0 is the same as Priority.Last.
            new Harmony(def.Ns + ".mixlook").Patch(
                AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                postfix: new HarmonyMethod(typeof(LabMixing), nameof(LookPostfix)) { priority = 0 });
            GameLifecycle.OnLoadComplete += MixLooks.Watch;
            // The mixed output keeps the mix's name, or "Mixed <KindName>" when that is blank,
            // stays of this kind, and costs 1.15 times the source price, rounded and clamped to
            // 1–999: a source of 40 gives 46, and a source of 900 gives 999.
            new ProductMixingProfileBuilder(kind)
                .WithMixerMap(map)
                .WithOutputFactory(o => new ProductMixingOutputDefinition(
                    string.IsNullOrWhiteSpace(o.MixName) ? "Mixed " + def.KindName : o.MixName,
                    kind,
                    Mathf.Clamp(Mathf.Round(o.SourcePrice * 1.15f), 1f, 999f)))
                .WithOutputFactoryCompatibility(def.Ns + ":mixing", 1)
                .Build();
        }
        catch (System.Exception e) { ZenroLix.Kit.Log?.Warning("Mixing setup failed: " + e.Message); }
    }

    private static void Block(LabDef def)
    {
        try
        {
            _ns = def.Ns + ":";
            new Harmony(def.Ns + ".mixblock").Patch(
                AccessTools.Method(typeof(Il2CppScheduleOne.ObjectScripts.MixingStation), nameof(Il2CppScheduleOne.ObjectScripts.MixingStation.CanStartMix)),
                postfix: new HarmonyMethod(typeof(LabMixing), nameof(BlockPostfix)));
        }
        catch (System.Exception e) { ZenroLix.Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
    }

    private static void BlockPostfix(Il2CppScheduleOne.ObjectScripts.MixingStation __instance, ref bool __result)
    {
        // Only a mix the station would otherwise allow is checked, and nothing happens until Block
        // has set _ns.
        if (!__result || _ns == null) return;
        try
        {
            // A station without a product yields a null id and stays allowed; the prefix test
            // ignores case.
            string id = __instance.GetProduct()?.ID;
            if (id != null && id.StartsWith(_ns, System.StringComparison.OrdinalIgnoreCase))
                __result = false;
        }
        catch { }
    }

    // ------------------------------------------------------------------ borrowing

    private static string _ownNs;
    /// <summary>
    /// Taken from the lab's DrugType by numeric cast.
    /// </summary>
    private static EDrugType _own;
    private static EDrugType _borrowed;
    /// <summary>
    /// The one product MixPrefix switched, held until MixPostfix restores it; null when no switch
    /// is pending.
    /// </summary>
    private static ProductDefinition _swapped;

    /// <summary>
    /// Our products take the borrowed type while a mix is finished and get their own
    /// type back afterwards, also after a load.
    /// </summary>
    private static void Borrow(LabDef def, EDrugType borrowed)
    {
        try
        {
            _ownNs = def.Ns + ":";
            _own = (EDrugType)def.Compat;
            _borrowed = borrowed;
            var h = new Harmony(def.Ns + ".mixborrow");
            // The prefix runs first and the postfix last, so every other patch on this RPC sees
            // our product with the borrowed type.
            h.Patch(AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
                prefix: new HarmonyMethod(typeof(LabMixing), nameof(MixPrefix)) { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(LabMixing), nameof(MixPostfix)) { priority = Priority.Last });
            h.Patch(AccessTools.Method(typeof(ProductManager), "GetMixerMap"),
                postfix: new HarmonyMethod(typeof(LabMixing), nameof(MapPostfix)));
            // After a load, our products saved while still borrowed are set back to their own
            // type.
            S1API.Lifecycle.GameLifecycle.OnLoadComplete += FixLoaded;
        }
        catch (System.Exception e) { ZenroLix.Kit.Log?.Warning("Mixing setup failed: " + e.Message); }
    }

    /// <summary>Ours: the id is in our namespace.</summary>
    private static bool Ours(string id)
        => id != null && _ownNs != null && id.StartsWith(_ownNs, System.StringComparison.OrdinalIgnoreCase);

    private static void SetType(ProductDefinition d, EDrugType t)
    {
        // Only the first DrugTypes entry is changed; a null product, a null or empty list, or a
        // null first entry leaves it untouched.
        if (d?.DrugTypes != null && d.DrugTypes.Count > 0 && d.DrugTypes[0] != null)
            d.DrugTypes[0].DrugType = t;
    }

    private static void MixPrefix(string productID)
    {
        // Cleared first, so a failed lookup never leaves an earlier mix's product marked as
        // swapped.
        _swapped = null;
        try
        {
            if (Ours(productID))
            {
                var d = Registry.GetItem(productID) as ProductDefinition;
                // Only a product currently of our own type is switched and recorded; one already
                // showing the borrowed type is left alone.
                if (d != null && d.DrugType == _own) { SetType(d, _borrowed); _swapped = d; }
            }
        }
        catch { }
    }

    private static void MixPostfix(string mixID)
    {
        try
        {
            if (_swapped != null) SetType(_swapped, _own);
            // Then sweeps all products, in case any other of ours still carries the borrowed type.
            FixLoaded();
        }
        catch { }
        // Cleared outside the try, so an exception above still resets it.
        _swapped = null;
    }

    private static void FixLoaded()
    {
        try
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm?.AllProducts == null) return;
            var lst = pm.AllProducts;
            // _swapped is skipped, so a product that is mid-mix between prefix and postfix keeps
            // the borrowed type if a load completes then.
            for (int i = 0; i < lst.Count; i++)
                if (lst[i] != null && Ours(lst[i].ID) && lst[i] != _swapped && lst[i].DrugType == _borrowed)
                    SetType(lst[i], _own);
        }
        catch { }
    }

    // After a mix is finished, rebind the looks of the mixed products.
    private static void LookPostfix(string productID, string mixID)
    {
        try { MixLooks.BindAll(); } catch { }
    }
}
