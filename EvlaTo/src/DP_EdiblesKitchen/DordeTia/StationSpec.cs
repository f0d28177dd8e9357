/*
 * Holds the plain data for one placeable cooking station: identifying text, model and part names,
 * price, an animation verb, a box size and the recipes it runs. It has no behaviour of its own;
 * whatever builds a station fills in these public fields, and only the last three start with
 * defaults.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using DP_EdiblesKitchen.ZenroLix;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Configuration;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.Trash;
using S1API.Money;
using MelonLoader;
using S1API.Entities;
using S1API.HarmonyPatches;
using S1API.Internal.SaveInfo;
using S1API.Lifecycle;
using S1API.Phone.NPCMessaging;
using S1API;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SlDelivery = Il2CppScheduleOne.Delivery;
using SlQuality = Il2CppScheduleOne.ItemFramework.EQuality;
using SlStorable = Il2CppScheduleOne.ObjectScripts.Storable;
using static DP_EdiblesKitchen.ZenroLix.Core;

namespace DP_EdiblesKitchen.DordeTia
{
    /// <summary>
    /// A placeable cooking station that recipes can use as one of their steps: its model, price,
    /// the parts that spin, bob or slide while it works, and the recipes it runs.
    /// </summary>
    internal sealed class StationSpec
    {
        public string Id, Name, Description, Model, Lamp, Tray, Busy;
        public float Price;
        /// <summary>
        /// Each array lists part names for one kind of motion; these fields have no default, so an
        /// unset array is null.
        /// </summary>
        public string[] Spin, Bob, Slide;
        /// <summary>
        /// Defaults to "Working" when the builder gives no verb.
        /// </summary>
        public string Verb = "Working";
        /// <summary>
        /// Defaults to 1.2 by 1.0 by 0.7 units when the builder leaves it unset.
        /// </summary>
        public Vector3 Box = new Vector3(1.2f, 1.0f, 0.7f);
        /// <summary>
        /// Starts as an empty array, not null, so a station given no recipes can still be looped
        /// over without a null check.
        /// </summary>
        public RecipeSpec[] Recipes = Array.Empty<RecipeSpec>();
    }
}
