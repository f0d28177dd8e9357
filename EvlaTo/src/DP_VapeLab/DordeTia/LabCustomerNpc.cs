/*
 * Builds one lab customer NPC from its PersonSpec in the lab definition and registers it once
 * created. Subclasses supply only Index; ConfigurePrefab reads LabHost.Def, so that definition
 * must be set before prefabs are built.
 */
using S1API.Entities;
using S1API.Entities.Relation;
using S1API.Entities.Schedule;
using S1API.Products;
using UnityEngine;

namespace DP_VapeLab.DordeTia;

/// <summary>
/// One of the lab's customers, built from its entry in <see cref="LabDef.Customers"/>: identity, looks,
/// region, spending and ordering habits, and a daily walk between three spots. Each one knows the
/// others, starts locked and is unlocked by recommendation.
/// </summary>
public abstract class LabCustomerNpc : NPC
{
    /// <summary>
    /// Position in def.Customers; it also selects this customer's spots from LabNpcs.Spots.
    /// </summary>
    protected abstract int Index { get; }

    public override bool IsPhysical => true;
    public override bool IsCustomer => true;

    protected override void ConfigurePrefab(NPCPrefabBuilder b)
    {
        LabDef def = LabHost.Def;
        PersonSpec p = def.Customers[Index];
        Vector3[] spots = LabNpcs.Spots(def.Region, Index);

        // Every other customer's Id becomes a connection; matching by reference means a PersonSpec
        // listed twice is skipped both times.
        System.Collections.Generic.List<string> others = new();
        foreach (PersonSpec o in def.Customers)
        {
            if (ReferenceEquals(o, p))
            {
                continue;
            }
            others.Add(o.Id);
        }

        b.WithIdentity(p.Id, p.First, p.Last)
         .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
         .WithSpawnPosition(spots[0])
         .WithRegion(def.Region)
         .EnsureCustomer()
         .WithCustomerDefaults(cd =>
         {
             // Only spending, order counts, day, time, standards, affinity and likes come from the
             // PersonSpec; the other habits are the same for every lab customer.
             cd.WithSpending(p.MinSpend, p.MaxSpend)
               .WithOrdersPerWeek(p.MinOrders, p.MaxOrders)
               .WithPreferredOrderDay(p.OrderDay)
               .WithOrderTime(p.OrderTime)
               .WithStandards(p.Standards)
               .AllowDirectApproach(true)
               .GuaranteeFirstSample(true)
               .WithMutualRelationRequirement(2.0f, 3.5f)
               .WithCallPoliceChance(0.08f)
               .WithDependence(0.15f, 1.1f)
               .WithAffinities(new[] { (def.Compat, p.Affinity) });

             // Preferred properties are set only when the spec names some.
             if (p.Likes != null && p.Likes.Length > 0)
             {
                 cd.WithPreferredProperties(p.Likes);
             }
         })
         .WithRelationshipDefaults(r => r
             .WithDelta(1f)
             .SetUnlocked(false)
             .SetUnlockType(NPCRelationship.UnlockType.Recommendation)
             .WithConnectionsById(others))
         .WithSchedule(plan => plan
             .EnsureDealSignal()
             .WalkTo(spots[0], 700, true, 1f, false, null, null)
             .WalkTo(spots[1], 1130, true, 1f, false, null, null)
             .WalkTo(spots[2], 1600, true, 1f, false, null, null)
             .WalkTo(spots[0], 2030, true, 1f, false, null, null));
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        // Appearance and schedule failures are swallowed so the customer is still added to
        // LabNpcs.Customers.
        try { Appearance.Build(); } catch { }
        try { Schedule.Enable(); } catch { }
        LabNpcs.Customers.Add(this);
    }
}
