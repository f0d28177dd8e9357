/*
 * Builds a catalogue of decor items: lamps, wall pieces, plants, water features and yard pieces.
 * Each item is a Def whose Build delegate assembles the model from primitives, glTF plants,
 * lights, colliders and particle sprays when Model is given "Decor:" plus its id. Specs turns the
 * registry into catalogue entries. Aim decides where an item may go and snaps it to a nearby
 * foundation or a built wall. TryUse reads keys for a placed item and stores lamp or paint choices
 * in its Channel. Update polls four times a second and applies that Channel and the on/off state
 * to lights, bulbs, paint and clock hands.
 */
using System;
using System.Collections.Generic;
using ElleFen;
using Il2CppScheduleOne.GameTime;
using UnityEngine;

namespace HouseBuilder;

/// <summary>Lamps for the ceiling, the wall and the floor, paintings, a clock, curtains,
/// fountains and plants. Lights switch on and off and can change colour and brightness;
/// some items take a paint colour.</summary>
internal static class Decor
{
    /// <summary>
    /// Mount decides which surfaces Aim accepts (an upward, downward or near-vertical normal) and
    /// which prompt it shows when nothing is hit. It also decides how DevShowcase raises an item or
    /// gives it a wall to hang on.
    /// </summary>
    internal enum Mount
    {
        Floor,
        Wall,
        Ceiling
    }

    /// <summary>
    /// One catalogue entry. Build assembles the model under the given transform and returns the
    /// base light intensity, which Model stores in Base; items without lights return 0. Light sends
    /// the item through lamp handling in TryUse and Update, Paint through the colour set PaintSet
    /// picks. Step becomes the spec's RotateStep.
    /// </summary>
    private sealed class Def
    {
        public string Id, Name, Desc;
        public float Price;
        public Mount M;
        public bool Light, Paint;
        public Color Icon;
        public Func<Transform, float> Build;
        /// <summary>
        /// Base lives on the shared Def, so every placed copy of an item reads the same value. Each
        /// Build returns a constant, so rewriting it on every build changes nothing.
        /// </summary>
        public float Base;
        public float Step = 15f;
    }

    /// <summary>
    /// Defs keeps registration order for Specs. ById is the lookup used by Model, Aim, TryUse and
    /// Update, and it ignores case, so "HB_CLOCK" also finds the clock. Registering an id twice
    /// would leave two entries in Defs, while ById keeps only the later one.
    /// </summary>
    private static readonly List<Def> Defs = new();
    private static readonly Dictionary<string, Def> ById = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Bulb and light colours, indexed by the low part of a lamp's Channel. Entry 0 is the colour
    /// every Lamp starts with, and Bulb's starting material is built from it.
    /// </summary>
    internal static readonly (string, Color)[] LightColors =
    {
        ("warm white", new(1f, 0.80f, 0.58f)),
        ("soft white", new(1f, 0.90f, 0.78f)),
        ("daylight", new(0.9f, 0.95f, 1f)),
        ("amber", new(1f, 0.6f, 0.22f)),
        ("red", new(1f, 0.22f, 0.18f)),
        ("green", new(0.35f, 1f, 0.45f)),
        ("blue", new(0.35f, 0.55f, 1f)),
        ("purple", new(0.68f, 0.38f, 1f)),
        ("pink", new(1f, 0.45f, 0.75f))
    };

    /// <summary>
    /// Brightness multipliers, indexed by Channel / 16. Any Channel below 16 gives entry 0, soft at
    /// 1.4, so that is the level a fresh lamp gets. Pressing the brightness key cycles soft,
    /// bright, dim and then back to soft.
    /// </summary>
    internal static readonly (string, float)[] Levels = { ("soft", 1.4f), ("bright", 2.1f), ("dim", 0.7f) };

    /// <summary>
    /// Each of these properties calls M on every read and passes the name, colour, metallic and
    /// smoothness values on to Models.Mat. The numbers after the colour are metallic, then
    /// smoothness, so Chrome is 0.9 and 0.85 and Soil is 0 and 0.05.
    /// </summary>
    private static Material Wood => M("wood", new(0.42f, 0.28f, 0.17f), 0f, 0.25f);
    private static Material DarkWood => M("darkwood", new(0.24f, 0.16f, 0.10f), 0f, 0.3f);
    private static Material Iron => M("iron", new(0.08f, 0.08f, 0.09f), 0.6f, 0.45f);
    private static Material Brass => M("brass", new(0.78f, 0.62f, 0.3f), 0.85f, 0.65f);
    private static Material Chrome => M("chrome", new(0.8f, 0.8f, 0.82f), 0.9f, 0.85f);
    private static Material WhiteP => M("white", new(0.93f, 0.93f, 0.9f), 0f, 0.4f);
    private static Material Stone => M("stone", new(0.72f, 0.7f, 0.66f), 0f, 0.2f);
    private static Material Marble => M("marble", new(0.9f, 0.89f, 0.86f), 0f, 0.55f);
    private static Material Water => M("water", new(0.22f, 0.46f, 0.58f), 0.1f, 0.97f);
    private static Material Leaf => M("leaf", new(0.16f, 0.36f, 0.14f), 0f, 0.15f);
    private static Material Leaf2 => M("leaf2", new(0.22f, 0.45f, 0.18f), 0f, 0.15f);
    private static Material Soil => M("soil", new(0.2f, 0.13f, 0.08f), 0f, 0.05f);
    private static Material Terracotta => M("terracotta", new(0.68f, 0.35f, 0.2f), 0f, 0.2f);
    private static Material Shade => M("shade", new(0.95f, 0.9f, 0.8f), 0f, 0.2f);
    private static Material BulbOff => M("bulb_off", new(0.85f, 0.83f, 0.78f), 0f, 0.7f);

    /// <summary>
    /// Every decor material name is prefixed "dc_", so "wood" is requested as "dc_wood". A call
    /// that gives only a colour gets metallic 0 and smoothness 0.3.
    /// </summary>
    private static Material M(string k, Color c, float metal = 0f, float smooth = 0.3f)
    {
        return Models.Mat("dc_" + k, c, metal, smooth);
    }

    /// <summary>
    /// Cache of lit bulb materials, keyed by colour and brightness. An entry whose material Unity
    /// has destroyed compares equal to null, so BulbOn rebuilds it instead of returning it.
    /// </summary>
    private static readonly Dictionary<int, Material> _glow = new();

    private static Material BulbOn(int color, int level)
    {
        // Levels has three entries, so level stays below 8 and color * 8 + level is unique for
        // each pair. Colour 4 (red) at level 1 (bright) gives key 33 and the name "hb_dc_bulb_33".
        int key = color * 8 + level;
        if (_glow.TryGetValue(key, out Material m) && m != null) return m;
        Color c = LightColors[color].Item2;
        // The first colour is the light colour blended 35% toward white, so the bulb looks pale.
        // The second colour is the light colour scaled by 1.2 + 1.1 × the level's multiplier: soft
        // (1.4) gives 2.74 times the colour and dim (0.7) gives 1.97 times.
        m = FortifyApi.Emissive("hb_dc_bulb_" + key, Color.Lerp(c, Color.white, 0.35f),
            c * (1.2f + 1.1f * Levels[level].Item2), 0.6f);
        _glow[key] = m;
        return m;
    }

    // Trim colours for paintings and rugs, one material per colour.
    private static readonly Dictionary<string, Material> _paint = new();

    /// <summary>
    /// Materials are keyed by set name plus index: "flower" and 1 give the key "flower1" and the
    /// material name "dc_flower_1". Fabric gets a smoothness of 0.12 and flowers 0.3. The colour
    /// argument only matters the first time a key is seen, so every caller passes that set's own
    /// entry for the index.
    /// </summary>
    private static Material PaintMat(string set, int i, Color c)
    {
        string key = set + i;
        if (_paint.TryGetValue(key, out Material m) && m != null) return m;
        m = Models.Mat("dc_" + set + "_" + i, c, 0f, set == "fabric" ? 0.12f : 0.3f);
        _paint[key] = m;
        return m;
    }

    /// <summary>
    /// The paint set for every paintable item that PaintSet does not list as a flower item, which
    /// here means the rug, curtains, wall art and mailbox.
    /// </summary>
    internal static readonly (string, Color)[] Fabric =
    {
        ("cream", new(0.86f, 0.8f, 0.68f)), ("navy", new(0.14f, 0.2f, 0.36f)), ("burgundy", new(0.45f, 0.1f, 0.14f)),
        ("forest", new(0.16f, 0.32f, 0.2f)), ("charcoal", new(0.2f, 0.2f, 0.22f)), ("mustard", new(0.78f, 0.6f, 0.18f)),
        ("sky", new(0.5f, 0.68f, 0.82f)), ("blush", new(0.86f, 0.6f, 0.62f))
    };

    /// <summary>
    /// The paint set for the five items PaintSet names: planter, urn, lotus fountain, rose arch and
    /// hydrangea.
    /// </summary>
    internal static readonly (string, Color)[] Flowers =
    {
        ("red", new(0.85f, 0.12f, 0.15f)), ("pink", new(0.95f, 0.5f, 0.7f)), ("yellow", new(0.98f, 0.82f, 0.2f)),
        ("white", new(0.95f, 0.95f, 0.92f)), ("purple", new(0.55f, 0.3f, 0.8f)), ("orange", new(0.98f, 0.5f, 0.15f))
    };

    /// <summary>
    /// Appended to each lamp's description, so the catalogue text tells the player the controls.
    /// </summary>
    private const string LightHelp = " E turns it on and off, P changes the colour, B the brightness.";

    /// <summary>
    /// Joined with the rest of a sentence in each paintable item's description, as in "P changes
    /// the colour."
    /// </summary>
    private const string PaintKeyHint = "P ";

    /// <summary>
    /// Adds one primitive part through FortifyApi.Part. The name argument is how later code finds
    /// parts: "HB_Bulb" for bulbs and "dc_paint" for recolourable pieces. Unity's cylinder
    /// primitive is 2 units tall and 1 across, so in the cylinder calls below the Y scale is half
    /// the height. The floor lamp stem, with Y scale 0.78 at Y 0.8, runs from 0.02 to 1.58.
    /// </summary>
    private static GameObject P(Transform t, PrimitiveType type, Vector3 pos, Vector3 scale, Material m,
        Vector3? euler = null, string name = null)
    {
        return FortifyApi.Part(t, type, pos, scale, m, euler, false, name);
    }

    // The shared plant models, loaded from embedded glTF files; parts named dc_paint take the paint colour.
    private static void Plant(Transform t, string file)
    {
        // Any loading failure is caught and logged with the file name. The build then carries on,
        // so the caller still adds its colliders but the item has no visible plant.
        try
        {
            GameObject g = GltfLoader.LoadEmbedded(file, t);
            g.name = "dc_plant";
            // Renderers whose names begin with dc_paint, including inactive ones, are renamed to
            // exactly "dc_paint", the same name the primitive parts use. ApplyPaint then recolours
            // them along with any primitive paint parts.
            foreach (MeshRenderer mr in g.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.gameObject.name.StartsWith("dc_paint", StringComparison.Ordinal)) mr.gameObject.name = "dc_paint";
        }
        catch (Exception e) { HouseCore.Log?.Warning("House Builder: plant model " + file + " (" + e.Message + ")"); }
    }

