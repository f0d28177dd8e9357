/*
 * Holds the whole description of one lab pack: titles and naming, drug types, region, supplier and
 * stash settings, and arrays of products, items, stations and customers. The lookups scan those
 * arrays, match ignoring case, return the first hit and give null when nothing matches.
 */
using System;
using S1API.Products;
using UnityEngine;
using S1API.Map;

namespace DP_DmtLab.DordeTia;

internal sealed class LabDef
{
    public string Title;
    public string Folder;
    public string Prefix;
    public string Ns;
    public string Short;
    public string KindName;
    public DrugType Compat;
    /// <summary>
    /// Drug type that LabBalance uses for inputs that accept any product of a type but name none.
    /// </summary>
    public DrugType InputType;
    public string Template;
    public string InputName = "weed";
    public Region Region = Region.Westville;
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

    /// <summary>
    /// Arrays start empty rather than null, so the lookups can loop over them without checks.
    /// </summary>
    public ProductSpec[] Products = Array.Empty<ProductSpec>();
    public ItemDef[] Items = Array.Empty<ItemDef>();
    public StationSpec[] Stations = Array.Empty<StationSpec>();
    public PersonSpec[] Customers = Array.Empty<PersonSpec>();

    public float PriceMultiplier = 1f;
    public KeyCode DevKey = KeyCode.Comma;

    /// <summary>
    /// Matches on Key, whereas IsOurs matches on Id.
    /// </summary>
    public ProductSpec Product(string key)
    {
        foreach (var p in Products)
            if (string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
                return p;
        return null;
    }

    public ItemDef Item(string id)
    {
        foreach (var i in Items)
            if (string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase))
                return i;
        return null;
    }

    public StationSpec Station(string id)
    {
        foreach (var s in Stations)
            if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                return s;
        return null;
    }

    /// <summary>Whether a listed product id belongs to this pack's family.</summary>
    public bool IsOurs(string productId)
    {
        // Null or empty ids never count as ours.
        if (string.IsNullOrEmpty(productId))
            return false;
        foreach (var p in Products)
            if (string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
