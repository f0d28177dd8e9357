/*
 * Plain data holders for packaged products, lab products, recipes and customer characters, with no
 * behaviour of their own. Field initializers supply the defaults, such as a jar template at price
 * 3, addictiveness 0.2, unit scale and a standard-quality output of quantity 1. Array fields start
 * as empty arrays rather than null, so code that loops over Properties, Inputs or Likes needs no
 * null check. ProductSpec keeps Id and Def internal, unlike its public fields.
 */
using System;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;
using S1API.Economy;
using S1API.GameTime;
using S1API.Products;
using S1API.Properties.Interfaces;

namespace DP_VapeLab.DordeTia
{
    // A packaged product's definition data.
    internal sealed class PackSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public string Model;
        public string Template = "jar"; // "jar" or "baggie"
        public float Price = 3f;
        /// <summary>
        /// Unity Color channels run from 0 to 1; this default is a near-black tint.
        /// </summary>
        public Color Tint = new Color(0.10f, 0.10f, 0.12f);
    }
    // A product the plugin's labs define.
    internal sealed class ProductSpec
    {
        public string Key;
        public string Name;
        public string Description;
        public float Price;
        public string Model;
        /// <summary>
        /// Nullable: null means no tint was given, which a plain Color could not express.
        /// </summary>
        public Color? Tint;
        public Vector3 Euler;
        /// <summary>
        /// Empty rather than null, so a product with no effects can be looped over directly.
        /// </summary>
        public PropertyBase[] Properties = Array.Empty<PropertyBase>();
        public float Addictiveness = 0.2f;
        public float Scale = 1f;
        /// <summary>
        /// Euler angles in degrees: a 20° tilt and a 35° turn.
        /// </summary>
        public Vector3 IconEuler = new Vector3(20f, 35f, 0f);
        public bool Base, UnlistOnce;
        public Vector3[] Baggie;
        public Vector3[] Jar;
        public Vector3? JarEuler;
        public Vector3? BagEuler;
        public float BagScale = 1f;
        internal string Id;
        internal CustomProductDefinition Def;
    }
    // A working recipe: inputs, one output.
    internal sealed class RecipeSpec
    {
        public string Name;
        public string Note;
        public string OutProduct;
        public string OutItem;
        public int OutQty = 1;
        public int Boost;
        /// <summary>
        /// A float, so fractional durations are allowed.
        /// </summary>
        public float Minutes = 60f;
        public int Quality = (int)EQuality.Standard; // 2
        public InputSpec[] Inputs = Array.Empty<InputSpec>();
    }
    // A person the plugin builds in code: looks, clothing, tastes, budget and order rhythm.
    internal sealed class PersonSpec
    {
        public string Id;
        public string First, Last;
        public float Gender;
        public string Hair, Head, Chest, Neck;
        public string Hello;
        public float Height = 1f, Weight = 0.45f;
        /// <summary>
        /// Color32 takes bytes from 0 to 255, unlike the float Color fields below.
        /// </summary>
        public Color32 Skin = new Color32(200, 160, 130, 255);
        public Color HairCol = new Color(0.1f, 0.07f, 0.05f);
        public string Face = "Avatar/Layers/Face/Face_Neutral", Top = "Avatar/Layers/Top/T-Shirt";
        public Color TopCol = Color.white;
        public string Bottom = "Avatar/Layers/Bottom/Jeans";
        public Color BottomCol = new Color(0.12f, 0.14f, 0.2f);
        public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers";
        public Color ShoeCol = Color.white, HeadCol = Color.black, ChestCol = Color.black;
        public Color NeckCol = new Color(0.85f, 0.7f, 0.3f);
        public PropertyBase[] Likes = Array.Empty<PropertyBase>();
        public float Affinity = 0.85f;
        public CustomerStandard Standards = CustomerStandard.Moderate;
        /// <summary>
        /// The lower bound should not exceed the upper bound; the same holds for MinOrders and
        /// MaxOrders.
        /// </summary>
        public float MinSpend = 400f, MaxSpend = 1100f;
        public int MinOrders = 2, MaxOrders = 4;
        public Day OrderDay = Day.Friday;
        public int OrderTime = 1500;
    }
}
