/*
 * Builds the camping tent, mummy sleeping bag and lantern from Unity primitives and small
 * hand-built meshes, and handles what happens when the player uses a placed piece. The model
 * builders share helpers that add quads and triangles to vertex and index lists, which are then
 * turned into mesh objects, either one-sided or doubled so they can be seen from both faces. Built
 * and Removed keep the Lamps dictionary in step with placed lanterns, and TryUse and DevToggle
 * look in it to switch a lantern's light and globe material. For tents and bags, TryUse checks
 * SleepBlocked and then opens the game's sleep menu; Reset empties the lamp handles.
 */
using UnityEngine;
using ElleFen;
using ZenroLix;
using static ZenroLix.Placement;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;

namespace Camping
{
    /// <summary>
    /// Static state is limited to the Lamps dictionary, so every lantern toggle depends on Built
    /// having registered a handle for that GameObject.
    /// </summary>
    static class Gear
    {
        // Lantern GameObject instance id → its handle.
        static readonly System.Collections.Generic.Dictionary<int, Lamp> Lamps = new();

        /// <summary>
        /// Keeps both globe materials next to the light so Apply can switch them without searching
        /// the children again.
        /// </summary>
        sealed class Lamp
        {
            public GameObject Go;
            public Light Light;
            public Renderer Glass;
            /// <summary>
            /// Off is the globe's shared material as it was when Built ran; On is the emissive
            /// material Built creates.
            /// </summary>
            public Material Off;
            public Material On;
        }

        // Clears the lamp handles.
        public static void Reset() => Lamps.Clear();

        #region Models

        /// <summary>
        /// Adds the cg_ prefix to the key and passes metal before smooth to FortifyApi.Mat, which
        /// is the reverse of M's own parameter order; by default smooth is .25 and metal is 0.
        /// </summary>
        static Material M(string k, Color c, float smooth = .25f, float metal = 0f) => FortifyApi.Mat("cg_" + k, c, metal, smooth);

        /// <summary>
        /// With a null parent the object stays at the scene root; passing false to SetParent keeps
        /// local values, so children can be laid out in model space.
        /// </summary>
        static GameObject Root(string name, Transform parent)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        // One flat-shaded piece with its own tiny procedural mesh.
        static GameObject Mesh(Transform parent, string name, Vector3[] v, int[] t, Material m)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var mesh = new Mesh { name = name };
            mesh.vertices = v;
            mesh.triangles = t;
            // Planar UVs so textured materials show on the mesh.
            var uv = new Vector2[v.Length];
            // Mixing z into both axes gives UVs that vary across faces lying along z, such as the
            // side walls, e.g. vertex (-.95, 0, 1.05) maps to (-.425, .525).
            for (int i = 0; i < v.Length; i++) uv[i] = new Vector2(v[i].x + v[i].z * .5f, v[i].y + v[i].z * .5f);
            mesh.uv = uv;
            // Normals come from triangle winding, so the faces built by Quad and Tri, which share
            // no vertices, shade flat, while the lofted bag rings, which do share vertices, shade
            // smooth.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            return go;
        }

        // Copies a triangle list back to front, for pieces that must be seen from inside.
        static GameObject Both(Transform parent, string name, System.Collections.Generic.List<Vector3> v,
            System.Collections.Generic.List<int> t, Material m)
        {
            // The vertices must be duplicated because normals belong to vertices; the second
            // copy's indices are offset by n.
            int n = v.Count;
            var v2 = new System.Collections.Generic.List<Vector3>(v); v2.AddRange(v);
            var t2 = new System.Collections.Generic.List<int>(t);
            // Swapping the second and third index reverses the winding, e.g. with n = 4 the
            // triangle (0,1,2) gains a copy (4,6,5) whose normal faces the other way.
            for (int i = 0; i < t.Count; i += 3) { t2.Add(t[i] + n); t2.Add(t[i + 2] + n); t2.Add(t[i + 1] + n); }
            return Mesh(parent, name, v2.ToArray(), t2.ToArray(), m);
        }

        static void Quad(System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<int> t,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Splits the quad into a,b,c and a,c,d, so the corners must be given in loop order,
            // and that order sets which side faces out.
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }

