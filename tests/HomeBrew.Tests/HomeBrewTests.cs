using System;
using System.IO;
using System.Linq;
using DordeTia;
using HomeBrewMod;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Product;
using MelonHost;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace HomeBrew.Tests
{
    /// <summary>Home Brew started once by the host, as MelonLoader starts it, in a world with
    /// Earl's dead drop, and its seven stations put down in front of the player.</summary>
    public sealed class World
    {
        public readonly Host Host;
        public readonly System.Collections.Generic.List<string> Log = new();

        public World()
        {
            MelonLogger.Logged += l => { lock (Log) Log.Add(l); };
            S1API.DeadDrops.DeadDropManager.All.Add(new S1API.DeadDrops.DeadDropInstance
                { GUID = "86835825-f5f8-454d-9c74-c31e257f9cc2", Name = "BehindFireStation", Description = "behind the fire station." });
            Host = new Host(Path.Combine(Path.GetTempPath(), "homebrew-tests-" + Guid.NewGuid().ToString("N")));
            Host.Load(typeof(BrewCore).Assembly);
            Host.Start();
            Host.LoadSave();
            Host.Frames(5);
            LabHost.DevPlace();
            Host.Frames(5);
        }

        /// <summary>A placed station, emptied.</summary>
        internal LabStations.Station Station(string id)
        {
            var st = LabStations.All.First(s => s.Spec.Id == id);
            st.Queue.Clear(); st.Tray.Clear(); st.Start = -1d;
            return st;
        }

        /// <summary>Game minutes pass, a minute a frame.</summary>
        public void Minutes(int n) => Host.Frames(n, 1f);

        public static int Have(string id) => (int)LabInv.Inv.GetAmountOfItem(id);

        public static void Empty()
        {
            foreach (var s in LabInv.Inv.hotbarSlots) s.SetStoredItem(null);
        }

        public static ProductItemInstance Held(string productId) => LabInv.Inv.hotbarSlots
            .Select(s => s.ItemInstance as ProductItemInstance).FirstOrDefault(p => p != null && p.ID == productId);

        public static string Product(string key) => "eldelio.homebrew:products/" + key;
    }

    [CollectionDefinition("HomeBrew")]
    public sealed class HomeBrewCollection : ICollectionFixture<World> { }

    [Collection("HomeBrew")]
    public sealed class HomeBrewTests
    {
        readonly World w;
        public HomeBrewTests(World world) { w = world; }

        [Fact]
        public void EarlsShopSellsTheStationsAndSupplies()
        {
            var shop = LabNpcs.SupplierNpc.Supplier.Shop;
            Assert.True(shop.HasItem("br_jugrack"));
            Assert.True(shop.HasItem("br_sugar"));
            Assert.True(shop.HasItem("br_reflux"));
        }

        [Fact]
        public void AFermenterBrewsKiljuFromTheInventoryIntoTheTray()
        {
            World.Empty();
            var jug = w.Station("br_jugrack");
            Assert.Equal(2, LabInv.Give("br_sugar", -1, 2));
            Assert.Equal(1, LabInv.Give("br_yeast", -1, 1));
            Assert.Equal(2, World.Have("br_sugar"));
            int kilju = Array.FindIndex(jug.Spec.Recipes, r => r.Name == "Kilju");
            Assert.Equal(1, LabStations.CanMake(jug.Spec.Recipes[kilju]));
            Assert.Equal(1, LabStations.Load(jug, kilju, 1));
            Assert.Equal(0, World.Have("br_sugar"));
            Assert.True(jug.Working);
            w.Minutes((int)LabStations.StMinutes(jug, jug.Current) + 2);
            Assert.Single(jug.Tray);
            Assert.Equal(4, LabStations.Take(jug));
            Assert.Equal(4, World.Have(World.Product("kilju")));
        }

        [Fact]
        public void HandsOnStepsOnTheScreenSetTheBatchQuality()
        {
            World.Empty();
            var jug = w.Station("br_jugrack");
            LabInv.Give("br_juice", -1, 2);
            LabInv.Give("br_yeast", -1, 1);
            LabScreen.DevDemo("Jug Fermenter", Array.FindIndex(jug.Spec.Recipes, r => r.Name == "Hard Cider"), 0, 0f);
            Assert.True(LabScreen.Open);
            LabScreen.DevComplete(0.95f);
            Assert.Equal(new[] { 2 }, jug.Queue);          // quality 1, one up for clean work
            LabScreen.Close();
        }
    }
}
