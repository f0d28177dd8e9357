// Stand-in for the game's singletons (Il2CppScheduleOne.DevUtilities): Instance finds the live
// object of that type, as the game's own one registers itself when it wakes.
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("MelonHost")]

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance => Object.FindObjectOfType<T>(true);
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance => Object.FindObjectOfType<T>(true);
    }
}
