using UnityEngine;
using DP_VapeLab.ZenroLix;

namespace DP_VapeLab.DordeTia
{
    /// <summary>Loads the 3D models for stations, items, products and packs.</summary>
    internal static class LabModels
    {
        /// <summary>
        /// Holds the instance IDs of materials already converted. Materials are shared between
        /// models, and converting one twice would shift its colour a second time.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> Fixed = new System.Collections.Generic.HashSet<int>();

        private static Transform SourceRoot
        {
            get
            {
                if (_sourceRoot == null)
                {
                    // The root sits far below the map, survives scene loads and is kept from being
                    // unloaded as an unused asset.
                    _sourceRoot = new GameObject(Kit.Prefix + "Visuals");
                    _sourceRoot.transform.position = new Vector3(0f, -900f, 0f);   // never seen
                    Object.DontDestroyOnLoad(_sourceRoot);
                    _sourceRoot.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _sourceRoot.transform;
            }
        }

        private static GameObject _sourceRoot;

        /// <summary>A model under its own name, its own colliders stripped.</summary>
        public static GameObject Load(string name, string file, Color? tint = null)
        {
            var go = new GameObject(name);
            // The loader's root is renamed "Model". Item scales it through GetChild(0), which
            // expects it to be the first child.
            ZenroLix.GltfLoader.LoadEmbedded(file, go.transform).name = "Model";
            // glTF colours are in sRGB, the renderers work with them linear. Without this
            // every model looks right in Blender and too bright in the game, because a
            // colour value is only a linear 0.44 if somebody said it was.
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = rend.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    // Once per material.
                    if (Fixed.Add(m.GetInstanceID()))
                    {
                        Color flat;
                        m.color = flat = m.color.gamma;
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", flat);
                        // Emission is converted only when the keyword is on; otherwise the colour
                        // isn't used.
                        if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                            m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
                    }
                    // Only materials whose name contains "tint" (case-sensitive) are recoloured.
                    if (tint != null && m.name.Contains("tint"))
                    {
                        mats[i] = TintOf(m, tint.Value);
                        changed = true;
                    }
                }
                // sharedMaterials hands back a copy of the array, so swapped entries take effect
                // only when it is assigned back.
                if (changed) rend.sharedMaterials = mats;
            }
            return go;
        }

        private static readonly System.Collections.Generic.Dictionary<string, Material> Tinted =
            new System.Collections.Generic.Dictionary<string, Material>();

