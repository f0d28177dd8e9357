#nullable enable
using System;
using UnityEngine;

namespace DordeTia
{
    /// <summary>
    /// What one copy of the lab module is set up from. The tobacco, chem and cocaine installs
    /// all run the same code; everything that differs is in here (which station, what
    /// the products look like, who the customers are and what tier each product sits at).
    /// </summary>
    internal sealed class LabDef
    {
        public string Title = null!;          // "Drug Pack - tobacco"
        public string Folder = null!;         // mods\<folder>
        public string Prefix = null!;         // asset-bundle prefix
        public string Ns = null!;             // item-registry namespace for product ids
        public string Short = null!;          // "tobacco"
        public string KindName = null!;       // "tobacco product"
        public Color Accent = new Color(0.2f, 0.75f, 0.8f);
        public S1API.Products.DrugType Compat;
        public S1API.Products.DrugType InputType;
        public string InputName = "weed";  // shown in warnings when a station is empty
        public string Template = null!;       // product bundle to clone
        public PackSpec Pack = null!;
        public ProductSpec[] Products = Array.Empty<ProductSpec>();
        public ItemDef[] Items = Array.Empty<ItemDef>();
        public StationSpec[] Stations = Array.Empty<StationSpec>();
        public PersonSpec Supplier = null!;
        public PersonSpec[] Customers = Array.Empty<PersonSpec>();
        public string SupplierIntro = null!;
        public string SupplierHint = null!;
        public S1API.Map.Region Region = S1API.Map.Region.Westville;
        public string StashDrop = null!;      // the supplier's dead drop
        public string OldStashDrop = null!;   // where the stash used to be (old saves)
        public string StashText = null!;
        public KeyCode DevKey = KeyCode.Comma;
        /// <summary>
        /// How far ahead DevPlace puts this install's stations: each row is 2.3 units further out
        /// than row 0, so installs given different rows land apart.
        /// </summary>
        public int DevRow;
        public float PriceMultiplier = 1f;
        /// <summary>Optional: give the bag a picture of the packed product (called once it's built).</summary>
        public Action<ProductSpec, GameObject>? Decorate;
        /// <summary>Optional: the quality a finished batch comes out at, from its station and the batch's quality.</summary>
        public Func<LabStations.Station, int, int>? FinishQuality;

        /// <summary>
        /// Case-insensitive scan of Products by Key; with duplicate keys the first listed wins, and
        /// an unknown key gives null rather than throwing.
        /// </summary>
        public ProductSpec? Product(string key)
        {
            foreach (var p in Products)
                if (string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }
        /// <summary>
        /// Same rules as Product: case is ignored, the first match wins, and null comes back when
        /// the id isn't listed.
        /// </summary>
        public ItemDef? Item(string id)
        {
            foreach (var i in Items)
                if (string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)) return i;
            return null;
        }
        /// <summary>
        /// Same rules again; Holding uses a null result to tell another install's station from one
        /// of ours.
        /// </summary>
        public StationSpec? Station(string id)
        {
            foreach (var s in Stations)
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
        /// <summary>True for a product this install makes (bags and batches).</summary>
        public bool IsOurs(string? productId)
        {
            // Null or empty ids are never ours, so callers can pass a missing product id straight
            // through.
            if (string.IsNullOrEmpty(productId)) return false;
            // Matches on the registry Id, not the Key that Product() looks up.
            foreach (var p in Products)
                if (string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
