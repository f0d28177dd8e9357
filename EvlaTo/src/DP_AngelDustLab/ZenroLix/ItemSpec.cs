using System;
using UnityEngine;
using Il2CppScheduleOne.Storage;

namespace DP_AngelDustLab.ZenroLix;

// What a player can buy and where it may go. Everything placeable or sellable in a
// mod is one of these.
internal sealed class ItemSpec
{
    public string Id;                                  // bare, e.g. "Tv"
    public string Name;                                // shop display name
    public string Description;
    public float Price;
    public PlaceKind Kind;

    // A fresh model per call.
    public Func<GameObject> BuildModel;

    // Shop thumbnail override.
    public Func<GameObject> IconModel;
    /// <summary>
    /// Defaults to 10 unless the spec sets another cap.
    /// </summary>
    public int StackLimit = 10;

    // Stores that carry this item, by exact name.
    public string[] Stores;

    public bool NotSold;

    public bool SoldWithFyb;

    // Each rotation in degrees. A shelf wants 90 so things line up square to the front edge.
    public float RotateStep = 90f;

    // Tint for the icon placeholder.
    public Color IconColor = Color.gray;

    // Lift the placed model by this much so it sits ON the top plane rather than
    // through it.
    public float FitLift;
    /// <summary>
    /// Null when no fit bounds are given.
    /// </summary>
    public Bounds? FitBounds;
    public GameObject Template;
}
