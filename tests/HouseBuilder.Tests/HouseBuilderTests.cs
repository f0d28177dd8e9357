using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HouseBuilder;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using Xunit;
using Host = MelonHost.Host;

namespace HouseBuilder.Tests
{
    /// <summary>House Builder started once by the host, as MelonLoader starts it, with its price setting at 2,
    /// on a loaded save with an owned lot 60 m across round the origin.</summary>
    public sealed class World
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "housebuilder-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Host Host;
        public Property Lot;

        /// <summary>The notifications the game was asked to show, as "title: text".</summary>
        public static readonly List<string> Notes = new();
        static void Noted(string title, string subtitle) => Notes.Add(title + ": " + subtitle);
        static World() => new HarmonyLib.Harmony("HouseBuilder.Tests").Patch(
            HarmonyLib.AccessTools.Method(typeof(Il2CppScheduleOne.UI.NotificationsManager), "SendNotification"),
            postfix: new HarmonyLib.HarmonyMethod(typeof(World), nameof(Noted)));

        public World()
        {
            Directory.CreateDirectory(Path.Combine(Root, "UserData"));
            File.WriteAllText(Path.Combine(Root, "UserData", "MelonPreferences.cfg"), "[HouseBuilder]\nPriceMultiplier = 2\n");
            Host = new Host(Root);
            Host.Load(typeof(HouseCore).Assembly);
            Host.Start();
            Host.LoadSave();
            MakeLot();
            Host.Frames(60);
        }

        /// <summary>Leaves the scene and loads the save again.</summary>
        public void Reload() { Host.LeaveScene(); Host.LoadSave(); MakeLot(); Host.Frames(60); }

        /// <summary>The world as loaded, with nothing built and nothing in hand, the player at the origin.</summary>
        public void Fresh()
        {
            Reload(); Placement.Reset(); Host.Equip(-1);
            foreach (var k in new[] { KeyCode.LeftAlt, KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.Mouse1 }) Host.Hold(k, false);
            Host.Hold(GameInput.ButtonCode.PrimaryClick, false);
            Me.position = Vector3.zero;
            Notes.Clear();
            Host.Frames(2);
        }

        /// <summary>An owned lot: its bounds 60 m square round the origin, and its build grid of half-metre tiles.</summary>
        void MakeLot()
        {
            Lot = new GameObject("Lot").AddComponent<Property>();
            Lot.PropertyName = "Test Lot"; Lot.PropertyCode = "testlot";
            var bounds = new GameObject("Bounds").AddComponent<BoxCollider>();
            bounds.isTrigger = true; bounds.size = new Vector3(60f, 20f, 60f);
            bounds.transform.SetParent(Lot.transform, false);
            Lot.propertyBoundsColliders = new[] { bounds };
            var grid = new GameObject("Grid").AddComponent<Grid>();
            grid.transform.SetParent(Lot.transform, false);
            grid.transform.position = new Vector3(-30f, 0f, -30f);
            grid.Width = grid.Height = 120;
            var tile = new GameObject("Tile").AddComponent<Tile>();
            tile.transform.SetParent(grid.transform, false);
            grid.RegisterTile(tile);
            Lot.Grids.Add(grid);
            Lot.SetOwned();
        }

        public static PlayerInventory Inventory => PlayerSingleton<PlayerInventory>.Instance;
        public static Transform Me => Player.Local.transform;

        /// <summary>Puts n of an item in the first free slot and takes that slot in hand.</summary>
        public void Give(string id, int n)
        {
            Inventory.AddItemToInventory(Registry.GetItem(id).GetDefaultInstance(n));
            Host.Equip(Inventory.hotbarSlots.FindIndex(s => s.ItemInstance?.ID == id));
        }

        /// <summary>The camera looks at a point from 1.6 m above and 1 m back, facing yaw.</summary>
        public static void Look(Vector3 at, float yaw = 0f)
        {
            var t = PlayerSingleton<PlayerCamera>.Instance.Camera.transform;
            t.position = at + Vector3.up * 1.6f - Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            t.LookAt(at);
        }

