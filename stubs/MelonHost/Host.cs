// The start: MelonLoader's part for the mods. It loads mod assemblies, reads each one's MelonInfo,
// creates the mod with its logger and Harmony instance, calls its start, boots the game into its
// "Menu" scene for some frames, then plays a session: a save loaded into the "Main" scene, frames,
// a save, the scene left, and the quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Persistence;
using S1API.Lifecycle;
using UnityEngine;

namespace MelonHost
{
    public sealed class Host
    {
        public readonly List<MelonMod> Mods = new();
        /// <summary>The mods whose start threw, with the exception.</summary>
        public readonly List<(string Mod, Exception Error)> Failed = new();

        /// <summary>Points the game's folder (UserData, Mods) at root, creating it.</summary>
        public Host(string root)
        {
            Directory.CreateDirectory(Path.Combine(root, "UserData"));
            Directory.CreateDirectory(Path.Combine(root, "Mods"));
            MelonEnvironment.GameRootDirectory = Path.GetFullPath(root);
            // MelonLoader has the game's and the libraries' assemblies loaded before any mod starts, and
            // the outside mods here (Sell Property, the Greenhouse mod), which the mods find by type name.
            foreach (var a in typeof(Host).Assembly.GetReferencedAssemblies()) Assembly.Load(a);
            foreach (var a in new[] { "SellProperty", "GreenhouseMod" }) Assembly.Load(a);
        }

        /// <summary>Creates the mod an assembly names in its MelonInfo and registers it.</summary>
        public MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(assembly.GetName().Name);
            MelonMod.Register(mod);
            Mods.Add(mod);
            return mod;
        }

        /// <summary>OnInitializeMelon for every mod, then OnLateInitializeMelon; a throw is logged and kept.
        /// Then the game boots into its "Menu" scene (the item registry with the game's own items) and
        /// runs menuFrames frames there before any save loads.</summary>
        public void Start(int menuFrames = 60)
        {
            foreach (var m in Mods) Call(m, "OnInitializeMelon", m.OnInitializeMelon);
            foreach (var m in Mods) Call(m, "OnLateInitializeMelon", m.OnLateInitializeMelon);
            LoadManager.Boot();
            Each(m => m.OnSceneWasLoaded(0, "Menu"));
            MelonEvents.OnSceneWasLoaded.Invoke(0, "Menu");
            Each(m => m.OnSceneWasInitialized(0, "Menu"));
            Frames(menuFrames);
        }

