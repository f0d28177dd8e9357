/*
 * Builds the door-bearing wall pieces and animates their moving parts. Specs lists the shop
 * entries and Model turns a model name into a GameObject. Model either builds inside the shared
 * GlassFrame under Models.Root or starts from Building.Model("WallDoor") with its stock door
 * destroyed. Every moving part hangs on a named empty node: SlidePanel, FrenchL, FrenchR or
 * DoorPivotG. Update walks Placement.All, finds those nodes by name with Find and eases them
 * toward an open or shut offset scaled by Time.deltaTime. Any node name changed in Model must
 * change in Update too, or that door silently stops moving.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace HouseBuilder
{
    /// <summary>
    /// Door, French, barn and doorway wall pieces for the house. The glass and
    /// wooden units are built inside a shared frame; the barn, glass front door
    /// and open doorway start from the stock door wall with its own door
    /// removed. Doors open and close as their placed piece toggles.
    /// </summary>
    internal static class Doors
    {
        /// <summary>
        /// Wall ids handled by this class, in the same order Specs yields them; IsWall is a linear
        /// search over this array.
        /// </summary>
        internal static readonly string[] Ids =
            { "hb_wall_slider", "hb_wall_french", "hb_wall_double", "hb_wall_barn",
              "hb_wall_door_glass", "hb_wall_arch" };

        /// <summary>
        /// Each material property calls Models.Mat again on every read, passing a string key, a
        /// colour and two numbers, so every part built asks for its material by key.
        /// </summary>
        static Material Frame => Models.Mat("hb_glass_frame", new Color(0.93f, 0.93f, 0.91f), 0f, 0.35f);
        static Material Black => Models.Mat("door_black", new Color(0.07f, 0.07f, 0.08f), 0.3f, 0.5f);
        static Material Brass => Models.Mat("door_brass", new Color(0.78f, 0.62f, 0.3f), 0.85f, 0.65f);
        static Material Wood => Models.Mat("door_wood", new Color(0.33f, 0.2f, 0.11f), 0f, 0.35f);
        static Material Barn => Models.Mat("door_barn", new Color(0.45f, 0.29f, 0.17f), 0f, 0.2f);

        /// <summary>
        /// Array.IndexOf returns -1 for an id not in Ids, including null, so such ids give false.
        /// </summary>
        public static bool IsWall(string id) { return System.Array.IndexOf(Ids, id) >= 0; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads (IsWall(id) &amp;&amp; id is not the
        /// arch) || id is "hb_iwall_door". "hb_wall_arch" gives false because it has nothing to
        /// open. "hb_iwall_door" gives true even though it is not in Ids.
        /// </summary>
        public static bool IsDoor(string id) { return IsWall(id) && id != "hb_wall_arch" || id == "hb_iwall_door"; }

        /// <summary>
        /// Lazily yields the six wall specs, each with a fresh ItemSpec per enumeration; all use
        /// RotateStep 180 and SoldWithFyb true.
        /// </summary>
        public static IEnumerable<ItemSpec> Specs()
        {
            yield return new ItemSpec {
                Id = "hb_wall_slider", Name = "Sliding Glass Door",
                Model = "WallSlider",
                Price = 180, RotateStep = 180,
                IconColor = new Color(0.55f, 0.72f, 0.8f),
                Description = "A 2 m patio wall with a sliding glass door. " +
                    "Goes anywhere a wall goes. E slides it open and shut.",
                SoldWithFyb = true,
            };
            yield return new ItemSpec {
                Id = "hb_wall_french", Name = "French Doors",
                Model = "WallFrench",
                Price = 200, RotateStep = 180,
                IconColor = new Color(0.93f, 0.93f, 0.91f),
                Description = "A 2 m wall of white French doors with glass panes " +
                    "that open out together. E opens and closes them.",
                SoldWithFyb = true,
            };
            yield return new ItemSpec {
                Id = "hb_wall_double", Name = "Double Front Door",
                Model = "WallDouble",
                Price = 220, RotateStep = 180,
                IconColor = new Color(0.3f, 0.18f, 0.1f),
                Description = "A grand pair of panelled wood front doors with " +
                    "brass handles. E opens and closes them.",
                SoldWithFyb = true,
            };
            yield return new ItemSpec {
                Id = "hb_wall_barn", Name = "Barn Door Wall",
                Model = "WallBarn",
                Price = 150, RotateStep = 180,
                IconColor = new Color(0.45f, 0.28f, 0.16f),
                Description = "A house wall with a rustic plank door that slides " +
                    "along a black rail. E slides it. P paints the siding.",
                SoldWithFyb = true,
            };
            yield return new ItemSpec {
                Id = "hb_wall_door_glass", Name = "Glass Front Door",
                Model = "WallDoorGlass",
                Price = 140, RotateStep = 180,
                IconColor = new Color(0.12f, 0.12f, 0.13f),
                Description = "A house wall with a modern black door and a tall " +
                    "glass panel. E opens and closes it. P paints the siding.",
                SoldWithFyb = true,
            };
            yield return new ItemSpec {
                Id = "hb_wall_arch", Name = "Open Doorway",
                Model = "WallArch",
                Price = 60, RotateStep = 180,
                IconColor = new Color(0.8f, 0.8f, 0.76f),
                Description = "A house wall with an open doorway and no door, " +
                    "to join rooms. P paints the siding.",
                SoldWithFyb = true,
            };
        }

        /// <summary>
        /// Names exactly the six models Model builds; any other name makes Model return null.
        /// </summary>
        public static bool IsModel(string m) { return m == "WallSlider" || m == "WallFrench" || m == "WallDouble" || m == "WallBarn" || m == "WallDoorGlass" || m == "WallArch"; }

        /// <summary>
        /// Makes a unit cube under t, so c is its centre and s its full size in t's local space.
        /// Its collider is removed, which leaves collision to Box and the hb_leaf_col objects only.
        /// </summary>
        static GameObject C(Transform t, string name, Vector3 c, Vector3 s, Material m)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Object.Destroy is deferred to the end of the frame, so the cube's collider still
            // exists during the frame it is built.
            Object.Destroy(o.GetComponent<Collider>());
            o.name = name;
            o.transform.SetParent(t, false);
            o.transform.localPosition = c;
            o.transform.localScale = s;
            o.GetComponent<MeshRenderer>().sharedMaterial = m;
            return o;
        }

        /// <summary>
        /// Adds an invisible collider-only object named hb_col, centred at c with size s in t's
        /// local space.
        /// </summary>
        static void Box(Transform t, Vector3 c, Vector3 s)
        {
            var b = new GameObject("hb_col");
            b.transform.SetParent(t, false);
            b.transform.localPosition = c;
            b.AddComponent<BoxCollider>().size = s;
        }

        /// <summary>
        /// Empty pivot: its localPosition is the hinge or slide origin, and children placed under
        /// it are offset from that point, so rotating or moving it carries them.
        /// </summary>
        static Transform Node(Transform parent, string name, Vector3 pos)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            return o.transform;
        }

        /// <summary>Finds a named part of a model, also when its name carries a
        /// dotted suffix.</summary>
        static Transform Find(Transform t, string name)
        {
            // A null root returns null, which is why Slide and Swing must tolerate a null
            // transform.
            if (t == null) return null;
            // Matches either the exact name or the name followed by a dot and a suffix, so
            // "SlidePanel.001" matches "SlidePanel" but "SlidePanelX" does not. The search is
            // depth-first with the node itself checked first, so with duplicate names the first
            // hit wins.
            if (t.name == name || t.name.StartsWith(name + ".", System.StringComparison.Ordinal)) return t;
            for (var i = 0; i < t.childCount; i++)
            {
                var r = Find(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>The framing shared by every glass opening unit.</summary>
        static GameObject GlassFrame(string name)
        {
            // The jambs sit at x ±0.95, are 0.1 wide and span 0 to 3 m high, leaving a 1.8 m
            // opening between their inner faces. The head at 2.33 m tops the door leaves and the
            // transom glass fills 2.39 to 2.91 m. The 0.7 m box collider centred at 2.65 m blocks
            // 2.3 to 3.0 m, while the sill has no collider, so the doorway floor is walkable.
            var root = new GameObject(name);
            root.transform.SetParent(Models.Root, false);
            var p = root.transform;
            C(p, "FrameL", new Vector3(-0.95f, 1.5f, 0), new Vector3(0.1f, 3f, 0.2f), Frame);
            C(p, "FrameR", new Vector3(0.95f, 1.5f, 0), new Vector3(0.1f, 3f, 0.2f), Frame);
            C(p, "FrameT", new Vector3(0, 2.95f, 0), new Vector3(2f, 0.1f, 0.2f), Frame);
            C(p, "Head", new Vector3(0, 2.33f, 0), new Vector3(1.8f, 0.08f, 0.2f), Frame);
            C(p, "Sill", new Vector3(0, 0.02f, 0), new Vector3(1.8f, 0.04f, 0.2f), Frame);
            C(p, "Transom", new Vector3(0, 2.65f, 0), new Vector3(1.8f, 0.52f, 0.02f), Glass.Pane);
            Box(p, new Vector3(-0.95f, 1.5f, 0), new Vector3(0.1f, 3f, 0.2f));
            Box(p, new Vector3(0.95f, 1.5f, 0), new Vector3(0.1f, 3f, 0.2f));
            Box(p, new Vector3(0, 2.65f, 0), new Vector3(1.8f, 0.7f, 0.2f));
            return root;
        }

        /// <summary>A glass leaf with its collider on a hinge or slide node.</summary>
        static void GlassLeaf(Transform parent, Vector3 centre, float w, float h,
            Material frame, bool muntins)
        {
            // The stiles are inset by half their 0.06 width so the leaf's outer edges stay at
            // centre ±w/2. For w 0.92 the stiles sit at ±0.43 from centre.
            C(parent, "LeafL", centre + new Vector3(-w * 0.5f + 0.03f, 0, 0), new Vector3(0.06f, h, 0.05f), frame);
            C(parent, "LeafR", centre + new Vector3(w * 0.5f - 0.03f, 0, 0), new Vector3(0.06f, h, 0.05f), frame);
            C(parent, "LeafT", centre + new Vector3(0, h * 0.5f - 0.04f, 0), new Vector3(w, 0.08f, 0.05f), frame);
            C(parent, "LeafB", centre + new Vector3(0, -h * 0.5f + 0.06f, 0), new Vector3(w, 0.12f, 0.05f), frame);
            // The pane is inset 0.1 in width and 0.18 in height to sit inside the stiles and the
            // 0.08 top and 0.12 bottom rails.
            C(parent, "Pane", centre, new Vector3(w - 0.1f, h - 0.18f, 0.012f), Glass.Pane);
            if (muntins)
            {
                // k runs 1 to 3, giving bars at the quarter heights. For h 2.26 they land at
                // -0.565, 0 and +0.565 from centre, and one vertical bar crosses them at the
                // centre.
                for (var k = 1; k < 4; k++)
                    C(parent, "Mullion", centre + new Vector3(0, -h * 0.5f + (h * k) / 4, 0),
                        new Vector3(w - 0.1f, 0.025f, 0.03f), frame);
                C(parent, "MullionV", centre, new Vector3(0.025f, h - 0.18f, 0.03f), frame);
            }
            // The collider is a child of parent, so on a hinge or slide node it moves with the
            // leaf as Update animates it.
            var col = new GameObject("hb_leaf_col");
            col.transform.SetParent(parent, false);
            col.transform.localPosition = centre;
            col.AddComponent<BoxCollider>().size = new Vector3(w, h, 0.06f);
        }

        // ---- models ---------------------------------------------------------

        public static GameObject Model(string model)
        {
            switch (model)
            {
                case "WallSlider":
                {
                    // One fixed glass leaf and one on a sliding node.
                    var r = GlassFrame("HB_House_WallSlider");
                    var p = r.transform;
                    // The fixed leaf sits at z -0.035 and the sliding one at +0.035, so they are
                    // in separate planes. When Update moves SlidePanel to x -0.88, the moving
                    // leaf's centre goes from 0.45 to -0.43 and passes over the fixed leaf without
                    // intersecting it.
                    GlassLeaf(p, new Vector3(-0.45f, 1.16f, -0.035f), 0.92f, 2.26f, Frame, false);
                    var slider = Node(p, "SlidePanel", Vector3.zero);
                    GlassLeaf(slider, new Vector3(0.45f, 1.16f, 0.035f), 0.92f, 2.26f, Frame, false);
                    // The handle sits near the sliding leaf's inner stile; the leaf spans x -0.01
                    // to 0.91 when shut.
                    C(slider, "Handle", new Vector3(0.05f, 1.05f, 0.075f), new Vector3(0.025f, 0.3f, 0.03f), Black);
                    // The track is visual only and gets no collider.
                    C(p, "Track", new Vector3(0, 0.045f, 0), new Vector3(1.8f, 0.01f, 0.14f),
                        Models.Mat("door_track", new Color(0.6f, 0.6f, 0.62f), 0.8f, 0.6f));
                    return r;
                }
                case "WallFrench":
                {
                    // Two glazed leaves hinged at the outer jambs.
                    var r = GlassFrame("HB_House_WallFrench");
                    var p = r.transform;
                    // The hinge node sits at the left inner edge -0.88 and the leaf centre is
                    // +0.44 from it, so the leaf spans x -0.88 to 0 and turns about its outer
                    // edge. FrenchR mirrors this.
                    var pl = Node(p, "FrenchL", new Vector3(-0.88f, 0, 0));
                    GlassLeaf(pl, new Vector3(0.44f, 1.16f, 0), 0.88f, 2.26f, Frame, true);
                    // The knob at 0.8 from the hinge sits by the meeting stiles at the centre.
                    C(pl, "Knob", new Vector3(0.8f, 1.05f, 0.05f), new Vector3(0.04f, 0.04f, 0.05f), Brass);
                    var pr = Node(p, "FrenchR", new Vector3(0.88f, 0, 0));
                    GlassLeaf(pr, new Vector3(-0.44f, 1.16f, 0), 0.88f, 2.26f, Frame, true);
                    C(pr, "Knob", new Vector3(-0.8f, 1.05f, 0.05f), new Vector3(0.04f, 0.04f, 0.05f), Brass);
                    return r;
                }
                case "WallDouble":
                {
                    // Two panelled wooden leaves hinged at the outer jambs.
                    var r = GlassFrame("HB_House_WallDouble");
                    var p = r.transform;
                    // Each tuple is (node name, hinge x, direction). hx flips the sign of every
                    // offset so the left leaf extends toward +x and the right toward -x from its
                    // hinge. Reusing the FrenchL and FrenchR names lets Update swing these leaves
                    // through the French doors case.
                    var dbl = new[] { ("FrenchL", -0.88f, 1f), ("FrenchR", 0.88f, -1f) };
                    foreach (var (name, slot, hx) in dbl)
                    {
                        var leaf = Node(p, name, new Vector3(slot, 0, 0));
                        C(leaf, "Slab", new Vector3(hx * 0.44f, 1.16f, 0), new Vector3(0.88f, 2.26f, 0.06f), Wood);
                        // Two panels per face, centred at y 0.6 and 1.65, at z ±0.035 so they sit
                        // just proud of the slab's 0.06-thick faces.
                        for (var k = 0; k < 2; k++)
                        {
                            C(leaf, "PanelO", new Vector3(hx * 0.44f, 0.6f + k * 1.05f, 0.035f),
                                new Vector3(0.6f, 0.8f, 0.012f), Models.Mat("door_wood_dark", new Color(0.24f, 0.14f, 0.08f), 0, 0.35f));
                            C(leaf, "PanelI", new Vector3(hx * 0.44f, 0.6f + k * 1.05f, -0.035f),
                                new Vector3(0.6f, 0.8f, 0.012f), Models.Mat("door_wood_dark", new Color(0.24f, 0.14f, 0.08f), 0, 0.35f));
                        }
                        C(leaf, "Handle", new Vector3(hx * 0.8f, 1.1f, 0.06f), new Vector3(0.03f, 0.36f, 0.03f), Brass);
                        C(leaf, "HandleIn", new Vector3(hx * 0.8f, 1.1f, -0.06f), new Vector3(0.03f, 0.36f, 0.03f), Brass);
                        var col = new GameObject("hb_leaf_col");
                        col.transform.SetParent(leaf, false);
                        col.transform.localPosition = new Vector3(hx * 0.44f, 1.16f, 0);
                        // This collider is 0.08 deep, a little thicker than the 0.06 slab.
                        col.AddComponent<BoxCollider>().size = new Vector3(0.88f, 2.26f, 0.08f);
                    }
                    var tr = Find(p, "Transom"); // solid frame instead of glass above the wooden pair
                    // A null check lets the build carry on if the frame ever lacks a Transom part.
                    if (tr != null) tr.GetComponent<MeshRenderer>().sharedMaterial = Frame;
                    return r;
                }
                case "WallBarn":
                case "WallDoorGlass":
                case "WallArch":
                {
                    // The stock door wall is renamed per model so each variant gets its own object
                    // name.
                    var r = Building.Model("WallDoor");
                    r.name = "HB_House_" + model;
                    // The stock door is removed so the opening can take a
                    // different door or stay open.
                    var pivot = Find(r.transform, "DoorPivot");
                    // DestroyImmediate removes the door at once, so it is already gone when the
                    // object is returned; a deferred Destroy would leave it visible for that
                    // frame. If no DoorPivot exists, a bare DoorLeaf is removed instead.
                    if (pivot != null) Object.DestroyImmediate(pivot.gameObject);
                    else
                    {
                        var empty = Find(r.transform, "DoorLeaf");
                        if (empty != null) Object.DestroyImmediate(empty.gameObject);
                    }
                    var p = r.transform;
                    if (model == "WallBarn")
                    {
                        // A sliding barn door on a black rail.
                        C(p, "Rail", new Vector3(0.3f, 2.28f, 0.16f), new Vector3(2f, 0.06f, 0.03f), Black);
                        var bd = Node(p, "SlidePanel", Vector3.zero);
                        C(bd, "Planks", new Vector3(0, 1.1f, 0.16f), new Vector3(1.12f, 2.2f, 0.05f), Barn);
                        // Six vertical dark lines at x -0.47 to 0.48 in 0.19 steps mark plank
                        // seams on the 1.12-wide door face.
                        for (var k = 0; k < 6; k++)
                            C(bd, "Gap", new Vector3(-0.47f + k * 0.19f, 1.1f, 0.187f),
                                new Vector3(0.008f, 2.2f, 0.004f), Models.Mat("door_barn_gap", new Color(0.2f, 0.12f, 0.07f), 0, 0.1f));
                        C(bd, "BraceT", new Vector3(0, 2.05f, 0.19f), new Vector3(1.12f, 0.12f, 0.03f), Barn);
                        C(bd, "BraceB", new Vector3(0, 0.15f, 0.19f), new Vector3(1.12f, 0.12f, 0.03f), Barn);
                        // The diagonal brace is the vertical strip tilted -27 degrees about z.
                        C(bd, "BraceZ", new Vector3(0, 1.1f, 0.19f), new Vector3(0.12f, 2.2f, 0.03f), Barn)
                            .transform.localRotation = Quaternion.Euler(0, 0, -27);
                        foreach (var hx in new[] { -0.35f, 0.35f })
                            C(bd, "Hanger", new Vector3(hx, 2.25f, 0.17f), new Vector3(0.05f, 0.22f, 0.02f), Black);
                        C(bd, "Pull", new Vector3(-0.45f, 1.05f, 0.2f), new Vector3(0.03f, 0.3f, 0.03f), Black);
                        var col = new GameObject("hb_leaf_col");
                        col.transform.SetParent(bd, false);
                        col.transform.localPosition = new Vector3(0, 1.1f, 0.16f);
                        col.AddComponent<BoxCollider>().size = new Vector3(1.12f, 2.2f, 0.06f);
                    }
                    else if (model == "WallDoorGlass")
                    {
                        // A modern black door with a tall glass panel on its
                        // own hinge node.
                        var pv = Node(p, "DoorPivotG", new Vector3(-0.5f, 0, 0));
                        C(pv, "Slab", new Vector3(0.48f, 1.095f, 0), new Vector3(0.96f, 2.15f, 0.05f), Black);
                        // The glass is 0.06 deep against the slab's 0.05, so it shows through on
                        // both faces.
                        C(pv, "Glass", new Vector3(0.36f, 1.15f, 0), new Vector3(0.3f, 1.8f, 0.06f), Glass.Pane);
                        C(pv, "Bar", new Vector3(0.82f, 1.1f, 0.06f), new Vector3(0.025f, 0.9f, 0.025f),
                            Models.Mat("door_steel", new Color(0.75f, 0.75f, 0.77f), 0.9f, 0.8f));
                        C(pv, "BarIn", new Vector3(0.82f, 1.1f, -0.06f), new Vector3(0.025f, 0.9f, 0.025f),
                            Models.Mat("door_steel", new Color(0.75f, 0.75f, 0.77f), 0.9f, 0.8f));
                        var col = new GameObject("hb_leaf_col");
                        col.transform.SetParent(pv, false);
                        col.transform.localPosition = new Vector3(0.48f, 1.095f, 0);
                        col.AddComponent<BoxCollider>().size = new Vector3(0.96f, 2.15f, 0.06f);
                    }
                    // WallArch leaves the opening empty.
                    return r;
                }
            }
            // Unknown model names return null; IsModel names the accepted ones.
            return null;
        }

        public static void Update()
        {
            // Placement.All is indexed each call; null entries, placements without a GameObject or
            // Spec, and non-door ids are skipped.
            var em = Placement.All;
            var dt = Time.deltaTime;
            for (var i = 0; i < em.Count; i++)
            {
                var p = em[i];
                if (p == null || p.Go == null || p.Spec == null || !IsDoor(p.Spec.Id)) continue;
                // Every target below is an offset from the shut pose Model built, and 0 returns the
                // part to that built pose whenever Closed is false: on a door a set Closed means open.
                var shut = !p.Closed;
                // Dispatch is on the spec id, not the model name. Each case looks its node up
                // afresh with Find on every call.
                switch (p.Spec.Id)
                {
                    case "hb_wall_slider":
                    {
                        var slide = Find(p.Go.transform, "SlidePanel");
                        // Open moves the sliding leaf 0.88 toward -x, over the fixed leaf.
                        Slide(slide, shut ? 0 : -0.88f, dt);
                        break;
                    }
                    case "hb_wall_barn":
                    {
                        var rail = Find(p.Go.transform, "SlidePanel");
                        // The barn door slides 1.05 toward +x along the rail.
                        Slide(rail, shut ? 0 : 1.05f, dt);
                        break;
                    }
                    case "hb_wall_french":
                    // Both models name their leaves FrenchL and FrenchR, so they share this case.
                    // The leaves turn in opposite yaw directions, each about its own outer hinge.
                    case "hb_wall_double":
                    {
                        var l = Find(p.Go.transform, "FrenchL");
                        Swing(l, shut ? 0 : -100, dt);
                        Swing(Find(p.Go.transform, "FrenchR"), shut ? 0 : 100, dt);
                        break;
                    }
                    case "hb_wall_door_glass":
                    {
                        var pv = Find(p.Go.transform, "DoorPivotG");
                        Swing(pv, shut ? 0 : -100, dt);
                        break;
                    }
                    // The node DoorPivotI is not built in this class; Find returns null if it is
                    // absent and Swing then does nothing.
                    case "hb_iwall_door":
                    {
                        var pv = Find(p.Go.transform, "DoorPivotI");
                        Swing(pv, shut ? 0 : -100, dt);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves only local x at 1.4 units per second, and MoveTowards never overshoots. For
        /// example, the slider's 0.88 travel takes about 0.63 s and the barn's 1.05 takes 0.75 s.
        /// </summary>
        static void Slide(Transform s, float x, float dt)
        {
            if (s == null) return;
            var c = s.localPosition;
            // Stops adjusting once within 0.001 of the target, so a resting panel is not rewritten
            // each call.
            if (Mathf.Abs(c.x - x) < 0.001f) return;
            c.x = Mathf.MoveTowards(c.x, x, 1.4f * dt);
            s.localPosition = c;
        }

        /// <summary>
        /// Turns about local y at 220 degrees per second, so the 100-degree opening takes about
        /// 0.45 s. The target yaw is absolute, so the shut pose is always yaw 0.
        /// </summary>
        static void Swing(Transform s, float yaw, float dt)
        {
            if (s == null) return;
            var target = Quaternion.Euler(0, yaw, 0);
            // Stops once within 0.5 degrees of the target. RotateTowards lands exactly on the
            // target when the step covers the remaining angle, so this mostly just skips leaves
            // already at rest.
            if (Quaternion.Angle(s.localRotation, target) <= 0.5f) return;
            s.localRotation = Quaternion.RotateTowards(s.localRotation, target, 220f * dt);
        }
    }
}
