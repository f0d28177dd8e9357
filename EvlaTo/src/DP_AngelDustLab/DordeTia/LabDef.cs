using System;
using S1API.Products;
using S1API.Map;
using UnityEngine;

namespace DP_AngelDustLab.DordeTia
{
    /// <summary>
    /// Everything one lab line defines on top of an existing <see cref="DrugType"/>: its products, items, stations,
    /// customers and supplier.
    /// </summary>
    internal sealed class LabDef
    {
        public string Title;                  // shown in log lines
        public string Folder;
        public string Prefix;
        public string Ns;
        public string Short;
        public string KindName;               // the product's display name
        public Color Accent = new Color(0.20f, 0.75f, 0.80f);
        public DrugType Compat;               // the existing drug this line's customers have an affinity for
        public DrugType InputType;            // the kind an any-of-kind ingredient falls back to
        public string InputName = "weed";
        public string Template;
        public Region Region = Region.Westville;
        public PackSpec Pack;
        public ProductSpec[] Products = Array.Empty<ProductSpec>();
        public ItemDef[] Items = Array.Empty<ItemDef>();
        public StationSpec[] Stations = Array.Empty<StationSpec>();
        public PersonSpec[] Customers = Array.Empty<PersonSpec>();
        public float PriceMultiplier = 1f;
        public int DevRow;
        public PersonSpec Supplier;
        public string SupplierIntro;
        public string SupplierHint;
        public string StashDrop;
        public string OldStashDrop;
        public string StashText;
        public KeyCode DevKey = KeyCode.Comma;
        public Action<ProductSpec, GameObject> Decorate;

        /// <summary>
        /// Lookups ignore case, return the first match, and give null when nothing matches.
        /// LabBalance prices a null as 0.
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
        /// <summary>Whether a product id is one of this line's own.</summary>
        public bool IsOurs(string productId)
        {
            // Matches on Id, while Product looks up by Key.
            if (string.IsNullOrEmpty(productId)) return false;
            foreach (var p in Products) if (string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
