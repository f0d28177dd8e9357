/*
 * Builds a treehouse as a tree of Unity GameObjects in parent-local space. Build makes one root,
 * creates all materials, and places nearly every part through the local Box helper or
 * FortifyApi.Part under that root. Leaf clumps are collected as (center, scale) pairs and handed
 * to Foliage, which bakes them into one flat-shaded mesh per leaf material from a once-subdivided
 * icosphere. Two local functions, PostRailH and ExteriorWallWindows, capture the root transform
 * and the materials, and lay out railings and windowed walls from two end points or a list of
 * openings. Fixed seeds make the random trunk details and leaves come out the same on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using ElleFen;

namespace TreehouseHideout
{
    // Treehouse: trunk, foliage, deck and cabin. Deck top at local y=15.
    // Everything is built in parent-local space.
    internal static class Model3d
    {
        public const float DeckY = 15f, Half = 7.0f, CabinHalf = 3.0f, CabinH = 2.70f;
        public const float TrunkR = 0.8f;
        /// <summary>
        /// Half-width of the cabin on both x and z; Build reads it as cf, so the cabin spans -4..4
        /// on x and z on a deck that spans -5.5..5.5 on x and -6.5..5.5 on z.
        /// </summary>
        public const float CabinHalfNew = 4.0f;
        /// <summary>
        /// Deck edge coordinates, used by the braces and by TreeLot.OnDeck. They equal the edges
        /// Build derives from the deck center -0.5 and its 11 by 12 size, so a change to either set
        /// needs the same change to the other.
        /// </summary>
        public const float DeckX = 5.5f;
        public const float DeckZ0 = -6.5f, DeckZ1 = 5.5f;

        // Pine foliage: rounded clumps of subdivided-icosphere leaves, shaded
        // darker low and lighter high across the given materials.
        static void Foliage(Transform parent, List<(Vector3, Vector3)> clumps, Material[] mats, int seed)
        {
            // The random sequence is consumed in a fixed order (material jitter, three rotation
            // angles, then one scale per vertex), so the same clumps and seed always give the same
            // leaves.
            var rng = new System.Random(seed);
            var (baseVerts, baseTris) = Icosphere();
            float yLo = float.MaxValue, yHi = float.MinValue;
            // The lowest and highest clump centers set the range that maps height onto the
            // dark-to-light material order.
            foreach (var c in clumps) { yLo = Mathf.Min(yLo, c.Item1.y); yHi = Mathf.Max(yHi, c.Item1.y); }
            var verts = new List<Vector3>[mats.Length];
            var norms = new List<Vector3>[mats.Length];
            for (int m = 0; m < mats.Length; m++) { verts[m] = new List<Vector3>(); norms[m] = new List<Vector3>(); }
            var scratch = new Vector3[baseVerts.Count];
            foreach (var c in clumps)
            {
                // With only one clump, or all clumps at one height, every clump gets t = 0.5
                // instead of dividing by zero.
                float t = yHi > yLo ? (c.Item1.y - yLo) / (yHi - yLo) : 0.5f;
                // The jitter of -0.6..0.6 blurs the bands between materials. With 3 materials, t =
                // 0 gives -0.6..0.6, which floors and clamps to 0; t = 1 gives 2.4..3.6, which
                // clamps to 2; t = 0.5 gives 0.9..2.1, so it can land on any of the three.
                int mi = Mathf.Clamp(Mathf.FloorToInt(t * mats.Length + (float)rng.NextDouble() * 1.2f - 0.6f), 0, mats.Length - 1);
                var rot = Quaternion.Euler((float)rng.NextDouble()*360, (float)rng.NextDouble()*360, (float)rng.NextDouble()*360);
                for (int i = 0; i < baseVerts.Count; i++)
                    scratch[i] = c.Item1 + Vector3.Scale(rot * baseVerts[i] * (0.78f + (float)rng.NextDouble()*0.36f), c.Item2);
                for (int i = 0; i < baseTris.Count; i += 3)
                {
                    // Every triangle gets three new vertices that share its face normal, so no
                    // vertices are shared and the leaves look faceted. The 80 icosphere triangles
                    // become 240 vertices per clump.
                    var a = scratch[baseTris[i]]; var b = scratch[baseTris[i+1]]; var d = scratch[baseTris[i+2]];
                    var n = Vector3.Cross(b - a, d - a).normalized;
                    verts[mi].Add(a); verts[mi].Add(b); verts[mi].Add(d);
                    norms[mi].Add(n); norms[mi].Add(n); norms[mi].Add(n);
                }
            }
            for (int m = 0; m < mats.Length; m++)
            {
                if (verts[m].Count == 0) continue;
                // Because no vertices are shared, the index buffer is just 0, 1, 2, ... in order.
                var idx = new int[verts[m].Count]; for (int i = 0; i < idx.Length; i++) idx[i] = i;
                var mesh = new Mesh { name = "HTF_TreehouseLeaves" + m };
                // 16-bit indices stop at 65535, so larger leaf meshes switch to 32-bit indices.
                if (idx.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = verts[m].ToArray(); mesh.normals = norms[m].ToArray(); mesh.triangles = idx;
                mesh.RecalculateBounds(); mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var go = new GameObject("Leaves" + m);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = mats[m];
            }
        }

        /// <summary>
        /// Returns a unit sphere of 42 vertices and 80 triangles: the 20 faces of an icosahedron,
        /// each split once into four.
        /// </summary>
        static (List<Vector3>, List<int>) Icosphere()
        {
            // The golden ratio. The twelve points (±1, ±t, 0), taken in all three axis orders, are
            // the corners of a regular icosahedron.
            float t = (1f + Mathf.Sqrt(5f)) * 0.5f;
            var v = new List<Vector3> {
                new Vector3(-1,t,0),new Vector3(1,t,0),new Vector3(-1,-t,0),new Vector3(1,-t,0),
                new Vector3(0,-1,t),new Vector3(0,1,t),new Vector3(0,-1,-t),new Vector3(0,1,-t),
                new Vector3(t,0,-1),new Vector3(t,0,1),new Vector3(-t,0,-1),new Vector3(-t,0,1) };
            for (int i = 0; i < v.Count; i++) v[i] = v[i].normalized;
            var tri = new[] { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                              3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
            var mid = new Dictionary<long,int>();
            // Edge midpoints are cached under a key that packs the smaller index into the high 32
            // bits, so the two faces sharing an edge reuse one new vertex instead of opening a
            // seam. New points are pushed back out onto the unit sphere.
            int Mid(int a, int b) { long k = a < b ? ((long)a<<32)|(uint)b : ((long)b<<32)|(uint)a;
                if (mid.TryGetValue(k, out int m)) return m; v.Add(((v[a]+v[b])*0.5f).normalized); mid[k]=v.Count-1; return v.Count-1; }
            var tris = new List<int>();
            for (int i = 0; i < tri.Length; i += 3)
            {
                int a = tri[i], b = tri[i+1], d = tri[i+2];
                int ab = Mid(a,b), bc = Mid(b,d), ca = Mid(d,a);
                // Splits a triangle into three corner triangles plus the middle one built from the
                // three midpoints.
                tris.AddRange(new[] { a,ab,ca, b,bc,ab, d,ca,bc, ab,bc,ca });
            }
            // consistent outward winding
            for (int i = 0; i < tris.Count; i += 3)
            {
                var a = v[tris[i]]; var b = v[tris[i+1]]; var c = v[tris[i+2]];
                // The sphere is centered at the origin, so a face normal pointing against the
                // face's centroid direction means inward winding, and swapping two indices flips
                // it.
                if (Vector3.Dot(Vector3.Cross(b-a, c-a), (a+b+c)) < 0) (tris[i+1], tris[i+2]) = (tris[i+2], tris[i+1]);
            }
            return (v, tris);
        }

        public static GameObject Build()
        {
            var root = new GameObject("HTF_Treehouse"); var tr = root.transform;
            var bark = FortifyApi.Mat("th_bark", new Color(0.30f,0.21f,0.14f), 0, 0.12f);
            var bark2 = FortifyApi.Mat("th_bark2", new Color(0.25f,0.17f,0.11f), 0, 0.12f);
            var leaves = new[] {
                FortifyApi.Mat("th_leaf_dark",  new Color(0.12f,0.28f,0.11f), 0, 0.05f),
                FortifyApi.Mat("th_leaf_mid",   new Color(0.18f,0.38f,0.14f), 0, 0.05f),
                FortifyApi.Mat("th_leaf_light", new Color(0.27f,0.47f,0.18f), 0, 0.05f) };
            var plank = FortifyApi.Mat("th_plank", new Color(0.60f,0.44f,0.28f), 0, 0.30f);
            var plankDark = FortifyApi.Mat("th_plank_dark", new Color(0.44f,0.30f,0.19f), 0, 0.30f);
            var wallMat = FortifyApi.Mat("th_wall", new Color(0.66f,0.50f,0.33f), 0, 0.30f);
            var inner = FortifyApi.Mat("th_inner", new Color(0.78f,0.64f,0.46f), 0, 0.30f);
            var roofMat = FortifyApi.Mat("th_roof", new Color(0.27f,0.19f,0.15f), 0, 0.25f);
            var trim = FortifyApi.Mat("th_trim", new Color(0.92f,0.89f,0.82f), 0, 0.30f);
            var rope = FortifyApi.Mat("th_rope", new Color(0.62f,0.52f,0.36f), 0, 0.20f);
            var rugA = FortifyApi.Mat("th_rug", new Color(0.55f,0.18f,0.14f), 0, 0.05f);
            var rugB = FortifyApi.Mat("th_rug2", new Color(0.85f,0.72f,0.45f), 0, 0.05f);
            var iron = FortifyApi.Mat("th_iron", new Color(0.12f,0.12f,0.12f), 0.6f, 0.4f);
            var bulb = FortifyApi.Glow("th_bulb2", new Color(1f,0.55f,0.18f));
            // A fixed seed makes the trunk, branches and clump positions the same on every build.
            // Foliage gets its own seed of the same value.
            var rng = new System.Random(11);
            float rnd(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            // Every Box is parented to the root, and its collider flag is off unless asked for.
            GameObject Box(Vector3 c, Vector3 s, Material m, bool col = false, string n = null)
                => FortifyApi.Part(tr, PrimitiveType.Cube, c, s, m, null, col, n);

            // ---- trunk ----
            const int tSeg = 16;
            for (int i = 0; i < tSeg; i++)
            {
                float y0 = i * 1.5f;
                // slight taper so the trunk reads as a trunk, not a pillar
                float r = Mathf.Lerp(0.98f, 0.5f, i / (float)(tSeg - 1));
                // The radius goes from 0.98 at the base to 0.5 at the top segment. Only the lowest
                // 11 segments, up to about deck height, pass true for the collider flag.
                FortifyApi.Part(tr, PrimitiveType.Cylinder, new Vector3(0, y0 + 0.78f, 0), new Vector3(r*2f, TrunkR, r*2f), bark, null, i < 11, "Trunk");
            }
            // bark ridges running up the trunk
            for (int i = 0; i < 9; i++)
            {
                float deg = i * 40f + 7;
                var dir = Quaternion.Euler(0, deg, 0) * Vector3.forward;
                // Nine ridges, 40 degrees apart from a 7-degree start, sit just outside the base
                // trunk radius. Each one is centered at y 7 with a y scale of 14, and is turned to
                // face outward.
                var ridge = Box(dir * 0.88f + Vector3.up*7f,
                                new Vector3(0.12f,14f,0.12f), bark2, false);
                ridge.transform.localRotation = Quaternion.Euler(0, deg, 0);
            }
            // root flares around the trunk base
            for (int i = 0; i < 6; i++)
            {
                // DeckY is used here only as a 15-degree offset, so the flares sit at 15, 75, 135
                // and so on.
                float deg = i * 60f + DeckY;
                var d = Quaternion.Euler(0, deg, 0) * Vector3.forward;
                var b = FortifyApi.Part(tr, PrimitiveType.Capsule, d*1.25f + Vector3.up*0.25f,
                                        new Vector3(0.55f,0.95f,0.55f), bark2, null, false, null);
                // Tilts each capsule from vertical toward an outward and slightly upward
                // direction, so it reads as a root spreading into the ground.
                b.transform.localRotation = Quaternion.FromToRotation(Vector3.up, (d*0.95f + Vector3.up*0.3f).normalized);
            }
            // ---- foliage clumps ----
            var clumps = new List<(Vector3, Vector3)>();  // center, scale
            // Each tuple is (heading in degrees, height on the trunk, branch length). The
            // direction rises 0.5 for every 1 outward before it is normalized.
            foreach (var a in new[] { (35f, 7.5f, 4.2f), (155f, 9.8f, 4.8f), (265f, 6.4f, 3.8f) }) // branch forks
            {
                float deg = a.Item1;
                var dir = (Quaternion.Euler(0, deg, 0) * new Vector3(0, 0.5f, 1)).normalized;
                // The branch cylinder is centered halfway along the branch, with y scaled by half
                // the length, and is then turned so its axis runs along dir.
                var p = FortifyApi.Part(tr, PrimitiveType.Cylinder, Vector3.up*a.Item2 + dir*(a.Item3*0.5f), new Vector3(0.34f, a.Item3*0.5f, 0.34f), bark, null, false, null);
                p.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
                var tip = Vector3.up*a.Item2 + dir*a.Item3;
                for (int i = 0; i < 6; i++)
                {
                    float s = rnd(0.8f, 1.25f);
                    clumps.Add((tip + new Vector3(rnd(-1.1f,1.1f), rnd(-0.3f,0.7f), rnd(-1.1f,1.1f)),
                                new Vector3(s, s*0.78f, s)));
                }
            }
            for (int i = 0; i < 7; i++) // upper needle limbs above the cabin
            {
                // Seven limbs about 51.4 degrees apart, each jittered ±12 degrees, start
                // 20.6..22.4 up and run 3.2..4.6 long; the rise of 0.45..0.75 varies how steeply
                // each climbs.
                float deg = i * (360f/7) + rnd(-12,12), lift = rnd(20.6f, 22.4f), run = rnd(3.2f, 4.6f);
                var dir = (Quaternion.Euler(0, deg, 0) * new Vector3(0, rnd(0.45f, 0.75f), 1)).normalized;
                var p = FortifyApi.Part(tr, PrimitiveType.Cylinder, Vector3.up*lift + dir*(run*0.5f), new Vector3(0.3f, run*0.5f, 0.3f), bark, null, false, null);
                p.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
                var tip = Vector3.up*lift + dir*run;
                for (int j = 0; j < 5; j++)
                {
                    float s = rnd(1.3f, 2f);
                    clumps.Add((tip + new Vector3(rnd(-1.4f,1.4f), rnd(-0.5f,1f), rnd(-1.4f,1.4f)),
                                new Vector3(s, s*rnd(0.7f,0.82f), s)));
                }
            }
            // crown: tall irregular column of rounded needle clumps
            for (int i = 0; i < 70; i++)
            {
                // The angle a is the heading and e the elevation in radians, from -0.35, just
                // below horizontal, to 1.3, near vertical.
                float a = rnd(0, Mathf.PI*2), e = rnd(-0.35f, 1.3f);
                var dir = new Vector3(Mathf.Cos(a)*Mathf.Cos(e), Mathf.Sin(e), Mathf.Sin(a)*Mathf.Cos(e));
                var s = rnd(1.4f, 2.3f);
                // Centers lie on an ellipsoid shell 5.6 wide and 2.8 tall around y 23.6, so the
                // crown spans about y 22.6 to 26.3 (2.8 × sin(-0.35) ≈ -0.96 and 2.8 × sin(1.3) ≈
                // 2.70).
                clumps.Add((new Vector3(0f, 23.6f, 0f) + Vector3.Scale(dir, new Vector3(5.6f, 2.8f, 5.6f)), new Vector3(s, s*rnd(0.68f,0.82f), s)));
            }
            for (int i = 0; i < 10; i++) // apex spire
            {
                float s = rnd(2f, 2.6f);
                clumps.Add((new Vector3(rnd(-2.6f,2.6f), 24f + rnd(-0.4f, 1.8f), rnd(-2.6f,2.6f)), new Vector3(s, s*0.8f, s)));
            }
            // All 133 clumps (18 at the forks, 35 on the upper limbs, 70 in the crown, 10 at the
            // apex) are meshed in one call, so leaves should only be added to clumps before this
            // line.
            Foliage(tr, clumps, leaves, 11);

            // ---- climbing rope (front of trunk) ----
            float trF = -1.1f;
            // Two side ropes, centered at half the deck height with a y scale of DeckY, run from
            // the ground up to the deck in front of the trunk.
            for (int side = -1; side <= 1; side += 2)
                Box(new Vector3(side*0.25f, 7.5f, trF), new Vector3(0.05f, DeckY, 0.05f), rope, false);
            // Rungs are 0.4 apart from 0.35 up to just under the deck, about 36 of them.
            for (float y = 0.35f; y < DeckY - 0.3f; y += 0.40f)
                Box(new Vector3(0, y, trF), new Vector3(0.52f, 0.045f, 0.07f), plankDark, false);

            // ---- trapdoor in the deck above the rope ladder ----
            Box(new Vector3(0, DeckY + 0.006f, -1.45f), new Vector3(0.95f, 0.012f, 0.95f), plankDark, false, "Trapdoor");
            // Two iron strips lie along the trapdoor's left and right edges, just above its top
            // face.
            for (int side = -1; side <= 1; side += 2)
                Box(new Vector3(side*0.5f, DeckY + 0.01f, -1.45f), new Vector3(0.06f, 0.02f, 1.00f), iron, false);

            // ---- deck ----
            float c = -0.5f;
            float deckZ = 12f, deckX = 11f;
            // The floor is centered 0.1 below DeckY and is 0.2 thick, so its top face is the deck
            // surface. Its 11 by 12 size centered at z -0.5 gives the same edges as DeckX, DeckZ0
            // and DeckZ1.
            Box(new Vector3(0, DeckY-0.1f, c), new Vector3(deckX, 0.2f, deckZ), plank, true, "Floor");
            // split plank seams (visual only, so collider count stays low)
            { int pn = Mathf.RoundToInt(deckX / 0.5f);
              // 22 strips of 0.47 on a 0.5 pitch, the first centered at -5.25, sit 0.003 above the
              // floor so they show over it; every third one is dark.
              for (int i = 0; i < pn; i++)
                Box(new Vector3(-(deckX/2) + 0.25f + i*0.5f, DeckY + 0.003f, c), new Vector3(0.47f, 0.01f, deckZ),
                    (i % 3 == 0) ? plankDark : plank, false);
            }
            // supporting stringers + crossbeams
            for (int i = -2; i <= 2; i++)
            {
                // Stringers at x = i × 2.64 (-5.28..5.28) and crossbeams at z = -0.5 + i × 2.88
                // hang under the floor, so they stay just inside the deck edges.
                Box(new Vector3(i*(deckX/2)*0.48f, DeckY - 0.36f, c), new Vector3(0.20f, 0.30f, deckZ), plankDark, false);
                Box(new Vector3(0, DeckY - 0.36f, c + i*(deckZ/2)*0.48f), new Vector3(deckX, 0.30f, 0.20f), plankDark, false);
            }
            { // fascia boards around the deck edges
                // Fascia boards sit 0.06 outside each edge and are 0.24 longer, so they close the
                // corners.
                Box(new Vector3(0, DeckY - 0.1f, c - deckZ/2 - 0.06f), new Vector3(deckX + 0.24f, 0.26f, 0.12f), plankDark, false);
                Box(new Vector3(0, DeckY - 0.1f, c + deckZ/2 + 0.06f), new Vector3(deckX + 0.24f, 0.26f, 0.12f), plankDark, false);
                for (int side = -1; side <= 1; side += 2)
                    Box(new Vector3(side*(deckX/2 + 0.06f), DeckY - 0.1f, c), new Vector3(0.12f, 0.26f, deckZ), plankDark, false);
            }
            // sturdy angled braces from trunk to deck underside (corners and edge midpoints)
            foreach (var p in new[] {
                new Vector3(DeckX, 0, DeckZ0), new Vector3(-DeckX, 0, DeckZ0), new Vector3(DeckX, 0, DeckZ1), new Vector3(-DeckX, 0, DeckZ1),
                new Vector3(0, 0, DeckZ0), new Vector3(0, 0, DeckZ1), new Vector3(DeckX, 0, 0), new Vector3(-DeckX, 0, 0) })
            {
                // Each brace runs from the trunk surface at y 9.2 to 92% of the way out to its
                // deck point, just under the floor. For the corner (5.5, 0, -6.5) it goes from
                // about (0.48, 9.2, -0.57) to (5.06, 14.55, -5.98), about 8.9 long.
                var dir = new Vector3(p.x, 0, p.z);
                var from = dir.normalized * 0.75f + Vector3.up*9.2f;
                var to = dir * 0.92f + Vector3.up*(DeckY - 0.45f);
                var mid = (from + to)*0.5f;
                float len = (to - from).magnitude;
                var brace = Box(mid, new Vector3(0.18f,0.18f,len), plankDark, false);
                // The box is long on local z, so LookRotation along the from-to direction lines it
                // up with the span.
                brace.transform.localRotation = Quaternion.LookRotation((to-from).normalized, Vector3.up);
            }

            // ---- railing: front, back and both sides ----
            // Top rail 0.65 m above deck; the middle 1.8 m of the front gets a single rail.
            float rX = deckX/2 - 0.06f, zF = c - deckZ/2 + 0.06f, zB = c + deckZ/2 - 0.06f;
            // The front edge is two runs with a gap from x -0.9 to 0.9 at the ladder. The gap gets
            // no posts, lower rail, wire or bulbs, but still has a rail and a collider.
            PostRailH(new Vector3(-rX, 0, zF), new Vector3(-0.9f, 0, zF));
            PostRailH(new Vector3( 0.9f, 0, zF), new Vector3( rX, 0, zF));
            Box(new Vector3(0, DeckY + 0.65f, zF), new Vector3(1.8f, 0.06f, 0.14f), plank, true);
            // An invisible box collider, 0.62 tall and centered 0.31 above the deck, matches the
            // colliders PostRailH puts under the other rails.
            var gapWall = new GameObject("RailWall"); gapWall.transform.SetParent(tr, false);
            gapWall.transform.localPosition = new Vector3(0, DeckY + 0.31f, zF);
            gapWall.AddComponent<BoxCollider>().size = new Vector3(1.8f, 0.62f, 0.12f);
            // back wall + side walls
            PostRailH(new Vector3(-rX, 0, zB), new Vector3(rX, 0, zB));
            // The side runs share their end points with the front and back runs, so the rails meet
            // at the corners.
            PostRailH(new Vector3(-rX, 0, zF), new Vector3(-rX, 0, zB));
            PostRailH(new Vector3( rX, 0, zF), new Vector3( rX, 0, zB));

            // ---- cabin ----
            float cf = CabinHalfNew;
            float wtop = DeckY + CabinH;
            // front/back walls fit between the side walls, which run the full depth
            float spanX = cf - 0.07f, spanZ = cf + 0.07f;
            // Hole tuples are (center along the wall, width, bottom, top) above the deck: a
            // 1.15-wide doorway from the floor to 2.2, with a window 1.10 wide from 0.95 to 2.0 on
            // each side.
            ExteriorWallWindows(true, -cf, -spanX, spanX, new[] {
                (0f, 1.15f, 0f, 2.2f), (2.5f, 1.10f, 0.95f, 2.0f), (-2.5f, 1.10f, 0.95f, 2.0f) }, "WallFront");
            ExteriorWallWindows(true,  cf, -spanX, spanX, new[] { (0f, 2.4f, 0.9f, 2.05f) }, "WallBack");
            // Side walls span ±4.07 instead of ±3.93, so they overlap the 0.14-thick front and
            // back walls and close the corners.
            ExteriorWallWindows(false, -cf, -spanZ, spanZ, new[] { (-1.6f, 1.5f, 0.9f, 2.05f), (1.8f, 1.5f, 0.9f, 2.05f) }, "WallLeft");
            ExteriorWallWindows(false,  cf, -spanZ, spanZ, new[] { (-1.6f, 1.5f, 0.9f, 2.05f), (1.8f, 1.5f, 0.9f, 2.05f) }, "WallRight");
            // corner posts + interior baseboards
            for (int s = -1; s <= 1; s += 2)
                for (int e = -1; e <= 1; e += 2)
                    Box(new Vector3(s*(cf+0.02f), DeckY + CabinH/2, e*(cf+0.02f)), new Vector3(0.2f, CabinH + 0.02f, 0.2f), plankDark, false);
            // Baseboards sit just inside the interior sheathing, which is centered 3.924 from the
            // cabin center.
            Box(new Vector3(0, DeckY + 0.05f, -cf + 0.09f), new Vector3(cf*2 - 0.2f, 0.10f, 0.03f), plankDark, false);
            Box(new Vector3(0, DeckY + 0.05f, cf - 0.09f), new Vector3(cf*2 - 0.2f, 0.10f, 0.03f), plankDark, false);
            for (int side = -1; side <= 1; side += 2)
                Box(new Vector3(side*(cf - 0.09f), DeckY + 0.05f, 0), new Vector3(0.03f, 0.10f, cf*2 - 0.2f), plankDark, false);
            // front door, standing open
            var door = Box(new Vector3(-1.08f, 16.1f, -3.4f), new Vector3(1.05f, 2.15f, 0.06f), plank, false, "Door");
            // The door is given a new position right after the rotation. Turned 90 degrees, its
            // 1.05 width runs along z from about -3.9 to -2.85, hinged beside the doorway's left
            // edge at x -0.575, so it stands open into the cabin.
            door.transform.localRotation = Quaternion.Euler(0, -90f, 0);
            door.transform.localPosition = new Vector3(-0.6f, 16.1f, -3.37f);
            // The handle sits near the door's free end, on its -x face.
            Box(new Vector3(-0.67f,16.05f,-2.95f), new Vector3(0.05f,0.05f,0.05f), iron, false); // handle
            // ceiling at wall top + rafters
            Box(new Vector3(0, wtop + 0.03f, 0), new Vector3(cf*2 + 0.14f, 0.06f, cf*2 + 0.14f), inner, true, "Ceiling");
            // Rafters at x -2.6, 0 and 2.6 run front to back just under the ceiling.
            for (int i = -1; i <= 1; i++)
                Box(new Vector3(i*2.6f, wtop - 0.08f, 0), new Vector3(0.16f, 0.16f, cf*2 - 0.14f), plankDark, false);
            // roof: two sloping panels with alternating shingle strips
            float eave = cf + 0.5f;
            // The roof pitches along x with the ridge along z. With eave 4.5, the rise is 4.5 ×
            // tan 30° ≈ 2.60, and each panel is 4.55 / cos 30° ≈ 5.25 long.
            float mRise = eave * Mathf.Tan(30f * Mathf.Deg2Rad);
            float mSlopeLen = (cf + 0.55f) / Mathf.Cos(30f * Mathf.Deg2Rad);
            for (int side = -1; side <= 1; side += 2)
            {
                var pan = Box(new Vector3(side*eave*0.5f, wtop + mRise/2 + 0.1f, 0),
                              new Vector3(mSlopeLen, 0.14f, cf*2 + 1.1f), roofMat, true, "Roof");
                // Rotating by -side × 30 degrees about z lowers each panel's outer end, so the two
                // panels meet at the center.
                pan.transform.localRotation = Quaternion.Euler(0, 0, -side*30f);
                for (int i = 0; i < 6; i++)
                {
                    // Strips sit at the centers of six equal bands along the slope; the outermost
                    // is at x 4.125 and 0.22 up. Each strip is 0.06 longer than its band, so
                    // neighbors overlap.
                    float t = (i + 0.5f)/6f;
                    var sh = Box(new Vector3(side*eave*(1 - t), wtop + mRise*t + 0.19f, 0),
                                 new Vector3(mSlopeLen/6 + 0.06f, 0.03f, cf*2 + 1.12f), i % 2 == 0 ? roofMat : bark2, false);
                    sh.transform.localRotation = Quaternion.Euler(0, 0, -side*30f);
                }
            }
            Box(new Vector3(0, wtop + mRise + 0.18f, 0), new Vector3(0.24f, 0.16f, cf*2 + 1.15f), plankDark, false); // ridge
            // gable ends: stepped solid end walls whose top edge tracks the roof slope up to the ridge
            for (int side = -1; side <= 1; side += 2)
            {
                float tanA = Mathf.Tan(30f * Mathf.Deg2Rad);
                // The gable triangles face front and back, because the ridge runs along z. Each
                // 0.25-high step is cut to the roof line at the top of its band so no step pokes
                // above the roof.
                for (float y = 0; y < mRise - 0.05f; y += 0.25f)
                {
                    float y2 = Mathf.Min(mRise, y + 0.25f);
                    // Example: the first band (y 0 to 0.25) gets half = 4.07 - 0.25 / tan 30° +
                    // 0.12 ≈ 3.76. The loop ends at the band from 2.25 to 2.5, where half goes
                    // below 0.05, so about nine steps are built.
                    float half = spanZ - y2/tanA + 0.12f;
                    if (half <= 0.05f) break;
                    Box(new Vector3(0, wtop + (y + y2)/2, side*cf), new Vector3(half*2, y2 - y, 0.14f), wallMat, false);
                }
                // A thin disc, turned 90 degrees about x to face along z, sits just outside each
                // gable at 45% of the rise.
                FortifyApi.Part(tr, PrimitiveType.Cylinder,
                    new Vector3(0, wtop + mRise*0.45f, side*(cf+0.08f)), new Vector3(0.5f,0.01f,0.5f), plankDark, null, false, null).transform.localRotation = Quaternion.Euler(90,0,0);
            }
            // rugs: layered rug toward the back, small mat inside the door
            Box(new Vector3(0, DeckY + 0.012f, 2f),     new Vector3(3.6f, 0.012f, 2.4f), rugA, false);
            // This smaller rug sits just above the larger one, so the lower rug shows as a 0.2
            // border on each side.
            Box(new Vector3(0, DeckY + 0.018f, 2f),     new Vector3(3.2f, 0.012f, 2.0f), rugB, false);
            Box(new Vector3(0, DeckY + 0.012f, -3.2f),  new Vector3(1.4f, 0.012f, 0.9f), rugA, false);
            // hanging lamp over the rug
            var lampF = new GameObject("Lamp"); lampF.transform.SetParent(tr, false); lampF.transform.localPosition = new Vector3(0, 17.25f, 2.1f);
            FortifyApi.Part(lampF.transform, PrimitiveType.Cylinder, new Vector3(0,0.22f,0), new Vector3(0.02f,0.2f,0.02f), iron, null, false, null);
            FortifyApi.Part(lampF.transform, PrimitiveType.Cylinder, new Vector3(0,0f,0), new Vector3(0.55f,0.10f,0.55f), plankDark, null, false, null);
            FortifyApi.Part(lampF.transform, PrimitiveType.Sphere, new Vector3(0,-0.1f,0), Vector3.one*0.2f, bulb, null, false, null);
            var lampL = lampF.AddComponent<Light>();
            // Shadows are off for all three lights.
            lampL.type = LightType.Point; lampL.color = new Color(1f,0.74f,0.45f); lampL.range = 10f; lampL.intensity = 3.2f; lampL.shadows = LightShadows.None;
            // second, smaller lamp toward the door
            var lampF2 = new GameObject("Lamp2"); lampF2.transform.SetParent(tr, false); lampF2.transform.localPosition = new Vector3(0, 17.25f, -2.4f);
            FortifyApi.Part(lampF2.transform, PrimitiveType.Cylinder, new Vector3(0,0.22f,0), new Vector3(0.02f,0.2f,0.02f), iron, null, false, null);
            FortifyApi.Part(lampF2.transform, PrimitiveType.Cylinder, new Vector3(0,0f,0), new Vector3(0.45f,0.08f,0.45f), plankDark, null, false, null);
            FortifyApi.Part(lampF2.transform, PrimitiveType.Sphere, new Vector3(0,-0.09f,0), Vector3.one*0.17f, bulb, null, false, null);
            var lampL2 = lampF2.AddComponent<Light>();
            lampL2.type = LightType.Point; lampL2.color = new Color(1f,0.74f,0.45f); lampL2.range = 7f; lampL2.intensity = 2.2f; lampL2.shadows = LightShadows.None;
            // ---- porch lantern on the front wall beside the door ----
            var porchLight = new GameObject("PorchLantern"); porchLight.transform.SetParent(tr, false);
            // The lantern hangs 0.23 in front of the front wall's outer face center, beside the
            // door; the iron bracket below fills the gap to the wall.
            porchLight.transform.localPosition = new Vector3(0.95f, wtop - 0.65f, -cf - 0.23f);
            Box(new Vector3(0.95f, wtop - 0.65f, -cf - 0.13f), new Vector3(0.05f,0.05f,0.14f), iron, false);
            FortifyApi.Part(porchLight.transform, PrimitiveType.Cube, Vector3.zero, new Vector3(0.18f,0.26f,0.18f), iron, null, false, null);
            // The glowing core is narrower and shorter than the iron casing but slightly deeper on
            // z, so light shows only through the casing's front and back faces.
            FortifyApi.Part(porchLight.transform, PrimitiveType.Cube, Vector3.zero, new Vector3(0.14f,0.20f,0.19f), bulb, null, false, null);
            FortifyApi.Part(porchLight.transform, PrimitiveType.Cube, new Vector3(0,0.16f,0), new Vector3(0.24f,0.05f,0.24f), iron, null, false, null);
            var porchL = porchLight.AddComponent<Light>();
            porchL.type = LightType.Point; porchL.color = new Color(1f,0.72f,0.40f); porchL.range = 7.5f; porchL.intensity = 2.8f; porchL.shadows = LightShadows.None;
            // Everything built here is under root, so the caller places the whole treehouse by
            // moving this one object.
            return root;

            // railing between two deck-level points: posts, handrails, collider, wire and bulbs
            void PostRailH(Vector3 from, Vector3 to)
            {
                // The two points must differ, since dir divides by len. The points are given at
                // deck level (y 0) and raised by DeckY below.
                var d = to - from; float len = d.magnitude; var dir = d/len; var rot = Quaternion.LookRotation(dir, Vector3.up);

                // posts every ~1.0 m
                int postCount = Mathf.Max(2, Mathf.RoundToInt(len/1.0f)+1);
                for (int i = 0; i < postCount; i++) Box(from + dir*(len*i/(postCount-1)) + Vector3.up*(DeckY+0.31f), new Vector3(0.09f,0.62f,0.09f), plankDark);
                // handrail bars
                Box((from+to)*0.5f + Vector3.up*(DeckY+0.65f), new Vector3(0.14f,0.06f,len+0.1f), plank, true).transform.localRotation = rot;
                Box((from+to)*0.5f + Vector3.up*(DeckY+0.30f), new Vector3(0.06f,0.06f,len    ), plank).transform.localRotation = rot;

                // invisible collider along the railing
                var walk = new GameObject("RailWall"); walk.transform.SetParent(tr, false); walk.transform.localPosition = (from+to)*0.5f + Vector3.up*(DeckY+0.31f); walk.transform.localRotation = rot;
                // The invisible collider covers the run's full length from the deck up to 0.62,
                // under the rails.
                var wb = walk.AddComponent<BoxCollider>(); wb.size = new Vector3(0.12f,0.62f,len);
                // taut wire along the rail
                Box((from+to)*0.5f + Vector3.up*(DeckY+0.74f), new Vector3(0.012f,0.012f,len), iron).transform.localRotation = rot;

                // Bulbs sit at the centers of ln equal intervals, just under the wire. A run
                // shorter than 0.375 gets none, and the 10.88 back run gets round(14.51) = 15.
                int ln = Mathf.RoundToInt(len/0.75f);
                for (int i = 0; i < ln; i++) FortifyApi.Part(tr, PrimitiveType.Sphere, from + dir*((i+0.5f)*len/ln) + Vector3.up*(DeckY+0.70f), Vector3.one*0.07f, bulb, null, false, null);
            }

            // exterior wall from..to along one axis, with openings cut out
            void ExteriorWallWindows(bool alongX, float fixedAt, float from, float to, (float, float, float, float)[] holes, string name)
            {
                // holes: (along, width, heightBottom, heightTop), sorted along the wall
                var list = new List<(float, float, float, float)>(holes);
                // Openings are sorted on a copy, so the caller's array is unchanged. They must not
                // overlap and must lie within from..to, because the cursor only moves forward.
                list.Sort((p, q) => p.Item1.CompareTo(q.Item1));
                float cursor = from;
                foreach (var h in list)
                {
                    float x0 = h.Item1 - h.Item2 * 0.5f;
                    float x1 = h.Item1 + h.Item2 * 0.5f;
                    // Trace for the front wall: the wall runs from -3.93 to -3.05, the first
                    // window's sill covers 0..0.95, and its lintel covers 2.0..2.7. The doorway's
                    // sill has zero height and is skipped in WallSeg.
                    WallSeg(cursor, x0, 0, CabinH);      // wall before the opening
                    WallSeg(x0, x1, 0, h.Item3);         // sill (wall below the opening)
                    WallSeg(x0, x1, h.Item4, CabinH);    // lintel (wall above the opening)
                    for (int s = -1; s <= 1; s += 2)  // trim frame on both faces
                    {
                        float jOff = s*0.09f;
                        // The walls are 0.14 thick, so trim centered 0.09 from the wall center and
                        // 0.04 deep sits 0.07..0.11 out, proud of both faces.
                        var o = alongX ? new Vector3(0,0,jOff) : new Vector3(jOff,0,0);  // stand proud of the wall face
                        Vector3 Anchored(float along, float y)
                            => (alongX ? new Vector3(along, DeckY + y, fixedAt) : new Vector3(fixedAt, DeckY + y, along)) + o;
                        Box(Anchored(x0-0.04f, (h.Item3+h.Item4)*0.5f), Dir(0.08f, h.Item4-h.Item3+0.08f), trim, false);
                        Box(Anchored(x1+0.04f, (h.Item3+h.Item4)*0.5f), Dir(0.08f, h.Item4-h.Item3+0.08f), trim, false);
                        Box(Anchored(h.Item1, h.Item4+0.04f), Dir(h.Item2+0.16f, 0.08f), trim, false);
                        // Openings that reach the floor, such as the doorway, get no bottom trim.
                        if (h.Item3 > 0.05f)
                            Box(Anchored(h.Item1, h.Item3-0.04f), Dir(h.Item2+0.16f, 0.08f), trim, false);
                    }
                    cursor = x1;
                }
                // The last solid piece runs from the far edge of the final opening to the wall
                // end.
                WallSeg(cursor, to, 0, CabinH); // remaining wall after last opening

                void WallSeg(float a, float b, float y0, float y1)
                {
                    // Pieces that are empty or reversed are skipped, such as a zero-height sill or
                    // a wall gap between openings that touch.
                    if (b - a < 0.005f || y1 - y0 < 0.005f) return;
                    float along = (a+b)*0.5f, len = b-a, y = DeckY + (y0+y1)*0.5f, hgt = y1-y0;
                    Vector3 pos = alongX ? new Vector3(along, y, fixedAt) : new Vector3(fixedAt, y, along);
                    Vector3 sc = alongX ? new Vector3(len,hgt,0.14f) : new Vector3(0.14f,hgt,len);
                    Box(pos, sc, wallMat, true, name);
                    // interior sheathing
                    float inward = fixedAt > 0 ? -1f : 1f;
                    Box(pos + (alongX ? new Vector3(0,0,inward*0.076f) : new Vector3(inward*0.076f,0,0)),
                        alongX ? new Vector3(len,hgt,0.01f) : new Vector3(0.01f,hgt,len), inner, false);
                }

                // Builds a trim scale with the along-wall and vertical sizes on the right axes and
                // a fixed 0.04 depth across the wall.
                Vector3 Dir(float along, float y) => alongX ? new Vector3(along, y, 0.04f) : new Vector3(0.04f, y, along);
            }
        }
    }
}
