/*
 * Plain data for one recipe: its inputs and output, producing one output over 60 minutes unless
 * set otherwise.
 */
using System;

namespace DP_DmtLab.DordeTia;

internal sealed class RecipeSpec
{
    public string Name, Note;
    public string OutProduct, OutItem;
    public int Boost;
    public InputSpec[] Inputs = Array.Empty<InputSpec>();
    public int OutQty = 1;
    public float Minutes = 60f;
    public int Quality = 2; // ItemFramework.EQuality.Standard
}
