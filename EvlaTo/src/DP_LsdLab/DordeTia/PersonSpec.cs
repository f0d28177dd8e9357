/*
 * Holds the settings for one character: name, greeting, avatar layers with their colours, and
 * customer habits. Unset fields keep the defaults given here, such as a spend range of 400 to
 * 1100, two to four orders, an order on Friday at 1500, and an empty Likes array instead of null.
 */
using System;
using S1API.Economy;
using S1API.GameTime;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace DP_LsdLab.DordeTia
{
    internal sealed class PersonSpec
    {
        public string Id;
        public string First;
        public string Last;
        public float Gender;
        public string Hair;
        public string Head;
        public string Chest;
        public string Neck;
        public string Hello;
        public float Height = 1f;
        public float Weight = 0.45f;
        /// <summary>
        /// Skin is a Color32 with channels from 0 to 255, unlike the other colours, which use 0 to
        /// 1.
        /// </summary>
        public Color32 Skin = new Color32(200, 160, 130, 255);
        public Color HairCol = new Color(0.1f, 0.07f, 0.05f);
        public string Face = "Avatar/Layers/Face/Face_Neutral";
        public string Top = "Avatar/Layers/Top/T-Shirt";
        public Color TopCol = Color.white;
        public string Bottom = "Avatar/Layers/Bottom/Jeans";
        public Color BottomCol = new Color(0.12f, 0.14f, 0.2f);
        public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers";
        public Color ShoeCol = Color.white;
        public Color HeadCol = Color.black;
        public Color ChestCol = Color.black;
        public Color NeckCol = new Color(0.85f, 0.7f, 0.3f);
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
