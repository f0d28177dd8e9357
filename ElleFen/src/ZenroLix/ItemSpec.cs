using System;
using UnityEngine;

namespace ZenroLix
{
    /// <summary>
    /// Recipe for one standalone shop item: its listing, placement kind, model builders and, once built, its template.
    /// </summary>
    internal sealed class ItemSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public float Price;
        public PlaceKind Kind;
        public Func<GameObject> BuildModel;             // builds the item's model on demand
        /// <summary>
        /// IconModel is optional; it may be null.
        /// </summary>
        public Func<GameObject> IconModel;              // optional model to render the icon from
        public string[] Stores;                         // stores that sell it
        public bool NotSold;
        public bool SoldWithFyb;
        /// <summary>
        /// StackLimit defaults to 10 per stack. RotateStep defaults to 90, in degrees per rotation
        /// step.
        /// </summary>
        public int StackLimit = 10;
        public float RotateStep = 90f;
        public Color IconColor = Color.gray;
        public float FitLift;
        public Bounds? FitBounds;
        /// <summary>
        /// Template stays null until the item has been built.
        /// </summary>
        public GameObject Template;   // set after build
    }
}
