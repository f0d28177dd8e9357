/*
 * Settings for one packaging item: id, display text, model, template (jar by default), price and
 * tint.
 */
using UnityEngine;

namespace DP_LsdLab.DordeTia
{
    internal sealed class PackSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public string Model;
        public string Template = "jar";
        public float Price = 3f;
        public Color Tint = new Color(0.1f, 0.1f, 0.12f);
    }
}
