// Stand-in for the game's singletons (Il2CppScheduleOne.DevUtilities): a manager or player
// component becomes its type's Instance when it is created.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected Singleton() { Instance = (T)this; }
    }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected NetworkSingleton() { Instance = (T)this; }
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        protected PlayerSingleton() { Instance = (T)this; }
    }
}