        /// <summary>
        /// The cache key is the material name plus the RGB hex, for example "Body_tint|FF8000".
        /// Alpha is not part of the key, and an entry that has been destroyed is rebuilt.
        /// </summary>
        private static Material TintOf(Material m, Color c)
        {
            string key = m.name + "|" + ColorUtility.ToHtmlStringRGB(c);
            if (Tinted.TryGetValue(key, out var made) && made != null) return made;
            // The copy keeps whatever the part is decorated with (the matte, the wibble and
            // such), so the import's material isn't modified for anything else.
            var copy = new Material(m) { name = m.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
            copy.color = c;
            if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", c);
            if (copy.HasProperty("_EmissionColor") && copy.IsKeywordEnabled("_EMISSION"))
                copy.SetColor("_EmissionColor", c * 1.6f);
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Tinted[key] = copy;
            return copy;
        }

        /// <summary>A station's collider, named so it doesn't conflict with the model's.</summary>
        public static void Box(Transform parent, Vector3 centre, Vector3 size)
        {
            var go = new GameObject(Kit.Prefix + "Collider");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = centre;
            go.AddComponent<BoxCollider>().size = size;
        }

        // ----------------------------------------------------------------- stations

        /// <summary>A station's model, standing on its own box collider.</summary>
        public static GameObject Station(StationSpec s)
        {
            var go = Load(Kit.Prefix + s.Id, s.Model);
            // The floor is at zero, the box stands on it and goes up.
            Box(go.transform, new Vector3(0f, s.Box.y * 0.5f, 0f), s.Box);
            return go;
        }

        // ----------------------------------------------------------------- items

        /// <summary>An item's model, scaled by its spec.</summary>
        public static GameObject Item(ItemDef d)
        {
            var go = Load(Kit.Prefix + d.Id, d.Model, d.Tint);
            // The "Model" child is scaled rather than the root, so the root keeps scale 1.
            if (!Mathf.Approximately(d.Scale, 1f)) go.transform.GetChild(0).localScale *= d.Scale;
            return go;
        }

        // ----------------------------------------------------------------- products

        // One source model per product and per pack, built once and kept out of sight
        // under the source root.
        private static readonly System.Collections.Generic.Dictionary<string, GameObject> Sources =
            new System.Collections.Generic.Dictionary<string, GameObject>();

        public static GameObject ProductSource(ProductSpec p)
        {
            string key = "p:" + p.Key;
            // Each source is built only once, unless Unity has destroyed it.
            if (Sources.TryGetValue(key, out var made) && made != null) return made;
            var go = Load(Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
            // If decoration fails, the product still gets its plain model.
            try { LabHost.Def.Decorate?.Invoke(p, go); }
            catch (System.Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: {p.Name}'s look ({ex.Message})."); }
            go.transform.SetParent(SourceRoot, false);
            // Each product source is placed 0.6 further along x by the number of sources so far.
            // Packs go the other way from -1, so the third source is at 1.2 as a product or at
            // -2.2 as a pack.
            go.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0f, 0f);
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
            go.SetActive(true);
            go.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = go;
            return go;
        }

        public static GameObject PackSource(PackSpec p)
        {
            string key = "k:" + p.Id;
            if (Sources.TryGetValue(key, out var made) && made != null) return made;
            var go = Load(Kit.Prefix + "Pack_" + p.Id, p.Model);
            go.transform.SetParent(SourceRoot, false);
            go.transform.localPosition = new Vector3(-1f - Sources.Count * 0.6f, 0f, 0f);
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
            go.SetActive(true);
            go.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sources[key] = go;
            return go;
        }

        // ----------------------------------------------------------------- lookups

        public static Transform Find(Transform t, string name)
        {
            // Matches the node itself, then searches depth-first and returns the first hit. "Lid"
            // matches "Lid" and "Lid_2" but not "Lidded".
            if (t == null || string.IsNullOrEmpty(name)) return null;
            if (t.name == name || t.name.StartsWith(name + "_")) return t;
            for (int i = 0; i < t.childCount; i++)
            { var f = Find(t.GetChild(i), name); if (f != null) return f; }
            return null;
        }

        /// <summary>The bounds of a model's own meshes, in the root's space. Inactive objects
        /// count unless told otherwise.</summary>
        public static Bounds LocalBounds(Transform root, bool includeInactive = true)
        {
            // With no usable renderer the result is default(Bounds), which has a zero centre and
            // zero size.
            var first = false;
            var b = default(Bounds);
            foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
            {
                // Not a particle system's renderer, whose bounds aren't the model's.
                if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue;
                var mf = r.GetComponent<MeshFilter>();
                Bounds ob;
                var smr = r.TryCast<SkinnedMeshRenderer>();
                // A plain mesh first, a skinned one otherwise.
                if (mf != null && mf.sharedMesh != null) ob = mf.sharedMesh.bounds;
                else if (smr != null && smr.sharedMesh != null) ob = smr.sharedMesh.bounds;
                else continue;

                // A mesh's own bounds are its own centre and half-size, so the corners coming
                // from them are already in its own space and only the object's transform stands
                // between those and the root's space too.
                Matrix4x4 m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var c = ob.center; var e = ob.extents;
                // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i = 5 is (+x, -y, +z).
                // The result is axis-aligned in the root's space, so rotated parts give a looser
                // box.
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }
    }
}
