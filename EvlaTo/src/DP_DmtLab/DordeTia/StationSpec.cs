namespace DP_DmtLab.DordeTia;

/// A lab worktop: what it looks like, what it costs, how it runs and what it makes.
internal sealed class StationSpec
{
    public string Id;
    public string Name;
    public string Description;
    public string Model;
    public Vector3 Box = new(1.2f, 1f, 0.7f);
    public float Price;
    public string[] Spin;
    public string[] Bob;
    public string[] Slide;
    public string Lamp;
    public string Tray;
    public string Busy;
    public string Verb = "Working";
    /// <summary>
    /// Empty rather than null, so a worktop with no recipes can still be looped over.
    /// </summary>
    public RecipeSpec[] Recipes = Array.Empty<RecipeSpec>();
}
