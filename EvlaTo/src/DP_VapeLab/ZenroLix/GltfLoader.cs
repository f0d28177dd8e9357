/*
 * Turns GLB bytes, from an embedded resource or a given array, into a GameObject tree under a new
 * top object. Load checks the header, parses the JSON chunk, builds every material up front, then
 * builds each root node. BuildNode recurses through children and builds each mesh index at most
 * once through a per-load cache that BuildMesh fills. ReadFloats and ReadIndices read accessor
 * data straight out of the single BIN chunk. glTF's axes are mirrored on z for positions, normals
 * and rotations, with triangle winding and the UV v axis flipped to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace DP_VapeLab.ZenroLix;

// Reads GLB models at runtime: the node hierarchy with its transforms, the
// meshes (vertices, normals, UVs) and their materials, converted from glTF's
// handedness to Unity's.
internal static class GltfLoader
{
    /// <summary>
    /// The model is named after the file without its extension, and a resource that can't be opened
    /// throws instead of returning null.
    /// </summary>
    public static GameObject LoadEmbedded(string fileName, Transform parent)
    {
        using var stream = Schedule2.Res.Open(Kit.ModelResourcePrefix + fileName);
        if (stream == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
        // The whole resource is copied into memory because Load reads the byte array at absolute
        // offsets.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return Load(ms.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
    }

    public static GameObject Load(byte[] glb, string name, Transform parent)
    {
        // The data must hold at least the 12-byte header plus the 8-byte JSON chunk header. Bytes
        // 12 to 15 give the JSON chunk length, and its text starts at byte 20.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67u) throw new InvalidDataException("Not a GLB file");
        int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
        var json = Encoding.UTF8.GetString(glb, 20, jsonLen);
        // The BIN chunk is taken to follow the JSON chunk directly, past its own 8-byte header.
        // For example, a 1000-byte JSON chunk puts the binary data at byte 1028. Every accessor
        // offset below is added to this.
        int binOffset = 20 + jsonLen + 8;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var materials = BuildMaterials(root);
        // Keyed by glTF mesh index, so nodes that reuse a mesh share one Mesh and one material
        // array.
        var meshCache = new Dictionary<int, (Mesh mesh, Material[] mats)>();

        var top = new GameObject(name);
        top.transform.SetParent(parent, false);

        var nodes = root.GetProperty("nodes");
        // A node listed in any children array is not a root. Only the others are built directly
        // under top, and the recursion reaches the rest.
        var isChild = new HashSet<int>();
        for (int i = 0; i < nodes.GetArrayLength(); i++)
            if (nodes[i].TryGetProperty("children", out var ch))
                foreach (var c in ch.EnumerateArray()) isChild.Add(c.GetInt32());
        for (int i = 0; i < nodes.GetArrayLength(); i++)
            if (!isChild.Contains(i)) BuildNode(root, nodes, i, top.transform, glb, binOffset, materials, meshCache);
        return top;
    }

    private static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent, byte[] glb, int bin, Material[] materials, Dictionary<int, (Mesh, Material[])> meshCache)
    {
        var node = nodes[index];
        // Unnamed nodes are named "node" plus their index.
        var go = new GameObject(node.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index);
        var t = go.transform;
        t.SetParent(parent, false);

        // glTF is right-handed and Unity left-handed, so translations have z negated.
        if (node.TryGetProperty("translation", out var tr))
            t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
        // Mirroring z means negating the quaternion's x and y parts, so rotations turn the same
        // way in the mirrored space. Scale needs no change.
        if (node.TryGetProperty("rotation", out var q))
            t.localRotation = new Quaternion(-q[0].GetSingle(), -q[1].GetSingle(), q[2].GetSingle(), q[3].GetSingle());
        if (node.TryGetProperty("scale", out var s))
            t.localScale = new Vector3(s[0].GetSingle(), s[1].GetSingle(), s[2].GetSingle());

        if (node.TryGetProperty("mesh", out var meshRef))
        {
            int mi = meshRef.GetInt32();
            if (!meshCache.TryGetValue(mi, out var m)) m = meshCache[mi] = BuildMesh(root, mi, glb, bin, materials);
            go.AddComponent<MeshFilter>().sharedMesh = m.Item1;
            var mr = go.AddComponent<MeshRenderer>();
            // Materials are copied into an Il2Cpp array because that is the type sharedMaterials
            // takes. There is one material per submesh, in primitive order.
            var arr = new Il2CppReferenceArray<Material>(m.Item2.Length);
            for (int i = 0; i < m.Item2.Length; i++) arr[i] = m.Item2[i];
            mr.sharedMaterials = arr;
        }

        // Children are parented to this node's transform, so their local values apply relative to
        // it.
        if (node.TryGetProperty("children", out var children))
            foreach (var c in children.EnumerateArray()) BuildNode(root, nodes, c.GetInt32(), t, glb, bin, materials, meshCache);
    }

    private static (Mesh mesh, Material[] mats) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
    {
        var meshJson = root.GetProperty("meshes")[meshIndex];
        var primitives = meshJson.GetProperty("primitives");
        // All primitives share these vertex lists, and each primitive becomes its own submesh.
        // baseVert marks where a primitive's vertices start, so its indices are shifted by that
        // amount.
        var allVerts = new List<Vector3>(); var allUv = new List<Vector2>(); var allNormals = new List<Vector3>();
        var submeshTris = new List<int[]>(); var submeshMats = new List<Material>();

        foreach (var prim in primitives.EnumerateArray())
        {
            var attrs = prim.GetProperty("attributes");
            int baseVert = allVerts.Count;

            var posAcc = attrs.GetProperty("POSITION").GetInt32();
            var pos = ReadFloats(root, posAcc, glb, bin, out int n);
            for (int i = 0; i < n; i++) allVerts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));

            // Each attribute list grows by n for every primitive so that it stays as long as the
            // vertex list. A missing normal becomes up and a missing UV becomes zero.
            if (attrs.TryGetProperty("NORMAL", out var nrmAcc))
            {
                var nrm = ReadFloats(root, nrmAcc.GetInt32(), glb, bin, out _);
                for (int i = 0; i < n; i++) allNormals.Add(new Vector3(nrm[i * 3], nrm[i * 3 + 1], -nrm[i * 3 + 2]));
            }
            else for (int i = 0; i < n; i++) allNormals.Add(Vector3.up);

            if (attrs.TryGetProperty("TEXCOORD_0", out var uvAcc))
            {
                var uv = ReadFloats(root, uvAcc.GetInt32(), glb, bin, out _);
                // glTF puts the UV origin at the top left and Unity at the bottom left, so v
                // becomes 1 minus v.
                for (int i = 0; i < n; i++) allUv.Add(new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]));
            }
            else for (int i = 0; i < n; i++) allUv.Add(Vector2.zero);

            int[] tris;
            // Without an index accessor, the vertices are read as a plain triangle list: 0,1,2,
            // then 3,4,5, and so on.
            if (prim.TryGetProperty("indices", out var idxAcc)) tris = ReadIndices(root, idxAcc.GetInt32(), glb, bin);
            else { tris = new int[n]; for (int i = 0; i < n; i++) tris[i] = i; }
            // Swapping the second and third index undoes the inside-out winding that the z mirror
            // would cause. For example, with baseVert 10, the triangle 0,1,2 becomes 10,12,11.
            for (int i = 0; i + 2 < tris.Length; i += 3)   // handedness flip
            {
                int a = tris[i] + baseVert, b = tris[i + 1] + baseVert, c = tris[i + 2] + baseVert;
                tris[i] = a; tris[i + 1] = c; tris[i + 2] = b;
            }
            submeshTris.Add(tris);

            // A primitive with no material, or with an index past the built materials, gets a
            // shared gray default.
            int mi = prim.TryGetProperty("material", out var matRef) ? matRef.GetInt32() : -1;
            submeshMats.Add(mi >= 0 && mi < materials.Length ? materials[mi] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f));
        }

        var mesh = new Mesh { name = "HTF_" + meshIndex };
        // Unity's default 16-bit index format can't address more than 65535 vertices, so larger
        // meshes switch to 32-bit indices.
        if (allVerts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = new Il2CppStructArray<Vector3>(allVerts.ToArray());
        mesh.normals = new Il2CppStructArray<Vector3>(allNormals.ToArray());
        mesh.uv = new Il2CppStructArray<Vector2>(allUv.ToArray());
        // subMeshCount has to be set before SetTriangles fills each submesh.
        mesh.subMeshCount = submeshTris.Count;
        for (int i = 0; i < submeshTris.Count; i++) mesh.SetTriangles(new Il2CppStructArray<int>(submeshTris[i]), i);
        mesh.RecalculateBounds();
        // Stops Unity from unloading the mesh as unused while it is held only as a template.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return (mesh, submeshMats.ToArray());
    }

    // Materials built from each GLB material's PBR factors.
    private static Material[] BuildMaterials(JsonElement root)
    {
        // A file without materials yields an empty array, so every primitive falls back to the
        // default material.
        if (!root.TryGetProperty("materials", out var mats)) return Array.Empty<Material>();
        var byIndex = new Material[mats.GetArrayLength()];
        for (int i = 0; i < byIndex.Length; i++)
        {
            var m = mats[i];
            string name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "mat" + i;
            Color baseColor = Color.white;
            // These defaults follow glTF, where a material without factors is fully metallic and
            // fully rough.
            float metal = 1f, rough = 1f;
            if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out var bc)) baseColor = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                if (pbr.TryGetProperty("metallicFactor", out var mf)) metal = mf.GetSingle();
                if (pbr.TryGetProperty("roughnessFactor", out var rf)) rough = rf.GetSingle();
            }
            // Emissive materials (glowing parts) keep their glow, scaled by
            // KHR_materials_emissive_strength (at most 8) and halved.
            Color? emissive = null;
            if (m.TryGetProperty("emissiveFactor", out var ef))
            {
                float strength = 1f;
                if (m.TryGetProperty("extensions", out var ex) && ex.TryGetProperty("KHR_materials_emissive_strength", out var es)
                    && es.TryGetProperty("emissiveStrength", out var sv)) strength = sv.GetSingle();
                // For example, emissiveFactor (1, 0.5, 0) with strength 20 is capped at 8 and
                // halved, giving (4, 2, 0). A glow whose brightest channel is at or under 0.001 is
                // dropped.
                var glow = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle()) * Mathf.Min(strength, 8f) * 0.5f;
                if (glow.maxColorComponent > 0.001f) emissive = glow;
            }
            // Roughness is passed inverted, as 1 minus roughness.
            byIndex[i] = Models.Mat("glb_" + name, baseColor, metal, 1f - rough, emissive);
        }
        return byIndex;
    }

    // Accessor data as floats: float or (normalized) integer components, with
    // an optional offset and scale per component from the accessor's "s2q" extras.
    private static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
    {
        var acc = root.GetProperty("accessors")[accessor];
        count = acc.GetProperty("count").GetInt32();
        int comps = Components(acc.GetProperty("type").GetString());
        var bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        // These are glTF's component type codes: 5126 float, 5125 unsigned int, 5123 unsigned
        // short, 5122 short, 5121 unsigned byte and 5120 byte. A missing code is read as float,
        // and csize is the number of bytes per component.
        int ct = acc.TryGetProperty("componentType", out var c) ? c.GetInt32() : 5126;
        bool normalized = acc.TryGetProperty("normalized", out var nz) && nz.ValueKind == JsonValueKind.True;
        int csize = ct == 5126 || ct == 5125 ? 4 : ct == 5122 || ct == 5123 ? 2 : 1;
        // Offsets count from the start of the BIN chunk. The accessor's buffer index is not read,
        // so every buffer view is taken to lie in that one chunk.
        int off = bin + (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        // Without byteStride the elements are tightly packed, so a VEC3 of floats steps 12 bytes.
        int stride = bv.TryGetProperty("byteStride", out var st) ? st.GetInt32() : comps * csize;
        float[] dequant = null;
        // s2q holds one offset per component followed by one scale per component. It is applied
        // only when it has at least twice as many values as components.
        if (acc.TryGetProperty("extras", out var ex) && ex.ValueKind == JsonValueKind.Object && ex.TryGetProperty("s2q", out var comp))
        {
            dequant = new float[comp.GetArrayLength()];
            int k = 0; foreach (var v in comp.EnumerateArray()) dequant[k++] = v.GetSingle();
        }
        var outVals = new float[count * comps];
        for (int i = 0; i < count; i++)
            for (int c2 = 0; c2 < comps; c2++)
            {
                int o = off + i * stride + c2 * csize;
                // Normalized signed values are divided by the type's maximum and clamped at -1, so
                // both -32768 and -32767 give -1. Unnormalized integers pass through as their raw
                // value.
                float v = ct switch
                {
                    5122 => BitConverter.ToInt16(glb, o) is var s16 && normalized ? Math.Max(s16 / 32767f, -1f) : BitConverter.ToInt16(glb, o),
                    5123 => BitConverter.ToUInt16(glb, o) is var su && normalized ? su / 65535f : BitConverter.ToUInt16(glb, o),
                    5120 => (sbyte)glb[o] is var s8 && normalized ? Math.Max(s8 / 127f, -1f) : (sbyte)glb[o],
                    5121 => glb[o] is var u8 && normalized ? u8 / 255f : glb[o],
                    _ => BitConverter.ToSingle(glb, o),
                };
                // For example, for a VEC3 with s2q (1, 2, 3, 0.5, 0.5, 0.5), a y component of 4
                // becomes 2 + 4 × 0.5 = 4.
                if (dequant != null && dequant.Length >= comps * 2) v = dequant[c2] + v * dequant[comps + c2];
                outVals[i * comps + c2] = v;
            }
        return outVals;
    }

    /// <summary>
    /// Indices are read tightly packed from the offset, without byteStride. Unsigned bytes and
    /// shorts are widened, and any other type is read as a 32-bit unsigned value.
    /// </summary>
    private static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
    {
        var acc = root.GetProperty("accessors")[accessor];
        int n = acc.GetProperty("count").GetInt32();
        int ct = acc.GetProperty("componentType").GetInt32();
        var bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        int off = bin + (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        var outVals = new int[n];
        for (int i = 0; i < n; i++)
            outVals[i] = ct switch
            {
                5121 => glb[off + i],
                5123 => BitConverter.ToUInt16(glb, off + i * 2),
                _ => (int)BitConverter.ToUInt32(glb, off + i * 4),
            };
        return outVals;
    }

    /// <summary>
    /// An unknown accessor type counts as one component.
    /// </summary>
    private static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
}
