/*
 * Exercises the Cozy Furniture pieces on the shared "Cozy" world, reaching them through World.Put,
 * World.Mover and w.Aim, which returns the hint for a point aimed at on a piece. The areas covered
 * are seats, lamp overrides, laundry and bath timers with their looping sounds, poster framing and
 * cycling, and the clock face. Positions are compared in each piece's local frame with a 1e-4
 * tolerance. Timed tests step frames with a fixed step, which the timings below read as 0.1 s per
 * frame. The poster tests write pictures into the user folder and delete them in finally blocks,
 * so later tests see only their own files.
 */
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using ModTests;
using UnityEngine;
using Xunit;
using ZenroLix;

namespace CozyFurniture.Tests
{
    [Collection("Cozy")]
    public sealed class CozyRulesTests
    {
        readonly World w;
        public CozyRulesTests(World world) { w = world; }

        /// <summary>
        /// Passes when the two points are less than 1e-4 apart. On failure the message shows both
        /// values.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, expected + " != " + actual);
        static Vector3 Facing => World.Mover.transform.forward;

        /// <summary>Sits by looking at a point of a piece, then gets up again; where the player sat, faced and stood.</summary>
        (Vector3 Seat, Vector3 Faces, Vector3 Stands) SitAndStand(Placement.Placed p, Vector3 local, Vector3 from)
        {
            w.Aim(p, local, from);
            w.Host.Tap(KeyCode.E);
            Assert.True(Cozy.Sitting);
            // The seat is recorded right after sitting, in the piece's local frame, so it can be
            // compared with fixed values wherever the piece stands.
            var (seat, faces) = (p.Go.transform.InverseTransformPoint(World.Mover.transform.position), Facing);
            // The player stays seated for 20 frames before Space stands them up.
            w.Host.Frames(20);
            w.Host.Tap(KeyCode.Space);
            Assert.False(Cozy.Sitting);
            return (seat, faces, p.Go.transform.InverseTransformPoint(World.Mover.transform.position));
        }

        [Fact]
        public void ThePlayerSitsOnTheSeatNearestToWhereTheyLookFacingTheWayItFaces()
        {
            w.Fresh();
            var table = World.Put("cf_diningset", new Vector3(0f, 0f, 4f));
            var toilet = World.Put("cf_toilet", new Vector3(4f, 0f, 4f));
            var bistro = World.Put("cf_bistro", new Vector3(-4f, 0f, 4f));
            w.Host.Frames(20);

            // Dining chairs: towards the middle of the table, and out the open side to stand.
            var near = SitAndStand(table, new Vector3(-0.25f, 0.52f, -0.6f), new Vector3(0f, 1f, -1f));
            // The near chair faces +z, into the table, and the player stands up on its open side,
            // further out along -z.
            Near(new Vector3(-0.37f, 0.57f, -0.66f), near.Seat);
            Near(Vector3.forward, near.Faces);
            Near(new Vector3(-0.37f, 0.05f, -1.2f), near.Stands);
            var far = SitAndStand(table, new Vector3(0.3f, 0.52f, 0.6f), new Vector3(0f, 1f, 1f));
            // The far chair mirrors the near one: it faces -z, and its stand point lies at +z 1.2.
            Near(new Vector3(0.37f, 0.57f, 0.66f), far.Seat);
            Near(Vector3.back, far.Faces);
            Near(new Vector3(0.37f, 0.05f, 1.2f), far.Stands);

            // The room pieces' own seats, each with its way to face and its place to stand.
            var loo = SitAndStand(toilet, new Vector3(0f, 0.44f, -0.2f), new Vector3(0f, 1f, -1f));
            Near(new Vector3(0f, 0.51f, -0.14f), loo.Seat);
            // The toilet faces -z, and the player stands 0.8 m in front of it.
            Near(Vector3.back, loo.Faces);
            Near(new Vector3(0f, 0.05f, -0.8f), loo.Stands);
            var right = SitAndStand(bistro, new Vector3(0.55f, 0.47f, 0f), new Vector3(1f, 1f, 0f));
            Near(new Vector3(0.6f, 0.54f, 0f), right.Seat);
            // The bistro's right seat faces -x, towards the table, and the player stands out to
            // +x.
            Near(Vector3.left, right.Faces);
            Near(new Vector3(1.05f, 0.05f, 0f), right.Stands);
        }

