/*
 * Plain data for one product: display text, price, model and tint, placement vectors for baggie
 * and jar, properties, addictiveness and scaling.
 */
using System;
using S1API.Products;
using S1API.Properties.Interfaces;
using UnityEngine;
using Color = UnityEngine.Color;

namespace DP_AngelDustLab.DordeTia
{
    internal sealed class ProductSpec
    {
        public string Key;
        public string Name;
        public string Description;
        public float Price;
        public bool Base;
        public string Model;
        /// <summary>
        /// This field, JarEuler and BagEuler stay null when a spec does not set them.
        /// </summary>
        public Color? Tint;
        public Vector3 Euler;
        public Vector3[] Baggie;
        public Vector3[] Jar;
        public Vector3? JarEuler;
        public Vector3? BagEuler;
        public bool UnlistOnce;
        public PropertyBase[] Properties = Array.Empty<PropertyBase>();
        public float Addictiveness = 0.20f;
        public float Scale = 1f;
        public Vector3 IconEuler = new Vector3(20, 35, 0);
        public float BagScale = 1f;
        /// <summary>
        /// Neither internal field is set by any initializer here; they hold the product's ID and
        /// definition.
        /// </summary>
        internal string Id;
        internal CustomProductDefinition Def;
    }
}
