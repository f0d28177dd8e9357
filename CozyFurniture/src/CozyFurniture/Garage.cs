/*
 * Defines three red garage pieces, a tool chest, a floor jack and a stack of tires, as
 * ground-placed shop items whose models are built from Unity primitives at runtime. Specs wraps
 * each builder in an ItemSpec through Spec. Each builder makes a root under Models.Root and adds
 * collider-less primitives with Part and Wheel. It then adds one BoxCollider with Box, and a nav
 * block for the chest and tires, before Models.Combine merges the parts. DevGarage is a developer
 * helper that places the set in a row in front of the player and hangs car posters on the nearest
 * wall.
 */
using UnityEngine;
using ZenroLix;

namespace CozyFurniture;

// ---------------------------------------------------------------- Garage: a small set of red garage tools for the shop
internal static class Garage
{
    /// <summary>
    /// Each property calls Models.Mat again on every read, using a fixed "cf_garage_" name.
    /// </summary>
    private static Material Red    => Models.Mat("cf_garage_red",   new Color(0.70f, 0.05f, 0.04f), 0.35f, 0.62f);
    private static Material Rubber => Models.Mat("cf_garage_rubber", new Color(0.065f, 0.065f, 0.07f), 0.0f, 0.22f);
    private static Material Rim    => Models.Mat("cf_garage_rim",    new Color(0.55f, 0.56f, 0.58f), 0.80f, 0.6f);
    private static Material Chrome => Models.Mat("cf_garage_chrome", new Color(0.78f, 0.79f, 0.81f), 0.95f, 0.85f);
    private static Material Seam   => Models.Mat("cf_garage_seam",   new Color(0.12f, 0.010f, 0.010f), 0.2f, 0.30f);

    /// <summary>
    /// A new list is built on each call, in the order chest, jack, tires.
    /// </summary>
    public static System.Collections.Generic.List<ItemSpec> Specs() => new()
    {
        Spec("cf_toolchest",  "Rolling Tool Chest", 450f, new Color(0.70f, 0.05f, 0.04f), ToolChest,
            "A red rolling tool chest with a top box, five chrome-handled drawers, a side handle and casters. Every garage needs one."),
        Spec("cf_floorjack",  "Floor Jack",         180f, new Color(0.70f, 0.05f, 0.04f), FloorJack,
            "A red trolley floor jack with a steel saddle and a long handle, ready to lift a car."),
        Spec("cf_tirestack",  "Stack of Tires",     120f, new Color(0.08f, 0.08f, 0.09f), TireStack,
            "Three tires on steel rims, stacked up in the corner.")
    };

    /// <summary>
    /// Every piece is placed on the ground and rotates in 90-degree steps.
    /// </summary>
    private static ItemSpec Spec(string id, string name, float price, Color icon, System.Func<GameObject> model, string desc)
        => new ItemSpec { Id = id, Name = name, Price = price, Kind = PlaceKind.Ground, RotateStep = 90f, IconColor = icon, BuildModel = model, Description = desc, SoldWithFyb = true };

    // ----------------------------------------------------------------------------- A model part
    private static GameObject Root(string name)
    {
        var go = new GameObject("CF_" + name);
        go.transform.SetParent(Models.Root, false);
        return go;
    }
    private static GameObject Part(GameObject root, PrimitiveType type, Material m, Vector3 pos, Vector3 scale, Vector3 euler = default)
    {
        var g = GameObject.CreatePrimitive(type);
        // The primitive's own collider is removed, so the single Box collider added later is the
        // piece's only collider.
        Object.Destroy(g.GetComponent<Collider>());
        g.transform.SetParent(root.transform, false);
        g.transform.localPosition = pos;
        g.transform.localRotation = Quaternion.Euler(euler);
        g.transform.localScale    = scale;
        // sharedMaterial lets all parts with the same material use one instance.
        g.GetComponent<Renderer>().sharedMaterial = m;
        return g;
    }
    private static void Box(GameObject go, Vector3 c, Vector3 s)
    {
        var b = go.AddComponent<BoxCollider>();
        b.center = c; b.size = s;
    }
    /// <summary>
    /// A Unity cylinder is 2 units tall and 1 wide. So the y scale width*0.5 gives a height of
    /// width, and radius*2 gives the diameter. For example, radius 0.045 and width 0.035 give a
    /// scale of (0.09, 0.0175, 0.09). The 90-degree z turn lays the axle along x.
    /// </summary>
    private static void Wheel(GameObject root, Vector3 pos, float radius, float width, Material m)
        => Part(root, PrimitiveType.Cylinder, m, pos, new Vector3(radius * 2f, width * 0.5f, radius * 2f), new Vector3(0f, 0f, 90f));

