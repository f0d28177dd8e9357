/*
 * Builds a regular customer of the lab from LabHost.Def.Customers[Index], with each subclass
 * choosing its index. ConfigurePrefab sets their identity, look, spending and orders, and their
 * relationships. It also sets a daily walk over three spots from LabNpcs.Spots. OnCreated builds
 * the look, starts that walk and adds the NPC to LabNpcs.Customers.
 */
using System.Collections.Generic;
using S1API.Entities;
using S1API.Entities.Customer;
using S1API.Entities.Relation;
using S1API.Entities.Schedule;
using S1API.Map;
using S1API.Products;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    // A regular who buys the lab's drug. Who they are, their look and where
    // they walk come off LabHost.Def's customer at Index.
    public abstract class LabCustomerNpc : NPC
    {
        /// <summary>
        /// Must be a valid index into Def.Customers, or the lookups below throw.
        /// </summary>
        protected abstract int Index { get; }    // which of Def.Customers this is

        public override bool IsPhysical => true;
        public override bool IsCustomer => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var def = LabHost.Def;
            var me = def.Customers[Index];
            // At least three spots are needed, since indices 0 to 2 are used.
            var spots = LabNpcs.Spots(def.Region, Index);
            var others = new List<string>();
            // Compares by reference, so every other customer, and never this one, becomes a
            // connection.
            foreach (var c in def.Customers) if (!ReferenceEquals(c, me)) others.Add(c.Id);

            b.WithIdentity(me.Id, me.First, me.Last)
             .WithAppearanceDefaults(av => LabNpcs.Dress(av, me))
             .WithSpawnPosition(spots[0])
             .WithRegion(def.Region)
             .EnsureCustomer()
             .WithCustomerDefaults(cd =>
             {
                 cd.WithSpending(me.MinSpend, me.MaxSpend)
                   .WithOrdersPerWeek(me.MinOrders, me.MaxOrders)
                   .WithPreferredOrderDay(me.OrderDay)
                   .WithOrderTime(me.OrderTime)
                   .WithStandards(me.Standards)
                   .AllowDirectApproach(true)
                   .GuaranteeFirstSample(true)
                   .WithMutualRelationRequirement(2f, 3.5f)
                   .WithCallPoliceChance(0.08f)
                   .WithDependence(0.15f, 1.1f)
                   .WithAffinities(new[] { (def.Compat, me.Affinity) });
                 // Preferred properties are set only when Likes has entries.
                 if (me.Likes != null && me.Likes.Length > 0) cd.WithPreferredProperties(me.Likes);
             })
             .WithRelationshipDefaults(r =>
             {
                 // The relationship starts locked and opens by direct approach.
                 r.WithDelta(1.0f).SetUnlocked(false).SetUnlockType(NPCRelationship.UnlockType.DirectApproach)
                  .WithConnectionsById(others);
             })
             .WithSchedule(plan =>
             {
                 // The walk ends back at the first spot, which is also where the NPC spawns.
                 plan.EnsureDealSignal()
                     .WalkTo(spots[0], 700, allowSkip: true).WalkTo(spots[1], 1130, allowSkip: true)
                     .WalkTo(spots[2], 1600, allowSkip: true).WalkTo(spots[0], 2030, allowSkip: true);
             });
        }

        // Build the look and start the schedule once the object exists, then
        // register the customer.
        protected override void OnCreated()
        {
            base.OnCreated();
            // Each step's failure is swallowed, so the customer is still registered below.
            try { Appearance.Build(); } catch { }
            try { base.Schedule.Enable(); } catch { }
            LabNpcs.Customers.Add(this);
        }
    }
}
