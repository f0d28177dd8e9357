/*
 * Two lab helpers. LabBalance lengthens a lab's recipe times so each recipe adds roughly a fixed
 * dollar value per in-game hour. LabCustomerNpc builds a customer NPC from the PersonSpec at its
 * Index in LabHost.Def: it sets his identity, buying terms, relationship links to the lab's other
 * customers and a daily walk between three spots. Once created, he registers himself in
 * LabNpcs.Customers.
 */
using System;
using System.Collections.Generic;
using S1API.Entities;
using S1API.Products;
using UnityEngine;
using DP_PreRollShop.ZenroLix;

namespace DP_PreRollShop.DordeTia
{
    // Sets recipe times so a station earns about the same value per in-game hour.
    internal static class LabBalance
    {
        public const float ValuePerHour = 160f;
        /// <summary>
        /// Set on the first call with a non-null definition. Every later call does nothing, even
        /// one with a different definition.
        /// </summary>
        private static bool _done;

        /// <summary>
        /// Per-unit cost used for inputs that accept any product of a type. Types not listed cost
        /// 50.
        /// </summary>
        private static float BaseValue(DrugType t)
        {
            switch (t)
            {
                case DrugType.Marijuana: return 38f;
                case DrugType.Methamphetamine: return 70f;
                case DrugType.Cocaine: return 150f;
                default: return 50f;
            }
        }

        public static void Apply(LabDef def)
        {
            if (_done || def == null) return;
            _done = true;
            int changed = 0;
            foreach (var station in def.Stations)
            {
                if (station?.Recipes == null) continue;
                foreach (var recipe in station.Recipes)
                {
                    if (recipe == null) continue;
                    // Output value is its price times OutQty. A product output is checked before
                    // an item output, and an unknown id prices as 0.
                    float value = 0f;
                    if (recipe.OutProduct != null) value = (def.Product(recipe.OutProduct)?.Price ?? 0f) * recipe.OutQty;
                    else if (recipe.OutItem != null) value = (def.Item(recipe.OutItem)?.Price ?? 0f) * recipe.OutQty;
                    // Recipes whose output has no price keep their time.
                    if (value <= 0f) continue;

                    float cost = 0f;
                    foreach (var input in recipe.Inputs)
                    {
                        if (input == null) continue;
                        int qty = Math.Max(1, input.Qty);
                        // Each input is costed by the first kind it names, in the order item,
                        // product, any-of-type.
                        if (input.Item != null) cost += (def.Item(input.Item)?.Price ?? 0f) * qty;
                        else if (input.Product != null) cost += (def.Product(input.Product)?.Price ?? 0f) * qty;
                        else if (input.AnyOfType) cost += BaseValue(input.Type ?? def.InputType) * qty;
                    }

                    // Minutes for the value added (at least a quarter of the output's), rounded up to 5.
                    float minutes = Mathf.Ceil(Mathf.Max(value * 0.25f, value - cost) / ValuePerHour * 60f / 5f) * 5f;
                    // Only ever lengthens. Example: value 200, cost 60 gives max(50, 140) = 140,
                    // and 140/160×60 = 52.5, which rounds up to 55 minutes; a recipe already at 60
                    // stays at 60.
                    if (minutes > recipe.Minutes)
                    {
                        recipe.Minutes = minutes;
                        changed++;
                    }
                }
            }
            if (changed > 0)
                Kit.Log?.Msg(def.Title + ": " + changed + " recipe time(s) set to the Drug Pack pace (about $" + ValuePerHour + " of value an in-game hour).");
        }
    }

    // A lab's customer, built from its PersonSpec in the lab's definition.
    public abstract class LabCustomerNpc : NPC
    {
        /// <summary>
        /// Position of this NPC's PersonSpec in LabHost.Def.Customers. It is also passed to
        /// LabNpcs.Spots.
        /// </summary>
        protected abstract int Index { get; }

        public override bool IsPhysical => true;
        public override bool IsCustomer => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var d = LabHost.Def;
            var p = d.Customers[Index];
            // Indexes 0 to 2 are used below, so the spots returned must hold at least three.
            var spots = LabNpcs.Spots(d.Region, Index);
            // Every other customer of the lab, compared by reference. The relationship links him
            // to all of them.
            var others = new List<string>();
            foreach (var e in d.Customers)
                if (!ReferenceEquals(e, p)) others.Add(e.Id);

            b.WithIdentity(p.Id, p.First, p.Last)
             .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
             .WithSpawnPosition(spots[0])
             .WithRegion(d.Region)
             .EnsureCustomer()
             .WithCustomerDefaults(cd =>
             {
                 // Spending, order counts, day, time and standards come from the PersonSpec. The
                 // remaining terms are the same for every lab customer. Affinity is set only for
                 // the lab's Compat type.
                 cd.WithSpending(p.MinSpend, p.MaxSpend)
                   .WithOrdersPerWeek(p.MinOrders, p.MaxOrders)
                   .WithPreferredOrderDay(p.OrderDay)
                   .WithOrderTime(p.OrderTime)
                   .WithStandards(p.Standards)
                   .AllowDirectApproach(true)
                   .GuaranteeFirstSample(true)
                   .WithMutualRelationRequirement(2f, 3.5f)
                   .WithCallPoliceChance(0.08f)
                   .WithDependence(0.15f, 1.1f)
                   .WithAffinities(new[] { (d.Compat, p.Affinity) });
                 // Preferred properties are set only when Likes has entries.
                 if (p.Likes != null && p.Likes.Length != 0) cd.WithPreferredProperties(p.Likes);
             })
             .WithRelationshipDefaults(r =>
             {
                 // He starts locked and is unlocked by approaching him directly.
                 r.WithDelta(1f)
                  .SetUnlocked(false)
                  .SetUnlockType(NPCRelationship.UnlockType.DirectApproach)
                  .WithConnectionsById(others);
             })
             .WithSchedule(plan =>
             {
                 // He walks from spot 0 to 1 to 2 and back to 0 at four set times, giving a loop
                 // that repeats daily.
                 plan.EnsureDealSignal()
                     .WalkTo(spots[0], 700, true, 1f, false, null, null)
                     .WalkTo(spots[1], 1130, true, 1f, false, null, null)
                     .WalkTo(spots[2], 1600, true, 1f, false, null, null)
                     .WalkTo(spots[0], 2030, true, 1f, false, null, null);
             });
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // Each call is guarded on its own, so a failing appearance build neither stops the
            // schedule nor stops registration.
            try { Appearance.Build(); } catch { }
            try { Schedule.Enable(); } catch { }
            LabNpcs.Customers.Add(this);
        }
    }
}
