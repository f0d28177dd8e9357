/*
 * Plain data for one product: its key, name, text, properties, price and addictiveness, plus
 * model, scale and orientation settings for its icon, baggie and jar.
 */
using System;
using System.Text.Json.Serialization;
using DP_PreRollShop.ZenroLix;
using S1API.Properties.Interfaces;
using UnityEngine;
using static DP_PreRollShop.DordeTia.LabHost;

namespace DP_PreRollShop.DordeTia
{
    internal sealed class ProductSpec
    {
        public string Key, Name, Description;
        public PropertyBase[] Properties = Array.Empty<PropertyBase>();
        public float Price;
        public float Addictiveness = 0.20f;
        public string Model;
        public float Scale = 1f;
        public Vector3 IconEuler = new Vector3(20f, 35f, 0f);
        public float BagScale = 1f;
        /// <summary>
        /// Nullable, so an unset tint stays apart from black.
        /// </summary>
        public Color? Tint;
        internal string Id;
        internal S1API.Products.CustomProductDefinition Def;
        // The model's own orientation.
        public Vector3 Euler;
        public Vector3[] Baggie, Jar;
        /// <summary>
        /// Left null when unset, unlike Euler, which defaults to zero.
        /// </summary>
        public Vector3? JarEuler, BagEuler;
        public bool Base;
        public bool UnlistOnce;
    }
}
