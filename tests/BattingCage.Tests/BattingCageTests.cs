using System;
using System.IO;
using System.Linq;
using BattingCage;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using Host = MelonHost.Host;
using UnityEngine;
using Xunit;
using ZenroLix;

namespace BattingCage.Tests
{
    /// <summary>The Batting Cage started once by the host, as MelonLoader starts it, with a save loaded.</summary>
    public sealed class World
    {
        public readonly Host Host;
        public readonly string Root;

        public World()
        {
            Root = Path.Combine(Path.GetTempPath(), "battingcage-tests-" + Guid.NewGuid().ToString("N"));
            Host = new Host(Root);
            Host.Load(typeof(CageCore).Assembly);
            Host.Start();
            Host.LoadSave();
            Host.Frames(150);
        }

        /// <summary>Leaves the scene and loads the save again.</summary>
        public void Reload() { Host.LeaveScene(); Host.LoadSave(); Host.Frames(150); }

        /// <summary>The world as loaded, with nothing placed, nothing in hand and no side chosen.</summary>
        public void Fresh()
        {
            Reload(); Placement.Reset(); Host.Equip(-1);
            CageCore.Bats.Value = "";
        }

        public static PlayerInventory Inventory => PlayerSingleton<PlayerInventory>.Instance;
        public static Transform Player => Il2CppScheduleOne.PlayerScripts.Player.Local.transform;
        public static Transform Camera => PlayerSingleton<PlayerCamera>.Instance.Camera.transform;

        /// <summary>The camera looks at a point from 1.6 m above and 1 m back, facing yaw.</summary>
        public static void Look(Vector3 at, float yaw = 0f)
        {
            Camera.position = at + Vector3.up * 1.6f - Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Camera.LookAt(at);
        }

        /// <summary>Places a cage at a point facing yaw, from the kit in hand.</summary>
        internal Placement.Placed PlaceCage(Vector3 at, float yaw = 0f)
        {
            Inventory.AddItemToInventory(Registry.GetItem(CageCore.CageId).GetDefaultInstance(1));
            Host.Equip(Inventory.hotbarSlots.FindIndex(s => s.ItemInstance?.ID == CageCore.CageId));
            Look(at, yaw);
            Host.Frames(2);
            int before = Placement.Items.Count;
            Host.Press(GameInput.ButtonCode.PrimaryClick);
            Host.Frames(1);
            Host.Equip(-1);
            return Placement.Items.Count > before ? Placement.Items[^1] : null;
        }

        /// <summary>Stands at the cage's plate looking down the cage and presses the use key.</summary>
        internal void StepUp(Placement.Placed cage)
        {
            var t = cage.Go.transform;
            Player.position = t.position;
            Camera.position = t.TransformPoint(new Vector3(0f, 1.6f, -0.2f));
            Camera.LookAt(t.TransformPoint(new Vector3(0f, 0f, 1.5f)));
            Host.Frames(1);
            Host.Press(KeyCode.E);
            Host.Frames(1);
        }

        /// <summary>Runs frames until the next pitch is on its way, then clicks so the swing meets it offset seconds late.</summary>
        internal void SwingAtNextPitch(float offset = 0f)
        {
            for (int i = 0; i < 600 && Cage.DevPhase != "Pitch"; i++) Host.Frames(1);
            while (Time.time + Time.deltaTime < Cage.DevPlateAt - 0.09f + offset) Host.Frames(1);
            Host.Press(KeyCode.Mouse0);
            Host.Frames(1);
            for (int i = 0; i < 12 && Cage.DevPhase == "Pitch"; i++) Host.Frames(1);
        }

        public static void SetTime(int hhmm) => NetworkSingleton<TimeManager>.Instance.SetTime(hhmm);
    }

    [CollectionDefinition("BattingCage")]
    public sealed class BattingCageCollection : ICollectionFixture<World> { }

    [Collection("BattingCage")]
    public sealed class BattingCageTests
    {
        readonly World w;
        public BattingCageTests(World world) { w = world; }

        [Fact]
        public void TheCageIsSoldPlacedSavedAndBuiltAgainAndWhereToBuyIsToldOnce()
        {
            w.Fresh();
            foreach (var name in new[] { "Dan's Hardware", "Handy Hank's Hardware" })
            {
                var shop = ShopInterface.AllShops.Single(s => s != null && s.ShopName == name);
                Assert.Equal(2500f, shop.Listings.Single(l => l.Item.ID == "bc_cage").Price);
            }
            Assert.True(MelonPreferences.GetEntry<bool>("BattingCage", "WhereNoticeShown").Value);

            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f), 90f);
            Assert.True(cage != null, Placement.Hint);
            var at = cage.Go.transform.position;
            w.Host.Save();
            w.Reload();
            var back = Assert.Single(Placement.Items);
            Assert.Equal("bc_cage", back.Spec.Id);
            Assert.Equal(at, back.Go.transform.position);
        }

        [Fact]
        public void AtThePlateTheUseKeyStartsASessionThatAsksForASideFirst()
        {
            w.Fresh();
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            w.StepUp(cage);
            Assert.True(Cage.Batting, Placement.Hint);
            w.Host.Press(KeyCode.R);
            w.Host.Frames(1);
            Assert.Equal("R", CageCore.Bats.Value);
            w.SwingAtNextPitch();
            Console.WriteLine(Cage.LastLine + " / " + Cage.DevInfo());
            w.Host.Frames(400);
            Console.WriteLine(Cage.LastLine + " / " + Cage.DevInfo());
        }
    }
}
