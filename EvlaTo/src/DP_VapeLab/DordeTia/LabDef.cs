/*
 * Holds the data for one lab, with case-insensitive lookups by key or ID. LabBalance reads its
 * prices and quantities to set recipe times, and LabCustomerNpc builds each customer from
 * Customers and Region. InputSpec and ItemDef are plain records held in a LabDef.
 */
using System;
using System.Collections.Generic;
using S1API.Map;
using S1API.Products;
using UnityEngine;

namespace DP_VapeLab.DordeTia;

/// <summary>
/// What a whole production laboratory is made of: its names, its products, its items, its stations
/// (with their recipes), its supplier, its stash and its customers.
/// </summary>
internal sealed class LabDef
{
    public string Title;
    public string Folder;
    public string Prefix;
    public string Ns;
    public string Short;

    public Color Accent = new(0.20f, 0.75f, 0.8f);

    public string KindName;

    public S1API.Products.DrugType Compat;
    public S1API.Products.DrugType InputType;

    /// <summary>
    /// A new lab reads its input as "weed" and sits in Westville unless these are set.
    /// </summary>
    public string InputName = "weed";
    public string Template;

    public Region Region = Region.Westville;
    public PackSpec? Pack;
    public PersonSpec? Supplier;
    public string? SupplierIntro;
    public string? SupplierHint;
    public string? StashDrop;
    public string? OldStashDrop;
    public string? StashText;
    public int DevRow;

    public Action<ProductSpec, GameObject>? Decorate;

    /// <summary>
    /// The arrays start empty rather than null, so the loops over them here and in LabBalance need
    /// no null check.
    /// </summary>
    public ProductSpec[] Products = Array.Empty<ProductSpec>();
    public ItemDef[] Items = Array.Empty<ItemDef>();
    public StationSpec[] Stations = Array.Empty<StationSpec>();
    /// <summary>
    /// A customer's position here is its Index in LabCustomerNpc.
    /// </summary>
    public PersonSpec[] Customers = Array.Empty<PersonSpec>();
    public float PriceMultiplier = 1f;
    public KeyCode DevKey = KeyCode.Comma;

    /// <summary>
    /// Linear search by Key without case; the first match wins, and null when none.
    /// </summary>
    public ProductSpec? Product(string key)
    {
        foreach (ProductSpec p in Products)
            if (string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
                return p;
        return null;
    }

    /// <summary>
    /// Looks items up by Id the same way.
    /// </summary>
    public ItemDef? Item(string id)
    {
        foreach (ItemDef i in Items)
            if (string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase))
                return i;
        return null;
    }

    public StationSpec? Station(string id)
    {
        foreach (StationSpec s in Stations)
            if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                return s;
        return null;
    }

    /// <summary>
    /// Is this one of OUR product definitions?
    /// </summary>
    public bool IsOurs(string? productId)
    {
        // Matches on Id, not on the Key that Product uses; null or empty is never ours.
        if (string.IsNullOrEmpty(productId))
            return false;
        foreach (var p in Products)
            if (string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}

/// <summary>
/// One input of a recipe: one of our items or products and how many, or any product of a type.
/// </summary>
internal sealed class InputSpec
{
    /// <summary>
    /// LabBalance reads these in order: Item, then Product, then AnyOfType.
    /// </summary>
    public string? Item;       // an item definition id of ours
    public string? Product;    // one of our products, by key
    public bool AnyOfType;     // any product of Type
    public string Label;
    /// <summary>
    /// When null, LabBalance uses the lab's InputType.
    /// </summary>
    public DrugType? Type;
    /// <summary>
    /// LabBalance counts values below 1 as 1.
    /// </summary>
    public int Qty = 1;
}

/// <summary>
/// One loadable item: how the game prints it, what it sells for, what it stacks to, its colour and its
/// tile.
/// </summary>
internal sealed class ItemDef
{
    public string Id;
    public string Name;
    public int Stack = 20;
    public string Description;
    /// <summary>
    /// LabBalance uses this value both when the item is a recipe's output and when it is an input.
    /// </summary>
    public float Price;

    public Color Color = Color.gray;
    public float Scale = 1f;
    public string Model;
    public Color? Tint;

    public Vector3? IconTilt;
    public int IconCopies = 1;
}
