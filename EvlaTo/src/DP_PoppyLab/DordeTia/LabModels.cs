using System.Collections.Generic;
using UnityEngine;
using DP_PoppyLab.ZenroLix;
namespace DP_PoppyLab.DordeTia;

// Loading a lab's own models from embedded glTF files.
internal static class LabModels
{
  /// <summary>
  /// Instance ids of materials already converted. A material shared between loads would otherwise
  /// be converted again: 0.5 becomes about 0.74, then about 0.87 on a second pass.
  /// </summary>
  static readonly HashSet<int> Fixed = new HashSet<int>();

  // The kit's model loader with a gamma tidy added: each material's colours are converted
  // once, and materials named "tint" take the given tint.
  public static GameObject Load(string name, string file, Color? tint = null)
  {
    var go = new GameObject(name);
    var model = GltfLoader.LoadEmbedded(file, go.transform);
    model.name = "Model";
    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
    {
      // sharedMaterials gives a copy of the array. Colour edits change the material objects
      // themselves, but swapped-in tint copies only count once the array is assigned back.
      var mats = r.sharedMaterials;
      bool done = false;
      for (int i = 0; i < mats.Length; i++)
      {
        var m = mats[i];
        if (m == null) continue;
        // Conversion runs before tinting, so a tint copy is made from the corrected material.
        if (Fixed.Add(m.GetInstanceID()))
        {
          Color c = m.color.gamma;
          m.color = c;
          // "_BaseColor" is the URP Lit colour: it gets the same corrected colour.
          if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
          // An emission colour is corrected too, but only where the material switches
          // emission on.
          if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
            m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
        }
        // The match is case-sensitive and can fall anywhere in the name.
        if (tint != null && m.name.Contains("tint"))
        {
          mats[i] = TintOf(m, tint.Value);
          done = true;
        }
      }
      if (done) r.sharedMaterials = mats;
    }
    return go;
  }

  static readonly Dictionary<string, Material> Tinted = new Dictionary<string, Material>();
  // A copy of the model's accent material in a line's colour, cached by material name and
  // colour, so every model of a line shares one accent material.
  static Material TintOf(Material m, Color c)
  {
    // The key carries RGB only, so colours that differ only in alpha share one copy. Example key:
    // "Accent|FF8000".
    var key = m.name + "|" + ColorUtility.ToHtmlStringRGB(c);
    // A cached copy that has been destroyed compares equal to null, so it is rebuilt.
    if (Tinted.TryGetValue(key, out var t) && t != null) return t;
    t = new Material(m) { name = m.name + "_" + ColorUtility.ToHtmlStringRGB(c) };
    t.color = c;
    if (t.HasProperty("_BaseColor")) t.SetColor("_BaseColor", c);
    // Emission is pushed 1.6 times past the tint: (0.5, 0.25, 0) becomes (0.8, 0.4, 0).
    if (t.HasProperty("_EmissionColor") && t.IsKeywordEnabled("_EMISSION")) t.SetColor("_EmissionColor", c * 1.6f);
    t.hideFlags = HideFlags.DontUnloadUnusedAsset;
    Tinted[key] = t;
    return t;
  }

  // A station's solid block, centre set so the origin stays at the feet.
  public static void Box(Transform parent, Vector3 centre, Vector3 size)
  {
    var go = new GameObject(Kit.Prefix + "Collider");
    go.transform.SetParent(parent, false);
    go.transform.localPosition = centre;
    var c = go.AddComponent<BoxCollider>();
    c.size = size;
  }

  // A station spec's model and block, ready to place.
  public static GameObject Station(StationSpec s)
  {
    var go = Load(Kit.Prefix + s.Id, s.Model);
    // A box 2 tall centred at y=1 spans 0..2, so its bottom sits at the origin.
    Box(go.transform, new Vector3(0, s.Box.y * 0.5f, 0), s.Box);
    return go;
  }

  // A material item's model, with a line's tint on its accent.
  public static GameObject Item(ItemDef d)
  {
    var go = Load(Kit.Prefix + d.Id, d.Model, d.Tint);
    // Only the loaded model under the root is scaled, which leaves the root's own transform alone.
    if (!Mathf.Approximately(d.Scale, 1f)) go.transform.GetChild(0).localScale *= d.Scale;
    return go;
  }

