/*
 * Drives the House Builder mod through player input on a hosted game and checks what it builds,
 * shows and saves. One World, shared by the "HouseBuilder" collection, starts the mod with a
 * config that doubles prices. It passes MakeLot to every save load, so each load rebuilds an owned
 * 60 m lot with a build grid and rain. Most tests begin with Fresh, which reloads the save so
 * earlier pieces are gone and lets go of any held input. They then aim with Play.Look, press keys
 * through the host, and read Placement.All, Placement.Hint and Play.Notes. Build places a piece
 * from the hand as a player would, while Put uses the mod's dev placing for surrounding pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HouseBuilder;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using ModTests;
using UnityEngine;
using Xunit;
using Host = MelonHost.Host;

namespace HouseBuilder.Tests
{
    /// <summary>House Builder started once by the host, as MelonLoader starts it, with its price setting at 2,
    /// on a loaded save with an owned lot 60 m across round the origin, and rain.</summary>
    public sealed class World
    {
        /// <summary>
        /// Play.Root is given the mod's config text, so the world starts with PriceMultiplier 2.
        /// The floor-layer test later reads saved files under this same root.
        /// </summary>
        public readonly string Root = Play.Root("housebuilder", "[HouseBuilder]\nPriceMultiplier = 2\n");
        public readonly Host Host;
        public Property Lot;

        public World()
        {
            Host = Play.Start(Root, typeof(HouseCore).Assembly);
            // MakeLot is passed to LoadSave as a callback, so the lot exists within each load;
            // every Reload passes it again and replaces Lot with the new load's property.
            Host.LoadSave(MakeLot);
            Host.Frames(60);
        }

        /// <summary>Leaves the scene and loads the save again.</summary>
        public void Reload(int frames = 60) { Host.LeaveScene(); Host.LoadSave(MakeLot); Host.Frames(frames); }

        /// <summary>The world as loaded, with nothing built and nothing in hand, the player at the origin.</summary>
        public void Fresh()
        {
            // Placement.Reset and Equip(-1) clear the placer and the hand. Every key a test may
            // hold is released because held input lasts across tests, and clearing Notes keeps
            // Last() to this test's messages.
            Reload(); Placement.Reset(); Host.Equip(-1);
            foreach (var k in new[] { KeyCode.LeftAlt, KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.Mouse1 }) Host.Hold(k, false);
            Host.Hold(GameInput.ButtonCode.PrimaryClick, false);
            Play.Me.position = Vector3.zero;
            Play.Notes.Clear();
            Host.Frames(2);
        }

        /// <summary>An owned lot: its bounds 60 m square round the origin, and its build grid of half-metre tiles.</summary>
        void MakeLot()
        {
            // A new Property is made on each load. Its trigger box, 60 × 20 × 60 and centred on
            // it, bounds the lot from −30 to 30 on x and z.
            Lot = new GameObject("Lot").AddComponent<Property>();
            Lot.PropertyName = "Test Lot"; Lot.PropertyCode = "testlot";
            var bounds = new GameObject("Bounds").AddComponent<BoxCollider>();
            bounds.isTrigger = true; bounds.size = new Vector3(60f, 20f, 60f);
            bounds.transform.SetParent(Lot.transform, false);
            Lot.propertyBoundsColliders = new[] { bounds };
            var grid = new GameObject("Grid").AddComponent<Grid>();
            grid.transform.SetParent(Lot.transform, false);
            // The grid is shifted by −30 on x and z, so 120 tiles of half a metre, 60 m, cover the
            // same square as the bounds.
            grid.transform.position = new Vector3(-30f, 0f, -30f);
            grid.Width = grid.Height = 120;
            var tile = new GameObject("Tile").AddComponent<Tile>();
            tile.transform.SetParent(grid.transform, false);
            // One tile is registered with the grid before the grid is added to the lot.
            grid.RegisterTile(tile);
            Lot.Grids.Add(grid);
            // SetOwned makes the lot buildable, and Play.Rain starts the weather the roof test
            // needs.
            Lot.SetOwned();
            Play.Rain();
        }

        /// <summary>Aims at a point with a piece in hand and clicks; the piece built there, or null.</summary>
        internal Placement.Placed Build(string id, Vector3 at, float yaw = 0f)
        {
            // A new piece shows up as All growing after one frame; All[^1] is then the newest, and
            // an unchanged count gives null when the placement was refused.
            int before = Placement.All.Count;
            Host.PlaceFromHand(id, at, yaw);
            Host.Frames(1);
            return Placement.All.Count > before ? Placement.All[^1] : null;
        }

        /// <summary>Puts a piece down where the mod's own dev placing puts it, for scenery around the job tested.</summary>
        internal static Placement.Placed Put(string id, Vector3 at, float yaw = 0f)
        {
            // DevPlace turns the yaw into a rotation about y, and the new piece is the last in All
            // afterwards.
            Placement.DevPlace(id, at, Quaternion.Euler(0f, yaw, 0f));
            return Placement.All[^1];
        }

        /// <summary>Looks at a built piece from 1.5 m away, at its middle.</summary>
        internal void LookAt(Placement.Placed p, Vector3? offset = null)
        {
            // The centre of the first collider's bounds is used, so a piece without colliders
            // throws. The eye sits 1.5 m back along −z and 0.3 m up, and 20 frames pass before the
            // hint is read.
            var at = p.Go.GetComponentsInChildren<Collider>().Select(c => c.bounds.center).First() + (offset ?? Vector3.zero);
            Play.Look(at - Vector3.forward * 1.5f + Vector3.up * 0.3f, at);
            Host.Frames(20);
        }
    }

    [CollectionDefinition("HouseBuilder")]
    public sealed class HouseBuilderCollection : ICollectionFixture<World> { }

    [Collection("HouseBuilder")]
    public sealed class HouseBuilderTests
    {
        readonly World w;
        public HouseBuilderTests(World world) { w = world; }

        /// <summary>
        /// Found by name on each read; null while no ghost object exists.
        /// </summary>
        static Transform Ghost => GameObject.Find("HB_Ghost")?.transform;

        [Fact]
        public void TheSixtyEightPiecesAreGameItemsWithRenderedIcons()
        {
            // Every catalog piece must be registered as a storable item with the same name, no
            // rank requirement and a template.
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
            // Each store lists all 68 hb_ pieces, and the prices include the multiplier of 2 from
            // the config.
            foreach (var name in Kit.Stores)
            {
                Assert.Equal(68, Play.Shop(name).Listings.Count(l => l.Item.ID.StartsWith("hb_")));
                Assert.Equal(120f, Play.Price(name, "hb_foundation"));
                Assert.Equal(440f, Play.Price(name, "hb_light_chandelier"));
            }
        }

        [Fact]
        public void ClickingBuildsTheHeldPieceWhereTheGhostShowsAndUsesOneUp()
        {
            w.Fresh();
            w.Host.Give("hb_foundation", 3);
            Play.Look(new Vector3(4f, 0f, 6f));
            w.Host.Frames(2);
            Assert.True(Ghost.gameObject.activeSelf);
            // The ghost sits at 0.15 height, directly under the aimed point; every foundation in
            // these tests is put at that height.
            Assert.Equal(new Vector3(4f, 0.15f, 6f), Ghost.position);
            Assert.StartsWith("[Click] Build Foundation    [Hold Left Alt] Skip the support rules    [Shift + drag] Lay out an area", Placement.Hint);

            // Building takes one foundation from the equipped stack, 3 down to 2, and names the
            // object after the piece's id.
            w.Host.Tap(GameInput.ButtonCode.PrimaryClick);
            var p = Assert.Single(Placement.All);
            Assert.Equal("hb_foundation", p.Spec.Id);
            Assert.Equal(new Vector3(4f, 0.15f, 6f), p.Go.transform.position);
            Assert.Equal("HB_Placed_hb_foundation", p.Go.name);
            Assert.Equal(2, Play.Inventory.equippedSlot.Quantity);

            // The next foundation snaps to the first one's grid, level with it.
            Play.Look(new Vector3(6.3f, 0f, 6.4f));
            w.Host.Frames(1);
            // With foundations 2 m apart, as the row tests place them, the ghost snaps from the
            // first at x 4, z 6: 6.3 is 2.3 from 4 and goes to 6, and 6.4 is 0.4 from 6 and stays
            // at 6.
            Assert.Equal(new Vector3(6f, 0.15f, 6f), Ghost.position);
        }

        [Fact]
        public void TheRotateKeyTurnsAWallAndLeftAltSkipsTheSupportRules()
        {
            w.Fresh();
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 0f));
            w.Host.Give("hb_wall", 2);
            Play.Look(new Vector3(0.9f, 0.15f, 0f));
            w.Host.Frames(2);
            // On the foundation's edge, facing out from the deck.
            Assert.Equal(new Vector3(1f, 0.15f, 0f), Ghost.position);
            // Aiming at x 0.9 puts the wall on the foundation's edge at x 1, facing +x; R turns it
            // round to face −x.
            Assert.True(Vector3.right == Ghost.forward);
            Assert.StartsWith("[Click] Build House Wall    [R] Rotate    [Hold Left Alt] Skip the support rules", Placement.Hint);
            w.Host.Tap(KeyCode.R);
            Assert.True(Vector3.left == Ghost.forward);

            // Out on the open ground a wall has nothing to stand on, unless Left Alt is held.
            Play.Look(new Vector3(5.1f, 0.15f, 8f));
            w.Host.Frames(1);
            Assert.StartsWith("Walls stand on a foundation, a floor, the wall below or between pillars    (hold Left Alt to build here anyway)", Placement.Hint);
            // With no support the click builds nothing, so only the foundation is in All.
            w.Host.Tap(GameInput.ButtonCode.PrimaryClick);
            Assert.Single(Placement.All);
            // Holding Left Alt switches the hint to free build, and the click then builds at the
            // aimed point, snapped from x 5.1 to 5.
            w.Host.Hold(KeyCode.LeftAlt);
            w.Host.Frames(1);
            Assert.StartsWith("[Click] Build House Wall    [R] Rotate    Free build (let go of Left Alt to follow the rules)", Placement.Hint);
            w.Host.Tap(GameInput.ButtonCode.PrimaryClick);
            w.Host.Hold(KeyCode.LeftAlt, false);
            Assert.Equal(2, Placement.All.Count);
            Assert.Equal(new Vector3(5f, 0.15f, 8f), Placement.All[1].Go.transform.position);
        }

        [Fact]
        public void HoldingTheClickAndSweepingBuildsARowThatUndoesAsOne()
        {
            w.Fresh();
            for (int i = 0; i < 4; i++) World.Put("hb_foundation", new Vector3(2f * i, 0.15f, 0f));
            w.Host.Give("hb_wall", 5);
            Play.Look(new Vector3(0f, 0.15f, -0.9f));
            w.Host.Frames(2);
            // Press starts the click and Hold keeps it down while the view sweeps four foundation
            // edges at z −0.9, five frames each. One wall is built per edge, snapped to z −1.
            w.Host.Press(GameInput.ButtonCode.PrimaryClick);
            w.Host.Hold(GameInput.ButtonCode.PrimaryClick);
            for (int i = 0; i < 4; i++)
            {
                Play.Look(new Vector3(2f * i, 0.15f, -0.9f));
                w.Host.Frames(5);
            }
            w.Host.Hold(GameInput.ButtonCode.PrimaryClick, false);
            w.Host.Frames(1);
            var walls = Placement.All.Where(p => p.Spec.Id == "hb_wall").Select(p => p.Go.transform.position).ToList();
            Assert.Equal(new[] { 0f, 2f, 4f, 6f }, walls.Select(v => v.x));
            Assert.All(walls, v => Assert.Equal(-1f, v.z));
            // Five walls were given and four built, so one is left.
            Assert.Equal(1, Play.Inventory.equippedSlot.Quantity);

            // Ctrl+Z takes the whole sweep back as one step: the four walls go, the four
            // foundations stay, and all five walls return to the hand.
            w.Host.Hold(KeyCode.LeftControl);
            w.Host.Tap(KeyCode.Z);
            w.Host.Hold(KeyCode.LeftControl, false);
            Assert.Equal(4, Placement.All.Count);
            Assert.Equal(5, Play.Inventory.equippedSlot.Quantity);
            Assert.Equal("House Builder: Undone: took back 4 piece(s).", Play.Notes.Last());
        }

        [Fact]
        public void ShiftAndADragLaysOutAnAreaOfFoundations()
        {
            w.Fresh();
            w.Host.Give("hb_foundation", 20);
            w.Host.Hold(KeyCode.LeftShift);
            // The drag runs from (−4, 0, 4) to (0.2, 0.15, 5.9). At 2 m apart that spans x −4, −2
            // and 0 and z 4 and 6, the 3 × 2 area in the hint.
            void Drag()
            {
                Play.Look(new Vector3(-4f, 0f, 4f));
                w.Host.Frames(2);
                w.Host.Press(GameInput.ButtonCode.PrimaryClick);
                w.Host.Hold(GameInput.ButtonCode.PrimaryClick);
                w.Host.Frames(1);
                Play.Look(new Vector3(-4f, 0.15f, 4f) + new Vector3(4.2f, 0f, 1.9f));
                w.Host.Frames(2);
            }
            Drag();
            Assert.Equal("Let go to build 6 Foundation(s): 3 x 2    [Right click] Cancel", Placement.Hint);
            Assert.Equal(6, GameObject.FindObjectsOfType<MeshRenderer>().Count(r => r.name == "HB_AreaMark"));
            // Right click during the drag cancels it: the marks go and nothing is built when the
            // click is released.
            w.Host.Tap(KeyCode.Mouse1);
            w.Host.Hold(GameInput.ButtonCode.PrimaryClick, false);
            w.Host.Frames(1);
            Assert.DoesNotContain(GameObject.FindObjectsOfType<MeshRenderer>(), r => r.name == "HB_AreaMark");
            Assert.Empty(Placement.All);

            // In a world loaded again the marks show as before.
            w.Fresh();
            // After the reload the second drag must show its six marks again.
            w.Host.Give("hb_foundation", 20);
            w.Host.Hold(KeyCode.LeftShift);
            Drag();
            Assert.Equal(6, GameObject.FindObjectsOfType<MeshRenderer>().Count(r => r.name == "HB_AreaMark"));
            // Releasing the click builds the area: 20 minus 6 leaves 14 in hand, and (0, 0.15, 6)
            // is one of the six.
            w.Host.Hold(GameInput.ButtonCode.PrimaryClick, false);
            w.Host.Hold(KeyCode.LeftShift, false);
            w.Host.Frames(1);
            Assert.Equal(6, Placement.All.Count);
            Assert.Equal(14, Play.Inventory.equippedSlot.Quantity);
            Assert.Equal("House Builder: Built 6 Foundation(s). Ctrl+Z takes them back.", Play.Notes.Last());
            Assert.Contains(Placement.All, p => p.Go.transform.position == new Vector3(0f, 0.15f, 6f));
        }

        [Fact]
        public void HoldingRightClickPicksAPieceUpAndAnAreaIsSoldBackWhenThePocketsAreFull()
        {
            w.Fresh();
            var f = World.Put("hb_foundation", new Vector3(0f, 0.15f, 3f));
            var pillar = World.Put("hb_pillar", new Vector3(1f, 0.15f, 4f));
            // LookAt aims at the pillar's collider centre, where the hint offers pick-up.
            w.LookAt(pillar);
            Assert.Equal("[Hold Right Click] Pick up    [Shift + Right drag] Pick up an area", Placement.Hint);
            w.Host.Press(KeyCode.Mouse1);
            w.Host.Hold(KeyCode.Mouse1);
            // Right click held for 40 frames picks the pillar up into the first hotbar slot.
            w.Host.Frames(40);
            w.Host.Hold(KeyCode.Mouse1, false);
            Assert.DoesNotContain(pillar, Placement.All);
            Assert.Equal("hb_pillar", Play.Inventory.hotbarSlots[0].ItemInstance.ID);

            // Every hotbar slot is filled with another item so there is no room, and the online
            // balance is read before the area pick-up.
            foreach (var s in Play.Inventory.hotbarSlots) s.SetStoredItem(Registry.GetItem("grandfatherclock").GetDefaultInstance(1));
            float bank = NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance.onlineBalance;
            w.LookAt(f);
            w.Host.Hold(KeyCode.LeftShift);
            w.Host.Press(KeyCode.Mouse1);
            w.Host.Hold(KeyCode.Mouse1);
            w.Host.Frames(2);
            // The area pick-up finds one piece on this storey. With full pockets it is sold back,
            // adding 60 to the balance, half the 120 the foundation is listed at.
            Assert.StartsWith("Let go to pick up 1 piece(s) on this storey", Placement.Hint);
            w.Host.Hold(KeyCode.Mouse1, false);
            w.Host.Hold(KeyCode.LeftShift, false);
            w.Host.Frames(1);
            Assert.Empty(Placement.All);
            Assert.Equal(bank + 60f, NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance.onlineBalance);
            Assert.Equal("House Builder: Picked up 0 piece(s), sold back 1 for $60 (no room in your pockets).", Play.Notes.Last());
        }

        /// <summary>
        /// Holds each modifier, taps the key and then releases them, so no modifier stays down into
        /// the next step.
        /// </summary>
        void Use(KeyCode key, params KeyCode[] held)
        {
            foreach (var k in held) w.Host.Hold(k);
            w.Host.Tap(key);
            foreach (var k in held) w.Host.Hold(k, false);
        }

        [Fact]
        public void DoorsSwingGaragesRollTogetherAndForACarAndShuttersCloseAtNight()
        {
            w.Fresh();
            // SetTime takes hours and minutes as one number, as the clock check further on shows,
            // so this is 12:00.
            Play.SetTime(1200);
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 3f));
            var door = World.Put("hb_wall_door", new Vector3(0f, 0.15f, 2f), 180f);
            w.LookAt(door);
            Assert.StartsWith("[E] Open the door    [P/Shift+P] Paint (white)", Placement.Hint);
            // E toggles the door; after 30 frames its pivot stands at 260° about y and Closed
            // reads true.
            Use(KeyCode.E);
            w.Host.Frames(30);
            Assert.True(door.Closed);
            Assert.Equal(260f, Mathf.Round(door.Go.transform.Find("DoorPivot").localEulerAngles.y));

            // Two garage walls 2 m apart roll as one: E on g1 also rolls g2, whose door shrinks to
            // 0.06 in y.
            var g1 = World.Put("hb_wall_garage", new Vector3(6f, 0.15f, 2f), 180f);
            var g2 = World.Put("hb_wall_garage", new Vector3(8f, 0.15f, 2f), 180f);
            w.LookAt(g1);
            Assert.StartsWith("[E] Open the garage door", Placement.Hint);
            Use(KeyCode.E);
            w.Host.Frames(90);
            Assert.True(g1.Closed && g2.Closed);
            Assert.Equal(0.06f, g2.Go.transform.Find("GaragePivot/GarageDoor").localScale.y, 3);
            // A second E brings g1's door back to full height.
            Use(KeyCode.E);
            w.Host.Frames(90);
            Assert.Equal(1f, g1.Go.transform.Find("GaragePivot/GarageDoor").localScale.y, 3);
            // A car someone sits in, in front of the opening, rolls it up.
            var car = new GameObject("Car").AddComponent<Il2CppScheduleOne.Vehicles.LandVehicle>();
            // An occupied vehicle 4 m out from the opening, at z −2, must roll g1 up again within
            // 120 frames.
            car.IsOccupied = true;
            car.transform.position = new Vector3(6f, 0.5f, -2f);
            w.Host.Frames(120);
            Assert.Equal(0.06f, g1.Go.transform.Find("GaragePivot/GarageDoor").localScale.y, 3);
            UnityEngine.Object.Destroy(car.gameObject);

            var shutter = World.Put("hb_wall_glass_shutters", new Vector3(-6f, 0.15f, 2f), 180f);
            w.Host.Frames(10);
            Assert.False(shutter.Closed);
            // At 19:00 the shutters close on their own; E still reopens them, rolled to 0.05 in y.
            Play.SetTime(1900);
            w.Host.Frames(90);
            Assert.True(shutter.Closed);
            Assert.Equal(1f, shutter.Go.transform.Find("RollPivot/RollShutter").localScale.y, 3);
            w.LookAt(shutter);
            Assert.StartsWith("[E] Open the shutters", Placement.Hint);
            Use(KeyCode.E);
            w.Host.Frames(90);
            Assert.False(shutter.Closed);
            Assert.Equal(0.05f, shutter.Go.transform.Find("RollPivot/RollShutter").localScale.y, 3);
            // The clock is set back to 07:00 so later tests do not start at night.
            Play.SetTime(700);
            w.Host.Frames(5);
        }

        [Fact]
        public void ThePaintKeyPaintsAWallOrEveryWallJoinedToIt()
        {
            w.Fresh();
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 3f));
            var a = World.Put("hb_wall_glass", new Vector3(0f, 0.15f, 2f), 180f);
            var b = World.Put("hb_wall_glass", new Vector3(2f, 0.15f, 2f), 180f);
            var far = World.Put("hb_wall_glass", new Vector3(8f, 0.15f, 2f), 180f);
            w.LookAt(a);
            Assert.StartsWith("[P/Shift+P] Paint (white)    [Ctrl+P] Paint all connected walls", Placement.Hint);
            // P changes only the aimed wall's colour, from 0 to 1, and two Shift+P presses then
            // take it from 1 to 17.
            Use(KeyCode.P);
            Assert.Equal(1, a.Channel);
            Assert.Equal(0, b.Channel);
            Use(KeyCode.P, KeyCode.LeftShift);
            Use(KeyCode.P, KeyCode.LeftShift);
            Assert.Equal(17, a.Channel);
            // Ctrl+P paints every wall joined to a: the first press sets a and b to 0 and the
            // second to 1, while far, 8 m away and unjoined, stays at 0. The colour also reaches
            // a's saved record.
            Use(KeyCode.P, KeyCode.LeftControl);
            Assert.Equal(new[] { 0, 0, 0 }, new[] { a.Channel, b.Channel, far.Channel });
            Use(KeyCode.P, KeyCode.LeftControl);
            Assert.Equal(new[] { 1, 1, 0 }, new[] { a.Channel, b.Channel, far.Channel });
            Assert.Equal("House Builder: Painted 2 connected wall(s) blue-grey.", Play.Notes.Last());
            Assert.Equal(1, a.Rec.Channel);
        }

        [Fact]
        public void LampsSwitchAndChangeColourAndBrightnessDecorTakesPaintAndClocksKeepTime()
        {
            w.Fresh();
            var lamp = World.Put("hb_light_floor", new Vector3(0f, 0f, 3f));
            w.LookAt(lamp);
            Assert.Equal("[E] Turn off    [P] Colour (warm white)    [B] Brightness (soft)    [Hold Right Click] Pick up    [Shift + Right drag] Pick up an area", Placement.Hint);
            var light = lamp.Go.GetComponentInChildren<Light>(true);
            // E switches the lamp off. After P and B the lamp is on again, with Channel 1 + 16,
            // the colour from LightColors[1] and an intensity of 2.4 × 2.1.
            Use(KeyCode.E);
            w.Host.Frames(20);
            Assert.True(lamp.Closed);
            Assert.False(light.enabled);
            Use(KeyCode.P);
            Use(KeyCode.B);
            w.Host.Frames(20);
            Assert.False(lamp.Closed);
            Assert.Equal(1 + 16, lamp.Channel);
            Assert.True(light.enabled);
            Assert.Equal(Decor.LightColors[1].Item2, light.color);
            Assert.Equal(2.4f * 2.1f, light.intensity, 4);

            var mailbox = World.Put("hb_mailbox", new Vector3(3f, 0f, 3f));
            w.LookAt(mailbox);
            Assert.StartsWith("[P] Colour (cream)", Placement.Hint);
            // Decor takes paint through P: channel 1 colours every dc_paint renderer with
            // Fabric[1].
            Use(KeyCode.P);
            w.Host.Frames(20);
            Assert.Equal(1, mailbox.Channel);
            Assert.All(mailbox.Go.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "dc_paint"),
                r => Assert.Equal(Decor.Fabric[1].Item2, r.sharedMaterial.color));

            var fountain = World.Put("hb_drinking_fountain", new Vector3(-3f, 0f, 3f));
            w.LookAt(fountain);
            // E on the fountain posts a note.
            Use(KeyCode.E);
            Assert.Equal("Drinking Fountain: Ahh, nice and cold.", Play.Notes.Last());

            var clock = World.Put("hb_clock", new Vector3(6f, 1.5f, 3f));
            // At 1430 the hands read 14:30: the hour hand at 2.5 × 30° = 75° and the minute hand
            // at 30 × 6° = 180°, both as negative angles about z.
            Play.SetTime(1430);
            w.Host.Frames(20);
            Assert.True(Quaternion.Euler(0f, 0f, -75f) == clock.Go.transform.Find("dc_hour").localRotation);
            Assert.True(Quaternion.Euler(0f, 0f, -180f) == clock.Go.transform.Find("dc_minute").localRotation);
        }

        [Fact]
        public void ThePiecesTidyThemselvesUp()
        {
            w.Fresh();
            // Two walls in a row and one round the corner: no post where the row runs on, one at the corner.
            var a = World.Put("hb_wall", new Vector3(0f, 0.15f, -1f), 180f);
            var b = World.Put("hb_wall", new Vector3(2f, 0.15f, -1f), 180f);
            var c = World.Put("hb_wall", new Vector3(3f, 0.15f, 0f), 90f);
            // Two roofs sloping up to a ridge.
            var r1 = World.Put("hb_roof", new Vector3(10f, 3.15f, 0f));
            var r2 = World.Put("hb_roof", new Vector3(10f, 3.15f, 2f), 180f);
            // A pillar on the ground and one a storey up, and two pillars in one spot.
            var low = World.Put("hb_pillar", new Vector3(-9f, 0.15f, 9f));
            var up = World.Put("hb_pillar", new Vector3(-9f, 3.15f, 9f));
            var twin1 = World.Put("hb_pillar", new Vector3(-5f, 0.15f, 9f));
            var twin2 = World.Put("hb_pillar", new Vector3(-5f, 0.15f, 9f));
            World.Put("hb_foundation", new Vector3(-8f, 0.15f, 8f));
            // Two frames let the pieces update their trim from their neighbours before the parts
            // are read.
            w.Host.Frames(2);

            // Find returns null for a missing part, so a renamed part fails with a
            // NullReferenceException here.
            bool On(Placement.Placed p, string part) => p.Go.transform.Find(part).gameObject.activeSelf;
            // a and b meet in the row with no post; b and c meet at the corner with one; the free ends show theirs.
            Assert.Equal(new[] { false, true, true, false, true, false },
                new[] { On(a, "PostL"), On(a, "PostR"), On(b, "PostL"), On(b, "PostR"), On(c, "PostL"), On(c, "PostR") });
            // Of the two roofs meeting at the ridge only one draws it, while both keep their
            // eaves.
            Assert.True(On(r1, "Ridge") && !On(r2, "Ridge"));
            Assert.True(On(r1, "Eave") && On(r2, "Eave"));
            Assert.True(On(r1, "GableL0") && On(r1, "GableR0") && !On(r1, "GableL1"));
            // Only the ground pillar shows a footing. Of the two pillars in one spot, the first is
            // hidden entirely and the second stays visible.
            Assert.True(On(low, "Footing"));
            Assert.False(On(up, "Footing"));
            Assert.All(twin1.Go.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.Contains(twin2.Go.GetComponentsInChildren<Renderer>(true), r => r.enabled);
        }

        [Fact]
        public void RainStaysOutUnderRoofsAndTreesAreClearedRoundFoundations()
        {
            w.Fresh();
            // The rain's mesh renderer is read once; whether it is enabled tells whether drops are
            // drawn around the viewpoint.
            var drops = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Weather.RainController>().GetComponentInChildren<MeshRenderer>();
            // The foundation is built from the hand, and the build adds a tree clearing for it
            // under WS_TreeClearings.
            var f = w.Build("hb_foundation", new Vector3(0f, 0f, 6f));
            Assert.NotNull(f);
            Assert.Contains(GameObject.Find("WS_TreeClearings").transform.Cast<Transform>(), t => t.name.EndsWith("|hb_0_12"));
            World.Put("hb_floor", new Vector3(0f, 3.15f, 6f));
            // Under the floor laid 3 m above the foundation, with the view along z, the drops are
            // hidden after 150 frames. The weather counts a point over the foundation as covered
            // but not one at z 9.
            Play.Look(new Vector3(0f, 1.75f, 5.5f), new Vector3(0f, 1.75f, 8f));
            w.Host.Frames(150);
            Assert.False(drops.enabled);
            var weather = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Weather.EnvironmentManager>();
            Assert.True(weather.IsPositionUnderCover(new Vector3(0.5f, 1.5f, 6.5f)));
            Assert.False(weather.IsPositionUnderCover(new Vector3(0.5f, 1.5f, 9f)));
            Play.Look(new Vector3(0f, 1.75f, 12f), new Vector3(0f, 1.75f, 14f));
            w.Host.Frames(20);
            Assert.True(drops.enabled);

            // Taking the foundation back lets the trees grow there again.
            w.Host.Hold(KeyCode.LeftControl);
            // Ctrl+Z takes the foundation back, and its clearing goes with it.
            w.Host.Tap(KeyCode.Z);
            w.Host.Hold(KeyCode.LeftControl, false);
            w.Host.Frames(1);
            Assert.DoesNotContain(GameObject.Find("WS_TreeClearings").transform.Cast<Transform>(), t => t.name.EndsWith("|hb_0_12"));
        }

        /// <summary>The lot's build grids named for House Builder's floor layers.</summary>
        Dictionary<string, Grid> Layers() => w.Lot.Grids.ToArray().Where(g => g.name.StartsWith("HB_FloorLayer")).ToDictionary(g => g.name);

        [Fact]
        public void DecksGetBuildGridsForTheGamesGridItemsThatComeBackBeforeThePlacesLoad()
        {
            w.Fresh();
            // A foundation and a floor a storey up each get a floor-layer grid after 70 frames.
            // Ordering by name length puts _3 before _63, and the upper grid holds 9 tiles just
            // above the floor's 3.15.
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 0f));
            World.Put("hb_floor", new Vector3(0f, 3.15f, 0f));
            w.Host.Frames(70);
            var layers = Layers();
            Assert.Equal(new[] { "HB_FloorLayer_3", "HB_FloorLayer_63" }, layers.Keys.OrderBy(k => k.Length));
            Assert.Equal(9, layers["HB_FloorLayer_63"].Tiles.Count);
            Assert.Equal(3.162f, layers["HB_FloorLayer_63"].transform.position.y, 3);

            // 130 more frames pass before the layer file under the root is read; it maps the lot
            // code to each layer's list of tile strings.
            w.Host.Frames(130);
            var file = Directory.GetFiles(Path.Combine(w.Root, "UserData", "HouseBuilder", "FloorLayers")).Single();
            var saved = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<string>>>>(File.ReadAllText(file));
            Assert.Equal(9, saved["testlot"]["63"].Count);
            Assert.Contains("60,60", saved["testlot"]["63"]);

            // Loading the save again, the upper grid stands with its id before the game's places load their items onto it.
            w.Host.Save();
            // Reload(0) runs no frames after the load, so the upper grid is checked straight after
            // the load.
            w.Reload(0);
            var back = Layers()["HB_FloorLayer_63"];
            Assert.Equal(9, back.Tiles.Count);
            // The expected id is the MD5 of the lot and layer key made into a Guid; the same input
            // gives the same 16 bytes on every load, and GUIDManager must resolve it to the
            // rebuilt grid.
            var id = new Il2CppSystem.Guid(new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("hb_floorlayer:testlot:63"))).ToString());
            Assert.Same(back, GUIDManager.GetObject<Grid>(id));
            w.Host.Frames(2);
        }

        [Fact]
        public void PiecesGoOnlyOnOwnedGroundOrAPropKitLot()
        {
            w.Fresh();
            w.Host.Give("hb_foundation", 2);
            // x 40 lies outside the lot's bounds, which end at 30, so the hint refuses and a click
            // builds nothing.
            Play.Look(new Vector3(40f, 0f, 0f));
            w.Host.Frames(2);
            Assert.Equal("You can only build on a property you own", Placement.Hint);
            w.Host.Tap(GameInput.ButtonCode.PrimaryClick);
            Assert.Empty(Placement.All);

            // A lot a Prop Kit bought (the Treehouse Hideout's kit) counts while it is owned.
            var kit = typeof(TreehouseHideout.TreeCore).Assembly.GetType("Schedule2.Game.PropKit");
            var frame = new GameObject("KitLot").transform;
            frame.position = new Vector3(60f, 0f, 0f);
            bool owned = true;
            // Register is a static non-public method of the Prop Kit type, reached by reflection
            // on the other mod's assembly. The ownership callback captures owned so the test can
            // flip it.
            kit.GetMethod("Register", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null,
                new object[] { "hb_test_kit", "Kit Lot", (Func<Transform>)(() => frame), Vector3.zero, 10f, 10f, (Func<bool>)(() => owned), 3f, false });
            // The finally removes the kit from the static Specs dictionary so it does not outlive
            // this test.
            try
            {
                Play.Look(new Vector3(62f, 0f, 3f));
                // 70 frames pass before each hint check, once with the kit lot owned and once
                // after owned turns false.
                w.Host.Frames(70);
                Assert.StartsWith("[Click] Build Foundation", Placement.Hint);
                owned = false;
                w.Host.Frames(70);
                Assert.Equal("You can only build on a property you own", Placement.Hint);
            }
            finally { ((System.Collections.IDictionary)kit.GetField("Specs").GetValue(null)).Remove("hb_test_kit"); }
        }

        [Fact]
        public void BuiltPiecesAreSavedWithTheSaveAndBuiltAgainOnLoad()
        {
            w.Fresh();
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 3f));
            var door = World.Put("hb_wall_door", new Vector3(0f, 0.15f, 2f), 180f);
            var wall = World.Put("hb_wall", new Vector3(1f, 0.15f, 3f), 90f);
            w.LookAt(door);
            // Opening the door and painting the wall give the save a closed flag and a channel to
            // keep.
            Use(KeyCode.E);
            w.LookAt(wall);
            Use(KeyCode.P);
            var was = Placement.All.Select(p => (p.Spec.Id, p.Go.transform.position, p.Go.transform.rotation)).ToList();

            w.Host.Save();
            // The save data under the key Houses is a JSON array holding three entries here, as
            // many as the pieces put down.
            Assert.Equal(3, System.Text.Json.JsonDocument.Parse(ElleFen.FortifyApi.GetData("Houses")).RootElement.GetArrayLength());
            w.Reload();
            // Pieces come back in the same order. Positions are compared with Play.Near, and
            // rotations with Unity's Quaternion ==, which allows a tiny difference.
            Assert.Equal(was.Select(x => x.Id), Placement.All.Select(p => p.Spec.Id));
            for (int i = 0; i < was.Count; i++)
            {
                Play.Near(was[i].position, Placement.All[i].Go.transform.position);
                Assert.True(was[i].rotation == Placement.All[i].Go.transform.rotation);
            }
            Assert.True(Placement.All[1].Closed);
            Assert.Equal(1, Placement.All[2].Channel);
            Assert.Equal("HB_Placed_hb_wall_door", Placement.All[1].Go.name);
        }

        [Fact]
        public void TheCompanionsHouseKitIsKeptOutOfTheShops()
        {
            var shop = S1API.Shops.ShopManager.GetShopByName("Dan's Hardware");
            // Builds a bare storable furniture item whose id and name are both the given id.
            S1API.Items.ItemDefinition Item(string id) => S1API.Items.Storable.ItemCreator.CreateBuilder()
                .WithBasicInfo(id, id, "", S1API.Items.ItemCategory.Furniture).WithPricing(10f, 0.5f).Build();
            // The shop refuses htf_house_wall but accepts htf_lockdown, two items built the same
            // way but with different ids.
            Assert.False(shop.AddItem(Item("htf_house_wall")));
            Assert.False(shop.HasItem("htf_house_wall"));
            Assert.True(shop.AddItem(Item("htf_lockdown")));
            Assert.True(shop.HasItem("htf_lockdown"));
        }

        [Fact]
        public void InALobbyTheLayoutGoesOutOverTheChatAndOtherPlayersLayoutsShowHere()
        {
            w.Fresh();
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 3f));
            // Lobby 5, the local id 100 and the other member 200 appear in the Chat and LobbyChat
            // calls below.
            w.Host.EnterLobby(100, true, 5, 100, 100, 200);
            try
            {
                w.Host.Frames(10);
                // The layout message is trimmed of trailing NUL characters and split on |, and
                // field 2 is left out of the comparison. Field 5 holds the foundation as id,
                // position, rotation quaternion and two numbers.
                var sent = Assert.Single(Play.Chat(5), m => m.From == 100).Text.TrimEnd('\0').Split('|');
                Assert.Equal(new[] { "wkm", "hbp", "0", "1", "hb_foundation;0,0.15,3;0,0,0,1;0;0" },
                    new[] { sent[0], sent[1], sent[3], sent[4], sent[5] });

                // Pieces in the other player's message are separated by ~: a foundation turned 90°
                // about y, and a door whose last two numbers become Closed and channel 4.
                w.Host.LobbyChat(5, 200, "wkm|hbp|ab12cd1|0|1|hb_foundation;10,0.15,10;0,0.7071,0,0.7071;0;0~hb_wall_door;10,0.15,9;0,0,0,1;1;4");
                w.Host.Frames(20);
                // Their pieces become mirrors in CoopMirror.All, named HB_Mirror_ plus the id, not
                // entries in Placement.All.
                Assert.Equal(2, CoopMirror.All.Count);
                var m = CoopMirror.All[0];
                Assert.True(m.Mirror);
                Assert.Equal("HB_Mirror_hb_foundation", m.Go.name);
                Play.Near(new Vector3(10f, 0.15f, 10f), m.Go.transform.position);
                Assert.True(Quaternion.Euler(0f, 90f, 0f) == m.Go.transform.rotation);
                Assert.True(CoopMirror.All[1].Closed);
                Assert.Equal(4, CoopMirror.All[1].Channel);
                // Their pieces are none of ours to pick up.
                Play.Look(new Vector3(10f, 0.15f, 10f));
                w.Host.Frames(20);
                Assert.Null(Placement.Hint);
            }
            finally { w.Host.LeaveLobby(); }
            // After LeaveLobby in the finally, two frames pass and the mirrors must all be gone.
            w.Host.Frames(2);
            Assert.Empty(CoopMirror.All);
        }
    }
}
