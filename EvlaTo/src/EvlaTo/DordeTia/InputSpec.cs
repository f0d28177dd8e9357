/*
 * One recipe input, either an item, a product or any product of a type, with a quantity.
 */
namespace EvlaTo.DordeTia
{
    sealed class InputSpec
    {
        public string Item;
        public string Product;
        public bool AnyOfType;
        public S1API.Products.DrugType? Type;
        public string Label;
        public int Qty = 1;
    }
}
