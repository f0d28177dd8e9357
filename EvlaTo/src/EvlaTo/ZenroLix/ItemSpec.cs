using System;
using UnityEngine;

namespace EvlaTo.ZenroLix;

/// <summary>
/// One thing a player can buy and place in their operation.
/// </summary>
internal sealed class ItemSpec
{
    public string Id;             // short name
    public string Name;
    public string Description;
    public float Price;           // list price, before the host's multiplier
    public PlaceKind Kind;
    // A root for everything this model needs -- its renderers and this item's own components.
    public Func<GameObject> BuildModel;
    public Func<GameObject> IconModel;   // if the shop icon needs a different shape; else BuildModel
    public string[] Stores;
    public bool NotSold;      // for sale nowhere at all
    public bool SoldWithFyb;  // in the stores only through Fortify
    /// <summary>
    /// Field initializers give every spec a gray icon tint, a stack limit of 10 and 90-degree turns
    /// unless the host sets them.
    /// </summary>
    public Color IconColor = Color.gray;
    public int StackLimit = 10;
    public float RotateStep = 90f;       // degrees per key press, for rotatable items

    // How to fit a stock model to read as this item -- see Placement.Fit.
    public float FitLift;
    /// <summary>
    /// Nullable, so leaving it unset is distinct from an empty Bounds at the origin.
    /// </summary>
    public Bounds? FitBounds;

    // The stock game object this spec's model was copied from.
    public GameObject Template;
}
