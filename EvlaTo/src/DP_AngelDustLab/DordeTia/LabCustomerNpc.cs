/*
 * Builds one lab customer NPC from the lab definition's customer entry chosen by the subclass's
 * Index. It sets identity, looks, spending and order habits, an affinity for the line's compatible
 * drug, a relationship locked until a recommendation with links to every other lab customer, and a
 * looping daily walk. After creation it builds the appearance, enables the schedule and adds
 * itself to LabNpcs.Customers.
 */
using MelonLoader;
using S1API.Entities;
using S1API.Entities.Customer;
using S1API.Entities.Relation;
using S1API.Entities.Schedule;
using S1API.Map;
using S1API.Products;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace DP_AngelDustLab.DordeTia
{
    /// <summary>
    /// A customer of the lab's line, built from its entry in the lab's customer list: identity, looks, spending,
    /// an affinity for the line's base drug, connections to the other customers, and a daily walk between three spots.
    /// </summary>
    public abstract class LabCustomerNpc : NPC
    {
        /// <summary>Which of the lab's customers this is.</summary>
        protected abstract int Index { get; }

        public override bool IsPhysical => true;
        public override bool IsCustomer => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            // Index must be a valid position in def.Customers. LabNpcs.Spots must return at least
            // three spots, because the schedule uses spots[0] to spots[2].
            var def = LabHost.Def; var cu = def.Customers[Index];
            var spots = LabNpcs.Spots(def.Region, Index);
            var others = new List<string>();
            // Other entries are matched by reference, so every other entry is linked, even one
            // with the same Id.
            foreach (var o in def.Customers) if (!ReferenceEquals(o, cu)) others.Add(o.Id);

            b.WithIdentity(cu.Id, cu.First, cu.Last)
             .WithAppearanceDefaults(av => LabNpcs.Dress(av, cu))
             .WithSpawnPosition(spots[0]).WithRegion(def.Region)
             .EnsureCustomer()
             .WithCustomerDefaults(cd => {
                // Spending, order counts, order day and time, standards and liked properties come
                // from the entry. The police-call chance, dependence range and mutual-relation
                // requirement are the same for every lab customer.
                cd.WithSpending(cu.MinSpend, cu.MaxSpend).WithOrdersPerWeek(cu.MinOrders, cu.MaxOrders).WithPreferredOrderDay(cu.OrderDay).WithOrderTime(cu.OrderTime)
                  .WithStandards(cu.Standards).AllowDirectApproach(true).GuaranteeFirstSample(true).WithMutualRelationRequirement(2.0f, 3.5f).WithCallPoliceChance(0.08f).WithDependence(0.15f, 1.1f)
                  .WithAffinities(new (DrugType, float)[] { (def.Compat, cu.Affinity) });
                if (cu.Likes != null && cu.Likes.Length > 0) cd.WithPreferredProperties(cu.Likes);
             })
             .WithRelationshipDefaults(r => {
                // The customer starts locked and unlocks by recommendation from the connected
                // customers.
                r.WithDelta(1.0f).SetUnlocked(false).SetUnlockType(NPCRelationship.UnlockType.Recommendation).WithConnectionsById(others);
             })
             .WithSchedule(plan => {
                // The walk goes from spots[0] to spots[1] and spots[2], then back to spots[0], so
                // each day ends where it began.
                plan.EnsureDealSignal().WalkTo(spots[0], 700, true).WalkTo(spots[1], 1130, true).WalkTo(spots[2], 1600, true).WalkTo(spots[0], 2030, true);
             });
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // Failures in building the appearance or enabling the schedule are swallowed, so the
            // NPC is still added to LabNpcs.Customers.
            try { Appearance.Build(); } catch { }
            try { Schedule.Enable(); } catch { }
            LabNpcs.Customers.Add(this);
        }
    }
}