        [Fact]
        public void TheUseKeyOverridesALampOnlyUntilTheNextDuskOrDawn()
        {
            w.Fresh();
            var lamp = World.Put("cf_sidetable", new Vector3(2f, 0f, 4f));
            w.Host.Frames(20);
            var light = lamp.Go.GetComponentInChildren<Light>(true);
            string Look() => w.Aim(lamp, new Vector3(0f, 0.58f, 0f), new Vector3(0f, 1f, -1f));
            // The lamp is off at the starting hour, which the comment below treats as day.
            Assert.False(light.enabled);

            // Switched on by day, it stays on until dusk, then follows the night.
            Assert.StartsWith("[E] Switch on the lamp", Look());
            w.Host.Tap(KeyCode.E);
            w.Host.Frames(130);
            Assert.True(light.enabled);
            Play.SetTime(1900);
            w.Host.Frames(130);
            // At 1900 the lamp is still on, so the day-time override carried through into the
            // night.
            Assert.True(light.enabled);

            // Switched off at night, it stays off until dawn; the next dusk lights it again.
            Assert.StartsWith("[E] Switch off the lamp", Look());
            w.Host.Tap(KeyCode.E);
            w.Host.Frames(130);
            Assert.False(light.enabled);
            Play.SetTime(700);
            w.Host.Frames(130);
            // At 700 the lamp is still off, the night-time override carrying into the morning.
            Assert.False(light.enabled);
            Play.SetTime(1900);
            w.Host.Frames(130);
            // By the next dusk the override no longer holds, and the lamp lights on its own.
            Assert.True(light.enabled);
        }

        /// <summary>
        /// The washer plays on "CF_Loop" and the dryer on "CF_Loop2".
        /// </summary>
        static AudioSource Loop(Placement.Placed p, string name = "CF_Loop") => p.Go.transform.Find(name).GetComponent<AudioSource>();
        /// <summary>
        /// Gives null when the source is silent, so one check covers both which clip is set and
        /// whether it is playing.
        /// </summary>
        static AudioClip Playing(AudioSource s) => s.isPlaying ? s.clip : null;

        [Fact]
        public void TheWasherWashesThenSpinsForFortyFiveSecondsAndTheDryerStopsWhenAsked()
        {
            w.Fresh();
            var laundry = World.Put("cf_laundry", new Vector3(0f, 0f, 4f));
            w.Host.Frames(20);
            var washer = new Vector3(-0.3f, 0.5f, -0.32f);
            var dryer = new Vector3(0.3f, 0.5f, -0.32f);
            var front = new Vector3(0f, 0.3f, -1.5f);

            Assert.StartsWith("[E] Start a wash", w.Aim(laundry, washer, front));
            w.Host.Tap(KeyCode.E);
            Assert.StartsWith("[E] Start the dryer", w.Aim(laundry, dryer, front));
            w.Host.Tap(KeyCode.E);
            // At 0.1 s per frame, 204 frames is 20.4 s. That leaves 24.6 s of the 45 s cycle,
            // shown as 0:25.
            w.Host.Frames(204, 0.1f);
            Assert.StartsWith("[E] Stop the wash (0:25 left)", w.Aim(laundry, washer, front));
            Assert.Same(RoomSound.Wash, Playing(Loop(laundry)));
            Assert.Same(RoomSound.Dry, Playing(Loop(laundry, "CF_Loop2")));

            // The dryer stops when asked; the wash turns to its spin near the end.
            Assert.StartsWith("[E] Stop the dryer (0:25 left)", w.Aim(laundry, dryer, front));
            w.Host.Tap(KeyCode.E);
            // Stopping the dryer silences its loop at once, with no extra frame.
            Assert.Null(Playing(Loop(laundry, "CF_Loop2")));
            w.Host.Frames(130, 0.1f);
            // Another 130 frames makes 33.4 s in all, and the washer has moved on to its spin
            // sound.
            Assert.Same(RoomSound.Spin, Playing(Loop(laundry)));
            w.Host.Frames(120, 0.1f);
            Assert.StartsWith("[E] Start a wash", w.Aim(laundry, washer, front));
            // Another 120 frames makes 45.4 s, past the 45 s cycle, so the washer is idle and
            // silent.
            Assert.Null(Playing(Loop(laundry)));
        }

        [Fact]
        public void TheTubFillsInFourteenSecondsAndDrainsInEight()
        {
            w.Fresh();
            var tub = World.Put("cf_bathtub", new Vector3(0f, 0f, 4f));
            w.Host.Frames(20);
            string Tap() => w.Aim(tub, new Vector3(0.82f, 0.5f, 0f), new Vector3(1f, 1f, 0f));

            Assert.StartsWith("[E] Run a bath", Tap());
            w.Host.Tap(KeyCode.E);
            // After 130 frames, or 13 s, the tub is still filling.
            w.Host.Frames(130, 0.1f);
            Assert.StartsWith("[E] Turn off the tap", Tap());
            Assert.Same(RoomSound.Fill, Playing(Loop(tub)));
            // After 15 more frames, 14.5 s in all, the tub is full and the fill sound stops.
            w.Host.Frames(15, 0.1f);
            Assert.StartsWith("[E] Pull the plug", Tap());
            Assert.Null(Playing(Loop(tub)));

            w.Host.Tap(KeyCode.E);
            // Draining is still going at 7 s, and the hint offers no E action meanwhile.
            w.Host.Frames(70, 0.1f);
            Assert.StartsWith("The bath is draining...    [Hold Right Click] Pick up", Tap());
            Assert.Same(RoomSound.Drain, Playing(Loop(tub)));
            // By 8.5 s draining has finished, and the tub is ready to run again.
            w.Host.Frames(15, 0.1f);
            Assert.StartsWith("[E] Run a bath", Tap());
        }

