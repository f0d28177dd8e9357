using S1API.Products;

namespace DP_AngelDustLab.DordeTia
{
    /// <summary>One ingredient of one recipe: an item by its id, a product by its key, or any product of a kind.</summary>
    internal sealed class InputSpec
    {
        /// <summary>
        /// When pacing recipes only one of Item, Product or AnyOfType counts, checked in that
        /// order.
        /// </summary>
        public string Item;           // an item, by its id
        public string Product;        // a product of this line, by its key
        public bool AnyOfType;        // any product of one kind (defaults to the lab's own)
        public DrugType? Type;        // which kind, if not that one
        public string Label;          // a worded ingredient line
        /// <summary>
        /// LabBalance counts anything below 1 as 1.
        /// </summary>
        public int Qty = 1;
    }
}
