using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ElleFen;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using ModTests;
using UnityEngine;
using Xunit;

namespace HouseBuilder.Tests
{
    [Collection("HouseBuilder")]
    public sealed class HouseRulesTests
    {
        readonly World w;
        public HouseRulesTests(World world) { w = world; }

        static Transform Ghost => GameObject.Find("HB_Ghost").transform;

        /// <summary>Where the ghost shows with the player's feet at a height, looking from one point at another.</summary>
        (Vector3 at, string hint) Aim(float feet, Vector3 from, Vector3 at)
        {
            Play.Me.position = new Vector3(from.x, feet, from.z);
            Play.Look(from, at);
            w.Host.Frames(1);
            var g = GameObject.Find("HB_Ghost");
            return (g != null ? g.transform.position : new Vector3(float.NaN, 0f, 0f), Placement.Hint);
        }

        [Fact]
        public void PiecesSnapToTheFirstFoundationsGridOneStoreyEveryThreeMetres()
        {
            w.Fresh();
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 0f), 30f);
            var turn = Quaternion.Euler(0f, 30f, 0f);
            Vector3 G(float x, float y, float z) => turn * new Vector3(x, 0f, z) + Vector3.up * y;

            // The next foundation goes to the cell nearest the aim, level with the first.
            w.Host.Give("hb_foundation", 1);
            Play.Near(G(2f, 0.15f, 2f), Aim(0f, G(1.6f, 1.75f, 1.3f), G(2.3f, 0f, 1.8f)).at);
            // A wall goes on the cell edge nearest the aim: local (2.8, 0.4) is the edge at x 3.
            w.Host.Equip(-1); w.Host.Give("hb_wall", 1);
            World.Put("hb_foundation", G(2f, 0.15f, 0f), 30f);
            Play.Near(G(3f, 0.15f, 0f), Aim(0f, G(1.5f, 1.75f, 0f), G(2.8f, 0.15f, 0.4f)).at);
            // Standing a storey up, on a floor, the wall goes on that storey's edge.
            World.Put("hb_floor", G(0f, 3.15f, 0f), 30f);
            Play.Near(G(-1f, 3.15f, 0f), Aim(3.2f, G(0f, 4.85f, 0f), G(-0.9f, 3.15f, 0f)).at);
            // A pillar snaps to the cell corners.
            w.Host.Equip(-1); w.Host.Give("hb_pillar", 1);
            Play.Near(G(1f, 0.15f, 1f), Aim(0f, G(0f, 1.75f, -0.5f), G(0.7f, 0.15f, 1.2f)).at);
            // Without the game's ghost materials the ghost is drawn see-through.
            Assert.All(Ghost.GetComponentsInChildren<Renderer>(), r => Assert.Equal(0.3f, r.sharedMaterial.color.a, 3));
            // A floor goes a storey up when looking up, and is refused when looking down.
            w.Host.Equip(-1); w.Host.Give("hb_floor", 1);
            Assert.StartsWith("Look up to put in a ceiling", Aim(0f, G(2f, 1.75f, 2f), G(2f, 0.15f, 4f)).hint);
            Play.Near(G(2f, 3.15f, 0f), Aim(0f, G(2f, 1.75f, -1.6f), G(2.2f, 3.15f, 0.3f)).at);
        }

        [Fact]
        public void AFoundationSitsLevelWithTheHouseOrJustAboveTheGround()
        {
            w.Fresh();
            var mound = new GameObject("Mound").AddComponent<BoxCollider>();
            mound.size = new Vector3(1f, 1f, 1f);
            w.Host.Give("hb_foundation", 1);
            // A new house sits 0.15 m above the highest ground under it, on 5 cm steps.
            mound.transform.position = new Vector3(-10f, 0.73f, 0f);
            Play.Near(new Vector3(-10f, 1.4f, 0f), Aim(0f, new Vector3(-10f, 3f, -2f), new Vector3(-10f, 1.23f, 0f)).at);
            // Next to a house it stays level with it; ground higher than its top is refused.
            World.Put("hb_foundation", new Vector3(10f, 0.15f, 0f));
            mound.transform.position = new Vector3(12.7f, 0.5f, 0.7f);
            var next = Aim(0f, new Vector3(12f, 1.75f, -2f), new Vector3(12.2f, 0.15f, -0.2f));
            Play.Near(new Vector3(12f, 0.15f, 0f), next.at);
            Assert.StartsWith("The ground is too high here", next.hint);
            // Ground falling away more than 2.9 m under the top is too steep.
            World.Put("hb_foundation", new Vector3(-10f, 2.95f, 10f));
            mound.transform.position = new Vector3(-8f, -0.3f, 10f);
            var steep = Aim(0f, new Vector3(-8f, 4.6f, 8f), new Vector3(-8f, 2.95f, 10f));
            Play.Near(new Vector3(-8f, 2.95f, 10f), steep.at);
            Assert.StartsWith("Too steep here", steep.hint);
            // More than 24 m from the nearest foundation a new house starts where you aim, on half-metre steps.
            Play.Near(new Vector3(13.5f, 0.15f, 25.5f), Aim(0f, new Vector3(13.3f, 1.75f, 24f), new Vector3(13.3f, 0f, 25.4f)).at);
            UnityEngine.Object.Destroy(mound.gameObject);
        }

        [Fact]
        public void SavedPieceRecordsComeBackAndThoseThatCantAreKeptInTheSave()
        {
            w.Fresh();
            FortifyApi.SetData("Houses", JsonSerializer.Serialize(new object[]
            {
                new { Id = "hb_wall", Pos = new[] { 1f, 0.15f, 2f }, Rot = new[] { 0f, 0.7071068f, 0f, 0.7071068f }, Closed = false, Channel = 5 },
                new { Id = "hb_gone", Pos = new[] { 3f, 0f, 3f }, Rot = new[] { 0f, 0f, 0f, 1f }, Closed = true, Channel = 0 },
                new { Id = "hb_pillar", Pos = new[] { 4f, 0.15f }, Rot = new[] { 0f, 0f }, Closed = false, Channel = 0 },
                new { Id = "hb_pillar", Pos = (float[])null, Rot = new[] { 0f, 0f, 0f, 1f }, Closed = false, Channel = 0 },
            }));
            Placement.Load();
            Assert.Equal(new[] { "hb_wall", "hb_pillar" }, Placement.All.Select(p => p.Spec.Id));
            Play.Near(new Vector3(1f, 0.15f, 2f), Placement.All[0].Go.transform.position);
            Assert.True(Quaternion.Euler(0f, 90f, 0f) == Placement.All[0].Go.transform.rotation);
            Assert.Equal(5, Placement.All[0].Channel);
            // Short arrays fall back to the origin and no turn.
            Play.Near(Vector3.zero, Placement.All[1].Go.transform.position);

            w.Host.Save();
            var saved = JsonDocument.Parse(FortifyApi.GetData("Houses")).RootElement.EnumerateArray().Select(e => e.GetProperty("Id").GetString());
            Assert.Equal(new[] { "hb_wall", "hb_pillar", "hb_gone" }, saved);

            // A save cut short can't be read; saving leaves it as it was until a piece is built.
            string cut = FortifyApi.GetData("Houses")[..40];
            FortifyApi.SetData("Houses", cut);
            Placement.Load();
            w.Host.Save();
            Assert.Equal(cut, FortifyApi.GetData("Houses"));
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 3f));
            w.Host.Save();
            Assert.Equal("hb_foundation", JsonDocument.Parse(FortifyApi.GetData("Houses")).RootElement[0].GetProperty("Id").GetString());
        }

        [Fact]
        public void UndoGoesBackFortyStepsAtMost()
        {
            w.Fresh();
            for (int i = 0; i < 41; i++) Placement.DevPlaceAt("hb_pillar", i - 20f, 0.15f, 10f, 0f);
            for (int i = 0; i < 41; i++)
            {
                w.Host.Hold(KeyCode.LeftControl);
                w.Host.Tap(KeyCode.Z);
            }
            w.Host.Hold(KeyCode.LeftControl, false);
            var left = Assert.Single(Placement.All);
            Play.Near(new Vector3(-20f, 0.15f, 10f), left.Go.transform.position);
            Assert.Equal(40u, Play.Inventory.GetAmountOfItem("hb_pillar"));
            Assert.Equal("House Builder: Nothing to undo.", Play.Notes.Last());
        }

        [Fact]
        public void PaintStepsThroughEighteenColoursBothWays()
        {
            w.Fresh();
            World.Put("hb_foundation", new Vector3(0f, 0.15f, 3f));
            var wall = World.Put("hb_wall_glass", new Vector3(0f, 0.15f, 2f), 180f);
            w.LookAt(wall);
            for (int i = 0; i < 17; i++) { w.Host.Tap(KeyCode.P); }
            Assert.Equal(17, wall.Channel);
            w.Host.Frames(1);
            Assert.Contains("Paint (black)", Placement.Hint);
            w.Host.Tap(KeyCode.P);
            Assert.Equal(0, wall.Channel);
            w.Host.Hold(KeyCode.LeftShift); w.Host.Tap(KeyCode.P); w.Host.Hold(KeyCode.LeftShift, false);
            Assert.Equal(17, wall.Channel);
            // A lamp keeps its colour and brightness in one channel: colour + 16 × level.
            var lamp = World.Put("hb_light_table", new Vector3(2f, 0.15f, 3f));
            w.LookAt(lamp);
            for (int i = 0; i < 9; i++) { w.Host.Tap(KeyCode.P); }
            for (int i = 0; i < 2; i++) { w.Host.Tap(KeyCode.B); }
            Assert.Equal(0 + 16 * 2, lamp.Channel);
            w.Host.Frames(1);
            Assert.Contains("Colour (warm white)    [B] Brightness (dim)", Placement.Hint);
        }

        [Fact]
        public void TheFloorLayersFileIsNamedAfterTheSaveFolderAndItsPath()
        {
            w.Fresh();
            World.Put("hb_foundation", new Vector3(20f, 0.15f, 20f));
            w.Host.Frames(200);
            string folder = Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.LoadedGameFolderPath;
            uint hash = 2166136261u;
            foreach (char ch in folder.TrimEnd('/', '\\').ToLowerInvariant().Replace('\\', '/')) { hash ^= ch; hash *= 16777619u; }
            var file = Path.Combine(w.Root, "UserData", "HouseBuilder", "FloorLayers", "SaveGame_1_" + hash.ToString("x8") + ".json");
            Assert.True(File.Exists(file));
            // Heights are kept in 5 cm steps: 0.15 m is layer 3.
            Assert.Contains("\"3\"", File.ReadAllText(file));
        }

        [Fact]
        public void ALayoutSplitIntoPartsShowsOnceEveryPartIsInWhateverTheOrder()
        {
            w.Fresh();
            w.Host.EnterLobby(100, true, 6, 200, 100, 200);
            try
            {
                var lines = Enumerable.Range(0, 120).Select(i => "hb_pillar;" + (i % 12) * 2 + ",0.15," + (i / 12) * 2 + ";0,0,0,2");
                string payload = string.Join("~", lines);
                Assert.InRange(payload.Length, 3001, 6000);
                string[] parts = { payload[..3000], payload[3000..] };
                w.Host.LobbyChat(6, 200, "wkm|hbp|zz9|1|2|" + parts[1]);
                // A part with a bad header or another key is passed over.
                w.Host.LobbyChat(6, 200, "wkm|hbp|zz9|2|99|x");
                w.Host.LobbyChat(6, 200, "wkm|cgx|zz9|0|1|hb_pillar;0,0,0;0,0,0,1");
                w.Host.Frames(20);
                Assert.Empty(CoopMirror.All);
                w.Host.LobbyChat(6, 200, "wkm|hbp|zz9|0|2|" + parts[0]);
                w.Host.Frames(20);
                Assert.Equal(120, CoopMirror.All.Count);
                // Rotations are made whole again, and a piece without the closed and channel fields is open, on channel 0.
                Assert.True(Quaternion.identity == CoopMirror.All[0].Go.transform.rotation);
                Assert.False(CoopMirror.All[0].Closed);
                Play.Near(new Vector3(22f, 0.15f, 18f), CoopMirror.All[119].Go.transform.position);
            }
            finally { w.Host.LeaveLobby(); }
            w.Host.Frames(2);
        }
    }
}
