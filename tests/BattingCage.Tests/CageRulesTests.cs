/*
 * Tests the numbers and formats behind batting on the shared World: pitch speeds with their flight
 * times and swing windows, how early or late swings land, projected flight against the roof net,
 * the park fence radius, derby counting and quitting, bat unlocks, the board row a player
 * publishes and how the host merges rows, and mirror pictures sent in chunks. AtBat brings a test
 * to a right-handed session, and NextFlight waits for a release and returns seconds to the plate.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppSteamworks;
using ModTests;
using UnityEngine;
using Xunit;
using ZenroLix;

namespace BattingCage.Tests
{
    /// <summary>The rules the batting rests on: pitch speed, contact and flight, derby counting and unlocks,
    /// the board's line format and the mirror's message chunks.</summary>
    [Collection("BattingCage")]
    public sealed class CageRulesTests
    {
        readonly World w;
        public CageRulesTests(World world) { w = world; }

        /// <summary>Fresh world, a cage at (20, 0, 10) facing +z, at bat right-handed at the given speed.</summary>
        Placement.Placed AtBat(string speed = "High School")
        {
            // Fresh resets the speed to High School, so the chosen speed is set after it and
            // before stepping up.
            w.Fresh();
            CageCore.SpeedName.Value = speed;
            var cage = w.PlaceCage(new Vector3(20f, 0f, 10f));
            w.StepUp(cage);
            w.Host.Tap(KeyCode.R);
            return cage;
        }

        /// <summary>Seconds from release to the plate for the next pitch.</summary>
        float NextFlight()
        {
            // Waits first for Windup so a pitch already in flight is skipped, then for Pitch, and
            // measures from the first Pitch frame.
            for (int i = 0; i < 600 && Cage.DevPhase != "Windup"; i++) w.Host.Frames(1);
            while (Cage.DevPhase != "Pitch") w.Host.Frames(1);
            return Cage.DevPlateAt - Time.time;
        }

        [Fact]
        public void FStepsThePitchSpeedWhichSetsTheFlightAndTheSwingWindowAndMSwitchesTheMix()
        {
            AtBat();
            // M turns the mix on and stores it in the Mix preference; a second M turns it off.
            w.Host.Tap(KeyCode.M);
            Assert.True(Cage.PitchMix);
            Assert.True(CageCore.Mix.Value);
            Assert.Contains("result 'Pitch mix' detail 'Fastballs, changeups, curveballs and sliders.'", Cage.DevInfo());
            w.Host.Tap(KeyCode.M);
            Assert.False(CageCore.Mix.Value);
            // F steps High School to Pro; the loop below walks Floodlight Heat, Little League and
            // back to High School.
            w.Host.Tap(KeyCode.F);
            Assert.Equal("Pro", CageCore.SpeedName.Value);
            // 90 mph nominal is released at 90% (36.2 m/s), varied 0.97 to 1.02, over the 12.95 m to the plate.
            float mps = 90f * 0.44704f * 0.9f;
            // 90 mph is 40.23 m/s, released at 36.21 m/s; the bounds are 12.9 / 36.93 = 0.349 s
            // and 13.0 / 35.12 = 0.370 s.
            Assert.InRange(NextFlight(), 12.9f / (mps * 1.02f), 13.0f / (mps * 0.97f));
            // Window = 0.075 * sqrt(40 / 36.21) = 0.075 * 1.051, about 0.0788 s at Pro.
            Assert.Equal(0.075f * Mathf.Sqrt(40f / mps), Cage.Window(), 4);
            foreach (var next in new[] { "Floodlight Heat", "Little League", "High School" })
            {
                w.Host.Frames(60);
                w.Host.Tap(KeyCode.F);
                Assert.Equal(next, CageCore.SpeedName.Value);
            }
        }

        [Fact]
        public void SwingTimingSetsTheTagTheSprayAndFoulOrNoContact()
        {
            AtBat("Little League");
            // Little League's window is 0.111 s: PERFECT within 0.35 of it, GOOD within 1, EARLY/LATE within 2.2,
            // always foul past 2.6 and no contact past 5.
            w.SwingAtNextPitch(-0.16f);
            // The swing is judged 0.1 s after a click placed at plate - 0.1 + offset, so the error
            // is the offset: -0.16 s is 1.44 windows, EARLY; -0.4 s is 3.6, foul; -0.58 s is 5.2,
            // no contact.
            Assert.Contains("detail 'Timing EARLY   |   Contact PERFECT'", Cage.DevInfo());
            // Early swings give a negative spray, late ones a positive spray.
            Assert.True(World.Num(Cage.LastLine, "spray") < 0);
            w.SwingAtNextPitch(0.16f);
            Assert.Contains("detail 'Timing LATE   |   Contact PERFECT'", Cage.DevInfo());
            Assert.True(World.Num(Cage.LastLine, "spray") > 0);
            w.SwingAtNextPitch(-0.4f);
            Assert.Contains("result 'Foul ball, pulled' detail 'Timing VERY EARLY   |   Contact PERFECT'", Cage.DevInfo());
            // A very early foul sprays between -82 and -48 with exit at most 82.
            Assert.InRange(World.Num(Cage.LastLine, "spray"), -82, -48);
            Assert.True(World.Num(Cage.LastLine, "exit") <= 82);
            // Its pitches take 0.70 s or more, so a swing 0.58 s early still comes after the release.
            w.SwingAtNextPitch(-0.58f);
            // The way-early message shows the gap to two decimals, 0.5x s.
            Assert.Matches("detail 'Way early \\(0\\.5\\ds\\)'", Cage.DevInfo());
            for (int i = 0; i < 60 && Cage.DevPhase == "Pitch"; i++) w.Host.Frames(1);
            Assert.Contains("result 'Swing and a miss' detail 'Strike.'", Cage.DevInfo());
            // Every pitch aims inside the zone, so one taken is a strike.
            NextFlight();
            // No click this time: the pitch passes and is called a strike looking.
            for (int i = 0; i < 60 && Cage.DevPhase == "Pitch"; i++) w.Host.Frames(1);
            Assert.Contains("result 'Strike looking'", Cage.DevInfo());
        }

        [Fact]
        public void AHitFliesAsProjectedAndOnlyHomeRunsGetOverTheRoofNet()
        {
            AtBat();
            // Launched directly without a pitch; these values carry it past 330 ft, so it is a
            // home run.
            Cage.TestLaunch(108f, 30f, 0f);
            Assert.StartsWith("HOME RUN!", Cage.LastLine);
            for (int i = 0; i < 900 && !Cage.BallLanded; i++) w.Host.Frames(1);
            int proj = World.Num(Cage.LastLine, "proj"), dist = World.Num(Cage.LastLine, "dist");
            Assert.True(proj >= 330);
            // The landed distance must match the projection within 3 ft.
            Assert.InRange(dist, proj - 3, proj + 3);

            // The same launch short of 330 ft is caught by the roof over the first 6 m and credited its projection.
            Cage.TestLaunch(60f, 30f, 0f);
            // 120 frames are enough because the roof stops the ball close to the plate.
            for (int i = 0; i < 120 && !Cage.BallLanded; i++) w.Host.Frames(1);
            Assert.True(Cage.BallLanded);
            Assert.InRange(World.Num(Cage.LastLine, "proj"), 1, 329);
            Assert.Equal(World.Num(Cage.LastLine, "proj"), World.Num(Cage.LastLine, "dist"));
            Assert.True(Cage.BallPos(out var ball));
            // The ball rests less than 6.5 m down the cage in its frame, under the roof.
            Assert.True(w.LastCage.InverseTransformPoint(ball).z < 6.5f);
        }

        [Fact]
        public void TheFenceIs365FeetInCentre350HalfwayOutAnd320AtTheLines()
        {
            // In metres: 365 ft is 111.252 at 0 degrees, 350 ft is 106.68 at plus or minus 22.5,
            // and 320 ft is 97.536 at 45 and still at 60.
            Assert.Equal(365f * 0.3048f, Park.FenceR(0f), 3);
            Assert.Equal(350f * 0.3048f, Park.FenceR(22.5f), 3);
            Assert.Equal(350f * 0.3048f, Park.FenceR(-22.5f), 3);
            Assert.Equal(320f * 0.3048f, Park.FenceR(45f), 3);
            Assert.Equal(320f * 0.3048f, Park.FenceR(60f), 3);
        }

        [Fact]
        public void ACageDerbyEndsAfterTenPitchesSwungOrNotAndKeepsABetterBest()
        {
            AtBat();
            // A best of 4 that a homerless derby must keep.
            CageCore.BestDerby.Value = 4;
            w.Host.Tap(KeyCode.Y);
            // F and M pressed during the derby leave the speed at High School and the mix off.
            w.Host.Press(KeyCode.F);
            w.Host.Press(KeyCode.M);
            w.Host.Frames(1);
            Assert.Equal("High School", CageCore.SpeedName.Value);
            Assert.False(Cage.PitchMix);
            // Ten pitches taken without swinging, each waiting up to 300 frames for the Wait
            // phase; the derby still ends.
            for (int pitch = 0; pitch < 10; pitch++)
            {
                Assert.True(Cage.InDerby);
                NextFlight();
                for (int i = 0; i < 300 && Cage.DevPhase != "Wait"; i++) w.Host.Frames(1);
            }
            Assert.False(Cage.InDerby);
            Assert.Contains("result 'DERBY: 0 HOME RUNS' detail 'Your best is 4.'", Cage.DevInfo());
            Assert.Equal(4, CageCore.BestDerby.Value);

            // Quitting a derby saves nothing and leaves the cage.
            w.Host.Tap(KeyCode.Y);
            // Y starts a new derby and X quits it at once: not batting, no derby, and the quit
            // message gives 0 home runs.
            w.Host.Tap(KeyCode.X);
            Assert.False(Cage.Batting);
            Assert.False(Cage.InDerby);
            Assert.Contains("result 'Derby over' detail 'You quit with 0 home runs.'", Cage.DevInfo());
        }

        [Fact]
        public void AFieldDerbyCountsOnlySwingsAndEverySwingThatIsNotAHomeRunIsAnOut()
        {
            w.Fresh();
            CageCore.SpeedName.Value = "Little League";
            // Terrain off because the park stands in the bay, as in the park test above.
            GameObject.Find("Terrain").SetActive(false);
            try
            {
                Play.Me.position = Park.HomeFrame.position;
                w.Host.Frames(1);
                w.Host.Tap(KeyCode.E);
                w.Host.Tap(KeyCode.R);
                w.Host.Tap(KeyCode.Y);
                Assert.True(Cage.FieldDerby);
                Assert.Contains("detail '10 outs. Any swing that isn't a home run is an out. 440+ ft gives one back.'", Cage.DevInfo());
                // Two pitches taken without swinging add no outs, because only swings count.
                for (int pitch = 0; pitch < 2; pitch++)
                {
                    NextFlight();
                    for (int i = 0; i < 300 && Cage.DevPhase != "Wait"; i++) w.Host.Frames(1);
                }
                Assert.Equal(0, Cage.DerbyOuts);
                // A way-early swing with no contact is an out.
                w.SwingAtNextPitch(-0.58f);
                for (int i = 0; i < 300 && Cage.DevPhase != "Wait"; i++) w.Host.Frames(1);
                Assert.Equal(1, Cage.DerbyOuts);
            }
            finally { GameObject.Find("Terrain")?.SetActive(true); }
        }

        [Fact]
        public void BatsUnlockAtDerbyBestsOfThreeAndSixAndALockedSavedBatFallsBackToClassic()
        {
            // Classic is open from the start, Neon needs a best of 3, Gold 6, and Wooden stays
            // locked at 6.
            CageCore.BestDerby.Value = 2;
            Assert.True(Cage.Unlocked("Classic"));
            Assert.False(Cage.Unlocked("Neon"));
            CageCore.BestDerby.Value = 3;
            Assert.True(Cage.Unlocked("Neon"));
            Assert.False(Cage.Unlocked("Gold"));
            CageCore.BestDerby.Value = 6;
            Assert.True(Cage.Unlocked("Gold"));
            Assert.False(Cage.Unlocked("Wooden"));

            // A saved Gold bat with a best of only 5 falls back to Classic on stepping up; Skin is
            // set back to Classic after, since Fresh leaves it alone.
            CageCore.Skin.Value = "Gold";
            CageCore.BestDerby.Value = 5;
            AtBat();
            Assert.Contains("skin=Classic", Cage.State());
            CageCore.Skin.Value = "Classic";
        }

        [Fact]
        public void TheBoardLineCarriesTheCageTheStatsAndTheBallAndBadLinesAreSkipped()
        {
            AtBat();
            // A launched ball is in the air when joining as guest member 2, so the row carries a
            // ball position.
            Cage.TestLaunch(90f, 20f, 0f);
            try
            {
                w.Host.EnterLobby(2, false, 77, 1, 1, 2);
                w.Host.Frames(10);
                Assert.True(Cage.BallPos(out var b));
                var sent = SteamMatchmaking.GetLobbyMemberData(new CSteamID(77), new CSteamID(2), "req bc_play");
                // The row: cage 20.0,10.0, best, homers, longest, two signed integers, HR, then
                // the ball with two decimals per axis.
                Assert.Matches($"\\|You=20\\.0,10\\.0\\|{CageCore.BestDerby.Value}\\|{CageCore.Homers.Value}\\|{CageCore.LongestFt.Value}\\|-?\\d+\\|-?\\d+\\|{Cage.BoardHr}\\|-?\\d+\\.\\d\\d,-?\\d+\\.\\d\\d,-?\\d+\\.\\d\\d$", sent);
            }
            finally { w.Host.LeaveLobby(); }

            w.Host.Tap(KeyCode.X);
            try
            {
                // As host with three guests: Short has too few fields, Odd has unparsable fields,
                // and Gone is not at bat.
                w.Host.EnterLobby(1, true, 77, 1, 1, 2, 3, 4);
                w.Host.LobbyData(77, 2, "req bc_play", "1|Short=1|2|3");
                w.Host.LobbyData(77, 3, "req bc_play", "1|Odd=x|y|z|1|2|3|4|5|q");
                w.Host.LobbyData(77, 4, "req bc_play", "1|Gone=-|1|1|1|1|1|1|-");
                w.Host.Frames(30);
                var board = SteamMatchmaking.GetLobbyMemberData(new CSteamID(77), new CSteamID(1), "bc_board").Split(';');
                // Short's row is dropped from the board.
                Assert.DoesNotContain(board, l => l.StartsWith("Short="));
                // A cage that does not parse still marks the player at bat; numbers that do not parse read 0.
                Assert.Contains("Odd=0.0,0.0|0|0|1|2|3|4|-", board);
                // A row unseen for 15 minutes leaves the shared board.
                w.Host.LobbyData(77, 3, "req bc_play", "2|Odd=-|0|0|0|0|0|0|-");
                // Odd is sent again just before these frames, so Gone is the only row unheard
                // across them and it leaves the board.
                w.Host.Frames(10, 100f);
                board = SteamMatchmaking.GetLobbyMemberData(new CSteamID(77), new CSteamID(1), "bc_board").Split(';');
                Assert.DoesNotContain(board, l => l.StartsWith("Gone="));
            }
            finally { w.Host.LeaveLobby(); }

            // After leaving the save and joining again, a guest sends its unchanged line again.
            for (int join = 1; join <= 2; join++)
            {
                // The second pass reloads the save first; each join must find the guest line
                // published.
                if (join == 2) w.Reload();
                try
                {
                    w.Host.EnterLobby(2, false, 77, 1, 1, 2);
                    w.Host.Frames(30);
                    Assert.NotEmpty(SteamMatchmaking.GetLobbyMemberData(new CSteamID(77), new CSteamID(2), "req bc_play"));
                }
                finally { w.Host.LeaveLobby(); }
            }
        }

        [Fact]
        public void MirrorMessagesComeInUpToEightPartsInAnyOrderAndTheLatestPictureWins()
        {
            w.Fresh();
            try
            {
                w.Host.EnterLobby(1, true, 77, 1, 1, 2);
                const string one = "bc_cage;10,0,40;0,0,0,1;1,1,1", two = "bc_cage;30,0,40;0,0,0,1;1,1,1";
                string payload = one + "~" + two;
                // The 59-character payload of two cages joined by ~ is cut after 20 characters;
                // part 1 of 2 is sent before part 0 and nothing appears until both arrive.
                w.Host.LobbyChat(77, 2, "wkm|bc_|a1|1|2|" + payload.Substring(20));
                w.Host.Frames(20);
                Assert.Null(GameObject.Find("bc_Mirror_bc_cage"));
                w.Host.LobbyChat(77, 2, "wkm|bc_|a1|0|2|" + payload.Substring(0, 20));
                w.Host.Frames(20);
                // Both parts in: the two cages of the picture are mirrored.
                Assert.Equal(2, Mirrors().Length);

                // Nine parts are more than a picture may have; another mod's key is not ours.
                for (int i = 0; i < 9; i++) w.Host.LobbyChat(77, 2, "wkm|bc_|a2|" + i + "|9|" + (i == 0 ? one : ""));
                // Nine parts exceed the limit of eight and a cg_ key belongs to another mod, so
                // neither changes the two mirrors.
                w.Host.LobbyChat(77, 2, "wkm|cg_|a3|0|1|" + one);
                w.Host.Frames(20);
                Assert.Equal(2, Mirrors().Length);

                // A new picture replaces the old; an empty one clears it.
                w.Host.LobbyChat(77, 2, "wkm|bc_|a4|0|1|" + one);
                w.Host.Frames(20);
                // The one-cage picture a4 replaces both, leaving one mirror at (10, 0, 40).
                Assert.Equal(new Vector3(10f, 0f, 40f), Assert.Single(Mirrors()).transform.position);
                // An empty one-part picture clears every mirror.
                w.Host.LobbyChat(77, 2, "wkm|bc_|a5|0|1|");
                w.Host.Frames(20);
                Assert.Empty(Mirrors());
            }
            finally { w.Host.LeaveLobby(); }
        }

        /// <summary>
        /// Mirrors are found by name among all loaded transforms.
        /// </summary>
        static GameObject[] Mirrors() => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == "bc_Mirror_bc_cage").ToArray();
    }
}
