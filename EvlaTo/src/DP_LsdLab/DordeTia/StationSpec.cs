using System;
using UnityEngine;

namespace DP_LsdLab.DordeTia;

/// <summary>
/// One lab station's definition: its catalogue details, recipes, the model parts it animates
/// while working, and its box size.</summary>
internal sealed class StationSpec
{
    public string Id, Name, Description, Model;
    public float Price;
    public RecipeSpec[] Recipes = Array.Empty<RecipeSpec>();
    public string[] Spin, Bob, Slide;
    public string Lamp, Tray, Busy, Verb = "Working";
    /// <summary>
    /// Default box size: x 1.2, y 1, z 0.7 for specs that set none.
    /// </summary>
    public Vector3 Box = new(1.2f, 1f, 0.7f);
}
