/*
 * Formats a Unity Vector3 as short readable text for messages. X and z are rounded to whole
 * numbers and y is kept to one decimal place.
 */
using System;
using FirehouseRooftop;
using HarmonyLib;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.VendingMachine;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Stations;
using Object = UnityEngine.Object;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;

namespace Schedule2.Game
{
    internal static class Southgate
    {
        /// <summary>
        /// Each component is formatted with the current culture, so the decimal separator may
        /// differ. For example, (12.34, 5.67, -8.9) gives "(12, 5.7, -9)".
        /// </summary>
        internal static string Fmt(Vector3 v) { return "(" + v.x.ToString("0") + ", " + v.y.ToString("0.0") + ", " + v.z.ToString("0") + ")"; }
    }
}
