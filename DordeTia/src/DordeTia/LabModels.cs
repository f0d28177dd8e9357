/*
 * Builds Unity objects from the kit's embedded glTF models and keeps lasting templates of them.
 * Load places a model under a named wrapper, converts each material's colours to gamma space once
 * (tracked in Fixed), and swaps "tint" materials for shared tinted copies. Station and Item add a
 * collider or a scale on top of Load. ProductSource, StationSource and PackSource build
 * collider-free templates under one persistent root far below the scene and cache them in Sources.
 * StationSource needs ProductSource and LocalBounds to set the product on a generated box column.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using ZenroLix;

namespace DordeTia
{
    /// <summary>3D models for the lab's pieces, built out of the kit's catalogue.</summary>
    internal static class LabModels
    {
        /// <summary>
        /// Instance IDs of materials already converted. Converting a shared material a second time
        /// would shift its colour again, so this set lasts for the whole process.
        /// </summary>
        static readonly HashSet<int> Fixed = new HashSet<int>();
        /// <summary>
        /// Templates keyed by a prefix ("p:", "s:" or "k:") plus the product key or pack id. An
        /// entry whose object Unity has destroyed compares equal to null and is rebuilt.
        /// </summary>
        static readonly Dictionary<string, GameObject> Sources = new Dictionary<string, GameObject>();

        /// <summary>
        /// Lazily creates the parent of every template, 900 units below the origin.
        /// DontDestroyOnLoad keeps it across scene loads, and the hide flag keeps
        /// UnloadUnusedAssets from removing it.
        /// </summary>
        static Transform SourceRoot
        {
            get
            {
                // Unity's null check is also true after the object is destroyed, so a destroyed
                // root is simply recreated.
                if (_sourceRoot == null)
                {
                    _sourceRoot = new GameObject(Kit.Prefix + "Visuals");
                    _sourceRoot.transform.position = new Vector3(0f, -900f, 0f);
                    Object.DontDestroyOnLoad(_sourceRoot);
                    _sourceRoot.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _sourceRoot.transform;
            }
        }

        static GameObject _sourceRoot;

        /// <summary>A catalogue model under one name. `tint`, when set, replaces the named materials.</summary>
        public static GameObject Load(string name, string file, Color? tint = null)
        {
            var go = new GameObject(name);
            // Item relies on the model being the wrapper's first child when it scales it.
            var model = GltfLoader.LoadEmbedded(file, go.transform);
            model.name = "Model";

            // Each material's colours are converted to gamma space once; the catalogue's materials are
            // shared by everything that uses them, so each one is worked on only the first time.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // The sharedMaterials getter hands back an array copy, so replacements only take
                // effect when the array is assigned back below.
                var mats = r.sharedMaterials;
                bool dirty = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) { continue; }

                    // Add returns false for an ID already seen, so this block runs once per
                    // material even when many models share it.
                    if (Fixed.Add(m.GetInstanceID()))
                    {
                        m.color = m.color.gamma;
                        // Shaders that read _BaseColor instead of the main colour get the
                        // converted value too.
                        if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", m.color); }
                        // Emission is converted only where the keyword is on, since otherwise it
                        // isn't shown.
                        if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION")) { m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma); }
                    }

                    // Only materials whose name contains "tint" (case-sensitive) are swapped; the
                    // shared original is left unchanged for other users.
                    if (tint.HasValue && m.name.Contains("tint"))
                    {
                        mats[i] = TintOf(m, tint.Value);
                        dirty = true;
                    }
                }
                if (dirty) { r.sharedMaterials = mats; }
            }
            return go;
        }

        static readonly Dictionary<string, Material> Tinted = new Dictionary<string, Material>();

        /// <summary>The same material with the tint, made once per colour and shared.</summary>
        static Material TintOf(Material m, Color c)
        {
            // For example, material "captint" with pure red gives "captint|FF0000". Alpha is left
            // out of the key, so colours differing only in alpha share one copy.
            var key = m.name + "|" + ColorUtility.ToHtmlStringRGB(c);
            if (Tinted.TryGetValue(key, out var made) && made != null) { return made; }

            var dup = new Material(m) { name = m.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
            dup.color = c;
            if (dup.HasProperty("_BaseColor")) { dup.SetColor("_BaseColor", c); }
            // Emission is 1.6 times the tint, so the piece glows brighter than its base colour.
            if (dup.HasProperty("_EmissionColor") && dup.IsKeywordEnabled("_EMISSION")) { dup.SetColor("_EmissionColor", c * 1.6f); }
            dup.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Tinted[key] = dup;
            return dup;
        }

        public static void Box(Transform parent, Vector3 centre, Vector3 size)
        {
            // The collider sits on its own child so it can be offset from the parent's pivot;
            // centre and size are in the parent's local space.
            var go = new GameObject(Kit.Prefix + "Collider");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = centre;
            go.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>A station out of the kit, standing on the floor, sized to its collider.</summary>
        public static GameObject Station(StationSpec s)
        {
            var go = Load(Kit.Prefix + s.Id, s.Model);
            // Centring the box at half its height makes it span from the wrapper's origin upward.
            // For example, a box 1.2 tall covers y 0 to 1.2.
            Box(go.transform, new Vector3(0f, s.Box.y * 0.5f, 0f), s.Box);
            return go;
        }

        /// <summary>A hand-carryable item out of the kit, at its own scale.</summary>
        public static GameObject Item(ItemDef d)
        {
            var go = Load(Kit.Prefix + d.Id, d.Model, d.Tint);
            // The model child is scaled, not the wrapper, so the wrapper keeps unit scale; at a
            // scale of 1 the multiply is skipped.
            if (!Mathf.Approximately(d.Scale, 1f)) { go.transform.GetChild(0).localScale *= d.Scale; }
            return go;
        }
        /// <summary>The product's own model, without colliders, placed off to the side and cached per
        /// product. A station built out of it is in `StationSource`.</summary>
        public static GameObject ProductSource(ProductSpec p)
        {
            var key = "p:" + p.Key;
            if (Sources.TryGetValue(key, out var cached) && cached != null) { return cached; }

            var src = Load(Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
            // A failing Decorate hook is logged as a warning, and the model is kept undecorated.
            try { LabHost.Def.Decorate?.Invoke(p, src); } catch (System.Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: {p.Name}'s look ({ex.Message})."); }
            src.transform.SetParent(SourceRoot, false);
            // Slots 0.6 units apart along +x, counted from all cached entries, keep templates from
            // overlapping; packs use −x.
            src.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0f, 0f);
            // Templates carry no colliders, so copies made from them carry none either.
            foreach (var c in src.GetComponentsInChildren<Collider>(true)) { Object.Destroy(c); }
            src.SetActive(true);
            src.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = src;
            return src;
        }

        /// <summary>A station of the product, at least the spec's thickness tall: the product's model on
        /// top, and below it a plain column in the product's material filling the rest. Cached.</summary>
        public static GameObject StationSource(ProductSpec p)
        {
            var key = "s:" + p.Key;
            if (Sources.TryGetValue(key, out var cached) && cached != null) { return cached; }

            // This creates the product template first if needed, so its entry is counted before
            // this root's slot is computed.
            var bottle = ProductSource(p);
            var root = new GameObject(Kit.Prefix + "Station_" + p.Key);
            root.transform.SetParent(SourceRoot, false);
            root.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0.5f, 0f);

            var bounds = LocalBounds(bottle.transform);
            // For example, StationThick 0.5 with a model 0.2 tall gives thick 0.5 and air 0.3. A
            // model 0.7 tall gives thick 0.7 and air 0, so no column is built.
            var thick = Mathf.Max(p.StationThick, bounds.size.y);
            var air = thick - bounds.size.y;

            // The product's model, whole, with its top at the top of the station.
            var top = Object.Instantiate(bottle, root.transform);
            top.name = "Top";
            // Rotation and scale are reset so the bounds, measured in the template's own space,
            // hold in the root's space.
            top.transform.localRotation = Quaternion.identity;
            top.transform.localScale = Vector3.one;
            // Centres the model on x and z and puts bounds.max.y at thick/2, with the root's
            // origin at mid-height. For example, thick 0.5 and max.y 0.1 give y 0.15, which puts
            // the top at 0.25.
            top.transform.localPosition = new Vector3(-bounds.center.x, thick * 0.5f - bounds.max.y, -bounds.center.z);

            // The space below it is filled by a column down to the station's bottom.
            float stackH = air;
            // Columns thinner than 0.0001 are skipped.
            if (stackH > 0.0001f)
            {
                Material plain = null;
                foreach (var r in bottle.GetComponentsInChildren<Renderer>(true))
                {
                    var m = r.sharedMaterial;
                    // Takes the first material without "art" in its lowercased name; failing that,
                    // it keeps the first material met.
                    if (m != null && !m.name.ToLowerInvariant().Contains("art")) { plain = m; break; }
                    if (plain == null) { plain = m; }
                }
                var stack = new GameObject("Stack");
                stack.transform.SetParent(root.transform, false);
                // The column runs from −thick/2 up to −thick/2 + air, which is exactly where the
                // model's bottom sits.
                stack.transform.localPosition = new Vector3(0f, -thick * 0.5f + stackH * 0.5f, 0f);
                // 97% of the model's footprint keeps the column's sides inside the model's
                // outline.
                stack.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(bounds.size.x * 0.97f, stackH, bounds.size.z * 0.97f));
                var mr = stack.AddComponent<MeshRenderer>();
                if (plain != null) { mr.sharedMaterial = plain; }
            }
            root.SetActive(true);
            root.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = root;
            return root;
        }

        /// <summary>A cube mesh, to stand as the station's base column when the product's own
        /// geometry is too low to serve.</summary>
        static Mesh BoxMesh(Vector3 size)
        {
            var h = size * 0.5f;
            var dirs = new[] { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            foreach (var n in dirs)
            {
                // The helper axis must not be parallel to the face normal, so the up and down
                // faces use right instead.
                var u = n.y != 0f ? Vector3.right : Vector3.up;
                var v = Vector3.Cross(n, u);
                var w = Vector3.Cross(n, v);
                var o = verts.Count;
                for (int a = 0; a < 4; a++)
                {
                    // a = 0 to 3 walks (−1,−1), (1,−1), (1,1), (−1,1) around the quad, so
                    // triangles (0,1,2) and (0,2,3) cover it.
                    var cu = a == 1 || a == 2 ? 1f : -1f;
                    var cv = a >= 2 ? 1f : -1f;
                    verts.Add(Vector3.Scale(n + v * cu + w * cv, h));
                    normals.Add(n);
                    uvs.Add(new Vector2(cu * 0.5f + 0.5f, cv * 0.5f + 0.5f));
                }
                tris.Add(o); tris.Add(o + 1); tris.Add(o + 2);
                tris.Add(o); tris.Add(o + 2); tris.Add(o + 3);
            }
            // The Il2Cpp mesh setters take the managed lists wrapped as Il2CppStructArray.
            var mesh = new Mesh { name = Kit.Prefix + "StationStack", vertices = new Il2CppStructArray<Vector3>(verts.ToArray()), normals = new Il2CppStructArray<Vector3>(normals.ToArray()), uv = new Il2CppStructArray<Vector2>(uvs.ToArray()) };
            mesh.SetTriangles(new Il2CppStructArray<int>(tris.ToArray()), 0);
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        /// <summary>A pack's own model, without colliders, placed off to the side and cached.</summary>
        public static GameObject PackSource(PackSpec p)
        {
            var key = "k:" + p.Id;
            if (Sources.TryGetValue(key, out var cached) && cached != null) { return cached; }

            var src = Load(Kit.Prefix + "Pack_" + p.Id, p.Model);
            src.transform.SetParent(SourceRoot, false);
            // Packs start at x = −1 and go further negative, clear of the product and station
            // templates.
            src.transform.localPosition = new Vector3(-1f - (Sources.Count * 0.6f), 0f, 0f);
            foreach (var c in src.GetComponentsInChildren<Collider>(true)) { Object.Destroy(c); }
            src.SetActive(true);
            src.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = src;
            return src;
        }

        /// <summary>Finds a GameObject in the model by its name, or by the name followed by "_" and a
        /// suffix; null if absent.</summary>
        public static Transform Find(Transform t, string name)
        {
            if (t == null || string.IsNullOrEmpty(name)) { return null; }
            // Search is depth-first, the node itself before its children, and the first match
            // wins. "Lid" matches "Lid_2" but not "Lid2".
            if (t.name == name || t.name.StartsWith(name + "_")) { return t; }
            for (int i = 0; i < t.childCount; i++)
            {
                var hit = Find(t.GetChild(i), name);
                if (hit != null) { return hit; }
            }
            return null;
        }

        /// <summary>Bounds in `root`'s own space, over the model's meshes, so pieces are sized from the
        /// geometry itself.</summary>
        public static Bounds LocalBounds(Transform root, bool includeInactive = true)
        {
            // The first corner starts the bounds, so the origin isn't pulled in. With no meshes, a
            // zero-size bounds at the origin comes back.
            bool any = false;
            Bounds b = default;
            foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
            {
                // Particle renderers are skipped, since their size isn't the model's geometry.
                if (r == null || r.TryCast<ParticleSystemRenderer>() != null) { continue; }
                var mf = r.GetComponent<MeshFilter>();
                Bounds lb;
                if (mf != null && mf.sharedMesh != null) { lb = mf.sharedMesh.bounds; }
                else { var s = r.TryCast<SkinnedMeshRenderer>(); if (s == null || s.sharedMesh == null) { continue; } lb = s.sharedMesh.bounds; }

                // Maps the mesh's own space into root's space, because mesh bounds are stored in
                // mesh-local coordinates.
                var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var c = lb.center;
                var e = lb.extents;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 1, 2 and 4 of i pick the sign on x, y and z, covering all eight
                    // corners. Corners of rotated meshes are therefore still enclosed, though the
                    // fit may be loose.
                    var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else { b.Encapsulate(p); }
                }
            }
            return b;
        }
    }
}
