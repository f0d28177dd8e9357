/*
 * Plain data for one recipe: its inputs, the product or item it yields and how many, time, quality
 * and boost.
 */
using System;

namespace DP_AngelDustLab.DordeTia
{
    internal sealed class RecipeSpec
    {
        public string Name;
        public string Note;
        public InputSpec[] Inputs = Array.Empty<InputSpec>();
        public string OutProduct;
        public string OutItem;
        public int OutQty = 1;
        public float Minutes = 60f;
        public int Quality = 2;
        public int Boost;

    }
}
