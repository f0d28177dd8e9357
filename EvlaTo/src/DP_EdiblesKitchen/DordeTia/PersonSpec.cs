/*
 * Plain data record: every field is public and writable, and any field left unset keeps the
 * default written beside it.
 */
using System;
using DP_EdiblesKitchen.ElleFen;
using S1API.Economy;
using S1API.GameTime;
using S1API.NPCs;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace DP_EdiblesKitchen.DordeTia
{
    // One lab-special buyer: looks, what they like and their standing customer orders.
    internal sealed class PersonSpec
    {
        public string Id;
        public string First;
        public string Last;
        public float Gender;
        public string Hair, Head, Chest, Neck, Hello;
        public float Height = 1f, Weight = 0.45f;
        public Color32 Skin = new Color32(200, 160, 130, 255);
        public Color HairCol = new Color(0.1f, 0.07f, 0.05f);
        public string Face = "Avatar/Layers/Face/Face_Neutral";
        public string Top = "Avatar/Layers/Top/T-Shirt"; public Color TopCol = Color.white;
        public string Bottom = "Avatar/Layers/Bottom/Jeans"; public Color BottomCol = new Color(0.12f, 0.14f, 0.2f);
        public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers"; public Color ShoeCol = Color.white;
        public Color HeadCol = Color.black, ChestCol = Color.black;
        public Color NeckCol = new Color(0.85f, 0.7f, 0.3f);
        /// <summary>
        /// Defaults to an empty array rather than null, so code can loop over Likes without a null
        /// check.
        /// </summary>
        public PropertyBase[] Likes = Array.Empty<PropertyBase>();
        public float Affinity = 0.85f;
        public CustomerStandard Standards = CustomerStandard.Moderate;
        /// <summary>
        /// The two spend bounds and the two order counts each form a lower and upper pair; nothing
        /// here checks that the lower value is the smaller one.
        /// </summary>
        public float MinSpend = 400f, MaxSpend = 1100f;
        public int MinOrders = 2, MaxOrders = 4;
        /// <summary>
        /// Unless set otherwise, standing orders fall on Friday at the OrderTime value 1500.
        /// </summary>
        public Day OrderDay = Day.Friday;
        public int OrderTime = 1500;
    }
}
