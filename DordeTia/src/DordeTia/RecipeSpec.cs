/*
 * Describes a recipe by value: its name and note, the product and item it outputs with amount,
 * boost and quality, how long it takes, and its inputs.
 */
using System;
using UnityEngine;

namespace DordeTia
{
    internal sealed class RecipeSpec
    {
        public string Name;                  // in an employee's Handling list
        public string Note;                  // fine print out on the bench
        public string OutProduct;            // FULL product id, e.g. "game:cocaine"
        public string OutItem;               // full item id, e.g. "game:cocaine"
        /// <summary>
        /// Defaults give one output item, 60 minutes, no inputs and Standard quality.
        /// </summary>
        public int OutQty = 1;
        public int Boost;
        public float Minutes = 60f;

        public InputSpec[] Inputs = Array.Empty<InputSpec>();

        // 0 Trash, 1 Poor, 2 Standard, 3 Premium, 4 Heavenly.
        public int Quality = 2;
    }
}
