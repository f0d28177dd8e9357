/*
 * Holds the settings for one product: text, price, model with its tint, rotations and scales, its
 * positions in baggie and jar, its effects and its addictiveness. Tint, JarEuler and BagEuler are
 * nullable, so an unset value can be told apart from a zero one.
 */
using System;
using S1API.Products;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace DordeTia
{
    internal sealed class ProductSpec
    {
        public string Key;
        public string Name;
        public string Description;
        public float Price;
        public string Model;
        public Color? Tint;
        public Vector3 Euler;
        public Vector3[] Baggie;
        public Vector3[] Jar;
        public float StationThick;
        public Vector3? JarEuler;
        public Vector3? BagEuler;
        public bool Base;
        public bool UnlistOnce;
        internal string Id;
        internal CustomProductDefinition Def;
        public PropertyBase[] Properties = Array.Empty<PropertyBase>();
        public float Addictiveness = 0.2f;
        public float Scale = 1f;
        public Vector3 IconEuler = new Vector3(20f, 35f, 0f);
        public float BagScale = 1f;
    }
}
