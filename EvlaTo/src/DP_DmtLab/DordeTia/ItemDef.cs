/*
 * Describes one custom item's identity, text, stack size, look and price; LabBalance reads Price
 * when valuing recipes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DP_DmtLab.DordeTia;

internal sealed class ItemDef
{
    public string Id;
    public string Name;
    public string Description;
    public int Stack = 20;
    public Color Color = Color.gray;
    public string Model;
    public float Price;
    public float Scale = 1f;

    public Color? Tint;

    public int IconCopies = 1;
    public Vector3? IconTilt;
}
