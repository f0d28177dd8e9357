/*
 * Plain data for one packaging item; unset fields default to the jar template, a price of 3 and a
 * near-black tint.
 */
using UnityEngine;
using Color = UnityEngine.Color;

namespace DP_AngelDustLab.DordeTia
{
    internal sealed class PackSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public string Model;
        public string Template = "jar";
        public float Price = 3f;
        public Color Tint = new Color(0.10f, 0.10f, 0.12f);

    }
}
