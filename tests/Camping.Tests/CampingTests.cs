/*
 * Starts Camping Gear once through the host and shares that world with every test class in the
 * "Camping" collection. The world has its prices doubled and a flat floor added after each load.
 * Because the world carries over between tests, each test first calls Fresh, which reloads the
 * save, clears placements, empties the hand and releases held keys. The tests then drive clicks
 * and keys through the host and check the placement hint text, the list of placed items and the
 * inventory.
 */
using System.Linq;
using Camping;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using ModTests;
using Host = MelonHost.Host;
using UnityEngine;
using Xunit;
using ZenroLix;

namespace Camping.Tests
{
    /// <summary>Camping Gear started once by the host, as MelonLoader starts it, with its price setting at 2.</summary>
    public sealed class World
    {
        public readonly Host Host;

        public World()
        {
            // The config text sets PriceMultiplier to 2, so the store prices asserted below are
            // the ones expected with that setting.
            Host = Play.Start(Play.Root("camping", "[CampingGear]\nPriceMultiplier = 2\n"), typeof(CampCore).Assembly);
            Host.LoadSave();
            // The floor is built after the save loads, and again on every Reload, so each loaded
            // scene has ground at y = 0 for aiming and placing.
            Ground();
            Host.Frames(150);
        }

        /// <summary>Leaves the scene and loads the save again, with flat ground to stand on.</summary>
        public void Reload() { Host.LeaveScene(); Host.LoadSave(); Ground(); Host.Frames(150); }

        /// <summary>The world as loaded, with nothing placed and nothing in hand.</summary>
        public void Fresh()
        {
            // Alt and right mouse are released so a hold left over from an earlier test cannot
            // turn on free placement or start a pack-up.
            Reload(); Placement.Reset(); Host.Equip(-1);
            Host.Hold(KeyCode.LeftAlt, false); Host.Hold(KeyCode.Mouse1, false);
        }

        static void Ground()
        {
            var g = new GameObject("Ground");
            // A 60 × 60 m box, 1 m thick, centred at y = -0.5, so its top face lies at y = 0.
            // Items placed on it stand at height 0, as the tests expect.
            g.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);
            g.transform.position = new Vector3(0f, -0.5f, 0f);
        }

        /// <summary>Aims at a point with an item in hand and clicks; the item placed there, or null.</summary>
        internal Placement.Placed Place(string id, Vector3 at, float yaw = 0f)
        {
            // The count is compared before and after the click. A failed placement leaves the
            // count unchanged and returns null. Otherwise the newest entry, the last one, is
            // returned.
            int before = Placement.Items.Count;
            Host.PlaceFromHand(id, at, yaw);
            return Placement.Items.Count > before ? Placement.Items[^1] : null;
        }

