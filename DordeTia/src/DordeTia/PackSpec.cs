/*
 * Describes a packaging item by value: its ids and text, its model, whether it is built from the
 * jar or baggie template, and a price and tint, each with a default.
 */
using UnityEngine;

namespace DordeTia;

internal sealed class PackSpec
{
    public string Id, Name, Description, Model;
    public string Template = "jar";   // jar or baggie
    public float Price = 3f;
    public Color Tint = new Color(0.1f, 0.1f, 0.12f);
}
