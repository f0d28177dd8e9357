using System;
using UnityEngine;

namespace DP_PreRollShop.ZenroLix;
/// <summary>One item.</summary>
internal sealed class ItemSpec {
    /// <summary>No prefix. Saves and console commands use this, with the pack's prefix in front.</summary>
    public string Id;
    public string Name;
    public string Description;
    public float Price;

    public PlaceKind Kind;
    /// <summary>
    /// Default of 10 per stack.
    /// </summary>
    public int StackLimit = 10;
    public float RotateStep = 90f;            // degrees per R press on a ghost; 0 turns it off

    /// <summary>Builds the in-world model.</summary>
    public Func<GameObject> BuildModel;
    /// <summary>Builds the model the store icon is rendered from.</summary>
    public Func<GameObject> IconModel;
    public Color IconColor = Color.gray;      // behind the icon, in case the shape has no backing

    /// <summary>Sell plain items here. Empty uses Kit.Stores.</summary>
    public string[] Stores;
    public bool NotSold;
    /// <summary>Sold when Fortify Your Base is linked.</summary>
    public bool SoldWithFyb;

    public float FitLift;
    /// <summary>
    /// Null means no bounds are given.
    /// </summary>
    public Bounds? FitBounds;

    /// <summary>Prebuilt prefab. Null means generated from the model.</summary>
    public GameObject Template;
}
