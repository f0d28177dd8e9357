using System;
using S1API.Products;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace EvlaTo.DordeTia
{
    // A drug described in the labs file: its name, price, effects, and the look of its
    // model, bag and jar.
    internal sealed class ProductSpec
    {
        public string Key;
        public string Name, Description;   // what the game shows
        public float Price;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public PropertyBase[] Properties = Array.Empty<PropertyBase>();
        public float Addictiveness = 0.2f;
        // The product's own model, scale, and tint
        public string Model;
        public float Scale = 1f;
        public Color? Tint;
        /// <summary>
        /// IconEuler defaults to 20, 35 and 0 degrees. Euler defaults to zero.
        /// </summary>
        public Vector3 Euler, IconEuler = new Vector3(20f, 35f, 0f);
        public Vector3[] Baggie, Jar;
        public float BagScale = 1f;
        /// <summary>
        /// Null means the file gave no rotation for that container.
        /// </summary>
        public Vector3? JarEuler, BagEuler;
        public bool Base;
        public bool UnlistOnce;
        internal string Id;
        internal CustomProductDefinition Def;
    }
}
