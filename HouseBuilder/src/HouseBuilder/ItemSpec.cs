/*
 * A plain data record for one kit piece: its id, text, model key, price, stack limit, rotation
 * step, icon look and shop flags.
 */
using System;
using UnityEngine;

namespace HouseBuilder;

/// <summary>
/// One kit piece.
/// </summary>
internal sealed class ItemSpec
{
    public string Id;
    public string Name;
    public string Description;
    public string Model;
    public float Price;
    public int StackLimit = 50;
    public float RotateStep = 90f;
    public Color IconColor = Color.gray;
    public GameObject Template;
    public bool NotSold;
    public bool SoldWithFyb;
    public string[] Stores;
    public Func<GameObject> IconModel;
}