  // Source models parked out of sight, with their colliders removed.
  static readonly Dictionary<string, GameObject> Sources = new Dictionary<string, GameObject>();
  static Transform SourceRoot
  {
    get
    {
      if (_sourceRoot == null)
      {
        _sourceRoot = new GameObject(Kit.Prefix + "Visuals");
        _sourceRoot.transform.position = new Vector3(0, -900, 0);
        Object.DontDestroyOnLoad(_sourceRoot);
        _sourceRoot.hideFlags = HideFlags.DontUnloadUnusedAsset;
      }
      return _sourceRoot.transform;
    }
  }
  static GameObject _sourceRoot;

  // A product's source model, cached by its key.
  public static GameObject ProductSource(ProductSpec p)
  {
    var key = "p:" + p.Key;
    // A cached source that has been destroyed is loaded again.
    if (Sources.TryGetValue(key, out var go) && go != null) return go;
    go = Load(Kit.Prefix + "Product_" + p.Key, p.Model, p.Tint);
    // A failing Decorate is logged, and the undecorated model is still cached.
    try { LabHost.Def.Decorate?.Invoke(p, go); }
    catch (System.Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: {p.Name}'s look ({e.Message})."); }
    go.transform.SetParent(SourceRoot, false);
    // Sources sit 0.6 apart. Products run along +x from 0, and packs run along -x from -1, so the
    // two rows never overlap: the fifth source lands at 2.4 or -3.4.
    go.transform.localPosition = new Vector3(Sources.Count * 0.6f, 0, 0);
    foreach (var c in go.GetComponentsInChildren<Collider>(true))
      Object.Destroy(c);
    go.SetActive(true);
    go.hideFlags = HideFlags.DontUnloadUnusedAsset;
    Sources[key] = go;
    return go;
  }

  // A pack's source model, cached by its id.
  public static GameObject PackSource(PackSpec p)
  {
    var key = "k:" + p.Id;
    if (Sources.TryGetValue(key, out var go) && go != null) return go;
    go = Load(Kit.Prefix + "Pack_" + p.Id, p.Model);
    go.transform.SetParent(SourceRoot, false);
    go.transform.localPosition = new Vector3(-1f - Sources.Count * 0.6f, 0, 0);
    foreach (var c in go.GetComponentsInChildren<Collider>(true))
      Object.Destroy(c);
    go.SetActive(true);
    go.hideFlags = HideFlags.DontUnloadUnusedAsset;
    Sources[key] = go;
    return go;
  }

  // A child found by its name, or by its name followed by "_".
  public static Transform Find(Transform t, string name)
  {
    if (t == null || string.IsNullOrEmpty(name)) return null;
    // "Lid" matches "Lid" and "Lid_2" but not "Lids". The search is depth-first, checks each node
    // before its children, and returns the first match.
    if (t.name == name || t.name.StartsWith(name + "_")) return t;
    for (int i = 0; i < t.childCount; i++)
    {
      var f = Find(t.GetChild(i), name);
      if (f != null) return f;
    }
    return null;
  }

  // A model's extents in `root`'s space: every renderer's mesh bounds are carried into that
  // space and encapsulated. Particle renderers and renderers without a mesh are skipped.
  public static Bounds LocalBounds(Transform root, bool includeInactive = true)
  {
    bool any = false;
    Bounds total = new Bounds();
    foreach (var r in root.GetComponentsInChildren<Renderer>(includeInactive))
    {
      if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue;
      var mf = r.GetComponent<MeshFilter>();
      var smr = r.TryCast<SkinnedMeshRenderer>();
      Bounds b;
      if (mf != null && mf.sharedMesh != null) b = mf.sharedMesh.bounds;
      else if (smr != null && smr.sharedMesh != null) b = smr.sharedMesh.bounds;
      else continue;
      // Each of the mesh box's eight corners is carried into root's space.
      var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
      Vector3 c = b.center, e = b.extents;
      for (int i = 0; i < 8; i++)
      {
        // Bits 0, 1 and 2 of i pick the sign for x, y and z. For example, i=5 gives +x, -y, +z.
        var corner = m.MultiplyPoint3x4(c + new Vector3(((i & 1) == 0 ? -e.x : e.x), ((i & 2) == 0 ? -e.y : e.y), ((i & 4) == 0 ? -e.z : e.z)));
        // The first corner starts the box. Encapsulating into the default Bounds would drag the
        // origin in. With no usable renderer, the result is a zero box at the origin.
        if (!any) { total = new Bounds(corner, Vector3.zero); any = true; }
        else total.Encapsulate(corner);
      }
    }
    return total;
  }
}