    /// <summary>
    /// Adds an invisible child holding only a BoxCollider. c is the box centre in the item's local
    /// space and size is its full extent, so a centre of (0, 0.85, 0) with height 1.7 covers the
    /// floor lamp from the ground up to 1.7.
    /// </summary>
    private static void Col(Transform t, Vector3 c, Vector3 size)
    {
        GameObject g = new("dc_col");
        g.transform.SetParent(t, false);
        g.transform.localPosition = c;
        g.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// Every Lamp child is named "HB_Light", starts with the first LightColors colour and casts no
    /// shadows. Its intensity is left for Model and ApplyLight to set. spot is the cone angle in
    /// degrees and is only applied to spot lights.
    /// </summary>
    private static Light Lamp(Transform t, Vector3 pos, float range,
        LightType type = LightType.Point, float spot = 70f)
    {
        GameObject obj = new("HB_Light");
        obj.transform.SetParent(t, false);
        obj.transform.localPosition = pos;
        Light l = obj.AddComponent<Light>();
        l.type = type;
        l.range = range;
        if (type == LightType.Spot)
        {
            l.spotAngle = spot;
            obj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); // spot points down
        }
        l.shadows = LightShadows.None;
        l.color = LightColors[0].Item2;
        l.renderMode = LightRenderMode.Auto;
        return l;
    }

    // A glowing bulb. The update loop turns this material between lit and dark along with the light.
    private static GameObject Bulb(Transform t, PrimitiveType type, Vector3 pos, Vector3 scale, Vector3? euler = null)
    {
        // Every bulb starts with BulbOn(0, 0), warm white at soft, and is named "HB_Bulb" so
        // ApplyLight can swap its material. ApplyLight matches that exact name, so a part named
        // anything else would keep its material when the lamp is turned off.
        return P(t, type, pos, scale, BulbOn(0, 0), euler, "HB_Bulb");
    }