        /// <summary>The camera looks from a point at another.</summary>
        public static void Look(Vector3 from, Vector3 at)
        {
            var t = PlayerSingleton<PlayerCamera>.Instance.Camera.transform;
            t.position = from;
            t.LookAt(at);
        }

        /// <summary>Aims at a point with a piece in hand and clicks; the piece built there, or null.</summary>
        internal Placement.Placed Build(string id, Vector3 at, float yaw = 0f)
        {
            Give(id, 1);
            Look(at, yaw);
            Host.Frames(2);
            int before = Placement.All.Count;
            Host.Press(GameInput.ButtonCode.PrimaryClick);
            Host.Frames(1);
            Host.Equip(-1);
            Host.Frames(1);
            return Placement.All.Count > before ? Placement.All[^1] : null;
        }

        /// <summary>Puts a piece down where the mod's own dev placing puts it, for scenery around the job tested.</summary>
        internal static Placement.Placed Put(string id, Vector3 at, float yaw = 0f)
        {
            Placement.DevPlace(id, at, Quaternion.Euler(0f, yaw, 0f));
            return Placement.All[^1];
        }

        /// <summary>Looks at a built piece from 1.5 m away, at its middle.</summary>
        internal void LookAt(Placement.Placed p, Vector3? offset = null)
        {
            var at = p.Go.GetComponentsInChildren<Collider>().Select(c => c.bounds.center).First() + (offset ?? Vector3.zero);
            Look(at - Vector3.forward * 1.5f + Vector3.up * 0.3f, at);
            Host.Frames(20);
        }

