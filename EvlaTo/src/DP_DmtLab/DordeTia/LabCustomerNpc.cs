/*
 * Base for the lab's customer NPCs. Each subclass picks an entry of the lab definition's customer
 * list by Index, and ConfigurePrefab turns that entry into identity, looks, customer behaviour,
 * relationships and a daily walking route. After creation the NPC builds its appearance, starts
 * its schedule and adds itself to LabNpcs.Customers.
 */
using System;
using System.Collections.Generic;
using S1API.Entities;

namespace DP_DmtLab.DordeTia;

public abstract class LabCustomerNpc : NPC
{
    protected abstract int Index { get; }

    public override bool IsPhysical => true;

    public override bool IsCustomer => true;

    protected override void ConfigurePrefab(NPCPrefabBuilder b)
    {
        var def = LabHost.Def;
        var person = def.Customers[Index];
        // The route uses the first three spots, so the list needs at least three.
        var spots = LabNpcs.Spots(def.Region, Index);
        // Every other customer in the definition, compared by reference, becomes a connection in
        // the relationship setup.
        var others = new List<string>();
        foreach (var p in def.Customers)
            if (!ReferenceEquals(p, person))
                others.Add(p.Id);
        b.WithIdentity(person.Id, person.First, person.Last)
            .WithAppearanceDefaults(av => LabNpcs.Dress(av, person))
            .WithSpawnPosition(spots[0])
            .WithRegion(def.Region)
            .EnsureCustomer()
            .WithCustomerDefaults(cd =>
            {
                cd.WithSpending(person.MinSpend, person.MaxSpend)
                    .WithOrdersPerWeek(person.MinOrders, person.MaxOrders)
                    .WithPreferredOrderDay(person.OrderDay)
                    .WithOrderTime(person.OrderTime)
                    .WithStandards(person.Standards)
                    .AllowDirectApproach(true)
                    .GuaranteeFirstSample(true)
                    .WithMutualRelationRequirement(2f, 3.5f)
                    .WithCallPoliceChance(0.08f)
                    .WithDependence(0.15f, 1.1f)
                    .WithAffinities(new[] { (def.Compat, person.Affinity) });
                if (person.Likes != null && person.Likes.Length != 0)
                    cd.WithPreferredProperties(person.Likes);
            })
            .WithRelationshipDefaults(r =>
            {
                // Starts locked and can only be unlocked by a recommendation.
                r.WithDelta(1f).SetUnlocked(false).SetUnlockType(NPCRelationship.UnlockType.Recommendation).WithConnectionsById(others);
            })
            .WithSchedule(plan =>
            {
                // Walks the three spots in turn over the day and ends back at the first one.
                plan.EnsureDealSignal()
                    .WalkTo(spots[0], 700)
                    .WalkTo(spots[1], 1130)
                    .WalkTo(spots[2], 1600)
                    .WalkTo(spots[0], 2030);
            });
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        // Failures in building looks or enabling the schedule are swallowed so the NPC is still
        // registered below.
        try
        {
            Appearance.Build();
        }
        catch
        {
        }
        try
        {
            Schedule.Enable();
        }
        catch
        {
        }
        LabNpcs.Customers.Add(this);
    }
}
