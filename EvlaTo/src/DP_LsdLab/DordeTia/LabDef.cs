using System;
using S1API.Map;
using S1API.Products;
using UnityEngine;

namespace DP_LsdLab.DordeTia;

/// <summary>One lab, by what makes it different: what it makes, who buys it, where they are.</summary>
internal sealed class LabDef
{
    public string Title;
    public string Folder;
    public string Prefix;
    public string Ns;
    public string Short;
    public string KindName;

    public Color Accent = new(0.2f, 0.75f, 0.8f);

    /// <summary>The drug type the customers' affinity is for.</summary>
    public DrugType Compat;
    /// <summary>Which of the game's own drugs counts as an input, and what it is called.</summary>
    public DrugType InputType;
    public string InputName = "weed";

    public string Template;
    /// <summary>
    /// Customers are placed in this region and walk between its spots.
    /// </summary>
    public Region Region = Region.Westville;

    /// <summary>
    /// These default to empty rather than null. LabBalance loops over Stations without a null
    /// check.
    /// </summary>
    public ProductSpec[] Products = Array.Empty<ProductSpec>();
    public ItemDef[] Items = Array.Empty<ItemDef>();
    public StationSpec[] Stations = Array.Empty<StationSpec>();
    public PersonSpec[] Customers = Array.Empty<PersonSpec>();
    public PackSpec Pack;

    /// <summary>The pack's supplier and the lines that introduce him.</summary>
    public PersonSpec Supplier;
    public string SupplierIntro;
    public string SupplierHint;

    /// <summary>The stash drop for this pack, the one an older build used, and its text.</summary>
    public string StashDrop;
    public string OldStashDrop;
    public string StashText;

    public float PriceMultiplier = 1f;
    public int DevRow;

    /// <summary>An extra touch a pack gives one product's object. Null is none.</summary>
    public Action<ProductSpec, GameObject> Decorate;

    /// <summary>A product by its key, case-insensitive.</summary>
    public ProductSpec Product(string key) { foreach (var p in Products) if (string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) return p; return null; }
    /// <summary>
    /// Returns null if none matches. With duplicate IDs, the first one wins.
    /// </summary>
    public ItemDef Item(string id) { foreach (var d in Items) if (string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)) return d; return null; }
    public StationSpec Station(string id) { foreach (var s in Stations) if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s; return null; }
    /// <summary>
    /// Null or empty gives false. This matches products by Id, while Product matches by Key.
    /// </summary>
    public bool IsOurs(string productId)
    {
        if (string.IsNullOrEmpty(productId)) return false;
        foreach (var p in Products) if (string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>The DevKeys key. None turns it off.</summary>
    public KeyCode DevKey = KeyCode.Comma;
}
