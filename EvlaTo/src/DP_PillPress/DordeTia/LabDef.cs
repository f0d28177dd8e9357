using System;
using S1API.Map;
using S1API.Products;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    // Everything a lab is built from: its products, items, stations and people.
    internal sealed class LabDef
    {
        public string Title;
        public string Folder;          // its asset folder
        public Color Accent = new Color(0.20f, 0.75f, 0.80f);

        public string Prefix;
        public string Ns;
        public string Short;
        public string KindName;
        public DrugType Compat;        // the drug kind its customers buy
        public string InputName = "weed";   // what its uses are called
        public DrugType InputType;     // the kind an any-of-type input defaults to
        public Region Region = Region.Westville;
        public string Template;
        public PackSpec Pack;

        /// <summary>
        /// Empty arrays rather than null, so lookups and loops run over nothing.
        /// </summary>
        public ProductSpec[] Products = Array.Empty<ProductSpec>();
        public ItemDef[] Items = Array.Empty<ItemDef>();
        public StationSpec[] Stations = Array.Empty<StationSpec>();
        public PersonSpec[] Customers = Array.Empty<PersonSpec>();
        public PersonSpec Supplier;
        public string SupplierIntro;   // their first line, once it's met
        public string SupplierHint;    // their line while they're still to come by

        // A dead drop by name; DeadDrops turns it into the game's guid.
        public string StashDrop;
        public string OldStashDrop;
        public string StashText;
        public int DevRow;

        // An extra step run over each finished product's object. Null leaves
        // it as built.
        public Action<ProductSpec, GameObject> Decorate;

        // Scales the lab's prices; 1 leaves them as set.
        public float PriceMultiplier = 1f;

        /// <summary>
        /// Case-insensitive, first match wins, null when none.
        /// </summary>
        public ProductSpec Product(string key)
        {
            foreach (var p in Products) if (string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }
        public ItemDef Item(string id)
        {
            foreach (var i in Items) if (string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)) return i;
            return null;
        }
        public StationSpec Station(string id)
        {
            foreach (var s in Stations) if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
        // Whether a product id is one of this lab's products.
        public bool IsOurs(string productId)
        {
            // Null or empty is never ours.
            if (string.IsNullOrEmpty(productId)) return false;
            foreach (var p in Products)
                if (string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public KeyCode DevKey = KeyCode.Comma;
    }
}
