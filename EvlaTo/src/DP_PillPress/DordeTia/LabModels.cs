/*
 * Builds game objects from embedded glTF models. Load fixes each material's colours once and
 * substitutes cached tinted copies, and Station and Item wrap it with a collider or a scale.
 * ProductSource and PackSource keep one display copy each under a hidden holder that survives
 * scene loads. Find searches a hierarchy by name, and LocalBounds measures meshes in a root's
 * space. The Fixed, Tinted and Sources caches are static, so each material is converted once and
 * each source is built once per process.
 */
using System.Collections.Generic;
using DP_PillPress.ZenroLix;
using UnityEngine;

namespace DP_PillPress.DordeTia;

// Loads the models and puts them where the game expects them.
internal static class LabModels
{
    /// <summary>
    /// SourceRoot creates this on first use; Unity's overloaded null check means a destroyed holder
    /// is created again.
    /// </summary>
    private static GameObject? _sourceRoot;

    // A hidden holder far below the world for the display sources, kept across scene loads.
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

    // Each material's colours are moved to gamma space once; materials named "tint" get the tinted copy.
    public static GameObject Load(string name, string file, Color? tint = null)
    {
        var host = new GameObject(name);
        // The model goes under host as its first child, and Item relies on that when it scales
        // child 0.
        var model = GltfLoader.LoadEmbedded(file, host.transform);
        model.name = "Model";
        foreach (var r in host.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            bool dirty = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                // Keying by instance ID means a material shared by several models is converted
                // only once; converting it twice would push its colour through the gamma curve
                // again.
                if (Fixed.Add(m.GetInstanceID()))
                {
                    var c = m.color.gamma;
                    m.color = c;
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                    // Emission is converted only when the _EMISSION keyword is on.
                    if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION")) m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
                }
                // The name test is case-sensitive, and only materials whose name contains "tint"
                // are swapped for a copy.
                if (tint.HasValue && m.name.Contains("tint")) { mats[i] = TintOf(m, tint.Value); dirty = true; }
            }
            // sharedMaterials hands back a copy of the array, so the edited array must be assigned
            // back for the swap to take effect.
            if (dirty) r.sharedMaterials = mats;
        }
        return host;
    }

    private static readonly System.Collections.Generic.HashSet<int> Fixed = new();

    // Tinted copies, one per material and colour.
    private static readonly System.Collections.Generic.Dictionary<string, Material> Tinted = new();

    private static Material TintOf(Material m, Color c)
    {
        // The key is the material name plus the RGB hex and ignores alpha, for example
        // "Body_tint|FF0000".
        var key = m.name + "|" + ColorUtility.ToHtmlStringRGB(c);
        if (Tinted.TryGetValue(key, out var hit) && hit != null) return hit;
        var t = new Material(m) { name = m.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
        t.color = c;
        if (t.HasProperty("_BaseColor")) t.SetColor("_BaseColor", c);
        // Emission is pushed past the base colour, so (0.5, 0.2, 0.1) becomes (0.8, 0.32, 0.16).
        if (t.HasProperty("_EmissionColor") && t.IsKeywordEnabled("_EMISSION")) t.SetColor("_EmissionColor", c * 1.6f);
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return Tinted[key] = t;
    }

    public static void Box(Transform parent, Vector3 centre, Vector3 size)
    {
        var box = new GameObject(Kit.Prefix + "Collider");
        // SetParent with false keeps local values, so centre is measured in the parent's space.
        box.transform.SetParent(parent, false); box.transform.localPosition = centre;
        box.AddComponent<BoxCollider>().size = size;
    }

    // Station = the glb's own geometry. Box = where the walls are.
    public static GameObject Station(StationSpec s)
    {
        var host = Load(Kit.Prefix + s.Id, s.Model);
        // Centring at half the height puts the box's bottom at the host's origin: a height of 2
        // gives a centre y of 1 and a span from 0 to 2.
        Box(host.transform, new Vector3(0, s.Box.y * 0.5f, 0), s.Box);
        return host;
    }

    public static GameObject Item(ItemDef d)
    {
        var host = Load(Kit.Prefix + d.Id, d.Model, d.Tint);
        // The model child is scaled rather than the host, so the host stays at unit scale; scales
        // roughly equal to 1 are skipped.
        if (!Mathf.Approximately(d.Scale, 1f)) host.transform.GetChild(0).localScale *= d.Scale;
        return host;
    }

    public static Transform Find(Transform t, string name)
    {
        if (t == null || string.IsNullOrEmpty(name)) return null;
        // This is a depth-first search that returns the first hit, matching the exact name or the
        // name plus an underscore suffix, so "Door" finds "Door_1" but not "Doorway".
        if (t.name == name || t.name.StartsWith(name + "_")) return t;
        for (int i = 0; i < t.childCount; i++) { var f = Find(t.GetChild(i), name); if (f != null) return f; }
        return null;
    }

    // One display source per product and per pack, built once and reused.
    private static readonly Dictionary<string, GameObject> Sources = new();

    public static GameObject ProductSource(ProductSpec p)
    {
        var key = "p:" + p.Key;
        // The cached source is reused unless Unity has destroyed it, in which case it is rebuilt.
        if (Sources.TryGetValue(key, out var have) && have != null) return have;
        var host = Load(Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
        // Decorate is optional, and if it throws, the undecorated source is still cached and
        // returned.
        try { LabHost.Def.Decorate?.Invoke(p, host); }
        catch (System.Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: {p.Name}'s look ({e.Message})."); }
        host.transform.SetParent(SourceRoot, false);
        // Products line up along +x, 0.6 apart, indexed by the count of all cached sources; packs
        // run the other way starting from x = -1.
        host.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0, 0);
        // Colliders are removed so the display copies have no physics.
        foreach (var c in host.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
        host.SetActive(true); host.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Sources[key] = host; return host;
    }

    public static GameObject PackSource(PackSpec p)
    {
        var key = "k:" + p.Id;
        if (Sources.TryGetValue(key, out var have) && have != null) return have;
        var host = Load(Kit.Prefix + "Pack_" + p.Id, p.Model);
        host.transform.SetParent(SourceRoot, false);
        host.transform.localPosition = new Vector3(-1f - Sources.Count * 0.6f, 0, 0);
        foreach (var c in host.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
        host.SetActive(true); host.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Sources[key] = host; return host;
    }

    // Bounds of all meshes under root, in root's local space.
    public static Bounds LocalBounds(Transform root, bool includeInactive = true)
    {
        // With no usable mesh, the result is the default Bounds: zero size at the origin.
        bool any = false; Bounds b = default;
        foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
        {
            if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue; // emission streaks aren't solid
            MeshFilter m = r.GetComponent<MeshFilter>();
            SkinnedMeshRenderer s = r.TryCast<SkinnedMeshRenderer>();
            Bounds mb;
            if (m != null && m.sharedMesh != null) mb = m.sharedMesh.bounds;
            else if (s != null && s.sharedMesh != null) mb = s.sharedMesh.bounds;
            else continue;
            // The mesh can be off-centre, so all eight corners go in, not just the centre.
            Matrix4x4 xf = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
            Vector3 c = mb.center, e = mb.extents;
            for (int i = 0; i < 8; i++)
            {
                // The low three bits of i pick each corner's sign: i = 5 gives +x, -y, +z.
                var p = xf.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                // The first corner seeds the bounds so the origin isn't wrongly included.
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
            }
        }
        return b;
    }
}
