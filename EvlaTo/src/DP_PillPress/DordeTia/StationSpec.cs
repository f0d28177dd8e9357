using UnityEngine;

namespace DP_PillPress.DordeTia;

/// <summary>
/// One equipment item of a lab: its model in a GLB, its recipes, and the named parts of the
/// model that move or light up while the station works.
/// </summary>
internal sealed class StationSpec
{
    public string Id, Name, Description, Model;
    public float Price;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public RecipeSpec[] Recipes = System.Array.Empty<RecipeSpec>();

    // the word shown for the station's work
    public string Verb = "Working";
    public string Busy;        // nameplate while its cycle runs

    // the station's moving parts and ends, by node name in the GLB
    public string[] Spin, Bob, Slide;   // working turns / nods / travels
    public string Lamp;                 // glows while its cycle runs
    public string Tray;                 // the container the ingredients tumble out of
    public Vector3 Box = new(1.2f, 1f, 0.7f);
}
