/*
 * Builds game objects from embedded model files through GltfLoader. Load creates an owner object,
 * converts each material's colours to gamma space once per material instance, and replaces
 * materials whose name contains "tint" with shared tinted copies. Station and Item wrap Load and
 * add a box collider or a scale. ProductSource and PackSource load a model once per key, strip its
 * colliders and park it under a persistent root far below the scene. Find and LocalBounds locate
 * named parts and measure a model in its own space.
 */
using System;
using System.Collections.Generic;
using DP_EdiblesKitchen.ZenroLix;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DP_EdiblesKitchen.DordeTia;

/// <summary>Loads the embedded models into a lab. Source copies are kept under a
/// root that is not destroyed on load, and clones of those are what the rest of
/// the code moves around.</summary>
static class LabModels
{
    /// <summary>
    /// Instance IDs of materials already converted; shared materials appear in many loads and would
    /// otherwise be brightened again on each one.
    /// </summary>
    private static readonly HashSet<int> Fixed = new HashSet<int>();

    public static GameObject Load(string name, string file, Color? tint = null)
    {
        var owner = new GameObject(name);
        var model = GltfLoader.LoadEmbedded(file, owner.transform);
        model.name = "Model";

        foreach (var r in owner.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) { continue; }
                if (Fixed.Add(m.GetInstanceID()))
                {
                    // Base colour goes from linear to gamma space; the emission colour is
                    // converted only when the _EMISSION keyword is on.
                    var gamma = m.color.gamma;
                    m.color = gamma;
                    if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", gamma); }
                    if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                    {
                        m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
                    }
                }
                // A tint applies only when one is given and only to materials whose name contains
                // "tint", matched case-sensitively.
                if (tint.HasValue && m.name.Contains("tint"))
                {
                    mats[i] = TintOf(m, tint.Value);
                    changed = true;
                }
            }
            // sharedMaterials hands back a copy of the array, so the edited array has to be
            // assigned back.
            if (changed) { r.sharedMaterials = mats; }
        }
        return owner;
    }

    /// <summary>
    /// Tinted copies keyed by source material name and RGB hex, so every item with the same
    /// material and colour shares one material; alpha is not part of the key.
    /// </summary>
    private static readonly Dictionary<string, Material> Tinted = new Dictionary<string, Material>();

    private static Material TintOf(Material m, Color c)
    {
        var key = m.name + "|" + ColorUtility.ToHtmlStringRGB(c);
        // A cached copy that Unity has destroyed compares equal to null and is built again.
        if (Tinted.TryGetValue(key, out var shared) && shared != null) { return shared; }
        var t = new Material(m) { name = m.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
        t.color = c;
        if (t.HasProperty("_BaseColor")) { t.SetColor("_BaseColor", c); }
        if (t.HasProperty("_EmissionColor") && t.IsKeywordEnabled("_EMISSION"))
        {
            // Emission is 1.6 times the tint, so (0.5, 0.25, 0) glows as (0.8, 0.4, 0).
            t.SetColor("_EmissionColor", c * 1.6f);
        }
        // Kept from being unloaded as unused, because it lives on in the cache beyond any one
        // scene.
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Tinted[key] = t;
        return t;
    }

    /// <summary>A collider so the game's raycast can hit the item.</summary>
    public static void Box(Transform parent, Vector3 centre, Vector3 size)
    {
        var box = new GameObject(ZenroLix.Kit.Prefix + "Collider");
        box.transform.SetParent(parent, false);
        box.transform.localPosition = centre;
        box.AddComponent<BoxCollider>().size = size;
    }

    public static GameObject Station(StationSpec s)
    {
        var go = Load(ZenroLix.Kit.Prefix + s.Id, s.Model);
        // The box is centred at half its height so it sits on the pivot: a box 1.2 tall is centred
        // at y 0.6.
        Box(go.transform, new Vector3(0f, s.Box.y * 0.5f, 0f), s.Box);
        return go;
    }

    public static GameObject Item(ItemDef d)
    {
        var go = Load(ZenroLix.Kit.Prefix + d.Id, d.Model, d.Tint);
        // Scale goes on the first child, the loaded model, so the owner's own transform keeps
        // scale 1.
        if (!Mathf.Approximately(d.Scale, 1f)) { go.transform.GetChild(0).localScale *= d.Scale; }
        return go;
    }

    private static readonly Dictionary<string, GameObject> Sources = new Dictionary<string, GameObject>();

    private static Transform SourceRoot
    {
        get
        {
            if (_sourceRoot == null)
            {
                _sourceRoot = new GameObject(ZenroLix.Kit.Prefix + "Visuals");
                // The root sits 900 units below the origin so the sources stay out of view.
                _sourceRoot.transform.position = new Vector3(0f, -900f, 0f);
                UnityEngine.Object.DontDestroyOnLoad(_sourceRoot);
                _sourceRoot.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            return _sourceRoot.transform;
        }
    }

    private static GameObject _sourceRoot;

    /// <summary>A drug product's look, loaded once and kept in the source root.</summary>
    public static GameObject ProductSource(ProductSpec p)
    {
        // The "p:" and "k:" prefixes keep a product and a pack with the same ID from sharing a
        // cache entry.
        var key = "p:" + p.Key;
        if (Sources.TryGetValue(key, out var ready) && ready != null) { return ready; }
        var go = Load(ZenroLix.Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
        // If decoration throws, the failure is logged and the undecorated model is kept.
        try { LabHost.Def.Decorate?.Invoke(p, go); }
        catch (Exception error)
        { ZenroLix.Kit.Log?.Warning($"{LabHost.Def.Title}: {p.Name}'s look ({error.Message})."); }
        go.transform.SetParent(SourceRoot, false);
        // Each new source is offset by 0.6 on x for every source already cached; packs run the
        // other way from -1.0, so the two kinds never overlap.
        go.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0f, 0f);
        // Colliders are removed so the hidden sources cannot be hit by raycasts.
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.Destroy(c);
        }
        go.SetActive(true);
        go.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Sources[key] = go;
        return go;
    }

    public static GameObject PackSource(PackSpec p)
    {
        var key = "k:" + p.Id;
        if (Sources.TryGetValue(key, out var ready) && ready != null) { return ready; }
        var go = Load(ZenroLix.Kit.Prefix + "Pack_" + p.Id, p.Model);
        go.transform.SetParent(SourceRoot, false);
        go.transform.localPosition = new Vector3(-1.0f - Sources.Count * 0.6f, 0f, 0f);
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.Destroy(c);
        }
        go.SetActive(true);
        go.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Sources[key] = go;
        return go;
    }

    /// <summary>A prop inside a model by its name, for parts that move.</summary>
    public static Transform Find(Transform t, string name)
    {
        if (t == null || string.IsNullOrEmpty(name)) { return null; }
        // Matches the exact name or the name plus an underscore suffix: "Lid" finds "Lid_2" but
        // not "Lidder". The search is depth-first, starts with t itself and returns the first hit.
        if (t.name == name || t.name.StartsWith(name + "_")) { return t; }
        for (int i = 0; i < t.childCount; i++)
        {
            var hit = Find(t.GetChild(i), name);
            if (hit != null) { return hit; }
        }
        return null;
    }

    /// <summary>Bounds of an object and its children in its own space, from the mesh
    /// bounds.</summary>
    public static Bounds LocalBounds(Transform root, bool includeInactive = true)
    {
        bool any = false;
        Bounds total = default;
        foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
        {
            // Particle renderers are skipped, and so is any renderer without a mesh.
            if (r == null || r.TryCast<ParticleSystemRenderer>() != null) { continue; }
            Bounds b;
            var mf = r.GetComponent<MeshFilter>();
            var skinned = r.TryCast<SkinnedMeshRenderer>();
            if (mf != null && mf.sharedMesh != null) { b = mf.sharedMesh.bounds; }
            else if (skinned != null && skinned.sharedMesh != null) { b = skinned.sharedMesh.bounds; }
            else { continue; }
            // Maps the renderer's space into the root's, so the eight corners of its mesh box can
            // be added to the total.
            var toLocal = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
            var c = b.center;
            var e = b.extents;
            // Bits 0, 1 and 2 of i choose the minus or plus extent on x, y and z: i = 5 gives (+x,
            // -y, +z).
            for (int i = 0; i < 8; i++)
            {
                var p = toLocal.MultiplyPoint3x4(c + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y,
                    (i & 4) == 0 ? -e.z : e.z));
                // The first corner seeds the box, so the origin is not included unless some corner
                // lies there.
                if (!any) { total = new Bounds(p, Vector3.zero); any = true; }
                else { total.Encapsulate(p); }
            }
        }
        // With no meshes this returns a default, zero-size box at the origin.
        return total;
    }
}
