/*
 * Describes one recipe: its inputs, the product or item it makes and how many, plus its time in
 * minutes (60 by default) and its quality.
 */
using System;

namespace DP_LsdLab.DordeTia
{
    internal sealed class RecipeSpec
    {
        public string Name;
        public string Note;
        public string OutProduct;
        public string OutItem;
        public int Boost;
        public InputSpec[] Inputs = Array.Empty<InputSpec>();
        public int OutQty = 1;
        public float Minutes = 60f;
        public int Quality = 2;
    }
}
