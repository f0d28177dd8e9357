using UnityEngine;

namespace DP_EdiblesKitchen.DordeTia
{
    // One lab's own packaging item. Template is which stock packaging the item is made from.
    internal sealed class PackSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public string Model;
        /// <summary>
        /// Unless set, the item is built from the stock jar and costs 3.
        /// </summary>
        public string Template = "jar";
        public float Price = 3f;
        public Color Tint = new Color(0.1f, 0.1f, 0.12f);
    }
}
