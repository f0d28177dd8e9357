/*
 * Plain settings for one pack item. Unless set, a stack holds 20, the colour is grey, the scale is
 * 1 and there is one icon copy.
 */
using UnityEngine;

namespace DP_LsdLab.DordeTia;

/// <summary>One of a pack's items.</summary>
internal sealed class ItemDef
{
    public string Id;
    public string Name;
    public string Description;
    public string Model;
    public float Price;
    public Color? Tint;
    public Vector3? IconTilt;
    public int Stack = 20;
    public Color Color = Color.gray;
    public float Scale = 1f;
    public int IconCopies = 1;
}
