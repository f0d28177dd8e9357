using System;
using S1API.Products;
using S1API.Properties.Interfaces;
using Il2CppScheduleOne;
using UnityEngine;

namespace DP_PoppyLab.DordeTia;

internal sealed class ProductSpec
{
    public string Key;                       // e.g. poppy:og_kush
    public string Name;
    public string Description;
    public float Price;
    public PropertyBase[] Properties = Array.Empty<PropertyBase>();
    public float Addictiveness = 0.20f;
    public string Model;
    /// <summary>
    /// Nullable overrides such as Tint, JarEuler and BagEuler use null to mean no value was given.
    /// </summary>
    public Color? Tint;
    public Vector3 Euler;
    public float Scale = 1f;
    public Vector3 IconEuler = new Vector3(20f, 35f, 0f);  // productIcon yaw/pitch/roll; flat/icon-like bodies want ~0/0/90
    public Vector3[] Baggie;                  // alt baggie body {pos,euler,scale}
    public Vector3[] Jar;                    // jar body {pos,euler,scale}; null = style model used as-is
    public Vector3? JarEuler;                // jar euler override (e.g. new Vector3(-90,0,0) for a stood-up flat body)
    public float BagScale = 1f;              // independent baggie scale so packaging can resize before/after jarring
    public Vector3? BagEuler;                // paired euler used with BagScale when stood-up bodies look off
    public bool Base;                        // off-menu
    public bool UnlistOnce;
    /// <summary>
    /// Id and Def are internal, so only this assembly sets them, unlike the public fields a spec is
    /// written with.
    /// </summary>
    internal string Id;                       // full registered id
    internal CustomProductDefinition Def;
}