        /// <summary>Looks at a placed item from 1.5 m away, at its collider's height.</summary>
        internal void LookAtPlaced(Placement.Placed p)
        {
            var box = p.Go.GetComponent<BoxCollider>();
            var at = p.Go.transform.TransformPoint(box.center);
            // The eye is 1.5 m towards -z and 0.3 m above the collider centre, looking at it. The
            // frame that follows lets the hint update for that view.
            Play.Look(at - Vector3.forward * 1.5f + Vector3.up * 0.3f, at);
            Host.Frames(1);
        }
    }

    /// <summary>
    /// A collection fixture: one World is built for all classes marked [Collection("Camping")], so
    /// state from one test can reach the next.
    /// </summary>
    [CollectionDefinition("Camping")]
    public sealed class CampingCollection : ICollectionFixture<World> { }

    [Collection("Camping")]
    public sealed class CampingTests
    {
        readonly World w;
        public CampingTests(World world) { w = world; }

        [Fact]
        public void TentBagAndLanternAreSoldAtBothHardwareStoresAtTheSetPrice()
        {
            w.Fresh();
            foreach (var name in Play.HardwareStores)
            {
                Assert.Equal(900f, Play.Price(name, "cg_tent"));
                Assert.Equal(240f, Play.Price(name, "cg_sleepingbag"));
                Assert.Equal(120f, Play.Price(name, "cg_lantern"));
            }
        }

        [Fact]
        public void ClickingPlacesTheItemInHandOnTheGridAndUsesOneUp()
        {
            w.Fresh();
            w.Host.Give("cg_tent", 2);
            // The aimed point snaps to the quarter-metre grid: 1.13 / 0.25 = 4.52 rounds to 5,
            // giving 1.25, and 2.6 / 0.25 = 10.4 rounds to 10, giving 2.5. The result is the
            // position asserted after the click.
            Play.Look(new Vector3(1.13f, 0f, 2.6f));
            w.Host.Frames(2);
            Assert.Equal("[Click] Place Camping Tent    [R] Rotate    [Hold Left Alt] Place freely", Placement.Hint);
            Assert.True(GameObject.Find("cg_Ghost").activeSelf);

            w.Host.Tap(GameInput.ButtonCode.PrimaryClick);

            var p = Assert.Single(Placement.Items);
            Assert.Equal("cg_tent", p.Spec.Id);
            Assert.Equal(new Vector3(1.25f, 0f, 2.5f), p.Go.transform.position);
            // Two tents were given and one was placed, so one is left.
            Assert.Equal(1, Play.Inventory.equippedSlot.Quantity);
        }

        [Fact]
        public void HoldingRightClickPacksAnItemUpUnlessTheInventoryIsFull()
        {
            w.Fresh();
            var bag = w.Place("cg_sleepingbag", new Vector3(-3f, 0f, 4f));
            // Every hotbar slot is filled with another item, so packing up has nowhere to put the
            // bag.
            foreach (var s in Play.Inventory.hotbarSlots) s.SetStoredItem(Registry.GetItem("grandfatherclock").GetDefaultInstance(1));
            w.LookAtPlaced(bag);
            Assert.EndsWith("[Hold Right Click] Pack up", Placement.Hint);

            w.Host.Press(KeyCode.Mouse1);
            w.Host.Hold(KeyCode.Mouse1);
            bool told = false;
            // The "full" message may show for only some of these frames, so any frame showing it
            // counts.
            for (int i = 0; i < 45; i++) { w.Host.Frames(1); told |= Placement.Hint == "Your inventory is full"; }
            Assert.True(told);
            Assert.Contains(bag, Placement.Items);

            // Freeing one slot, then pressing again, restarts the hold. After 45 frames the bag
            // goes into that freed slot.
            Play.Inventory.hotbarSlots[8].SetStoredItem(null);
            w.Host.Press(KeyCode.Mouse1);
            w.Host.Frames(45);
            w.Host.Hold(KeyCode.Mouse1, false);
            Assert.Empty(Placement.Items);
            Assert.Equal("cg_sleepingbag", Play.Inventory.hotbarSlots[8].ItemInstance.ID);
        }

        [Fact]
        public void UseKeySwitchesTheLanternAndTheSaveKeepsIt()
        {
            w.Fresh();
            var lantern = w.Place("cg_lantern", new Vector3(2f, 0f, -4f));
            Assert.True(lantern.Go.GetComponentInChildren<Light>(true).enabled);
            w.LookAtPlaced(lantern);
            Assert.StartsWith("[E] Switch off the lantern", Placement.Hint);

            w.Host.Tap(KeyCode.E);
            Assert.False(lantern.Active);
            Assert.False(lantern.Go.GetComponentInChildren<Light>(true).enabled);

            // Saving and then reloading checks that the off state is stored and rebuilt, not only
            // kept in memory.
            w.Host.Save();
            w.Reload();
            var back = Assert.Single(Placement.Items);
            Assert.False(back.Active);
            Assert.False(back.Go.GetComponentInChildren<Light>(true).enabled);
        }

        [Fact]
        public void UseKeyOnTheTentOpensTheSleepMenuOnlyWhenTheHourAllows()
        {
            w.Fresh();
            var tent = w.Place("cg_tent", new Vector3(5f, 0f, 5f));
            var menu = Singleton<SleepMenu>.Instance;

            // Times are hhmm, so 1200 is noon, before the allowed hour, and E does nothing. At
            // 2130 sleeping is allowed and E opens the menu.
            Play.SetTime(1200);
            w.LookAtPlaced(tent);
            Assert.Equal("You can sleep from 6:00 PM    [Hold Right Click] Pack up", Placement.Hint);
            w.Host.Tap(KeyCode.E);
            Assert.False(menu.IsMenuOpen);

            Play.SetTime(2130);
            w.Host.Frames(1);
            Assert.Equal("[E] Sleep in the tent    [Hold Right Click] Pack up", Placement.Hint);
            w.Host.Tap(KeyCode.E);
            Assert.True(menu.IsMenuOpen);
        }

        [Fact]
        public void PlacedItemsAreSavedAndBuiltAgainOnLoad()
        {
            w.Fresh();
            var tent = w.Place("cg_tent", new Vector3(-5f, 0f, -5f), 90f);
            // On failure, the message shows the hint that explains why.
            Assert.True(tent != null, Placement.Hint);
            var bag = w.Place("cg_sleepingbag", new Vector3(2f, 0f, -5f));
            Assert.True(bag != null, Placement.Hint);
            var (tentAt, tentRot, bagAt) = (tent.Go.transform.position, tent.Go.transform.rotation, bag.Go.transform.position);

            w.Host.Save();
            w.Reload();

            // The loaded items come back in the order they were placed.
            Assert.Equal(new[] { "cg_tent", "cg_sleepingbag" }, Placement.Items.Select(p => p.Spec.Id));
            Assert.Equal(tentAt, Placement.Items[0].Go.transform.position);
            // Unity's == on Quaternion allows a small tolerance. Assert.Equal would compare
            // exactly.
            Assert.True(tentRot == Placement.Items[0].Go.transform.rotation);
            Assert.Equal(bagAt, Placement.Items[1].Go.transform.position);
            // The rebuilt object is named with the "cg_Placed_" prefix followed by the item id.
            Assert.Equal("cg_Placed_cg_tent", Placement.Items[0].Go.name);
        }
    }
}