        static void Tri(System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<int> t,
            Vector3 a, Vector3 b, Vector3 c)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c);
            t.Add(i); t.Add(i + 1); t.Add(i + 2);
        }

        static void Stick(Transform t, Vector3 a, Vector3 b, float r, Material m, string name)
        {
            // Unity's cylinder primitive is two units tall, so a Y scale of half the length makes
            // it span exactly from a to b before it is rotated onto the direction a→b.
            Vector3 mid = (a + b) * .5f, d = b - a;
            GameObject p = FortifyApi.Part(t, PrimitiveType.Cylinder, mid, new Vector3(r, d.magnitude * .5f, r), m, null, false, name);
            p.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
        }

        // Two-pole A-frame with a fly draped over it.
        public static GameObject TentModel(Transform parent, bool collider)
        {
            GameObject root = Root("cg_TentModel", parent);
            var r = root.transform;
            Material canvas = M("tent_canvas_fabric", new Color(.70f, .62f, .45f), .15f);
            Material inside = M("tent_inside_fabric", new Color(.16f, .14f, .11f), .05f);
            Material fly = M("tent_fly_fabric", new Color(.22f, .33f, .20f), .25f);
            Material floor = M("tent_floor_fabric", new Color(.16f, .17f, .18f), .15f);
            Material cup = M("tent_pole_metal", new Color(.72f, .73f, .76f), .6f, .8f);
            Material peg = M("tent_peg_metal", new Color(.42f, .42f, .44f), .4f, .7f);
            Material cord = M("tent_cord_fabric", new Color(.86f, .80f, .62f), .2f);
            Material mat = M("tent_mat_foam", new Color(.55f, .18f, .12f), .1f);

            // Wall fabric: two sides, a gabled porch with the door gap left open between
            // the flaps, and the back.
            var wv = new System.Collections.Generic.List<Vector3>();
            var wt = new System.Collections.Generic.List<int>();
            // Each side wall runs from the ground at x = ±.95 up to the ridge at y 1.10, over z =
            // ±1.05; the corner order on the two quads is mirrored so both face outward.
            Quad(wv, wt, new Vector3(-.95f, 0f, -1.05f), new Vector3(0f, 1.10f, -1.05f), new Vector3(0f, 1.10f, 1.05f), new Vector3(-.95f, 0f, 1.05f));
            Quad(wv, wt, new Vector3(.95f, 0f, 1.05f), new Vector3(0f, 1.10f, 1.05f), new Vector3(0f, 1.10f, -1.05f), new Vector3(.95f, 0f, -1.05f));
            // The back gable at z = +1.05 is a single full triangle.
            Tri(wv, wt, new Vector3(-.95f, 0f, 1.05f), new Vector3(0f, 1.10f, 1.05f), new Vector3(.95f, 0f, 1.05f));
            // The front gable is two triangles that stop at x = ±.42, leaving a doorway .84 wide
            // at the floor that narrows to the ridge.
            Tri(wv, wt, new Vector3(-.95f, 0f, -1.05f), new Vector3(-.42f, 0f, -1.05f), new Vector3(0f, 1.10f, -1.05f));
            Tri(wv, wt, new Vector3(.42f, 0f, -1.05f), new Vector3(.95f, 0f, -1.05f), new Vector3(0f, 1.10f, -1.05f));
            var sv = new System.Collections.Generic.List<Vector3>();
            // The lining is shrunk to .975 in x and y and .985 in z so it sits just inside the
            // canvas, e.g. the ridge drops from 1.10 to 1.0725, which stops the two layers
            // z-fighting.
            foreach (var o in wv) sv.Add(new Vector3(o.x * .975f, o.y * .975f, o.z * .985f));
            Both(r, "TentCanvas", wv, wt, canvas);
            // The vertex order matches the canvas, so a copy of the same index list can be reused
            // unchanged.
            Both(r, "TentInside", sv, new System.Collections.Generic.List<int>(wt), inside);

            // Fly: roof planes from the spine to each eave, the foot pulled in.
            const float Hw = 1.11f, Hp = 1.17f, Inset = .78f, Hz = 1.33f;
            var fv = new System.Collections.Generic.List<Vector3>();
            var ft = new System.Collections.Generic.List<int>();
            // With Inset .78, the eave is at x = -1.11·.78 = -.866 and y = 1.17·.22 = .257, and
            // the fly ridge rr is at 1.17, just above the wall ridge at 1.10; Hz 1.33 lets the fly
            // overhang the 1.05 walls.
            Vector3 f = new Vector3(-Hw * Inset, Hp * (1f - Inset), 0f), rr = new Vector3(0f, Hp, 0f);
            Quad(fv, ft, f + new Vector3(0, 0, -Hz), rr + new Vector3(0, 0, -Hz), rr + new Vector3(0, 0, Hz), f + new Vector3(0, 0, Hz));
            // Mirrors the eave to +x; the next quad lists its corners in reverse order so its
            // winding still faces outward.
            f.x = -f.x;
            Quad(fv, ft, f + new Vector3(0, 0, Hz), rr + new Vector3(0, 0, Hz), rr + new Vector3(0, 0, -Hz), f + new Vector3(0, 0, -Hz));
            Both(r, "TentFly", fv, ft, fly);

            // The floor's scale works out to 2·1.11 - .26 = 1.96 wide and 2.16 long, and it sits
            // .01 up so it does not z-fight with the ground.
            FortifyApi.Part(r, PrimitiveType.Cube, new Vector3(0f, .01f, 0f), new Vector3(Hw * 2f - .26f, .02f, 2.16f), floor, null, false, "TentFloor");
            FortifyApi.Part(r, PrimitiveType.Cube, new Vector3(-.25f, .035f, .05f), new Vector3(.55f, .03f, 1.80f), mat, null, false, "TentMat");

            // Pole path: a stick along each gable and a ridge across the top.
            Stick(r, new Vector3(0f, 0f, -Hz + .06f), new Vector3(0f, Hp + .04f, -Hz + .06f), .022f, cup, "Pole");
            Stick(r, new Vector3(0f, 0f, Hz - .06f), new Vector3(0f, Hp + .04f, Hz - .06f), .022f, cup, "Pole");
            // The ridge pole runs at Hp + .02 between the two uprights, which stand .06 inside the
            // fly ends at z = ±1.27 and reach Hp + .04.
            Stick(r, new Vector3(0f, Hp + .02f, -Hz + .06f), new Vector3(0f, Hp + .02f, Hz - .06f), .018f, cup, "Pole");

            // Guy lines: each eave corner plus the two gable tops, so the fly reads
            // as pulled taut in every direction rather than just the bottom edge.
            foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f })
            {
                // For sx = -1, sz = 1 the line runs from the eave at (-.866, .257, 1.28) to a peg
                // at (-1.316, .05, 1.48), outward and past the fly's end.
                Vector3 top = new Vector3(sx * Hw * Inset, Hp * (1f - Inset), sz * (Hz - .05f));
                Vector3 pin = new Vector3(sx * (Hw * Inset + .45f), .05f, sz * (Hz + .15f));
                FortifyApi.Part(r, PrimitiveType.Cylinder, pin, new Vector3(.022f, .06f, .022f), peg, null, false, "Peg");
                Stick(r, top, pin, .007f, cord, "GuyLine");
            }
            foreach (float sz in new[] { -1f, 1f })
            {
                // The gable pegs stand .55 beyond the fly ends on the centre line, and their lines
                // start .04 above the upright pole tops.
                Vector3 pin = new Vector3(0f, .05f, sz * (Hz + .55f));
                FortifyApi.Part(r, PrimitiveType.Cylinder, pin, new Vector3(.022f, .06f, .022f), peg, null, false, "Peg");
                Stick(r, new Vector3(0f, Hp + .08f, sz * (Hz - .06f)), pin, .007f, cord, "GuyLine");
            }

            // The box spans y 0 to 1.10, matching the wall ridge, but it is only 1.52 wide against
            // the 1.90 wall base.
            if (collider)
            {
                var col = root.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, .55f, 0f);
                col.size = new Vector3(1.52f, 1.10f, 2.10f);
            }
            return root;
        }

        // Outer shell of the mummy bag: long egg section, wider at the shoulders, rounded toe.
        public static GameObject BagModel(Transform parent, bool collider)
        {
            // L only sets the collider length; H0 lifts the shell onto the pad, whose top is at
            // .02 + .04/2 = .04.
            const float L = 1.98f, H0 = .04f;
            // how wide the shell is at a length-frac (0 = foot, 1 = head)
            float Wd(float z) { float u = Mathf.InverseLerp(-.95f, .85f, z); return Mathf.Lerp(.15f, .29f, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, u * 1.5f))) - (u > .85f ? (u - .85f) * .5f : 0f); }
            // how thick it is at a length-frac
            float Ht(float z) { float u = Mathf.InverseLerp(-.95f, .85f, z); return Mathf.Lerp(.11f, .18f, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, u * 1.3f))) - (u > .8f ? (u - .8f) * .35f : 0f); }

            GameObject root = Root("cg_BagModel", parent);
            var r = root.transform;

            // Loft one elliptical ring per length station, baseline on the floor.
            void Loft(string name, float z0, float z1, int rings, float grow, Material m, bool caps)
            {
                // With 14 segments each ring has 15 vertices forming a half ellipse from x = +sx
                // round to -sx, so the open side rests on the floor.
                int seg = 14;
                var v = new System.Collections.Generic.List<Vector3>();
                var t = new System.Collections.Generic.List<int>();
                for (int i = 0; i <= rings; i++)
                {
                    float z = Mathf.Lerp(z0, z1, i / (float)rings);
                    // Wd and Ht map z over -.95..0.85 to u in 0..1; width rises from .15 at the
                    // foot to .29 at u ≈ .67, then narrows to .215 at the head, and height rises
                    // from .11 to .18 and falls back to .11 at the head.
                    float sx = Wd(z) * grow, sy = Ht(z) * grow;
                    for (int j = 0; j <= seg; j++)
                    {
                        float a = j / (float)seg * Mathf.PI;
                        // Raising sin to the power .7 lifts values below 1, so the sides bulge
                        // fuller than a plain ellipse. Sin(PI) is a hair below 0 in floats, whose
                        // power would be NaN, so it is held at 0.
                        v.Add(new Vector3(Mathf.Cos(a) * sx, H0 + Mathf.Pow(Mathf.Max(0f, Mathf.Sin(a)), .7f) * sy, z));
                    }
                }
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < seg; j++)
                    {
                        // Ring i starts at i·15; e.g. for i = 0, j = 0 the quad uses vertices 0,
                        // 1, 15 and 16.
                        int a = i * (seg + 1) + j, b = a + 1, c = a + seg + 1, d = c + 1;
                        t.Add(a); t.Add(b); t.Add(c); t.Add(b); t.Add(d); t.Add(c);
                    }
                if (caps)
                    foreach (int end in new[] { 0, rings })
                    {
                        // Each cap is a fan from an extra centre vertex pushed .04 beyond the end
                        // at .4 of the local height, giving a rounded toe and head.
                        int center = v.Count, rimStart = end * (seg + 1);
                        float z = end == 0 ? z0 : z1;
                        v.Add(new Vector3(0f, H0 + Ht(z) * .4f * grow, z + (end == 0 ? -.04f : .04f)));
                        for (int j = 0; j < seg; j++)
                        {
                            int a = rimStart + j;
                            // The foot fan uses the opposite winding to the head fan so both caps
                            // face outward.
                            if (end == 0) { t.Add(center); t.Add(a + 1); t.Add(a); }
                            else { t.Add(center); t.Add(a); t.Add(a + 1); }
                        }
                    }
                Mesh(r, name, v.ToArray(), t.ToArray(), m);
            }

            Material shell = M("bag_shell_fabric", new Color(.15f, .30f, .55f), .35f);
            Material seam = M("bag_seam_fabric", new Color(.09f, .19f, .37f), .30f);
            Material lining = M("bag_lining_fabric", new Color(.80f, .45f, .14f), .2f);
            Material opening = M("bag_opening_fabric", new Color(.10f, .06f, .03f), .1f);
            Material pad = M("bag_pad_foam", new Color(.30f, .35f, .28f), .1f);
            Material pillow = M("bag_pillow_fabric", new Color(.88f, .88f, .84f), .15f);
            Material zip = M("bag_zip_plastic", new Color(.06f, .06f, .07f), .5f);

            // Pad under the bag.
            FortifyApi.Part(r, PrimitiveType.Cube, new Vector3(0f, .02f, 0f), new Vector3(.60f, .04f, 1.98f), pad, null, false, "Pad");

            // Shell: one lofted body, capped at both ends.
            Loft("BagBody", -.95f, .85f, 36, 1.00f, shell, true);
            // Quilting seams: thin rings a touch proud of the shell.
            for (int i = 0; i < 6; i++)
            {
                // Six seam rings fall at z = -.78, -.53, -.28, -.03, .22 and .47; each is a
                // one-ring loft .024 long, scaled by 1.03 so it stands clear of the shell.
                float z = -.78f + i * .25f;
                Loft("BagSeam", z - .012f, z + .012f, 1, 1.03f, seam, false);
            }

            // Lining rim at the head opening.
            FortifyApi.Part(r, PrimitiveType.Sphere, new Vector3(0f, H0 + Ht(.62f) * .95f, .62f),
                new Vector3(.36f, .05f, .34f), lining, null, false, "Rim");
            // Dark face opening.
            FortifyApi.Part(r, PrimitiveType.Sphere, new Vector3(0f, H0 + Ht(.62f) * .98f, .63f), new Vector3(.29f, .05f, .27f), opening, null, false, "Opening");
            // Pillow.
            FortifyApi.Part(r, PrimitiveType.Capsule, new Vector3(0f, H0 + Ht(.70f) + .02f, .72f), new Vector3(.13f, .17f, .11f), pillow, new Vector3(0f, 0f, 90f), false, "Pillow");

            // Zip line: chain of short segments tracing the top knuckle profile.
            Vector3 prev = Vector3.zero; bool first = true;
            // Eleven points from z -.6 to .5 sit on the +x side at .86 of the width and .62 of the
            // height, so the first flag skips the first point and ten segments join them.
            for (int i = 0; i <= 10; i++)
            {
                float z = Mathf.Lerp(-.6f, .5f, i / 10f);
                Vector3 p = new Vector3(Wd(z) * .86f, H0 + Ht(z) * .62f, z);
                if (!first) Stick(r, prev, p, .008f, zip, "Zip");
                prev = p; first = false;
            }

            // The box is .6 wide and 1.98 long, matching the pad, and covers y .04 to .24.
            if (collider)
            {
                var col = root.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, H0 + .06f, 0f);
                col.size = new Vector3(.6f, .2f, L);
            }
            return root;
        }
        #endregion

        /// <summary>
        /// Like the other models, this builds only the look; the light and the switchable globe are
        /// added later by Built.
        /// </summary>
        public static GameObject LanternModel(Transform parent, bool collider)
        {
            GameObject root = Root("cg_LanternModel", parent);
            Transform r = root.transform;
            Material housing = M("lantern_plastic", new Color(.12f, .24f, .16f), .45f);
            Material metal = M("lantern_metal", new Color(.62f, .62f, .64f), .7f, .8f);
            // The part made with this material must keep the name Globe, because Built finds the
            // renderer by that name and saves this material as the lantern's off state.
            Material globe = M("lantern_globe_off", new Color(.85f, .85f, .80f), .6f);

            // Base + foot ring
            FortifyApi.Part(r, PrimitiveType.Cylinder, new Vector3(0, .04f, 0), new Vector3(.16f, .04f, .16f), housing, null, false, "Base");
            FortifyApi.Part(r, PrimitiveType.Cylinder, new Vector3(0, .085f, 0), new Vector3(.13f, .008f, .13f), metal, null, false, "Ring");
            // Globe — swapped to an emissive material while lit
            FortifyApi.Part(r, PrimitiveType.Cylinder, new Vector3(0, .16f, 0), new Vector3(.11f, .07f, .11f), globe, null, false, "Globe");
            // Cage guards (4)
            for (int i = 0; i < 4; i++)
            {
                // Adding 45° puts the four guards on the diagonals, at radius .058 just inside the
                // globe.
                float a = i * Mathf.PI * .5f + Mathf.PI * .25f;
                FortifyApi.Part(r, PrimitiveType.Cube, new Vector3(Mathf.Cos(a) * .058f, .16f, Mathf.Sin(a) * .058f),
                    new Vector3(.008f, .15f, .008f), metal, null, false, "Guard");
            }
            // Top cap, handle loop, finial knob
            FortifyApi.Part(r, PrimitiveType.Cylinder, new Vector3(0, .245f, 0), new Vector3(.13f, .02f, .13f), housing, null, false, "Cap");
            FortifyApi.Part(r, PrimitiveType.Cylinder, new Vector3(0, .27f, 0), new Vector3(.05f, .012f, .05f), metal, null, false, "Knob");
            Vector3 prev = Vector3.zero; bool first = true;
            // Nine points from angle 0 to π trace a half circle .065 wide and .07 high above y .25
            // in the x-y plane, joined by eight cylinders oriented the same way Stick does it.
            for (int i = 0; i <= 8; i++)
            {
                float a = i / 8f * Mathf.PI;
                Vector3 p = new Vector3(Mathf.Cos(a) * .065f, .25f + Mathf.Sin(a) * .07f, 0);
                if (!first)
                {
                    Vector3 m = (p + prev) * .5f, d = p - prev;
                    GameObject bit = FortifyApi.Part(r, PrimitiveType.Cylinder, m, new Vector3(.006f, d.magnitude * .5f, .006f), metal, null, false, "Bail");
                    bit.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
                }
                prev = p; first = false;
            }

            // The box spans y 0 to .32, enclosing the base, globe and cap.
            if (collider)
            {
                var col = root.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, .160f, 0f);
                col.size = new Vector3(.20f, .32f, .20f);
            }
            return root;
        }

        // ------------------------------------------------------------- lantern

        public static void Built(Placed p)
        {
            // Only lanterns get a handle; every other placed piece returns here.
            if (p?.Spec == null || p.Go == null || p.Spec.Id != "cg_lantern") return;
            var l = new Lamp { Go = p.Go };
            // The search includes inactive children; if no renderer is named Globe, Glass stays
            // null and Apply switches only the light.
            foreach (Renderer rd in p.Go.GetComponentsInChildren<Renderer>(true))
                if (rd.name == "Globe") { l.Glass = rd; l.Off = rd.sharedMaterial; }
            l.On = FortifyApi.Emissive("cg_lantern_globe_on", new Color(1f, .92f, .7f), new Color(2.4f, 1.6f, .75f), .4f);

            var light = new GameObject("CampLanternLight");
            light.transform.SetParent(p.Go.transform, false);
            // The light sits .2 above the base, close to the globe's centre at .16.
            light.transform.localPosition = new Vector3(0, .2f, 0);
            l.Light = light.AddComponent<Light>();
            l.Light.type = LightType.Point;
            l.Light.color = new Color(1f, .78f, .5f);
            l.Light.range = 9f;
            l.Light.intensity = 1.8f;
            l.Light.shadows = LightShadows.None;

            // The indexer overwrites any handle already stored for this instance id, so a repeated
            // Built replaces the old entry instead of throwing.
            Lamps[p.Go.GetInstanceID()] = l;
            // Applying the stored Active flag makes a restored lantern come back lit or dark as it
            // was saved.
            Apply(l, p.Active);
        }

        public static void Removed(Placed p)
        {
            if (p?.Go != null) Lamps.Remove(p.Go.GetInstanceID());
        }

        /// <summary>
        /// The null checks use Unity's equality, so destroyed components count as null; any other
        /// exception is swallowed and the swap is skipped.
        /// </summary>
        static void Apply(Lamp l, bool on)
        {
            try
            {
                if (l.Light != null) l.Light.enabled = on;
                if (l.Glass != null) l.Glass.sharedMaterial = on ? l.On : l.Off;
            }
            catch { }
        }

        // ---------------------------------------------------------------- Hooks

        public static bool TryUse(Placed p, RaycastHit hit, out string hint)
        {
            // Returns false only when the item has no Spec; any other item counts as handled, even
            // when it is not camping gear.
            hint = null;
            if (p?.Spec == null) return false;
            // The key is read once and used by both branches, so one press triggers at most one
            // action.
            bool press = FortifyApi.KeyDown(Core.ViewKey);
            const string dismantle = "    [Hold Right Click] Pack up";

            if (p.Spec.Id == "cg_lantern")
            {
                hint = $"[{Core.ViewKey}] {(p.Active ? "Switch off the lantern" : "Switch on the lantern")}{dismantle}";
                if (press)
                {
                    // After the flag flips, the handle is updated if Built registered one, then
                    // the record is updated and Version is incremented, the same steps DevToggle
                    // takes.
                    p.Active = !p.Active;
                    if (p.Go != null && Lamps.TryGetValue(p.Go.GetInstanceID(), out Lamp l)) Apply(l, p.Active);
                    ZenroLix.Placement.UpdateRecord(p);
                    ZenroLix.Placement.Version++;
                }
                return true;
            }

            // Any item that is not a lantern is treated as a place to sleep; only cg_tent is named
            // as the tent.
            string where = p.Spec.Id == "cg_tent" ? "in the tent" : "in the sleeping bag";
            string blocked = SleepBlocked();
            // While sleep is blocked, the reason replaces the sleep prompt, but the pack-up hint
            // is always added.
            hint = (blocked ?? $"[{Core.ViewKey}] Sleep {where}") + dismantle;
            if (press && blocked == null) Sleep();
            return true;
        }

        internal static string SleepBlockedPublic() => SleepBlocked();

        // Null = the sleep menu may open. The start hour is read off the game's bed rule,
        // with a fallback when it is out of range.
        internal static string SleepBlocked()
        {
            try
            {
                // An ongoing sleep blocks first, before the clock is checked.
                var ctrl = NetworkSingleton<SleepController>.Instance;
                if (ctrl != null && ctrl.IsSleepInProgress) return "Sleeping...";
                // Times are HHMM integers, e.g. 2130 for 9:30 PM.
                int now = S1API.GameTime.TimeManager.CurrentTime;
                int start = Bed.MIN_SLEEP_TIME;
                // A start hour outside 1..2359 falls back to 1800.
                if (start <= 0 || start > 2359) start = 1800;
                // Sleep is allowed from the start hour to midnight and from midnight up to 0400;
                // with start 1800, 2130 and 0300 pass but 1200 does not.
                if (now >= start || now <= 400) return null;
                int h = start / 100, min = start % 100;
                // The hour is converted to a 12-hour clock, e.g. 1800 gives "6:00 PM", 1230 gives
                // "12:30 PM" and 0000 gives "12:00 AM".
                return $"You can sleep from {(h % 12 == 0 ? 12 : h % 12)}:{min:00}{(h >= 12 ? " PM" : " AM")}";
            }
            catch { return null; }
        }

        // Opens the game's own sleep menu; the player picks how long to rest.
        // Team-dev equivalent of the Use/E prompt.
        internal static void DevSleep() => Sleep();
        internal static bool MenuOpen()
        {
            // Any exception reads as a closed menu.
            try { return Singleton<SleepMenu>.Instance != null && Singleton<SleepMenu>.Instance.IsMenuOpen; }
            catch { return false; }
        }

        // Team-dev lamp probe.
        internal static string LampInfo()
        {
            int lit = 0;
            foreach (Lamp l in Lamps.Values) if (l.Light != null && l.Light.enabled) lit++;
            // Counts registered handles and how many of their lights are enabled, e.g. "3 (1
            // lit)".
            return $"{Lamps.Count} ({lit} lit)";
        }

        // Team-dev: toggles every Camping Lantern.
        internal static string DevToggle()
        {
            // Each lantern is flipped separately, so a mix of lit and dark lanterns stays mixed
            // but swaps states; a record update and a Version increment happen for each one.
            foreach (Placed p in ZenroLix.Placement.Items)
            {
                if (p.Spec?.Id != "cg_lantern") continue;
                p.Active = !p.Active;
                if (p.Go != null && Lamps.TryGetValue(p.Go.GetInstanceID(), out Lamp l)) Apply(l, p.Active);
                ZenroLix.Placement.UpdateRecord(p);
                ZenroLix.Placement.Version++;
            }
            return LampInfo();
        }

        // Opens the game's sleep menu.
        static void Sleep()
        {
            // If there is no menu instance, nothing happens and nothing is logged; only an
            // exception writes a warning.
            try { Singleton<SleepMenu>.Instance?.OpenMenu(); }
            catch (System.Exception e) { Kit.Log?.Warning($"Camping Gear: couldn't open the sleep menu ({e.Message})."); }
        }

        public static void Update() { }
    }
}
