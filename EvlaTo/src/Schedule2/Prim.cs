using System.Collections.Generic;
using UnityEngine;

namespace Schedule2;

// Build-from-primitives helpers. They do not merge meshes.
internal static class Prim
{
    static readonly Dictionary<PrimitiveType, Mesh> Meshes = new();

    static Mesh MeshOf(PrimitiveType t)
    {
        // A cached mesh that Unity has destroyed compares null and is fetched again.
        if (Meshes.TryGetValue(t, out var m) && m != null) return m;
        var once = GameObject.CreatePrimitive(t);
        m = once.GetComponent<MeshFilter>().sharedMesh;
        // The throwaway primitive only lends its shared mesh; destroying it immediately keeps it
        // out of the scene.
        Object.DestroyImmediate(once);
        return Meshes[t] = m;
    }

    // Collider-less unless collider is set: just MeshFilter + MeshRenderer sharing the ONE cached primitive
    // mesh. Solid parts use a real CreatePrimitive.
    internal static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale,
                                    Material m, Vector3? euler, bool collider, string name)
    {
        var go = collider
            ? GameObject.CreatePrimitive(type)
            : new GameObject(type.ToString());
        if (!collider)
        {
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            go.AddComponent<MeshRenderer>();
        }
        var tr = go.transform;
        tr.SetParent(parent, false);
        tr.localPosition = pos;
        tr.localRotation = Quaternion.Euler(euler ?? Vector3.zero);
        tr.localScale = scale;
        // Both branches have a MeshRenderer: CreatePrimitive adds one, and the other path adds it
        // above.
        go.GetComponent<MeshRenderer>().sharedMaterial = m;
        if (name != null) go.name = name;
        return go;
    }
}
