/*
 * Checks the placement rules of Camping Gear on the shared "Camping" world. These rules cover how
 * the ghost snaps and turns, which colliders count as obstacles, the hours in which
 * Gear.SleepBlocked allows sleep, and how placement records are read from and written back to the
 * save data. Each test starts from World.Fresh. The sleep test puts the static Bed.MIN_SLEEP_TIME
 * back to 0 in a finally block, so other tests see it unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ElleFen;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using ModTests;
using UnityEngine;
using Xunit;
using ZenroLix;

namespace Camping.Tests
{
    [Collection("Camping")]
    public sealed class PlacementRulesTests
    {
        readonly World w;
        public PlacementRulesTests(World world) { w = world; }

        /// <summary>
        /// The ghost is found by name on every read, so it must exist in the scene when a test
        /// reads it.
        /// </summary>
        static Transform Ghost => GameObject.Find("cg_Ghost").transform;
        /// <summary>
        /// The angle is rounded to a whole degree and wrapped into [0, 360), so a full turn reads
        /// as 0.
        /// </summary>
        static float Yaw => Mathf.Repeat(Mathf.Round(Ghost.eulerAngles.y), 360f);

        [Fact]
        public void GhostSnapsToTheNearestLotsQuarterMetreGridAndTurnsInSteps()
        {
            w.Fresh();
            w.Host.Give("cg_lantern", 5);
            Play.Look(new Vector3(-1.13f, 0f, 3.87f));
            w.Host.Frames(2);
            // -1.13 / 0.25 = -4.52 rounds to -5, giving -1.25. 3.87 / 0.25 = 15.48 rounds to 15,
            // giving 3.75.
            Play.Near(new Vector3(-1.25f, 0f, 3.75f), Ghost.position);

            w.Host.Hold(KeyCode.LeftAlt);
            w.Host.Frames(1);
            // With Left Alt held, the ghost sits exactly at the aimed point, without snapping.
            Play.Near(new Vector3(-1.13f, 0f, 3.87f), Ghost.position);
            Assert.EndsWith("[R] Turn 15°    Free placement", Placement.Hint);
            w.Host.Hold(KeyCode.LeftAlt, false);

            w.Host.Tap(KeyCode.R);
            Assert.Equal(15f, Yaw);
            for (int i = 0; i < 23; i++) { w.Host.Tap(KeyCode.R); }
            // One tap and then 23 more make 24 steps of 15°, or 360°, which wraps to 0.
            Assert.Equal(0f, Yaw);

            // The item faces the way the player looks, in quarter turns off the grid.
            Play.Look(new Vector3(-1.13f, 0f, 3.87f), 100f);
            w.Host.Frames(1);
            // A 100° view yaw goes to the nearest quarter turn, 90°.
            Assert.Equal(90f, Yaw);

            // An owned lot's first grid sets the grid's origin and turn.
            var lot = new GameObject("Lot").AddComponent<Property>();
            lot.transform.position = new Vector3(20f, 0f, 20f);
            var grid = new GameObject("Grid").AddComponent<Grid>();
            grid.transform.SetPositionAndRotation(lot.transform.position, Quaternion.Euler(0f, 30f, 0f));
            lot.Grids.Add(grid);
            // The grid is used only once the lot is owned.
            lot.SetOwned();
            var turn = Quaternion.Euler(0f, 30f, 0f);
            Play.Look(lot.transform.position + turn * new Vector3(1.13f, 0f, 0.6f), 30f);
            w.Host.Frames(1);
            // In the grid's own frame, 1.13 snaps to 1.25, and 0.6 / 0.25 = 2.4 rounds to 2,
            // giving 0.5. Facing 30° on a grid turned 30° is a quarter-turn offset of 0, so the
            // yaw is the grid's 30°.
            Play.Near(lot.transform.position + turn * new Vector3(1.25f, 0f, 0.5f), Ghost.position);
            Assert.Equal(30f, Yaw);
        }

        [Fact]
        public void ItemsFitWhereNothingSolidIsInTheWay()
        {
            w.Fresh();
            var spot = new Vector3(12f, 0f, -12f);
            Assert.NotNull(w.Place("cg_tent", spot));
            w.Host.Give("cg_tent", 1);
            // A second tent 1.5 m from the first would overlap it, so the click below places
            // nothing.
            Play.Look(spot + new Vector3(1.5f, 0f, 0f));
            w.Host.Frames(2);
            Assert.Equal("Doesn't fit here (hold Left Alt to fit it in closer)", Placement.Hint);
            w.Host.Tap(GameInput.ButtonCode.PrimaryClick);
            Assert.Single(Placement.Items);

            // A person, a trigger and a lot's boundary box are no obstacle.
            var free = new Vector3(-12f, 0f, -12f);
            var npc = new GameObject("Npc").AddComponent<NPC>();
            npc.gameObject.AddComponent<BoxCollider>().center = Vector3.up;
            npc.transform.position = free + new Vector3(0.8f, 0f, 0.5f);
            var zone = new GameObject("Zone").AddComponent<BoxCollider>();
            zone.isTrigger = true; zone.size = Vector3.one * 4f; zone.transform.position = free;
            var lot = new GameObject("Lot").AddComponent<Property>();
            var bound = new GameObject("Bounds").AddComponent<BoxCollider>();
            bound.size = new Vector3(10f, 6f, 10f); bound.transform.position = free;
            lot.propertyBoundsColliders = new[] { bound };
            // The NPC collider, the trigger and the 10 × 6 × 10 bounds box all surround the free
            // spot, and none of them may block it.
            w.Host.Frames(320);
            Play.Look(free);
            w.Host.Frames(2);
            Assert.StartsWith("[Click] Place Camping Tent", Placement.Hint);

            // A post near the edge blocks, unless Left Alt fits the tent in closer.
            var post = new GameObject("Post").AddComponent<BoxCollider>();
            // A thin 1 m post with its centre raised 0.5 m so it stands on the floor, 1 m east of
            // the spot.
            post.size = new Vector3(0.1f, 1f, 0.1f); post.transform.position = free + new Vector3(1f, 0.5f, 0f);
            w.Host.Frames(1);
            Assert.StartsWith("Doesn't fit here", Placement.Hint);
            w.Host.Hold(KeyCode.LeftAlt);
            w.Host.Frames(1);
            w.Host.Hold(KeyCode.LeftAlt, false);
            // The hint is read after Alt is released but before another frame runs, so it still
            // shows the frame in which Alt was held.
            Assert.StartsWith("[Click] Place Camping Tent", Placement.Hint);
        }

        [Fact]
        public void SleepIsAllowedFromTheBedHourUntilFourInTheMorning()
        {
            w.Fresh();
            try
            {
                // A null result means sleep is allowed. The allowed span wraps past midnight, from
                // 1800 through 2359 and from 0 through 400.
                foreach (int t in new[] { 1800, 2359, 0, 400 }) { Play.SetTime(t); Assert.Null(Gear.SleepBlocked()); }
                foreach (int t in new[] { 401, 1200, 1759 }) { Play.SetTime(t); Assert.Equal("You can sleep from 6:00 PM", Gear.SleepBlocked()); }

                Bed.MIN_SLEEP_TIME = 1230;
                Play.SetTime(1200);
                // A later bed hour shows in the message, here 12:30 PM.
                Assert.Equal("You can sleep from 12:30 PM", Gear.SleepBlocked());
                Bed.MIN_SLEEP_TIME = 2400;
                // With 2400 as the bed hour, the message still names 6:00 PM.
                Assert.Equal("You can sleep from 6:00 PM", Gear.SleepBlocked());

                NetworkSingleton<SleepController>.Instance.StartSleep();
                // During sleep the message is "Sleeping...", even at noon.
                Assert.Equal("Sleeping...", Gear.SleepBlocked());
            }
            finally { Bed.MIN_SLEEP_TIME = 0; }
        }

        [Fact]
        public void PlacementRecordsRoundTripThroughTheSaveData()
        {
            w.Fresh();
            // Three records: the second has an id the mod does not know, and the tent has all
            // optional fields, with seven numbers in Extra.
            FortifyApi.SetData("Items", "[{\"Id\":\"cg_lantern\",\"Pos\":[1,0,2],\"Rot\":[0,0,0,1]},"
                + "{\"Id\":\"cg_gone\",\"Pos\":[0,0,0],\"Rot\":[0,0,0,1]},"
                + "{\"Id\":\"cg_tent\",\"Pos\":[4,0,4],\"Rot\":[0,0.70710677,0,0.70710677],\"Active\":false,\"Channel\":3,\"Text\":\"north\",\"Extra\":[1,2,3,4,5,6,7]}]");
            Placement.Load();

            // The record with the unknown id is left out, and the others keep their order.
            Assert.Equal(new[] { "cg_lantern", "cg_tent" }, Placement.Items.Select(p => p.Spec.Id));
            var (lantern, tent) = (Placement.Items[0], Placement.Items[1]);
            // The lantern's record has no Active field, yet it loads lit.
            Assert.True(lantern.Active);
            Assert.True(lantern.Go.GetComponentInChildren<Light>(true).enabled);
            Play.Near(new Vector3(4f, 0f, 4f), tent.Go.transform.position);
            // The quaternion (0, 0.7071, 0, 0.7071) is a 90° turn about y.
            Assert.Equal(90f, Mathf.Round(tent.Go.transform.eulerAngles.y));
            Assert.False(tent.Active);
            Assert.Equal((3, "north"), (tent.Channel, tent.Text));
            // The seven numbers are read in threes as two vectors, and the seventh is dropped.
            Assert.Equal(new[] { new Vector3(1, 2, 3), new Vector3(4, 5, 6) }, tent.Extra);

            Placement.Save();
            var saved = JsonSerializer.Deserialize<List<PlacedRecord>>(FortifyApi.GetData("Items"));
            // The unknown record is not written back.
            Assert.Equal(2, saved.Count);
            // Extra is stored flat, three numbers per vector.
            Assert.Equal(new float[] { 1, 2, 3, 4, 5, 6 }, saved[1].Extra);
            Assert.Equal(new float[] { 4, 0, 4 }, saved[1].Pos);
            Assert.Equal((false, 3, "north"), (saved[1].Active, saved[1].Channel, saved[1].Text));

            // A save cut short can't be read; saving leaves it as it was.
            string cut = FortifyApi.GetData("Items")[..40];
            FortifyApi.SetData("Items", cut);
            Placement.Load();
            Placement.Save();
            Assert.Equal(cut, FortifyApi.GetData("Items"));
        }
    }
}
