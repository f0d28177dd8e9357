// Helpers the test projects share (Directory.Build.targets compiles this file into each): the host
// started in a scratch folder, what the mods logged and the game was asked to notify, and what a
// player does in a loaded world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using Il2CppSteamworks;
using MelonHost;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace ModTests
{
    public static class Play
    {
        /// <summary>Every line logged since the first host here started.</summary>
        public static readonly List<string> Log = new();
        /// <summary>The notifications the game was asked to show since then, as "title: text".</summary>
        public static readonly List<string> Notes = new();
        static bool _listening;

        /// <summary>A new game folder under the temp folder, its MelonPreferences.cfg holding prefs if given.</summary>
        public static string Root(string name, string prefs = null)
        {
            var root = Path.Combine(Path.GetTempPath(), name + "-tests-" + Guid.NewGuid().ToString("N"));
            if (prefs == null) return root;
            Directory.CreateDirectory(Path.Combine(root, "UserData"));
            File.WriteAllText(Path.Combine(root, "UserData", "MelonPreferences.cfg"), prefs);
            return root;
        }

        /// <summary>A host on a game folder with the mods loaded and started, as MelonLoader starts them: the game in its menu.</summary>
        public static Host Start(string root, params Assembly[] mods)
        {
            if (!_listening)
            {
                _listening = true;
                MelonLogger.Logged += l => { lock (Log) Log.Add(l); };
                new HarmonyLib.Harmony("ModTests.Play").Patch(
                    HarmonyLib.AccessTools.Method(typeof(Il2CppScheduleOne.UI.NotificationsManager), "SendNotification"),
                    postfix: new HarmonyLib.HarmonyMethod(typeof(Play), nameof(Noted)));
            }
            var host = new Host(root);
            foreach (var m in mods) host.Load(m);
            host.Start();
            return host;
        }

        static void Noted(string title, string subtitle) => Notes.Add(title + ": " + subtitle);

        public static bool Logged(string part) { lock (Log) return Log.Exists(l => l.Contains(part)); }

        public static PlayerInventory Inventory => PlayerSingleton<PlayerInventory>.Instance;
        public static Transform Me => Player.Local.transform;
        public static Transform Camera => PlayerSingleton<PlayerCamera>.Instance.Camera.transform;

        /// <summary>The camera looks from a point at another.</summary>
        public static void Look(Vector3 from, Vector3 at) { Camera.position = from; Camera.LookAt(at); }

        /// <summary>The camera looks at a point from 1.6 m above and 1 m back, facing yaw.</summary>
        public static void Look(Vector3 at, float yaw = 0f) => Look(From(at, yaw), at);

        static Vector3 From(Vector3 at, float yaw) => at + Vector3.up * 1.6f - Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

        /// <summary>Puts n of an item in the first free slot and takes that slot in hand.</summary>
        public static void Give(this Host host, string id, int n = 1)
        {
            Inventory.AddItemToInventory(Registry.GetItem(id).GetDefaultInstance(n));
            host.Equip(Inventory.hotbarSlots.FindIndex(s => s.ItemInstance?.ID == id));
        }

        /// <summary>Takes one of an item in hand, aims from a point at another, clicks, and empties the hand.</summary>
        public static void PlaceFromHand(this Host host, string id, Vector3 from, Vector3 at)
        {
            host.Give(id);
            Look(from, at);
            host.Frames(2);
            host.Tap(GameInput.ButtonCode.PrimaryClick);
            host.Equip(-1);
        }

        /// <summary>The same, aiming at a point from 1.6 m above and 1 m back, facing yaw.</summary>
        public static void PlaceFromHand(this Host host, string id, Vector3 at, float yaw = 0f) => host.PlaceFromHand(id, From(at, yaw), at);

        /// <summary>Presses a key, or a game button, for one frame.</summary>
        public static void Tap(this Host host, KeyCode key) { host.Press(key); host.Frames(1); }
        public static void Tap(this Host host, GameInput.ButtonCode button) { host.Press(button); host.Frames(1); }

        public static void SetTime(int hhmm) => NetworkSingleton<TimeManager>.Instance.SetTime(hhmm);

        /// <summary>The player at a rank until disposed, then back at Street Rat I.</summary>
        public static IDisposable AtRank(ERank rank, int tier)
        {
            var lm = NetworkSingleton<LevelManager>.Instance;
            lm.Rank = rank; lm.Tier = tier;
            return new Undo(() => { lm.Rank = ERank.Street_Rat; lm.Tier = 1; });
        }

        sealed class Undo : IDisposable
        {
            readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }

        public static readonly string[] HardwareStores = { "Dan's Hardware", "Handy Hank's Hardware" };
        public static ShopInterface Shop(string name) => ShopInterface.AllShops.Single(s => s != null && s.ShopName == name);
        /// <summary>What a shop asks for an item it lists.</summary>
        public static float Price(string shop, string id) => Shop(shop).Listings.Single(l => l.Item.ID == id).Price;

        /// <summary>An air conditioner heating to a temperature at a point.</summary>
        public static AirConditioner Heater(Vector3 at, float temperature)
        {
            var ac = new GameObject("AC").AddComponent<AirConditioner>();
            ac.CurrentMode = AirConditioner.EMode.Heating;
            ac.TemperatureEmitter = ac.gameObject.AddComponent<Il2CppScheduleOne.Temperature.TemperatureEmitter>();
            ac.TemperatureEmitter.Temperature = temperature;
            ac.transform.position = at;
            return ac;
        }

        /// <summary>Rain falling, as the game's rain controller with its drops; the drops.</summary>
        public static MeshRenderer Rain()
        {
            var rain = new GameObject("Rain").AddComponent<Il2CppScheduleOne.Weather.RainController>();
            var drops = new GameObject("Drops").AddComponent<MeshRenderer>();
            drops.transform.SetParent(rain.transform, false);
            return drops;
        }

        /// <summary>A worker hired at the RV and a shelf of eight slots there holding the items, until disposed.</summary>
        public sealed class Crew : IDisposable
        {
            public readonly Il2CppScheduleOne.Property.Property Rv = Il2CppScheduleOne.Property.Property.OwnedProperties[0];
            public readonly StorageEntity Shelf;
            readonly Employee _worker;

            public Crew(string id, string firstName, params (string Id, int N)[] stock)
            {
                _worker = new GameObject(id).AddComponent<Employee>();
                _worker.ID = id; _worker.FirstName = firstName;
                Rv.Employees.Add(_worker);
                Shelf = new GameObject("Shelf").AddComponent<BuildableItem>().gameObject.AddComponent<StorageEntity>();
                for (int i = 0; i < 8; i++) Shelf.ItemSlots.Add(new ItemSlot());
                Rv.BuildableItems.Add(Shelf.GetComponent<BuildableItem>());
                foreach (var (item, n) in stock) Shelf.InsertItem(Registry.GetItem(item).GetDefaultInstance(n));
            }

            public void Dispose() { Rv.Employees.Remove(_worker); Rv.BuildableItems.Remove(Shelf.GetComponent<BuildableItem>()); }
        }

        /// <summary>A lobby's chat as any member reads it: each message's sender and text.</summary>
        public static List<(ulong From, string Text)> Chat(ulong lobby)
        {
            var got = new List<(ulong, string)>();
            var buf = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(8192);
            for (int i = 0; ; i++)
            {
                int n = SteamMatchmaking.GetLobbyChatEntry(new CSteamID(lobby), i, out var from, buf, 8192, out _);
                if (n <= 0) return got;
                got.Add((from.m_SteamID, System.Text.Encoding.UTF8.GetString(((byte[])buf)[..n])));
            }
        }

        /// <summary>Two points equal as Unity compares them; both are said when not.</summary>
        public static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected == actual, expected + " != " + actual);
    }
}
