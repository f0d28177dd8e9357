using System;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppSystem.Collections.Generic;
using S1API.Lifecycle;
using S1API.Products;
using UnityEngine;
using DP_PoppyLab.ZenroLix;
using ProductDefinition = Il2CppScheduleOne.Product.ProductDefinition;
using ProductManager = Il2CppScheduleOne.Product.ProductManager;
namespace DP_PoppyLab.DordeTia;

// A custom drug's mixing door: the mixing station takes the lab's products through the
// mod API's mixer for a matching drug type, borrows another type where the API has none,
// or refuses them where nothing fits.
internal static class LabMixing
{
  /// <summary>
  /// These fields hold one lab's state, so a second Register call overwrites them. _ns stays null
  /// until Block runs, which keeps BlockPostfix idle until then.
  /// </summary>
  static string _ns, _ownNs;
  static EDrugType _own, _borrowed;
  static ProductDefinition _swapped;

  // Wire the lab's own mixing door.
  public static void Register(LabDef def, ProductKind kind)
  {
    try
    {
      MixGuard.Install();
      ProductMixingMap direction;
      switch (def.Compat)
      {
        case DrugType.Marijuana: direction = ProductMixingMap.Marijuana; break;
        case DrugType.Methamphetamine: direction = ProductMixingMap.Methamphetamine; break;
        case DrugType.Cocaine: direction = ProductMixingMap.Cocaine; break;
        case DrugType.Heroin: direction = ProductMixingMap.Heroin; break;
        case DrugType.Shrooms:
          // The API has no mixer for this type, so it wears the Meth door: while a mix is
          // named, the product carries the borrowed type.
          direction = ProductMixingMap.Methamphetamine;
          Borrow(def, EDrugType.Methamphetamine);
          break;
        case DrugType.Ldh:
          // Same, on the Cocaine door.
          direction = ProductMixingMap.Cocaine;
          Borrow(def, EDrugType.Cocaine);
          break;
        // Blocking returns before a mixing profile is built, so the lab's products never get a
        // mixer of their own.
        default: Kit.Log?.Msg("Mixing isn't available for " + def.KindName + " yet (the mod API has no mixer for this drug type), so the mixing station won't take it."); Block(def); return;
      }
      // A kind that already has a mixing profile needs nothing more.
      if (ProductMixingProfiles.Get(kind) != null) return;
      // After a mix is named, the mixes' looks are bound again.
      new Harmony(def.Ns + ".mixlook").Patch(
        AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
        postfix: new HarmonyMethod(typeof(LabMixing), "LookPostfix") { priority = 0 });
      GameLifecycle.OnLoadComplete += MixLooks.Watch;
      // A mix's price is 15% above its source, rounded and kept within 1..999: a source at 20
      // gives 23, and a source at 0 gives 1. A blank mix name falls back to "Mixed " plus the
      // kind's name.
      new ProductMixingProfileBuilder(kind)
        .WithMixerMap(direction)
        .WithOutputFactory(o => new ProductMixingOutputDefinition(
          string.IsNullOrWhiteSpace(o.MixName) ? "Mixed " + def.KindName : o.MixName, kind,
          Mathf.Clamp(Mathf.Round(o.SourcePrice * 1.15f), 1f, 999f)))
        .WithOutputFactoryCompatibility(def.Ns + ":mixing", 1)
        .Build();
    }
    catch (Exception e) { Kit.Log?.Warning("Mixing setup failed: " + e.Message); }
  }

