/*
 * Creates child GameObjects shaped as Unity primitives, parented, placed, rotated, scaled and
 * given a material in one call. Collider-less parts all share one cached mesh per primitive type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Schedule2;

// One shared mesh per primitive type.
internal static class Prim {
    static readonly Dictionary<PrimitiveType, Mesh> Meshes = new();
    static Mesh MeshOf(PrimitiveType t) {
        // The m != null check rebuilds a cached mesh that was destroyed.
        if (Meshes.TryGetValue(t, out var m) && m != null) return m;
        var tmp = GameObject.CreatePrimitive(t);
        m = tmp.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.DestroyImmediate(tmp);
        Meshes[t] = m; return m;
    }
    // collider = a real primitive with its own collider.
    internal static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material m, Vector3? euler, bool collider, string name) {
        GameObject o;
        if (collider) { o = GameObject.CreatePrimitive(type); }
        else {
            // Without a collider, only a filter and a renderer are added, so the part takes no
            // part in physics collisions.
            o = new GameObject(type.ToString());
            o.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            o.AddComponent<MeshRenderer>();
        }
        var t = o.transform; t.SetParent(parent, false);
        t.localPosition = pos; t.localRotation = Quaternion.Euler(euler ?? Vector3.zero); t.localScale = scale;
        o.GetComponent<MeshRenderer>().sharedMaterial = m;
        if (name != null) o.name = name;
        return o;
    }
}
