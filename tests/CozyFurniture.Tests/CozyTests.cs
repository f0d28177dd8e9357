/*
 * Drives the Cozy Furniture mod inside a scripted game host and checks what a player would meet:
 * shop prices, hints under the crosshair, sitting, sleeping, lamps, the TV, room pieces, clocks,
 * posters and saving. World is an xUnit collection fixture, so one host and one loaded save serve
 * every test in CozyTests, and the tests run one at a time. Each test calls Fresh first, which
 * reloads the save and clears what was placed. Pieces go down through the hand with Place or
 * straight into the world with Put, and Aim then points the camera at a spot on them for one frame
 * and returns the hint Placement shows. ClockRead reads a clock face back from its texture pixels,
 * and PosterWall supplies a wall collider and writes PNG files for the posters folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CozyFurniture;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using ModTests;
using Host = MelonHost.Host;
using UnityEngine;
using Xunit;
using ZenroLix;

namespace CozyFurniture.Tests
{
    /// <summary>Cozy Furniture started once by the host, as MelonLoader starts it, with its price setting at 2.</summary>
    public sealed class World
    {
        public readonly Host Host;
        /// <summary>
        /// The folder the host was started in; the posters test finds UserData under it.
        /// </summary>
        public readonly string Root;

        public World()
        {
            // The config text handed to Play.Root sets PriceMultiplier to 2, and the prices
            // asserted in the shop test expect that setting.
            Host = Play.Start(Root = Play.Root("cozy", "[CozyFurniture]\nPriceMultiplier = 2\n"), typeof(CozyCore).Assembly);
            Host.LoadSave();
            Host.Frames(150);
        }

        /// <summary>Leaves the scene and loads the save again.</summary>
        public void Reload() { Host.LeaveScene(); Host.LoadSave(); Host.Frames(150); }

        /// <summary>The world as loaded at noon, with nothing placed and nothing in hand.</summary>
        public void Fresh()
        {
            // Order matters: the reload comes first, then Placement.Reset clears what the save
            // rebuilt, Equip(-1) empties the hand, and the clock goes to 12:00 so hints and lamps
            // start from noon.
            Reload(); Placement.Reset(); Host.Equip(-1); Play.SetTime(1200);
            // Waits 130 frames after the time change, the same wait the lamp test uses before it
            // expects the light to follow the hour.
            Host.Frames(130);
        }

        /// <summary>
        /// The player's movement component, read for the seat and stand positions and for whether
        /// moving and crouching are allowed.
        /// </summary>
        public static PlayerMovement Mover => PlayerSingleton<PlayerMovement>.Instance;

        /// <summary>Aims at a point on the floor with the item in hand and clicks; the item placed there, or null.</summary>
        internal Placement.Placed Place(string id, Vector3 at)
        {
            // Counting items before and after tells a click that placed something from one that
            // didn't; a failed click gives null, not an older item.
            int before = Placement.Items.Count;
            Host.PlaceFromHand(id, at);
            return Placement.Items.Count > before ? Placement.Items[^1] : null;
        }

        /// <summary>Puts a piece down square to the world at a point, as the showroom does.</summary>
        internal static Placement.Placed Put(string id, Vector3 at) => Placement.PlaceFree(Catalog.Get(id), at, Quaternion.identity);

        /// <summary>Looks at a point in a piece's own space from a little way off, for a frame; the hint shown.</summary>
        internal string Aim(Placement.Placed p, Vector3 local, Vector3 from)
        {
            // The point is given in the piece's own space, so it turns with the piece; the camera
            // then sits at that point plus the world-space offset `from` and looks back at it.
            var at = p.Go.transform.TransformPoint(local);
            Play.Look(at + from, at);
            // One frame lets Placement.Hint update for the new view before it is read.
            Host.Frames(1);
            return Placement.Hint;
        }
    }

    /// <summary>Reads the time off a piece's clock face, as its seven-segment digits are drawn.</summary>
    static class ClockRead
    {
        // The middle of each segment of a digit drawn at x: a top, b top right, c bottom right,
        // d bottom, e bottom left, f top left, g middle.
        static readonly (char Seg, int X, int Y)[] Marks = { ('a', 4, 20), ('b', 8, 16), ('c', 8, 8), ('d', 4, 4), ('e', 1, 8), ('f', 1, 16), ('g', 4, 12) };
        /// <summary>
        /// The index into this array is the digit: the lit segments, read in Marks order a to g,
        /// must spell one of these strings, so a 4 lights b, c, f and g and reads "bcfg". Any other
        /// pattern, including nothing lit, gives -1 from Array.IndexOf.
        /// </summary>
        static readonly string[] Shapes = { "abcdef", "bc", "abdeg", "abcdg", "bcfg", "acdfg", "acdefg", "abc", "abcdefg", "abcdfg" };

        /// <summary>
        /// A pixel counts as lit when its brightest channel is above 0.2, so a dark background
        /// reads as off whatever its hue.
        /// </summary>
        static bool Lit(Texture2D t, int x, int y) => t.GetPixel(x, y).maxColorComponent > 0.2f;
        /// <summary>
        /// x is the digit's left edge and each mark is offset from it, while the mark's y is an
        /// absolute row counted from the bottom of the texture, as GetPixel counts rows.
        /// </summary>
        static int Digit(Texture2D t, int x) => Array.IndexOf(Shapes, string.Concat(Marks.Where(m => Lit(t, x + m.X, m.Y)).Select(m => m.Seg)));

        internal static string Of(Placement.Placed p)
        {
            // Single throws unless exactly one renderer under the piece, inactive ones included,
            // is named Clock; the main texture of its shared material is the face.
            var face = (Texture2D)p.Go.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Clock").sharedMaterial.mainTexture;
            // Digits sit at x 3, 15, 32 and 44. The tens place only counts when it reads 1, and a
            // blank tens place gives -1 and counts as 0. For 1:45 PM the tens is blank, x 15 reads
            // 1, x 32 reads 4 and x 44 reads 5.
            int hour = (Digit(face, 3) == 1 ? 10 : 0) + Digit(face, 15);
            // Minutes are printed digit by digit, so a leading zero stays, as in 9:05; a lit pixel
            // at (59, 6) means PM.
            return $"{hour}:{Digit(face, 32)}{Digit(face, 44)} {(Lit(face, 59, 6) ? "PM" : "AM")}";
        }
    }

    /// <summary>A wall to hang posters on, and pictures to put on them.</summary>
    static class PosterWall
    {
        /// <summary>Hangs a poster from the hand on a wall 6 m ahead, at eye height.</summary>
        internal static Placement.Placed Hang(World w, string id, float x = 0f)
        {
            // The wall is built only when no object named Wall exists, so repeated hangs in one
            // scene share it.
            if (GameObject.Find("Wall") == null)
            {
                var wall = new GameObject("Wall").AddComponent<BoxCollider>();
                // 12 m wide, 3 m tall and 0.2 m thick, centred at z 6, so the face toward the
                // player is at z 5.9.
                wall.size = new Vector3(12f, 3f, 0.2f); wall.transform.position = new Vector3(0f, 1.5f, 6f);
            }
            // The hand aims from z 4.5 at the wall face at z 5.9, 1.6 m up and shifted sideways by
            // x.
            w.Host.PlaceFromHand(id, new Vector3(x, 1.6f, 4.5f), new Vector3(x, 1.6f, 5.9f));
            // The hung poster is expected to be the newest placed item.
            return Placement.Items[^1];
        }

        /// <summary>Looks at a poster's face; the hint shown.</summary>
        internal static string Look(World w, Placement.Placed p) => w.Aim(p, new Vector3(0f, 0f, 0.02f), p.Go.transform.forward * 1.2f);

        /// <summary>A plain PNG of the given size.</summary>
        internal static byte[] Png(int width, int height)
        {
            // Each row is one filter byte plus four bytes per pixel, all zero, so a 300 by 200
            // picture is 1201 × 200 = 240200 bytes before compression.
            var z = new MemoryStream();
            // leaveOpen is true so z can still be read after the zlib stream is disposed;
            // disposing is what flushes the compressed bytes into z.
            using (var d = new ZLibStream(z, CompressionLevel.Fastest, true)) d.Write(new byte[(width * 4 + 1) * height]);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            // Each chunk is the data length as four big-endian bytes, then the type and data, then
            // the CRC of type plus data.
            void Chunk(string type, byte[] data)
            {
                var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                png.Write(Be((uint)data.Length)); png.Write(body); png.Write(Be(Crc(body)));
            }
            // The header holds the width and the height, big-endian, followed by five fixed bytes.
            Chunk("IHDR", Be((uint)width).Concat(Be((uint)height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>
        /// Big-endian, most significant byte first, as PNG stores its integers.
        /// </summary>
        static byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static uint Crc(byte[] b)
        {
            uint c = ~0u;
            // Bitwise CRC-32 with the reflected polynomial 0xEDB88320, starting from all ones and
            // inverted at the end. 0u - (c & 1) is all ones when the low bit is set and zero
            // otherwise, so the polynomial is XORed in only then.
            foreach (var x in b) { c ^= x; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1))); }
            return ~c;
        }
    }

    /// <summary>
    /// Binds World to the "Cozy" collection, so xUnit builds one World for every test class marked
    /// with it and runs their tests one after another.
    /// </summary>
    [CollectionDefinition("Cozy")]
    public sealed class CozyCollection : ICollectionFixture<World> { }

    [Collection("Cozy")]
    public sealed class CozyTests
    {
        readonly World w;
        public CozyTests(World world) { w = world; }

        [Fact]
        public void EveryPieceIsSoldAtBothHardwareStoresAtTheSetPrice()
        {
            w.Fresh();
            foreach (var name in Play.HardwareStores)
            {
                // Maps each listing's item ID to its price; ToDictionary throws if a store lists
                // the same ID twice.
                var price = Play.Shop(name).Listings.ToDictionary(l => l.Item.ID, l => l.Price);
                Assert.Equal(40, price.Keys.Count(k => k.StartsWith("cf_")));
                Assert.Equal(900f, price["cf_sofa"]);
                Assert.Equal(160f, price["cf_cozyrug"]);
                Assert.Equal(360f, price["cf_toilet"]);
                Assert.Equal(80f, price["cf_poster"]);
                Assert.Equal(80f, price["cf_carposter"]);
                Assert.Equal(900f, price["cf_toolchest"]);
            }
        }
        [Fact]
        public void UseKeySitsOnTheNearestCushionAndWalkingStandsUpBesideIt()
        {
            w.Fresh();
            var sofa = w.Place("cf_sofa", new Vector3(3f, 0f, 3f));
            // The aimed spot is 0.5 m right of the seat's centre, and the seat position asserted
            // below lands on that side.
            Assert.Equal("[E] Sit on the sofa    [Hold Right Click] Pick up", w.Aim(sofa, new Vector3(0.5f, 0.46f, -0.1f), new Vector3(0f, 1f, -1.5f)));
            w.Host.Tap(KeyCode.E);
            Assert.True(Cozy.Sitting);
            // With the sofa at (3, 0, 3), the seated x of 3.575 is on the side aimed at.
            Assert.Equal(new Vector3(3.575f, 0.51f, 2.92f), World.Mover.transform.position);
            Assert.True(!World.Mover.CanMove && World.Mover.IsCrouched);

            // The press that sat the player down doesn't count; after a moment, walking stands them up.
            w.Host.Tap(KeyCode.W);
            Assert.True(Cozy.Sitting);
            // Twenty frames pass before the second press, so it no longer counts as the press that
            // sat the player down.
            w.Host.Frames(20);
            w.Host.Tap(KeyCode.W);
            Assert.False(Cozy.Sitting);
            Assert.True(World.Mover.CanMove && !World.Mover.IsCrouched);
            // The player stands at the same x as the seat, back at floor height and 0.87 m further
            // toward -z, in front of the sofa.
            Assert.Equal(new Vector3(3.575f, 0.05f, 2.05f), World.Mover.transform.position);
        }

        [Fact]
        public void BedsOpenTheSleepMenuOnlyWhenTheHourAllows()
        {
            w.Fresh();
            var bed = w.Place("cf_bed", new Vector3(-3f, 0f, 3f));
            var twin = w.Place("cf_twinbed", new Vector3(3f, 0f, 6f));
            var menu = Singleton<SleepMenu>.Instance;
            // At noon the hint names the hour beds allow, and the use key doesn't open the menu.
            Assert.Equal("Queen bed    You can sleep from 6:00 PM    [Hold Right Click] Pick up", w.Aim(bed, new Vector3(0f, 0.72f, 0f), new Vector3(0f, 1f, -1f)));
            w.Host.Tap(KeyCode.E);
            Assert.False(menu.IsMenuOpen);
            Assert.Equal("Twin bed    You can sleep from 6:00 PM    [Hold Right Click] Pick up", w.Aim(twin, new Vector3(0f, 0.6f, 0f), new Vector3(0f, 1f, -1f)));

            // 21:30 is after 6:00 PM, so both beds now offer sleep.
            Play.SetTime(2130);
            Assert.Equal("[E] Sleep    [Hold Right Click] Pick up", w.Aim(twin, new Vector3(0f, 0.6f, 0f), new Vector3(0f, 1f, -1f)));
            w.Host.Tap(KeyCode.E);
            Assert.True(menu.IsMenuOpen);
            // Closed here so the bed checked next has to open the menu itself.
            menu.CloseMenu();
            Assert.Equal("[E] Sleep    [Hold Right Click] Pick up", w.Aim(bed, new Vector3(0f, 0.72f, 0f), new Vector3(0f, 1f, -1f)));
            w.Host.Tap(KeyCode.E);
            Assert.True(menu.IsMenuOpen);
            menu.CloseMenu();
        }

        [Fact]
        public void LampsComeOnAtNightAndTheUseKeySwitchesThemOff()
        {
            w.Fresh();
            var lamp = w.Place("cf_floorlamp", new Vector3(-2f, 0f, 4f));
            var light = lamp.Go.GetComponentInChildren<Light>(true);
            // Placed at noon, so the light starts off.
            Assert.False(light.enabled);

            Play.SetTime(1900);
            // The same 130-frame wait that Fresh uses after setting the time.
            w.Host.Frames(130);
            Assert.True(light.enabled);
            Assert.Equal("[E] Switch off the lamp    [Hold Right Click] Pick up", w.Aim(lamp, new Vector3(0f, 1f, 0f), new Vector3(0f, 0.5f, -1.5f)));
            w.Host.Tap(KeyCode.E);
            Assert.False(light.enabled);
        }

        [Fact]
        public void TheTvShowsChangingScenesAndLightsTheRoomWhileOn()
        {
            w.Fresh();
            var tv = w.Place("cf_tvstand", new Vector3(0f, 0f, 5f));
            var screen = tv.Go.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Screen");
            var off = screen.sharedMaterial;
            var light = tv.Go.GetComponentInChildren<Light>(true);
            Assert.Equal("[E] Turn on the TV    [Hold Right Click] Pick up", w.Aim(tv, new Vector3(0f, 1f, 0.05f), new Vector3(0f, 0f, -1.5f)));
            w.Host.Tap(KeyCode.E);
            // One frame for the screen to switch to its first scene.
            w.Host.Frames(1);

            var shown = (Texture2D)screen.sharedMaterial.mainTexture;
            Assert.Equal((64, 36), (shown.width, shown.height));
            Assert.True(light.enabled);
            var px = shown.GetPixels();
            Color sum = Color.black;
            foreach (var c in px) sum += c;
            // The TV's light colour is the mean of every pixel in the scene, so the room takes the
            // picture's average tint.
            Assert.Equal(sum / px.Length, light.color);

            w.Host.Frames(430);
            // After 430 more frames the screen holds a different texture object.
            Assert.NotSame(shown, screen.sharedMaterial.mainTexture);

            w.Aim(tv, new Vector3(0f, 1f, 0.05f), new Vector3(0f, 0f, -1.5f));
            w.Host.Tap(KeyCode.E);
            // Switching off puts back the exact material the screen had before it was turned on.
            Assert.Same(off, screen.sharedMaterial);
            Assert.False(light.enabled);
        }

        /// <summary>
        /// Finds the piece's child named CF_Loop; Find gives null when there is none, and this then
        /// throws.
        /// </summary>
        static AudioSource Loop(Placement.Placed p) => p.Go.transform.Find("CF_Loop").GetComponent<AudioSource>();

        [Fact]
        public void RoomPiecesRunWhenUsedEachWithItsSound()
        {
            w.Fresh();
            // Put skips the hand and places square to the world, so the five pieces stand in a row
            // 2 m apart.
            var shower = World.Put("cf_shower", new Vector3(-4f, 0f, 2f));
            var sink = World.Put("cf_kitchensink", new Vector3(-2f, 0f, 2f));
            var fridge = World.Put("cf_fridge", new Vector3(0f, 0f, 2f));
            var stove = World.Put("cf_stove", new Vector3(2f, 0f, 2f));
            var wardrobe = World.Put("cf_wardrobe", new Vector3(4f, 0f, 2f));
            w.Host.Frames(20);
            // The offset added to each aimed point: 1.5 m toward -z and 0.3 m up.
            var front = new Vector3(0f, 0.3f, -1.5f);

            Assert.StartsWith("[E] Turn on the shower", w.Aim(shower, new Vector3(-0.3f, 1f, -0.5f), front));
            w.Host.Tap(KeyCode.E);
            Assert.StartsWith("[E] Turn on the tap", w.Aim(sink, new Vector3(0f, 0.9f, -0.3f), front));
            w.Host.Tap(KeyCode.E);
            Assert.StartsWith("[E] Open the fridge", w.Aim(fridge, new Vector3(0f, 1f, -0.4f), front));
            w.Host.Tap(KeyCode.E);
            Assert.StartsWith("[E] Turn on the stove", w.Aim(stove, new Vector3(0f, 0.6f, -0.34f), front));
            w.Host.Tap(KeyCode.E);
            Assert.StartsWith("[E] Open the wardrobe", w.Aim(wardrobe, new Vector3(0f, 1f, -0.32f), front));
            w.Host.Tap(KeyCode.E);
            // Sixty frames pass before any loop or light is read.
            w.Host.Frames(60);

            Assert.True(Loop(shower).isPlaying && Loop(shower).clip == RoomSound.Shower);
            Assert.True(Loop(sink).isPlaying && Loop(sink).clip == RoomSound.Tap);
            Assert.True(fridge.Go.GetComponentInChildren<Light>().enabled);
            Assert.True(stove.Go.GetComponentInChildren<Light>().enabled);
            // The wardrobe has no sound or light to read, so its opened state shows only in the
            // hint.
            Assert.StartsWith("[E] Close the wardrobe", w.Aim(wardrobe, new Vector3(0f, 1f, -0.32f), front));

            Assert.StartsWith("[E] Turn off the shower", w.Aim(shower, new Vector3(-0.3f, 1f, -0.5f), front));
            w.Host.Tap(KeyCode.E);
            Assert.False(Loop(shower).isPlaying);
        }

        [Fact]
        public void NightstandAndStoveClocksShowTheGameTime()
        {
            w.Fresh();
            var stand = World.Put("cf_nightstand", new Vector3(-1f, 0f, 3f));
            var stove = World.Put("cf_stove", new Vector3(1f, 0f, 3f));
            // 13:45 must read as 1:45 PM on both faces.
            Play.SetTime(1345);
            w.Host.Frames(1);
            Assert.Equal("1:45 PM", ClockRead.Of(stand));
            Assert.Equal("1:45 PM", ClockRead.Of(stove));
            // One minute later, and one frame after it, the nightstand face has been redrawn.
            Play.SetTime(1346);
            w.Host.Frames(1);
            Assert.Equal("1:46 PM", ClockRead.Of(stand));
        }

        [Fact]
        public void PostersCycleThePrintsAndThePlayersOwnPicturesAndKeepTheChoice()
        {
            w.Fresh();
            var poster = PosterWall.Hang(w, "cf_poster");
            // The posters folder the mod reads sits under the host's root.
            var folder = Path.Combine(w.Root, "UserData", "Cozy Posters");
            // With only the built-in prints there are four pictures.
            Assert.StartsWith("Poster: Rock and Roll (1 of 4)    [E] Next picture", PosterWall.Look(w, poster));
            Assert.True(File.Exists(Path.Combine(folder, "README.txt")));

            // A 300 by 200 picture dropped in the folder raises the count to five.
            File.WriteAllBytes(Path.Combine(folder, "Beach.png"), PosterWall.Png(300, 200));
            try
            {
                Assert.StartsWith("Poster: Rock and Roll (1 of 5)    [E] Next picture", PosterWall.Look(w, poster));
                // Four presses step from picture 1 to picture 5; looking after each press
                // refreshes the hint.
                for (int i = 0; i < 4; i++) { w.Host.Tap(KeyCode.E); PosterWall.Look(w, poster); }
                Assert.StartsWith("Poster: Beach (5 of 5)", PosterWall.Look(w, poster));
                // The frame takes the picture's landscape shape, wider than tall.
                Assert.Equal(new Vector3(0.95f, 0.65f, 0.025f), poster.Go.transform.Find("Frame").localScale);

                w.Host.Save();
                w.Reload();
                var back = Assert.Single(Placement.Items);
                // The chosen picture is kept as its file name in the placed item's Text.
                Assert.Equal("Beach.png", back.Text);
                Assert.StartsWith("Poster: Beach (5 of 5)", PosterWall.Look(w, back));
            }
            finally { File.Delete(Path.Combine(folder, "Beach.png")); }
        }

        [Fact]
        public void PlacedFurnitureIsSavedAndBuiltAgainOnLoad()
        {
            w.Fresh();
            var sofa = w.Place("cf_sofa", new Vector3(-4f, 0f, 4f));
            var stove = w.Place("cf_stove", new Vector3(4f, 0f, 4f));
            var chest = w.Place("cf_toolchest", new Vector3(0f, 0f, 6f));
            var (sofaAt, stoveAt) = (sofa.Go.transform.position, stove.Go.transform.position);
            // The tool chest's parts are merged into one mesh on the piece, a sub-mesh per material.
            Assert.Equal(0, chest.Go.transform.childCount);
            Assert.Equal(5, chest.Go.GetComponent<MeshRenderer>().sharedMaterials.Length);
            // The merged mesh tops out at 1.21 m, checked to three decimal places.
            Assert.Equal(1.21f, chest.Go.GetComponent<MeshFilter>().sharedMesh.bounds.max.y, 3);

            w.Host.Save();
            w.Reload();

            // After the reload the pieces come back in the order they were placed, so Items[0] is
            // the sofa and Items[1] the stove.
            Assert.Equal(new[] { "cf_sofa", "cf_stove", "cf_toolchest" }, Placement.Items.Select(p => p.Spec.Id));
            Assert.Equal(sofaAt, Placement.Items[0].Go.transform.position);
            Assert.Equal(stoveAt, Placement.Items[1].Go.transform.position);
            // 9:05 checks that the rebuilt stove's clock still runs and keeps the zero in the
            // minutes.
            Play.SetTime(905);
            w.Host.Frames(1);
            Assert.Equal("9:05 AM", ClockRead.Of(Placement.Items[1]));
        }
    }
}
