using System;
using S1API.Products;

namespace DP_PillPress.DordeTia
{
    // One ingredient line of a recipe.
    internal sealed class InputSpec
    {
        // An item by id, or one of the lab's products by key.
        public string Item;
        /// <summary>
        /// Item is checked before Product, and Product before AnyOfType, so only the first one set
        /// counts.
        /// </summary>
        public string Product;
        // Any product of Type, or of the lab's input type when Type is unset.
        public bool AnyOfType;
        public System.Nullable<DrugType> Type;
        public string Label;
        /// <summary>
        /// Below 1 is priced as 1.
        /// </summary>
        public int Qty = 1;
    }
}
