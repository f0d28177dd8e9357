/*
 * Runs end-to-end tests of the batting cage mod inside a simulated game host. World starts the
 * host once with the mod's assembly, loads a save and runs 150 frames, and the "BattingCage"
 * collection hands that one instance to each test class, so tests share one host and each begins
 * with Fresh. World's helpers drive the player: PlaceCage places from the hand, StepUp stands at
 * the plate and presses E, and SwingAtNextPitch times a click against the cage's reported plate
 * time. Hud records each string drawn through one GUI.Label overload so a test can read one
 * frame's HUD.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BattingCage;
using Il2CppSteamworks;
using MelonLoader;
using ModTests;
using Host = MelonHost.Host;
using UnityEngine;
using Xunit;
using ZenroLix;

namespace BattingCage.Tests
{
    /// <summary>The Batting Cage started once by the host, as MelonLoader starts it, with a save loaded.</summary>
    public sealed class World
    {
        /// <summary>
        /// The simulated game host that each helper and test drives frame by frame; created once
        /// for the collection and kept across tests.
        /// </summary>
        public readonly Host Host;
        /// <summary>
        /// Folder the host runs in; tests read UserData/MelonPreferences.cfg under it to check what
        /// the mod wrote to disk.
        /// </summary>
        public readonly string Root;

        public World()
        {
            // Root is assigned inside the call so the same folder is both stored and passed to
            // Play.Start; the 150 frames after loading let the scene run its start-up before the
            // first test.
            Host = Play.Start(Root = Play.Root("battingcage"), typeof(CageCore).Assembly);
            Host.LoadSave();
            Host.Frames(150);
        }

        /// <summary>Leaves the scene and loads the save again.</summary>
        public void Reload() { Host.LeaveScene(); Host.LoadSave(); Host.Frames(150); }

        /// <summary>The world as loaded, with nothing placed, nothing in hand, no side chosen and the default pitches.</summary>
        public void Fresh()
        {
            // Preferences are reset before the reload so the session starts with no side chosen
            // (empty Bats), the High School speed and the pitch mix off.
            CageCore.Bats.Value = ""; CageCore.SpeedName.Value = "High School"; CageCore.Mix.Value = false;
            // Placement.Reset runs after the reload so no placed cage survives, and Equip(-1)
            // leaves the hand empty.
            Reload(); Placement.Reset(); Host.Equip(-1);
        }

        /// <summary>The cage last stepped up to.</summary>
        public Transform LastCage;

        /// <summary>Places a cage at a point facing yaw, from the kit in hand.</summary>
        internal Placement.Placed PlaceCage(Vector3 at, float yaw = 0f)
        {
            // Counts items before placing: if placement fails the count is unchanged and null
            // comes back, which callers assert on with Placement.Hint as the failure message.
            int before = Placement.Items.Count;
            Host.PlaceFromHand(CageCore.CageId, at, yaw);
            return Placement.Items.Count > before ? Placement.Items[^1] : null;
        }

        /// <summary>Stands at the cage's plate looking down the cage and presses the use key.</summary>
        internal void StepUp(Placement.Placed cage)
        {
            // Remembered so later checks can convert the ball's world position into this cage's
            // frame.
            var t = LastCage = cage.Go.transform;
            Play.Me.position = t.position;
            // Eye 1.6 m up and 0.2 m behind the cage origin, looking at the ground 1.5 m down the
            // cage's +z axis.
            Play.Look(t.TransformPoint(new Vector3(0f, 1.6f, -0.2f)), t.TransformPoint(new Vector3(0f, 0f, 1.5f)));
            // One frame runs before the tap so the new position and view are in effect when E is
            // read.
            Host.Frames(1);
            Host.Tap(KeyCode.E);
        }

        /// <summary>Runs frames until the next pitch is on its way, then clicks so the swing meets it offset seconds late.</summary>
        internal void SwingAtNextPitch(float offset = 0f)
        {
            // Waits up to 600 frames for the Pitch phase; if it never comes, the timing loop and
            // click still run.
            for (int i = 0; i < 600 && Cage.DevPhase != "Pitch"; i++) Host.Frames(1);
            // The swing is judged six frames (0.1 s) after the click: the click goes in the frame nearest plate time - 0.1 s + offset.
            while (Time.time + 1.5f * Time.deltaTime < Cage.DevPlateAt - 0.1f + offset) Host.Frames(1);
            // E.g. at 60 fps with plate time 10.0 s and offset 0, the target is 9.9 s and frames
            // advance until Time.time reaches about 9.875 s, so the click lands within a frame of
            // the target.
            Host.Tap(KeyCode.Mouse0);
            // Then up to 12 frames for the phase to leave Pitch, long enough for the judgement six
            // frames after the click, so callers read the finished result.
            for (int i = 0; i < 12 && Cage.DevPhase == "Pitch"; i++) Host.Frames(1);
        }

        /// <summary>A number after a label in a line such as "exit 106 launch 15".</summary>
        public static int Num(string line, string label) =>
            int.Parse(System.Text.RegularExpressions.Regex.Match(line, label + " (-?\\d+)").Groups[1].Value);
    }

    /// <summary>The texts IMGUI paints, seen from a postfix on GUI.Label.</summary>
    static class Hud
    {
        /// <summary>
        /// Shared buffer the postfix appends to; Frame clears it, runs one frame and returns a copy
        /// so later frames cannot change the caller's list.
        /// </summary>
        static readonly List<string> Painted = new();
        /// <summary>
        /// Patched once, the first time Hud is used; Harmony binds the postfix's text parameter by
        /// name to GUI.Label's text argument, so only this (Rect, string, GUIStyle) overload is
        /// seen.
        /// </summary>
        static Hud() => new HarmonyLib.Harmony("BattingCage.Tests.Hud").Patch(
            HarmonyLib.AccessTools.Method(typeof(GUI), "Label", new[] { typeof(Rect), typeof(string), typeof(GUIStyle) }),
            postfix: new HarmonyLib.HarmonyMethod(typeof(Hud), nameof(Paint)));
        static void Paint(string text) => Painted.Add(text);

        /// <summary>What one frame paints.</summary>
        public static List<string> Frame(Host host) { Painted.Clear(); host.Frames(1); return new List<string>(Painted); }
    }

    /// <summary>
    /// Binds World as a collection fixture: both test classes in this collection get the same
    /// World, and xUnit runs a collection's tests one at a time, so no two tests drive the host at
    /// once.
    /// </summary>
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
            // Every hardware store must list the cage at 2500, and the one-time notice about where
            // to buy it is already flagged shown after loading.
            w.Fresh();
            foreach (var name in Play.HardwareStores)
                Assert.Equal(2500f, Play.Price(name, "bc_cage"));
            Assert.True(MelonPreferences.GetEntry<bool>("BattingCage", "WhereNoticeShown").Value);

            // Placed at (20, 0, 10) turned 90 degrees, then saved and reloaded: exactly one item
            // must come back, with the cage id and the same position.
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
        public void ASessionPitchesAtTheChosenSpeedAndAPerfectSwingIsHitScoredAndLanded()
        {
            w.Fresh();
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            w.StepUp(cage);
            Assert.True(Cage.Batting, Placement.Hint);
            // Fresh cleared Bats, so stepping up first asks for a side; R chooses right and is
            // written to the Bats preference.
            Assert.Contains("result 'Batter up!' detail 'Pick your side of the plate first.'", Cage.DevInfo());
            w.Host.Tap(KeyCode.R);
            Assert.Equal("R", CageCore.Bats.Value);
            Assert.Contains("speed=High School", Cage.State());

            w.SwingAtNextPitch();
            // Contact always lands PERFECT (the aim plays no part), so a PERFECT swing is a normal
            // swing's top speed, 109 mph, less 5 to plus 2.
            Assert.Contains("detail 'PERFECT - PERFECT'", Cage.DevInfo());
            Assert.True(Cage.HitInPlay);
            Assert.InRange(World.Num(Cage.LastLine, "exit"), 104, 111);
            // Up to 900 frames (15 s at 60 fps) for the ball to land, then the line must carry a
            // positive distance.
            for (int i = 0; i < 900 && !Cage.BallLanded; i++) w.Host.Frames(1);
            Assert.True(Cage.BallLanded);
            Assert.True(World.Num(Cage.LastLine, "dist") > 0);
            // The crack of the bat is made once, from its formula: 0.25 s of samples at 22050 Hz.
            var data = new float[CageSound.Crack.samples];
            CageSound.Crack.GetData(data, 0);
            // At least one non-zero sample shows the clip was actually filled.
            Assert.Contains(data, v => v != 0f);
        }

        [Fact]
        public void ASecondSessionAtThePlateStartsAtHrZero()
        {
            w.Fresh();
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            w.StepUp(cage);
            w.Host.Tap(KeyCode.R);
            // Swings at up to 30 pitches until the board shows a home run, waiting up to 900
            // frames after each for the InPlay phase to end so the next swing meets a new pitch.
            void HitAHomer()
            {
                for (int pitch = 0; pitch < 30 && Cage.BoardHr == 0; pitch++)
                {
                    w.SwingAtNextPitch();
                    for (int i = 0; i < 900 && Cage.DevPhase == "InPlay"; i++) w.Host.Frames(1);
                }
            }
            HitAHomer();
            Assert.True(Cage.BoardHr > 0);
            // X is pressed rather than tapped, then 60 frames pass; after that the player is no
            // longer batting.
            w.Host.Press(KeyCode.X);
            w.Host.Frames(60);
            Assert.False(Cage.Batting);

            // Stepping back in starts at 0 on the HUD, the co-op line and the cage's board.
            w.StepUp(cage);
            Assert.True(Cage.Batting);
            Assert.Equal(0, Cage.BoardHr);
            // Hud catches the HUD text from one frame; one painted line must end with HR 0.
            Assert.Contains(Hud.Frame(w.Host), t => t.EndsWith("MPH   HR 0"));
            // The cage's own score text for home runs, found by name among its TextMeshPro
            // children.
            var board = cage.Go.transform.GetComponentsInChildren<Il2CppTMPro.TextMeshPro>().Single(t => t.name == "bc_Score_HR");
            HitAHomer();
            // One homer in the new session reads 1 on both the state and the cage board, not the
            // first session's count plus one.
            Assert.Equal(1, Cage.BoardHr);
            Assert.Equal("1", board.text);
        }

        [Fact]
        public void TheDerbyTakesTenPitchesSavesTheBestAndItUnlocksTheBats()
        {
            w.Fresh();
            // Best derby is zeroed so this derby's score becomes the new best; lifetime homers are
            // read first to compare afterwards.
            CageCore.BestDerby.Value = 0;
            int homers = CageCore.Homers.Value;
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            w.StepUp(cage);
            w.Host.Tap(KeyCode.R);
            // Y starts the derby only after R has chosen a side.
            w.Host.Tap(KeyCode.Y);
            Assert.True(Cage.InDerby);
            Assert.Contains("result 'HOME RUN DERBY' detail '10 pitches. Every home run counts.'", Cage.DevInfo());

            // Exactly ten pitches, checking the derby is still on before each; after the tenth it
            // must be over.
            for (int pitch = 0; pitch < 10; pitch++)
            {
                Assert.True(Cage.InDerby);
                w.SwingAtNextPitch();
                for (int i = 0; i < 900 && Cage.DevPhase == "InPlay"; i++) w.Host.Frames(1);
            }
            Assert.False(Cage.InDerby);
            // The banner gives the count (HOME RUN or HOME RUNS); that count must equal the saved
            // best, be added to lifetime homers and appear in the preferences file on disk.
            var banner = System.Text.RegularExpressions.Regex.Match(Cage.DevInfo(), "result 'DERBY: (\\d+) HOME RUNS?'");
            Assert.True(banner.Success, Cage.DevInfo());
            int hr = int.Parse(banner.Groups[1].Value);
            Assert.Equal(hr, CageCore.BestDerby.Value);
            Assert.Equal(homers + hr, CageCore.Homers.Value);
            Assert.Contains("BestDerby = " + hr, File.ReadAllText(Path.Combine(w.Root, "UserData", "MelonPreferences.cfg")));
            // Neon unlocks at 3 and Gold at 6: e.g. a derby of 4 homers unlocks Neon only.
            Assert.Equal(hr >= 3, Cage.Unlocked("Neon"));
            Assert.Equal(hr >= 6, Cage.Unlocked("Gold"));
        }

        [Fact]
        public void LampsFollowTheClockTreesClearAroundTheCageAndABallOffACarSetsOffItsAlarm()
        {
            w.Fresh();
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            var t = cage.Go.transform;
            // SetTime takes the clock as HHMM; 130 frames after each change, the lamps are on at
            // 20:00 and off at 12:00.
            Play.SetTime(2000);
            w.Host.Frames(130);
            Assert.True(t.Find("bc_Lamps").gameObject.activeSelf);
            Play.SetTime(1200);
            w.Host.Frames(130);
            Assert.False(t.Find("bc_Lamps").gameObject.activeSelf);
            // The clearing is keyed by the point 6.5 m down the cage on a half-metre grid.
            var clearing = GameObject.Find("WS_TreeClearings").transform;
            // Cage at (20, 0, 10) facing +z: 6.5 m down is (20, 16.5), and on a half-metre grid
            // that is 40 and 33, giving the bc_40_33 key.
            Assert.Contains(clearing.Cast<Transform>(), c => c.name.EndsWith("|bc_40_33"));

            // A van: a LandVehicle with an 80 m wide, 30 m tall, 2 m deep collider standing 15 m
            // up and 30 m down the cage, a wall that a batted ball can reach.
            var van = new GameObject("Van");
            van.AddComponent<Il2CppScheduleOne.Vehicles.LandVehicle>();
            van.AddComponent<BoxCollider>().size = new Vector3(80f, 30f, 2f);
            van.transform.position = t.TransformPoint(new Vector3(0f, 15f, 30f));
            w.StepUp(cage);
            w.Host.Tap(KeyCode.R);
            // Up to 12 pitches, stopping as soon as the last hit ends in CAR; each waits up to 300
            // frames while in play.
            for (int pitch = 0; pitch < 12 && !Cage.LastHit.EndsWith("CAR"); pitch++)
            {
                w.SwingAtNextPitch();
                for (int i = 0; i < 300 && Cage.DevPhase == "InPlay" && !Cage.LastHit.EndsWith("CAR"); i++) w.Host.Frames(1);
            }
            // LastHit starts with the name of the object struck, here the van.
            Assert.StartsWith("Van @", Cage.LastHit);
            Assert.Contains("result 'Car alarm!' detail 'You dented somebody's car. Run!'", Cage.DevInfo());
            // Destroyed so later tests don't hit the van.
            UnityEngine.Object.Destroy(van);

            // Packing the cage up lets the trees grow back.
            w.Host.Press(KeyCode.X);
            w.Host.Frames(60);
            Assert.False(Cage.Batting);
            // Looking at the packed cage, right mouse is pressed and held for 45 frames; the cage
            // is picked up and its tree clearing goes with it.
            Play.Camera.LookAt(t.TransformPoint(new Vector3(0f, 0f, 1.5f)));
            w.Host.Press(KeyCode.Mouse1);
            w.Host.Hold(KeyCode.Mouse1);
            w.Host.Frames(45);
            w.Host.Hold(KeyCode.Mouse1, false);
            Assert.Empty(Placement.Items);
            Assert.DoesNotContain(clearing.Cast<Transform>(), c => c.name.EndsWith("|bc_40_33"));
        }

        [Fact]
        public void TheHostSharesTheBoardAndAGuestAtBatInACageKeepsOthersOut()
        {
            w.Fresh();
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            try
            {
                // Joins lobby 77 as its host; member 2 then publishes a req bc_play line with
                // Slugger at bat in the cage at 20.0,10.0 and a ball at (20, 3, 30).
                w.Host.EnterLobby(1, true, 77, 1, 1, 2);
                w.Host.LobbyData(77, 2, "req bc_play", "1|Slugger=20.0,10.0|4|12|420|380|101|2|20.00,3.00,30.00");
                w.Host.Frames(90);
                // The host publishes the merged board in its own member data under bc_board, one
                // row per player, rows split by ';'.
                var board = SteamMatchmaking.GetLobbyMemberData(new CSteamID(77), new CSteamID(1), "bc_board").Split(';');
                Assert.Contains("Slugger=20.0,10.0|4|12|420|380|101|2|20.00,3.00,30.00", board);
                // The host's own row: no cage at bat ('-'), derby best, homers, longest, two -1
                // fields, current HR and no ball.
                Assert.Contains($"You=-|{CageCore.BestDerby.Value}|{CageCore.Homers.Value}|{CageCore.LongestFt.Value}|-1|-1|{Cage.BoardHr}|-", board);
                // The guest's ball flies over here too, closing 60% of the gap each quarter second.
                Assert.True((GameObject.Find("bc_Ball").transform.position - new Vector3(20f, 3f, 30f)).magnitude < 0.2f);

                // Slugger holds the cage at this spot, so stepping up is refused and the hint
                // names the batter.
                w.StepUp(cage);
                Assert.False(Cage.Batting);
                Assert.Equal("Slugger is at bat - wait your turn", Placement.Hint);
            }
            finally { w.Host.LeaveLobby(); }
        }

        [Fact]
        public void ABatterTheHostNoLongerHearsGoesStaleOnAGuest()
        {
            w.Fresh();
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            try
            {
                // Hosting, this game hears Slugger at bat in the cage once, then nothing for 7 s:
                // the board it relays keeps Slugger's eight fields, no longer at bat, with no ball.
                w.Host.EnterLobby(1, true, 77, 1, 1, 2, 3);
                w.Host.LobbyData(77, 2, "req bc_play", "2|Slugger=20.0,10.0|4|12|420|380|101|2|20.00,3.00,30.00");
                // 420 frames is the 7 s of silence at 60 fps; after it the row drops the cage and
                // ball but keeps the six numbers between them.
                w.Host.Frames(420);
                var board = SteamMatchmaking.GetLobbyMemberData(new CSteamID(77), new CSteamID(1), "bc_board").Split(';');
                Assert.Contains("Slugger=-|4|12|420|380|101|2|-", board);

                // A guest reading that board sees no ball in the air and may step up.
                w.Host.EnterLobby(3, false, 77, 1, 1, 2, 3);
                // Now as member 3, a guest: after 30 frames no ball object exists, and stepping
                // into the same cage starts batting.
                w.Host.Frames(30);
                Assert.Null(GameObject.Find("bc_Ball"));
                w.StepUp(cage);
                Assert.True(Cage.Batting, Placement.Hint);
            }
            finally { w.Host.LeaveLobby(); }
        }

        [Fact]
        public void PlacedCagesAreMirroredOverTheLobbyChat()
        {
            w.Fresh();
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            try
            {
                w.Host.EnterLobby(1, true, 77, 1, 1, 2);
                w.Host.Frames(100);
                // Chat texts sent by member 1, this game.
                var mine = Play.Chat(77).Where(m => m.From == 1).Select(m => m.Text).ToList();
                // The picture message: the wkm|bc_| key, an id, part 0 of 1, then cage id,
                // position, rotation quaternion and scale, ended by a NUL.
                Assert.Contains(mine, m => System.Text.RegularExpressions.Regex.IsMatch(m, "^wkm\\|bc_\\|\\w+\\|0\\|1\\|bc_cage;20,0,10;0,0,0,1;1,1,1\0$"));

                // A guest's one-part picture puts a cage at (50, 0, 50) turned 90 degrees about y
                // (0, 0.7071, 0, 0.7071); the mirrored copy stands at that point.
                w.Host.LobbyChat(77, 2, "wkm|bc_|x1|0|1|bc_cage;50,0,50;0,0.7071,0,0.7071;1,1,1");
                w.Host.Frames(30);
                var copy = GameObject.Find("bc_Mirror_bc_cage");
                Assert.Equal(new Vector3(50f, 0f, 50f), copy.transform.position);
            }
            finally { w.Host.LeaveLobby(); }
        }

        [Fact]
        public void FloodlightParkStandsOnTheMapWithItsPinAndFieldBattingAtHomePlate()
        {
            w.Fresh();
            Assert.NotNull(Park.Root);
            // The park root is placed at (-285, -4.8, 72).
            Assert.Equal(new Vector3(-285f, -4.8f, 72f), Park.Root.transform.position);
            // The map pin sits in a private static field, read by reflection to check its label.
            var pin = (S1API.Map.MapPOI)typeof(Park).GetField("_pin", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("Floodlight Park", pin.Label);

            // The park stands in the bay, off the land.
            GameObject.Find("Terrain").SetActive(false);
            try
            {
                // With the terrain off, standing on the home frame and pressing E starts batting
                // at the Field venue.
                Play.Me.position = Park.HomeFrame.position;
                w.Host.Frames(1);
                w.Host.Tap(KeyCode.E);
                Assert.True(Cage.Batting);
                Assert.Equal(Cage.Venue.Field, Cage.Where);
                w.Host.Tap(KeyCode.R);
                // Swings at up to 20 pitches until the splash count rises, noting in each frame of
                // flight whether the park camera is on and whether a spark object exists.
                int splashes = CageCore.Splashes.Value;
                bool cam = false, sparks = false;
                for (int pitch = 0; pitch < 20 && CageCore.Splashes.Value == splashes; pitch++)
                {
                    w.SwingAtNextPitch();
                    for (int i = 0; i < 900 && Cage.DevPhase == "InPlay"; i++) { w.Host.Frames(1); cam |= Park.CamOn; sparks |= GameObject.Find("bc_Spark") != null; }
                }
                // The loop stops at the first splash, so exactly one is added.
                Assert.Equal(splashes + 1, CageCore.Splashes.Value);
                Assert.True(cam);
                Assert.True(sparks);
            }
            finally { GameObject.Find("Terrain")?.SetActive(true); }
        }

        [Fact]
        public void FloodlightParkIsBuiltWithItsFloodlightsBoardsCageAndStands()
        {
            w.Fresh();
            var root = Park.Root.transform;
            // true includes inactive children so lights are found even while off; exactly eight
            // are named as park spots.
            var spots = root.GetComponentsInChildren<Light>(true).Where(l => l.name.StartsWith("bc_ParkSpot")).ToList();
            Assert.Equal(8, spots.Count);
            // The floodlights burn from 18:00 to 06:30.
            Play.SetTime(2000);
            // 70 frames after each clock change, every spot is on at 20:00 and off at 12:00.
            w.Host.Frames(70);
            Assert.All(spots, l => Assert.True(l.enabled));
            Play.SetTime(1200);
            w.Host.Frames(70);
            Assert.All(spots, l => Assert.False(l.enabled));

            // The splash board under the home frame shows the saved splash count.
            var splash = Park.HomeFrame.GetComponentsInChildren<Il2CppTMPro.TextMeshPro>().Single(t => t.name == "bc_Score_SPLASH");
            Assert.Equal(CageCore.Splashes.Value.ToString(), splash.text);
            // The stands along both lines bend back around the park's cage.
            Assert.NotNull(root.Find("bc_FoulStands"));
            // The stands' summary starts with a seat count of at least 1, then notes on the
            // batting cage and the R and L lines.
            Assert.Matches("^[1-9]\\d* seats, .*; batting cage .*; R: .*; L: ", ParkStands.Last);

            // Pressing E at the park's own cage gives the ParkCage venue, not Field.
            Play.Me.position = root.Find("bc_ParkCage").position;
            w.Host.Frames(1);
            w.Host.Tap(KeyCode.E);
            Assert.True(Cage.Batting);
            Assert.Equal(Cage.Venue.ParkCage, Cage.Where);
        }

        [Fact]
        public void TheBatterWearsAPosedCopyOfThePlayersCharacter()
        {
            w.Fresh();
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            // Side set to L before stepping up, so no side prompt is needed.
            CageCore.Bats.Value = "L";
            w.StepUp(cage);
            var batter = cage.Go.transform.Find("bc_Batter");
            var body = batter.Find("bc_BatterBody");
            Assert.True(body.gameObject.activeSelf);
            // The LeftHand bone of the copied body is scaled to 0.02 on every axis.
            var hand = body.GetComponentsInChildren<Transform>().Single(b => b.name == "LeftHand");
            Assert.Equal(Vector3.one * 0.02f, hand.localScale);
            // Five frames let the stance pose settle before the hips are measured in the batter's
            // frame.
            w.Host.Frames(5);
            var hips = body.GetComponentsInChildren<Transform>().Single(b => b.name == "Hips");
            // Crouched into the stance: the hips are lowered 13 cm.
            Assert.Equal(0.87f, batter.InverseTransformPoint(hips.position).y, 2);
        }
    }
}
