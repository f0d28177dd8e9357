using UnityEngine;
using S1API.Map;
using S1API.Products;
using DP_PoppyLab.ZenroLix;

namespace DP_PoppyLab.DordeTia;

// The parts that differ between one lab and the next: its titles, the input
// it was made for, its products, items, stations and customers.
internal sealed class LabDef
{
    public string Title;
    public string Folder;
    public string Prefix;
    public string Ns;
    public string Short;
    public string KindName;     // noun for the stations/recipes the player makes
    public Color Accent = new Color(.20f, .75f, .8f);
    public S1API.Map.Region Region = S1API.Map.Region.Westville;

    public DrugType Compat;     // NPC affinity for this lab's output
    /// <summary>
    /// Used when an any-of-type input leaves Type null.
    /// </summary>
    public DrugType InputType;  // default input type for recipes that take any of one type
    public string InputName = "weed";
    public string Template;     // lab-specific starter line
    public PackSpec Pack;
    public PersonSpec Supplier;
    public string SupplierIntro;
    public string SupplierHint;
    public string StashDrop;
    public string OldStashDrop;
    public string StashText;
    public int DevRow;
    public System.Action<ProductSpec, GameObject> Decorate;
    /// <summary>
    /// Arrays start empty rather than null, so lookups and loops over them need no null check.
    /// </summary>
    public ProductSpec[] Products = new ProductSpec[0];
    public ItemDef[] Items = new ItemDef[0];
    public StationSpec[] Stations = new StationSpec[0];
    public PersonSpec[] Customers = new PersonSpec[0];
    public float PriceMultiplier = 1f;
    public KeyCode DevKey = KeyCode.Comma;

    /// <summary>
    /// Case-insensitive; the first match wins, and null means none. This matches on Key, while
    /// IsOurs matches on Id.
    /// </summary>
    public ProductSpec Product(string key)
    {
        foreach (var p in Products)
            if (System.String.Equals(p.Key, key, System.StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }
    public ItemDef Item(string id)
    {
        foreach (var i in Items)
            if (System.String.Equals(i.Id, id, System.StringComparison.OrdinalIgnoreCase)) return i;
        return null;
    }

    public StationSpec Station(string id)
    {
        foreach (var s in Stations)
            if (System.String.Equals(s.Id, id, System.StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    public bool IsOurs(string productId)
    {
        // Null or empty ids are never ours.
        if (string.IsNullOrEmpty(productId)) return false;
        foreach (var p in Products)
            if (System.String.Equals(p.Id, productId, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
