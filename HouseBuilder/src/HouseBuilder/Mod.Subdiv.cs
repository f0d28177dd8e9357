/*
 * Replaces the meshes under a root object with processed copies: Apply swaps in a subdivided copy
 * built by Cut, and Lift swaps in a copy shifted up by dy. Each MeshFilter under the root is
 * handled on its own, inactive ones included. Filters with no mesh, or with a mesh that is not
 * CPU-readable, are skipped, and an exception on one filter is swallowed so the rest still run.
 * The two passes keep separate caches, so running Lift after Apply lifts the subdivided mesh.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace HouseBuilder;

// Two mesh passes for kit buildings: cut edges longer than maxEdge by midpoint subdivision,
// so a point light shades floors and walls evenly, and lift every vertex by a fixed height.
// Results are cached by instance id, for the source mesh and the result alike, so a second
// pass over the same object reuses them.
internal static class Subdiv
{
    internal static void Apply(UnityEngine.GameObject root, float maxEdge)
    {
        if (root == null) return;
        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            try
            {
                var src = mf.sharedMesh;
                if (src == null || !src.isReadable) continue;
                // The result's own id is also a key, so a filter that already holds a cut mesh
                // gets it back instead of being cut again.
                if (Done.TryGetValue(src.GetInstanceID(), out var subbed) && subbed != null)
                {
                    mf.sharedMesh = subbed;
                    continue;
                }
                subbed = Cut(src, maxEdge);
                Done[src.GetInstanceID()] = subbed;
                Done[subbed.GetInstanceID()] = subbed;
                mf.sharedMesh = subbed;
            }
            catch { }
        }
    }

    // The lift is written into the mesh itself; transforms stay untouched.
    internal static void Lift(UnityEngine.GameObject root, float dy)
    {
        if (root == null) return;
        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            try
            {
                var src = mf.sharedMesh;
                if (src == null || !src.isReadable) continue;
                if (Lifted.TryGetValue(src.GetInstanceID(), out var done) && done != null)
                {
                    mf.sharedMesh = done;
                    continue;
                }
                // The copy leaves the source shared mesh at its old height for any other filter
                // that uses it; with dy 0.1, a vertex at y 2.0 becomes 2.1.
                done = UnityEngine.Object.Instantiate(src);
                done.name = src.name + "_lift";
                var v = done.vertices;
                var arr = new UnityEngine.Vector3[v.Length];
                for (int i = 0; i < arr.Length; i++) arr[i] = new UnityEngine.Vector3(v[i].x, v[i].y + dy, v[i].z);
                done.vertices = arr;
                done.RecalculateBounds();      // bounds still describe the old height
                Lifted[src.GetInstanceID()] = done;
                // Keying the result to itself means a second Lift on the same root returns this
                // mesh rather than adding dy again. The key ignores dy, so a later call with a
                // different dy reuses the first result.
                Lifted[done.GetInstanceID()] = done;
                mf.sharedMesh = done;
            }
            catch { }
        }
    }

    static Mesh Cut(Mesh src, float maxEdge)
    {
        var verts = src.vertices; var nrm = src.normals; var uv = src.uv;
        // Normals and UVs are used only when their counts match the vertices; otherwise each
        // vertex gets up and zero.
        bool hn = nrm != null && nrm.Length == verts.Length, hu = uv != null && uv.Length == verts.Length;
        var nv = new List<UnityEngine.Vector3>(); var nn = new List<UnityEngine.Vector3>(); var nu = new List<UnityEngine.Vector2>();
        var tris = new List<int[]>();
        // Edges are compared by squared length; maxEdge 0.5 gives max2 0.25.
        float max2 = maxEdge * maxEdge;
        for (int sm = 0; sm < src.subMeshCount; sm++)
        {
            var t = src.GetTriangles(sm);
            var tri = new List<int>();
            // {a,b,c,na,nb,nc,ua,ub,uc,depth}
            var q = new Stack<(UnityEngine.Vector3, UnityEngine.Vector3, UnityEngine.Vector3, UnityEngine.Vector3, UnityEngine.Vector3, UnityEngine.Vector3, UnityEngine.Vector2, UnityEngine.Vector2, UnityEngine.Vector2, int)>();
            // Trailing indices that do not make a full triangle are ignored.
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                q.Push((verts[t[i]], verts[t[i + 1]], verts[t[i + 2]],
                    hn ? nrm[t[i]] : UnityEngine.Vector3.up, hn ? nrm[t[i + 1]] : UnityEngine.Vector3.up, hn ? nrm[t[i + 2]] : UnityEngine.Vector3.up,
                    hu ? uv[t[i]] : UnityEngine.Vector2.zero, hu ? uv[t[i + 1]] : UnityEngine.Vector2.zero, hu ? uv[t[i + 2]] : UnityEngine.Vector2.zero, 0));
                // Each source triangle's stack is drained before the next is pushed, so output
                // follows the source triangle order.
                while (q.Count > 0)
                {
                    var (a, b, c, na, nb, nc, ua, ub, uc, d) = q.Pop();
                    float lab = (a - b).sqrMagnitude, lbc = (b - c).sqrMagnitude, lca = (c - a).sqrMagnitude;
                    float longest = Mathf.Max(lab, Mathf.Max(lbc, lca));
                    // The depth cap of 10 bounds each source triangle to at most 2^10 = 1024
                    // output triangles, even when maxEdge is zero or tiny.
                    if (longest <= max2 || d >= 10)
                    {
                        // Every triangle gets its own three vertices with their own normal and UV.
                        int o = nv.Count;
                        nv.Add(a); nv.Add(b); nv.Add(c);
                        nn.Add(na); nn.Add(nb); nn.Add(nc);
                        nu.Add(ua); nu.Add(ub); nu.Add(uc);
                        tri.Add(o); tri.Add(o + 1); tri.Add(o + 2);
                        continue;
                    }
                    // Split the longest edge; the new vertex takes the averaged normal and UV.
                    d += 1;
                    // On ties, the exact float comparison picks ab first, then bc; only the else
                    // branch splits ca.
                    if (longest == lab)
                    {
                        var m = (a + b) * 0.5f; var nm = (na + nb).normalized; var um = (ua + ub) * 0.5f;
                        // Both halves keep the vertex opposite the split edge and the a, b, c
                        // winding, so facing is unchanged.
                        q.Push((a, m, c, na, nm, nc, ua, um, uc, d));
                        q.Push((m, b, c, nm, nb, nc, um, ub, uc, d));
                    }
                    else if (longest == lbc)
                    {
                        var m = (b + c) * 0.5f; var nm = (nb + nc).normalized; var um = (ub + uc) * 0.5f;
                        q.Push((a, b, m, na, nb, nm, ua, ub, um, d));
                        q.Push((a, m, c, na, nm, nc, ua, um, uc, d));
                    }
                    else
                    {
                        var m = (c + a) * 0.5f; var nm = (nc + na).normalized; var um = (uc + ua) * 0.5f;
                        q.Push((a, b, m, na, nb, nm, ua, ub, um, d));
                        q.Push((m, b, c, nm, nb, nc, um, ub, uc, d));
                    }
                }
            }
            // Each submesh keeps its own index array, so material slots still line up.
            tris.Add(tri.ToArray());
        }
        var outMesh = new Mesh(); outMesh.name = src.name + "_lit";
        var result = outMesh;
        // With unshared vertices, more than 21,666 output triangles pass 65000 vertices and need
        // 32-bit indices.
        if (nv.Count > 65000) result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        result.vertices = nv.ToArray();
        result.normals = nn.ToArray();
        if (hu) result.uv = nu.ToArray();
        // subMeshCount has to be set before SetTriangles can fill each slot.
        result.subMeshCount = tris.Count;
        for (int i = 0; i < tris.Count; i++) result.SetTriangles(tris[i], i);
        result.RecalculateBounds();
        return result;
    }

    /// <summary>
    /// Entries stay across calls, keyed by both source and result instance ids.
    /// </summary>
    static readonly Dictionary<int, Mesh> Done = new Dictionary<int, Mesh>();
    static readonly Dictionary<int, Mesh> Lifted = new Dictionary<int, Mesh>();
}