    // A little pouring water effect: falling drops and a thin spray from a small jet. Cheap and a
    // touch muted so a row of them cannot run the frame rate.
    private static void Spray(Transform t, Vector3 pos, float speed, float spread, float rate, float life,
        float pitch = -90f)
    {
        // The whole effect sits in a try with an empty catch. A failure partway leaves the item
        // without a working spray, possibly with a bare "dc_spray" object, but does not stop the
        // rest of the build.
        try
        {
            GameObject g = new("dc_spray");
            g.transform.SetParent(t, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f); // -90 is straight down
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule m = ps.main;
            // Start speed varies between 85% and 100% of speed. With rate particles a second each
            // living life seconds, about rate × life are alive at once: the tiered fountain's 140
            // × 0.5 gives about 70, well under the cap of 600.
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.85f, speed);
            m.startLifetime = new ParticleSystem.MinMaxCurve(life);
            m.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.07f);
            m.maxParticles = 600;
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.8f, 0.9f, 1f, 0.75f));
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(rate);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = spread;
            shape.radius = 0.02f;
            ParticleSystemRenderer r = g.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                // The particle material is replaced only when the URP unlit particle shader is
                // found; otherwise the renderer keeps the material it already had. Each spray
                // creates its own new Material.
                Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                if (sh != null)
                {
                    Material pm = new(sh);
                    pm.color = new Color(0.85f, 0.93f, 1f, 0.7f);
                    r.sharedMaterial = pm;
                }
            }
            ps.Play();
        }
        catch { }
    }

    // A round water basin: a rim lip and water at the top.
    private static void Basin(Transform t, float y, float radius, float height, Material rim)
    {
        // The rim cylinder is centred at half the basin's height, with Y scale height / 2 because
        // the primitive is 2 tall. The water disc is 0.16 narrower (0.08 per side), and its top
        // sits 0.01 below the rim's top. For the tiered fountain's base (radius 1.25, height
        // 0.45), the rim is 2.5 across and spans Y 0 to 0.45, and the water is 2.34 across.
        P(t, PrimitiveType.Cylinder, new Vector3(0f, y + height * 0.5f, 0f),
            new Vector3(radius * 2f, height * 0.5f, radius * 2f), rim);
        P(t, PrimitiveType.Cylinder, new Vector3(0f, y + height - 0.03f, 0f),
            new Vector3(radius * 2f - 0.16f, 0.02f, radius * 2f - 0.16f), Water);
    }

    /// <summary>
    /// Registers one item. By default it has no light, no paint and a 15-degree step; string lights
    /// and most wall pieces pass 90. The order of Add calls becomes the order Specs yields.
    /// </summary>
    private static void Add(string id, string name, float price, Mount m, Color icon, string desc,
        Func<Transform, float> build, bool light = false, bool paint = false, float step = 15f)
    {
        Def d = new()
        {
            Id = id, Name = name, Price = price, M = m, Icon = icon, Desc = desc, Build = build, Light = light,
            Paint = paint, Step = step
        };
        Defs.Add(d);
        ById[id] = d;
    }

    /// <summary>
    /// Field initialisers, including those written further down such as _applied and _next, run
    /// before this body. Defs, ById and the colour tables therefore already exist when Add and the
    /// Build lambdas use them.
    /// </summary>
    static Decor()
    {
        // Ceiling lights: the bulb faces down, away from the ceiling it sits against.
        Add("hb_light_ceiling", "Ceiling Light", 45f, Mount.Ceiling, new(0.96f, 0.92f, 0.8f),
            "A flush frosted dome light. Aim at a ceiling." + LightHelp, t =>
            {
                P(t, PrimitiveType.Cylinder, new(0f, -0.02f, 0f), new(0.42f, 0.02f, 0.42f), WhiteP);
                Bulb(t, PrimitiveType.Sphere, new(0f, -0.05f, 0f), new(0.36f, 0.12f, 0.36f));
                // The light sits 0.25 below the mount point, under the dome. The returned 3
                // becomes Base, so at bright (2.1) ApplyLight sets an intensity of 6.3.
                Lamp(t, new(0f, -0.25f, 0f), 6.5f);
                Col(t, new(0f, -0.05f, 0f), new(0.42f, 0.1f, 0.42f));
                return 3f;
            }, true);
        Add("hb_light_recessed", "Recessed Light", 30f, Mount.Ceiling, new(0.9f, 0.9f, 0.88f),
            "A small round light set into the ceiling. Line a few up for a clean look." + LightHelp, t =>
            {
                P(t, PrimitiveType.Cylinder, new(0f, -0.006f, 0f), new(0.18f, 0.006f, 0.18f), WhiteP);
                Bulb(t, PrimitiveType.Cylinder, new(0f, -0.012f, 0f), new(0.13f, 0.004f, 0.13f));
                // A spot light, which Lamp turns to point down, with a wide 95-degree cone and a
                // range of 5.
                Lamp(t, new(0f, -0.15f, 0f), 5f, LightType.Spot, 95f);
                Col(t, new(0f, -0.02f, 0f), new(0.18f, 0.04f, 0.18f));
                return 4.5f;
            }, true);
        Add("hb_light_pendant", "Pendant Lamp", 70f, Mount.Ceiling, new(0.15f, 0.15f, 0.16f),
            "A hanging lamp with a black metal shade, nice over a table or a counter." + LightHelp, t =>
            {
                P(t, PrimitiveType.Cylinder, new(0f, -0.01f, 0f), new(0.12f, 0.01f, 0.12f), Iron);
                // The rod, 0.88 long, hangs from the canopy to the shade. The shade's bottom is at
                // about -1.09, so the light at -1.15 sits just below it.
                P(t, PrimitiveType.Cylinder, new(0f, -0.45f, 0f), new(0.012f, 0.44f, 0.012f), Iron);
                P(t, PrimitiveType.Sphere, new(0f, -0.98f, 0f), new(0.4f, 0.22f, 0.4f), Iron);
                Bulb(t, PrimitiveType.Sphere, new(0f, -1.03f, 0f), new(0.12f, 0.12f, 0.12f));
                Lamp(t, new(0f, -1.15f, 0f), 6f);
                Col(t, new(0f, -0.98f, 0f), new(0.4f, 0.2f, 0.4f));
                return 2.8f;
            }, true);
        Add("hb_light_chandelier", "Chandelier", 220f, Mount.Ceiling, new(0.8f, 0.65f, 0.3f),
            "A brass chandelier with six candle bulbs." + LightHelp, t =>
            {
                // Stem, hub and six curved arms, each tipped with a candle socket and a bulb.
                P(t, PrimitiveType.Cylinder, new(0f, -0.3f, 0f), new(0.02f, 0.3f, 0.02f), Brass);
                P(t, PrimitiveType.Sphere, new(0f, -0.66f, 0f), new(0.14f, 0.14f, 0.14f), Brass);
                for (int i = 0; i < 6; i++)
                {
                    // Arm i points at angle i × 60°, and its tip is 0.38 from the axis at Y -0.7.
                    // The 90° Z turn lays each arm cylinder flat and the -i × 60° Y turn aims it
                    // at its tip; centred halfway out, it reaches from the hub to the tip. A cup,
                    // a candle and a bulb stack on each tip at +0.04, +0.12 and +0.21.
                    float a = i * 60f * Mathf.Deg2Rad;
                    Vector3 tip = new(Mathf.Cos(a) * 0.38f, -0.7f, Mathf.Sin(a) * 0.38f);
                    P(t, PrimitiveType.Cylinder, new Vector3(tip.x * 0.5f, -0.7f, tip.z * 0.5f),
                        new Vector3(0.015f, 0.2f, 0.015f), Brass, new Vector3(0f, -i * 60f, 90f));
                    P(t, PrimitiveType.Cylinder, tip + Vector3.up * 0.04f, new Vector3(0.07f, 0.03f, 0.07f), Brass);
                    P(t, PrimitiveType.Cylinder, tip + Vector3.up * 0.12f, new Vector3(0.03f, 0.06f, 0.03f), WhiteP);
                    Bulb(t, PrimitiveType.Sphere, tip + Vector3.up * 0.21f, new Vector3(0.045f, 0.07f, 0.045f));
                }
                // One light near the hub stands in for all six bulbs.
                Lamp(t, new(0f, -0.55f, 0f), 7f);
                Col(t, new(0f, -0.6f, 0f), new(0.9f, 0.4f, 0.9f));
                return 3.2f;
            }, true);

        // Wall lights: the bulb faces out, away from the wall.
        Add("hb_light_sconce", "Wall Sconce", 40f, Mount.Wall, new(0.78f, 0.62f, 0.3f),
            "A brass wall light with a frosted glass shade. Aim at a wall, about head height." + LightHelp, t =>
            {
                // Aim turns wall items so local +Z follows the wall's outward normal, so Z here is
                // distance from the wall. The 90° X turn stands the backplate cylinder's axis out
                // along Z.
                P(t, PrimitiveType.Cylinder, new(0f, 0f, 0.01f), new(0.12f, 0.01f, 0.12f), Brass, new(90f, 0f, 0f));
                P(t, PrimitiveType.Cylinder, new(0f, 0f, 0.09f), new(0.02f, 0.08f, 0.02f), Brass, new(90f, 0f, 0f));
                Bulb(t, PrimitiveType.Cylinder, new(0f, 0.06f, 0.18f), new(0.13f, 0.08f, 0.13f));
                Lamp(t, new(0f, 0.05f, 0.32f), 4.5f);
                Col(t, new(0f, 0.04f, 0.12f), new(0.15f, 0.22f, 0.24f));
                return 2.2f;
            }, true);
        Add("hb_light_porch", "Porch Lantern", 55f, Mount.Wall, new(0.1f, 0.1f, 0.1f),
            "A black lantern for beside the front door. Aim at an outside wall." + LightHelp, t =>
            {
                P(t, PrimitiveType.Cube, new(0f, 0f, 0.015f), new(0.12f, 0.22f, 0.03f), Iron);
                P(t, PrimitiveType.Cube, new(0f, 0.04f, 0.1f), new(0.03f, 0.03f, 0.16f), Iron);
                P(t, PrimitiveType.Cube, new(0f, -0.05f, 0.2f), new(0.17f, 0.02f, 0.17f), Iron);
                P(t, PrimitiveType.Cube, new(0f, 0.2f, 0.2f), new(0.19f, 0.03f, 0.19f), Iron);
                Bulb(t, PrimitiveType.Cube, new(0f, 0.075f, 0.2f), new(0.14f, 0.22f, 0.14f));
                Lamp(t, new(0f, 0.05f, 0.4f), 6f);
                Col(t, new(0f, 0.08f, 0.15f), new(0.2f, 0.32f, 0.3f));
                return 2.6f;
            }, true);
        // The strip is 1 m long but only 0.025 tall.
        Add("hb_light_strip", "LED Strip", 25f, Mount.Wall, new(0.7f, 0.6f, 1f),
            "A 1 m light strip for under cabinets, shelves or along a wall. Great in colour." + LightHelp, t =>
            {
                P(t, PrimitiveType.Cube, new(0f, 0f, 0.008f), new(1f, 0.025f, 0.016f), WhiteP);
                Bulb(t, PrimitiveType.Cube, new(0f, 0f, 0.018f), new(0.98f, 0.012f, 0.006f));
                // Two short-range lights at x ±0.25 spread the glow along the strip instead of one
                // point in the middle.
                Lamp(t, new(-0.25f, 0f, 0.2f), 2.6f);
                Lamp(t, new(0.25f, 0f, 0.2f), 2.6f);
                Col(t, new(0f, 0f, 0.01f), new(1f, 0.04f, 0.03f));
                return 1.5f;
            }, true);
        Add("hb_light_string", "String Lights", 45f, Mount.Wall, new(1f, 0.85f, 0.5f),
            "3 m of café bulbs hanging in a gentle swag. Aim at a wall or a fence; R turns them." + LightHelp,
            t =>
            {
                // Thirteen points run from x -1.5 to 1.5 in steps of 0.25, and tt goes from 0 to 1
                // along them. The sag -1.4 × tt × (1 - tt) is 0 at both ends and -0.35 at the
                // centre. Each segment is a thin cube centred between neighbouring points, as long
                // as the distance between them and tilted by atan2 of their slope. Bulbs hang 0.06
                // under the odd points, six in all.
                Vector3 prev = Vector3.zero;
                for (int i = 0; i <= 12; i++)
                {
                    float x = -1.5f + i * 0.25f, tt = (x + 1.5f) / 3f;
                    Vector3 c = new(x, -1.4f * tt * (1f - tt), 0.06f);
                    if (i > 0)
                    {
                        Vector3 d = c - prev;
                        P(t, PrimitiveType.Cube, (c + prev) * 0.5f, new(d.magnitude, 0.008f, 0.008f), Iron,
                            new(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg));
                    }
                    if (i % 2 == 1)
                        Bulb(t, PrimitiveType.Sphere, c + Vector3.down * 0.06f, new(0.055f, 0.075f, 0.055f));
                    prev = c;
                }
                Lamp(t, new(-0.8f, -0.35f, 0.3f), 3.5f);
                Lamp(t, new(0.8f, -0.35f, 0.3f), 3.5f);
                // The collider covers the 3 m span and the 0.35 sag in one thin box.
                Col(t, new(0f, -0.2f, 0.06f), new(3f, 0.4f, 0.06f));
                return 1.6f;
            }, true, false, 90f);

        // Floor bulbs.
        Add("hb_light_floor", "Floor Lamp", 65f, Mount.Floor, new(0.95f, 0.9f, 0.8f),
            "A tall lamp with a linen shade, for a cosy corner." + LightHelp, t =>
            {
                P(t, PrimitiveType.Cylinder, new(0f, 0.015f, 0f), new(0.32f, 0.015f, 0.32f), Iron);
                P(t, PrimitiveType.Cylinder, new(0f, 0.8f, 0f), new(0.025f, 0.78f, 0.025f), Iron);
                P(t, PrimitiveType.Cylinder, new(0f, 1.62f, 0f), new(0.42f, 0.16f, 0.42f), Shade);
                Bulb(t, PrimitiveType.Sphere, new(0f, 1.52f, 0f), new(0.09f, 0.11f, 0.09f));
                // The light sits at the level of the bulb inside the shade, 1.5 up.
                Lamp(t, new(0f, 1.5f, 0f), 5f);
                Col(t, new(0f, 0.85f, 0f), new(0.4f, 1.7f, 0.4f));
                return 2.4f;
            }, true);
        Add("hb_light_table", "Table Lamp", 35f, Mount.Floor, new(0.9f, 0.85f, 0.75f),
            "A little lamp with a ceramic base. Put it on a table, a desk or a nightstand." + LightHelp, t =>
            {
                // M is called here directly, so the ceramic colour is given inline rather than
                // through one of the named material properties.
                P(t, PrimitiveType.Sphere, new(0f, 0.12f, 0f), new(0.18f, 0.24f, 0.18f),
                    M("ceramic", new(0.3f, 0.45f, 0.5f), 0f, 0.7f));
                P(t, PrimitiveType.Cylinder, new(0f, 0.28f, 0f), new(0.015f, 0.06f, 0.015f), Brass);
                P(t, PrimitiveType.Cylinder, new(0f, 0.42f, 0f), new(0.28f, 0.1f, 0.28f), Shade);
                Bulb(t, PrimitiveType.Sphere, new(0f, 0.36f, 0f), new(0.06f, 0.07f, 0.06f));
                Lamp(t, new(0f, 0.36f, 0f), 3.5f);
                Col(t, new(0f, 0.25f, 0f), new(0.28f, 0.5f, 0.28f));
                return 1.8f;
            }, true);
        Add("hb_light_post", "Lamp Post", 120f, Mount.Floor, new(0.08f, 0.08f, 0.09f),
            "A black iron street-style lamp post for the yard or the driveway." + LightHelp, t =>
            {
                // Base, post and two caps are iron around a cube bulb that forms the lantern
                // glass. The collider is one 3 m box from the ground up.
                P(t, PrimitiveType.Cylinder, new(0f, 0.1f, 0f), new(0.26f, 0.1f, 0.26f), Iron);
                P(t, PrimitiveType.Cylinder, new(0f, 1.35f, 0f), new(0.08f, 1.25f, 0.08f), Iron);
                P(t, PrimitiveType.Cube, new(0f, 2.62f, 0f), new(0.3f, 0.03f, 0.3f), Iron);
                Bulb(t, PrimitiveType.Cube, new(0f, 2.82f, 0f), new(0.24f, 0.36f, 0.24f));
                P(t, PrimitiveType.Cube, new(0f, 3.02f, 0f), new(0.34f, 0.04f, 0.34f), Iron);
                P(t, PrimitiveType.Sphere, new(0f, 3.08f, 0f), new(0.1f, 0.1f, 0.1f), Iron);
                Lamp(t, new(0f, 2.75f, 0f), 9f);
                Col(t, new(0f, 1.5f, 0f), new(0.3f, 3f, 0.3f));
                return 4.2f;
            }, true);

        Add("hb_light_path", "Garden Path Light", 20f, Mount.Floor, new(0.2f, 0.2f, 0.2f),
            "A short bollard light to line a path or a flower bed." + LightHelp, t =>
            {
                // The bulb cylinder sits between the post and a flat cap at 0.58.
                P(t, PrimitiveType.Cylinder, new(0f, 0.22f, 0f), new(0.09f, 0.22f, 0.09f), Iron);
                Bulb(t, PrimitiveType.Cylinder, new(0f, 0.5f, 0f), new(0.1f, 0.06f, 0.1f));
                P(t, PrimitiveType.Cylinder, new(0f, 0.58f, 0f), new(0.16f, 0.02f, 0.16f), Iron);
                Lamp(t, new(0f, 0.45f, 0f), 2.8f);
                Col(t, new(0f, 0.3f, 0f), new(0.16f, 0.6f, 0.16f));
                return 1.6f;
            }, true, false, 15f);
        Add("hb_light_flood", "Flood Light", 60f, Mount.Wall, new(0.3f, 0.3f, 0.32f),
            "An outdoor spotlight that washes a wall, a yard or a driveway. Aim at a wall." + LightHelp, t =>
            {
                P(t, PrimitiveType.Cube, new(0f, 0f, 0.02f), new(0.1f, 0.1f, 0.04f), Iron);
                // The housing and its bulb face share a 35° X tilt, so the lit face looks downward
                // and away from the wall.
                P(t, PrimitiveType.Cube, new(0f, -0.06f, 0.14f), new(0.26f, 0.18f, 0.08f), Iron, new(35f, 0f, 0f));
                Bulb(t, PrimitiveType.Cube, new(0f, -0.1f, 0.17f), new(0.22f, 0.14f, 0.02f), new(35f, 0f, 0f));
                // Lamp returns the Light, so its transform can be turned again after Lamp has
                // pointed it straight down.
                Lamp(t, new(0f, -0.15f, 0.25f), 11f, LightType.Spot, 75f).transform.localRotation
                    = Quaternion.Euler(55f, 0f, 0f); // aimed down and out of the fitting
                Col(t, new(0f, -0.05f, 0.1f), new(0.28f, 0.22f, 0.2f));
                return 5.5f;
            }, true);

        // Soft furnishings and wall decor.
        Add("hb_rug", "Area Rug", 60f, Mount.Floor, new(0.45f, 0.1f, 0.14f),
            "A 2.4 x 1.6 m rug with a border. " + PaintKeyHint + "changes the colour.", t =>
            {
                // The outer border and the centre panel take the paint colour, with a plain inset between.
                P(t, PrimitiveType.Cube, new(0f, 0.006f, 0f), new(2.4f, 0.012f, 1.6f), PaintMat("fabric", 2, Fabric[2].Item2), null, "dc_paint");
                P(t, PrimitiveType.Cube, new(0f, 0.0125f, 0f), new(2.1f, 0.002f, 1.3f), M("rug_inner", new(0.82f, 0.76f, 0.64f), 0f, 0.1f));
                P(t, PrimitiveType.Cube, new(0f, 0.014f, 0f), new(1.9f, 0.002f, 1.1f), PaintMat("fabric", 2, Fabric[2].Item2), null, "dc_paint");
                return 0f;
            }, false, true, 15f);
        Add("hb_curtains", "Curtains", 50f, Mount.Wall, new(0.86f, 0.8f, 0.68f),
            "Two curtain panels on a rod. Aim at the wall above a window. " + PaintKeyHint + "changes the colour.", t =>
            {
                // The rod is 1.6 long, laid flat by the 90° Z turn.
                P(t, PrimitiveType.Cylinder, new(0f, 0f, 0.1f), new(0.025f, 0.8f, 0.025f), Brass, new(0f, 0f, 90f));
                // Each side gets four overlapping panels at x ±0.5, ±0.57, ±0.64 and ±0.71, with
                // alternate panels 0.025 further out in Z so they do not fight for the same
                // surface. The panels are 2.1 tall and hang from the rod down to -2.1.
                foreach (float side in new float[] { -1f, 1f })
                    for (int layer = 0; layer < 4; layer++)
                        P(t, PrimitiveType.Cylinder, new(side * (0.62f + layer * 0.07f) - side * 0.12f, -1.05f, 0.1f + (layer % 2) * 0.025f),
                            new(0.09f, 1.05f, 0.05f), PaintMat("fabric", 0, Fabric[0].Item2), null, "dc_paint");
                Col(t, new(0f, -1f, 0.1f), new(1.6f, 2.1f, 0.1f));
                return 0f;
            }, false, true, 90f);
        Add("hb_wall_art", "Wall Art", 40f, Mount.Wall, new(0.2f, 0.4f, 0.6f),
            "A framed modern print. Aim at a wall. " + PaintKeyHint + "changes the colours.", t =>
            {
                // Frame, mat, painted block, second block and disc step out in Z from 0.015 to
                // 0.038, so each layer sits in front of the one behind it.
                P(t, PrimitiveType.Cube, new(0f, 0f, 0.015f), new(0.9f, 0.65f, 0.03f), DarkWood);
                P(t, PrimitiveType.Cube, new(0f, 0f, 0.032f), new(0.8f, 0.55f, 0.005f), WhiteP);
                P(t, PrimitiveType.Cube, new(-0.15f, 0.06f, 0.036f), new(0.38f, 0.32f, 0.004f), PaintMat("fabric", 1, Fabric[1].Item2), null, "dc_paint");
                P(t, PrimitiveType.Cube, new(0.18f, -0.08f, 0.037f), new(0.3f, 0.25f, 0.004f), M("art_b", new(0.86f, 0.55f, 0.3f), 0f, 0.3f));
                P(t, PrimitiveType.Cylinder, new(0.12f, 0.12f, 0.038f), new(0.14f, 0.002f, 0.14f), M("art_c", new(0.9f, 0.8f, 0.4f), 0f, 0.3f), new(90f, 0f, 0f));
                Col(t, new(0f, 0f, 0.02f), new(0.9f, 0.65f, 0.04f));
                return 0f;
            }, false, true, 90f);
        Add("hb_mirror", "Wall Mirror", 55f, Mount.Wall, new(0.8f, 0.85f, 0.88f),
            "A tall mirror in a brass frame. Aim at a wall.", t =>
            {
                P(t, PrimitiveType.Cube, new(0f, 0f, 0.015f), new(0.62f, 1.4f, 0.03f), Brass);
                // The mirror face has a metallic of 1 and a smoothness of 0.98.
                P(t, PrimitiveType.Cube, new(0f, 0f, 0.032f), new(0.54f, 1.32f, 0.005f),
                    M("mirror", new(0.75f, 0.78f, 0.8f), 1f, 0.98f));
                Col(t, new(0f, 0f, 0.02f), new(0.62f, 1.4f, 0.04f));
                return 0f;
            }, false, false, 90f);
        Add("hb_clock", "Wall Clock", 30f, Mount.Wall, new(0.95f, 0.95f, 0.92f),
            "A round wall clock that keeps the game's time.", t =>
            {
                P(t, PrimitiveType.Cylinder, new(0f, 0f, 0.025f), new(0.4f, 0.025f, 0.4f), Iron, new(90f, 0f, 0f));
                P(t, PrimitiveType.Cylinder, new(0f, 0f, 0.052f), new(0.36f, 0.003f, 0.36f), WhiteP, new(90f, 0f, 0f));
                // Each hand is an empty pivot at the dial centre, with its bar raised by half its
                // length so that turning the pivot about Z sweeps the bar around the centre. Clock
                // finds the pivots by the names dc_hour and dc_minute. The minute pivot is 0.004
                // in front of the hour pivot.
                GameObject hour = new("dc_hour"); hour.transform.SetParent(t, false); hour.transform.localPosition = new(0f, 0f, 0.058f);
                P(hour.transform, PrimitiveType.Cube, new(0f, 0.05f, 0f), new(0.018f, 0.1f, 0.004f), Iron);
                GameObject minute = new("dc_minute"); minute.transform.SetParent(t, false); minute.transform.localPosition = new(0f, 0f, 0.062f);
                P(minute.transform, PrimitiveType.Cube, new(0f, 0.075f, 0f), new(0.012f, 0.15f, 0.004f), Iron);
                Col(t, new(0f, 0f, 0.03f), new(0.4f, 0.4f, 0.06f));
                return 0f;
            }, false, false, 90f);
        Add("hb_houseplant", "House Plant", 35f, Mount.Floor, new(0.2f, 0.42f, 0.18f),
            "A big leafy plant in a ceramic pot.", t =>
            {
                P(t, PrimitiveType.Cylinder, new(0f, 0.2f, 0f), new(0.36f, 0.2f, 0.36f), M("pot_white", new(0.9f, 0.9f, 0.88f), 0f, 0.6f));
                P(t, PrimitiveType.Cylinder, new(0f, 0.395f, 0f), new(0.32f, 0.01f, 0.32f), Soil);
                // Seven leaves sit at 51° steps from 0° to 306°, 0.16 out. Their heights cycle
                // through 0.75, 0.87 and 0.99, and they alternate between two leaf shades.
                for (int i = 0; i < 7; i++)
                {
                    float a = i * 51f;
                    P(t, PrimitiveType.Sphere, new(Mathf.Cos(a * Mathf.Deg2Rad) * 0.16f, 0.75f + (i % 3) * 0.12f, Mathf.Sin(a * Mathf.Deg2Rad) * 0.16f),
                        new(0.28f, 0.1f, 0.14f), i % 2 == 0 ? Leaf : Leaf2, new(25f, a, 30f));
                }
                P(t, PrimitiveType.Cylinder, new(0f, 0.6f, 0f), new(0.03f, 0.2f, 0.03f), Leaf);
                Col(t, new(0f, 0.5f, 0f), new(0.4f, 1f, 0.4f));
                return 0f;
            }, false, false, 15f);

        // Yard and entrance.
        Add("hb_doormat", "Doormat", 12f, Mount.Floor, new(0.4f, 0.3f, 0.18f),
            "A coir doormat for the front step.", t =>
            {
                // Two flat layers with no collider, so the mat never blocks movement.
                P(t, PrimitiveType.Cube, new(0f, 0.008f, 0f), new(0.9f, 0.016f, 0.55f), M("coir", new(0.55f, 0.4f, 0.22f), 0f, 0.05f));
                P(t, PrimitiveType.Cube, new(0f, 0.017f, 0f), new(0.7f, 0.002f, 0.08f), M("coir_dark", new(0.2f, 0.13f, 0.08f), 0f, 0.05f));
                return 0f;
            }, false, false, 15f);
        Add("hb_mailbox", "Mailbox", 40f, Mount.Floor, new(0.15f, 0.2f, 0.35f),
            "A mailbox on a post for the end of the drive. " + PaintKeyHint + "changes the colour.", t =>
            {
                // The painted box and its rounded top share the Fabric entry 1 material and the
                // dc_paint name, so both change colour together.
                P(t, PrimitiveType.Cube, new(0f, 0.55f, 0f), new(0.09f, 1.1f, 0.09f), Wood);
                P(t, PrimitiveType.Cube, new(0f, 1.15f, 0f), new(0.24f, 0.22f, 0.5f), PaintMat("fabric", 1, Fabric[1].Item2), null, "dc_paint");
                P(t, PrimitiveType.Cylinder, new(0f, 1.26f, 0f), new(0.24f, 0.25f, 0.24f), PaintMat("fabric", 1, Fabric[1].Item2), new(90f, 0f, 0f), "dc_paint");
                P(t, PrimitiveType.Cube, new(0.13f, 1.25f, 0.1f), new(0.015f, 0.2f, 0.05f), M("flag", new(0.85f, 0.12f, 0.1f), 0f, 0.3f));
                Col(t, new(0f, 0.7f, 0f), new(0.26f, 1.4f, 0.52f));
                return 0f;
            }, false, true, 15f);
        Add("hb_hedge", "Boxwood Hedge", 45f, Mount.Floor, new(0.16f, 0.36f, 0.14f),
            "A 2 m clipped boxwood hedge, thick with small leaves. Line them up along a path or a fence; R turns it.", t =>
            {
                // The collider is sized by hand to the hedge model, so it stays in place even if
                // the glTF fails to load.
                Plant(t, "HB_Hedge.glb");
                Col(t, new(0f, 0.55f, 0f), new(2f, 1.1f, 0.7f));
                Models.NavBlock(t.gameObject, Vector3.up * 0.55f, new Vector3(2f, 1.1f, 0.7f));
                return 0f;
            }, false, false, 90f);

        Add("hb_bush", "Round Bush", 30f, Mount.Floor, new(0.22f, 0.45f, 0.18f),
            "A full, leafy garden shrub about 1 m across.", t =>
            {
                Plant(t, "HB_RoundBush.glb");
                Col(t, new(0f, 0.45f, 0f), new(0.95f, 0.9f, 0.95f));
                return 0f;
            }, false, false, 15f);

        Add("hb_flower_bush", "Hydrangea Bush", 55f, Mount.Floor, new(0.85f, 0.45f, 0.65f),
            "A leafy shrub covered in round hydrangea flower heads. " + PaintKeyHint + "changes the flower colour.", t =>
            {
                Plant(t, "HB_FlowerBush.glb");
                Col(t, new(0f, 0.45f, 0f), new(0.95f, 0.9f, 0.95f));
                return 0f;
            }, false, true, 15f);

        Add("hb_arborvitae", "Arborvitae", 60f, Mount.Floor, new(0.08f, 0.22f, 0.1f),
            "A tall, narrow evergreen, 2.3 m high. Plant a row of them for privacy.", t =>
            {
                Plant(t, "HB_Arborvitae.glb");
                Col(t, new(0f, 1.1f, 0f), new(0.75f, 2.2f, 0.75f));
                return 0f;
            }, false, false, 15f);

        Add("hb_topiary", "Topiary Tree", 70f, Mount.Floor, new(0.55f, 0.25f, 0.13f),
            "A clipped topiary ball on a straight stem, in a terracotta pot. Nice either side of the front door.", t =>
            {
                // Two colliders, one for the pot and one for the clipped ball, leave the stem
                // between them open.
                Plant(t, "HB_Topiary.glb");
                Col(t, new(0f, 0.22f, 0f), new(0.5f, 0.44f, 0.5f));
                Col(t, new(0f, 1.25f, 0f), new(0.6f, 0.62f, 0.6f));
                return 0f;
            }, false, false, 15f);

        Add("hb_planter", "Flower Planter", 45f, Mount.Floor, new(0.85f, 0.12f, 0.15f),
            "A long wooden planter full of flowers. " + PaintKeyHint + "changes the flowers.", t =>
            {
                P(t, PrimitiveType.Cube, new(0f, 0.22f, 0f), new(1.2f, 0.44f, 0.42f), Wood);
                P(t, PrimitiveType.Cube, new(0f, 0.43f, 0f), new(1.1f, 0.02f, 0.34f), Soil);
                // Nine clumps sit 0.12 apart from x -0.48 to 0.48 and zigzag in Z between -0.07
                // and 0.07. The flower heads on top cycle through heights 0.6, 0.63 and 0.66.
                for (int i = 0; i < 9; i++)
                {
                    float x = -0.48f + i * 0.12f;
                    float y = i % 2 == 0 ? -0.07f : 0.07f;
                    P(t, PrimitiveType.Sphere, new(x, 0.52f, y), new(0.16f, 0.12f, 0.16f), Leaf2);
                    P(t, PrimitiveType.Sphere, new(x, 0.6f + (i % 3) * 0.03f, y), new(0.08f, 0.06f, 0.08f),
                        PaintMat("flower", 0, Flowers[0].Item2), null, "dc_paint");
                }
                Col(t, new(0f, 0.3f, 0f), new(1.2f, 0.6f, 0.42f));
                return 0f;
            }, false, true, 90f);

        Add("hb_pot_planter", "Stone Urn Planter", 55f, Mount.Floor, new(0.72f, 0.7f, 0.66f),
            "A classic stone urn with trailing flowers, nice either side of a door. " + PaintKeyHint + "changes the flowers.", t =>
            {
                P(t, PrimitiveType.Cube, new(0f, 0.1f, 0f), new(0.4f, 0.2f, 0.4f), Stone);
                P(t, PrimitiveType.Cylinder, new(0f, 0.3f, 0f), new(0.14f, 0.12f, 0.14f), Stone);
                P(t, PrimitiveType.Sphere, new(0f, 0.55f, 0f), new(0.55f, 0.36f, 0.55f), Stone);
                P(t, PrimitiveType.Cylinder, new(0f, 0.7f, 0f), new(0.5f, 0.03f, 0.5f), Stone);
                P(t, PrimitiveType.Sphere, new(0f, 0.8f, 0f), new(0.46f, 0.22f, 0.46f), Leaf2);
                // Eight flowers form a ring of radius 0.17 at 45° steps on the foliage dome.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * 45f * Mathf.Deg2Rad;
                    P(t, PrimitiveType.Sphere, new(Mathf.Cos(a) * 0.17f, 0.86f, Mathf.Sin(a) * 0.17f), new(0.08f, 0.06f, 0.08f),
                        PaintMat("flower", 1, Flowers[1].Item2), null, "dc_paint");
                }
                Col(t, new(0f, 0.45f, 0f), new(0.5f, 0.9f, 0.5f));
                return 0f;
            }, false, true, 15f);

        Add("hb_garden_bed", "Raised Garden Bed", 80f, Mount.Floor, new(0.3f, 0.5f, 0.2f),
            "A 2 x 1 m cedar bed with rows of lettuce, herbs and tomatoes on stakes.", t =>
            {
                // Four cedar boards, 0.06 thick, frame a 2 × 1 m box with soil at 0.29. A row of
                // six lettuces sits at z -0.25 and four staked tomato plants at z 0.2.
                P(t, PrimitiveType.Cube, new(0f, 0.17f, -0.47f), new(2f, 0.34f, 0.06f), Wood);
                P(t, PrimitiveType.Cube, new(0f, 0.17f, 0.47f), new(2f, 0.34f, 0.06f), Wood);
                P(t, PrimitiveType.Cube, new(-0.97f, 0.17f, 0f), new(0.06f, 0.34f, 0.88f), Wood);
                P(t, PrimitiveType.Cube, new(0.97f, 0.17f, 0f), new(0.06f, 0.34f, 0.88f), Wood);
                P(t, PrimitiveType.Cube, new(0f, 0.29f, 0f), new(1.88f, 0.04f, 0.88f), Soil);
                for (int i = 0; i < 6; i++)
                    P(t, PrimitiveType.Sphere, new(-0.75f + i * 0.3f, 0.36f, -0.25f), new(0.22f, 0.13f, 0.22f),
                        M("lettuce", new(0.45f, 0.7f, 0.25f), 0f, 0.2f));
                for (int i = 0; i < 4; i++)
                {
                    float x = -0.6f + i * 0.4f;
                    P(t, PrimitiveType.Cylinder, new(x, 0.65f, 0.2f), new(0.02f, 0.38f, 0.02f), Wood);
                    P(t, PrimitiveType.Sphere, new(x, 0.6f, 0.2f), new(0.24f, 0.45f, 0.24f), Leaf2);
                    P(t, PrimitiveType.Sphere, new(x + 0.07f, 0.55f, 0.28f), new(0.07f, 0.07f, 0.07f),
                        M("tomato", new(0.85f, 0.15f, 0.1f), 0f, 0.6f));
                    P(t, PrimitiveType.Sphere, new(x - 0.06f, 0.7f, 0.13f), new(0.06f, 0.06f, 0.06f),
                        M("tomato", new(0.85f, 0.15f, 0.1f), 0f, 0.6f));
                }
                Col(t, new(0f, 0.17f, 0f), new(2f, 0.34f, 1f));
                return 0f;
            }, false, false, 90f);
        Add("hb_greenhouse", "Small Greenhouse", 650f, Mount.Floor, new(0.6f, 0.8f, 0.7f),
            "A walk-in glass greenhouse, 2.6 x 3.2 m, with a potting bench and pots." +
            " On your property you can set your own grow pots inside.", t =>
            {
                // 2.6 wide and 3.2 deep, 2.1 to the eaves, with a pitched glass roof.
                Material frame = WhiteP;
                // Floor slab first. The posts that follow stand at x ±1.27 and z -1.57, 0 and
                // 1.57, six in all.
                P(t, PrimitiveType.Cube, new(0f, 0.04f, 0f), new(2.6f, 0.08f, 3.2f), M("gh_floor", new(0.55f, 0.53f, 0.5f), 0f, 0.15f));
                // Corner posts.
                foreach (float sx in new[] { -1f, 1f })
                    foreach (float sz in new[] { -1f, 0f, 1f })
                        P(t, PrimitiveType.Cube, new(sx * 1.27f, 1.05f, sz * 1.57f), new(0.05f, 2.1f, 0.05f), frame);
                // Two glass roof slopes meeting at a ridge along the middle.
                foreach (float side in new[] { -1f, 1f })
                {
                    // The eave beam and the side glass run the full depth on each side.
                    P(t, PrimitiveType.Cube, new(side * 1.27f, 2.1f, 0f), new(0.05f, 0.05f, 3.2f), frame);
                    P(t, PrimitiveType.Cube, new(side * 1.285f, 1.05f, 0f), new(0.01f, 2.1f, 3.1f), Glass.Pane);
                    // Each roof slope rises 0.8, from the eaves at 2.1 to the ridge at 2.9, over a
                    // 1.3 half-width. That gives tilt = atan2(0.8, 1.3) ≈ 31.6° and a length of
                    // √(1.3² + 0.8²) = √2.33 ≈ 1.53. Each pane is centred halfway at x ±0.65, y
                    // 2.5, and rolled by -side × tilt so it climbs toward the ridge.
                    float tilt = Mathf.Atan2(0.8f, 1.3f) * Mathf.Rad2Deg;
                    float len = Mathf.Sqrt(2.33f);
                    P(t, PrimitiveType.Cube, new(side * 2.6f * 0.25f, 2.5f, 0f), new(len, 0.01f, 3.2f), Glass.Pane,
                        new(0f, 0f, -side * tilt));
                    // The glazing bars along each slope.
                    foreach (float sz in new[] { -1f, 0f, 1f })
                        P(t, PrimitiveType.Cube, new(side * 2.6f * 0.25f, 2.52f, sz * 1.57f), new(len, 0.04f, 0.04f),
                            frame, new(0f, 0f, -side * tilt));
                }
                P(t, PrimitiveType.Cube, new(0f, 2.9f, 0f), new(0.06f, 0.06f, 3.2f), frame); // ridge
                // Glass gable ends, with the doorway in the front one.
                P(t, PrimitiveType.Cube, new(0f, 1.05f, 1.585f), new(2.5f, 2.1f, 0.01f), Glass.Pane);
                // The two front panes, 0.8 wide at x ±0.85, each cover 0.45 to 1.25 from the
                // centre. That leaves the middle 0.9 open as the doorway, framed by the posts at x
                // ±0.45.
                foreach (float sx in new[] { -1f, 1f })
                    P(t, PrimitiveType.Cube, new(sx * 0.85f, 1.05f, -1.585f), new(0.8f, 2.1f, 0.01f), Glass.Pane);
                foreach (float sx in new[] { -1f, 1f })
                    P(t, PrimitiveType.Cube, new(sx * 0.45f, 1.05f, -1.57f), new(0.05f, 2.1f, 0.05f), frame);
                // Potting bench along one side, with two shelves under it.
                P(t, PrimitiveType.Cube, new(0.8f, 0.85f, 0.4f), new(0.6f, 0.05f, 2f), Wood);
                P(t, PrimitiveType.Cube, new(0.8f, 0.4f, 0.4f), new(0.55f, 0.04f, 1.9f), Wood);
                // Despite the loop names, these legs stand at x 0.55 and 1.05 and at z -0.5 and
                // 1.3, under the bench top that spans z -0.6 to 1.4.
                foreach (float sx in new[] { -0.5f, 1.3f })
                    foreach (float y in new[] { 0.55f, 1.05f })
                        P(t, PrimitiveType.Cube, new(y, 0.43f, sx), new(0.04f, 0.86f, 0.04f), Wood);
                for (int i = 0; i < 4; i++)
                {
                    float z = -0.3f + i * 0.45f;
                    P(t, PrimitiveType.Cylinder, new(0.8f, 0.96f, z), new(0.2f, 0.1f, 0.2f), Terracotta);
                    P(t, PrimitiveType.Sphere, new(0.8f, 1.12f, z), new(0.22f, 0.18f, 0.22f), i % 2 == 0 ? Leaf : Leaf2);
                }
                // The colliders are the floor, the two side walls, the closed gable, two front
                // pieces that leave a gap of about ±0.425 for the doorway, the bench top, and one
                // flat slab at 2.5 standing in for the sloped roof.
                Col(t, new(0f, 0.04f, 0f), new(2.6f, 0.08f, 3.2f));
                Col(t, new(-1.3f, 1.05f, 0f), new(0.06f, 2.1f, 3.2f));
                Col(t, new(1.3f, 1.05f, 0f), new(0.06f, 2.1f, 3.2f));
                Col(t, new(0f, 1.05f, 1.6f), new(2.6f, 2.1f, 0.06f));
                Col(t, new(-0.85f, 1.05f, -1.6f), new(0.85f, 2.1f, 0.06f));
                Col(t, new(0.85f, 1.05f, -1.6f), new(0.85f, 2.1f, 0.06f));
                Col(t, new(0.8f, 0.85f, 0.4f), new(0.6f, 0.06f, 2f));
                Col(t, new(0f, 2.5f, 0f), new(2.6f, 0.1f, 3.2f));
                return 0f;
            }, false, false, 90f);

        // Water.
        Add("hb_fountain", "Tiered Fountain", 450f, Mount.Floor, new(0.72f, 0.7f, 0.66f),
            "A three-tier stone fountain with running water.", t =>
            {
                // Three basins at heights 0, 1.1 and 1.72, with radii 1.25, 0.7 and 0.38, are
                // stacked on stone columns. A finial at 1.95 carries the spray, which uses the
                // default pitch.
                Basin(t, 0f, 1.25f, 0.45f, Stone);
                P(t, PrimitiveType.Cylinder, new(0f, 0.75f, 0f), new(0.28f, 0.4f, 0.28f), Stone);
                Basin(t, 1.1f, 0.7f, 0.18f, Stone);
                P(t, PrimitiveType.Cylinder, new(0f, 1.5f, 0f), new(0.16f, 0.24f, 0.16f), Stone);
                Basin(t, 1.72f, 0.38f, 0.12f, Stone);
                P(t, PrimitiveType.Sphere, new(0f, 1.95f, 0f), new(0.14f, 0.2f, 0.14f), Stone);
                Spray(t, new(0f, 2.02f, 0f), 1.4f, 10f, 140f, 0.5f);
                Col(t, new(0f, 0.22f, 0f), new(2.4f, 0.45f, 2.4f));
                Col(t, new(0f, 1.1f, 0f), new(0.6f, 1.8f, 0.6f));
                Models.NavBlock(t.gameObject, new Vector3(0f, 0.5f, 0f), new Vector3(2.5f, 1f, 2.5f));
                return 0f;
            });

        Add("hb_fountain_angel", "Angel Fountain", 600f, Mount.Floor, new(0.9f, 0.89f, 0.86f),
            "A marble angel with open wings pouring water from a jar into a round pool.", t =>
            {
                // The angel is built from primitives on a two-step plinth in the pool. Capsule
                // arms angled 70° reach forward to a tilted jar at z 0.42, and the spray starts
                // just past the jar's mouth.
                Basin(t, 0f, 1.4f, 0.45f, Marble);
                P(t, PrimitiveType.Cylinder, new(0f, 0.65f, 0f), new(0.6f, 0.2f, 0.6f), Marble);
                P(t, PrimitiveType.Cylinder, new(0f, 0.95f, 0f), new(0.42f, 0.12f, 0.42f), Marble);
                P(t, PrimitiveType.Capsule, new(0f, 1.55f, 0f), new(0.38f, 0.52f, 0.32f), Marble);     // torso
                P(t, PrimitiveType.Cylinder, new(0f, 1.25f, 0f), new(0.46f, 0.18f, 0.4f), Marble);     // robe
                P(t, PrimitiveType.Sphere, new(0f, 2.18f, 0f), new(0.2f, 0.22f, 0.2f), Marble);        // head
                P(t, PrimitiveType.Cylinder, new(0f, 2.36f, -0.02f), new(0.22f, 0.006f, 0.22f), Brass, new(-15f, 0f, 0f));
                foreach (float side in new[] { -1f, 1f }) // wings, raked backwards and outwards
                {
                    P(t, PrimitiveType.Sphere, new(side * 0.35f, 1.95f, -0.18f), new(0.62f, 0.95f, 0.08f), Marble,
                        new(0f, side * 25f, side * -22f));
                    P(t, PrimitiveType.Sphere, new(side * 0.48f, 1.7f, -0.22f), new(0.4f, 0.7f, 0.07f), Marble,
                        new(0f, side * 30f, side * -35f));
                }
                P(t, PrimitiveType.Capsule, new(0.1f, 1.72f, 0.2f), new(0.08f, 0.22f, 0.08f), Marble, new(70f, 0f, 0f));
                P(t, PrimitiveType.Capsule, new(-0.1f, 1.72f, 0.2f), new(0.08f, 0.22f, 0.08f), Marble, new(70f, 0f, 0f));
                P(t, PrimitiveType.Sphere, new(0f, 1.72f, 0.42f), new(0.2f, 0.24f, 0.2f), Marble, new(55f, 0f, 0f)); // jar
                Spray(t, new(0f, 1.66f, 0.52f), 1.4f, 5f, 120f, 0.85f, 80f);
                Col(t, new(0f, 0.22f, 0f), new(2.7f, 0.45f, 2.7f));
                Col(t, new(0f, 1.4f, 0f), new(0.9f, 2.2f, 0.7f));
                Models.NavBlock(t.gameObject, new Vector3(0f, 0.5f, 0f), new Vector3(2.8f, 1f, 2.8f));
                return 0f;
            });

        // Small water.
        Add("hb_fountain_flower", "Flower Fountain", 380f, Mount.Floor, new(0.95f, 0.5f, 0.7f),
            "A lotus-flower fountain: petal-shaped basin with a bubbling spout in the middle. " +
            PaintKeyHint + "changes the petal colour.", t =>
            {
                // A basin and a stem first. Eight outer petals follow at 45° steps, 0.33 out and
                // tipped -25°, then six inner petals offset by 30°, 0.18 out and tipped a steeper
                // -50°.
                Basin(t, 0f, 1.1f, 0.35f, Stone);
                P(t, PrimitiveType.Cylinder, new(0f, 0.55f, 0f), new(0.22f, 0.25f, 0.22f), Stone);
                for (int i = 0; i < 8; i++) // outer petals
                {
                    float deg = i * 45f;
                    Vector3 d = Quaternion.Euler(0f, deg, 0f) * Vector3.forward;
                    // Each petal's direction is forward turned by its angle about Y, so the petals
                    // fan out evenly around the spout.
                    P(t, PrimitiveType.Sphere, new Vector3(0f, 0.92f, 0f) + d * 0.33f + Vector3.up * 0.06f,
                        new(0.3f, 0.06f, 0.55f), PaintMat("flower", 1, Flowers[1].Item2), new(-25f, deg, 0f), "dc_paint");
                }
                for (int i = 0; i < 6; i++) // inner petals
                {
                    float deg = i * 60f + 30f;
                    Vector3 d = Quaternion.Euler(0f, deg, 0f) * Vector3.forward;
                    P(t, PrimitiveType.Sphere, new Vector3(0f, 0.98f, 0f) + d * 0.18f + Vector3.up * 0.08f,
                        new(0.18f, 0.05f, 0.34f), PaintMat("flower", 1, Flowers[1].Item2), new(-50f, deg, 0f), "dc_paint");
                }
                P(t, PrimitiveType.Sphere, new(0f, 0.96f, 0f), new(0.18f, 0.12f, 0.18f), M("flower_core", new(0.98f, 0.82f, 0.2f), 0f, 0.4f));
                Spray(t, new(0f, 1.02f, 0f), 1.1f, 14f, 130f, 0.45f);
                Col(t, new(0f, 0.18f, 0f), new(2.1f, 0.35f, 2.1f));
                Col(t, new(0f, 0.7f, 0f), new(0.9f, 0.7f, 0.9f));
                Models.NavBlock(t.gameObject, new Vector3(0f, 0.5f, 0f), new Vector3(2.2f, 1f, 2.2f));
                return 0f;
            }, false, true);

        // WallHeight gives this item 0 on a built wall, so the slab, whose bottom sits at the
        // item's origin, starts at the wall piece's base.
        Add("hb_fountain_wall", "Wall Fountain", 220f, Mount.Wall, new(0.72f, 0.7f, 0.66f),
            "A stone lion-head spout over a half-round basin. Aim at a wall, low down.", t =>
            {
                P(t, PrimitiveType.Cube, new(0f, 0.75f, 0.05f), new(0.9f, 1.5f, 0.1f), Stone);          // backing slab
                P(t, PrimitiveType.Sphere, new(0f, 1.15f, 0.14f), new(0.28f, 0.3f, 0.18f), Stone);      // mask
                P(t, PrimitiveType.Cylinder, new(0f, 1.08f, 0.24f), new(0.05f, 0.06f, 0.05f), Brass, new(90f, 0f, 0f));
                P(t, PrimitiveType.Cylinder, new(0f, 0.25f, 0.2f), new(0.9f, 0.25f, 0.45f), Stone);    // basin body
                P(t, PrimitiveType.Cylinder, new(0f, 0.47f, 0.2f), new(0.78f, 0.02f, 0.36f), Water);
                Spray(t, new(0f, 1.08f, 0.3f), 1.2f, 4f, 90f, 0.55f, 70f);
                Col(t, new(0f, 0.25f, 0.22f), new(0.9f, 0.5f, 0.45f));
                Col(t, new(0f, 0.75f, 0.05f), new(0.9f, 1.5f, 0.1f));
                return 0f;
            }, false, false, 90f);

        // Behavioural items: they work as well as looking like something.
        Add("hb_drinking_fountain", "Drinking Fountain", 120f, Mount.Floor, new(0.6f, 0.6f, 0.62f),
            "A park-style drinking fountain on a stone pedestal. E takes a drink.", t =>
            {
                // A stone pedestal with a chrome bowl and a small spout. The weak spray comes from
                // the spout, and TryUse gives the item its drink action.
                P(t, PrimitiveType.Cylinder, new(0f, 0.45f, 0f), new(0.32f, 0.45f, 0.32f), Stone);
                P(t, PrimitiveType.Cylinder, new(0f, 0.93f, 0f), new(0.46f, 0.04f, 0.46f), Chrome);
                P(t, PrimitiveType.Cylinder, new(0f, 0.955f, 0f), new(0.36f, 0.01f, 0.36f), Water);
                P(t, PrimitiveType.Cylinder, new(0.08f, 1.0f, 0f), new(0.025f, 0.05f, 0.025f), Chrome);
                Spray(t, new(0.08f, 1.05f, 0f), 0.5f, 3f, 40f, 0.3f, -60f);
                Col(t, new(0f, 0.5f, 0f), new(0.46f, 1f, 0.46f));
                return 0f;
            });
        Add("hb_birdbath", "Bird Bath", 60f, Mount.Floor, new(0.72f, 0.7f, 0.66f),
            "A stone bird bath on a slim pedestal.", t =>
            {
                // Foot, pedestal, bowl and a thin water disc, all round cylinders.
                P(t, PrimitiveType.Cylinder, new(0f, 0.04f, 0f), new(0.36f, 0.04f, 0.36f), Stone);
                P(t, PrimitiveType.Cylinder, new(0f, 0.45f, 0f), new(0.12f, 0.4f, 0.12f), Stone);
                P(t, PrimitiveType.Cylinder, new(0f, 0.88f, 0f), new(0.62f, 0.04f, 0.62f), Stone);
                P(t, PrimitiveType.Cylinder, new(0f, 0.9f, 0f), new(0.52f, 0.01f, 0.52f), Water);
                Col(t, new(0f, 0.45f, 0f), new(0.6f, 0.9f, 0.6f));
                return 0f;
            }, false, false, 15f);
        Add("hb_bench", "Garden Bench", 90f, Mount.Floor, new(0.42f, 0.28f, 0.17f),
            "A wooden slat bench with iron ends.", t =>
            {
                // Four seat slats run front to back from z -0.18, and three back slats lean back
                // 12°. The iron ends at x ±0.7 each have a leg panel, a back post and an arm rail.
                for (int i = 0; i < 4; i++)
                    P(t, PrimitiveType.Cube, new(0f, 0.45f, -0.18f + i * 0.12f), new(1.5f, 0.035f, 0.09f), Wood);
                for (int i = 0; i < 3; i++)
                    P(t, PrimitiveType.Cube, new(0f, 0.62f + i * 0.13f, 0.25f), new(1.5f, 0.09f, 0.03f), Wood, new(-12f, 0f, 0f));
                foreach (float sx in new[] { -0.7f, 0.7f })
                {
                    P(t, PrimitiveType.Cube, new(sx, 0.22f, 0f), new(0.05f, 0.44f, 0.5f), Iron);
                    P(t, PrimitiveType.Cube, new(sx, 0.65f, 0.25f), new(0.05f, 0.45f, 0.05f), Iron);
                    P(t, PrimitiveType.Cube, new(sx, 0.62f, 0f), new(0.05f, 0.04f, 0.5f), Iron);
                }
                Col(t, new(0f, 0.25f, 0f), new(1.5f, 0.5f, 0.5f));
                Col(t, new(0f, 0.75f, 0.25f), new(1.5f, 0.5f, 0.06f));
                return 0f;
            }, false, false, 90f);
        Add("hb_picket_fence", "Picket Fence", 30f, Mount.Floor, new(0.95f, 0.95f, 0.92f),
            "A 2 m white picket fence section. Line them up; R turns it.", t =>
            {
                // Two rails at 0.3 and 0.75, then thirteen pickets 0.155 apart from x -0.93 to
                // 0.93. Each picket gets a diamond top made from a small cube turned 45° about Z.
                // The end posts stand at x ±1.
                foreach (float rail in new[] { 0.3f, 0.75f })
                    P(t, PrimitiveType.Cube, new(0f, rail, 0f), new(2f, 0.07f, 0.03f), WhiteP);
                for (int i = 0; i < 13; i++)
                {
                    float x = -0.93f + i * 0.155f;
                    P(t, PrimitiveType.Cube, new(x, 0.48f, 0.025f), new(0.08f, 0.96f, 0.02f), WhiteP);
                    P(t, PrimitiveType.Cube, new(x, 0.97f, 0.025f), new(0.056f, 0.056f, 0.02f), WhiteP, new(0f, 0f, 45f));
                }
                foreach (float px in new[] { -1f, 1f })
                    P(t, PrimitiveType.Cube, new(px, 0.55f, 0f), new(0.09f, 1.1f, 0.09f), WhiteP);
                Col(t, new(0f, 0.5f, 0f), new(2f, 1f, 0.1f));
                Models.NavBlock(t.gameObject, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 0.12f));
                return 0f;
            }, false, false, 90f);
        Add("hb_stepping_stone", "Stepping Stone", 6f, Mount.Floor, new(0.55f, 0.55f, 0.53f),
            "A flat round stone for a garden path.", t =>
            {
                // One flattened cylinder, 0.55 × 0.48, with no collider, so the player walks over
                // it.
                P(t, PrimitiveType.Cylinder, new(0f, 0.02f, 0f), new(0.55f, 0.02f, 0.48f),
                    M("flagstone", new(0.52f, 0.51f, 0.48f), 0f, 0.15f));
                return 0f;
            }, false, false, 15f);

        Add("hb_trellis", "Rose Arch", 140f, Mount.Floor, new(0.85f, 0.12f, 0.15f),
            "A white garden arch climbing with roses, to walk through. " + PaintKeyHint + "changes the roses.", t =>
            {
                // Each side has two posts at z ±0.2, six cross bars and five leaf clumps with a
                // rose beside each, set toward the middle of the arch.
                foreach (float sx in new[] { -0.7f, 0.7f })
                {
                    foreach (float sz in new[] { -0.2f, 0.2f })
                        P(t, PrimitiveType.Cube, new(sx, 1.1f, sz), new(0.05f, 2.2f, 0.05f), WhiteP);
                    for (int i = 0; i < 6; i++)
                        P(t, PrimitiveType.Cube, new(sx, 0.3f + i * 0.35f, 0f), new(0.03f, 0.03f, 0.4f), WhiteP);
                    for (int i = 0; i < 5; i++)
                    {
                        P(t, PrimitiveType.Sphere, new(sx, 0.5f + i * 0.4f, i % 2 == 0 ? 0.08f : -0.08f),
                            new(0.22f, 0.3f, 0.3f), Leaf);
                        P(t, PrimitiveType.Sphere, new(sx + (sx > 0 ? -0.08f : 0.08f), 0.55f + i * 0.4f, 0.12f),
                            new(0.07f, 0.07f, 0.07f), PaintMat("flower", 0, Flowers[0].Item2), null, "dc_paint");
                    }
                }
                // Nine points follow a half-ellipse at a = π × i / 8. It runs from x 0.7 at i = 0,
                // over a peak of 2.55 at i = 4, to x -0.7 at i = 8. Even points carry leaves and
                // odd points carry roses.
                for (int i = 0; i <= 8; i++)
                {
                    float a = Mathf.PI * i / 8f;
                    Vector3 p = new(Mathf.Cos(a) * 0.7f, 2.2f + Mathf.Sin(a) * 0.35f, 0f);
                    P(t, PrimitiveType.Cube, p, new(0.05f, 0.05f, 0.45f), WhiteP);
                    if (i % 2 == 0) P(t, PrimitiveType.Sphere, p + Vector3.up * 0.05f, new(0.25f, 0.18f, 0.35f), Leaf2);
                    if (i % 2 == 1) P(t, PrimitiveType.Sphere, p + Vector3.up * 0.1f, new(0.07f, 0.07f, 0.07f),
                        PaintMat("flower", 0, Flowers[0].Item2), null, "dc_paint");
                }
                Col(t, new(-0.7f, 1.1f, 0f), new(0.1f, 2.2f, 0.45f));
                Col(t, new(0.7f, 1.1f, 0f), new(0.1f, 2.2f, 0.45f));
                return 0f;
            }, false, true, 90f);
    }

    /// <summary>
    /// Yields one fresh ItemSpec per Def, in registration order, each time it is enumerated. Model
    /// is "Decor:" plus the id, the form IsModel recognises and Model parses.
    /// </summary>
    public static IEnumerable<ItemSpec> Specs()
    {
        foreach (Def d in Defs)
            yield return new ItemSpec
            {
                Id = d.Id,
                Name = d.Name,
                Model = "Decor:" + d.Id,
                Price = d.Price,
                RotateStep = d.Step,
                IconColor = d.Icon,
                Description = d.Desc,
                SoldWithFyb = true
            };
    }

    /// <summary>
    /// Returns false for null. The lookup ignores case through ById's comparer, while IsModel's
    /// prefix test is ordinal and case-sensitive.
    /// </summary>
    public static bool Is(string id) => id != null && ById.ContainsKey(id);
    public static bool IsModel(string model) => model != null && model.StartsWith("Decor:", StringComparison.Ordinal);

    /// <summary>
    /// Expects "Decor:" plus a registered id, as Specs produces. Substring(6) drops the
    /// six-character prefix, and an id that is not in ById throws. Every Light gets Base as its
    /// intensity, without the level multiplier, until ApplyLight sets colour and level.
    /// </summary>
    public static GameObject Model(string model)
    {
        Def d = ById[model.Substring(6)];
        GameObject o = new("HB_Decor_" + d.Id);
        o.transform.SetParent(Models.Root, false);
        d.Base = d.Build(o.transform);
        foreach (Light l in o.GetComponentsInChildren<Light>(true)) l.intensity = d.Base;
        return o;
    }

    // Every decor item lined up in the hall so they can be checked in game without building a house.
    public static string DevShowcase(float x, float y, float z)
    {
        // Walks Catalog.Items, keeping decor items and ids Doors.IsWall accepts that have a
        // Template. They go in rows of 8, spaced 3.2 in x and 3.6 in z from (x, y, z); the 20th
        // kept item (n = 19) lands at row 2, column 3, offset 9.6 and 7.2. Returns "showcase " and
        // the count.
        GameObject root = new("HB_DevShowcase");
        int n = 0;
        foreach (ItemSpec s in Catalog.Items)
        {
            if (!Is(s.Id) && !Doors.IsWall(s.Id)) continue;
            if (s.Template == null) continue;
            Def d = Is(s.Id) ? ById[s.Id] : null;
            int row = n / 8, col = n % 8;
            Vector3 pos = new(x + col * 3.2f, y, z + row * 3.6f);
            // Ceiling items go 2.6 higher. Each wall decor item gets a 2.4 × 3 × 0.2 cube just
            // behind it and goes 1.4 higher, except the wall fountain, whose slab starts at its
            // origin. Items from Doors have no Def, so they get neither change.
            if (d != null && d.M == Mount.Ceiling) pos.y += 2.6f;
            if (d != null && d.M == Mount.Wall)
            {
                // A wall for it to hang on.
                GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.transform.SetParent(root.transform, false);
                wall.transform.position = pos + new Vector3(0f, 1.5f, -0.1f);
                wall.transform.localScale = new Vector3(2.4f, 3f, 0.2f);
                pos.y += d.Id == "hb_fountain_wall" ? 0f : 1.4f;
            }
            // Each template is copied under the showcase root and switched on explicitly.
            GameObject m = UnityEngine.Object.Instantiate(s.Template, root.transform);
            m.transform.position = pos;
            m.SetActive(true);
            n++;
        }
        return "showcase " + n;
    }

    // Decor joins the foundation frame when set down near one, so it can be lined up with a wall or a house.
    private static bool HouseFrame(Vector3 near, out Vector3 origin, out Quaternion frame)
    {
        // Finds the nearest placed hb_foundation within 14 m, comparing squared distances against
        // 196 to avoid square roots. A tie keeps the earlier foundation. Its position and rotation
        // become the frame to snap in.
        origin = Vector3.zero;
        frame = Quaternion.identity;
        float best = 14f * 14f;
        bool found = false;
        foreach (Placement.Placed p in Placement.All)
        {
            if (p?.Go == null || p.Spec == null || p.Spec.Id != "hb_foundation") continue;
            float d = (p.Go.transform.position - near).sqrMagnitude;
            if (d < best) { best = d; origin = p.Go.transform.position; frame = p.Go.transform.rotation; found = true; }
        }
        return found;
    }

    /// <summary>
    /// Rounds to the nearest multiple of step: Snap(0.62, 0.25) = Round(2.48) × 0.25 = 0.5.
    /// </summary>
    private static float Snap(float v, float step) => Mathf.Round(v / step) * step;

    // Fixed heights on a built wall for the items that have one; -1 lets the aim decide.
    private static float WallHeight(string id) => id switch
    {
        "hb_light_sconce" => 1.8f,
        "hb_light_porch" => 1.9f,
        "hb_light_string" => 2.55f,
        "hb_light_flood" => 2.7f,
        "hb_wall_art" => 1.6f,
        "hb_mirror" => 1.45f,
        "hb_clock" => 2.05f,
        "hb_curtains" => 2.42f,
        "hb_fountain_wall" => 0f, // bottom of the slab, so the stone sits on the wall edge-to-edge
        _ => -1f
    };

    // The built wall a raycast landed on, if it was a wall and not the whole building.
    private static Transform PlacedWall(Collider c)
    {
        // Climbs from the hit collider through its parents and returns the first whose name starts
        // with "HB_Placed_hb_wall". A null collider or no match gives null.
        for (Transform t = c != null ? c.transform : null; t != null; t = t.parent)
            if (t.name.StartsWith("HB_Placed_hb_wall", StringComparison.Ordinal)) return t;
        return null;
    }

    public static bool Aim(ItemSpec spec, Camera cam, bool hasHit, RaycastHit hit, int turns,
        out Vector3 pos, out Quaternion rot, out string problem)
    {
        // The outputs are reset first, so every false return leaves pos at zero and rot at
        // identity, with a prompt in problem.
        pos = Vector3.zero;
        rot = Quaternion.identity;
        problem = null;
        Def d = ById[spec.Id];
        if (!hasHit)
        {
            problem = d.M == Mount.Ceiling ? "Look up at a ceiling" :
                d.M == Mount.Wall ? "Look at a wall" : "Look at the floor or the ground where it goes";
            return false;
        }

        // Holding left Alt places freely and skips both foundation and wall snapping.
        bool free = FortifyApi.KeyHeld(KeyCode.LeftAlt);
        Vector3 n = hit.normal;
        // Adding 180 to the camera yaw turns the item to face the player.
        float yaw = cam.transform.eulerAngles.y + 180f; // furniture faces you
        // step, used only when snapping to a foundation, is RotateStep capped at 45, or 45 when
        // RotateStep is zero or less.
        float step = spec.RotateStep > 0 ? Mathf.Min(spec.RotateStep, 45f) : 45f;
        // The yaw is rounded to 15° and then each turn adds RotateStep. A camera yaw of 37 gives
        // 217, which rounds to 210; two turns at 90 give 390, the same facing as 30.
        yaw = Mathf.Round(yaw / 15f) * 15f + turns * (spec.RotateStep > 0 ? spec.RotateStep : 0f);

        if (d.M == Mount.Floor || d.M == Mount.Ceiling)
        {
            // Floors need a normal with y of at least 0.6, a surface within about 53° of level.
            // Ceilings need y of -0.6 or below, the same limit facing down.
            if (d.M == Mount.Floor && n.y < 0.6f) { problem = "Needs a floor or level ground"; return false; }
            if (d.M == Mount.Ceiling && n.y > -0.6f) { problem = "Look up at a ceiling"; return false; }
            pos = hit.point;
            rot = Quaternion.Euler(0f, yaw, 0f);
            // The hit point is taken into the foundation's frame, its x and z snapped (0.25 for
            // floor items, 0.5 for ceiling items) and converted back, while the height stays at
            // the hit. The rotation is snapped relative to the foundation: with foundation yaw 10,
            // yaw 105 and step 15, DeltaAngle gives 95, which snaps to 90, so the item faces 100.
            if (!free && HouseFrame(hit.point, out Vector3 origin, out Quaternion frame))
            {
                Vector3 local = Quaternion.Inverse(frame) * (hit.point - origin);
                float g = d.M == Mount.Ceiling ? 0.5f : 0.25f;
                local.x = Snap(local.x, g);
                local.z = Snap(local.z, g);
                pos = origin + frame * local;
                pos.y = hit.point.y;
                float fy = frame.eulerAngles.y;
                float rel = Snap(Mathf.DeltaAngle(fy, yaw), step);
                rot = Quaternion.Euler(0f, fy + rel, 0f);
            }
            return true;
        }

        // Walls need a normal with |y| no more than 0.35, within about 20° of vertical. The normal
        // is flattened to horizontal so the item's +Z points straight out of the wall.
        if (Mathf.Abs(n.y) > 0.35f) { problem = "Look at a wall"; return false; }
        Vector3 wallNormal = new Vector3(n.x, 0f, n.z).normalized;
        pos = hit.point;
        rot = Quaternion.LookRotation(wallNormal, Vector3.up);
        // On a wall already built, stick it to the wall face and the wall's rotation, so it hangs
        // parallel and flush instead of sideways.
        Transform wall = free ? null : PlacedWall(hit.collider);
        if (wall != null)
        {
            // The hit point is taken into the wall's local space, and side picks the face the hit
            // came from by comparing the normal with wall.forward. x is snapped and clamped to
            // ±0.75. y takes the item's WallHeight, or is snapped and clamped to 0.25–2.75. z =
            // side × 0.105 sets the item on that face. A hit at local (0.9, 1.13) gives x 0.75 and
            // y 1.25, or 1.8 for a sconce.
            Vector3 local = Quaternion.Inverse(wall.rotation) * (hit.point - wall.position);
            float side = Vector3.Dot(wallNormal, wall.forward) >= 0f ? 1f : -1f;
            local.x = Mathf.Clamp(Snap(local.x, 0.25f), -0.75f, 0.75f); // stay within the wall piece
            float h = WallHeight(d.Id);
            local.y = h >= 0f ? h : Mathf.Clamp(Snap(local.y, 0.25f), 0.25f, 2.75f);
            local.z = side * 0.105f;
            pos = wall.position + wall.rotation * local;
            rot = Quaternion.LookRotation(wall.forward * side, Vector3.up);
        }
        return true;
    }

    // Using a fitted decor item: lamps switch and can be changed, the fountain pours a drink.
    public static bool TryUse(Placement.Placed p, out string hint)
    {
        // Returns true with a hint for lamps, paintable items and the drinking fountain, and false
        // for anything else. Key presses change the item at once and are saved through
        // Placement.UpdateRecord; the look changes on the next Update pass.
        hint = null;
        Def d = ById[p.Spec.Id];
        string remove = "[Hold Right Click] Pick up";
        if (d.Light)
        {
            // Closed marks a lamp as switched off, so the hint offers "Turn on" while it is
            // Closed.
            int col = ColorIdx(p), lvl = Level(p);
            hint = $"[{FortifyApi.UseKey}] Turn {(p.Closed ? "on" : "off")}    [{HouseCore.PaintKey}] Colour ({LightColors[col].Item1})    [{HouseCore.BrightKey}] Brightness ({Levels[lvl].Item1})    {remove}";
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) { p.Closed = !p.Closed; Placement.UpdateRecord(p); }
            else if (FortifyApi.KeyDown(HouseCore.PaintKey) || FortifyApi.KeyDown(HouseCore.BrightKey))
            {
                // If both keys are pressed in the same frame, brightness wins. The result is
                // packed back into Channel: colour 5 (green) at level 2 (dim) gives 5 + 2 × 16 =
                // 37.
                if (FortifyApi.KeyDown(HouseCore.BrightKey)) lvl = (lvl + 1) % Levels.Length;
                else col = (col + 1) % LightColors.Length;
                p.Channel = col + lvl * 16;
                if (p.Closed) p.Closed = false; // a lamp you recolour is meant to be on
                Placement.UpdateRecord(p);
            }
            return true;
        }
        if (d.Paint)
        {
            var set = PaintSet(d.Id);
            // The index is brought into range even for a negative Channel: -1 with eight fabrics
            // gives ((-1 % 8) + 8) % 8 = 7. P stores the next index, so cycling wraps from 7 back
            // to 0.
            int i = ((p.Channel % set.Length) + set.Length) % set.Length;
            hint = $"[{HouseCore.PaintKey}] Colour ({set[i].Item1})    {remove}";
            if (FortifyApi.KeyDown(HouseCore.PaintKey)) { p.Channel = (i + 1) % set.Length; Placement.UpdateRecord(p); }
            return true;
        }
        // The drink only shows a notification; nothing else about the player changes here.
        if (d.Id == "hb_drinking_fountain")
        {
            hint = $"[{FortifyApi.UseKey}] Take a drink    {remove}";
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) FortifyApi.Notify("Drinking Fountain", "Ahh, nice and cold.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the colours an item cycles through. ApplyPaint compares the returned array with
    /// Flowers to choose between the "flower" and "fabric" material names.
    /// </summary>
    private static (string, Color)[] PaintSet(string id) => id switch
    {
        "hb_planter" or "hb_pot_planter" or "hb_fountain_flower" or "hb_trellis" or "hb_flower_bush" => Flowers,
        _ => Fabric
    };

    // Which bulb colour and brightness a placed lamp uses. Channel packs both: colour in the low
    // part, brightness in the bits above it.
    private static int ColorIdx(Placement.Placed p) => ((p.Channel % 16) + LightColors.Length) % LightColors.Length;
    /// <summary>
    /// Level divides by 16 and clamps to 0–2, so 37 gives 2 (dim) and any Channel of 48 or more
    /// stays dim. ColorIdx takes 37 % 16 = 5 (green) and then wraps by the nine colours, so low
    /// parts 9 to 15 come round again: 12 gives 3 (amber). A negative Channel gives level 0.
    /// </summary>
    private static int Level(Placement.Placed p) => Mathf.Clamp(p.Channel / 16, 0, Levels.Length - 1);

    public static void Update()
    {
        // Runs at most once every 0.25 s of unscaled time, so it keeps running while game time is
        // paused or slowed.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;
        var all = Placement.All;
        for (int i = 0; i < all.Count; i++)
        {
            Placement.Placed p = all[i];
            // Skips empty slots, destroyed objects and items that are not decor.
            if (p?.Go == null || p.Spec == null || !ById.TryGetValue(p.Spec.Id, out Def d)) continue;
            try
            {
                // The clock is updated on every pass and bypasses the change check below.
                if (d.Id == "hb_clock") { Clock(p.Go.transform); continue; }
                if (!d.Light && !d.Paint) continue;
                // What the decor looks like right now, including being switched off.
                int applied = d.Light ? (p.Closed ? -1 : p.Channel) : p.Channel;
                int id = p.Go.GetInstanceID();
                // Only changes are applied, tracked per instance id, and an object seen for the
                // first time is always applied. The empty catch keeps one failing item from
                // stopping the loop for the rest.
                if (_applied.TryGetValue(id, out int prev) && prev == applied) continue;
                _applied[id] = applied;
                if (d.Light) ApplyLight(p, d);
                else ApplyPaint(p, d);
            }
            catch { }
        }
    }

    /// <summary>
    /// The last state pushed to each decor object, keyed by GameObject instance id.
    /// </summary>
    private static readonly Dictionary<int, int> _applied = new();

    /// <summary>
    /// Every light is enabled or disabled, recoloured and set to Base × the level multiplier: a
    /// pendant (2.8) at dim (0.7) gets 1.96. A Base of 0 is treated as 1. Parts named exactly
    /// "HB_Bulb" get the matching lit material, or BulbOff when the lamp is off.
    /// </summary>
    private static void ApplyLight(Placement.Placed p, Def d)
    {
        int col = ColorIdx(p), lvl = Level(p);
        bool glow = !p.Closed;
        foreach (Light l in p.Go.GetComponentsInChildren<Light>(true))
        {
            l.enabled = glow;
            l.color = LightColors[col].Item2;
            l.intensity = (d.Base > 0f ? d.Base : 1f) * Levels[lvl].Item2;
        }
        Material m = glow ? BulbOn(col, lvl) : BulbOff;
        foreach (MeshRenderer mr in p.Go.GetComponentsInChildren<MeshRenderer>(true))
            if (mr.gameObject.name == "HB_Bulb") mr.sharedMaterial = m;
    }

    /// <summary>
    /// Uses the same set name and index scheme as the build, so a planter with Channel 2 gets the
    /// "flower2" material in yellow. Every part whose name starts with dc_paint, primitive or from
    /// a plant model, switches to it.
    /// </summary>
    private static void ApplyPaint(Placement.Placed p, Def d)
    {
        var set = PaintSet(d.Id);
        int idx = ((p.Channel % set.Length) + set.Length) % set.Length;
        Material m = PaintMat(set == Flowers ? "flower" : "fabric", idx, set[idx].Item2);
        foreach (MeshRenderer mr in p.Go.GetComponentsInChildren<MeshRenderer>(true))
            if (mr.gameObject.name.StartsWith("dc_paint", StringComparison.Ordinal)) mr.sharedMaterial = m;
    }

    /// <summary>
    /// The time Update may next run. It starts at 0, so the first call runs at once.
    /// </summary>
    private static float _next;
    private static void Clock(Transform t)
    {
        // If there is no TimeManager or reading it throws, both hands point straight up (12).
        // CurrentTime is read as HHMM: 1430 gives 14 + 30 / 60 = 14.5.
        float hour = 12f;
        try
        {
            var tm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<TimeManager>.Instance;
            if (tm != null)
            {
                int m = tm.CurrentTime;
                hour = m / 100 + (m % 100) / 60f;
            }
        }
        catch { }
        Transform hourH = t.Find("dc_hour"), minHand = t.Find("dc_minute");
        // At 14.5 the hour pivot turns -(2.5 × 30) = -75° and the minute pivot turns -(0.5 × 360)
        // = -180° about Z.
        if (hourH != null) hourH.localRotation = Quaternion.Euler(0f, 0f, -(hour % 12f) * 30f);
        if (minHand != null) minHand.localRotation = Quaternion.Euler(0f, 0f, -(hour % 1f) * 360f);
    }
}