        [Fact]
        public void APostersFrameFitsItsPictureWithinLimits()
        {
            w.Fresh();
            var folder = Path.Combine(w.Root, "UserData", "Cozy Posters");
            Directory.CreateDirectory(folder);
            // Expected picture sizes: the longer side is 0.9 m, a wide picture is held to 3.5 : 1,
            // and a file that cannot be read gets 0.6 × 0.9.
            var pictures = new (string File, byte[] Bytes, Vector2 Size)[]
            {
                ("a-wide.png", PosterWall.Png(400, 100), new Vector2(0.9f, 0.9f / 3.5f)),
                ("b-tall.png", PosterWall.Png(100, 300), new Vector2(0.3f, 0.9f)),
                ("c-square.png", PosterWall.Png(50, 50), new Vector2(0.9f, 0.9f)),
                ("d-broken.png", new byte[] { 1, 2, 3 }, new Vector2(0.6f, 0.9f)),
            };
            try
            {
                foreach (var p in pictures) File.WriteAllBytes(Path.Combine(folder, p.File), p.Bytes);
                var poster = PosterWall.Hang(w, "cf_poster");
                foreach (var p in pictures)
                {
                    // E is pressed until the poster shows this file, which requires every file to
                    // be in the cycle.
                    while (poster.Text != p.File) { PosterWall.Look(w, poster); w.Host.Tap(KeyCode.E); }
                    w.Host.Frames(1);
                    // The frame is 0.05 m larger than the picture on each axis and 0.025 m deep.
                    // The collider has the same outline and is 0.03 m deep.
                    Near(new Vector3(p.Size.x + 0.05f, p.Size.y + 0.05f, 0.025f), poster.Go.transform.Find("Frame").localScale);
                    Near(new Vector3(p.Size.x, p.Size.y, 1f), poster.Go.transform.Find("Picture").localScale);
                    Near(new Vector3(p.Size.x + 0.05f, p.Size.y + 0.05f, 0.03f), poster.Go.GetComponent<BoxCollider>().size);
                }
            }
            finally { foreach (var p in pictures) File.Delete(Path.Combine(folder, p.File)); }
        }

        [Fact]
        public void PostersCycleFromTheirOwnPrintThroughTheOthersAndThePicturesInNameOrder()
        {
            w.Fresh();
            var folder = Path.Combine(w.Root, "UserData", "Cozy Posters");
            Directory.CreateDirectory(folder);
            // Mixed-case names, and a .gif that the count of 6 below leaves out.
            var files = new[] { "b.JPG", "A.png", "notes.gif" };
            try
            {
                foreach (var f in files) File.WriteAllBytes(Path.Combine(folder, f), PosterWall.Png(2, 3));
                var poster = PosterWall.Hang(w, "cf_carposter");
                var seen = Enumerable.Range(0, 7).Select(_ =>
                {
                    var hint = PosterWall.Look(w, poster);
                    w.Host.Tap(KeyCode.E);
                    // Keeps only the label before the first four-space gap in the hint.
                    return hint.Substring(0, hint.IndexOf("    "));
                }).ToArray();
                // The four built-in prints come first, then the pictures sorted by name regardless
                // of case and shown without extension. A seventh press wraps back to the first.
                Assert.Equal(new[]
                {
                    "Poster: American Muscle (1 of 6)", "Poster: Rock and Roll (2 of 6)", "Poster: Neon Nights (3 of 6)",
                    "Poster: Grand Prix (4 of 6)", "Poster: A (5 of 6)", "Poster: b (6 of 6)", "Poster: American Muscle (1 of 6)",
                }, seen);

                // A picture that has gone from the folder shows as the poster's own print, and the
                // next press moves on from there.
                poster.Text = "gone.png";
                Assert.StartsWith("Poster: American Muscle (1 of 6)", PosterWall.Look(w, poster));
                w.Host.Tap(KeyCode.E);
                // After the missing picture, the next press selects the second built-in print,
                // stored in Text as "@rock".
                Assert.Equal("@rock", poster.Text);
            }
            finally { foreach (var f in files) File.Delete(Path.Combine(folder, f)); }
        }

        [Fact]
        public void ClocksShowTheHourOnATwelveHourFaceWithAnAfternoonDot()
        {
            w.Fresh();
            var stand = World.Put("cf_nightstand", new Vector3(0f, 0f, 4f));
            // Times are hhmm. Hour 0 shows as 12 AM, hour 12 as 12 PM, and minutes keep two
            // digits, so 1307 shows as 1:07 PM.
            foreach (var (time, shown) in new[] { (0, "12:00 AM"), (5, "12:05 AM"), (959, "9:59 AM"), (1000, "10:00 AM"), (1200, "12:00 PM"), (1307, "1:07 PM"), (2359, "11:59 PM") })
            {
                Play.SetTime(time);
                w.Host.Frames(1);
                Assert.Equal(shown, ClockRead.Of(stand));
            }
        }
    }
}
