/*
 * Gathers shortcuts to the mod's logger, its two control keys and a pickup hint string. Other
 * files import it with "using static", so they can write Log or ViewKey without a prefix.
 */
using System.IO.Compression;
using System.Text.Json;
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

namespace DP_EdiblesKitchen.ZenroLix
{
    internal static class Core
    {
        /// <summary>
        /// Read from Kit.Log on every access rather than cached, so it reflects whatever logger Kit
        /// holds at that moment.
        /// </summary>
        public static MelonLogger.Instance Log => Kit.Log;
        /// <summary>
        /// Comes from FortifyApi.UseKey, unlike RotateKey, which comes from Kit.
        /// </summary>
        public static KeyCode ViewKey => DP_EdiblesKitchen.ElleFen.FortifyApi.UseKey;
        /// <summary>
        /// Also re-read from Kit on each access.
        /// </summary>
        public static KeyCode RotateKey => Kit.RotateKey;

        /// <summary>Hover-hint phrasing for the key you hold to pick something up.</summary>
        internal const string PickupLabel = "Hold Right Click";
    }
}
