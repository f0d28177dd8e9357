/*
 * Fixed game-state answers: Peace.Quiet and CrewWar.Active are always false, while
 * Gate.BenziesAround and Gate.LabOpen always return true, whatever lab is asked about.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Schedule2.Game
{
    static class Peace
    {
        public static bool Quiet => false;
    }

    static class CrewWar
    {
        public static bool Active => false;
    }

    static class Gate
    {
        public static bool BenziesAround => true;
        public static bool LabOpen(string t) => true;
    }
}
