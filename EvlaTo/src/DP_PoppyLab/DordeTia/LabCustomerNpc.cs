/*
 * Builds one lab customer NPC from the customer entry at Index in LabHost.Def. That entry supplies
 * its identity, looks, spending and order habits, its relations to the lab's other customers, and
 * a daily walk between spots from LabNpcs. When the NPC is created, it builds its appearance,
 * enables its schedule and adds itself to LabNpcs.Customers.
 */
using S1API.Entities;
using S1API.Entities.Relation;
using S1API.Entities.Schedule;
using S1API.Products;

namespace DP_PoppyLab.DordeTia;

// A lab's customer NPC. A subclass names its index in the lab's customer
// list and takes its identity, looks, customer data, relations and daily
// walk from that entry.
public abstract class LabCustomerNpc : NPC
{
    /// <summary>
    /// Must be a valid index into LabHost.Def.Customers, because it is used to index that array
    /// directly.
    /// </summary>
    protected abstract int Index { get; }
    public override bool IsPhysical => true;
    public override bool IsCustomer => true;

    protected override void ConfigurePrefab(NPCPrefabBuilder b)
    {
        var def = LabHost.Def;
        var p = def.Customers[Index];
        // At least three spots are needed, since spots[0] through spots[2] are read.
        var spots = LabNpcs.Spots(def.Region, Index);
        System.Collections.Generic.List<string> others = new();
        // Compares by reference, so the NPC is connected to every other customer entry but not to
        // itself.
        foreach (var o in def.Customers) if (!ReferenceEquals(o, p)) others.Add(o.Id);
        b.WithIdentity(p.Id, p.First, p.Last)
            .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
            .WithSpawnPosition(spots[0]).WithRegion(def.Region)
            .EnsureCustomer()
            .WithCustomerDefaults(cd =>
            {
                cd.WithSpending(p.MinSpend, p.MaxSpend)
                  .WithOrdersPerWeek(p.MinOrders, p.MaxOrders)
                  .WithPreferredOrderDay(p.OrderDay).WithOrderTime(p.OrderTime)
                  .WithStandards(p.Standards)
                  .AllowDirectApproach(true).GuaranteeFirstSample(true)
                  .WithMutualRelationRequirement(2f, 3.5f)
                  .WithCallPoliceChance(.08f).WithDependence(.15f, 1.1f)
                  .WithAffinities(new[] { (def.Compat, p.Affinity) });
                // Preferred properties are set only when the entry lists at least one.
                if (p.Likes != null && p.Likes.Length > 0) cd.WithPreferredProperties(p.Likes);
            })
            .WithRelationshipDefaults(r => r.WithDelta(1f).SetUnlocked(false)
                .SetUnlockType(NPCRelationship.UnlockType.DirectApproach).WithConnectionsById(others))
            .WithSchedule(plan => plan.EnsureDealSignal()
                .WalkTo(spots[0], 700).WalkTo(spots[1], 1130).WalkTo(spots[2], 1600).WalkTo(spots[0], 2030));
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        // Failures in the appearance build and the schedule enable are swallowed, so the NPC still
        // registers below.
        try { Appearance.Build(); } catch { }
        try { Schedule.Enable(); } catch { }
        LabNpcs.Customers.Add(this);
    }
}
