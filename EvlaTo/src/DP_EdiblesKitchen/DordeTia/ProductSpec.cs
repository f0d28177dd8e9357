using System;
using DP_EdiblesKitchen.ElleFen;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace DP_EdiblesKitchen.DordeTia
{
    // One drug a lab SELLS: its name, price, model, packaging poses and effect set.
    internal sealed class ProductSpec
    {
        public string Key;            // unique within this lab
        public string Name;           // the sold product's own name
        public string Description;
        public float Price;
        public string Model;
        /// <summary>
        /// Null when no tint is given.
        /// </summary>
        public System.Nullable<Color> Tint;
        public Vector3 Euler, IconEuler = new Vector3(20, 35, 0);
        public Vector3[] Baggie;
        public Vector3[] Jar;
        /// <summary>
        /// Nullable so that unset is told apart from a zero rotation.
        /// </summary>
        public System.Nullable<Vector3> JarEuler, BagEuler;
        public float Scale = 1f, BagScale = 1f;
        public PropertyBase[] Properties = Array.Empty<PropertyBase>();   // its effect set
        public float Addictiveness = 0.2f;
        public bool Base;
        public bool UnlistOnce;
        // filled when the product is created
        internal string Id;
        internal S1API.Products.CustomProductDefinition Def;
    }
}
