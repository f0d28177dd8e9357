/*
 * One recipe input, checked in turn as a named item, a named product, or any product of a type.
 */
using System;
using UnityEngine;
using S1API.Products;

namespace DP_DmtLab.DordeTia;

internal sealed class InputSpec
{
    public string Item;
    public string Product;
    public bool AnyOfType;
    public DrugType? Type;
    public int Qty = 1;
    public string Label;
}
