/*
 * Offers a Kick entry point whose body is empty, so calling it has no effect.
 */
using System;
using FirehouseRooftop;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Police;
using Il2CppScheduleOne.UI.Stations;
using Il2CppJetBrains.Annotations;
using Il2CppFishNet.Object;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Schedule2.Game
{
    internal static class RoadMarks
    {
        /// <summary>
        /// Takes no arguments, returns nothing, and runs no code.
        /// </summary>
        internal static void Kick() { }
    }
}
