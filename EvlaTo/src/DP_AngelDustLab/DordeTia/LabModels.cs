/*
 * Builds in-game objects from embedded GLB models. Load places a model under a new root and
 * converts each material to gamma colour space, once per material instance. It also swaps
 * materials whose name contains "tint" for a cached tinted copy. ProductSource and PackSource
 * cache one object per key and park it under a persistent root 900 units below the origin, with
 * its colliders removed. Station adds a box collider, and Item applies the item's scale. Find and
 * LocalBounds locate named children and measure a model in its root's space.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DP_AngelDustLab.ZenroLix;
using UnityEngine;

namespace DP_AngelDustLab.DordeTia;

/// <summary>
/// Turns a GLB into something that behaves like a game prop: materials are
/// gamma-corrected once, tinted slots get a cached tinted copy, stations get a box
/// collider, and product and pack sources are parked off-world without colliders.
/// </summary>
internal static class LabModels
{
    // Materials already gamma-corrected, by instance id.
    private static readonly HashSet<int> Fixed = new();

    /// <summary>
    /// Created on first use and kept across scene loads; sources are laid out along its x axis.
    /// </summary>
    private static Transform SourceRoot
    {
        get
        {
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
    private static GameObject _sourceRoot;

    /// <summary>A tinted copy of a material, cached per (source, color).</summary>
    private static readonly Dictionary<string, Material> Tinted = new();

    /// <summary>
    /// Loads a GLB under a new root named <paramref name="name"/>, converts each
    /// material's colors to gamma once and swaps slots named "tint" for a tinted copy.
    /// </summary>
    public static GameObject Load(string name, string file, Color? tint = null)
    {
        var go = new GameObject(name);
        var model = GltfLoader.LoadEmbedded(file, go.transform);
        model.name = "Model";
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials; bool any = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                // Add returns false for a material already corrected, so a material shared by
                // several models is converted once; a second pass would shift its colours again.
                bool c = Fixed.Add(((Object)m).GetInstanceID());
                if (c)
                {
                    // _BaseColor too: URP shaders read that instead of _Color.
                    var fix = m.color = m.color.gamma;
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", fix);
                    if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                        m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
                }

                // The name must contain lower-case "tint"; only this renderer's array gets the
                // copy, and the source material is left unchanged.
                if (tint.HasValue && ((Object)m).name.Contains("tint"))
                    { mats[i] = TintOf(m, tint.Value); any = true; }
            }
            // sharedMaterials returns a copy of the array, so replacements take effect only when
            // it is assigned back.
            if (any) r.sharedMaterials = mats;
        }
        return go;
    }

    private static Material TintOf(Material m, Color c)
    {
        // keyed by source name + color, so one lab's tint never shows through another's
        string key = ((Object)m).name + "|" + ColorUtility.ToHtmlStringRGB(c);
        // A cached copy that Unity has destroyed compares equal to null and is rebuilt.
        if (Tinted.TryGetValue(key, out var cached) && cached != null) return cached;
        var copy = new Material(m) { name = ((Object)m).name + "_" + ColorUtility.ToHtmlStringRGB(c) };
        copy.color = c;
        // URP-lit surfaces read _BaseColor: copy.color alone writes only _Color.
        if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", c);
        // Emission is tinted only when the source has emission on, at 1.6 times the tint: a tint
        // of (0.5, 0.2, 0.1) emits (0.8, 0.32, 0.16).
        if (copy.HasProperty("_EmissionColor") && copy.IsKeywordEnabled("_EMISSION")) copy.SetColor("_EmissionColor", c * 1.6f);
        copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Tinted[key] = copy;
        return copy;
    }

    private static readonly Dictionary<string, GameObject> Sources = new();

    /// <summary>One source object per product, decorated by the lab and parked off-world.</summary>
    public static GameObject ProductSource(ProductSpec p)
    {
        // The "p:" and "k:" prefixes keep product keys and pack ids from colliding in the shared
        // Sources cache.
        var key = "p:" + p.Key;
        if (Sources.TryGetValue(key, out var existing) && existing != null) return existing;
        var go = Load(Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
        // A failing Decorate is logged, and the undecorated model is still used.
        try { LabHost.Def.Decorate?.Invoke(p, go); }
        catch (System.Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: {p.Name}'s look ({e.Message})."); }
        go.transform.SetParent(SourceRoot, false);
        // Position comes from the cache size at creation: the third source made sits at x 1.2 if
        // it is a product, or at -1 - 1.2 = -2.2 if it is a pack, so products and packs fan out on
        // opposite sides.
        go.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0f, 0f);
        // Colliders are destroyed so the parked sources take no part in physics.
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
        go.SetActive(true);
        go.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Sources[key] = go;
        return go;
    }

    public static GameObject PackSource(PackSpec p)
    {
        var key = "k:" + p.Id;
        if (Sources.TryGetValue(key, out var existing) && existing != null) return existing;
        var go = Load(Kit.Prefix + "Pack_" + p.Id, p.Model);
        go.transform.SetParent(SourceRoot, false);
        go.transform.localPosition = new Vector3(-1f - Sources.Count * 0.6f, 0f, 0f);
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
        go.SetActive(true);
        go.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Sources[key] = go;
        return go;
    }

    public static Transform Find(Transform t, string name)
    {
        if (t == null || string.IsNullOrEmpty(name)) return null;
        // A node named exactly name, or name plus "_" and a suffix, matches: "Lid" finds "Lid_2"
        // but not "Lid2". The search is depth-first and returns the first hit.
        if (t.name == name || t.name.StartsWith(name + "_")) return t;
        for (int i = 0; i < t.childCount; i++) { var f = Find(t.GetChild(i), name); if (f != null) return f; }
        return null;
    }

    /// <summary>
    /// The bounds of root's mesh renderers in root's own space; particle renderers
    /// are skipped.
    /// </summary>
    public static Bounds LocalBounds(Transform root, bool includeInactive = true)
    {
        // With no usable renderer, the result stays default bounds: centred on the origin with
        // zero size.
        bool any = false;
        Bounds b = default;
        foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
        {
            if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue;
            var mf = r.GetComponent<MeshFilter>();
            var sk = r.TryCast<SkinnedMeshRenderer>();
            Bounds lb;
            if (mf != null && mf.sharedMesh != null) lb = mf.sharedMesh.bounds;
            else if (sk != null && sk.sharedMesh != null) lb = sk.sharedMesh.bounds;
            else continue;
            // Maps each renderer's mesh space into root's space, so rotated or scaled children are
            // measured where they sit.
            var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
            var c = lb.center; var e = lb.extents;
            // Bits 0, 1 and 2 of i choose minus or plus extent on x, y and z, visiting all eight
            // corners of the mesh box; i = 5 is (+x, -y, +z).
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(c + new Vector3(((i & 1) == 0 ? -e.x : e.x), ((i & 2) == 0 ? -e.y : e.y), ((i & 4) == 0 ? -e.z : e.z)));
                // The first corner seeds the bounds, so the origin is not pulled into them.
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        return b;
    }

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
        // With the box centred at half its height, a box 2 high spans 0 to 2 above the model's
        // origin.
        var go = Load(Kit.Prefix + s.Id, s.Model);
        // The collider stands on the origin.
        Box(go.transform, new Vector3(0f, s.Box.y * 0.5f, 0f), s.Box);
        return go;
    }

    /// <summary>An item's model, scaled by the item's own scale.</summary>
    public static GameObject Item(ItemDef d)
    {
        var go = Load(Kit.Prefix + d.Id, d.Model, d.Tint);
        // The scale goes on the first child, the loaded model, so the root stays at unit scale; a
        // scale of about 1 is skipped.
        if (!Mathf.Approximately(d.Scale, 1f))
            go.transform.GetChild(0).localScale *= d.Scale;
        return go;
    }
}
