// Stand-in for HarmonyX's extra calls on Lib.Harmony (the real package does the patching).
using System;
using HarmonyLib;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the [HarmonyPatch] attributes of one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
