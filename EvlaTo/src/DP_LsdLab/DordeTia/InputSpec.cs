using S1API.Products;

namespace DP_LsdLab.DordeTia;

/// <summary>One input of a recipe: an item, a product, or any product of a drug type.</summary>
internal sealed class InputSpec
{
    public string Item;
    public string Product;
    public bool AnyOfType;
    /// <summary>
    /// Null falls back to the lab's InputType when inputs are priced.
    /// </summary>
    public DrugType? Type;
    public string Label;
    public int Qty = 1;
}
