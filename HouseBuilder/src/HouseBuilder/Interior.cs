/*
 * Defines the interior partition pieces: a full wall, a door wall, an open doorway and a half
 * wall. Specs lists their shop entries and Model builds each one from cube primitives. Visible
 * cubes lose their colliders, and separate invisible hb_col boxes carry the collision instead.
 * Paintable surfaces are named with a "Paint" prefix so that Paint can swap their material using a
 * per-channel cache. Edge snaps a local position onto grid lines for placement. DevTest places a
 * sample set and paints and closes some of it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HouseBuilder;

/// <summary>Interior partition set. All pieces share the 2 m module.</summary>
internal static class Interior
{
    internal const string WallId = "hb_iwall";
    internal const string DoorId = "hb_iwall_door";
    internal const string ArchId = "hb_iwall_arch";
    internal const string HalfId = "hb_iwall_half";
    /// <summary>
    /// Is checks membership against this array, so any new piece id must be added here.
    /// </summary>
    internal static readonly string[] Ids = { WallId, DoorId, ArchId, HalfId };

    /// <summary>
    /// Thickness, height and length in metres: 10 cm thick, 3 m tall and one 2 m module long.
    /// </summary>
    const float T  = 0.10f;
    const float H  = 3.00f;
    const float Len = 2f;
    /// <summary>
    /// These properties call Models.Mat on every read.
    /// </summary>
    static Material Trim => Models.Mat("hb_iwall_trim", new Color(0.95f, 0.95f, 0.93f), 0f, 0.40f);
    static Material DoorWhite => Models.Mat("hb_iwall_door", new Color(0.96f, 0.96f, 0.94f), 0f, 0.35f);
    static Material DoorGroove => Models.Mat("hb_iwall_groove", new Color(0.86f, 0.86f, 0.84f), 0f, 0.30f);
    static Material Steel => Models.Mat("hb_iwall_handle", new Color(0.72f, 0.72f, 0.74f), 0.9f, 0.75f);
    static Material Oak => Models.Mat("hb_iwall_oak", new Color(0.55f, 0.38f, 0.22f), 0f, 0.45f);

    public static bool Is(string id) => id != null && Array.IndexOf(Ids, id) >= 0;
    public static bool IsModel(string m) => m == "IWall" || m == "IWallDoor" || m == "IWallArch" || m == "IWallHalf";

    public static IEnumerable<ItemSpec> Specs()
    {
        // A half-turn step suits the slab, which has skirting on both faces.
        yield return new ItemSpec { Id = WallId, Name = "Interior Wall", Model = "IWall", Price = 30f, RotateStep = 180f, IconColor = new Color(0.93f, 0.92f, 0.89f), Description = "A slim 2 m drywall partition with skirting boards on both sides, for splitting a house into rooms. Goes inside a house on a foundation or floor: it clicks onto the grid lines and the middle of a floor tile. P paints it (Shift+P goes back a colour), Ctrl+P paints every wall it touches.", SoldWithFyb = true };
        yield return new ItemSpec { Id = DoorId, Name = "Interior Door", Model = "IWallDoor", Price = 75f, RotateStep = 180f, IconColor = new Color(0.97f, 0.97f, 0.95f), Description = "A slim partition with a white panelled bedroom door. E opens and closes it. Goes inside a house on a foundation or floor: it clicks onto the grid lines and the middle of a floor tile. P paints it (Shift+P goes back a colour), Ctrl+P paints every wall it touches.", SoldWithFyb = true };
        yield return new ItemSpec { Id = ArchId, Name = "Interior Doorway", Model = "IWallArch", Price = 35f, RotateStep = 180f, IconColor = new Color(0.90f, 0.89f, 0.86f), Description = "A slim partition with a trimmed open doorway, to join two rooms. Goes inside a house on a foundation or floor: it clicks onto the grid lines and the middle of a floor tile. P paints it (Shift+P goes back a colour), Ctrl+P paints every wall it touches.", SoldWithFyb = true };
        yield return new ItemSpec { Id = HalfId, Name = "Half Wall", Model = "IWallHalf", Price = 20f, RotateStep = 180f, IconColor = new Color(0.85f, 0.84f, 0.80f), Description = "A waist-high partition with a wood cap, for open kitchens, landings and room dividers. Goes inside a house on a foundation or floor: it clicks onto the grid lines and the middle of a floor tile. P paints it (Shift+P goes back a colour), Ctrl+P paints every wall it touches.", SoldWithFyb = true };
    }

    /// <summary>
    /// Caches materials per paint channel. The colour is used only the first time a channel is
    /// created, so a later call with another colour for the same channel returns the first
    /// material. A destroyed material compares equal to null under Unity's rules, so it gets
    /// rebuilt.
    /// </summary>
    static readonly Dictionary<int, Material> PaintMats = new();
    internal static Material PaintMat(int channel, Color c)
    {
        if (!PaintMats.TryGetValue(channel, out var m) || m == null)
        {
            m = Models.Mat("hb_iwall_paint_" + channel, c, 0f, 0.12f);
            PaintMats[channel] = m;
        }
        return m;
    }

    internal static void Paint(Placement.Placed p, Color c, int channel)
    {
        if (p?.Go == null) return;
        var m = PaintMat(channel, c);
        // Searches inactive children too, and changes only renderers named "Paint…" (the slabs).
        // Trim, skirting and door parts keep their materials, and renderers that already use the
        // material are skipped.
        foreach (var r in p.Go.GetComponentsInChildren<MeshRenderer>(true))
            if (r != null && r.transform.name.StartsWith("Paint", StringComparison.Ordinal) && r.sharedMaterial != m) r.sharedMaterial = m;
    }

    /// <summary>Snaps to a wall edge path: grid lines and floor-tile centres.</summary>
    internal static void Edge(Vector3 local, out float lx, out float lz, out bool alongX)
    {
        // Picks the grid line nearest to the point and lays the wall along it, then snaps the
        // position along the wall to the 2 m module. For (3.3, 5.05): dx = 0.3 and dz = 0.05, so
        // the wall runs along X with lz = 5 and lx = Round(1.65) * 2 = 4.
        float gx = Mathf.Round(local.x), gz = Mathf.Round(local.z);
        float dx = Mathf.Abs(local.x - gx), dz = Mathf.Abs(local.z - gz);
        // A tie between dx and dz goes to the Z branch. Mathf.Round sends .5 to the even integer,
        // so x = 3 snaps to 4 but x = 1 snaps to 0.
        if (dz < dx) { alongX = true; lz = gz; lx = Mathf.Round(local.x / Len) * Len; }
        else { alongX = false; lx = gx; lz = Mathf.Round(local.z / Len) * Len; }
    }

    static GameObject C(Transform t, string name, Vector3 c, Vector3 s, Material m)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The primitive's own collider is removed so that all collision comes from the hb_col
        // boxes built alongside it.
        UnityEngine.Object.Destroy(g.GetComponent<Collider>());
        g.name = name; g.transform.SetParent(t, false);
        g.transform.localPosition = c; g.transform.localScale = s;
        g.GetComponent<MeshRenderer>().sharedMaterial = m;
        return g;
    }

    /// <summary>Invisible collider-only box.</summary>
    static void Col(Transform t, Vector3 c, Vector3 s)
    {
        var g = new GameObject("hb_col");
        g.transform.SetParent(t, false);
        g.transform.localPosition = c;
        g.AddComponent<BoxCollider>().size = s;
    }

    static void Slab(Transform t, float x0, float x1, float y0, float y1, Material paint)
    {
        float w = x1 - x0, h = y1 - y0;
        // Skips slivers under 1 cm in either direction, which can arise when an opening edge meets
        // the wall end.
        if (w <= 0.01f || h <= 0.01f) return;
        var c = new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, 0f);
        C(t, "PaintSlab", c, new Vector3(w, h, T), paint);
        Col(t, c, new Vector3(w, h, T));
        // Skirting is added only for slabs that start at the floor, so a lintel above an opening
        // gets none.
        if (y0 < 0.01f)
        {
            // The skirting centre sits at T/2 + 0.008, half its 0.016 depth, so its back is flush
            // with the slab face.
            C(t, "SkirtF", new Vector3(c.x, 0.06f, +T * 0.5f + 0.008f), new Vector3(w, 0.12f, 0.016f), Trim);
            C(t, "SkirtB", new Vector3(c.x, 0.06f, -T * 0.5f - 0.008f), new Vector3(w, 0.12f, 0.016f), Trim);
        }
    }

    static void Casing(Transform t, float halfW, float top)
    {
        foreach (var s in new[] { 1f, -1f })
        {
            // Casings sit on both faces: at z = ±0.06 with 0.02 depth they span 0.05 to 0.07, just
            // outside the 0.05 half-thickness.
            float z = s * 0.06f;
            C(t, "CaseL", new Vector3(-halfW - 0.035f, top * 0.5f, z), new Vector3(0.07f, top, 0.02f), Trim);
            C(t, "CaseR", new Vector3(+halfW + 0.035f, top * 0.5f, z), new Vector3(0.07f, top, 0.02f), Trim);
            C(t, "CaseT", new Vector3(0f, top + 0.035f, z), new Vector3(halfW * 2f + 0.14f, 0.07f, 0.02f), Trim);
        }
        // The jambs line the opening's inner edges at 0.11 deep, slightly more than the 0.10 wall,
        // and butt against the casings.
        C(t, "JambL", new Vector3(-halfW + 0.010f, top * 0.5f, 0f), new Vector3(0.02f, top, 0.11f), Trim);
        C(t, "JambR", new Vector3(+halfW - 0.010f, top * 0.5f, 0f), new Vector3(0.02f, top, 0.11f), Trim);
        C(t, "JambT", new Vector3(0f, top - 0.01f, 0f), new Vector3(halfW * 2f, 0.02f, 0.11f), Trim);
    }

    public static GameObject Model(string model)
    {
        var root = new GameObject("HB_House_" + model);
        root.transform.SetParent(Models.Root, false);
        var t = root.transform;
        // Every new piece starts on channel 0 in off-white; later paint calls may replace the
        // material.
        var paint = PaintMat(0, new Color(0.95f, 0.94f, 0.91f));

        switch (model)
        {
            case "IWall":
                Slab(t, -Len * 0.5f, +Len * 0.5f, 0f, H, paint);
                Models.NavBlock(root, new Vector3(0f, H * 0.5f, 0f), new Vector3(Len, H, T));
                break;
            case "IWallHalf":
            {
                // The wall is 1.05 m tall and the cap adds 0.05 m, so the nav blocker below is
                // 1.10 m tall and centred at 0.55.
                float h = 1.05f;
                Slab(t, -Len * 0.5f, +Len * 0.5f, 0f, h, paint);
                C(t, "Cap", new Vector3(0f, h + 0.025f, 0f), new Vector3(Len + 0.02f, 0.05f, 0.18f), Oak);
                Col(t, new Vector3(0f, h + 0.025f, 0f), new Vector3(Len + 0.02f, 0.05f, 0.18f));
                Models.NavBlock(root, new Vector3(0f, (h + 0.05f) * 0.5f, 0f), new Vector3(Len, h + 0.05f, T));
                break;
            }
            case "IWallArch":
            case "IWallDoor":
            {
                // The opening is 0.92 m wide and 2.12 m tall. It is framed by a left and a right
                // slab, each 0.54 m wide, and a lintel from 2.12 to 3.0 m that gets no skirting.
                float hw = 0.46f, top = 2.12f;
                Slab(t, -Len * 0.5f, -hw, 0f, H, paint);
                Slab(t, +hw, +Len * 0.5f, 0f, H, paint);
                Slab(t, -hw, +hw, top, H, paint);
                Casing(t, hw, top);
                if (model == "IWallDoor")
                {
                    var pivot = new GameObject("DoorPivotI").transform;
                    pivot.SetParent(t, false);
                    // The hinge line sits 0.02 m inside the left jamb. The 0.88 m leaf therefore
                    // spans -0.44 to +0.44 and fits between the jambs, whose inner faces are at
                    // ±0.44.
                    pivot.localPosition = new Vector3(-hw + 0.02f, 0f, 0f);
                    float lw = 0.88f, lh = 2.09f;
                    C(pivot, "Leaf", new Vector3(lw * 0.5f, lh * 0.5f + 0.01f, 0f), new Vector3(lw, lh, 0.04f), DoorWhite);
                    foreach (float face in new[] { 1f, -1f })
                    {
                        for (int row = 0; row < 3; row++)
                        {
                            // Each face gets three rows of two panels; the middle row is the tall
                            // one at 0.62 m, and the others are 0.48 m.
                            float ph = row == 1 ? 0.62f : 0.48f;
                            float py = row == 0 ? 0.42f : row == 1 ? 1.06f : 1.74f;
                            for (int col = 0; col < 2; col++)
                            {
                                float px = lw * 0.5f + (col == 0 ? -0.20f : +0.20f);
                                C(pivot, "Panel", new Vector3(px, py, face * 0.021f), new Vector3(0.30f, ph, 0.004f), DoorGroove);
                            }
                        }
                        C(pivot, "Knob", new Vector3(lw - 0.07f, 1.0f, face * 0.040f), new Vector3(0.05f, 0.05f, 0.04f), Steel);
                        C(pivot, "Rose", new Vector3(lw - 0.07f, 1.0f, face * 0.024f), new Vector3(0.065f, 0.065f, 0.008f), Steel);
                    }
                    // The leaf's collider is a child of the pivot, so it follows the leaf when the
                    // pivot turns.
                    var leafCol = new GameObject("hb_leaf_col");
                    leafCol.transform.SetParent(pivot, false);
                    leafCol.transform.localPosition = new Vector3(lw * 0.5f, lh * 0.5f, 0f);
                    leafCol.AddComponent<BoxCollider>().size = new Vector3(lw, lh, 0.05f);
                }
                break;
            }
            default:
                // Unknown model names get no object: the root is destroyed and the method returns
                // null.
                UnityEngine.Object.Destroy(root); return null;
        }
        return root;
    }

    /// <summary>Drops a sampler of every interior piece on a small foundation test set. Returns a report.</summary>
    public static string DevTest(float x, float y, float z)
    {
        // a two by two foundation floor for the interior pieces to stand on
        for (int ix = 0; ix < 2; ix++)
            for (int iz = 0; iz < 2; iz++)
                Placement.DevPlace("hb_foundation", new Vector3(x + ix * 2f, y, z + iz * 2f), Quaternion.identity);
        // The partitions sit on the lines between the four 2 m foundation tiles. The arch and the
        // half wall are turned 90° to run along X.
        Placement.DevPlace(WallId, new Vector3(x, y, z + 1f), Quaternion.identity);
        Placement.DevPlace(DoorId, new Vector3(x + 2f, y, z + 1f), Quaternion.identity);
        Placement.DevPlace(ArchId, new Vector3(x + 1f, y, z + 2f), Quaternion.Euler(0f, 90f, 0f));
        Placement.DevPlace(HalfId, new Vector3(x + 2f, y, z + 2f), Quaternion.Euler(0f, 90f, 0f));
        int painted = 0;
        foreach (var r in Placement.All)
        {
            // Placed records are matched back by id and by a position within 0.2 m of where they
            // were put. The wall goes to channel 4 and the door is closed, and each change is
            // stored through UpdateRecord.
            if (r?.Spec != null && r.Spec.Id == WallId && r.Go != null && Vector3.Distance(r.Go.transform.position, new Vector3(x, y, z + 1f)) < 0.2f)
            { r.Channel = 4; Placement.UpdateRecord(r); painted++; }
            if (r?.Spec != null && r.Spec.Id == DoorId && r.Go != null && Vector3.Distance(r.Go.transform.position, new Vector3(x + 2f, y, z + 1f)) < 0.2f)
            { r.Closed = true; Placement.UpdateRecord(r); }
        }
        Placement.Version++;
        return "interior test placed, painted " + painted;
    }
}
