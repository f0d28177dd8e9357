using System;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    // One kind of item the lab makes.
    internal sealed class ItemDef
    {
        /// <summary>
        /// Looked up without regard to case, so ids must differ by more than case.
        /// </summary>
        public string Id;
        public string Name;
        public string Description;
        public int Stack = 20;
        public Color Color = Color.gray;
        public float Scale = 1f;
        public int IconCopies = 1;
        public System.Nullable<Vector3> IconTilt;   // folded into the icon render, in degrees
        public float Price;              // 0 counts as no value when recipe times are set
        // A model from the mod's folder, or null.
        public string Model;
        public System.Nullable<Color> Tint;
    }
}
