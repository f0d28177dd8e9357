using UnityEngine;

namespace DP_AngelDustLab.DordeTia
{
    /// <summary>One item this line adds: its id, shown name and text, model, look and stack size.</summary>
    internal sealed class ItemDef
    {
        /// <summary>
        /// Matched ignoring case by LabDef.Item. Price is read by LabBalance, where a missing item
        /// counts as worth 0.
        /// </summary>
        public string Id;
        public string Name;
        public string Description;
        public string Model;
        public Color Color = Color.gray;
        public float Scale = 1f;
        public int Stack = 20;
        public int IconCopies = 1;

        /// <summary>What one is worth, used when pacing recipes.</summary>
        public float Price;
        /// <summary>Optional icon tint and tilt; null keeps the defaults.</summary>
        public Color? Tint;
        public Vector3? IconTilt;
    }
}
