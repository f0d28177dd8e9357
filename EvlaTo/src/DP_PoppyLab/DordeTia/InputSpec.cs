using System;
using HarmonyLib;
using MelonLoader;
using S1API.Entities;
using S1API.Internal.Utils;
using S1API.Items;
using S1API.Map;
using S1API.Products;
using HarmonyPriority = HarmonyLib.Priority;
using UnityEngine;
using DP_PoppyLab.ZenroLix;

namespace DP_PoppyLab.DordeTia;

// One thing a station needs, by item or by product, one of a kind or any kind of one drug type.
internal sealed class InputSpec
{
    /// <summary>
    /// LabBalance checks Item, then Product, then AnyOfType; the first one set decides the price.
    /// </summary>
    public string Item;
    public string Product;
    public bool AnyOfType;
    /// <summary>
    /// Null falls back to the lab's InputType.
    /// </summary>
    public DrugType? Type;
    public string Label;       // shown on the machine panel
    /// <summary>
    /// Values below 1 are priced as 1.
    /// </summary>
    public int Qty = 1;
}
