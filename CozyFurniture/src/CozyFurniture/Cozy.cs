/*
 * Adds a set of placeable furniture pieces and the behaviour behind them. Specs builds the item
 * descriptions with their model builders, TryUse handles the use key on a placed piece, and Update
 * runs each frame to drive lamps and TVs. Sitting moves the player onto a seat point held in the
 * piece's local space and locks movement until UpdateSitting sees a key press; StandUp and
 * SteppedOff then put them back beside the seat. Lamps and TVs are found lazily, cached by
 * GameObject instance ID and rescanned whenever Placement.Version changes, while TVs share eight
 * pictures drawn in code. All state is static, and Reset drops the caches and the seat.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using S1API.GameTime;
using ElleFen;
using ZenroLix;
using static ZenroLix.Placement;
using UnityEngine;

namespace CozyFurniture;

/// <summary>
/// A living room you can live in: a sofa and an armchair you sit down in, a bed you sleep in like
/// the real one, a rug, a floor lamp that comes on when it gets dark, and a side table with a
/// ceramic lamp that does the same.
/// </summary>
internal static class Cozy
{
    /// <summary>
    /// Prefix for loaded model names once uppercased, so "Sofa" becomes "CF_Sofa".
    /// </summary>
    private const string P = "cf_";
    public const string SofaId      = "cf_sofa";
    public const string ArmchairId  = "cf_armchair";
    public const string BedId       = "cf_bed";
    public const string CoffeeTableId = "cf_coffeetable";
    public const string SideTableId = "cf_sidetable";
    public const string BookshelfId = "cf_bookshelf";
    public const string FloorLampId = "cf_floorlamp";
    public const string PlantId     = "cf_plant";
    public const string TvStandId   = "cf_tvstand";
    public const string DiningSetId = "cf_diningset";
    public const string RugId       = "cf_cozyrug";

    /// <summary>
    /// Case-insensitive set of every id above, so Is accepts "CF_SOFA" as well as "cf_sofa".
    /// </summary>
    private static readonly HashSet<string> Ids = new(StringComparer.OrdinalIgnoreCase)
    {
        SofaId, ArmchairId, BedId, CoffeeTableId, SideTableId, BookshelfId, FloorLampId,
        PlantId, TvStandId, DiningSetId, RugId,
    };

    // One seat per cushion on the sofa, one in the armchair, four at the dining table.
    // Everything is in the piece's own space, so the seat comes with it wherever it's placed.
    private static readonly Vector3[] SofaSeats = { new(-0.575f, 0.46f, -0.08f), new(0, 0.46f, -0.08f), new(0.575f, 0.46f, -0.08f) };
    /// <summary>
    /// Seat points are in the piece's local space: x across, y seat height, z depth, with negative
    /// z the front the player faces.
    /// </summary>
    private static readonly Vector3[] ArmchairSeats = { new(0, 0.45f, -0.06f) };
    /// <summary>
    /// Two chairs at +z and two at -z. DiningSet also uses these to place each chair's colliders,
    /// so moving a chair here moves both its seat and its collision boxes.
    /// </summary>
    private static readonly Vector3[] Chairs = { new(-0.37f, 0.52f, 0.66f), new(0.37f, 0.52f, 0.66f), new(-0.37f, 0.52f, -0.66f), new(0.37f, 0.52f, -0.66f) };

    // Seats for other pieces: where each seat is, which way it faces, and where you stand once
    // you're up.
    internal sealed class SeatSet
    {
        /// <summary>
        /// Parallel arrays in piece-local space: Faces[i] and Steps[i] belong to Seats[i]. Facing
        /// and StepOff clamp the index, so a short Faces or Steps array falls back to its last
        /// entry, and a seat not found in Seats uses entry 0.
        /// </summary>
        public Vector3[] Seats, Faces, Steps;
    }

    /// <summary>
    /// Extra seating keyed by piece id, ignoring case. SeatsOf consults it after the three built-in
    /// sitting pieces; Facing and StepOff consult it before their built-in defaults.
    /// </summary>
    internal static readonly Dictionary<string, SeatSet> MoreSeats = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Index of the seat last sat in; SteppedOff reads it to find where to stand.
    /// </summary>
    private static int _seatIndex;
    /// <summary>
    /// The piece the player is seated on, or null when standing; Sitting and UpdateSitting key off
    /// this.
    /// </summary>
    private static Placed _seat;
    /// <summary>
    /// Unscaled time of sitting down, for the 0.3 s grace period in UpdateSitting.
    /// </summary>
    private static float _sitSince;

    public static bool Sitting => _seat != null;

    internal static Placed SeatedOn => _seat;

    // A lamp: its light, plus the shade and bulb with the materials they have when it's off.
    private sealed class Lamp
    {
        public GameObject Go;
        public Light Light;
        public Renderer Shade, Bulb;
        /// <summary>
        /// The materials the shade and bulb had when the lamp was found; Apply puts them back when
        /// it switches off.
        /// </summary>
        public Material ShadeOff, BulbOff;
        /// <summary>
        /// On is what Apply last set. Manual is the player's toggle, which Lit XORs with night and
        /// Update clears whenever day turns to night or back.
        /// </summary>
        public bool On, Manual;
    }

    /// <summary>
    /// Keyed by the GameObject instance ID of the placed piece.
    /// </summary>
    private static readonly Dictionary<int, Lamp> Lamps = new();
    /// <summary>
    /// While _nightKnown is false there is no day/night reading yet, so the next check applies all
    /// lamps even if night has not changed.
    /// </summary>
    private static bool _night, _nightKnown;
    /// <summary>
    /// Unscaled time of the next day/night poll.
    /// </summary>
    private static float _nextNightCheck;

    // ---- the telly: channels, drawn in code, made once, swapped on a bit of a timer --------

    /// <summary>A placed TV: its screen, the screen's off and live materials, and the light it
    /// throws into the room.</summary>
    private sealed class Tv
    {
        public GameObject Go;
        public Renderer Screen;
        /// <summary>
        /// Off is the screen's own material; Live is a per-TV copy that receives the channel
        /// textures.
        /// </summary>
        public Material Off, Live;
        public Light Light;
        public bool On;
        /// <summary>
        /// Stays -1 until the first cut, so the light colour is left alone before a scene has been
        /// chosen.
        /// </summary>
        public int Scene = -1;
        /// <summary>
        /// Time of the next scene change; SetTv zeroes it so the picture cuts at once when
        /// switched.
        /// </summary>
        public float NextCut;
    }

    /// <summary>
    /// Keyed by GameObject instance ID, like Lamps.
    /// </summary>
    private static readonly Dictionary<int, Tv> Tvs = new();

    private static Texture2D[] _shots;        // the scenes, 64 × 36
    private static Color[] _shotLight;        // what each scene is worth as light, averaged over it

    /// <summary>Eight scenes, 64 × 36 each, drawn in code.</summary>
    private static void MakeShots()
    {
        // Built once and shared by every TV; later calls return at once.
        if (_shots != null)
        {
            return;
        }

        _shots = new Texture2D[8];
        _shotLight = new Color[8];
        // Fixed seed, so the random buildings, windows, fish and stars come out the same every
        // run.
        var rng = new System.Random(5);
        for (var i = 0; i < 8; i++)
        {
            // Row-major buffer indexed y*64+x. Unity's SetPixels lays rows out bottom to top, so
            // y=0 is the picture's bottom edge.
            var px = new Color[64 * 36];
            // Fills every pixel whose position lies within r of (cx, cy); any part of the disc
            // beyond the frame is simply not drawn.
            void Disc(float cx, float cy, float r, Color c)
            {
                for (var y = 0; y < 36; y++)
                {
                    for (var x = 0; x < 64; x++)
                    {
                        if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                        {
                            px[y * 64 + x] = c;
                        }
                    }
                }
            }

            // Fills columns x0..x1-1 by rows y0..y1-1, clamped to the 64 × 36 frame, so corners
            // outside it are trimmed instead of indexing past the buffer.
            void Rect(int x0, int y0, int x1, int y1, Color c)
            {
                for (var y = Mathf.Max(0, y0); y < Mathf.Min(36, y1); y++)
                {
                    for (var x = Mathf.Max(0, x0); x < Mathf.Min(64, x1); x++)
                    {
                        px[y * 64 + x] = c;
                    }
                }
            }

            // Vertical gradient from row from to the top, leaving the rows below for other shapes.
            // With from 10, row 10 gets t 0 and row 35 gets t 25/26, so the top colour is
            // approached but not quite reached.
            void Sky(Color bottom, Color top, int from)
            {
                for (var y = from; y < 36; y++)
                {
                    var c = Color.Lerp(bottom, top, (float)(y - from) / (36 - from));
                    for (var x = 0; x < 64; x++)
                    {
                        px[y * 64 + x] = c;
                    }
                }
            }

            switch (i)
            {
                case 0:
                    // A city by day: blue sky, a sun, buildings, a road with lane marks.
                    Sky(new Color(0.75f, 0.85f, 0.95f), new Color(0.3f, 0.55f, 0.9f), 10);
                    Disc(52, 29, 3, new Color(1f, 0.97f, 0.8f));
                    // Six buildings ten pixels apart with a 0–2 px jitter, each 8 wide, rising
                    // from the road's top edge at row 10 to a top between rows 16 and 27; k % 3
                    // cycles three tints.
                    for (var k = 0; k < 6; k++)
                    {
                        var x0 = 2 + k * 10 + rng.Next(3);
                        var y1 = 16 + rng.Next(12);
                        Rect(x0, 10, x0 + 8, y1, new Color(0.55f + 0.1f * (k % 3), 0.5f, 0.45f));
                    }

                    // The road is drawn after the buildings and covers rows 0–9; the dashes every
                    // 9 px sit on row 4.
                    Rect(0, 0, 64, 10, new Color(0.3f, 0.3f, 0.32f));
                    for (var x = 2; x < 64; x += 9)
                    {
                        Rect(x, 4, x + 4, 5, new Color(0.95f, 0.9f, 0.5f));
                    }

                    break;
                case 1:
                    // The city at night: dark towers with lit windows, and the moon.
                    Sky(new Color(0.12f, 0.1f, 0.25f), new Color(0.02f, 0.02f, 0.08f), 0);
                    // Eight towers 8 px apart with tops between rows 12 and 31. Each gets a grid
                    // of window spots, every 3 rows and every 2 columns, and each spot is lit with
                    // a 45% chance.
                    for (var k = 0; k < 8; k++)
                    {
                        var x0 = k * 8 + rng.Next(2);
                        var y1 = 12 + rng.Next(20);
                        Rect(x0, 0, x0 + 7, y1, new Color(0.06f, 0.06f, 0.1f));
                        for (var y = 2; y < y1 - 1; y += 3)
                        {
                            for (var x = x0 + 1; x < x0 + 6; x += 2)
                            {
                                if (rng.NextDouble() < 0.45)
                                {
                                    px[y * 64 + x] = new Color(1f, 0.85f, 0.4f);
                                }
                            }
                        }
                    }

                    Disc(10, 30, 2.5f, new Color(0.95f, 0.95f, 0.85f));
                    break;
                case 2:
                    // Sunset: orange sky, a sun, green ground and a row of trees.
                    Sky(new Color(1f, 0.55f, 0.2f), new Color(0.45f, 0.2f, 0.45f), 0);
                    Disc(32, 12, 7, new Color(1f, 0.85f, 0.45f));
                    Rect(0, 0, 64, 11, new Color(0.15f, 0.25f, 0.1f));
                    // Five trees 13 px apart, each a dark disc crown over a one-pixel trunk.
                    for (var k = 0; k < 5; k++)
                    {
                        var x = 4 + k * 13;
                        Disc(x, 13, 3.5f, new Color(0.05f, 0.08f, 0.04f));
                        Rect(x, 9, x + 1, 12, new Color(0.05f, 0.04f, 0.03f));
                    }

                    break;
                case 3:
                    // News: dark blue studio, someone's face, a chyron.
                    Sky(new Color(0.1f, 0.25f, 0.6f), new Color(0.15f, 0.35f, 0.75f), 0);
                    Disc(22, 22, 5, new Color(0.85f, 0.65f, 0.5f));     // head
                    Rect(13, 6, 31, 17, new Color(0.12f, 0.12f, 0.18f)); // shirt
                    Rect(21, 13, 23, 17, new Color(0.9f, 0.9f, 0.95f)); // collar
                    Rect(38, 14, 60, 30, new Color(0.85f, 0.9f, 1f));   // screen behind
                    Rect(40, 16, 58, 28, new Color(0.3f, 0.5f, 0.3f));
                    Rect(0, 0, 64, 6, new Color(0.75f, 0.1f, 0.1f));    // chyron
                    // The chyron's text is 2 × 2 white blocks every 4 px.
                    for (var x = 1; x < 64; x += 4)
                    {
                        Rect(x, 2, x + 2, 4, new Color(0.95f, 0.95f, 0.95f));
                    }

                    break;
                case 4:
                    // Cartoon: bright yellow, two round characters on a green floor.
                    Sky(new Color(1f, 0.9f, 0.3f), new Color(1f, 0.75f, 0.2f), 0);
                    Rect(0, 0, 64, 8, new Color(0.3f, 0.75f, 0.3f));    // floor
                    Disc(20, 16, 8, new Color(1f, 0.4f, 0.6f));         // one character
                    Disc(17, 19, 2, Color.white);
                    Disc(23, 19, 2, Color.white);
                    Disc(17, 19, 1, Color.black);
                    Disc(23, 19, 1, Color.black);
                    Disc(46, 14, 6, new Color(0.3f, 0.6f, 1f));         // the other
                    Disc(44, 16, 1.5f, Color.white);
                    Disc(48, 16, 1.5f, Color.white);
                    break;
                case 5:
                    // Documentary: teal ocean, orange fish, a sandbar.
                    Sky(new Color(0.02f, 0.25f, 0.35f), new Color(0.1f, 0.6f, 0.7f), 0);
                    Rect(0, 0, 64, 4, new Color(0.75f, 0.68f, 0.45f));
                    // Six fish, each an ellipse 3.5 px wide by 1.8 px tall around a random centre,
                    // with a random green share giving orange to yellow-orange.
                    for (var k = 0; k < 6; k++)
                    {
                        var cx = 6 + rng.Next(52);
                        var cy = 8 + rng.Next(22);
                        var c = new Color(1f, 0.5f + 0.4f * (float)rng.NextDouble(), 0.1f);
                        for (var y = 0; y < 36; y++)
                        {
                            for (var x = 0; x < 64; x++)
                            {
                                var dx = (x - cx) / 3.5f;
                                var dy = (y - cy) / 1.8f;
                                if (dx * dx + dy * dy <= 1) { px[y * 64 + x] = c; }
                            }
                        }
                    }

                    break;
                case 6:
                    // A football match from above: the pitch, a crowd, the lines, the ball and
                    // two players.
                    Rect(0, 0, 64, 36, new Color(0.15f, 0.5f, 0.15f));
                    Rect(0, 26, 64, 36, new Color(0.25f, 0.25f, 0.3f));
                    // The top ten rows are the stand: 30% of those pixels become random colours
                    // dimmed to 80%, as a crowd.
                    for (var y = 26; y < 36; y++) for (var x = 0; x < 64; x++) if (rng.NextDouble() < 0.3) { px[y * 64 + x] = new Color((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble()) * 0.8f; }
                    // A white halfway line, short white marks at both ends, then the ball and one
                    // player in each colour.
                    Rect(31, 0, 33, 26, Color.white);
                    Rect(0, 12, 6, 13, Color.white);
                    Rect(58, 12, 64, 13, Color.white);
                    Disc(20, 10, 1.5f, Color.white);
                    Disc(42, 16, 1.2f, new Color(0.9f, 0.2f, 0.2f));
                    Disc(14, 18, 1.2f, new Color(0.2f, 0.3f, 0.9f));
                    break;
                default:
                    // Space: stars, and a ringed planet.
                    Rect(0, 0, 64, 36, new Color(0.01f, 0.01f, 0.03f));
                    // Seventy stars at random pixels; a repeat just lands on the same pixel again.
                    for (var k = 0; k < 70; k++) { px[rng.Next(36) * 64 + rng.Next(64)] = new Color(0.9f, 0.9f, 1f); }
                    Disc(42, 16, 10, new Color(0.75f, 0.45f, 0.25f));
                    // The ring: dy is scaled by 3, so the ellipse is three times wider than tall.
                    // Pixels whose scaled squared distance from the planet centre falls between
                    // 170 and 240 form a band about 13 to 15.5 px out horizontally, drawn over the
                    // planet.
                    for (var y = 0; y < 36; y++)
                    {
                        for (var x = 0; x < 64; x++)
                        {
                            var dx = x - 42f;
                            var dy = (y - 16f) * 3f;
                            var d = dx * dx + dy * dy;
                            if (d > 170 && d < 240) { px[y * 64 + x] = new Color(0.85f, 0.8f, 0.6f); }
                        }
                    }

                    break;
            }

            // Bilinear filtering smooths the small picture when it is stretched across the screen;
            // Clamp stops edge pixels bleeding in from the opposite side.
            var tex = new Texture2D(64, 36, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
            };
            // SetPixels takes an Il2Cpp array, so the managed buffer goes into one; Apply then
            // uploads it.
            tex.SetPixels(new Il2CppStructArray<Color>(px));
            tex.Apply();
            // Keeps the textures from being unloaded as unused assets while only this static array
            // refers to them.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _shots[i] = tex;

            // Mean colour over all 2304 pixels, used as the colour of the TV's light while that
            // scene is on.
            var sum = Color.black;
            foreach (var p in px)
            {
                sum += p;
            }

            _shotLight[i] = sum / px.Length;
        }
    }

    /// <summary>The picture: another scene every few seconds, and a slight flicker in the
    /// screen's glow and the light it throws.</summary>
    private static void UpdateTv(Tv tv, float now)
    {
        // No screen renderer was found for this TV, so there is nothing to draw.
        if (tv.Live == null)
        {
            return;
        }

        if (now >= tv.NextCut)
        {
            MakeShots();
            // Picks a random scene and, if it repeats the current one, moves on to the next with
            // wrap-around: with 8 scenes, 7 again becomes 0. While Scene is -1 the check never
            // matches.
            var scene = UnityEngine.Random.Range(0, _shots.Length);
            if (scene == tv.Scene)
            {
                scene = (scene + 1) % _shots.Length;
            }

            tv.Scene = scene;
            // The next cut comes 2.5 to 7 seconds later.
            tv.NextCut = now + UnityEngine.Random.Range(2.5f, 7f);
            tv.Live.mainTexture = _shots[scene];
            // Sets the texture under both property names when the material has them, so the
            // picture shows both as base colour and as emission.
            if (tv.Live.HasProperty("_BaseMap"))
            {
                tv.Live.SetTexture("_BaseMap", _shots[scene]);
            }

            if (tv.Live.HasProperty("_EmissionMap"))
            {
                tv.Live.SetTexture("_EmissionMap", _shots[scene]);
            }
        }

        // Perlin noise over time, offset per TV by instance ID so separate sets don't flicker in
        // step; flicker stays around 0.9 to 1.0.
        var flicker = 0.9f + 0.1f * Mathf.PerlinNoise(now * 2.3f, tv.Go.GetInstanceID() * 0.01f);
        tv.Live.SetColor("_EmissionColor", Color.white * (1.05f * flicker));

        // The room around the TV takes the light of what's on it.
        if (tv.Light != null && tv.Scene >= 0)
        {
            // The light takes the current scene's average colour, with intensity about 0.87 to
            // 0.9.
            tv.Light.color = _shotLight[tv.Scene];
            tv.Light.intensity = 0.6f + 0.3f * flicker;
        }
    }

    /// <summary>
    /// The lit shade and bulb materials, asked of Models.Mat under fixed names each time Apply
    /// switches a lamp on.
    /// </summary>
    private static Material ShadeOn => Models.Mat("cozy_shade_on", new Color(0.95f, 0.85f, 0.65f), 0, 0.2f, new Color(2.4f, 1.8f, 1.05f));
    private static Material BulbOn => Models.Mat("cozy_bulb_on", new Color(1f, 0.95f, 0.8f), 0, 0.6f, new Color(6f, 5f, 3.4f));

    // The screen meshes that already have their UVs.
    private static readonly HashSet<int> UvDone = new();

    /// <summary>Maps the screen flat: each vertex gets a UV from where its x and y sit in the
    /// mesh's bounds. Done once per mesh.</summary>
    private static void ScreenUvs(Renderer screen)
    {
        try
        {
            var mf = screen.GetComponent<MeshFilter>();
            var mesh = mf ? mf.sharedMesh : null;
            // UvDone.Add returns false for a mesh already done, so each mesh is remapped only
            // once. Because sharedMesh is edited, every TV using the same mesh gets the new UVs.
            if (mesh == null || !UvDone.Add(mesh.GetInstanceID()))
            {
                return;
            }

            var verts = mesh.vertices;
            var mn = mesh.bounds.min;
            var size = mesh.bounds.size;

            var uv = new Il2CppStructArray<Vector2>(verts.Length);
            for (var i = 0; i < verts.Length; i++)
            {
                // u and v run 0 to 1 across the bounds, and the 0.001 floor keeps a flat axis from
                // dividing by zero. A vertex on the left edge gets u 0 and one on the right edge
                // gets u 1. z is ignored, so the screen is taken to lie in the mesh's xy plane.
                uv[i] = new Vector2((verts[i].x - mn.x) / Mathf.Max(0.001f, size.x), (verts[i].y - mn.y) / Mathf.Max(0.001f, size.y));
            }

            mesh.uv = uv;
        }
        catch (Exception e)
        {
            // On failure the mesh keeps its own UVs and the error is only logged.
            Core.Log?.Warning("TV screen: " + e.Message);
        }
    }

    private static void SetTv(Tv tv, bool on)
    {
        tv.On = on;
        if (tv.Screen != null)
        {
            // Swaps the whole material, so switching off restores the screen as modelled.
            tv.Screen.sharedMaterial = on ? tv.Live : tv.Off;
        }

        if (tv.Light != null)
        {
            tv.Light.enabled = on;
        }

        // Forces a cut on the next UpdateTv, so a set that has just been switched on shows a
        // picture straight away.
        tv.NextCut = 0;
    }

    private static void MakeLampLight(Lamp l, float range)
    {
        var holder = new GameObject("CozyLampLight");
        // Inside the bulb, so the light stays where the shade is even if someone moves the piece.
        holder.transform.SetParent(l.Bulb != null ? l.Bulb.transform : l.Go.transform, false);
        l.Light = holder.AddComponent<Light>();
        l.Light.type = LightType.Point;
        l.Light.color = new(1f, 0.8f, 0.58f);
        l.Light.range = range;
        // The floor lamp (range 7) gets 1.6 and the side-table lamp (range 5) gets 1.2: a warm
        // point light with no shadows.
        l.Light.intensity = range > 6 ? 1.6f : 1.2f;
        l.Light.shadows = LightShadows.None;
    }

    private static Lamp LampFor(Placed p)
    {
        if (p?.Go == null)
        {
            return null;
        }

        var key = p.Go.GetInstanceID();
        // A cached entry whose GameObject has been destroyed fails the null check and is rebuilt
        // under the same key.
        if (Lamps.TryGetValue(key, out var s) && s.Go != null)
        {
            return s;
        }

        s = new() { Go = p.Go };
        // Searches all children, inactive ones too, for renderers named exactly "Shade" and
        // "Bulb". The materials they show at that moment are kept as the lamp's off look.
        foreach (var r in p.Go.GetComponentsInChildren<Renderer>(true))
        {
            switch (r.name)
            {
                case "Shade":
                    s.Shade = r;
                    s.ShadeOff = r.sharedMaterial;
                    break;
                case "Bulb":
                    s.Bulb = r;
                    s.BulbOff = r.sharedMaterial;
                    break;
            }
        }

        MakeLampLight(s, p.Spec.Id == FloorLampId ? 7f : 5f);
        Lamps[key] = s;
        // Matches the current day or night at once. Before the first check in Update, _night is
        // false, so a new lamp starts off.
        Apply(s, Lit(s));
        return s;
    }

    private static bool Lit(Lamp l)
    {
        // XOR: at night a lamp is on unless toggled, and by day it is off unless toggled. For
        // example, with night true and Manual false the lamp is on; one press sets Manual true and
        // turns it off.
        return _night ^ l.Manual;
    }

    private static void Apply(Lamp l, bool on)
    {
        l.On = on;
        if (l.Light != null)
        {
            l.Light.enabled = on;
        }

        if (l.Shade != null)
        {
            // Switching off restores the materials remembered in LampFor.
            l.Shade.sharedMaterial = on ? ShadeOn : l.ShadeOff;
        }

        if (l.Bulb != null)
        {
            l.Bulb.sharedMaterial = on ? BulbOn : l.BulbOff;
        }
    }

    /// <summary>
    /// Null-tolerant, case-insensitive membership test against Ids.
    /// </summary>
    public static bool Is(string id) => id != null && Ids.Contains(id);

    public static List<ItemSpec> Specs(bool withRug)
    {
        var list = new List<ItemSpec>
        {
            Spec(SofaId, "Comfy Sofa", 450, new(0.36f, 0.47f, 0.35f), Sofa,
                "A deep three-seat sofa in sage green with two throw pillows. Look at a seat and press E to sit down; E again "
                + "(or walk) to get up."),
            Spec(ArmchairId, "Leather Armchair", 250, new(0.5f, 0.25f, 0.1f), Armchair,
                "A cognac leather armchair with a cushion. Press E to sit in it."),
            Spec(BedId, "Queen Bed", 600, new(0.15f, 0.2f, 0.35f), Bed,
                "A walnut queen bed with crisp sheets, a navy blanket and an upholstered headboard. Press E to sleep in it "
                + "at night, just like the game's own bed."),
            Spec(TvStandId, "TV and Stand", 500, new(0.08f, 0.08f, 0.1f), TvStand,
                "A walnut media console with a 55-inch TV and a soundbar. Press E to turn the TV on or off."),
            Spec(FloorLampId, "Floor Lamp", 90, new(0.9f, 0.82f, 0.6f), FloorLamp,
                "A brass floor lamp with a linen shade and a warm glow. It comes on at dusk by itself; press E to switch it on or off."),
            Spec(DiningSetId, "Dining Set", 400, new(0.55f, 0.38f, 0.2f), DiningSet,
                "An oak dining table with four chairs and a bowl of fruit. Look at a chair and press E to sit."),
            Spec(SideTableId, "Side Table with Lamp", 150, new(0.85f, 0.75f, 0.55f), SideTable,
                "A walnut side table with a drawer and a ceramic table lamp. The lamp comes on at dusk by itself; press E to switch it on or off."),
            Spec(CoffeeTableId, "Coffee Table", 120, new(0.35f, 0.2f, 0.1f), CoffeeTable,
                "A walnut coffee table with a lower shelf, a couple of books and a mug."),
            Spec(BookshelfId, "Bookshelf", 220, new(0.3f, 0.17f, 0.08f), Bookshelf,
                "A tall walnut bookshelf, full of books, with a little plant and a vase."),
            Spec(PlantId, "Potted Plant", 60, new(0.15f, 0.4f, 0.12f), Plant,
                "A big leafy fiddle-leaf fig in a white pot. Never needs watering."),
        };

        // The rug is only offered when asked for, and it gets its own icon model.
        if (withRug)
        {
            var rug = Spec(RugId, "Cozy Rug", 80, new(0.7f, 0.64f, 0.52f), Rug,
                "A cream area rug, about 8 by 5.5 feet, with a rust and blue border.");
            rug.IconModel = RugIcon;
            list.Add(rug);
        }

        return list;
    }

    /// <summary>
    /// Every piece is ground-placed and rotates in 90° steps.
    /// </summary>
    private static ItemSpec Spec(string id, string name, float price, Color icon, Func<GameObject> model, string desc) =>
        new()
        {
            Id = id, Name = name, Price = price, Kind = PlaceKind.Ground,
            RotateStep = 90, IconColor = icon, BuildModel = model, Description = desc,
        };

    // ---- models -----------------------------------------------------------

    private static GameObject Load(string file, string name)
    {
        // Loads an embedded glTF under Models.Root and renames it; for example, "Sofa" becomes
        // "CF_Sofa".
        var go = GltfLoader.LoadEmbedded(file, Models.Root);
        go.name = P.ToUpperInvariant() + name;
        return go;
    }

    private static void Box(GameObject go, Vector3 center, Vector3 size)
    {
        // The collider is in the model's local space, so it follows the piece's placement and
        // rotation.
        var c = go.AddComponent<BoxCollider>();
        c.center = center;
        c.size = size;
    }

    // Each model gets box colliders in its own space, and most of them a block for navigation.

    private static GameObject Sofa()
    {
        var go = Load("Cozy_Sofa.glb", "Sofa");
        // A seat block, a backrest, and two armrests at x ±0.96.
        Box(go, new(0, 0.23f, 0.02f), new(2.10f, 0.46f, 0.86f));
        Box(go, new(0, 0.60f, 0.36f), new(1.74f, 0.52f, 0.2f));
        Box(go, new(-0.96f, 0.53f, 0.02f), new(0.19f, 0.15f, 0.86f));
        Box(go, new(0.96f, 0.53f, 0.02f), new(0.19f, 0.15f, 0.86f));
        Models.NavBlock(go, new(0, 0.4f, 0.02f), new(2.1f, 0.8f, 0.9f));
        return go;
    }

    private static GameObject Armchair()
    {
        var go = Load("Cozy_Armchair.glb", "Armchair");
        Box(go, new(0, 0.22f, 0.02f), new(0.9f, 0.44f, 0.84f));
        Box(go, new(0, 0.62f, 0.34f), new(0.62f, 0.56f, 0.2f));
        Models.NavBlock(go, new(0, 0.4f, 0.02f), new(0.9f, 0.8f, 0.88f));
        return go;
    }

    private static GameObject Bed()
    {
        var go = Load("Cozy_Bed.glb", "Bed");
        Box(go, new(0, 0.36f, 0), new(1.66f, 0.72f, 2.1f));
        Box(go, new(0, 0.6f, 1.085f), new(1.78f, 1.2f, 0.08f));
        Models.NavBlock(go, new(0, 0.4f, 0.03f), new(1.7f, 0.8f, 2.2f));
        return go;
    }

    private static GameObject CoffeeTable()
    {
        var go = Load("Cozy_CoffeeTable.glb", "CoffeeTable");
        Box(go, new(0, 0.23f, 0), new(1.2f, 0.46f, 0.62f));
        Models.NavBlock(go, new(0, 0.25f, 0), new(1.2f, 0.5f, 0.62f));
        return go;
    }

    private static GameObject SideTable()
    {
        var go = Load("Cozy_SideTable.glb", "SideTable");
        Box(go, new(0, 0.29f, 0), new(0.5f, 0.58f, 0.5f));
        Box(go, new(0.03f, 0.82f, 0.02f), new(0.34f, 0.48f, 0.34f));
        Models.NavBlock(go, new(0, 0.4f, 0), new(0.5f, 0.8f, 0.5f));
        return go;
    }

    private static GameObject Bookshelf()
    {
        var go = Load("Cozy_Bookshelf.glb", "Bookshelf");
        Box(go, new(0, 0.95f, 0), new(1.00f, 1.9f, 0.34f));
        Models.NavBlock(go, new(0, 0.95f, 0), new(1.0f, 1.9f, 0.36f));
        return go;
    }

    private static GameObject FloorLamp()
    {
        var go = Load("Cozy_FloorLamp.glb", "FloorLamp");
        // Pole and shade colliders only; unlike the sofa, bed, tables and stand, there is no nav
        // block.
        Box(go, new(0, 0.75f, 0), new(0.3f, 1.5f, 0.3f));
        Box(go, new(0, 1.55f, 0), new(0.48f, 0.32f, 0.48f));
        return go;
    }

    private static GameObject Plant()
    {
        var go = Load("Cozy_Plant.glb", "Plant");
        // Pot and foliage colliders only, with no nav block.
        Box(go, new(0, 0.19f, 0), new(0.4f, 0.38f, 0.4f));
        Box(go, new(0, 0.85f, 0), new(0.5f, 0.95f, 0.5f));
        return go;
    }

    private static GameObject TvStand()
    {
        var go = Load("Cozy_TvStand.glb", "TvStand");
        Box(go, new(0, 0.28f, 0), new(1.6f, 0.56f, 0.42f));
        // A thin box over the TV panel itself.
        Box(go, new(0, 1.0f, 0.07f), new(1.26f, 0.74f, 0.06f));
        Models.NavBlock(go, new(0, 0.3f, 0), new(1.6f, 0.6f, 0.44f));
        return go;
    }

    private static GameObject DiningSet()
    {
        var go = Load("Cozy_DiningSet.glb", "DiningSet");
        Box(go, new(0, 0.375f, 0), new(1.5f, 0.75f, 0.9f));
        foreach (var c in Chairs)
        {
            Box(go, new(c.x, 0.26f, c.z), new(0.44f, 0.52f, 0.42f));
            // The backrest box is pushed 0.2 further out on the chair's side of the table (the
            // sign of z), so +z chairs have their backs at higher z and -z chairs at lower z.
            Box(go, new(c.x, 0.72f, c.z + Mathf.Sign(c.z) * 0.2f), new(0.42f, 0.42f, 0.05f));
        }

        // 1.8 deep to cover the chairs on both sides of the table.
        Models.NavBlock(go, new(0, 0.4f, 0), new(1.5f, 0.8f, 1.8f));
        return go;
    }

    private static GameObject RugIcon()
    {
        // The rug is tilted 65° about its x axis inside an unrotated holder, and the holder is
        // what the icon uses.
        var holder = new GameObject(P.ToUpperInvariant() + "RugIcon");
        var g = Load("Cozy_Rug.glb", "RugIconModel");
        g.transform.SetParent(holder.transform, false);
        g.transform.localRotation = Quaternion.Euler(-65, 0, 0);
        return holder;
    }

    private static GameObject Rug()
    {
        var go = Load("Cozy_Rug.glb", "Rug");
        // A slab 2 cm thick covering the rug's area, with no nav block.
        Box(go, new(0, 0.01f, 0), new(2.4f, 0.02f, 1.7f));
        return go;
    }

    // ---- sitting ------------------------------------------------------------

    private static Vector3[] SeatsOf(string id)
    {
        if (id == null)
        {
            return null;
        }

        // The switch matches ids exactly as written. Any other id, or one with different casing,
        // goes to MoreSeats, which ignores case; pieces without seats get null.
        switch (id)
        {
            case DiningSetId:
                return Chairs;
            case ArmchairId:
                return ArmchairSeats;
            case SofaId:
                return SofaSeats;
        }

        return MoreSeats.TryGetValue(id, out var s) ? s.Seats : null;
    }

    private static Vector3 Facing(string id, Vector3 seat)
    {
        if (id != null && MoreSeats.TryGetValue(id, out var s))
        {
            return s.Faces[Mathf.Clamp(Array.IndexOf(s.Seats, seat), 0, s.Faces.Length - 1)];
        }

        return id == DiningSetId
            ? new(0, 0, -Mathf.Sign(seat.z))             // towards the middle of the table
            : Vector3.back;                              // out over the front of the cushions
    }

    /// <summary>
    /// Where the player stands after getting up, in local space and just above the floor.
    /// </summary>
    private static Vector3 StepOff(string id, Vector3 seat)
    {
        if (id != null && MoreSeats.TryGetValue(id, out var s))
        {
            return s.Steps[Mathf.Clamp(Array.IndexOf(s.Seats, seat), 0, s.Steps.Length - 1)];
        }

        return id == DiningSetId
            ? new(seat.x, 0.05f, Mathf.Sign(seat.z) * 1.2f)    // back out to the open side
            : new(seat.x, 0.05f, -0.95f);
    }

    internal static void SitNear(Placed p, Vector3 point)
    {
        var seats = p?.Spec is { } ? SeatsOf(p.Spec.Id) : null;
        if (seats == null || p.Go == null)
        {
            return;
        }

        SitDown(p, NearestSeat(p, point, seats));
    }

    private static int NearestSeat(Placed p, Vector3 point, Vector3[] seats)
    {
        // Compares in the piece's local x–z plane, ignoring height. On the sofa, a hit at local x
        // 0.4 gives squared x gaps of about 0.95, 0.16 and 0.03 to the three cushions, so seat 2
        // wins. Ties keep the lower index.
        var local = p.Go.transform.InverseTransformPoint(point);
        var best = 0;
        var bestD = float.MaxValue;
        for (var i = 0; i < seats.Length; i++)
        {
            var d = (new Vector2(seats[i].x, seats[i].z) - new Vector2(local.x, local.z)).sqrMagnitude;
            if (d < bestD)
            {
                bestD = d;
                best = i;
            }
        }

        return best;
    }

    private static void SitDown(Placed p, int seat)
    {
        // Looks the seats up again, so SitDown works from an index alone.
        var seats = SeatsOf(p.Spec.Id);
        if (seats == null || p.Go == null)
        {
            return;
        }

        var t = p.Go.transform;
        // Clamping keeps an out-of-range index on the nearest end seat.
        var local = seats[Mathf.Clamp(seat, 0, seats.Length - 1)];
        _seatIndex = seat;

        try
        {
            var mover = PlayerSingleton<PlayerMovement>.Instance;
            if (mover == null)
            {
                return;
            }

            // The facing is turned into world space and flattened so the player looks level.
            var f = t.TransformDirection(Facing(p.Spec.Id, local));
            f.y = 0;
            mover.Teleport(t.TransformPoint(local) + Vector3.up * 0.05f,
                Quaternion.LookRotation(f.normalized, Vector3.up), true);
            mover.SetCrouched(true);      // feet resting on the cushion, not hovering over it
            mover.CanMove = false;        // walking off means standing up
            // _seat is set only once the teleport and both movement calls have gone through, so a
            // failure leaves Sitting false.
            _seat = p;
            // Unscaled time, so the grace period runs in real time regardless of game speed.
            _sitSince = Time.unscaledTime;
        }
        catch (Exception e)
        {
            Kit.Log?.Warning("Couldn't sit: " + e.Message);
        }
    }

    /// <summary>Puts the player back on their feet beside the seat they left, facing the way
    /// the seat faces.</summary>
    public static void SteppedOff(Placed p)
    {
        var seats = p?.Go != null ? SeatsOf(p.Spec.Id) : null;
        if (seats == null)
        {
            return;
        }

        try
        {
            var t = p.Go.transform;
            // Uses the index saved by SitDown, clamped in case the piece now has fewer seats.
            var seat = seats[Mathf.Clamp(_seatIndex, 0, seats.Length - 1)];
            var f = t.TransformDirection(Facing(p.Spec.Id, seat));
            f.y = 0;
            // Teleports to the step-off point, facing the same way the seat faced.
            PlayerSingleton<PlayerMovement>.Instance?.Teleport(t.TransformPoint(StepOff(p.Spec.Id, seat)),
                Quaternion.LookRotation(f.normalized, Vector3.up), true);
        }
        catch
        {
            // the player stays put
        }
    }

    /// <summary>Per frame while seated: returns the "Get up" prompt while there is one.</summary>
    public static string UpdateSitting()
    {
        var seatedOn = _seat;
        if (seatedOn == null)
        {
            return null;
        }

        // The piece was removed while the player sat on it: movement is freed where they are,
        // without a step-off teleport.
        if (seatedOn.Go == null)
        {
            StandUp(false);
            return null;
        }

        // A short pause first, so the press that sat you down doesn't stand you straight back
        // up; after that, the use key or any movement key gets you out.
        var moved = FortifyApi.KeyDown(FortifyApi.UseKey) || FortifyApi.KeyDown(KeyCode.Space)
            || FortifyApi.KeyDown(KeyCode.W) || FortifyApi.KeyDown(KeyCode.A)
            || FortifyApi.KeyDown(KeyCode.S) || FortifyApi.KeyDown(KeyCode.D);
        // 0.3 s of real time must have passed since sitting down.
        var settled = Time.unscaledTime - _sitSince > 0.3f;
        if (settled && moved)
        {
            StandUp(true);
            return null;
        }

        // Returned every frame while seated, for the caller to show.
        return "[" + FortifyApi.UseKey + "] Get up";
    }

    public static void StandUp(bool stepOff)
    {
        // Cleared first, so the player counts as standing even if restoring movement throws.
        var p = _seat;
        _seat = null;
        try
        {
            var mover = PlayerSingleton<PlayerMovement>.Instance;
            if (mover == null)
            {
                return;
            }

            mover.CanMove = true;
            // Undoes the crouch and movement lock set in SitDown.
            mover.SetCrouched(false);
        }
        catch
        {
            // nothing to undo
        }

        if (stepOff && p != null)
        {
            // Uses the piece captured before _seat was cleared.
            SteppedOff(p);
        }
    }

    /// <summary>E on a piece: sit down, lie down in the bed, or switch the lamp/TV on or off.</summary>
    public static bool TryUse(Placed p, RaycastHit hit, out string hint)
    {
        hint = null;
        if (p?.Spec == null || !Is(p.Spec.Id))
        {
            // Not one of these pieces: returning false leaves it to other handlers.
            return false;
        }

        var k = "[" + Core.ViewKey + "]";
        var tail = "    [Hold Right Click] Pick up";
        // The hint is built on every call; the action happens only on a call where the view key
        // reads as down.
        var hold = InputUtil.Down(Core.ViewKey);
        var id = p.Spec.Id;
        var seats = SeatsOf(id);
        if (seats != null)
        {
            // Picks the seat nearest to where the ray hit, so looking at a cushion chooses that
            // cushion.
            var seat = NearestSeat(p, hit.point, seats);
            // Any seated piece other than the dining set or sofa is labelled as the armchair.
            var verb = id == DiningSetId ? "Sit at the table"
                : id == SofaId ? "Sit on the sofa" : "Sit in the armchair";
            hint = k + " " + verb + tail;
            if (hold)
            {
                SitDown(p, seat);
            }

            return true;
        }

        switch (id)
        {
            case BedId:
                // The base game decides when sleeping is allowed; this only asks it.
                var why = SleepBlocked();
                // When sleep is blocked, the hint shows the reason instead of the key.
                hint = why != null ? "Queen bed    " + why + tail : k + " Sleep" + tail;
                if (hold && why == null)
                {
                    Sleep();
                }

                return true;
            case FloorLampId:
            case SideTableId:
            {
                var lamp = LampFor(p);
                // The hint follows the lamp's current state; at night, with no toggle, it offers
                // "Switch off".
                var on = lamp is { On: true };
                hint = k + " " + (on ? "Switch off the lamp" : "Switch on the lamp") + tail;
                if (hold && lamp != null)
                {
                    // Flipping Manual inverts the lamp relative to day or night; the next
                    // day/night change clears it again.
                    lamp.Manual = !lamp.Manual;
                    Apply(lamp, Lit(lamp));
                }
                return true;
            }
            case TvStandId:
            {
                var tv = TvFor(p);
                var on = tv is { On: true };
                hint = k + " " + (on ? "Turn off the TV" : "Turn on the TV") + tail;
                if (hold && tv != null)
                {
                    SetTv(tv, !tv.On);
                }

                return true;
            }
        }

        hint = p.Spec.Name + tail;
        return true;
    }

    /// <summary>Why the bed can't be slept in right now, or null when it can: a sleep already
    /// in progress, or too early (before the game's sleep time and after 4 am).</summary>
    internal static string SleepBlocked()
    {
        try
        {
            var sleep = NetworkSingleton<Il2CppScheduleOne.GameTime.SleepController>.Instance;
            if (sleep != null && sleep.IsSleepInProgress)
            {
                return "Sleeping...";
            }

            // Times are hhmm integers, such as 1800 for 6 PM.
            var now = TimeManager.CurrentTime;
            var from = Il2CppScheduleOne.ObjectScripts.Bed.MIN_SLEEP_TIME;
            if (from <= 0 || from > 2359)
            {
                from = 1800;         // fallback when the game's value makes no sense
            }

            // Sleep is allowed from from until midnight and from midnight until 4:00. With 1800,
            // the times 2130 and 0300 pass, while 1200 gets "You can sleep from 6:00 PM".
            if (now >= from || now <= 400)
            {
                return null;
            }

            return "You can sleep from " + Clock(from);
        }
        catch
        {
            // Any failure reading game state reports no block.
            return null;
        }
    }

    private static string Clock(int hhmm)
    {
        // For example, 1800 gives h 18, m 0, PM and h12 6, so "6:00 PM"; 0 gives "12:00 AM"; 1230
        // gives "12:30 PM".
        var h = hhmm / 100;
        var m = hhmm % 100;
        var pm = h >= 12;
        var h12 = h % 12 == 0 ? 12 : h % 12;
        return $"{h12}:{m:00} {(pm ? "PM" : "AM")}";
    }

    /// <summary>Opens the base game's own sleep menu.</summary>
    internal static void Sleep()
    {
        try
        {
            Singleton<Il2CppScheduleOne.UI.SleepMenu>.Instance?.OpenMenu();
        }
        catch (Exception e)
        {
            Core.Log?.Warning("Couldn't open the sleep menu: " + e.Message);
        }
    }

    private static Tv TvFor(Placed p)
    {
        if (p?.Go == null)
        {
            return null;
        }

        var key = p.Go.GetInstanceID();
        // Uses the same lookup and rebuild rule as LampFor.
        if (Tvs.TryGetValue(key, out var s) && s.Go != null)
        {
            return s;
        }

        s = new() { Go = p.Go };
        // If several child renderers are named "Screen", the last one found wins.
        foreach (var r in p.Go.GetComponentsInChildren<Renderer>(true))
        {
            if (r.name == "Screen")
            {
                s.Screen = r;
                s.Off = r.sharedMaterial;
            }
        }

        if (s.Screen != null)
        {
            ScreenUvs(s.Screen);
            // A copy of the shared live material, with a dark base colour and white emission, so
            // each TV can show its own scene.
            s.Live = new(Models.Mat("cozy_screen_live", new(0.02f, 0.02f, 0.025f), 0, 0.35f, Color.white));
            s.Live.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var holder = new GameObject("CozyTvLight");
            holder.transform.SetParent(s.Screen.transform, false);
            // The light sits 0.6 m along the screen's local -z from its centre.
            holder.transform.localPosition = new(0, 0, -0.6f);
            s.Light = holder.AddComponent<Light>();
            s.Light.type = LightType.Point;
            s.Light.range = 4.5f;
            s.Light.intensity = 0.9f;
            s.Light.shadows = LightShadows.None;
            // Stays off until SetTv switches the set on.
            s.Light.enabled = false;
        }

        // A TV without a Screen is still cached, with Live null, so UpdateTv skips it.
        Tvs[key] = s;
        return s;
    }

    /// <summary>
    /// The placed TV stands found by the last rescan.
    /// </summary>
    private static readonly List<Placed> Screens = new();
    /// <summary>
    /// The Placement.Version last scanned; -1 forces a scan on the first Update.
    /// </summary>
    private static int _version = -1;

    public static void Update()
    {
        var now = Time.unscaledTime;
        if (now >= _nextNightCheck)
        {
            // Day or night, checked every two seconds; lamps follow it when it changes.
            _nextNightCheck = now + 2;
            bool night;
            try
            {
                night = TimeManager.IsNight;
            }
            catch
            {
                night = false;   // time isn't up yet: count it as day
            }

            // The first check always applies the result; after that only a change does. Each such
            // change clears every lamp's manual toggle.
            if (!_nightKnown || night != _night)
            {
                _night = night;
                _nightKnown = true;
                foreach (var l in Lamps.Values)
                {
                    if (l.Go != null)
                    {
                        l.Manual = false;
                        Apply(l, Lit(l));
                    }
                }
            }
        }

        if (_version != Placement.Version)
        {
            // The placed pieces changed: pick up the lamps and TVs among them.
            _version = Placement.Version;
            Screens.Clear();
            foreach (var p in Placement.All)
            {
                if (p?.Go == null || p.Spec == null)
                {
                    continue;
                }

                switch (p.Spec.Id)
                {
                    case FloorLampId:
                    case SideTableId:
                        // Registers lamps, which also sets them for the time of day, and TVs, so
                        // both exist before anyone presses E.
                        LampFor(p);
                        break;
                    case TvStandId:
                        TvFor(p);
                        Screens.Add(p);
                        break;
                }
            }

            // Drops cache entries whose GameObjects are gone.
            Prune();
        }

        // Only TVs that are on and within 60 m of the player get their picture updated.
        var me = Vector3.zero;
        // If the local player can't be read, distance is measured from the world origin.
        try
        {
            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if (player != null)
            {
                me = player.transform.position;
            }
        }
        catch
        {
        }

        foreach (var p in Screens)
        {
            if (p?.Go == null || !Tvs.TryGetValue(p.Go.GetInstanceID(), out var tv) || !tv.On)
            {
                continue;
            }

            // 3600 is 60 squared, since squared distances are being compared.
            if ((p.Go.transform.position - me).sqrMagnitude > 3600f)
            {
                continue;
            }

            UpdateTv(tv, now);
        }
    }

    private static void Prune()
    {
        // Keys are collected first because a Dictionary can't be changed while it is being
        // enumerated.
        var drop = new List<int>();
        foreach (var kv in Lamps)
        {
            if (kv.Value.Go == null)
            {
                drop.Add(kv.Key);
            }
        }

        foreach (var k in drop)
        {
            Lamps.Remove(k);
        }

        drop.Clear();
        foreach (var kv in Tvs)
        {
            if (kv.Value.Go == null)
            {
                drop.Add(kv.Key);
            }
        }

        foreach (var k in drop)
        {
            Tvs.Remove(k);
        }
    }

    public static void Reset()
    {
        // Forgets every cached lamp and TV without touching their GameObjects. Setting _version to
        // -1 and _nightKnown to false makes the next Update rescan the pieces and reapply day or
        // night.
        Lamps.Clear();
        Tvs.Clear();
        Screens.Clear();
        _version = -1;
        _nightKnown = false;
        // Clears the seat without giving movement back; StandUp is what restores movement.
        _seat = null;
    }
}