        public static void SetTime(int hhmm) => NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.SetTime(hhmm);
    }

    [CollectionDefinition("HouseBuilder")]
    public sealed class HouseBuilderCollection : ICollectionFixture<World> { }

    [Collection("HouseBuilder")]
    public sealed class HouseBuilderTests
    {
        readonly World w;
        public HouseBuilderTests(World world) { w = world; }

        static Transform Ghost => GameObject.Find("HB_Ghost")?.transform;

        [Fact]
        public void TheSixtyEightPiecesAreGameItemsWithRenderedIcons()
        {
            Assert.Equal(68, Catalog.Items.Count);
            foreach (var s in Catalog.Items)
            {
                var def = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(s.Id);
                Assert.True(def != null, s.Id);
                Assert.Equal(s.Name, def.Name);
                Assert.False(def.RequiresLevelToPurchase);
                Assert.NotNull(s.Template);
            }
            // The icons are rendered six seconds after the load, one a frame.
            w.Host.Frames(1, 7f);
            w.Host.Frames(80);
            Assert.All(Catalog.Items, s => Assert.Equal(256, Registry.GetItem(s.Id).Icon.texture.width));
        }

        [Fact]
        public void PiecesAreSoldAtBothHardwareStoresAtTheSetPrice()
        {
            foreach (var name in Kit.Stores)
            {
                var shop = ShopInterface.AllShops.Single(s => s != null && s.ShopName == name);
                Assert.Equal(68, shop.Listings.Count);
                Assert.Equal(120f, shop.Listings.Single(l => l.Item.ID == "hb_foundation").Price);
                Assert.Equal(440f, shop.Listings.Single(l => l.Item.ID == "hb_light_chandelier").Price);
            }
        }

        [Fact]
        public void ClickingBuildsTheHeldPieceWhereTheGhostShowsAndUsesOneUp()
        {
            w.Fresh();
            w.Give("hb_foundation", 3);
            World.Look(new Vector3(4f, 0f, 6f));
            w.Host.Frames(2);
            Assert.True(Ghost.gameObject.activeSelf);
            Assert.Equal(new Vector3(4f, 0.15f, 6f), Ghost.position);
            Assert.StartsWith("[Click] Build Foundation    [Hold Left Alt] Skip the support rules    [Shift + drag] Lay out an area", Placement.Hint);

            w.Host.Press(GameInput.ButtonCode.PrimaryClick);
            w.Host.Frames(1);
            var p = Assert.Single(Placement.All);
            Assert.Equal("hb_foundation", p.Spec.Id);
            Assert.Equal(new Vector3(4f, 0.15f, 6f), p.Go.transform.position);
            Assert.Equal("HB_Placed_hb_foundation", p.Go.name);
            Assert.Equal(2, World.Inventory.equippedSlot.Quantity);

            // The next foundation snaps to the first one's grid, level with it.
            World.Look(new Vector3(6.3f, 0f, 6.4f));
            w.Host.Frames(1);
            Assert.Equal(new Vector3(6f, 0.15f, 6f), Ghost.position);
        }

        [Fact]
        public void TheRotateKeyTurnsAWallAndLeftAltSkipsTheSupportRules()
        {
            w.Fresh();
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 0f));
            w.Give("hb_wall", 2);
            World.Look(new Vector3(0.9f, 0.15f, 0f));
            w.Host.Frames(2);
            // On the foundation's edge, facing out from the deck.
            Assert.Equal(new Vector3(1f, 0.15f, 0f), Ghost.position);
            Assert.True(Vector3.right == Ghost.forward);
            Assert.StartsWith("[Click] Build House Wall    [R] Rotate    [Hold Left Alt] Skip the support rules", Placement.Hint);
            w.Host.Press(KeyCode.R);
            w.Host.Frames(1);
            Assert.True(Vector3.left == Ghost.forward);

            // Out on the open ground a wall has nothing to stand on, unless Left Alt is held.
            World.Look(new Vector3(5.1f, 0.15f, 8f));
            w.Host.Frames(1);
            Assert.StartsWith("Walls stand on a foundation, a floor, the wall below or between pillars    (hold Left Alt to build here anyway)", Placement.Hint);
            w.Host.Press(GameInput.ButtonCode.PrimaryClick);
            w.Host.Frames(1);
            Assert.Single(Placement.All);
            w.Host.Hold(KeyCode.LeftAlt);
            w.Host.Frames(1);
            Assert.StartsWith("[Click] Build House Wall    [R] Rotate    Free build (let go of Left Alt to follow the rules)", Placement.Hint);
            w.Host.Press(GameInput.ButtonCode.PrimaryClick);
            w.Host.Frames(1);
            w.Host.Hold(KeyCode.LeftAlt, false);
            Assert.Equal(2, Placement.All.Count);
            Assert.Equal(new Vector3(5f, 0.15f, 8f), Placement.All[1].Go.transform.position);
        }

        [Fact]
        public void HoldingTheClickAndSweepingBuildsARowThatUndoesAsOne()
        {
            w.Fresh();
            for (int i = 0; i < 4; i++) World.Put("hb_foundation", new Vector3(2f * i, 0.15f, 0f));
            w.Give("hb_wall", 5);
            World.Look(new Vector3(0f, 0.15f, -0.9f));
            w.Host.Frames(2);
            w.Host.Press(GameInput.ButtonCode.PrimaryClick);
            w.Host.Hold(GameInput.ButtonCode.PrimaryClick);
            for (int i = 0; i < 4; i++)
            {
                World.Look(new Vector3(2f * i, 0.15f, -0.9f));
                w.Host.Frames(5);
            }
            w.Host.Hold(GameInput.ButtonCode.PrimaryClick, false);
            w.Host.Frames(1);
            var walls = Placement.All.Where(p => p.Spec.Id == "hb_wall").Select(p => p.Go.transform.position).ToList();
            Assert.Equal(new[] { 0f, 2f, 4f, 6f }, walls.Select(v => v.x));
            Assert.All(walls, v => Assert.Equal(-1f, v.z));
            Assert.Equal(1, World.Inventory.equippedSlot.Quantity);

            w.Host.Hold(KeyCode.LeftControl);
            w.Host.Press(KeyCode.Z);
            w.Host.Frames(1);
            w.Host.Hold(KeyCode.LeftControl, false);
            Assert.Equal(4, Placement.All.Count);
            Assert.Equal(5, World.Inventory.equippedSlot.Quantity);
            Assert.Equal("House Builder: Undone: took back 4 piece(s).", World.Notes.Last());
        }

        [Fact]
        public void ShiftAndADragLaysOutAnAreaOfFoundations()
        {
            w.Fresh();
            w.Give("hb_foundation", 20);
            World.Look(new Vector3(-4f, 0f, 4f));
            w.Host.Frames(2);
            w.Host.Hold(KeyCode.LeftShift);
            w.Host.Press(GameInput.ButtonCode.PrimaryClick);
            w.Host.Hold(GameInput.ButtonCode.PrimaryClick);
            w.Host.Frames(1);
            World.Look(new Vector3(-4f, 0.15f, 4f) + new Vector3(4.2f, 0f, 1.9f));
            w.Host.Frames(2);
            Assert.Equal("Let go to build 6 Foundation(s): 3 x 2    [Right click] Cancel", Placement.Hint);
            Assert.Equal(6, GameObject.FindObjectsOfType<MeshRenderer>().Count(r => r.name == "HB_AreaMark"));
            w.Host.Hold(GameInput.ButtonCode.PrimaryClick, false);
            w.Host.Hold(KeyCode.LeftShift, false);
            w.Host.Frames(1);
            Assert.Equal(6, Placement.All.Count);
            Assert.Equal(14, World.Inventory.equippedSlot.Quantity);
            Assert.Equal("House Builder: Built 6 Foundation(s). Ctrl+Z takes them back.", World.Notes.Last());
            Assert.Contains(Placement.All, p => p.Go.transform.position == new Vector3(0f, 0.15f, 6f));
        }

        [Fact]
        public void HoldingRightClickPicksAPieceUpAndAnAreaIsSoldBackWhenThePocketsAreFull()
        {
            w.Fresh();
            var f = World.Put("hb_foundation", new Vector3(0f, 0.15f, 3f));
            var pillar = World.Put("hb_pillar", new Vector3(1f, 0.15f, 4f));
            w.LookAt(pillar);
            Assert.Equal("[Hold Right Click] Pick up    [Shift + Right drag] Pick up an area", Placement.Hint);
            w.Host.Press(KeyCode.Mouse1);
            w.Host.Hold(KeyCode.Mouse1);
            w.Host.Frames(40);
            w.Host.Hold(KeyCode.Mouse1, false);
            Assert.DoesNotContain(pillar, Placement.All);
            Assert.Equal("hb_pillar", World.Inventory.hotbarSlots[0].ItemInstance.ID);

            foreach (var s in World.Inventory.hotbarSlots) s.SetStoredItem(Registry.GetItem("grandfatherclock").GetDefaultInstance(1));
            float bank = NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance.onlineBalance;
            w.LookAt(f);
            w.Host.Hold(KeyCode.LeftShift);
            w.Host.Press(KeyCode.Mouse1);
            w.Host.Hold(KeyCode.Mouse1);
            w.Host.Frames(2);
            Assert.StartsWith("Let go to pick up 1 piece(s) on this storey", Placement.Hint);
            w.Host.Hold(KeyCode.Mouse1, false);
            w.Host.Hold(KeyCode.LeftShift, false);
            w.Host.Frames(1);
            Assert.Empty(Placement.All);
            Assert.Equal(bank + 60f, NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance.onlineBalance);
            Assert.Equal("House Builder: Picked up 0 piece(s), sold back 1 for $60 (no room in your pockets).", World.Notes.Last());
        }
    }
}
