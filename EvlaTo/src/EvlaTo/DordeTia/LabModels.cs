#if IL2CPP
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using EvlaTo.ZenroLix;

namespace EvlaTo.DordeTia
{
    /// <summary>One lab's meshes, built from its model files rather than from bundled prefabs.</summary>
    internal static class LabModels
    {
        /// <summary>
        /// The imported colours are treated as linear, so the base colours and any enabled
        /// emission go up a gamma. Gated per material, so a second look at a model leaves
        /// what's already right alone.
        /// </summary>
        private static readonly HashSet<int> Fixed = new();

        public static GameObject Load(string name, string file, Color? tint = null)
        {
            var host = new GameObject(name);
            GltfLoader.LoadEmbedded(file, host.transform).name = "Model";
            foreach (var r in host.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                var touched = false; // a tinted material is new (there's only one per colour), and the rest are already right
                for (var i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    if (Fixed.Add(m.GetInstanceID()))
                    {
                        m.color = m.color.gamma;
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.color);
                        if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION")) m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
                    }
                    if (tint == null || !m.name.Contains("tint")) continue;
                    mats[i] = TintOf(m, tint.Value);
                    touched = true;
                }
                if (touched) r.sharedMaterials = mats;
            }
            return host;
        }

        /// <summary>The same model, its coloured parts rebuilt in another colour; one new material per colour, kept for the run.</summary>
        private static readonly Dictionary<string, Material> Tinted = new();

        private static Material TintOf(Material m, Color c)
        {
            var key = m.name + "|" + ColorUtility.ToHtmlStringRGB(c);
            if (Tinted.TryGetValue(key, out var found) && found) return found;
            var t = new Material(m) { name = m.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
            t.color = c;
            if (t.HasProperty("_BaseColor")) t.SetColor("_BaseColor", c);
            if (t.HasProperty("_EmissionColor") && t.IsKeywordEnabled("_EMISSION")) t.SetColor("_EmissionColor", c * 1.6f);
            t.hideFlags = HideFlags.HideAndDontSave;
            return Tinted[key] = t;
        }

        /// <summary>A box collider for aiming, on its own child object.</summary>
        public static void Box(Transform parent, Vector3 centre, Vector3 size)
        {
            var c = new GameObject(Kit.Prefix + "Collider");
            c.transform.SetParent(parent, false);
            c.transform.localPosition = centre;
            c.AddComponent<BoxCollider>().size = size;
        }

        // ---- the things they are ------------------------------------------------

        public static GameObject Station(StationSpec s)
        {
            var g = Load(Kit.Prefix + s.Id, s.Model);
            Box(g.transform, new Vector3(0f, s.Box.y * 0.5f, 0f), s.Box);
            return g;
        }

        /// <summary>An item's model, tinted with the item's colour and scaled by its scale.</summary>
        public static GameObject Item(ItemDef d)
        {
            var g = Load(Kit.Prefix + d.Id, d.Model, d.Tint);
            if (!Mathf.Approximately(d.Scale, 1f)) g.transform.GetChild(0).localScale *= d.Scale;
            return g;
        }

        /// <summary>One hidden, untouched copy of a product's look, without colliders, kept for the run.</summary>
        public static GameObject ProductSource(ProductSpec p)
        {
            var key = "p:" + p.Key;
            if (Sources.TryGetValue(key, out var got) && got) return got;
            var g = Load(Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
            try { LabHost.Def.Decorate?.Invoke(p, g); }
            catch (System.Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: {p.Name}'s look ({e.Message})."); }
            g.transform.SetParent(SourceRoot, false);
            g.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0f, 0f);
            foreach (var c in g.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            g.SetActive(true);
            g.hideFlags = HideFlags.HideAndDontSave;
            Sources[key] = g;
            return g;
        }

        /// <summary>One hidden, untouched copy of a pack's look, the same way.</summary>
        public static GameObject PackSource(PackSpec p)
        {
            var key = "k:" + p.Id;
            if (Sources.TryGetValue(key, out var got) && got) return got;
            var g = Load(Kit.Prefix + "Pack_" + p.Id, p.Model);
            g.transform.SetParent(SourceRoot, false);
            g.transform.localPosition = new Vector3(-1f - Sources.Count * 0.6f, 0f, 0f);
            foreach (var c in g.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            g.SetActive(true);
            g.hideFlags = HideFlags.HideAndDontSave;
            Sources[key] = g;
            return g;
        }

        private static readonly Dictionary<string, GameObject> Sources = new();

        /// <summary>Where the hidden source looks live, far below the world, active.</summary>
        private static Transform SourceRoot
        {
            get
            {
                if (_sourceRoot == null)
                {
                    _sourceRoot = new GameObject(Kit.Prefix + "Visuals");
                    _sourceRoot.transform.position = new Vector3(0f, -900f, 0f);
                    Object.DontDestroyOnLoad(_sourceRoot);
                    _sourceRoot.hideFlags = HideFlags.HideAndDontSave;
                }
                return _sourceRoot.transform;
            }
        }

        private static GameObject _sourceRoot;

        /// <summary>A part by name, or by a name followed by "_" and more.</summary>
        public static Transform Find(Transform t, string name)
        {
            if (t == null || string.IsNullOrEmpty(name)) return null;
            if (t.name == name || t.name.StartsWith(name + "_")) return t;
            for (var i = 0; i < t.childCount; i++) { var f = Find(t.GetChild(i), name); if (f != null) return f; }
            return null;
        }

        /// <summary>A whole model's bounds in its host's own space, from the corners of every mesh, skinned ones included.</summary>
        public static Bounds LocalBounds(Transform root, bool includeInactive = true)
        {
            var any = false;
            var b = new Bounds();
            foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
            {
                if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue;
                var mf = r.GetComponent<MeshFilter>();
                var src = r.TryCast<SkinnedMeshRenderer>();
                Bounds b2;
                if (mf != null && mf.sharedMesh != null) b2 = mf.sharedMesh.bounds;
                else if (src != null && src.sharedMesh != null) b2 = src.sharedMesh.bounds;
                else continue;

                var toRoot = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var c = b2.center; var e = b2.extents;
                for (var i = 0; i < 8; i++)
                {
                    var p = toRoot.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            return b;
        }
    }
}
#endif
