using System;

namespace DP_EdiblesKitchen.DordeTia
{
    // One lab recipe. Inputs may mix stock and own products; OutItem, when set, makes loose units.
    internal sealed class RecipeSpec
    {
        public string Name, Note;
        public string OutProduct;
        public string OutItem;
        /// <summary>
        /// One unit by default. Inputs defaults to empty, never null.
        /// </summary>
        public int OutQty = 1;
        public InputSpec[] Inputs = Array.Empty<InputSpec>();
        public float Minutes = 60f;
        public int Quality = 2;
        public int Boost;
    }
}
