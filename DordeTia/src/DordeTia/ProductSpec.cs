/*
 * Holds one product's data by value: its text, price, model and tint, its effects and
 * addictiveness, and the rotations and placements for its model, icon, baggie and jar.
 */
using System;
using S1API.Products;
using UnityEngine;

namespace DordeTia;

// A product for the barn map, by value.
internal sealed class ProductSpec
{
    public string Key, Name, Description;
    public float Price;
    public string Model;
    /// <summary>
    /// Tint, JarEuler and BagEuler are nullable, so leaving them unset is distinct from setting
    /// black or a zero rotation.
    /// </summary>
    public Color? Tint;
    public Vector3 Euler;
    public Vector3[] Baggie;
    public Vector3[] Jar;
    public Vector3? JarEuler;
    public Vector3? BagEuler;
    public bool Base;
    public bool UnlistOnce;
    /// <summary>
    /// Id and Def are internal, so only code in this assembly can read or set them.
    /// </summary>
    internal string Id;
    internal CustomProductDefinition Def;
    public S1API.Properties.Interfaces.PropertyBase[] Properties = Array.Empty<S1API.Properties.Interfaces.PropertyBase>();
    public float Addictiveness = 0.2f;
    public float Scale = 1f;
    public Vector3 IconEuler = new Vector3(20f, 35f, 0f);
    public float BagScale = 1f;
}
