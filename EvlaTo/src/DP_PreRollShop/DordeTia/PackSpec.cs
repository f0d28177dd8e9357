/*
 * Holds one packaging item's settings, defaulting to the jar template, a price of 3 and a
 * near-black tint.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using UnityEngine;

namespace DP_PreRollShop.DordeTia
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
