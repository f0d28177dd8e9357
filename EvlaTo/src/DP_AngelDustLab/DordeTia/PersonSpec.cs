/*
 * Plain data describing one character: name, avatar layers and colours, body size, greeting, and
 * customer settings such as liked properties, standards, spend range, order count range, and order
 * day and time. Head, Chest and Neck start null and Gender starts at zero; most other fields carry
 * defaults such as a neutral face, T-shirt, jeans and sneakers.
 */
using System;
using S1API.Economy;
using S1API.GameTime;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace DP_AngelDustLab.DordeTia
{
    internal sealed class PersonSpec
    {
        public string Id;
        public string First;
        public string Last;
        public float Gender;
        public string Hair;
        public Color32 Skin = new Color32(200, 160, 130, 255);
        public Color HairCol = new Color(0.1f, 0.07f, 0.05f);
        public string Face = "Avatar/Layers/Face/Face_Neutral";
        public string Top = "Avatar/Layers/Top/T-Shirt";
        public Color TopCol = Color.white;
        public string Bottom = "Avatar/Layers/Bottom/Jeans";
        public Color BottomCol = new Color(0.12f, 0.14f, 0.20f);
        public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers";
        public Color ShoeCol = Color.white;
        public string Head;
        public Color HeadCol = Color.black;
        public string Chest;
        public Color ChestCol = Color.black;
        public string Neck;
        public Color NeckCol = new Color(0.85f, 0.70f, 0.30f);
        public float Height = 1f;
        public float Weight = 0.45f;
        public string Hello;
        /// <summary>
        /// Starts as a shared empty array rather than null, so it can be iterated without a check.
        /// </summary>
        public PropertyBase[] Likes = Array.Empty<PropertyBase>();
        public float Affinity = 0.85f;
        public CustomerStandard Standards = CustomerStandard.Moderate;
        public float MinSpend = 400f;
        public float MaxSpend = 1100f;
        public int MinOrders = 2;
        public int MaxOrders = 4;
        public Day OrderDay = Day.Friday;
        public int OrderTime = 1500;

    }
}