    // ------------------------------------------------------------------------------- Rolling tool chest
    // A body with five drawers and chrome handles, a top box, a side handle for pushing it and four casters.
    private static GameObject ToolChest()
    {
        var root = Root("ToolChest");
        // The body is 0.78 tall and centred at 0.1+0.39=0.49, so it spans y 0.1 to 0.88 and sits
        // on the casters.
        Part(root, PrimitiveType.Cube, Red, new Vector3(0f, 0.1f + 0.78f * 0.5f, 0f), new Vector3(0.68f, 0.78f, 0.46f));
        // -0.23 is the front face, half of the 0.46 depth.
        float z = -0.23f;
        float[] heights = { 0.10f, 0.12f, 0.14f, 0.18f, 0.22f };
        float top = 0.87f;
        // Each handle sits 0.035 below the current drawer top, then top drops by that drawer's
        // height and a seam marks the bottom. The heights sum to 0.76, so the seams fall at 0.77,
        // 0.65, 0.51, 0.33 and 0.11, just above the body's 0.10 base.
        for (int i = 0; i < heights.Length; i++)
        {
            float h = heights[i];
            Part(root, PrimitiveType.Cube, Chrome, new Vector3(0f, top - 0.035f, z - 0.014f), new Vector3(0.68f * 0.72f, 0.016f, 0.022f)); // handle bar
            top -= h;
            Part(root, PrimitiveType.Cube, Seam,   new Vector3(0f, top,          z - 0.002f), new Vector3(0.68f - 0.03f, 0.008f, 0.006f)); // seam
        }
        // Top box, standing on the body
        float topY = 0.87f + 0.015f;
        Part(root, PrimitiveType.Cube, Rubber, new Vector3(0f, topY, 0f), new Vector3(0.68f, 0.01f, 0.46f));
        // The 0.30-tall box centred 0.16 above the mat spans about 0.895 to 1.195, and the pull at
        // 1.2 rests on its lid.
        Part(root, PrimitiveType.Cube, Red,    new Vector3(0f, topY + 0.16f, 0.02f), new Vector3(0.66f, 0.30f, 0.40f));
        Part(root, PrimitiveType.Cube, Seam,   new Vector3(0f, topY + 0.24f, z + 0.03f - 0.002f), new Vector3(0.63f, 0.008f, 0.006f));
        Part(root, PrimitiveType.Cube, Chrome, new Vector3(0f, topY + 0.20f, z + 0.03f - 0.014f), new Vector3(0.34f, 0.016f, 0.022f));
        Part(root, PrimitiveType.Cube, Chrome, new Vector3(0f, topY + 0.315f, 0.02f), new Vector3(0.18f, 0.020f, 0.03f));           // pull
        // Side handle
        float xs = 0.34f + 0.05f;
        Part(root, PrimitiveType.Cylinder, Chrome, new Vector3(xs, 0.62f, 0f), new Vector3(0.025f, 0.20f, 0.025f));
        Part(root, PrimitiveType.Cube, Chrome, new Vector3(xs - 0.025f, 0.82f, 0f), new Vector3(0.05f, 0.02f, 0.02f));
        Part(root, PrimitiveType.Cube, Chrome, new Vector3(xs - 0.025f, 0.42f, 0f), new Vector3(0.05f, 0.02f, 0.02f));
        // Casters
        foreach (float sx in new[] { -0.28f, 0.28f })
            foreach (float sz in new[] { -0.17f, 0.17f })
            {
                // Four casters sit at (±0.28, ±0.17). Each wheel centre is at 0.045, equal to its
                // radius, so the wheels touch y 0.
                Part(root, PrimitiveType.Cube, Models.SteelDark, new Vector3(sx, 0.085f, sz), new Vector3(0.05f, 0.03f, 0.05f));
                Wheel(root, new Vector3(sx, 0.045f, sz), 0.045f, 0.035f, Rubber);
            }
        // Collider and nav block before combining
        Box(root, new Vector3(0f, 0.60f, 0f), new Vector3(0.74f, 1.20f, 0.48f));
        Models.NavBlock(root, new Vector3(0f, 0.60f, 0f), new Vector3(0.74f, 1.20f, 0.48f));
        Models.Combine(root.transform);
        return root;
    }

