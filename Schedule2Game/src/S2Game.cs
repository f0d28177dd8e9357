/*
 * Gives the mod's game code one short name, L, for logging. L always returns RoofCore.Log, so
 * every warning and message written through it goes to that MelonLogger instance.
 */
using FirehouseRooftop;
using MelonLoader;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Customer;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Stealth;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Police;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Calls;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Schedule2.Game
{
    /// <summary>
    /// Being a property, L reads RoofCore.Log on every access rather than keeping its own copy of
    /// the reference.
    /// </summary>
    internal static class S2Game { internal static MelonLoader.MelonLogger.Instance L => RoofCore.Log; }
}
