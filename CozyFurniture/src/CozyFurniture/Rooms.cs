/*
 * Builds shop entries for bathroom, kitchen, bedroom and living-room furniture, and then drives
 * those pieces once they are placed. Specs() makes each ItemSpec with a model builder that loads
 * an embedded glTF, gives named meshes the shared glass and water materials, and adds box
 * colliders. It also registers the ids and seat layouts. At play time, TryUse turns a
 * look-and-press on a placed piece into a change on that piece's Piece record. Update uses the
 * frame's unscaled delta time to move those records forward: water levels, doors, drums, lights
 * and looping sounds. Records are cached by GameObject instance ID, and Reset clears them.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using ZenroLix;
using static ZenroLix.Placement;
using ItemSpec = ZenroLix.ItemSpec;
namespace CozyFurniture;

// the bathroom and the kitchens, the wardrobe and the twin bed: things swinging
// doors, things filling and emptying, things sitting in the dark until somebody
// walks up to them, and a clock that tells the game clock instead of moving
internal static class Rooms
{
    /// <summary>
    /// Catalogue ids for every piece in this set. TryUse, Step, NeedsFrames and the dev room tables
    /// match on these exact strings.
    /// </summary>
    public const string ToiletId = "cf_toilet", BathtubId = "cf_bathtub", ShowerId = "cf_shower";
    public const string VanityId = "cf_vanity", TowelRackId = "cf_towelrack", BathMatId = "cf_bathmat";
    public const string HamperId = "cf_hamper", LaundryId = "cf_laundry", BathShelfId = "cf_bathshelf";
    public const string FridgeId = "cf_fridge", StoveId = "cf_stove", CounterId = "cf_counter";
    public const string SinkId = "cf_kitchensink", IslandId = "cf_island", WallCabinetId = "cf_wallcabinet";
    public const string NightstandId = "cf_nightstand", DresserId = "cf_dresser", WardrobeId = "cf_wardrobe";
    public const string TwinBedId = "cf_twinbed", BistroId = "cf_bistro", SideboardId = "cf_sideboard";
    public const string SectionalId = "cf_sectional", LoveseatId = "cf_loveseat", ReclinerId = "cf_recliner";
    /// <summary>
    /// Filled only by Specs(), so Is returns false for every id until Specs has run once. Lookups
    /// ignore case.
    /// </summary>
    static readonly HashSet<string> Ids = new(StringComparer.OrdinalIgnoreCase);
    public static bool Is(string? id) => id != null && Ids.Contains(id);

    /// <summary>
    /// Times in seconds. A bath fills from empty to full in FillSeconds and drains from full in
    /// DrainSeconds. The wash and dry lengths also set how far each drum cycle has got.
    /// </summary>
    const float WashSeconds = 45f, DrySeconds = 45f, FillSeconds = 14f, DrainSeconds = 8f;

    /// <summary>
    /// Returns a new list each call but writes into shared static state as it goes. It adds to Ids
    /// and overwrites the seat sets in Cozy.MoreSeats, so calling it again gives the same result
    /// rather than duplicates.
    /// </summary>
    public static List<ItemSpec> Specs()
    {
        // Every entry goes through Spec, so each starts as a ground item that turns in 90 degree
        // steps. The wall cabinet below is the only one changed after it is built.
        var specs = new List<ItemSpec>
        {
            Spec(ToiletId, "Toilet", 180, new Color(0.86f, 0.86f, 0.84f), Toilet,
                "A white porcelain toilet with a soft-close seat and a spare roll on the tank. Press E on the seat to sit down, or on the tank to flush."),
            Spec(BathtubId, "Clawfoot Bathtub", 650, new Color(0.33f, 0.43f, 0.36f), Bathtub,
                "A sage-green clawfoot tub on brass feet, with a bath caddy. Press E at the tap end to run a bath (and pull the plug after), or anywhere else to get in."),
            Spec(ShowerId, "Walk-in Shower", 800, new Color(0.75f, 0.85f, 0.88f), Shower,
                "A glass walk-in shower with white subway tiles, a green tile band and a big rain head. Press E to turn the water on or off, and step in."),
            Spec(VanityId, "Vanity and Mirror", 420, new Color(0.33f, 0.43f, 0.36f), Vanity,
                "A sage vanity with a marble top, a vessel basin, a mirror and three globe lights that come on at dusk. Press E to run the tap."),
            Spec(TowelRackId, "Towel Rack", 70, new Color(0.78f, 0.55f, 0.22f), TowelRack,
                "A brass towel stand with a fluffy white bath towel and a teal hand towel."),
            Spec(BathMatId, "Bath Mat", 35, new Color(0.3f, 0.45f, 0.58f), BathMat,
                "A soft blue bath mat with a white border."),
            Spec(HamperId, "Laundry Hamper", 45, new Color(0.56f, 0.41f, 0.22f), Hamper,
                "A woven wicker hamper with its lid askew and a red shirt hanging out."),
            Spec(LaundryId, "Washer and Dryer", 900, new Color(0.88f, 0.88f, 0.87f), Laundry,
                "A front-loading washer and dryer, side by side. Press E on either one to start it: the drum turns with the washing inside and it beeps when it's done."),
            Spec(BathShelfId, "Bathroom Shelf", 90, new Color(0.83f, 0.82f, 0.79f), BathShelf,
                "A white three-tier shelf with rolled towels, spare toilet rolls, a basket, bottles and a little plant."),
            Spec(FridgeId, "Refrigerator", 1100, new Color(0.58f, 0.59f, 0.6f), Fridge,
                "A stainless steel fridge with a freezer drawer, stocked with milk, juice, a cake, fruit and more. Press E to open the door; the light comes on inside."),
            Spec(StoveId, "Stove and Oven", 750, new Color(0.1f, 0.1f, 0.11f), Stove,
                "A steel range with a glass cooktop, an oven with a window, a skillet and a red kettle. Press E to turn the burners on; leave them on and the kettle sings. The clock shows the time."),
            Spec(CounterId, "Kitchen Counter", 320, new Color(0.8f, 0.77f, 0.7f), Counter,
                "A cream base cabinet with a butcher-block top, a tiled backsplash, a coffee maker and a jar of wooden spoons. Line a few up to make a kitchen."),
            Spec(SinkId, "Kitchen Sink", 380, new Color(0.58f, 0.59f, 0.6f), KitchenSink,
                "A cream base cabinet with a steel sink, a gooseneck tap and a dish rack. Press E to run the tap."),
            Spec(IslandId, "Kitchen Island", 700, new Color(0.07f, 0.11f, 0.2f), Island,
                "A navy island with a quartz top, a bowl of fruit, greenery and two oak bar stools. Press E on a stool to sit."),
            Spec(NightstandId, "Nightstand with Clock", 160, new Color(0.45f, 0.28f, 0.13f), Nightstand,
                "An oak nightstand with two drawers, a book, a little cactus and an alarm clock that shows the time in the game."),
            Spec(DresserId, "Dresser with Mirror", 380, new Color(0.16f, 0.08f, 0.035f), Dresser,
                "A walnut dresser with six oak drawers, a round brass mirror, a jewellery box, perfume and a flower."),
            Spec(WardrobeId, "Wardrobe", 520, new Color(0.45f, 0.28f, 0.13f), Wardrobe,
                "A tall oak wardrobe full of clothes, with folded sweaters and shoes. Press E to open or close the doors."),
            Spec(TwinBedId, "Twin Bed", 350, new Color(0.55f, 0.26f, 0.28f), TwinBed,
                "A white cottage bed with a patchwork quilt. Press E to sleep in it at night, just like the game's own bed."),
            Spec(BistroId, "Bistro Table for Two", 260, new Color(0.84f, 0.82f, 0.8f), Bistro,
                "A round marble bistro table with two bentwood chairs, plates, a flower and a candle that glows at night. Press E on a chair to sit."),
            Spec(SideboardId, "Sideboard", 340, new Color(0.16f, 0.08f, 0.035f), Sideboard,
                "A mid-century walnut sideboard with oak doors, a framed print, books, a bowl and a vase of dried grass."),
            Spec(SectionalId, "Sectional Sofa", 900, new Color(0.11f, 0.11f, 0.12f), Sectional,
                "A big charcoal L-shaped sectional with a chaise and throw pillows. Look at a seat and press E to sit down; E again (or walk) to get up."),
            Spec(LoveseatId, "Loveseat", 380, new Color(0.05f, 0.08f, 0.19f), Loveseat,
                "A navy velvet loveseat with button tufting and brass legs. Press E to sit."),
            Spec(ReclinerId, "Recliner", 420, new Color(0.17f, 0.08f, 0.035f), Recliner,
                "A big brown leather recliner. Press E to sit and it leans back and the footrest comes up."),
        };
        // bath mat: tipped up toward the camera for its icon
        var mat = specs.Find(s => s.Id == BathMatId);
        // The icon builder loads its own tilted copy of the model. The model that gets placed is
        // still built flat by BathMat.
        if (mat != null) mat.IconModel = () => Tilted("Cozy_BathMat.glb", "BathMatIcon", -65, 0);
        // wall cabinets: off the ground, strip lights underneath
        var wall = Spec(WallCabinetId, "Wall Cabinets", 260, new Color(0.8f, 0.77f, 0.7f), WallCabinet,
            "Cream kitchen wall cabinets with brass knobs and a light strip underneath that comes on at dusk. Hang them on a wall, over your counters.");
        // A wall item with a rotate step of 0. The ground placement and 90 degree turning that
        // Spec gives by default do not apply to it.
        wall.Kind = PlaceKind.Wall; wall.RotateStep = 0;
        // Turned 180 degrees so the icon shows the door side rather than the side that meets the
        // wall.
        wall.IconModel = () => Tilted("Cozy_WallCabinet.glb", "WallCabinetIcon", 0, 180);
        // Put right after the island so it sits with the kitchen pieces in the list. If the island
        // were missing, FindIndex would give -1 and the cabinet would go first.
        specs.Insert(specs.FindIndex(s => s.Id == IslandId) + 1, wall);
        // Registration happens after the wall cabinet is inserted, so Is also knows its id.
        foreach (var s in specs) Ids.Add(s.Id!);
        // The seat sets are keyed by id, so they go in alongside the ids that Is accepts.
        SetUpSeats();
        return specs;
    }

    /// <summary>
    /// Shared defaults for every entry: ground placement, 90 degree turns, and SoldWithFyb set. The
    /// model argument is a builder that runs later, not a built object.
    /// </summary>
    static ItemSpec Spec(string id, string name, float price, Color icon, Func<GameObject> model, string desc) => new()
    {
        Id = id, Name = name, Price = price, Kind = PlaceKind.Ground, RotateStep = 90,
        IconColor = icon, BuildModel = model, Description = desc, SoldWithFyb = true,
    };

    // --- one glTF, tagged up so the script can find the parts -----------------

    static Material? _glass, _water;

    // switch a material to the transparent surface type, alpha blended
    static Material Clear(Material m)
    {
        // If any of these material calls throws, the rest are skipped. The material is then
        // returned with only the settings made so far.
        try
        {
            // Sets the surface type to transparent and the blend mode to alpha, with source-alpha
            // / one-minus-source-alpha blending. Depth writes are off so things behind still draw.
            m.SetFloat("_Surface", 1);
            m.SetFloat("_Blend", 0);
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // 3000 is Unity's Transparent render queue, so these draw after opaque geometry.
            m.renderQueue = 3000;
        }
        catch { }
        return m;
    }
    /// <summary>
    /// Built once on first use and then shared by every placed piece. A change to this material
    /// shows on all glass at once.
    /// </summary>
    static Material Glass => _glass ??= Clear(Models.Mat("cf_glass", new(0.75f, 0.86f, 0.9f, 0.18f), 0.1f, 0.95f));
    // see-through water with a faint glow of its own
    static Material Water => _water ??= Clear(Models.Mat("cf_water", new(0.6f, 0.8f, 0.92f, 0.55f), 0.05f, 0.95f,
        new Color(0.04f, 0.07f, 0.09f)));
    /// <summary>
    /// Lit versions that are swapped in while something is on. Each Piece keeps its own original
    /// material so it can switch back.
    /// </summary>
    static Material? _ledOn, _burnerOn, _bulbOn;
    /// <summary>
    /// The LED material's emission values are above 1, so it glows brighter than its base colour.
    /// </summary>
    static Material LedOn => _ledOn ??= Models.Mat("cf_led_on", new(0.2f, 1f, 0.4f), 0f, 0.5f, new Color(0.6f, 3f, 1.2f));
    static Material BurnerOn => _burnerOn ??= Models.Mat("cf_burner_on", new(1f, 0.3f, 0.08f), 0f, 0.4f, new Color(4f, 0.9f, 0.2f));
    static Material BulbOn => _bulbOn ??= Models.Mat("cf_bulb_on", new(1f, 0.95f, 0.8f), 0f, 0.6f, new Color(5f, 4.2f, 2.8f));

    /// <summary>
    /// Loads the embedded glTF and sets up materials by mesh name. Later steps find parts by the
    /// same names, so the names in the model file matter here and in PieceFor.
    /// </summary>
    static GameObject Load(string file, string name)
    {
        // Each load makes a new GameObject. The models returned by the builders are new objects,
        // not shared ones.
        var go = GltfLoader.LoadEmbedded(file, Models.Root);
        go.name = "CF_" + name;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            switch (r.name)
            {
                case "Glass": r.sharedMaterial = Glass; break;
                // All four water-like mesh names share the one Water material, so they all show
                // the same tint and glow.
                case "Water" or "Stream" or "Spray" or "Spray2":
                    // water meshes: see-through and casting no shadow
                    r.sharedMaterial = Water; r.shadowCastingMode = ShadowCastingMode.Off;
                    // Stream and spray meshes always start hidden. A mesh named Water starts
                    // hidden only in the bathtub, which begins empty; in the toilet, for example,
                    // the water shows from the start.
                    if (r.name != "Water" || file == "Cozy_Bathtub.glb") r.enabled = false; // showing only while it runs
                    break;
            }
        }
        return go;
    }

    // a flat thing that should not lie flat, but should not need two new models
    // for it either: tip it toward the camera
    static GameObject Tilted(string file, string name, float pitch, float yaw = 0)
    {
        // The holder stays upright and only the child model is rotated. Whatever uses the icon
        // sees an unrotated root.
        var holder = new GameObject("CF_" + name);
        // Passing false to SetParent keeps the model's local position. It sits at the holder's
        // origin before the tilt is applied.
        var go = Load(file, name + "Model"); go.transform.SetParent(holder.transform, false);
        go.transform.localRotation = Quaternion.Euler(pitch, yaw, 0);
        return holder;
    }

    // --- collision ------------------------------------------------------------

    static void Box(GameObject go, float x, float y, float z, float sx, float sy, float sz)
    {
        // The centre and size are in the model's local space, so the collider turns and moves with
        // the placed piece. Each call adds one more box, so a piece can be made of several.
        var b = go.AddComponent<BoxCollider>();
        b.center = new(x, y, z); b.size = new(sx, sy, sz);
    }
    /// <summary>
    /// The same six numbers as Box, passed to Models.NavBlock as a centre and a size.
    /// </summary>
    static void Nav(GameObject go, float x, float y, float z, float sx, float sy, float sz)
        => Models.NavBlock(go, new(x, y, z), new(sx, sy, sz));

    // --- each room ------------------------------------------------------------

    static GameObject Toilet()
    {
        // Two boxes: the bowl and seat, and the tank behind at +z. TryUse uses that tank region,
        // above a height of 0.42 and past z 0.13, to choose Flush over Sit.
        var go = Load("Cozy_Toilet.glb", "Toilet");
        Box(go, 0, 0.22f, -0.09f, 0.38f, 0.44f, 0.5f);
        Box(go, 0, 0.6f, 0.245f, 0.44f, 0.4f, 0.2f);
        Nav(go, 0, 0.4f, 0f, 0.45f, 0.8f, 0.7f);
        return go;
    }

    /// <summary>
    /// The tub is a floor slab with four thin walls rather than one solid block, so its inside
    /// stays open for the bath seat set up in SetUpSeats.
    /// </summary>
    static GameObject Bathtub()
    {
        // Side walls: z ±0.36 with a depth of 0.06. End walls: x ±0.79 with a width of 0.06.
        // Together they enclose the 1.4 by 0.55 floor.
        var go = Load("Cozy_Bathtub.glb", "Bathtub");
        Box(go, 0, 0.11f, 0f, 1.4f, 0.22f, 0.55f);
        Box(go, 0, 0.42f, -0.36f, 1.6f, 0.42f, 0.06f);
        Box(go, 0, 0.42f, 0.36f, 1.6f, 0.42f, 0.06f);
        Box(go, -0.79f, 0.42f, 0, 0.06f, 0.42f, 0.66f);
        Box(go, 0.79f, 0.42f, 0, 0.06f, 0.42f, 0.66f);
        Nav(go, 0, 0.35f, 0f, 1.7f, 0.7f, 0.8f);
        return go;
    }

    /// <summary>
    /// A floor plate, a back wall at +z, a left wall, a thin right glass panel, and a front panel
    /// at x -0.3 that is 0.6 wide. That front panel covers x -0.6 to 0, leaving x 0 to 0.6 open as
    /// the way in.
    /// </summary>
    static GameObject Shower()
    {
        var go = Load("Cozy_Shower.glb", "Shower");
        Box(go, 0, 0.03f, 0f, 1.2f, 0.06f, 1f);
        Box(go, 0, 1.05f, 0.48f, 1.2f, 2.1f, 0.04f);
        Box(go, -0.58f, 1.05f, 0f, 0.04f, 2.1f, 1f);
        Box(go, 0.595f, 1.06f, 0f, 0.02f, 2f, 1f);
        Box(go, -0.3f, 1.06f, -0.495f, 0.6f, 2f, 0.02f);
        Nav(go, 0, 1f, 0f, 1.2f, 2f, 1f);
        return go;
    }

    /// <summary>
    /// The cabinet, the mirror set back at +z, and a small box for the basin on the top.
    /// </summary>
    static GameObject Vanity()
    {
        var go = Load("Cozy_Vanity.glb", "Vanity");
        Box(go, 0, 0.445f, 0f, 0.94f, 0.89f, 0.53f);
        Box(go, 0, 1.4f, 0.235f, 0.9f, 1f, 0.06f);
        Box(go, 0, 0.95f, -0.03f, 0.42f, 0.12f, 0.34f);
        Nav(go, 0, 0.5f, 0f, 0.95f, 1f, 0.55f);
        return go;
    }

    static GameObject TowelRack()
    {
        // Colliders only, no Nav block, the same as the bath mat, hamper, nightstand and wall
        // cabinet.
        var go = Load("Cozy_TowelRack.glb", "TowelRack");
        Box(go, 0, 0.44f, 0.03f, 0.66f, 0.88f, 0.32f);
        return go;
    }
    static GameObject BathMat()
    {
        var go = Load("Cozy_BathMat.glb", "BathMat");
        Box(go, 0, 0.01f, 0f, 0.8f, 0.02f, 0.5f);
        return go;
    }
    static GameObject Hamper()
    {
        var go = Load("Cozy_Hamper.glb", "Hamper");
        Box(go, 0, 0.33f, 0f, 0.5f, 0.66f, 0.4f);
        return go;
    }
    static GameObject Laundry()
    {
        // The collider and the nav block are the same size, covering the washer and dryer
        // together. Each half is about 0.61 wide, matching the ±0.31 offsets used in StepLaundry.
        var go = Load("Cozy_Laundry.glb", "Laundry");
        Box(go, 0, 0.43f, 0f, 1.22f, 0.86f, 0.64f);
        Nav(go, 0, 0.43f, 0f, 1.22f, 0.86f, 0.64f);
        return go;
    }
    static GameObject BathShelf()
    {
        var go = Load("Cozy_BathShelf.glb", "BathShelf");
        Box(go, 0, 0.75f, 0f, 0.62f, 1.5f, 0.32f);
        Nav(go, 0, 0.75f, 0f, 0.62f, 1.5f, 0.32f);
        return go;
    }

    static GameObject Fridge()
    {
        var go = Load("Cozy_Fridge.glb", "Fridge");
        // Nav and Box use the same size. The door swing in Step only turns the door mesh; the
        // collider does not change.
        Box(go, 0, 0.9f, -0.02f, 0.78f, 1.8f, 0.78f);
        Nav(go, 0, 0.9f, -0.02f, 0.78f, 1.8f, 0.78f);
        return go;
    }

    static GameObject Stove()
    {
        var go = Load("Cozy_Stove.glb", "Stove");
        // The second box is a thin panel at the back above the cooktop.
        Box(go, 0, 0.46f, 0f, 0.78f, 0.93f, 0.68f);
        Box(go, 0, 1f, 0.31f, 0.78f, 0.16f, 0.05f);
        Nav(go, 0, 0.46f, 0f, 0.78f, 0.93f, 0.68f);
        return go;
    }

    static GameObject Counter()
    {
        var go = Load("Cozy_Counter.glb", "Counter");
        // The counter and the sink share the same footprint, so they line up when placed side by
        // side.
        Box(go, 0, 0.46f, 0f, 1.22f, 0.92f, 0.64f);
        Nav(go, 0, 0.46f, 0f, 1.22f, 0.92f, 0.64f);
        return go;
    }
    static GameObject KitchenSink()
    {
        var go = Load("Cozy_KitchenSink.glb", "KitchenSink");
        Box(go, 0, 0.46f, 0f, 1.22f, 0.92f, 0.64f);
        Nav(go, 0, 0.46f, 0f, 1.22f, 0.92f, 0.64f);
        return go;
    }
    static GameObject Island()
    {
        var go = Load("Cozy_Island.glb", "Island");
        // The island body, then a wider top that overhangs toward -z, where the stools are.
        Box(go, 0, 0.44f, 0.1f, 1.4f, 0.88f, 0.6f);
        Box(go, 0, 0.9f, 0.05f, 1.5f, 0.04f, 0.9f);
        // the two stools under the overhang
        foreach (var sx in new[] { -0.38f, 0.38f })
            Box(go, sx, 0.33f, -0.72f, 0.36f, 0.67f, 0.36f);
        // The nav block reaches from about z -0.85 to 0.55, covering the stools as well as the
        // island.
        Nav(go, 0, 0.45f, -0.15f, 1.5f, 0.9f, 1.4f);
        return go;
    }
    static GameObject WallCabinet()
    {
        // The box runs from y -0.35 to 0.35 around the placed point, and from z 0 to 0.34 out from
        // the wall.
        var go = Load("Cozy_WallCabinet.glb", "WallCabinet");
        Box(go, 0, 0, 0.17f, 1.2f, 0.7f, 0.34f); // standing on a wall, nothing underneath to lean on
        return go;
    }
    static GameObject Nightstand()
    {
        var go = Load("Cozy_Nightstand.glb", "Nightstand");
        Box(go, 0, 0.3f, 0f, 0.52f, 0.6f, 0.42f);
        // A small extra box on top of the nightstand, off to one side.
        Box(go, 0.12f, 0.65f, -0.02f, 0.17f, 0.09f, 0.08f);
        return go;
    }
    static GameObject Dresser()
    {
        var go = Load("Cozy_Dresser.glb", "Dresser");
        Box(go, 0, 0.42f, 0f, 1.22f, 0.84f, 0.5f);
        // The mirror panel above the dresser, set back at +z.
        Box(go, 0, 1.27f, 0.17f, 0.66f, 0.66f, 0.04f);
        Nav(go, 0, 0.42f, 0f, 1.22f, 0.84f, 0.5f);
        return go;
    }
    static GameObject Wardrobe()
    {
        var go = Load("Cozy_Wardrobe.glb", "Wardrobe");
        Box(go, 0, 1.02f, 0f, 1f, 2.04f, 0.64f);
        Nav(go, 0, 1f, 0f, 1f, 2f, 0.64f);
        return go;
    }
    static GameObject TwinBed()
    {
        var go = Load("Cozy_TwinBed.glb", "TwinBed");
        // The mattress and frame over the full 2.04 length, plus a tall headboard panel at the +z
        // end.
        Box(go, 0, 0.3f, 0f, 1f, 0.6f, 2.04f);
        Box(go, 0, 0.55f, 1f, 1f, 1.1f, 0.06f);
        Nav(go, 0, 0.4f, 0f, 1f, 0.8f, 2.04f);
        return go;
    }
    static GameObject Bistro()
    {
        var go = Load("Cozy_Bistro.glb", "Bistro");
        // The table stem and top, then each chair as a seat box at x ±0.6 with a back panel
        // farther out at ±0.78. The seats therefore face the table, as SetUpSeats expects.
        Box(go, 0, 0.37f, 0f, 0.3f, 0.74f, 0.3f);
        Box(go, 0, 0.735f, 0f, 0.78f, 0.04f, 0.78f);
        foreach (var sx in new[] { -1f, 1f })
        {
            // sx is -1 or 1, so one loop builds both chairs as mirror images.
            Box(go, sx * 0.6f, 0.235f, 0, 0.42f, 0.47f, 0.42f);
            Box(go, sx * 0.78f, 0.7f, 0, 0.06f, 0.5f, 0.36f);
        }
        Nav(go, 0, 0.4f, 0f, 1.6f, 0.8f, 0.8f);
        return go;
    }
    static GameObject Sideboard()
    {
        var go = Load("Cozy_Sideboard.glb", "Sideboard");
        Box(go, 0, 0.4f, 0f, 1.6f, 0.8f, 0.45f);
        Nav(go, 0, 0.4f, 0f, 1.6f, 0.8f, 0.45f);
        return go;
    }
    static GameObject Sectional()
    {
        var go = Load("Cozy_Sectional.glb", "Sectional");
        // backrest along +z, the chaise reaching forward on the -x side
        Box(go, 0, 0.23f, 0.5875f, 2.6f, 0.46f, 0.95f);    // main cushions
        // The chaise runs from z -1.06 to 0.12, forward of the main cushions, which start at 0.11.
        Box(go, -0.85f, 0.23f, -0.4725f, 0.9f, 0.46f, 1.18f); // chaise
        Box(go, 0, 0.6f, 0.9675f, 2.6f, 0.55f, 0.2f);      // backrest
        Box(go, 1.21f, 0.53f, 0.5875f, 0.18f, 0.15f, 0.95f); // arms
        // The arm on the -x side is 2.12 long, so it runs along both the main cushions and the
        // chaise. The +x arm covers only the main cushions.
        Box(go, -1.21f, 0.53f, -0.0025f, 0.18f, 0.15f, 2.12f);
        // A 2.13 depth covers the chaise front at about -1.06 through the backrest edge at about
        // 1.07.
        Nav(go, 0, 0.4f, 0f, 2.6f, 0.8f, 2.13f);
        return go;
    }
    static GameObject Loveseat()
    {
        var go = Load("Cozy_Loveseat.glb", "Loveseat");
        // The seat block, a backrest set back at +z, and two arms at x ±0.68 made by the loop.
        Box(go, 0, 0.23f, 0.02f, 1.5f, 0.46f, 0.86f);
        Box(go, 0, 0.6f, 0.34f, 1.22f, 0.52f, 0.2f);
        foreach (var sx in new[] { -1f, 1f }) Box(go, sx * 0.68f, 0.52f, 0.02f, 0.16f, 0.16f, 0.86f);
        Nav(go, 0, 0.4f, 0.02f, 1.5f, 0.8f, 0.9f);
        return go;
    }
    static GameObject Recliner()
    {
        var go = Load("Cozy_Recliner.glb", "Recliner");
        // The seat and the back box. The footrest and back that Step animates have no colliders of
        // their own.
        Box(go, 0, 0.245f, 0f, 0.9f, 0.49f, 0.86f);
        Box(go, 0, 0.72f, 0.33f, 0.62f, 0.62f, 0.22f);
        Nav(go, 0, 0.4f, 0f, 0.9f, 0.8f, 0.9f);
        return go;
    }

    // --- who may sit where, and which way they end up facing -------------------

    static void SetUpSeats()
    {
        // Each Seats call takes three arrays of the same length, matched by index: the seat point,
        // the facing direction, and a point near floor level out in front of that seat. All of
        // them are in the piece's local space.
        var back = Vector3.back;
        // The toilet seat faces -z, away from the tank at +z, with its floor point 0.8 in front.
        Seats(ToiletId, new[] { new Vector3(0, 0.46f, -0.14f) }, new[] { back }, new[] { new Vector3(0, 0.05f, -0.8f) });
        // A single seat inside the tub toward the -x end, facing +x toward the tap end, which
        // TryUse treats as x above 0.5.
        Seats(BathtubId, new[] { new Vector3(-0.3f, 0.24f, 0) }, new[] { Vector3.right }, new[] { new Vector3(-0.3f, 0.05f, -0.85f) });
        // Stool points match the stool colliders at x ±0.38, z -0.72. Both face +z toward the
        // island.
        Seats(IslandId, new[] { new Vector3(-0.38f, 0.69f, -0.72f), new Vector3(0.38f, 0.69f, -0.72f) },
            new[] { Vector3.forward, Vector3.forward }, new[] { new Vector3(-0.38f, 0.05f, -1.25f), new Vector3(0.38f, 0.05f, -1.25f) });
        // The chairs at x ±0.6 face each other across the table, so the left chair faces right and
        // the right chair faces left.
        Seats(BistroId, new[] { new Vector3(-0.6f, 0.49f, 0f), new Vector3(0.6f, 0.49f, 0f) },
            new[] { Vector3.right, Vector3.left }, new[] { new Vector3(-1.05f, 0.05f, 0f), new Vector3(1.05f, 0.05f, 0f) });
        // The first seat is on the chaise side, so its floor point is at z -1.45, past the chaise
        // front. The other two step out only to -0.45.
        Seats(SectionalId, new[] { new Vector3(-0.765f, 0.47f, 0.5f), new Vector3(-0.02f, 0.47f, 0.5f), new Vector3(0.74f, 0.47f, 0.5f) },
            new[] { back, back, back }, new[] { new Vector3(-0.765f, 0.05f, -1.45f), new Vector3(-0.02f, 0.05f, -0.45f), new Vector3(0.74f, 0.05f, -0.45f) });
        Seats(LoveseatId, new[] { new Vector3(-0.3f, 0.46f, -0.06f), new Vector3(0.3f, 0.46f, -0.06f) },
            new[] { back, back }, new[] { new Vector3(-0.3f, 0.05f, -0.9f), new Vector3(0.3f, 0.05f, -0.9f) });
        Seats(ReclinerId, new[] { new Vector3(0, 0.5f, -0.06f) }, new[] { back }, new[] { new Vector3(0, 0.05f, -1.05f) });
    }

    /// <summary>
    /// Replaces any earlier set for the id. Calling it again for the same piece does not add seats.
    /// </summary>
    static void Seats(string id, Vector3[] seats, Vector3[] faces, Vector3[] steps)
        => Cozy.MoreSeats[id] = new Cozy.SeatSet { Seats = seats, Faces = faces, Steps = steps };

    // --- using things ---------------------------------------------------------

    sealed class Piece
    {
        /// <summary>
        /// The placement record this state belongs to. PieceFor fills this and Go and Id, and uses
        /// them as its cache check.
        /// </summary>
        public Placed P = null!;
        public GameObject Go = null!;
        public string Id = null!;
        /// <summary>
        /// Moving parts found by name in PieceFor. Each one is null when the model has no part with
        /// that name, and Step skips null parts.
        /// </summary>
        public Transform? Water, Door, DoorL, DoorR, Drum, DrumDry, Back, Foot, Flame;
        public Renderer? WaterR, Stream, Spray, Spray2, Burner, Led, LedDry, Bulb, FlameR;
        /// <summary>
        /// The materials the lit parts had when first found. They are restored when the part turns
        /// off.
        /// </summary>
        public Material? LedOff, LedDryOff, BurnerOff, BulbOff;
        /// <summary>
        /// Rest position and scales captured once. Animations are applied relative to these, so
        /// repeated frames never build up drift.
        /// </summary>
        public Vector3 WaterPos, WaterScale, StreamScale, FlameScale;
        public Quaternion DoorRot, DoorLRot, DoorRRot, DrumRot, DrumDryRot, BackRot, FootRot;
        /// <summary>
        /// Tap and On are switches. Draining and Open are states changed through TryUse. Lit
        /// records the last bulb state so the material is only swapped when it changes.
        /// </summary>
        public bool Tap, On, Draining, Open, Lit;
        /// <summary>
        /// Level and OpenK run from 0 to 1. WashLeft and DryLeft count down in seconds. The two
        /// angles build up the drum turns in degrees.
        /// </summary>
        public float Level, OpenK, Recline, OnSince, WashLeft, DryLeft, WashAngle, DryAngle;
        public AudioSource? Loop, Loop2;
        public Light? Light;
        /// <summary>
        /// Below 0 means the kettle has not whistled since the stove was last switched.
        /// </summary>
        public float Whistled = -1f;
        /// <summary>
        /// Starts far in the past, so the first flush is not blocked by the 3.5 second wait in
        /// Flush and the toilet water is not dipped at the start.
        /// </summary>
        public float FlushAt = -100f;
    }

    /// <summary>
    /// Returns the cached record for this GameObject when one exists and its object is still alive.
    /// Otherwise it builds a new record by scanning every child transform, including inactive ones,
    /// for known part names.
    /// </summary>
    static Piece PieceFor(Placed? p)
    {
        // Returns null, despite the non-null return type, when there is no placement or object.
        // Callers in Update and DevActivate check for that.
        if (p?.Go == null) return null!;
        var key = p.Go.GetInstanceID();
        // Pieces is keyed by instance ID. A destroyed object fails the Go check and gets a fresh
        // record, which loses the old state.
        if (Pieces.TryGetValue(key, out var pc) && pc.Go != null) return pc;
        pc = new Piece { P = p, Go = p.Go, Id = p.Spec!.Id! };
        foreach (var t in p.Go.GetComponentsInChildren<Transform>(true))
        {
            switch (t.name)
            {
                case "Water":
                    // The bath and toilet water: kept as a transform to move, and as a renderer to
                    // show or hide.
                    pc.Water = t; pc.WaterR = t.GetComponent<Renderer>();
                    pc.WaterPos = t.localPosition; pc.WaterScale = t.localScale; break;
                case "Stream": pc.Stream = t.GetComponent<Renderer>(); pc.StreamScale = t.localScale; break;
                case "Spray": pc.Spray = t.GetComponent<Renderer>(); break;
                case "Spray2": pc.Spray2 = t.GetComponent<Renderer>(); break;
                case "Door": pc.Door = t; pc.DoorRot = t.localRotation; break;
                case "DoorL": pc.DoorL = t; pc.DoorLRot = t.localRotation; break;
                case "DoorR": pc.DoorR = t; pc.DoorRRot = t.localRotation; break;
                case "Drum": pc.Drum = t; pc.DrumRot = t.localRotation; break;
                case "DrumDry": pc.DrumDry = t; pc.DrumDryRot = t.localRotation; break;
                // Recliner parts: the tilt in Step is multiplied onto these rest rotations.
                case "Back": pc.Back = t; pc.BackRot = t.localRotation; break;
                case "Footrest": pc.Foot = t; pc.FootRot = t.localRotation; break;
                // The material found first is kept as the off look before anything can swap it.
                case "Burner": pc.Burner = t.GetComponent<Renderer>(); pc.BurnerOff = pc.Burner?.sharedMaterial; break;
                case "Led": pc.Led = t.GetComponent<Renderer>(); pc.LedOff = pc.Led?.sharedMaterial; break;
                case "LedDry": pc.LedDry = t.GetComponent<Renderer>(); pc.LedDryOff = pc.LedDry?.sharedMaterial; break;
                case "Bulb": pc.Bulb = t.GetComponent<Renderer>(); pc.BulbOff = pc.Bulb?.sharedMaterial; break;
                case "Flame": pc.Flame = t; pc.FlameR = t.GetComponent<Renderer>(); pc.FlameScale = t.localScale; break;
                // Each model's clock renderer is handed to Clocks, with a flag for whether it
                // belongs to the stove. This happens again whenever a record is rebuilt.
                case "Clock": Clocks.Add(t.GetComponent<Renderer>(), pc.Id == StoveId); break;
            }
        }
        Pieces[key] = pc;
        return pc;
    }

    // the things that use styling beyond the generic placement hint. The caller keeps
    // whatever hint to say when there is nothing more specific to offer
    public static bool TryUse(Placed? p, RaycastHit hit, out string? hint)
    {
        // Returns false only for things that are not from this set, or have no spec or object, so
        // the caller keeps its own hint. For every id here it returns true with a hint set.
        hint = null;
        if (p?.Spec == null || !Is(p.Spec.Id) || p.Go == null) return false;
        // The hint text shows the view key in brackets. The same key's press, read just below,
        // triggers the action.
        var key = $"[{Core.ViewKey}]";
        var pickup = "    [Hold Right Click] Pick up";
        var pressed = InputUtil.Down(Core.ViewKey);
        string? act = null; Action? go = null;
        var id = p.Spec.Id;
        // The hit point in the piece's own space, so checks like "tap end" or "washer side" keep
        // working however the piece is turned.
        var local = p.Go.transform.InverseTransformPoint(hit.point);
        // Built or fetched before the switch, so each action below closes over this one record.
        var pc = PieceFor(p);
        switch (id)
        {
            case ToiletId:
                // Only a hit high up and toward the back lands on the tank. For example, a point
                // at y 0.6 and z 0.25 flushes, and one at y 0.45 and z 0 sits down.
                if (local.z > 0.13f && local.y > 0.42f)
                { act = "Flush"; go = () => Flush(pc); }
                else { act = "Sit down"; go = () => Cozy.SitNear(p, hit.point); }
                break;
            case BathtubId:
                if (local.x > 0.5f)
                {
                    // The checks go in order: a running tap comes first, then draining, then any
                    // water above 0.02 offers the plug, and only an empty tub offers to run a
                    // bath.
                    if (pc.Tap) { act = "Turn off the tap"; go = () => pc.Tap = false; }
                    else if (pc.Draining) { act = "The bath is draining..."; go = null; }
                    else if (pc.Level > 0.02f) { act = "Pull the plug"; go = () => { pc.Draining = true; RoomSound.At(hit.point, RoomSound.Thud, 0.25f); }; }
                    else { act = "Run a bath"; go = () => pc.Tap = true; }
                }
                else { act = "Get in the bath"; go = () => Cozy.SitNear(p, hit.point); }
                break;
            case ShowerId:
                act = pc.On ? "Turn off the shower" : "Turn on the shower";
                go = () => pc.On = !pc.On;
                break;
            case VanityId or SinkId:
                act = pc.Tap ? "Turn off the tap" : "Turn on the tap";
                go = () => pc.Tap = !pc.Tap;
                break;
            case LaundryId:
                // The washer is the -x half and the dryer the +x half. Pressing stops a running
                // machine by zeroing its time, or starts it at 45 seconds.
                if (local.x < 0) { act = pc.WashLeft > 0 ? "Stop the wash (" + Left(pc.WashLeft) + " left)" : "Start a wash"; go = () => { pc.WashLeft = pc.WashLeft > 0 ? 0 : 45; RoomSound.At(hit.point, RoomSound.Clunk, 0.3f); }; }
                else { act = pc.DryLeft > 0 ? "Stop the dryer (" + Left(pc.DryLeft) + " left)" : "Start the dryer"; go = () => { pc.DryLeft = pc.DryLeft > 0 ? 0 : 45; RoomSound.At(hit.point, RoomSound.Clunk, 0.3f); }; }
                break;
            case FridgeId:
                act = pc.Open ? "Close the fridge" : "Open the fridge";
                go = () => { pc.Open = !pc.Open; RoomSound.At(hit.point, pc.Open ? RoomSound.FridgeOpen : RoomSound.FridgeShut, 0.6f); };
                break;
            case StoveId:
                act = pc.On ? "Turn off the stove" : "Turn on the stove";
                // Every toggle restarts OnSince, which resets the heat ramp, and clears Whistled
                // so the kettle may whistle again after the next 12 seconds.
                go = () => { pc.On = !pc.On; pc.OnSince = Time.unscaledTime; pc.Whistled = -1; if (pc.On) RoomSound.At(hit.point, RoomSound.Ignite, 0.5f); };
                break;
            case WardrobeId:
                act = pc.Open ? "Close the wardrobe" : "Open the wardrobe";
                go = () => { pc.Open = !pc.Open; RoomSound.At(hit.point, pc.Open ? RoomSound.Creak : RoomSound.Thud, 0.5f); };
                break;
            case TwinBedId:
                // same rules as the game's own bed
                var why = Cozy.SleepBlocked();
                // SleepBlocked returns null when sleeping is allowed. Otherwise its reason becomes
                // the hint, with no key shown, and nothing can be pressed.
                if (why == null) { act = "Sleep"; go = Cozy.Sleep; }
                else { hint = "Twin bed    " + why + pickup; return true; }
                break;
            case IslandId: act = "Sit at the island"; go = () => Cozy.SitNear(p, hit.point); break;
            case BistroId: act = "Sit at the table"; go = () => Cozy.SitNear(p, hit.point); break;
            case SectionalId: act = "Sit on the sofa"; go = () => Cozy.SitNear(p, hit.point); break;
            case LoveseatId: act = "Sit on the loveseat"; go = () => Cozy.SitNear(p, hit.point); break;
            case ReclinerId: act = "Sit in the recliner"; go = () => Cozy.SitNear(p, hit.point); break;
        }
        // Pieces with no case, such as the towel rack or dresser, just show their name and the
        // pick-up hint.
        if (act == null) { hint = p.Spec.Name + pickup; return true; }
        // The key prompt is shown only when there is something to do. Status-only text like "The
        // bath is draining..." is shown without it.
        hint = go != null ? key + " " + act + pickup : act + pickup;
        if (pressed && go != null)
        {
            // The sound system is set up before the action, because several actions play a sound.
            // An exception is logged with the piece name rather than thrown to the caller.
            try { RoomSound.Ensure(); go(); }
            catch (Exception e) { Kit.Log?.Warning(p.Spec.Name + ": " + e.Message); }
        }
        return true;
    }

    /// <summary>
    /// Formats seconds as minutes:seconds, rounding up so a timer never shows 0:00 while still
    /// running. For example, 44.2 becomes 45, shown as 0:45, and 61 is shown as 1:01.
    /// </summary>
    static string Left(float s)
    {
        var sec = Mathf.CeilToInt(s);
        return $"{sec / 60}:{sec % 60:00}";
    }

    static void Flush(Piece pc)
    {
        // A second flush within 3.5 seconds of the last is ignored. This is slightly longer than
        // the 3.4 second water dip in Step.
        if (Time.unscaledTime - pc.FlushAt < 3.5f) return;
        pc.FlushAt = Time.unscaledTime;
        // The sound plays from a point turned into world space from the toilet's own coordinates,
        // above the centre and toward the tank.
        RoomSound.At(pc.Go.transform.TransformPoint(new(0, 0.5f, 0.1f)), RoomSound.Flush, 0.7f);
    }

    // --- the day going on outside ---------------------------------------------

    static readonly Dictionary<int, Piece> Pieces = new();
    /// <summary>
    /// The records that need a Step call each frame. This list is rebuilt only when
    /// Placement.Version changes.
    /// </summary>
    static readonly List<Piece> Live = new();
    /// <summary>
    /// -1 does not match any version, so the first Update after start or Reset rebuilds the list.
    /// </summary>
    static int _version = -1;
    static bool _night, _nightKnown;
    /// <summary>
    /// The next unscaled time at which the night flag is read again.
    /// </summary>
    static float _nextNight;

    /// <summary>
    /// Each call reads night at most once every two seconds, rebuilds the watched list if placement
    /// changed, updates clocks, and then steps every watched piece.
    /// </summary>
    public static void Update()
    {
        var now = Time.unscaledTime;
        // Capped at 0.1 seconds, so a long stall moves fills, doors and timers by at most one
        // tenth of a second instead of jumping.
        var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        if (now >= _nextNight)
        {
            _nextNight = now + 2;
            bool night;
            // If the game's time manager throws, it counts as day, so night lights stay off.
            try { night = S1API.GameTime.TimeManager.IsNight; } catch { night = false; }
            // This sets _night to the value just read, and marks the value as known.
            if (!_nightKnown || night != _night) { _night = night; _nightKnown = true; }
        }
        // whenever placement changes, rebuild the list of pieces that need watching
        // and look at nothing else
        if (_version != Placement.Version)
        {
            _version = Placement.Version;
            Live.Clear();
            // Instance IDs of pieces still placed. Records not in this set, or whose object is
            // gone, are dropped below.
            var seen = new HashSet<int>();
            foreach (var p in Placement.All)
            {
                if (p?.Go == null || p.Spec == null || !Is(p.Spec.Id)) continue;
                var pc = PieceFor(p);
                if (pc == null) continue;
                seen.Add(p.Go.GetInstanceID());
                // Only pieces that animate, light up or make sound go into Live. Every other piece
                // still gets a record here, so its clock is registered.
                if (NeedsFrames(pc.Id)) Live.Add(pc);
            }
            var gone = new List<int>();
            // The IDs are collected first and removed afterwards, because a dictionary cannot be
            // changed while it is being looped over.
            foreach (var kv in Pieces) if (!seen.Contains(kv.Key) || kv.Value.Go == null) gone.Add(kv.Key);
            foreach (var g in gone) Pieces.Remove(g);
            Clocks.Prune();
        }
        // close enough to matter for sound and flicker; everything else still moves
        var cam = Vector3.zero;
        // If there is no local player, or reading one fails, the origin is used instead, so
        // nearness is then measured from the origin.
        try { var pl = Il2CppScheduleOne.PlayerScripts.Player.Local; if (pl != null) cam = pl.transform.position; }
        catch { }
        Clocks.Update();
        foreach (var pc in Live)
        {
            if (pc.Go == null) continue;
            // 2025 is 45 squared, so the distance is compared without a square root.
            var near = (pc.Go.transform.position - cam).sqrMagnitude < 2025f; // 45 m
            try { Step(pc, now, dt, near); }
            catch (Exception e) { if (Time.frameCount % 600 == 0) Kit.Log?.Warning(pc.P?.Spec?.Name + ": " + e.Message); }
        }
    }

    /// <summary>
    /// The pieces that change over time. The nightstand clock is not here because Clocks.Update
    /// handles it.
    /// </summary>
    static bool NeedsFrames(string? id) => id is ToiletId or ShowerId or VanityId or FridgeId or BistroId or BathtubId or
        LaundryId or SinkId or StoveId or WardrobeId or ReclinerId or WallCabinetId;

    /// <summary>
    /// Moves one piece forward by dt, using the shared night flag. near limits looping sounds, the
    /// kettle whistle and the candle flicker to pieces within 45 m.
    /// </summary>
    static void Step(Piece pc, float now, float dt, bool near)
    {
        switch (pc.Id)
        {
            case ToiletId when pc.Water != null:
                // the water dips and comes back up after a flush
                var since = now - pc.FlushAt;
                // A half sine over 3.4 seconds: 0 at the flush, 0.03 lower at 1.7 seconds, back to
                // 0 at 3.4 seconds, and 0 outside that window.
                var dip = since >= 0 && since < 3.4f ? Mathf.Sin(Mathf.Clamp01(since / 3.4f) * Mathf.PI) * 0.03f : 0f;
                pc.Water.localPosition = pc.WaterPos + Vector3.down * dip;
                break;
            case BathtubId:
                // At 14 seconds per fill, one 0.1 second frame adds about 0.007. The tap turns
                // itself off once the tub is full.
                if (pc.Tap) { pc.Level = Mathf.Min(1, pc.Level + dt / FillSeconds); if (pc.Level >= 1) pc.Tap = false; }
                // Draining stops by itself at empty, after 8 seconds from full.
                if (pc.Draining) { pc.Level = Mathf.Max(0, pc.Level - dt / DrainSeconds); if (pc.Level <= 0) pc.Draining = false; }
                if (pc.Water != null)
                {
                    // Below 0.005 the water is hidden rather than drawn as a flat sheet at the
                    // bottom.
                    var showing = pc.Level > 0.005f;
                    if (pc.WaterR != null && pc.WaterR.enabled != showing) pc.WaterR.enabled = showing;
                    if (showing)
                    {
                        // The height moves from 0.235 when empty to the model's own water height
                        // when full. At a Level of 0.5, for example, it sits halfway, and the
                        // width scale k is 0.96.
                        var l = pc.WaterPos; l.y = Mathf.Lerp(0.235f, pc.WaterPos.y, pc.Level); pc.Water.localPosition = l;
                        var k = Mathf.Lerp(0.92f, 1f, pc.Level);
                        pc.Water.localScale = new(pc.WaterScale.x * k, pc.WaterScale.y, pc.WaterScale.z * k);
                    }
                }
                Stream(pc, pc.Tap, now);
                if (pc.Loop == null) pc.Loop = RoomSound.LoopOn(pc.Go, "CF_Loop", new(0.5f, 0.5f, 0));
                // The loop plays fill sound while the tap runs and drain sound while draining, and
                // nothing when far away or idle. The tap comes first when both are set.
                RoomSound.Loop(pc.Loop, near ? pc.Tap ? RoomSound.Fill : pc.Draining ? RoomSound.Drain : null : null, 0.5f);
                break;
            case ShowerId:
                if (pc.Spray != null && pc.Spray2 != null)
                {
                    // two spray meshes taking turns, so the water flickers
                    var t = pc.On && Mathf.FloorToInt(now * 16f) % 2 == 0;
                    if (pc.Spray.enabled != (pc.On && t)) pc.Spray.enabled = pc.On && t;
                    if (pc.Spray2.enabled != (pc.On && !t)) pc.Spray2.enabled = pc.On && !t;
                }
                if (pc.Loop == null) pc.Loop = RoomSound.LoopOn(pc.Go, "CF_Loop", new(0.1f, 1.2f, 0.12f));
                RoomSound.Loop(pc.Loop, pc.On && near ? RoomSound.Shower : null, 0.5f);
                break;
            case FridgeId:
                // 2.8 per second takes the door from shut to open in about 0.36 seconds. Reversing
                // partway continues from where it is.
                pc.OpenK = Mathf.MoveTowards(pc.OpenK, pc.Open ? 1 : 0, dt * 2.8f);
                // Opens up to 105 degrees about the door's vertical axis, eased so the swing
                // starts and ends slowly.
                if (pc.Door != null) pc.Door.localRotation = pc.DoorRot * Quaternion.Euler(0, 105 * Ease(pc.OpenK), 0);
                // on the shelves, for as long as the door stands open at all
                InnerLight(pc, pc.OpenK > 0.05f, new(0, 1.5f, 0), 1.6f, 1.3f, new(1f, 0.97f, 0.9f));
                break;
            case BistroId:
                if (pc.Flame != null && near)
                {
                    // Perlin noise seeded by the instance ID makes two tables flicker differently.
                    // The flame height stays between 85% and 100% of its rest height.
                    var k = 0.85f + 0.15f * Mathf.PerlinNoise(now * 6f, pc.Go.GetInstanceID() * 0.01f);
                    pc.Flame.localScale = new(pc.FlameScale.x, pc.FlameScale.y * k, pc.FlameScale.z);
                }
                // Lit only at night. The intensity wavers between 0.45 and 0.65.
                InnerLight(pc, _night, new(0, 0.95f, 0), 3f, 0.55f + 0.1f * Mathf.Sin(now * 9f), new(1f, 0.7f, 0.35f));
                break;
            case VanityId or SinkId:
                Stream(pc, pc.Tap, now);
                if (pc.Loop == null) pc.Loop = RoomSound.LoopOn(pc.Go, "CF_Loop", new(0, 1, 0));
                RoomSound.Loop(pc.Loop, pc.Tap && near ? RoomSound.Tap : null, 0.4f);
                // The sink shares the tap and sound code, but only the vanity has globe lights to
                // switch.
                if (pc.Id == VanityId) Lights(pc, _night, new(0, 1.9f, 0.1f), 4.5f, 1.1f);
                break;
            case WallCabinetId:
                // under the front edge, lighting the counter below
                Lights(pc, _night, new(0, -0.45f, 0.25f), 2.6f, 0.9f);
                break;
            case LaundryId:
                StepLaundry(pc, dt, near);
                break;
            case WardrobeId:
                // The same open/close easing as the fridge, slightly slower. The left and right
                // doors swing in opposite directions by 100 degrees.
                pc.OpenK = Mathf.MoveTowards(pc.OpenK, pc.Open ? 1 : 0, dt * 2.2f);
                if (pc.DoorL != null) pc.DoorL.localRotation = pc.DoorLRot * Quaternion.Euler(0, 100 * Ease(pc.OpenK), 0);
                if (pc.DoorR != null) pc.DoorR.localRotation = pc.DoorRRot * Quaternion.Euler(0, -100 * Ease(pc.OpenK), 0);
                break;
            case ReclinerId:
                // Reclines only while the player sits on this placement.
                var want = Cozy.SeatedOn == pc.P;
                // The clunk plays once, on the frame reclining begins from rest. After that frame
                // Recline is above 0.001, so it does not repeat.
                if (want && pc.Recline <= 0.001f) RoomSound.At(pc.Go.transform.position + Vector3.up * 0.4f, RoomSound.Clunk, 0.45f);
                // Takes half a second either way. Getting up brings the back and footrest back to
                // their rest angles.
                pc.Recline = Mathf.MoveTowards(pc.Recline, want ? 1 : 0, dt * 2f);
                var e = Ease(pc.Recline);
                if (pc.Back != null) pc.Back.localRotation = pc.BackRot * Quaternion.Euler(16 * e, 0, 0);
                if (pc.Foot != null) pc.Foot.localRotation = pc.FootRot * Quaternion.Euler(88 * e, 0, 0);
                break;
            case StoveId:
                var heat = 0f;
                // Heat rises from 0 to 1 over 2.5 seconds after switching on and stays 0 while
                // off. The burner starts glowing above 0.3, which is 0.75 seconds in.
                if (pc.On) heat = Mathf.Clamp01((now - pc.OnSince) / 2.5f);
                if (pc.Burner != null)
                {
                    // pc.BurnerOff may be null if the burner had no material. The swap only
                    // happens when the wanted material differs from the current one.
                    var mat = heat > 0.3f ? BurnerOn : pc.BurnerOff;
                    if (pc.Burner.sharedMaterial != mat) pc.Burner.sharedMaterial = mat;
                }
                InnerLight(pc, heat > 0.3f, new(0, 1.05f, -0.05f), 1.4f, 0.8f * heat, new(1f, 0.45f, 0.15f));
                // the kettle sings once, a while after the stove goes on, if somebody is near
                if (pc.On && pc.Whistled < 0 && now - pc.OnSince > 12f && near)
                {
                    pc.Whistled = now;
                    RoomSound.At(pc.Go.transform.TransformPoint(new(-0.19f, 1.1f, 0.16f)), RoomSound.Whistle, 0.55f);
                }
                break;
        }
    }

    /// <summary>
    /// Smoothstep: 0 stays 0, 1 stays 1, and 0.5 stays 0.5, but 0.25 becomes about 0.156. Motion
    /// therefore eases in and out.
    /// </summary>
    static float Ease(float k) => k * k * (3 - 2 * k);

    /// <summary>
    /// Shows or hides the water stream. While it runs, the stream's width and depth waver using
    /// time-based Perlin noise.
    /// </summary>
    static void Stream(Piece pc, bool on, float now)
    {
        if (pc.Stream == null) return;
        // The renderer is only changed when its state differs, so an unchanged tap makes no
        // renderer calls.
        if (pc.Stream.enabled != on) pc.Stream.enabled = on;
        if (!on) return;
        // the stream wavers a little in width
        var k = 0.85f + 0.3f * Mathf.PerlinNoise(now * 12f, 0.3f);
        // Only x and z are scaled, between 0.85 and 1.15 of the rest size. The stream's length
        // stays the same.
        pc.Stream.transform.localScale = new(pc.StreamScale.x * k, pc.StreamScale.y, pc.StreamScale.z * k);
    }

    /// <summary>
    /// Swaps the bulb material only when the lit state changes. It then hands the warm point light
    /// to InnerLight.
    /// </summary>
    static void Lights(Piece pc, bool on, Vector3 at, float range, float intensity)
    {
        if (pc.Bulb != null && pc.Lit != on) { pc.Lit = on; pc.Bulb.sharedMaterial = on ? BulbOn : pc.BulbOff; }
        InnerLight(pc, on, at, range, intensity, new(1f, 0.82f, 0.6f));
    }

    /// <summary>
    /// Each piece has at most one light, made on first need as a child at the given local point.
    /// Later calls move its settings but never its position.
    /// </summary>
    static void InnerLight(Piece pc, bool on, Vector3 at, float range, float intensity, Color c)
    {
        // Turning off only disables the light and keeps it, so turning on again reuses the same
        // object.
        if (!on) { if (pc.Light != null && pc.Light.enabled) pc.Light.enabled = false; return; }
        if (pc.Light == null)
        {
            var g = new GameObject("CF_Light"); g.transform.SetParent(pc.Go.transform, false); g.transform.localPosition = at;
            // A shadowless point light.
            pc.Light = g.AddComponent<Light>(); pc.Light.type = LightType.Point; pc.Light.shadows = LightShadows.None;
        }
        // Range, intensity and colour are set on every call, so flickering callers like the bistro
        // candle and the stove heat show their current values.
        pc.Light.range = range; pc.Light.intensity = intensity; pc.Light.color = c;
        if (!pc.Light.enabled) pc.Light.enabled = true;
    }

    // two machines: wash and dry. One press starts one of them; the drum turns
    // while it runs, and the machine beeps when it is done
    static void StepLaundry(Piece pc, float dt, bool near)
    {
        // The running flags are read before the countdown. Each machine therefore chimes exactly
        // once, on the frame its time reaches zero, and is idle from the next frame.
        var wash = pc.WashLeft > 0;
        var dry = pc.DryLeft > 0;
        if (wash)
        {
            pc.WashLeft -= dt;
            // f is the fraction of the wash done, from 0 at start to 1 at the end.
            var f = 1 - pc.WashLeft / WashSeconds;
            // a few turns around, back the other way, round again: near the end it
            // spins up fast one way
            var spin = f < 0.72f
                ? Mathf.FloorToInt(f * 45 / 4) % 2 == 0 ? 140f : -140f
                : 1000f * Mathf.Clamp01((f - 0.72f) * 8);
            pc.WashAngle += spin * dt;
            if (pc.Drum != null) pc.Drum.localRotation = pc.DrumRot * Quaternion.Euler(0, 0, pc.WashAngle);
            // The time is clamped at zero so the hint never shows a negative time. The chime plays
            // from the washer's front.
            if (pc.WashLeft <= 0) { pc.WashLeft = 0; RoomSound.At(pc.Go.transform.TransformPoint(new(-0.31f, 0.8f, -0.3f)), RoomSound.Chime, 0.5f); }
        }
        if (dry)
        {
            pc.DryLeft -= dt;
            // The dryer turns one way at a steady 230 degrees per second for its whole run.
            pc.DryAngle += 230f * dt;
            if (pc.DrumDry != null) pc.DrumDry.localRotation = pc.DrumDryRot * Quaternion.Euler(0, 0, pc.DryAngle);
            if (pc.DryLeft <= 0) { pc.DryLeft = 0; RoomSound.At(pc.Go.transform.TransformPoint(new(0.31f, 0.8f, -0.3f)), RoomSound.Chime, 0.5f); }
        }
        // Each LED is lit while its machine has time left and goes back to its own saved material
        // when done.
        if (pc.Led != null) { var m = pc.WashLeft > 0 ? LedOn : pc.LedOff; if (pc.Led.sharedMaterial != m) pc.Led.sharedMaterial = m; }
        if (pc.LedDry != null) { var m = pc.DryLeft > 0 ? LedOn : pc.LedDryOff; if (pc.LedDry.sharedMaterial != m) pc.LedDry.sharedMaterial = m; }
        if (pc.Loop == null) pc.Loop = RoomSound.LoopOn(pc.Go, "CF_Loop", new(-0.31f, 0.4f, 0));
        if (pc.Loop2 == null) pc.Loop2 = RoomSound.LoopOn(pc.Go, "CF_Loop2", new(0.31f, 0.4f, 0));
        // Spinning uses the same 72% point as the drum, so the sound changes to the spin loop at
        // the moment the drum speeds up.
        var spinning = pc.WashLeft > 0 && 1 - pc.WashLeft / WashSeconds >= 0.72f;
        RoomSound.Loop(pc.Loop, near && pc.WashLeft > 0 ? (spinning ? RoomSound.Spin : RoomSound.Wash) : null, 0.45f);
        // The dryer has its own loop on the +x side, so both machines can be heard at once.
        RoomSound.Loop(pc.Loop2, near && pc.DryLeft > 0 ? RoomSound.Dry : null, 0.4f);
    }

    /// <summary>
    /// Drops every record and the watched list, so the next Update rebuilds them from scratch and
    /// reads night again. Any running taps, washes or open doors are lost.
    /// </summary>
    public static void Reset()
    {
        Pieces.Clear(); Live.Clear(); _version = -1; _nightKnown = false;
        Clocks.Reset();
    }

    // --- development ----------------------------------------------------------

    // four rooms laid out around where you are standing, turned the way you were facing
    static readonly (string Id, float X, float Z, float Turn)[] BathroomSet =
    {
        (ShowerId, -2.9f, 1.5f, 0), (VanityId, -1.65f, 1.75f, 0), (ToiletId, -0.6f, 1.66f, 0),
        (BathtubId, 1.1f, 1.38f, 0), (BathMatId, 1f, 0.45f, 0), (TowelRackId, 2.75f, 1.55f, 12),
        (BathShelfId, 3.45f, 1.84f, 0), (LaundryId, -3.19f, -0.55f, -90), (HamperId, -3.22f, 0.45f, -70),
    };
    /// <summary>
    /// Each row is an id, an x/z offset in metres from the room centre in that room's turned frame,
    /// and an extra turn in degrees.
    /// </summary>
    static readonly (string Id, float X, float Z, float Turn)[] KitchenSet =
    {
        (FridgeId, -3.1f, 1.62f, 0), (CounterId, -2.08f, 1.69f, 0), (SinkId, -0.86f, 1.69f, 0),
        (StoveId, 0.15f, 1.67f, 0), (IslandId, -0.55f, -0.15f, 0), (WallCabinetId, 1.16f, 1.95f, 180),
    };
    static readonly (string Id, float X, float Z, float Turn)[] BedroomSet =
    {
        (TwinBedId, -1.25f, 0.97f, 0), (NightstandId, -0.38f, 1.78f, 0), (DresserId, 1.25f, 1.75f, 0),
        (WardrobeId, -3.19f, -0.3f, -90),
    };
    /// <summary>
    /// The four sets are used in this order by DevShowroom: ahead, right, behind, left.
    /// </summary>
    static readonly (string Id, float X, float Z, float Turn)[] LivingSet =
    {
        (SectionalId, -0.8f, 0.94f, 0), (ReclinerId, 1.35f, -0.25f, 70), (LoveseatId, -3.05f, -1f, -90),
        (SideboardId, 2.6f, 1.77f, 0), (BistroId, 2.55f, 0.65f, 0),
    };

    /// <summary>
    /// Lays out all four room sets around the local player. It counts the pieces
    /// Placement.PlaceFree accepts and logs that count. Any exception is logged instead of thrown.
    /// </summary>
    public static void DevShowroom()
    {
        try
        {
            var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if (p == null) return;
            // Flattened to the ground plane, so looking up or down does not tip the rooms.
            var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            // The compass heading in degrees, with 0 along +z, so rooms follow the way the player
            // faces.
            var heading = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            var rooms = new[] { BathroomSet, KitchenSet, BedroomSet, LivingSet };
            var laid = 0;
            for (var i = 0; i < rooms.Length; i++)
            {
                // one room each way: ahead, to the right, behind, to the left
                var rot = Quaternion.Euler(0, heading + 90f * i, 0);
                // Each room's centre is 5.5 m out from the player along its own turned direction.
                var centre = p.transform.position + rot * new Vector3(0f, 0f, 5.5f);
                foreach (var (id, dx, dz, t) in rooms[i])
                {
                    var spec = Catalog.Get(id);
                    // Ids that are not in the catalogue, or have no template, are skipped without
                    // counting.
                    if (spec?.Template == null) continue;
                    var pos = centre + rot * new Vector3(dx, 0f, dz);
                    // on the floor under the mark
                    if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var g, 6f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                        pos.y = g.point.y;
                    // Wall items go 1.85 m above the floor hit, about where the cabinets hang over
                    // counters.
                    if (spec.Kind == PlaceKind.Wall) pos.y += 1.85f;
                    if (Placement.PlaceFree(spec, pos, rot * Quaternion.Euler(0, t, 0)) != null) laid++;
                }
            }
            Kit.Log?.Msg($"Dev: {laid} pieces laid out as four rooms around you.");
        }
        catch (Exception e) { Kit.Log?.Warning("Dev showroom: " + e.Message); }
    }

    /// <summary>
    /// Each call flips every placed piece from this set between all-on and all-off. It then logs
    /// how many pieces there were, the clock count, the hour and the night flag.
    /// </summary>
    public static void DevActivate()
    {
        _devOn = !_devOn;
        RoomSound.Ensure();
        var n = 0;
        foreach (var p in Placement.All)
        {
            if (p?.Go == null || p.Spec == null || !Is(p.Spec.Id)) continue;
            var pc = PieceFor(p);
            if (pc == null) continue;
            n++;
            switch (pc.Id)
            {
                // Switching on starts the tap from whatever water is there. Switching off empties
                // the tub at once instead of draining it.
                case BathtubId: pc.Tap = _devOn; pc.Draining = false; if (!_devOn) pc.Level = 0; break;
                case ShowerId: pc.On = _devOn; break;
                case VanityId or SinkId: pc.Tap = _devOn; break;
                // Both machines restart with their full time, or stop at once.
                case LaundryId: pc.WashLeft = _devOn ? WashSeconds : 0; pc.DryLeft = _devOn ? DrySeconds : 0; break;
                case FridgeId or WardrobeId: pc.Open = _devOn; break;
                // As in TryUse, restarting OnSince and Whistled resets the heat ramp and allows
                // another whistle.
                case StoveId: pc.On = _devOn; pc.OnSince = Time.unscaledTime; pc.Whistled = -1; break;
                // Only a flush when switching on, and it still respects the 3.5 second wait in
                // Flush.
                case ToiletId: if (_devOn) Flush(pc); break;
            }
        }
        var hour = -1;
        // Stays -1 in the log if reading the game time throws.
        try { hour = S1API.GameTime.TimeManager.CurrentTime; } catch { }
        Kit.Log?.Msg($"Dev: {(_devOn ? "started" : "stopped")} everything on {n} pieces; {Clocks.Count} clock(s) at {hour}; night {_night}.");
    }
    /// <summary>
    /// The current dev on/off state, flipped at the start of DevActivate. Nothing else changes it.
    /// </summary>
    static bool _devOn;
}