    // ------------------------------------------------------------------------------------Floor jack
    private static GameObject FloorJack()
    {
        var root = Root("FloorJack");
        // Frame: two red rails, a base plate and the lifting arm with its saddle
        Part(root, PrimitiveType.Cube, Red,    new Vector3(-0.11f, 0.11f, 0f), new Vector3(0.025f, 0.14f, 0.62f));
        Part(root, PrimitiveType.Cube, Red,    new Vector3( 0.11f, 0.11f, 0f), new Vector3(0.025f, 0.14f, 0.62f));
        Part(root, PrimitiveType.Cube, Red,    new Vector3(0f, 0.065f, 0.05f), new Vector3(0.22f, 0.03f, 0.5f));
        // The lifting arm is tilted -14 degrees about x.
        Part(root, PrimitiveType.Cube, Red,    new Vector3(0f, 0.17f, -0.17f), new Vector3(0.13f, 0.05f, 0.42f), new Vector3(-14f, 0f, 0f));
        Part(root, PrimitiveType.Cylinder, Models.SteelDark, new Vector3(0f, 0.24f, -0.37f), new Vector3(0.05f, 0.02f, 0.05f));
        Part(root, PrimitiveType.Cylinder, Chrome,           new Vector3(0f, 0.265f, -0.37f), new Vector3(0.13f, 0.012f, 0.13f));
        Part(root, PrimitiveType.Cylinder, Chrome,           new Vector3(0f, 0.15f, 0.12f), new Vector3(0.06f, 0.07f, 0.06f), new Vector3(-30f, 0f, 0f));
        Part(root, PrimitiveType.Cube, Models.SteelDark,     new Vector3(0f, 0.15f, 0.31f), new Vector3(0.10f, 0.08f, 0.05f));
        // Two small steel wheels sit at the front (z -0.26) and two larger rubber wheels at the
        // back. Each centre height equals its radius, so all four touch the floor.
        Wheel(root, new Vector3(-0.10f, 0.04f, -0.26f), 0.04f, 0.03f, Models.SteelDark);
        Wheel(root, new Vector3( 0.10f, 0.04f, -0.26f), 0.04f, 0.03f, Models.SteelDark);
        Wheel(root, new Vector3(-0.14f, 0.05f, 0.25f), 0.05f, 0.035f, Rubber);
        Wheel(root, new Vector3( 0.14f, 0.05f, 0.25f), 0.05f, 0.035f, Rubber);
        // Handle, rising at an angle from the back
        var pivot = new Vector3(0f, 0.17f, 0.32f);
        // At 40 degrees, dir is about (0, 0.643, 0.766). The 50-degree x rotation below turns the
        // cylinder's y axis onto that same direction, so the shaft lies along dir.
        float a = 40f * Mathf.Deg2Rad;
        var dir = new Vector3(0f, Mathf.Sin(a), Mathf.Cos(a));
        // The 1.0-long shaft is centred 0.5 along dir, so it runs from the pivot to about (0,
        // 0.81, 1.09). The grip at 0.94 is 0.14 long.
        Part(root, PrimitiveType.Cylinder, Chrome,  pivot + dir * 0.50f, new Vector3(0.030f, 0.5f, 0.030f), new Vector3(50f, 0f, 0f));
        Part(root, PrimitiveType.Cylinder, Rubber,  pivot + dir * 0.94f, new Vector3(0.042f, 0.07f, 0.042f), new Vector3(50f, 0f, 0f));
        // The collider covers the frame from the floor to 0.28 high and 0.82 deep. This piece gets
        // no NavBlock.
        Box(root, new Vector3(0f, 0.14f, 0f), new Vector3(0.34f, 0.28f, 0.82f));
        Models.Combine(root.transform);
        return root;
    }

