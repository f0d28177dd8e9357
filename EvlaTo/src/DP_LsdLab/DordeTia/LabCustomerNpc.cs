/*
 * Builds a physical customer NPC from LabHost.Def. Each subclass's Index picks its PersonSpec and
 * its walking spots. ConfigurePrefab sets the NPC's identity, looks and order habits, connects it
 * to every other customer of the lab, and sets a daily walk between three spots. OnCreated builds
 * the appearance, starts the schedule and adds the NPC to LabNpcs.Customers.
 */
using System.Collections.Generic;
using UnityEngine;
using S1API.Entities;

namespace DP_LsdLab.DordeTia;

public abstract class LabCustomerNpc : NPC
{
    /// <summary>
    /// Must be a valid index into def.Customers and a valid argument to LabNpcs.Spots.
    /// </summary>
    protected abstract int Index { get; }
    public override bool IsPhysical => true;
    public override bool IsCustomer => true;

    protected override void ConfigurePrefab(NPCPrefabBuilder b)
    {
        LabDef def = LabHost.Def;
        PersonSpec p = def.Customers[Index];
        Vector3[] spots = LabNpcs.Spots(def.Region, Index);
        var others = new List<string>();
        // Compared by reference, so only this customer's own entry is skipped.
        foreach (PersonSpec o in def.Customers) if (!ReferenceEquals(o, p)) others.Add(o.Id);

        b.WithIdentity(p.Id, p.First, p.Last)
         .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
         .WithSpawnPosition(spots[0])
         .WithRegion(def.Region)
        .EnsureCustomer()
         .WithCustomerDefaults(cd =>
             {
                 cd.WithSpending(p.MinSpend, p.MaxSpend)
                   .WithOrdersPerWeek(p.MinOrders, p.MaxOrders)
                   .WithPreferredOrderDay(p.OrderDay)
                   .WithOrderTime(p.OrderTime)
                   .WithStandards(p.Standards)
                   .AllowDirectApproach(true)
                   .GuaranteeFirstSample(true)
                   .WithMutualRelationRequirement(2f, 3.5f)
                   .WithCallPoliceChance(0.08f)
                   .WithDependence(0.15f, 1.10f)
                   .WithAffinities(new[] { (def.Compat, p.Affinity) });
                 if (p.Likes != null && p.Likes.Length > 0) cd.WithPreferredProperties(p.Likes);
             })
         .WithRelationshipDefaults(r => r.WithDelta(1.0f).SetUnlocked(false).SetUnlockType(NPCRelationship.UnlockType.DirectApproach).WithConnectionsById(others))
         .WithSchedule(plan => plan.EnsureDealSignal()
             .WalkTo(spots[0], 700).WalkTo(spots[1], 1130).WalkTo(spots[2], 1600).WalkTo(spots[0], 2030));
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        // Failures here are swallowed, so the registration below still happens.
        try { Appearance!.Build(); } catch { }
        try { Schedule!.Enable(); } catch { }
        LabNpcs.Customers.Add(this);
    }
}
