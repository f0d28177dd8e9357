using System;
using DP_PreRollShop.ElleFen;
using DP_PreRollShop.ZenroLix;
using HoldTheFort;
using MelonLoader;
using S1API.Entities;
using S1API.Internal.Utils;
using S1API.Quests;
using S1API.Regions;
using Il2CppFishNet.Object;
using S1API.Entities.Supplier;
using UnityEngine;

namespace DP_PreRollShop.DordeTia;

/// <summary>
/// DORDETIA — the lab's supplier as an S1API NPC: identity and look from the lab definition,
/// order limits priced from the lab's stations, every lab item for delivery, an optional
/// stash dead drop, and the recommendation and unlock texts.
/// </summary>
public abstract class LabSupplierNpc : NPC
{
    public override bool IsPhysical => true;

    public override bool IsSupplier => true;
    protected override void ConfigurePrefab(NPCPrefabBuilder b)
    {
        var d = LabHost.Def; var p = d.Supplier;
        b.WithIdentity(p.Id, p.First, p.Last)
         .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
         .WithSpawnPosition(LabNpcs.Spots(d.Region, 7)[0])
         .WithSupplierDefaults(s =>
         {
             // order limits from the priciest station, rounded up to steps of 500;
             // the master supplier gets higher floors
             float peak = 0f;
             foreach (var st in d.Stations) peak = Mathf.Max(peak, st.Price);
             // an external price multiplier raises the limits the same way
             float mult = 1f;
             // A null or throwing multiplier counts as 1; a negative one counts as 0, which leaves
             // zero limits before the floors.
             try { mult = Mathf.Max(0f, Kit.PriceMultiplier?.Invoke() ?? 1f); } catch { }
             // Priciest station × multiplier × 1.2, rounded up to 500. E.g. 3000 × 1 × 1.2 = 3600
             // → 4000.
             float limit = Mathf.Ceil(peak * mult * 1.2f / 500f) * 500f;
             bool master = LabNpcs.IsMasterSupplier();
             // With limit 4000, a regular supplier gets 4000 and 8000; the master gets 25000 and
             // 80000.
             s.WithOrderLimits(
                 master ? Mathf.Max(limit, 25_000f) : limit,
                 master ? Mathf.Max(80_000f, limit + 4_000f) : Mathf.Max(8_000f, limit + 4_000f));
             // every lab item for delivery
             var items = LabNpcs.AllLabItems();
             foreach (var line in items) s.WithDeliveryItem(line);
             if (master)
             {
                 Kit.Log?.Msg($"{d.Title}: {p.First} stocks {items.Count} item(s) for every running lab: {string.Join(", ", items)}.");
             }
             var drop = LabHost.StashDrop;
             // A stash dead drop is added only when the lab names one.
             if (!string.IsNullOrEmpty(drop)) s.WithStashDeadDrop(drop);
             s.WithRecommendationMessage(master
                 ? "My friend <NAME> supplies every lab in town. I've passed your number on."
                 : $"My friend <NAME> sorts out everything for {d.KindName.ToLowerInvariant()}. I've passed your number on.");
             s.WithUnlockHint("You can now order lab gear from <NAME>.");
         });
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        // A failed appearance build doesn't stop the NPC from registering below.
        try { Appearance.Build(); } catch { }
        LabNpcs.SupplierNpc = this;
    }
}
