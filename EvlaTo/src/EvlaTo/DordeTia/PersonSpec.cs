using System;
using S1API.Economy;
using S1API.GameTime;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace EvlaTo.DordeTia
{
    // A customer described in the labs file: their look, what they like, and an order
    // book scaled to their budget on a set day and hour.
    internal sealed class PersonSpec
    {
        public string Id;                 // stable key
        public string First, Last;        // their given and surname
        /// <summary>
        /// Stored as a float, not an enum.
        /// </summary>
        public float Gender;
        public string Hair;
        public string Head, Chest, Neck;
        public string Hello;
        // Their look
        public float Height = 1f, Weight = 0.45f;
        /// <summary>
        /// Skin is a Color32 with bytes from 0 to 255. The other colors are Colors with channels
        /// from 0 to 1.
        /// </summary>
        public Color32 Skin = new Color32(200, 160, 130, 255);
        public Color HairCol = new Color(0.10f, 0.07f, 0.05f);
        public string Face = "Avatar/Layers/Face/Face_Neutral";
        // What they wear
        public string Top = "Avatar/Layers/Top/T-Shirt";
        public Color TopCol = Color.white;
        public string Bottom = "Avatar/Layers/Bottom/Jeans";
        public Color BottomCol = new Color(0.12f, 0.14f, 0.20f);
        public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers";
        public Color ShoeCol = Color.white;
        // The head and chest colors (black by default)
        public Color HeadCol = Color.black, ChestCol = Color.black;
        // The neck piece's color
        public Color NeckCol = new Color(0.85f, 0.70f, 0.30f);
        /// <summary>
        /// Starts empty rather than null, so a person without likes can still be enumerated.
        /// </summary>
        public PropertyBase[] Likes = Array.Empty<PropertyBase>();

        // Order book
        public float Affinity = 0.85f;
        public CustomerStandard Standards = CustomerStandard.Moderate;
        /// <summary>
        /// Spend and order counts are ranges: 400 to 1100 and 2 to 4 by default.
        /// </summary>
        public float MinSpend = 400f, MaxSpend = 1100f;
        public int MinOrders = 2, MaxOrders = 4;
        public Day OrderDay = Day.Friday;
        /// <summary>
        /// Read together with OrderDay as the time of the weekly order.
        /// </summary>
        public int OrderTime = 1500;
    }
}
