/*
 * Plain data for one product: its text, effects, price, and the scale and orientation of its
 * model, icon and packaging. The jar and bag orientations are nullable and stay unset by default.
 */
using System;
using UnityEngine;
using S1API.Properties.Interfaces;

namespace DP_DmtLab.DordeTia;

// One product a lab makes.
internal sealed class ProductSpec
{
    public string Key, Name, Description;
    public PropertyBase[] Properties = Array.Empty<PropertyBase>();
    public float Addictiveness = .20f;
    public float Price;
    public float Scale = 1f;
    public string Model;
    public Color? Tint;
    public Vector3 Euler;
    public Vector3[] Baggie;
    public Vector3[] Jar;
    public Vector3? JarEuler = null, BagEuler = null;
    public bool Base;
    public bool UnlistOnce;
    public Vector3 IconEuler = new Vector3(20, 35, 0);
    public float BagScale = 1f;

    /// <summary>
    /// Id and Def are internal, unlike the settings above, and stay null until assigned.
    /// </summary>
    internal string Id;
    internal S1API.Products.CustomProductDefinition Def;
}
