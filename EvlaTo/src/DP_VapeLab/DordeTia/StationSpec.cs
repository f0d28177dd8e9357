using UnityEngine;

namespace DP_VapeLab.DordeTia;

// A station the pack adds: its shop entry and model, the model parts that
// spin, bob or slide while it works, its lamp, tray and busy parts, and the
// recipes it makes.
internal sealed class StationSpec
{
    public string Id;
    public string Name;
    public string Description;
    public string Model;
    public float Price;
    public string[] Spin;
    public string[] Bob;
    public string[] Slide;
    public string Lamp;
    public string Tray;
    public string Busy;
    /// <summary>
    /// Defaults: Verb is "Working", Recipes is an empty array rather than null, and Box is 1.2 by 1
    /// by 0.7.
    /// </summary>
    public string Verb = "Working";
    public RecipeSpec[] Recipes = System.Array.Empty<RecipeSpec>();
    public Vector3 Box = new(1.2f, 1f, 0.7f);
}
