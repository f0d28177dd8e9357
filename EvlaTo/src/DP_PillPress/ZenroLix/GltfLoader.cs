/*
 * Turns the bytes of a binary glTF file into a tree of Unity GameObjects with meshes and
 * materials. LoadEmbedded reads a model out of the mod's embedded resources and hands the bytes to
 * Load. Load parses the JSON chunk, builds every material once, then walks the node tree from its
 * roots through BuildNode. Nodes that point at a mesh get it from BuildMesh, which reads vertex
 * data through ReadFloats and ReadIndices at offsets into the BIN chunk. A per-load cache keeps a
 * mesh used by several nodes from being built twice, and all geometry is mirrored on z to match
 * Unity's handedness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Schedule2;

namespace DP_PillPress.ZenroLix;

/// <summary>
/// Loads a .glb at runtime into a Unity hierarchy, so no glTF package is needed. Only what the pack's
/// models actually use: node transforms, indexed or plain triangle meshes with POSITION, NORMAL and
/// TEXCOORD_0, and each material's base color, metallic, roughness and emission. Textures and skins
/// are left out on purpose.
/// </summary>
internal static class GltfLoader
{
    public static GameObject LoadEmbedded(string fileName, Transform parent)
    {
        // The whole resource is copied into one byte array because Load reads every chunk and
        // accessor by absolute offset into that buffer.
        using var st = Res.Open(Kit.ModelResourcePrefix + fileName);
        if (st == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
        using var ms = new MemoryStream();
        st.CopyTo(ms);
        return Load(ms.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
    }

    public static GameObject Load(byte[] glb, string name, Transform parent)
    {
        // A GLB starts with a 12-byte header (magic, version, total length), then the JSON chunk's
        // 4-byte length and 4-byte type, so the JSON text begins at byte 20; anything shorter or
        // with the wrong magic is rejected.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) throw new InvalidDataException("Not a GLB file");
        int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
        string json = Encoding.UTF8.GetString(glb, 20, jsonLen);
        // For example, with a 1000-byte JSON chunk the text spans bytes 20 to 1019 and the binary
        // data starts at byte 1028; every buffer view offset is added to this base.
        int bin = 20 + jsonLen + 8; // JSON chunk, then the BIN chunk whose header we skip
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Materials are built up front so that BuildMesh can look them up by index for each
        // primitive.
        var materials = BuildMaterials(root);
        // Keyed by glTF mesh index and kept for this one load only, so two nodes that reference
        // the same mesh get the same Mesh and material array.
        var meshCache = new Dictionary<int, (Mesh, Material[])>();
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);

        var nodes = root.GetProperty("nodes");
        // Build only the parentless nodes: each one recurses through its own children, so walking
        // the flat node list too would build every child a second time.
        var isChild = new HashSet<int>();
        for (int i = 0; i < nodes.GetArrayLength(); i++)
            if (nodes[i].TryGetProperty("children", out var kids))
                foreach (var c in kids.EnumerateArray()) isChild.Add(c.GetInt32());
        for (int i = 0; i < nodes.GetArrayLength(); i++)
            if (!isChild.Contains(i)) BuildNode(root, nodes, i, go.transform, glb, bin, materials, meshCache);
        return go;
    }

    private static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent,
        byte[] glb, int bin, Material[] materials, Dictionary<int, (Mesh, Material[])> meshCache)
    {
        var n = nodes[index];
        // A node without a name is called node plus its index, so unnamed node 7 becomes node7.
        var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index);
        var t = go.transform;
        t.SetParent(parent, false);

        // glTF is right handed; Unity is left handed, so z is mirrored
        if (n.TryGetProperty("translation", out var tr))
            t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
        // Mirroring z turns a rotation quaternion (x, y, z, w) into (-x, -y, z, w); scale has no
        // handedness and is copied as is.
        if (n.TryGetProperty("rotation", out var r))
            t.localRotation = new Quaternion(-r[0].GetSingle(), -r[1].GetSingle(), r[2].GetSingle(), r[3].GetSingle());
        if (n.TryGetProperty("scale", out var s))
            t.localScale = new Vector3(s[0].GetSingle(), s[1].GetSingle(), s[2].GetSingle());

        if (n.TryGetProperty("mesh", out var me))
        {
            int mi = me.GetInt32();
            if (!meshCache.TryGetValue(mi, out var built)) built = meshCache[mi] = BuildMesh(root, mi, glb, bin, materials);
            go.AddComponent<MeshFilter>().sharedMesh = built.Item1;
            var mr = go.AddComponent<MeshRenderer>();
            // The renderer takes an IL2CPP array, so the cached managed materials are copied into
            // a new one for each node that uses the mesh.
            var mats = new Il2CppReferenceArray<Material>(built.Item2.Length);
            for (int i = 0; i < built.Item2.Length; i++) mats[i] = built.Item2[i];
            mr.sharedMaterials = mats;
        }

        if (n.TryGetProperty("children", out var kids))
            foreach (var c in kids.EnumerateArray()) BuildNode(root, nodes, c.GetInt32(), t, glb, bin, materials, meshCache);
    }

    private static (Mesh, Material[]) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
    {
        var mesh = root.GetProperty("meshes")[meshIndex];
        var prims = mesh.GetProperty("primitives");
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var subs = new List<int[]>();
        var mats = new List<Material>();

        foreach (var prim in prims.EnumerateArray())
        {
            var attrs = prim.GetProperty("attributes");
            // All primitives share one vertex list, so each primitive's indices are offset by the
            // vertices already added: if the first primitive has 24 vertices, the second one's
            // index 0 becomes 24.
            int baseVert = verts.Count;
            float[] pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int count);
            for (int i = 0; i < count; i++) verts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));
            // Normals and UVs are padded with up and zero when absent so both lists stay exactly
            // as long as the vertex list.
            if (attrs.TryGetProperty("NORMAL", out var nAcc))
            {
                var nor = ReadFloats(root, nAcc.GetInt32(), glb, bin, out _);
                for (int i = 0; i < count; i++) normals.Add(new Vector3(nor[i * 3], nor[i * 3 + 1], -nor[i * 3 + 2]));
            }
            else for (int i = 0; i < count; i++) normals.Add(Vector3.up);
            if (attrs.TryGetProperty("TEXCOORD_0", out var uAcc))
            {
                var uv = ReadFloats(root, uAcc.GetInt32(), glb, bin, out _);
                // glTF puts the texture origin at the top left and Unity at the bottom left, so v
                // is flipped.
                for (int i = 0; i < count; i++) uvs.Add(new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]));
            }
            else for (int i = 0; i < count; i++) uvs.Add(Vector2.zero);

            int[] tris;
            // Without an index accessor the vertices are taken in order, three per triangle.
            if (prim.TryGetProperty("indices", out var iAcc)) tris = ReadIndices(root, iAcc.GetInt32(), glb, bin);
            else { tris = new int[count]; for (int i = 0; i < count; i++) tris[i] = i; }
            // Mirroring z flips the winding, and Unity culls back faces: flip every triangle as well
            for (int i = 0; i + 2 < tris.Length; i += 3) (tris[i], tris[i + 1], tris[i + 2]) = (tris[i] + baseVert, tris[i + 2] + baseVert, tris[i + 1] + baseVert);
            // Each primitive becomes its own submesh, paired by position with its material, so
            // subs and mats must grow together.
            subs.Add(tris);
            int mat = prim.TryGetProperty("material", out var mEl) ? mEl.GetInt32() : -1;
            // A primitive with no material, or with an index outside the material list, gets a
            // plain gray fallback.
            mats.Add(mat >= 0 && mat < materials.Length ? materials[mat] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f, null));
        }

        var m = new Mesh { name = "HTF_" + meshIndex };
        // The default 16-bit index format cannot address more than 65535 vertices, so larger
        // meshes switch to 32-bit indices before the vertex data is set.
        if (verts.Count > 65000) m.indexFormat = IndexFormat.UInt32;
        m.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
        m.normals = new Il2CppStructArray<Vector3>(normals.ToArray());
        m.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
        m.subMeshCount = subs.Count;
        for (int i = 0; i < subs.Count; i++) m.SetTriangles(new Il2CppStructArray<int>(subs[i]), i);
        m.RecalculateBounds();
        // Keeps Unity's unused-asset cleanup from freeing the mesh when no scene object refers to
        // it.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return (m, mats.ToArray());
    }

    private static Material[] BuildMaterials(JsonElement root)
    {
        if (!root.TryGetProperty("materials", out var mats)) return Array.Empty<Material>();
        var list = new Material[mats.GetArrayLength()];
        for (int i = 0; i < list.Length; i++)
        {
            var m = mats[i];
            string name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "mat" + i;
            var color = Color.white;
            // Metallic and roughness start at 1, the glTF default when the factors are absent.
            float metallic = 1f, rough = 1f;
            if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out var bc))
                    color = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                if (pbr.TryGetProperty("metallicFactor", out var me)) metallic = me.GetSingle();
                if (pbr.TryGetProperty("roughnessFactor", out var ro)) rough = ro.GetSingle();
            }
            // The emission is the emissive factor times the strength extension, with the strength
            // capped and the result halved so a glowing part doesn't read as a white hole
            Color? emissive = null;
            if (m.TryGetProperty("emissiveFactor", out var ef))
            {
                float strength = 1f;
                if (m.TryGetProperty("extensions", out var ex) && ex.TryGetProperty("KHR_materials_emissive_strength", out var ems)
                    && ems.TryGetProperty("emissiveStrength", out var es)) strength = es.GetSingle();
                // For example, an emissive factor of (1, 0.5, 0) with strength 20 is capped to 8
                // and halved, giving (4, 2, 0); a result with no component above 0.001 leaves the
                // material without emission.
                var glow = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle())
                    * Mathf.Min(strength, 8f) * 0.5f;
                if (glow.maxColorComponent > 0.001f) emissive = glow;
            }
            // The material builder is given smoothness, so roughness is inverted: a roughness of
            // 0.3 becomes 0.7.
            list[i] = Models.Mat("glb_" + name, color, metallic, 1f - rough, emissive);
        }
        return list;
    }

    // An accessor may carry extras.s2q: an offset per component followed by a scale per component,
    // applied to every value read
    private static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
    {
        var accessors = root.GetProperty("accessors");
        var acc = accessors[accessor];
        count = acc.GetProperty("count").GetInt32();
        int comps = Components(acc.GetProperty("type").GetString());
        var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        // These are the glTF component types: 5126 float, 5125 unsigned int, 5122 and 5123 signed
        // and unsigned short, 5120 and 5121 signed and unsigned byte; an accessor without one is
        // read as float.
        int ctype = acc.TryGetProperty("componentType", out var ct) ? ct.GetInt32() : 5126;
        bool norm = acc.TryGetProperty("normalized", out var no) && no.ValueKind == JsonValueKind.True;
        int csize = ctype == 5126 || ctype == 5125 ? 4 : ctype == 5122 || ctype == 5123 ? 2 : 1;
        int off = bin + (view.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
            + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        // Without a byte stride the elements are packed tightly: a float VEC3 has a stride of 12,
        // so component 1 of vertex 2 is read at off + 24 + 4.
        int stride = view.TryGetProperty("byteStride", out var bs) ? bs.GetInt32() : comps * csize;
        float[] s2q = null;
        if (acc.TryGetProperty("extras", out var ex) && ex.ValueKind == JsonValueKind.Object
            && ex.TryGetProperty("s2q", out var q))
        {
            s2q = new float[q.GetArrayLength()];
            int si = 0;
            foreach (var v in q.EnumerateArray()) s2q[si++] = v.GetSingle();
        }
        var result = new float[count * comps];
        for (int v = 0; v < count; v++)
            for (int c = 0; c < comps; c++)
            {
                int p = off + v * stride + c * csize;
                float f;
                switch (ctype)
                {
                    // Normalized signed values are clamped at -1 because the lowest raw value,
                    // such as -32768 / 32767, would fall just below it.
                    case 5122: { short x = BitConverter.ToInt16(glb, p); f = norm ? Math.Max(x / 32767f, -1f) : x; break; }
                    case 5123: { ushort x = BitConverter.ToUInt16(glb, p); f = norm ? x / 65535f : x; break; }
                    case 5120: { sbyte x = (sbyte)glb[p]; f = norm ? Math.Max(x / 127f, -1f) : x; break; }
                    case 5121: { byte x = glb[p]; f = norm ? x / 255f : x; break; }
                    default: f = BitConverter.ToSingle(glb, p); break;
                }
                // For a VEC3 the s2q array needs six values, so component c becomes s2q[c] + f *
                // s2q[3 + c]; an array shorter than twice the component count is ignored.
                if (s2q != null && s2q.Length >= comps * 2) f = s2q[c] + f * s2q[comps + c];
                result[v * comps + c] = f;
            }
        return result;
    }

    private static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
    {
        var acc = root.GetProperty("accessors")[accessor];
        int count = acc.GetProperty("count").GetInt32();
        // Unlike ReadFloats, the component type is required here and no byte stride is applied;
        // 5121 is read as bytes, 5123 as unsigned shorts and any other type as 32-bit unsigned
        // ints.
        int ctype = acc.GetProperty("componentType").GetInt32();
        var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        int off = bin + (view.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
            + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        var result = new int[count];
        for (int i = 0; i < count; i++)
            result[i] = ctype switch { 5121 => glb[off + i], 5123 => BitConverter.ToUInt16(glb, off + i * 2), _ => (int)BitConverter.ToUInt32(glb, off + i * 4) };
        return result;
    }

    /// <summary>
    /// An unrecognised type, such as a matrix, counts as one component.
    /// </summary>
    private static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
}
