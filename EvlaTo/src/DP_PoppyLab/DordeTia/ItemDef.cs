using UnityEngine;

namespace DP_PoppyLab.DordeTia;

// An item a lab adds to the game.
internal sealed class ItemDef
{
    public string Id;
    public string Name;
    public string Description;
    public int Stack = 20;
    public UnityEngine.Color Color = Color.gray;
    public float Scale = 1f;
    public string Model;      // a file in the lab's model folder
    /// <summary>
    /// LabBalance prices recipe inputs and outputs from this.
    /// </summary>
    public float Price;       // what it's worth
    public int IconCopies = 1;
    public Color? Tint;
    public Vector3? IconTilt;
}