        void Call(MelonMod m, string what, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                Failed.Add((m.Info.Name, e));
                MelonLogger.Error(m.Info.Name + " threw in " + what + ": " + e);
            }
        }

        /// <summary>The game's part of loading a save (UserData/Saves/SaveGame_1): the world's state and
        /// the "Main" scene, then the load-complete events (S1API makes the mods' phone apps first).
        /// places adds more places to the world, made before the save's data loads into them.</summary>
        public void LoadSave(Action places = null)
        {
            LoadManager.Load(Path.Combine(MelonEnvironment.UserDataDirectory, "Saves", "SaveGame_1"), places);
            S1API.Entities.NPC.CreateAll(Mods.Select(m => m.GetType().Assembly));
            GameLifecycle.PreLoad();
            Each(m => m.OnSceneWasLoaded(1, "Main"));
            MelonEvents.OnSceneWasLoaded.Invoke(1, "Main");
            Each(m => m.OnSceneWasInitialized(1, "Main"));
            GameLifecycle.LoadComplete();
        }

        /// <summary>Presses a game button for the next frame; the primary click is the left mouse button (Mouse0).</summary>
        public void Press(GameInput.ButtonCode button) { GameInput.Pressed.Add(button); if (button == GameInput.ButtonCode.PrimaryClick) Press(KeyCode.Mouse0); }

        /// <summary>Presses a key or mouse button (KeyCode.Mouse0 + n) for the next frame.</summary>
        public void Press(KeyCode key) => Input.Pressed.Add(key);

        /// <summary>Holds a game button down, or lets it go, until told otherwise.</summary>
        public void Hold(GameInput.ButtonCode button, bool down = true)
        {
            if (down) GameInput.Held.Add(button); else GameInput.Held.Remove(button);
            if (button == GameInput.ButtonCode.PrimaryClick) Hold(KeyCode.Mouse0, down);
        }

        /// <summary>Holds a key or mouse button down, or lets it go, until told otherwise.</summary>
        public void Hold(KeyCode key, bool down = true) { if (down) Input.Held.Add(key); else Input.Held.Remove(key); }

        /// <summary>Puts the pointer at a screen point (x from the left, y up from the bottom), where
        /// Input.mousePosition, the mouse and the GUI's events read it; the mouse's delta is the move.</summary>
        public void Point(Vector2 screen)
        {
            Input.Moved += screen - (Vector2)Input.mousePosition;
            Input.mousePosition = screen;
            Event.current.mousePosition = new Vector2(screen.x, Screen.height - screen.y);
        }

        /// <summary>The player takes a hotbar slot in hand (0-8), or none (-1).</summary>
        public void Equip(int slot) => Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance.Equip(slot);

        /// <summary>Runs frames: coroutines, OnUpdate, OnFixedUpdate, OnLateUpdate and OnGUI per frame.</summary>
        public void Frames(int count, float dt = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Advance(dt);
                Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance?.Pass(dt);
                MelonCoroutines.Process(Time.unscaledTime);
                Each(m => m.OnUpdate());
                Each(m => m.OnFixedUpdate());
                Each(m => m.OnLateUpdate());
                Each(m => m.OnGUI());
                GameInput.Pressed.Clear();
                Input.Pressed.Clear();
                Input.Moved = Vector2.zero;
            }
        }

        /// <summary>The game's part of saving: the save events the mods listen to, then the game writes the save.</summary>
        public void Save()
        {
            GameLifecycle.SaveStart();
            Il2CppScheduleOne.DevUtilities.Singleton<SaveManager>.Instance?.Save();
        }

        /// <summary>Leaves the scene: the mods hear it, and the scene's objects go.</summary>
        public void LeaveScene()
        {
            GameLifecycle.PreSceneChange();
            Each(m => m.OnSceneWasUnloaded(1, "Main"));
            Engine.UnloadScene();
            Each(m => m.OnSceneWasLoaded(0, "Menu"));
            MelonEvents.OnSceneWasLoaded.Invoke(0, "Menu");
        }

        /// <summary>
        /// Puts this machine, signed in to Steam as <paramref name="me"/>, in a Steam lobby with its owner
        /// and members, running the game as server (a host) or as client only (a guest).
        /// </summary>
        public void EnterLobby(ulong me, bool server, ulong lobby, ulong owner, params ulong[] members)
        {
            SteamUser.Me = me;
            SteamMatchmaking.Lobbies[lobby] = (owner, members.ToList());
            var l = Singleton<Lobby>.Instance;
            if (l == null)
            {
                l = new GameObject("Lobby").AddComponent<Lobby>();
                UnityEngine.Object.DontDestroyOnLoad(l);
            }
            l.IsInLobby = true;
            l.LobbyID = lobby;
            InstanceFinder.IsServer = server;
            InstanceFinder.IsClient = true;
        }

        /// <summary>What a lobby member (or, for member 0, the lobby itself) publishes under a key.</summary>
        public void LobbyData(ulong lobby, ulong member, string key, string value)
        {
            SteamMatchmaking.Data[(lobby, member, key)] = value;
        }

        /// <summary>A lobby member posts a message to the lobby's chat.</summary>
        public void LobbyChat(ulong lobby, ulong member, string text) =>
            SteamMatchmaking.Post(lobby, member, System.Text.Encoding.UTF8.GetBytes(text));

        /// <summary>Leaves every lobby: the game runs alone again, as its own server.</summary>
        public void LeaveLobby()
        {
            SteamMatchmaking.Lobbies.Clear();
            SteamMatchmaking.Data.Clear();
            SteamMatchmaking.Chat.Clear();
            var l = Singleton<Lobby>.Instance;
            if (l != null) { l.IsInLobby = false; l.LobbyID = 0; }
            InstanceFinder.IsServer = true;
            InstanceFinder.IsClient = true;
        }

        public void Quit()
        {
            Each(m => m.OnApplicationQuit());
            MelonPreferences.Save();
        }

        /// <summary>A callback on every mod; a throw outside the start is logged, as MelonLoader does.</summary>
        void Each(Action<MelonMod> a)
        {
            foreach (var m in Mods)
            {
                try { a(m); }
                catch (Exception e) { MelonLogger.Error(m.Info.Name + ": " + e); }
            }
        }
    }
}
