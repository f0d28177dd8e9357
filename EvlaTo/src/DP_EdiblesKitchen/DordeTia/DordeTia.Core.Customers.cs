/*
 * Defines the data a lab is built from and the customer NPCs it spawns. InputSpec and ItemDef are
 * plain records that recipe specs and LabDef hold. LabDef finds its products, items and stations
 * by key or id. LabCustomerNpc reads LabHost.Def while its prefab is configured and takes its
 * PersonSpec and walking spots by Index. From these it builds identity, look, customer spending
 * and standards, relationship links and a daily walking round. Once created it builds its
 * appearance, enables its schedule and adds itself to LabNpcs.Customers.
 */
using System;
using System.Collections.Generic;
using S1API.Entities;
using S1API.Map;
using S1API.Products;
using UnityEngine;

#pragma warning disable CS8618
namespace DP_EdiblesKitchen.DordeTia
{
    /// <summary>
    /// One recipe input. LabBalance reads Item first, then Product, then AnyOfType, where Type
    /// falls back to the lab's InputType, so only the first of these that is set counts; Label is
    /// not read in this file.
    /// </summary>
    internal sealed class InputSpec
    {
        public string Item;
        public string Product;
        public bool AnyOfType;
        public DrugType? Type;
        public string Label;
        /// <summary>
        /// LabBalance treats any Qty below 1 as 1 when it prices inputs.
        /// </summary>
        public int Qty = 1;
    }

    /// <summary>
    /// Price is what LabBalance multiplies by recipe quantities to value a recipe's output or its
    /// inputs.
    /// </summary>
    internal sealed class ItemDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string Model;
        public float Price;
        public Color? Tint;
        public Vector3? IconTilt;
        public int Stack = 20;
        public Color Color = Color.gray;
        public float Scale = 1f;
        public int IconCopies = 1;
    }

    // A lab's customer: walks a three-spot round in the lab's region and orders the lab's kind of product.
    public abstract class LabCustomerNpc : NPC
    {
        /// <summary>
        /// Selects both this customer's PersonSpec in LabHost.Def.Customers and its walking spots,
        /// so it must be a valid index into Customers, and LabNpcs.Spots must give at least three
        /// spots for it.
        /// </summary>
        protected abstract int Index { get; }

        public override bool IsPhysical => true;

        public override bool IsCustomer => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            LabDef d = LabHost.Def;
            PersonSpec p = d.Customers[Index];
            Vector3[] spots = LabNpcs.Spots(d.Region, Index);
            // The ids of every other customer of the lab become this NPC's relationship
            // connections; the match is by reference, so a second spec with the same Id is still
            // listed.
            var others = new List<string>();
            foreach (PersonSpec other in d.Customers)
            {
                if (!ReferenceEquals(other, p))
                    others.Add(other.Id);
            }
            b.WithIdentity(p.Id, p.First, p.Last)
                .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
                .WithSpawnPosition(spots[0])
                .WithRegion(d.Region)
                .EnsureCustomer()
                .WithCustomerDefaults(cd =>
                {
                    // Relation requirement, police chance and dependence are the same for every
                    // lab customer; spending, orders, day, time, standards, affinity and likes
                    // come from the spec.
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
                    // Preferred properties are set only when the spec lists some; null or empty
                    // Likes leaves the builder's default.
                    if (p.Likes != null && p.Likes.Length != 0)
                        cd.WithPreferredProperties(p.Likes);
                })
                .WithRelationshipDefaults(r => r.WithDelta(1f)
                    .SetUnlocked(false)
                    .SetUnlockType(NPCRelationship.UnlockType.Recommendation)
                    .WithConnectionsById(others))
                .WithSchedule(plan => plan.EnsureDealSignal()
                    .WalkTo(spots[0], 700, true, 1f, false, null, null)
                    .WalkTo(spots[1], 1130, true, 1f, false, null, null)
                    .WalkTo(spots[2], 1600, true, 1f, false, null, null)
                    .WalkTo(spots[0], 2030, true, 1f, false, null, null));
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // Each step has its own try, so a failing appearance build does not stop the schedule
            // from being enabled, and neither failure stops the NPC from being added to
            // LabNpcs.Customers.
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

    // Everything one lab is made of.
    internal sealed class LabDef
    {
        public string Title;
        public string Folder;
        public string Prefix;
        public string Ns;
        public string Short;
        public string KindName;
        public DrugType Compat;
        public DrugType InputType;
        public string Template;
        public PackSpec Pack;
        public PersonSpec Supplier;
        public string SupplierIntro;
        public string SupplierHint;
        public string StashDrop;
        public string OldStashDrop;
        public string StashText;
        public int DevRow;
        public Action<ProductSpec, GameObject> Decorate;
        public Color Accent = new Color(0.2f, 0.75f, 0.8f);
        public string InputName = "weed";
        public Region Region = Region.Westville;
        public ProductSpec[] Products = Array.Empty<ProductSpec>();
        public ItemDef[] Items = Array.Empty<ItemDef>();
        public StationSpec[] Stations = Array.Empty<StationSpec>();
        public PersonSpec[] Customers = Array.Empty<PersonSpec>();
        public float PriceMultiplier = 1f;
        public KeyCode DevKey = KeyCode.Comma;

        /// <summary>
        /// This lookup and the two below it match case-insensitively, return the first match in
        /// array order, and return null when nothing matches.
        /// </summary>
        public ProductSpec Product(string key)
        {
            foreach (ProductSpec product in Products)
            {
                if (string.Equals(product.Key, key, StringComparison.OrdinalIgnoreCase))
                    return product;
            }
            return null;
        }

        public ItemDef Item(string id)
        {
            foreach (ItemDef item in Items)
            {
                if (string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        public StationSpec Station(string id)
        {
            foreach (StationSpec station in Stations)
            {
                if (string.Equals(station.Id, id, StringComparison.OrdinalIgnoreCase))
                    return station;
            }
            return null;
        }

        /// <summary>
        /// Matches against the product Id rather than the Key that Product uses; null or empty ids
        /// are never counted as ours.
        /// </summary>
        public bool IsOurs(string productId)
        {
            if (string.IsNullOrEmpty(productId))
                return false;
            foreach (ProductSpec product in Products)
            {
                if (string.Equals(product.Id, productId, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
