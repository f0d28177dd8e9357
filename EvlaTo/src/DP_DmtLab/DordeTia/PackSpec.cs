/*
 * Plain data for one pack; a new one defaults to the jar template, a price of 3 and a dark tint.
 */
using UnityEngine;

namespace DP_DmtLab.DordeTia;

// A packaging a lab adds.
internal sealed class PackSpec
{
    public string Id;
    public string Name;
    public string Description;
    public string Model;
    public string Template = "jar";
    public float Price = 3f;
    public Color Tint = new Color(0.1f, 0.1f, 0.12f);
}
