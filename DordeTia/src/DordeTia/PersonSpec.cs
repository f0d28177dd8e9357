/*
 * Holds by value everything needed to place a customer NPC: identity, body and clothing with their
 * colours, and the buying profile of liked properties, standards, spend range, order count and
 * order day and time.
 */
using System;
using S1API.Economy;
using S1API.GameTime;
using S1API.Properties;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace DordeTia;

// An NPC dropped into the world, with their own buying standards.
internal sealed class PersonSpec
{
    public string Id, First, Last;
    public float Gender;                     // 0 man, 1 woman
    public float Height = 1f, Weight = 0.45f;
    /// <summary>
    /// Skin uses byte channels from 0 to 255, while the other colours use floats from 0 to 1.
    /// </summary>
    public Color32 Skin = new Color32(200, 160, 130, 255);
    public Color HairCol = new Color(0.1f, 0.07f, 0.05f);
    // appearance
    public string Hair, Head, Chest, Neck, Hello;
    public string Face = "Avatar/Layers/Face/Face_Neutral";
    public string Top = "Avatar/Layers/Top/T-Shirt", Bottom = "Avatar/Layers/Bottom/Jeans", Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers";
    public Color TopCol = Color.white, BottomCol = new Color(0.12f, 0.14f, 0.2f), ShoeCol = Color.white, HeadCol = Color.black, ChestCol = Color.black, NeckCol = new Color(0.85f, 0.7f, 0.3f);
    // buying: affinities, standards, spend band and order schedule
    public S1API.Properties.Interfaces.PropertyBase[] Likes = Array.Empty<S1API.Properties.Interfaces.PropertyBase>();
    public float Affinity = 0.85f;
    public S1API.Economy.CustomerStandard Standards = S1API.Economy.CustomerStandard.Moderate;
    /// <summary>
    /// MinSpend and MaxSpend bound the spend band, and MinOrders and MaxOrders bound the order
    /// count; each pair gives the low value first.
    /// </summary>
    public float MinSpend = 400f, MaxSpend = 1100f;
    public int MinOrders = 2, MaxOrders = 4;
    public S1API.GameTime.Day OrderDay = Day.Friday;
    public int OrderTime = 1500;
}
