/*
 * Plain data for one character: name and id, body, hair, face and clothing layers with their
 * colours, the properties they like, how they buy as a customer, when they order and a greeting
 * line.
 */
using System;
using System.Text.Json.Serialization;
using DP_PreRollShop.ZenroLix;
using S1API.Economy;
using S1API.GameTime;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace DP_PreRollShop.DordeTia
{
    internal sealed class PersonSpec
    {
        public string Id, First, Last;
        public float Gender;
        public float Height = 1f, Weight = 0.45f;
        /// <summary>
        /// Color32 channels run 0 to 255, unlike the 0 to 1 floats of the Color fields below.
        /// </summary>
        public Color32 Skin = new Color32(200, 160, 130, 255);

        public string Hair;
        public Color HairCol = new Color(0.10f, 0.07f, 0.05f);

        public string Head, Chest, Neck;
        public Color HeadCol = Color.black, ChestCol = Color.black, NeckCol = new Color(0.85f, 0.7f, 0.3f);

        public string Face = "Avatar/Layers/Face/Face_Neutral";

        public string Top = "Avatar/Layers/Top/T-Shirt";
        public Color TopCol = Color.white;
        public string Bottom = "Avatar/Layers/Bottom/Jeans";
        public Color BottomCol = new Color(0.12f, 0.14f, 0.2f);
        public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers";
        public Color ShoeCol = Color.white;

        public PropertyBase[] Likes = Array.Empty<PropertyBase>();
        public float Affinity = 0.85f;

        public CustomerStandard Standards = CustomerStandard.Moderate;
        /// <summary>
        /// Each Min and Max pair is a range, and nothing here keeps Min at or below Max.
        /// </summary>
        public float MinSpend = 400f, MaxSpend = 1100f;
        public int MinOrders = 2, MaxOrders = 4;

        public Day OrderDay = Day.Friday;
        public int OrderTime = 1500;

        public string Hello;
    }
}
