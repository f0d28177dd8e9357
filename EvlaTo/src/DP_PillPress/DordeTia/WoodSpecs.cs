/*
 * Plain data holders that describe the lab's packaging, people, products and recipes, with the
 * defaults a definition gets when it leaves a field unset. Colors are Unity Color values, except
 * Skin, which is a Color32 with byte channels. Array fields start empty rather than null.
 */
using System;
using S1API.Properties;
using S1API.Properties.Interfaces;
using S1API.Products;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    internal sealed class PackSpec
    {
        public string Id, Name, Description, Model;
        /// <summary>
        /// Defaults: "jar" template, price 3 and a near-black tint.
        /// </summary>
        public string Template = "jar";
        public float Price = 3;
        public Color Tint = new Color(0.10f, 0.10f, 0.12f);
    }

    internal sealed class PersonSpec
    {
        public string Id, First, Last;
        public float Gender;
        public string Hair, Head, Chest, Neck;
        public string Hello;
        /// <summary>
        /// Defaults: height 1 and weight 0.45.
        /// </summary>
        public float Height = 1f, Weight = 0.45f;
        public Color32 Skin = new Color32(200, 160, 130, 255);
        public Color HairCol = new Color(0.10f, 0.07f, 0.05f);
        public string Face = "Avatar/Layers/Face/Face_Neutral";
        public string Top = "Avatar/Layers/Top/T-Shirt"; public Color TopCol = Color.white;
        public string Bottom = "Avatar/Layers/Bottom/Jeans"; public Color BottomCol = new Color(0.12f, 0.14f, 0.20f);
        public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers"; public Color ShoeCol = Color.white;
        public Color HeadCol = Color.black, ChestCol = Color.black, NeckCol = new Color(0.85f, 0.70f, 0.30f);
        public PropertyBase[] Likes = Array.Empty<PropertyBase>();
        public float Affinity = 0.85f;
        public S1API.Economy.CustomerStandard Standards = S1API.Economy.CustomerStandard.Moderate;
        /// <summary>
        /// Spend runs from 400 to 1100 and orders from 2 to 4, with Friday as the order day.
        /// </summary>
        public float MinSpend = 400, MaxSpend = 1100;
        public int MinOrders = 2, MaxOrders = 4;
        public S1API.GameTime.Day OrderDay = S1API.GameTime.Day.Friday;
        public int OrderTime = 1500;
    }

    internal sealed class ProductSpec
    {
        public string Key, Name, Description;
        internal string Id;
        public float Price;
        public PropertyBase[] Properties = Array.Empty<PropertyBase>();
        public float Addictiveness = 0.2f;
        public string Model;
        public float Scale = 1f;
        public Color? Tint;
        public Vector3 Euler;
        public Vector3 IconEuler = new Vector3(20, 35, 0);
        public Vector3[] Baggie, Jar;
        /// <summary>
        /// Nullable, so an unset value can be told apart from a zero rotation.
        /// </summary>
        public Vector3? JarEuler, BagEuler;
        internal S1API.Products.CustomProductDefinition Def;
        public float BagScale = 1f;
        public bool Base;
        public bool UnlistOnce;
    }

    internal sealed class RecipeSpec
    {
        public string Name, Note;
        public string OutProduct;
        public string OutItem;
        public InputSpec[] Inputs = Array.Empty<InputSpec>();
        /// <summary>
        /// Defaults: one output, 60 minutes, quality 2 and no boost.
        /// </summary>
        public int OutQty = 1;
        public float Minutes = 60f;
        public int Quality = 2;
        public int Boost;
    }
}
