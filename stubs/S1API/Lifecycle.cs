// Stand-in for S1API's game lifecycle events (S1API.Lifecycle). The host raises them where the game
// would: pre-load once the loaded world is there, load complete after a save loads (with the phone
// apps made and the saved custom products restored first), save start before a save (then the
// custom products are saved), pre-scene-change before leaving the scene. A handler that throws is
// logged and the others still run.
using System;
using System.Runtime.CompilerServices;
using MelonLoader;

[assembly: InternalsVisibleTo("MelonHost")]

namespace S1API.Lifecycle
{
    public static class GameLifecycle
    {
        public static event Action OnPreLoad;
        public static event Action OnLoadComplete;
        public static event Action OnSaveStart;
        public static event Action OnPreSceneChange;

        internal static void LoadComplete()
        {
            S1API.PhoneApp.PhoneApp.CreateAll();
            var folder = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance?.LoadedGameFolderPath;
            if (folder != null) S1API.Internal.Products.CustomProductSavePersistence.Load(folder);
            Raise(OnLoadComplete, nameof(OnLoadComplete));
        }

        internal static void PreLoad() => Raise(OnPreLoad, nameof(OnPreLoad));
        internal static void SaveStart()
        {
            Raise(OnSaveStart, nameof(OnSaveStart));
            var folder = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance?.LoadedGameFolderPath;
            if (folder != null) S1API.Internal.Products.CustomProductSavePersistence.Save(folder);
        }
        internal static void PreSceneChange() => Raise(OnPreSceneChange, nameof(OnPreSceneChange));

        static void Raise(Action e, string name)
        {
            if (e == null) return;
            foreach (Action h in e.GetInvocationList())
            {
                try { h(); }
                catch (Exception ex) { MelonLogger.Error(name + " handler threw: " + ex); }
            }
        }
    }
}
