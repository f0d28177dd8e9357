// Stand-in for the game's save loading (Il2CppScheduleOne.Persistence). LoadManager knows the
// loaded save's folder, and Load plays the game's part of loading a save into the "Main" scene:
// the save folder with its metadata, the managers with the plain state of a loaded world, the
// network host and the local player with its movement, phone and camera. The host
// (stubs/MelonHost) calls Load; parts that need more of the world add it here.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.Rendering.Universal;

[assembly: InternalsVisibleTo("MelonHost")]

namespace Il2CppScheduleOne.Persistence
{
    public sealed class LoadManager : Singleton<LoadManager>
    {
        public string LoadedGameFolderPath { get; private set; }

        /// <summary>Loads the save in folder (made when new) into a fresh "Main" scene.</summary>
        internal static void Load(string folder)
        {
            Directory.CreateDirectory(folder);
            var meta = Path.Combine(folder, "Metadata.json");
            if (!File.Exists(meta)) File.WriteAllText(meta, "{ \"CreationDate\": \"" + DateTime.UtcNow.ToString("o") + "\" }");

            Property.Property.OwnedProperties.Clear();
            PoliceOfficer.Officers.Clear();
            InstanceFinder.IsServer = InstanceFinder.IsClient = true;

            var managers = new GameObject("Managers");
            managers.AddComponent<LoadManager>().LoadedGameFolderPath = folder;
            managers.AddComponent<TimeManager>();
            managers.AddComponent<MoneyManager>();
            managers.AddComponent<NotificationsManager>();

            var player = new GameObject("Player");
            Player.Local = player.AddComponent<Player>();
            player.AddComponent<PlayerMovement>();
            player.AddComponent<Phone>();
            var cam = new GameObject("Camera") { tag = "MainCamera" };
            cam.transform.SetParent(player.transform, false);
            cam.AddComponent<Camera>();
            cam.AddComponent<PlayerCamera>();
            cam.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
