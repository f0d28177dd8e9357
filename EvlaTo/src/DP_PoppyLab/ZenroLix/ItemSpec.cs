/*
 * Holds the data for one placeable item, with defaults of a 10-item stack, 90-degree rotation
 * steps and a gray icon colour.
 */
using System;
using UnityEngine;

namespace DP_PoppyLab.ZenroLix
{
    /// <summary>One placeable item: its shop listing, its models and its placement settings.</summary>
    internal sealed class ItemSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public float Price;
        public PlaceKind Kind;
        public Func<GameObject> BuildModel;
        public Func<GameObject> IconModel;
        public int StackLimit = 10;
        public float RotateStep = 90f;
        public Color IconColor = Color.gray;
        public string[] Stores;
        public bool NotSold;
        public bool SoldWithFyb;

        public float FitLift;
        /// <summary>
        /// Nullable, so missing fit bounds can be told apart from an empty Bounds.
        /// </summary>
        public Bounds? FitBounds;
        public GameObject Template;
    }
}
