using System;
using UnityEngine;

// One shelf item.

namespace DP_VapeLab.ZenroLix;

internal sealed class ItemSpec
{
    public string Id;                       // suffix only, e.g. "heavy_valve"
    public string Name;
    public string Description;
    public float Price;
    public PlaceKind Kind;

    public Func<GameObject> BuildModel;     // factory, called per placed copy
    public Func<GameObject> IconModel;      // if set, the icon is this model instead
    public string[] Stores;                 // null falls back to Kit.Stores
    public bool NotSold;                    // load and place it, but no shelf
    public bool SoldWithFyb;
    public float FitLift;

    /// <summary>
    /// The angle in degrees for each rotate press; the default of 90 gives four facings.
    /// </summary>
    public float RotateStep = 90f;

    public Bounds? FitBounds;

    public GameObject Template;
    public int StackLimit = 10;
    public Color IconColor = Color.gray;
}
