using System;
using DP_PoppyLab.ZenroLix;
using S1API.Properties.Interfaces;
using S1API.GameTime;
using S1API.Economy;
using UnityEngine;

namespace DP_PoppyLab.DordeTia;

// One buyer for a lab: name, body, avatar layers and accessories, what they
// like, and how much and when they order.
internal sealed class PersonSpec
{
    public string Id;                 // bare key, e.g. "kane"
    public string First;
    public string Last;
    public float Gender;              // 0 = masculine, 1 = feminine
    public float Height = 1f;         // 1 default
    public float Weight = 0.45f;      // average 0.45
    /// <summary>
    /// Color32 channels run 0 to 255, with alpha 255 fully opaque, unlike the 0 to 1 floats of the
    /// Color fields.
    /// </summary>
    public Color32 Skin = new Color32(200, 160, 130, 255);
    public string Hair;               // optional hair layer path (e.g. "Avatar/Layers/Hair/HairRounded-PonytailFront")
    public Color HairCol = new Color(0.10f, 0.07f, 0.05f);
    public string Face = "Avatar/Layers/Face/Face_Neutral";
    public string Head;               // optional hat/accessory prefab path (see S1API AccessoryPrefabs & the game's Headwear folder)
    public Color HeadCol = Color.black;
    public string Top = "Avatar/Layers/Top/T-Shirt";
    public Color TopCol = Color.white;
    public string Bottom = "Avatar/Layers/Bottom/Jeans";
    public Color BottomCol = new Color(0.12f, 0.14f, 0.20f);
    public string Chest;              // optional bag/chest prefab path (e.g. "Avatar/Accessories/Chest/Backpack_Black/Backpack_Black")
    public Color ChestCol = Color.black;
    public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers";
    public Color ShoeCol = Color.white;
    public string Neck;               // optional necklace/pendant prefab path (e.g. "Avatar/Accessories/Neck/Necklace_Golden_Pendant/Necklace_Golden_Pendant")
    public Color NeckCol = new Color(0.85f, 0.70f, 0.30f);
    public string Hello;
    /// <summary>
    /// Defaults to a shared empty array rather than null, so a buyer with no likes can still be
    /// looped over.
    /// </summary>
    public PropertyBase[] Likes = Array.Empty<PropertyBase>();   // effects they like
    public float Affinity = 0.85f;    // 0..1 how strongly they care about their likes
    public CustomerStandard Standards = CustomerStandard.Moderate;
    /// <summary>
    /// Each Min and Max pair bounds one range. The defaults give 400 to 1100 spend and 2 to 4
    /// orders.
    /// </summary>
    public float MinSpend = 400f;
    public float MaxSpend = 1100f;
    public int MinOrders = 2;
    public int MaxOrders = 4;
    public Day OrderDay = Day.Friday;
    public int OrderTime = 1500;
}
