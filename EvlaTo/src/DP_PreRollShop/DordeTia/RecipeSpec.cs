/*
 * Plain data for one recipe: its inputs, the product or item it yields and how many, its duration
 * in minutes, and its quality.
 */
using System;
using System.Text.Json.Serialization;
using DP_PreRollShop.ZenroLix;
using S1API.Items;
using static DP_PreRollShop.DordeTia.LabHost;

namespace DP_PreRollShop.DordeTia
{
    internal sealed class RecipeSpec
    {
        public string Name;
        public string OutProduct;
        public string OutItem;
        public int OutQty = 1;
        public float Minutes = 60f;
        public string Note;
        public int Boost;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public InputSpec[] Inputs = Array.Empty<InputSpec>();
        public int Quality = 2;
    }
}
