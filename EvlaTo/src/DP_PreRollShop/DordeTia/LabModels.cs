/*
 * Builds game objects from embedded glTF models and keeps hidden copies of them for reuse. Load
 * makes a parent object, loads the model under it as "Model", converts each material's colours to
 * gamma space once (tracked by instance id in Fixed) and, given a tint, swaps materials whose name
 * contains "tint" for cached tinted copies from TintOf. Station and Item build on Load by adding a
 * collider or a scale. ProductSource and PackSource keep one collider-free copy per key in
 * Sources, parked under a shared root below the world. Find and LocalBounds search and measure a
 * model's hierarchy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DP_PreRollShop.ZenroLix;

namespace DP_PreRollShop.DordeTia
{
    internal static class LabModels
    {
        /// <summary>
        /// Materials whose colours were already converted, by instance id, so a
        /// shared material is only converted once.
        /// </summary>
        private static readonly HashSet<int> Fixed = new HashSet<int>();
        /// <summary>
        /// Hidden source models, keyed "p:" plus a product key or "k:" plus a pack id so both kinds
        /// share one dictionary; its Count also sets where each new source is placed.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Sources = new Dictionary<string, GameObject>();
        /// <summary>
        /// Tinted copies keyed by material name plus the tint's RGB hex, so two materials with the
        /// same name and tint resolve to the same copy.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Material> Tinted = new System.Collections.Generic.Dictionary<string, Material>();

        /// <summary>One material per source material and tint, shared by every copy.</summary>
        private static Material TintOf(Material m, Color c)
        {
            // Only RGB goes into the key, so tints differing only in alpha share a copy; for
            // example pure red gives "FF0000".
            string key = m.name + "|" + ColorUtility.ToHtmlStringRGB(c);
            Material t;
            // A destroyed cached copy compares equal to null under Unity's overload, so it is
            // rebuilt rather than returned.
            if (Tinted.TryGetValue(key, out t) && t != null) { return t; }
            t = new Material(m) { name = m.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
            t.color = c;
            if (t.HasProperty("_BaseColor")) { t.SetColor("_BaseColor", c); }
            // Emission is only recoloured when the material already has it enabled, at 1.6 times
            // the tint so it reads brighter than the base colour.
            if (t.HasProperty("_EmissionColor") && t.IsKeywordEnabled("_EMISSION"))
            { t.SetColor("_EmissionColor", c * 1.6f); }
            // DontUnloadUnusedAsset keeps the copy alive even while no renderer references it.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Tinted[key] = t;
            return t;
        }

        /// <summary>
        /// Parent of the hidden source models, kept below the world and across
        /// scene loads.
        /// </summary>
        private static GameObject _sourceRoot;

        private static Transform SourceRoot
        {
            get
            {
                // Also true after the root has been destroyed, in which case a new root is made.
                if (_sourceRoot == null)
                {
                    _sourceRoot = new GameObject(Kit.Prefix + "Visuals");
                    // Far below the world, so the source models parked here are out of view.
                    _sourceRoot.transform.position = new Vector3(0f, -900f, 0f);
                    UnityEngine.Object.DontDestroyOnLoad(_sourceRoot);
                    _sourceRoot.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _sourceRoot.transform;
            }
        }

        /// <summary>
        /// Loads an embedded model, converts each material's colours once and,
        /// given a tint, swaps the tintable materials for tinted copies.
        /// </summary>
        public static GameObject Load(string name, string file, Color? tint = null)
        {
            var go = new GameObject(name);
            // Item relies on this model being the parent's first child when it scales GetChild(0).
            var model = GltfLoader.LoadEmbedded(file, go.transform);
            model.name = "Model";
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // The array is edited in place and only takes effect once assigned back to the
                // renderer further down.
                var mats = r.sharedMaterials;
                bool touched = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) { continue; }
                    // shared materials are converted only once
                    if (Fixed.Add(m.GetInstanceID()))
                    {
                        // The gamma-converted colour is also written to _BaseColor for shaders
                        // that read that property instead of _Color.
                        Color c = (m.color = m.color.gamma);
                        if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", c); }
                        if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                            m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
                    }
                    // The tint is checked after conversion, so TintOf copies the already converted
                    // material and the cache key uses its name.
                    if (tint.HasValue && m.name.Contains("tint"))
                    {
                        mats[i] = TintOf(m, tint.Value);
                        touched = true;
                    }
                }
                // Renderers with no swapped slot are left untouched.
                if (touched) { r.sharedMaterials = mats; }
            }
            return go;
        }

        /// <summary>
        /// A box collider under the parent, centred and sized in its local space.
        /// </summary>
        public static void Box(Transform parent, Vector3 centre, Vector3 size)
        {
            var c = new GameObject(Kit.Prefix + "Collider");
            c.transform.SetParent(parent, false);
            c.transform.localPosition = centre;
            c.AddComponent<BoxCollider>().size = size;
        }

        public static GameObject Station(StationSpec s)
        {
            var go = Load(Kit.Prefix + s.Id, s.Model);
            // The box is raised by half its height so its bottom sits at the model's pivot: a
            // height of 2 gives a centre at y 1, spanning 0 to 2.
            Box(go.transform, new Vector3(0f, s.Box.y * 0.5f, 0f), s.Box);
            return go;
        }

        public static GameObject ProductSource(ProductSpec p)
        {
            string key = "p:" + p.Key;
            GameObject src;
            if (Sources.TryGetValue(key, out src) && src != null) { return src; }
            src = Load(Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
            // A failing Decorate is only logged; the source is still parked and cached with its
            // undecorated look.
            try { LabHost.Def.Decorate?.Invoke(p, src); }
            catch (Exception ex)
            {
                Kit.Log?.Warning(LabHost.Def.Title + ": " + p.Name + "'s look (" + ex.Message + ").");
            }
            src.transform.SetParent(SourceRoot, false);
            // Each new product source sits 0.6 further along x, counting every cached source;
            // packs go the other way from -1, so the two rows do not overlap.
            src.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0f, 0f);
            // Colliders are removed so the hidden sources never take part in physics; Destroy runs
            // at the end of the frame.
            foreach (var c in src.GetComponentsInChildren<Collider>(true))
            { UnityEngine.Object.Destroy(c); }
            src.SetActive(true);
            src.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = src;
            return src;
        }

        public static GameObject Item(ItemDef d)
        {
            var go = Load(Kit.Prefix + d.Id, d.Model, d.Tint);
            // Approximately avoids touching the scale when it is effectively 1.
            if (!Mathf.Approximately(d.Scale, 1f)) { go.transform.GetChild(0).localScale *= d.Scale; }
            return go;
        }

        public static GameObject PackSource(PackSpec p)
        {
            string key = "k:" + p.Id;
            GameObject src;
            if (Sources.TryGetValue(key, out src) && src != null) { return src; }
            src = Load(Kit.Prefix + "Pack_" + p.Id, p.Model);
            src.transform.SetParent(SourceRoot, false);
            src.transform.localPosition = new Vector3(-1f - Sources.Count * 0.6f, 0f, 0f);
            foreach (var c in src.GetComponentsInChildren<Collider>(true))
            { UnityEngine.Object.Destroy(c); }
            src.SetActive(true);
            src.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = src;
            return src;
        }

        public static Transform Find(Transform t, string name)
        {
            if (t == null || string.IsNullOrEmpty(name)) { return null; }
            // Matches the exact name or the name followed by "_" and more, so "Lid" finds "Lid_2"
            // but not "Lidded"; the search is depth-first and returns the first match in child
            // order.
            if (t.name == name || t.name.StartsWith(name + "_")) { return t; }
            for (int i = 0; i < t.childCount; i++)
            {
                var r = Find(t.GetChild(i), name);
                if (r != null) { return r; }
            }
            return null;
        }
        /// <summary>
        /// The bounds of the meshes under root, in root's space, taken from the
        /// meshes themselves rather than from the renderers' world bounds.
        /// Particle renderers are skipped.
        /// </summary>
        public static Bounds LocalBounds(Transform root, bool includeInactive = true)
        {
            // The first corner seeds the bounds; with no usable mesh the result is an empty Bounds
            // at root's origin.
            bool seen = false;
            Bounds b = new Bounds();
            foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
            {
                if (r == null || r.TryCast<ParticleSystemRenderer>() != null) { continue; }
                Bounds mb;
                var mf = r.GetComponent<MeshFilter>();
                var sk = r.TryCast<SkinnedMeshRenderer>();
                if (mf != null && mf.sharedMesh != null) { mb = mf.sharedMesh.bounds; }
                else if (sk != null && sk.sharedMesh != null) { mb = sk.sharedMesh.bounds; }
                else { continue; }
                // Maps points from the mesh's local space into root's space, so the result ignores
                // root's own position, rotation and scale.
                var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var c = mb.center;
                var e = mb.extents;
                // The three low bits of i pick the sign on each axis, giving all eight corners; i
                // = 5 (binary 101) gives +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(c + new Vector3(
                        (i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    if (!seen) { b = new Bounds(p, Vector3.zero); seen = true; }
                    else { b.Encapsulate(p); }
                }
            }
            return b;
        }
    }
}
