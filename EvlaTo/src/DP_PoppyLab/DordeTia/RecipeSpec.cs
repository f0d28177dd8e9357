using System;
using Il2CppScheduleOne;

namespace DP_PoppyLab.DordeTia;

internal sealed class RecipeSpec
{
    public string Name;
    public string Note;
    public string OutProduct;                 // output: another product key (mix)
    public string OutItem;                    // or output: a plain item id (cut)
    public InputSpec[] Inputs = Array.Empty<InputSpec>();
    public int OutQty = 1;
    public float Minutes = 60f;
    public int Boost;                         // mix: added effect count
    /// <summary>
    /// Kept as the EQuality value cast to int, so cast it back to EQuality before use. The default
    /// is Standard.
    /// </summary>
    public int Quality = (int)Il2CppScheduleOne.ItemFramework.EQuality.Standard; // inputs & result (Standard/Premium/Heavenly)
}
