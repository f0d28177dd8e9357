#nullable enable
using System.Collections.Generic;
using S1API.Entities;
using S1API.Entities.Customer;
using S1API.Entities.Relation;
using S1API.Entities.Schedule;
using S1API.Map;

namespace DordeTia
{
    /// <summary>The install's customers: each walks between a few spots in its region by day.</summary>
    public abstract class LabCustomerNpc : NPC
    {
        /// <summary>
        /// Position in LabHost.Def.Customers; it is indexed directly, so it must be within that
        /// array.
        /// </summary>
        protected abstract int Index { get; }

        public override bool IsPhysical => true; // a real person (does things like answer the door)
        public override bool IsCustomer => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var def = LabHost.Def;
            var p = def.Customers[Index];
            // Needs at least three spots: the schedule uses 0, 1 and 2, and spot 0 is also where
            // the customer spawns.
            var spots = LabNpcs.Spots(def.Region, Index);
            var others = new List<string>();
            // Every other customer, compared by reference, becomes a connection; the customer
            // itself is left out.
            foreach (var x in def.Customers) if (x != p) others.Add(x.Id);

            // Day loop: spot 0 at 700, spot 1 at 1130, spot 2 at 1600, back to spot 0 at 2030.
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
                        .AllowDirectApproach(true).GuaranteeFirstSample(true)
                        .WithMutualRelationRequirement(2f, 3.5f)
                        .WithCallPoliceChance(0.08f).WithDependence(0.15f, 1.1f)
                        .WithAffinities(new[] { (def.Compat, p.Affinity) });
                    // Preferred properties are set only when there are some; null or empty leaves
                    // the builder's default.
                    if (p.Likes != null && p.Likes.Length > 0) cd.WithPreferredProperties(p.Likes);
                })
                .WithRelationshipDefaults(r =>
                    r.WithDelta(1f).SetUnlocked(false).SetUnlockType(NPCRelationship.UnlockType.DirectApproach)
                        .WithConnectionsById(others))
                .WithSchedule(plan => plan
                    .EnsureDealSignal()
                    .WalkTo(spots[0], 700).WalkTo(spots[1], 1130).WalkTo(spots[2], 1600).WalkTo(spots[0], 2030));
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // The builder only nudges the wardrobe values; Build() applies the clothing
            // we picked (coat, hat, shoes) on top, so make sure it runs.
            try { Appearance.Build(); } catch { }
            // The builder's own Enable() runs the bare preset schedule AFTER OnCreated, and was
            // undoing this; so it's enabled again once the builder has finished, which puts the
            // real day back. Idempotent.
            try { Schedule.Enable(); } catch { }
            // Added even when either call above threw, since both failures are swallowed.
            LabNpcs.Customers.Add(this);
        }
    }
}
