/*
 * Holds one input's item or product, type filter, label and quantity.
 */
using S1API.Products;

namespace DordeTia;

internal sealed class InputSpec
{
    public string Item;
    public string Product;
    public bool AnyOfType;
    public DrugType? Type;
    public string Label;
    public int Qty = 1;
}