    // ------------------------------------------------------------------------------------Stack of tires
    private static GameObject TireStack()
    {
        var root = Root("TireStack");
        // Three tires stacked, each slightly offset
        for (int i = 0; i < 3; i++)
        {
            // The offsets per tire are (0,0), (0.018,-0.012) and (-0.012,0.012); the z value for
            // i=2 is 0.006×2.
            float x = new[] { 0f, 0.018f, -0.012f }[i];         // a little offset
            float z = i == 1 ? -0.012f : 0.006f * i;
            // Centres fall at 0.11, 0.33 and 0.55. The tallest layer is 0.22 tall, so the tires
            // stack flush from the floor to 0.66.
            float y = 0.11f + i * 0.22f;
            // The three rubber cylinders get narrower but taller: 0.68 wide and 0.16 tall, 0.645
            // and 0.196, then 0.60 and 0.22. Together they give a stepped tread profile.
            Part(root, PrimitiveType.Cylinder, Rubber, new Vector3(x, y, z), new Vector3(0.68f, 0.08f, 0.68f));
            Part(root, PrimitiveType.Cylinder, Rubber, new Vector3(x, y, z), new Vector3(0.645f, 0.098f, 0.645f));
            Part(root, PrimitiveType.Cylinder, Rubber, new Vector3(x, y, z), new Vector3(0.60f, 0.11f, 0.60f));
            // At 0.224 tall, the rim is slightly taller than the 0.22 inner rubber, so its faces
            // sit outside the tire's faces.
            Part(root, PrimitiveType.Cylinder, Rim,    new Vector3(x, y, z), new Vector3(0.43f, 0.11f + 0.002f, 0.43f)); // rim
            Part(root, PrimitiveType.Cylinder, Chrome, new Vector3(x, y, z), new Vector3(0.12f, 0.114f, 0.12f));           // Hub
        }
        // Centred at 0.33 with a height of 0.66, the collider spans the whole stack. The nav block
        // is 0.02 narrower.
        Box(root, new Vector3(0f, 0.11f + 0.22f, 0f), new Vector3(0.70f, 3 * 0.22f, 0.70f));
        Models.NavBlock(root, new Vector3(0f, 0.11f + 0.22f, 0f), new Vector3(0.68f, 3 * 0.22f, 0.68f));
        Models.Combine(root.transform);
        return root;
    }

    // -------------------------------------------------------------------- Developer: place the garage set around the player
    public static string DevGarage()
    {
        // Returns a status string rather than throwing when there is no player.
        var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
        if (player == null) return "no player";
        var fwd = player.transform.forward; fwd.y = 0f; fwd.Normalize();
        var rot = Quaternion.LookRotation(fwd);
        // up × forward gives the player's right in Unity's left-handed axes.
        var right = Vector3.Cross(Vector3.up, fwd);
        var basePos = player.transform.position + fwd * 3.6f;
        int placed = 0;

        // The tools in a row
        string[] tools = { "cf_toolchest", "cf_floorjack", "cf_tirestack" };
        for (int i = 0; i < tools.Length; i++)
        {
            var spec = Catalog.Get(tools[i]);
            if (spec?.Template == null) continue;
            // For i = 0, 1, 2 the offsets are -1.1, 0 and +1.1 m sideways, 3.6 m ahead of the
            // player.
            var pos = basePos + right * ((i - 1) * 1.1f);
            // A ray from 2 m up, reaching 6 m down, snaps the piece to the floor. The ~4 mask
            // leaves out layer 2, and triggers are ignored. On a miss, the player's height is
            // kept.
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var hit, 6f, ~4, QueryTriggerInteraction.Ignore))
                pos.y = hit.point.y;
            // Only non-null results from PlaceFree are counted.
            if (Placement.PlaceFree(spec, pos, rot) != null) placed++;
        }

        // Car posters across the wall
        var poster = Catalog.Get("cf_carposter");
        var eye = player.transform.position + Vector3.up * 1.6f;
        // Directions are tried as forward, right, left, back. Only the first wall hit within 8 m
        // gets posters.
        Vector3[] dirs = { fwd, right, -right, -fwd };
        foreach (var d in dirs)
        {
            if (poster?.Template == null) break;
            if (!Physics.Raycast(eye, d, out var hit, 8f, ~4, QueryTriggerInteraction.Ignore)) continue;
            // Hits whose normal has |y| of 0.75 or more face mostly up or down, so they are
            // skipped as floor or ceiling.
            if (Mathf.Abs(hit.normal.y) >= 0.75f) continue;
            var n = hit.normal; n.y = 0f; n.Normalize();
            var r = Vector3.Cross(Vector3.up, n);
            for (int i = 0; i < 3; i++)
            {
                // Each poster is pushed 1 cm off the wall, and the three are spaced 1.1 m apart
                // along it.
                var pos = hit.point + n * 0.010f + r * ((i - 1) * 1.10f);
                var placed2 = Placement.PlaceFree(poster, pos, Quaternion.LookRotation(n));
                // The first poster's Text is empty; the others get "@car2" and "@car3".
                if (placed2 != null) { placed2.Text = i == 0 ? "" : "@car" + (i + 1); placed++; }
            }
            break;
        }
        return placed + " garage pieces placed";
    }
}
