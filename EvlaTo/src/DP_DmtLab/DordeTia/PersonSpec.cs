/*
 * Plain data for one customer. Unless overridden, he wears a neutral face, a T-shirt, jeans and
 * sneakers, has moderate standards, spends between 400 and 1100 over 2 to 4 orders, and orders on
 * Friday at 1500. Hair, Head, Chest and Neck have no default and stay null unless set.
 */
using System;
using UnityEngine;
using S1API.Economy;
using S1API.GameTime;
using S1API.Properties.Interfaces;

namespace DP_DmtLab.DordeTia;

// A customer that doesn't come with a lab of his own: looks, tastes and ordering habits.
internal sealed class PersonSpec
{
    public string Id, First, Last;
    public float Gender;
    public string Face = "Avatar/Layers/Face/Face_Neutral";
    public string Top = "Avatar/Layers/Top/T-Shirt", Bottom = "Avatar/Layers/Bottom/Jeans", Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers";
    public string Hair, Head, Chest, Neck;
    public string Hello;
    public Color32 Skin = new Color32(200, 160, 130, 255);
    public Color HairCol = new Color(0.10f, 0.07f, 0.05f);
    public Color TopCol = Color.white, BottomCol = new Color(0.12f, 0.14f, 0.20f), ShoeCol = Color.white;
    public Color HeadCol = Color.black, ChestCol = Color.black, NeckCol = new Color(0.85f, 0.70f, 0.30f);
    public float Height = 1f, Weight = .45f;
    /// <summary>
    /// Likes starts empty, so a customer has no preferred effects unless they are given.
    /// </summary>
    public PropertyBase[] Likes = Array.Empty<PropertyBase>();
    public float Affinity = 0.85f;
    public CustomerStandard Standards = CustomerStandard.Moderate;
    public float MinSpend = 400f, MaxSpend = 1100f;
    public int MinOrders = 2, MaxOrders = 4;
    public Day OrderDay = Day.Friday; public int OrderTime = 1500;
}
