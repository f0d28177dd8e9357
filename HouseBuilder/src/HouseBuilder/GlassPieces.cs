/*
 * Builds three see-through building pieces in code: a 2x2 glass floor slab, a pitched glass roof
 * and a pyramid skylight. IsModel matches a model name exactly, and Model builds a fresh object
 * under Models.Root on every call. Each piece mixes dark frame bars made from scaled cubes, glass
 * panes with shadows off, and plain BoxCollider children. Those children alone give collision,
 * since Bar strips each cube's collider.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace HouseBuilder
{
    // The place's glass pieces - a floor, a roof and a skylight - built from primitives.
    internal static class GlassPieces
    {
        internal static bool IsModel(string m)
        {
            return m == "FloorGlass" || m == "RoofGlass" || m == "Skylight";
        }

        internal static GameObject Model(string m)
        {
            switch (m)
            {
                case "FloorGlass": return Floor();
                case "RoofGlass":  return Roof();
                // Any name other than the three returns null.
                default:           return m == "Skylight" ? Skylight() : null;
            }
        }

        // ---- primitives ----

        private static Material Frame => Models.Mat("hb_glass_dark_frame",
            new Color(0.16f, 0.17f, 0.18f), 0.6f, 0.5f);

        private static GameObject Root(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Models.Root, false);
            return go;
        }

        // a flat bar of frame or a pane, scaled from a cube
        private static GameObject Bar(Transform parent, string name, Vector3 pos, Vector3 size,
                                      Material m, Quaternion? rot = null)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(g.GetComponent<Collider>()); // looks only - no collision
            g.name = name;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = rot ?? Quaternion.identity;
            g.transform.localScale = size;
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
            return g;
        }

        private static void Pane(Transform parent, string name, Vector3 pos, Vector3 size,
                                 Quaternion? rot = null)
        {
            var g = Bar(parent, name, pos, size, Glass.Pane, rot);
            Glass.Setup(g.GetComponent<MeshRenderer>());
        }

        // a solid component the character can walk on / collide with
        private static void Col(GameObject go, Vector3 center, Vector3 size, Quaternion? rot = null)
        {
            // The collider sits on its own child, so its box can be offset and turned apart from
            // the visual bars.
            var c = new GameObject("HB_Col");
            c.transform.SetParent(go.transform, false);
            c.transform.localPosition = center;
            c.transform.localRotation = rot ?? Quaternion.identity;
            var bc = c.AddComponent<BoxCollider>();
            bc.size = size;
        }

        // a flat sheet of glass between the points (a gable end, a skylight's face),
        // fanned out from the first point
        private static void Sheet(Transform parent, string name, Vector3[] pts)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var mesh = new Mesh { name = name };
            var verts = new List<Vector3>(pts);
            verts.AddRange(pts); // front face, then back so it shows from both sides
            var tris = new List<int>();
            int n = pts.Length;
            // Fan triangulation: n points give n - 2 triangles, so four points give (0,1,2) and
            // (0,2,3). The back copy uses the same fan with reversed winding. It suits convex
            // outlines.
            for (int i = 1; i + 1 < n; i++)
            {
                tris.Add(0); tris.Add(i); tris.Add(i + 1);              // front
                tris.Add(n); tris.Add(n + i + 1); tris.Add(n + i);      // back
            }
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Glass.Pane;
            Glass.Setup(mr);
        }

        // ---- floor: a 2x2x0.2 glass slab ----

        private static GameObject Floor()
        {
            var go = Root("HB_House_FloorGlass");
            var t = go.transform;
            var frame = Frame;
            // the 0.08m ring around it
            Bar(t, "FrameN", new Vector3(0f, -0.1f, 0.96f), new Vector3(2f, 0.2f, 0.08f), frame);
            Bar(t, "FrameS", new Vector3(0f, -0.1f, -0.96f), new Vector3(2f, 0.2f, 0.08f), frame);
            Bar(t, "FrameE", new Vector3(0.96f, -0.1f, 0f), new Vector3(0.08f, 0.2f, 2f - 0.16f), frame);
            Bar(t, "FrameW", new Vector3(-0.96f, -0.1f, 0f), new Vector3(0.08f, 0.2f, 2f - 0.16f), frame);
            Bar(t, "Joist", new Vector3(0f, -0.13f, 0f), new Vector3(0.05f, 0.14f, 2f - 0.16f), frame);
            // At 1.86 wide the pane overlaps the 1.84 opening by 0.01 each side. Centred at -0.02
            // and 0.04 thick, its top is flush with the frame at y = 0.
            Pane(t, "Glass", new Vector3(0f, -0.02f, 0f), new Vector3(1.86f, 0.04f, 1.86f));
            // One box over the whole slab, with its top at y = 0, is what the player stands on.
            Col(go, new Vector3(0f, -0.1f, 0f), new Vector3(2f, 0.2f, 2f));
            return go;
        }

        // ---- roof: a sloped glass pane with gable ends ----

        private static GameObject Roof()
        {
            var go = Root("HB_House_RoofGlass");
            var t = go.transform;
            var frame = Frame;
            // pitched 26.565deg off flat
            var pitch = Quaternion.Euler(-26.565f, 0f, 0f);
            var up = pitch * Vector3.up; // the plane's own normal
            // This is the centre of the slope at z = 0, 0.57 up. The pane, rails and ramp are
            // placed from here and lifted along up.
            var ridge = new Vector3(0f, 0.60f - 0.03f, 0f);
            Pane(t, "Glass", ridge + up * 0.03f, new Vector3(1.9f, 0.025f, 1f + 0.2f + 1f), pitch);
            // rails along the slope
            Bar(t, "RailL", ridge + new Vector3(-0.97f, 0f, 0f) + up * 0.05f,
                new Vector3(0.06f, 0.10f, 2.24f), frame, pitch);
            // Like RailL, this rail is 2.24 long, since a slope with a 2 m run and a 1 m rise is
            // √5 ≈ 2.236 m.
            Bar(t, "RailR", ridge + new Vector3(0.97f, 0f, 0f) + up * 0.05f,
                new Vector3(0.06f, 0.10f, 2.24f), frame, pitch);
            Bar(t, "RailMid", ridge + up * 0.05f,
                new Vector3(0.04f, 0.08f, 2.24f), frame, pitch);
            Bar(t, "RailLow", new Vector3(0f, 0.10f, -0.98f), new Vector3(2f, 0.08f, 0.08f), frame);
            Bar(t, "RailHigh", new Vector3(0f, 1.10f, 0.98f), new Vector3(2f, 0.08f, 0.08f), frame);
            Bar(t, "Eave", new Vector3(0f, 0.06f, -1.06f),
                new Vector3(2.04f, 0.1f, 0.12f), frame);
            Bar(t, "Ridge", new Vector3(0f, 1.14f, 1f),
                new Vector3(2.04f, 0.08f, 0.16f), frame);
            // gable ends in three heights; only the first is shown
            for (int i = 0; i < 3; i++)
                for (int s = 0; s < 2; s++)
                {
                    float x = (s == 0 ? -1f : 1f) * 0.99f;
                    // The outline runs along the bottom at y = -i, up the high end to 1.07, then
                    // down the slope to 0.07 at the low end. Deeper variants therefore reach
                    // further below the roof.
                    var pts = new[] {
                        new Vector3(x, -i, -1f),
                        new Vector3(x, -i, 1f),
                        new Vector3(x, 1.07f, 1f),
                        new Vector3(x, 0.07f, -1f) };
                    if (i == 0)
                        pts = new[] { new Vector3(x, 0f, -1f), new Vector3(x, 0f, 1f),
                            new Vector3(x, 1.07f, 1f),
                            new Vector3(x, 0.07f, -1f) };
                    var gable = new GameObject("Gable" + (s == 0 ? "L" : "R") + i);
                    gable.transform.SetParent(t, false);
                    Sheet(gable.transform, "Pane", pts);
                    // The post stands at the high end from y = -i to 1.07. For i = 2 it is centred
                    // at (1.07 - 2) / 2 = -0.465 and is 3.07 tall.
                    Bar(gable.transform, "Post", new Vector3(x, (1.07f - i) / 2f, 1f),
                        new Vector3(0.05f, 1.07f + i, 0.05f), frame);
                    // Only the i = 0 set is left active; the deeper ones are built but hidden.
                    gable.SetActive(i == 0);
                }
            // a solid ramp along the slope
            var ramp = new GameObject("HB_Ramp");
            ramp.transform.SetParent(t, false);
            ramp.transform.localPosition = ridge;
            ramp.transform.localRotation = pitch;
            // This 2 x 0.15 x 2.24 box, turned to the pitch, is the roof's only collision, so the
            // player can walk up it.
            ramp.AddComponent<BoxCollider>().size = new Vector3(2f, 0.15f, 2.24f);
            return go;
        }

        // ---- skylight: a 2x2 curb with a 1.8x1.8x0.75 pyramid, its base at y=0.1 ----

        private static GameObject Skylight()
        {
            var go = Root("HB_House_Skylight");
            var t = go.transform;
            var frame = Frame;
            // the curb: 0.3m tall, a 0.1m ring
            Bar(t, "CurbN", new Vector3(0f, -0.05f, 0.95f), new Vector3(2f, 0.3f, 0.1f), frame);
            Bar(t, "CurbS", new Vector3(0f, -0.05f, -0.95f), new Vector3(2f, 0.3f, 0.1f), frame);
            Bar(t, "CurbE", new Vector3(0.95f, -0.05f, 0f), new Vector3(0.1f, 0.3f, 2f - 0.2f), frame);
            Bar(t, "CurbW", new Vector3(-0.95f, -0.05f, 0f), new Vector3(0.1f, 0.3f, 2f - 0.2f), frame);
            float h = 0.75f;
            float b = 0.1f;
            var rim = new Vector3(0f, b + h, 0f);
            var corners = new[] {
                new Vector3(-0.9f, b, -0.9f), new Vector3(0.9f, b, -0.9f),
                new Vector3(0.9f, b, 0.9f), new Vector3(-0.9f, b, 0.9f) };
            for (int i = 0; i < 4; i++)
            {
                // Each face is a triangle of two neighbouring corners and the apex at y = 0.85; (i
                // + 1) % 4 wraps corner 3 back to 0.
                Sheet(t, "Glass" + i, new[] { corners[i], corners[(i + 1) % 4], rim });
                var a = corners[i];
                var mid = (a + rim) / 2f;
                var d = rim - a;
                // Each hip bar sits at the midpoint between its corner and the apex, is as long as
                // d, and is turned so its long z axis lies along d. From (-0.9, 0.1, -0.9), d =
                // (0.9, 0.75, 0.9), about 1.48 long.
                Bar(t, "Hip" + i, mid, new Vector3(0.05f, 0.05f, d.magnitude),
                    frame, Quaternion.LookRotation(d));
            }
            Bar(t, "Cap", rim + Vector3.up * 0.02f, new Vector3(0.1f, 0.06f, 0.1f), frame);
            // a solid base, and a smaller block inside the dome
            Col(go, new Vector3(0f, -0.1f, 0f), new Vector3(2f, 0.2f, 2f));
            // This block is 1.2 square and 0.6 tall, centred at y = 0.4, so it spans y = 0.1 to
            // 0.7 above the curb top.
            Col(go, new Vector3(0f, b + h * 0.4f, 0f), new Vector3(1.5f - 0.3f, h * 0.8f, 1.5f - 0.3f));
            return go;
        }
    }
}