  // No door fits this drug: the mixing station refuses to start a mix with any of the
  // lab's own products, leaving everyone else's alone.
  static void Block(LabDef def)
  {
    try
    {
      _ns = def.Ns + ":";
      new Harmony(def.Ns + ".mixblock").Patch(
        AccessTools.Method(typeof(MixingStation), "CanStartMix"),
        postfix: new HarmonyMethod(typeof(LabMixing), "BlockPostfix"));
    }
    catch (Exception e) { Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
  }
  static void BlockPostfix(MixingStation __instance, ref bool __result)
  {
    // This only turns an allowed mix into a refused one. It never allows a mix the game refused.
    if (!__result || _ns == null) return;
    try
    {
      var bd = __instance.GetProduct() as BaseItemDefinition;
      // The ":" in the prefix means an id like "nsx..." doesn't match "ns:". Any exception is
      // swallowed and leaves the game's answer in place.
      if (bd != null && bd.ID != null && bd.ID.StartsWith(_ns, StringComparison.OrdinalIgnoreCase)) __result = false;
    }
    catch { }
  }

  // A drug without its own API door borrows another type: while the engine names a mix of
  // one of the lab's products, that product carries the borrowed type, and afterwards the
  // lab's own type is put back on every product of the lab.
  static void Borrow(LabDef def, EDrugType borrowed)
  {
    try
    {
      _ownNs = def.Ns + ":";
      _own = (EDrugType)def.Compat;
      _borrowed = borrowed;
      var g = new Harmony(def.Ns + ".mixborrow");
      // Priority 800 puts the prefix first among prefixes, so the borrowed type is in place before
      // any other prefix runs. Priority 0 puts the postfix last, so the type is restored only
      // after every other postfix has seen it.
      g.Patch(
        AccessTools.Method(typeof(ProductManager), "RpcLogic___FinishAndNameMix_4237212381"),
        prefix: new HarmonyMethod(typeof(LabMixing), "MixPrefix") { priority = 800 },
        postfix: new HarmonyMethod(typeof(LabMixing), "MixPostfix") { priority = 0 });
      g.Patch(
        AccessTools.Method(typeof(ProductManager), "GetMixerMap"),
        postfix: new HarmonyMethod(typeof(LabMixing), "MapPostfix"));
      // After a load, the lab's products that were kept with the borrowed type get their own type
      // back.
      GameLifecycle.OnLoadComplete += FixLoaded;
    }
    catch (Exception e) { Kit.Log?.Warning("Mixing setup failed: " + e.Message); }
  }

  // A product of this lab, by its id's namespace.
  static bool Ours(string id) =>
    id != null && _ownNs != null && id.StartsWith(_ownNs, StringComparison.OrdinalIgnoreCase);
  static void SetType(ProductDefinition d, EDrugType t)
  {
    // Only the first drug-type entry changes. A null or empty list leaves the product untouched.
    if (d?.DrugTypes != null && d.DrugTypes.Count > 0 && d.DrugTypes[0] != null) d.DrugTypes[0].DrugType = t;
  }
  static void MixPrefix(string productID)
  {
    // Cleared first so a product left over from an earlier mix that threw isn't restored by this
    // one.
    _swapped = null;
    try
    {
      // Only a product that currently carries the lab's own type is swapped, so _swapped always
      // names a product that must be put back.
      if (Ours(productID) && Registry.GetItem(productID) is ProductDefinition d && d.DrugType == _own)
      {
        SetType(d, _borrowed);
        _swapped = d;
      }
    }
    catch { }
  }
  static void MixPostfix(string mixID)
  {
    try
    {
      // The swapped product is restored here, which is why FixLoaded skips it.
      if (_swapped != null) SetType(_swapped, _own);
      FixLoaded();
    }
    catch { }
    // Cleared outside the try so a failed restore can't leak into the next mix.
    _swapped = null;
  }
  // Any of the lab's products still carrying the borrowed type gets its own type back.
  static void FixLoaded()
  {
    try
    {
      var pm = NetworkSingleton<ProductManager>.Instance;
      if (pm?.AllProducts == null) return;
      var e = pm.AllProducts.GetEnumerator();
      while (e.MoveNext())
      {
        var p = e.Current;
        if (p != null && Ours(p.ID) && p != _swapped && p.DrugType == _borrowed) SetType(p, _own);
      }
    }
    catch { }
  }
  static void LookPostfix(string productID, string mixID)
  {
    // A failure to bind looks is swallowed so that naming the mix still completes.
    try { MixLooks.BindAll(); } catch { }
  }
}
