/*
 * Builds the lab's visible objects from embedded glTF models. Load puts each model under a new
 * host object, converts every material's colours once across all loads, and swaps in cached tinted
 * copies of the materials named "tint". Station and Item build on Load by adding a click collider
 * or a scale. ProductSource and PackSource build each model once per key and keep it under a
 * single root placed far below the scene. Find and LocalBounds walk finished hierarchies to locate
 * a named part and to measure the visible meshes.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using S1API.Lifecycle;
using S1API.Products;
using S1API.UI;
using UnityEngine;
using DP_DmtLab.ZenroLix;

namespace DP_DmtLab.DordeTia
{
    static class LabModels
    {
        /// <summary>
        /// Instance IDs of the materials whose colours have already been converted. It is shared by
        /// every Load call, so a material reused by several models is converted only on the first
        /// load.
        /// </summary>
        static readonly HashSet<int> Fixed = new HashSet<int>();

        /// <summary>Loads an embedded glTF model under a new host, converting each material's colours once and tinting the materials named "tint".</summary>
        public static GameObject Load(string name, string file, Color? tint = null)
        {
            var host = new GameObject(name);
            var inner = GltfLoader.LoadEmbedded(file, host.transform);
            inner.name = "Model";
            foreach (var r in host.GetComponentsInChildren<Renderer>(true))
            {
                // The material array is edited as a copy and written back only when a slot was
                // swapped, so renderers with no tinted material keep their array untouched.
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    if (Fixed.Add(m.GetInstanceID()))   // converting twice would apply it twice
                    {
                        // The converted colour is also written to the _BaseColor property when the
                        // shader has one, so both colour slots end up with the same value.
                        var lin = m.color.gamma;
                        m.color = lin;
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", lin);
                        if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                            m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
                    }
                    // Tinting runs on every load, including materials converted on an earlier one.
                    // Materials whose names lack "tint" keep their shared material.
                    if (tint.HasValue && m.name.Contains("tint"))
                    {
                        mats[i] = TintOf(m, tint.Value);
                        changed = true;
                    }
                }
                if (changed) r.sharedMaterials = mats;
            }
            return host;
        }

        /// <summary>
        /// Tinted copies keyed by source material name plus the RGB hex of the tint, so every model
        /// asking for the same tint on the same material shares one copy.
        /// </summary>
        static readonly Dictionary<string, Material> Tinted = new Dictionary<string, Material>();

        static Material TintOf(Material m, Color c)
        {
            // the tint colour is used as given, not converted again
            var key = m.name + "|" + ColorUtility.ToHtmlStringRGB(c);
            // The null check lets a destroyed cached material be rebuilt instead of returned.
            if (Tinted.TryGetValue(key, out var cached) && cached != null) return cached;
            // The copy's name gets the hex suffix, which the key also uses; alpha plays no part in
            // either.
            var t = new Material(m) { name = m.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
            t.color = c;
            if (t.HasProperty("_BaseColor")) t.SetColor("_BaseColor", c);
            if (t.HasProperty("_EmissionColor") && t.IsKeywordEnabled("_EMISSION"))
                t.SetColor("_EmissionColor", c * 1.6f);
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Tinted[key] = t;
            return t;
        }

        /// <summary>Adds a box collider under the parent as the click target.</summary>
        public static void Box(Transform parent, Vector3 centre, Vector3 size)
        {
            var go = new GameObject(Kit.Prefix + "Collider");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = centre;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
        }

        public static GameObject Station(StationSpec s)
        {
            var o = Load(Kit.Prefix + s.Id, s.Model);
            // The box is centred at half its height, so a box 2 high spans y 0 to 2 and stands on
            // the host's origin.
            Box(o.transform, new Vector3(0f, s.Box.y * 0.5f, 0f), s.Box);
            return o;
        }

        public static GameObject Item(ItemDef d)
        {
            var o = Load(Kit.Prefix + d.Id, d.Model, d.Tint);
            // The host's first child is scaled, not the host, so the host keeps scale 1 and
            // callers can scale or place it freely.
            if (!Mathf.Approximately(d.Scale, 1f)) o.transform.GetChild(0).localScale *= d.Scale;
            return o;
        }

        /// <summary>Hidden source models, made once per product or pack and kept out of sight.</summary>
        static readonly Dictionary<string, GameObject> Sources = new Dictionary<string, GameObject>();

        public static GameObject ProductSource(ProductSpec p)
        {
            var key = "p:" + p.Key;
            // A null hit means the cached object was destroyed, so it is built again and the entry
            // replaced.
            if (Sources.TryGetValue(key, out var hit) && hit != null) return hit;
            var o = Load(Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
            // A failing decorate hook only logs a warning. The undecorated model is still cached
            // and returned.
            try { LabHost.Def.Decorate?.Invoke(p, o); }
            catch (System.Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: {p.Name}'s look ({e.Message})."); }
            o.transform.SetParent(SourceRoot, false);
            // Products go on the positive x side, 0.6 apart by cache size. Packs use the negative
            // side, so the two kinds don't overlap.
            o.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0f, 0f);
            // Colliders are removed so nothing clicks or bumps into the hidden copy.
            foreach (var c in o.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            o.SetActive(true);
            o.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = o;
            return o;
        }

        /// <summary>The hidden source model of a pack, made once per pack.</summary>
        public static GameObject PackSource(PackSpec p)
        {
            var key = "k:" + p.Id;
            if (Sources.TryGetValue(key, out var hit) && hit != null) return hit;
            var o = Load(Kit.Prefix + "Pack_" + p.Id, p.Model);
            o.transform.SetParent(SourceRoot, false);
            // Packs start at x -1 and step away from zero. With two entries cached, the next pack
            // sits at -2.2.
            o.transform.localPosition = new Vector3(-1f - Sources.Count * 0.6f, 0f, 0f);
            foreach (var c in o.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            o.SetActive(true);
            o.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = o;
            return o;
        }

        static Transform SourceRoot
        {
            get
            {
                if (_sourceRoot == null)
                {
                    _sourceRoot = new GameObject(Kit.Prefix + "Visuals");
                    // The root sits 900 units below the origin, so the source models stay out of
                    // view while remaining active.
                    _sourceRoot.transform.position = new Vector3(0f, -900f, 0f);
                    Object.DontDestroyOnLoad(_sourceRoot);
                    _sourceRoot.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _sourceRoot.transform;
            }
        }
        static GameObject _sourceRoot;

        public static Transform Find(Transform t, string name)
        {
            if (t == null || string.IsNullOrEmpty(name)) return null;
            // A name matches exactly or as a prefix before an underscore. "Lid" finds "Lid_2" but
            // not "Lidded". The search goes depth first, and the first match in child order wins.
            if (t.name == name || t.name.StartsWith(name + "_")) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = Find(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>Where the visible parts actually sit, in the root's local space, taken from the meshes of the renderers (particles left out).</summary>
        public static Bounds LocalBounds(Transform root, bool includeInactive = true)
        {
            bool has = false;
            Bounds b = default;
            foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
            {
                if (r == null) continue;
                // Particle renderers are skipped, since they have no mesh to measure.
                if (r.TryCast<ParticleSystemRenderer>() != null) continue;
                var mf = r.GetComponent<MeshFilter>();
                var sk = r.TryCast<SkinnedMeshRenderer>();
                Bounds mb;
                if (mf != null && mf.sharedMesh != null) mb = mf.sharedMesh.bounds;
                else if (sk != null && sk.sharedMesh != null) mb = sk.sharedMesh.bounds;
                else continue;
                // This maps the mesh's own space straight into the root's local space, so nested
                // transforms and rotations are folded in.
                var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var c = mb.center; var e = mb.extents;
                // The three low bits of i pick the sign of each axis. Example: i = 5 (binary 101)
                // gives the corner +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x,
                                                               (i & 2) == 0 ? -e.y : e.y,
                                                               (i & 4) == 0 ? -e.z : e.z));
                    if (!has) { b = new Bounds(p, Vector3.zero); has = true; } else b.Encapsulate(p);
                }
            }
            // If no renderer had a mesh, the default bounds are returned: zero size at the origin.
            return b;
        }
    }
}
