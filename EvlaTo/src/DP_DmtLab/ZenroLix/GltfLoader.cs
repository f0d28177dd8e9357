/*
 * Load checks the GLB header and parses the JSON chunk, builds all materials up front, then
 * creates one GameObject per node under a holder, recursing from the root nodes. ReadFloats and
 * ReadIndices decode accessors straight from the byte array, at offsets counted from the start of
 * the binary chunk's data. The Z mirror into Unity space is applied in three matching places: node
 * transforms, vertex positions and normals, and triangle winding. Changing one of them without the
 * others flips or turns the geometry inside out.
 */
using System.Text;
using System.Text.Json;

namespace DP_DmtLab.ZenroLix;

/*
 * Imports glTF 2.0 models (the .glb format Blender exports) as runtime Unity meshes.
 * Vertices, normals, UVs and triangle indices are imported as-is. Export glTF 2.0 with
 * modifiers applied and Y-up convention. Supports the standard pbrMetallicRoughness
 * material (baseColorFactor, metallicFactor, roughnessFactor) plus emissiveFactor and
 * KHR_materials_emissive_strength. Base color textures are not applied: colors here
 * come from factors. Node hierarchies are walked with their translation/rotation/scale
 * converted to Unity's left-handed space. An accessor's `extras.s2q` values dequantize
 * it via `offset[i] + value * scale[i]`. Uses System.Text.Json and plain readers.
 */
internal static class GltfLoader
{
    public static GameObject LoadEmbedded(string fileName, Transform parent)
    {
        // Reads an embedded resource under Kit.ModelResourcePrefix; the holder takes the file name
        // without its extension.
        using var s = Schedule2.Res.Open(Kit.ModelResourcePrefix + fileName);
        if (s == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return Load(ms.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
    }

    public static GameObject Load(byte[] glb, string name, Transform parent)
    {
        // At least 20 bytes are needed for the 12-byte header plus the JSON chunk header, and the
        // first four bytes must be the GLB magic.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) throw new InvalidDataException("Not a GLB file");
        // Byte 12 holds the JSON chunk's length, and byte 20 starts its data.
        int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
        string json = Encoding.UTF8.GetString(glb, 20, jsonLen);
        // Binary data starts after the JSON data and the 8-byte binary chunk header; for example,
        // a 100-byte JSON chunk puts it at 128. Every buffer view offset is added to this.
        int bin = 20 + jsonLen + 8;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var materials = BuildMaterials(root);
        // Filled per mesh index during this call, so nodes sharing a mesh share one Mesh and one
        // material array.
        var meshCache = new Dictionary<int, (Mesh mesh, Material[] mats)>();

        var holder = new GameObject(name);
        holder.transform.SetParent(parent, false);

        var nodes = root.GetProperty("nodes");
        // Indices listed as someone's children are gathered first, so only root nodes start here
        // and BuildNode's recursion builds the rest.
        var child = new HashSet<int>();
        for (int i = 0; i < nodes.GetArrayLength(); i++)
            if (nodes[i].TryGetProperty("children", out var ch)) foreach (var c in ch.EnumerateArray()) child.Add(c.GetInt32());
        for (int i = 0; i < nodes.GetArrayLength(); i++)
            if (!child.Contains(i)) BuildNode(root, nodes, i, holder.transform, glb, bin, materials, meshCache);
        return holder;
    }

    private static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent, byte[] glb, int bin,
        Material[] materials, Dictionary<int, (Mesh mesh, Material[] mats)> meshCache)
    {
        var n = nodes[index];
        var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index);
        var t = go.transform;
        t.SetParent(parent, false);
        // Negating Z in translation and X and Y in rotation mirrors glTF's right-handed space into
        // Unity's; scale is copied as-is, and a node matrix isn't read.
        if (n.TryGetProperty("translation", out var tr)) t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
        if (n.TryGetProperty("rotation", out var rot)) t.localRotation = new Quaternion(-rot[0].GetSingle(), -rot[1].GetSingle(), rot[2].GetSingle(), rot[3].GetSingle());
        if (n.TryGetProperty("scale", out var sc)) t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());

        if (n.TryGetProperty("mesh", out var meshIdx))
        {
            int mi = meshIdx.GetInt32();
            if (!meshCache.TryGetValue(mi, out var built)) built = meshCache[mi] = BuildMesh(root, mi, glb, bin, materials);
            go.AddComponent<MeshFilter>().sharedMesh = built.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // The renderer takes an Il2Cpp interop array, so the cached managed materials are
            // copied into one.
            var shared = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(built.mats.Length);
            for (int i = 0; i < built.mats.Length; i++) shared[i] = built.mats[i];
            mr.sharedMaterials = shared;
        }
        if (n.TryGetProperty("children", out var children))
            foreach (var c in children.EnumerateArray()) BuildNode(root, nodes, c.GetInt32(), t, glb, bin, materials, meshCache);
    }

    private static (Mesh mesh, Material[] mats) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
    {
        // Each primitive becomes a submesh of one Mesh over a shared vertex list, with its own
        // material slot.
        var primitives = root.GetProperty("meshes")[meshIndex].GetProperty("primitives");
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var subs = new List<int[]>();
        var mats = new List<Material>();

        foreach (var prim in primitives.EnumerateArray())
        {
            var attrs = prim.GetProperty("attributes");
            // Offsets this primitive's indices into the shared list: after a first primitive of 24
            // vertices, the second primitive's index 0 becomes 24.
            int baseVert = verts.Count;
            var pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int n);
            for (int i = 0; i < n; i++) verts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));
            if (attrs.TryGetProperty("NORMAL", out var na))
            {
                var nrm = ReadFloats(root, na.GetInt32(), glb, bin, out _);
                for (int i = 0; i < n; i++) norms.Add(new Vector3(nrm[i * 3], nrm[i * 3 + 1], -nrm[i * 3 + 2]));
            }
            else for (int i = 0; i < n; i++) norms.Add(Vector3.up);
            if (attrs.TryGetProperty("TEXCOORD_0", out var ta))
            {
                var uv = ReadFloats(root, ta.GetInt32(), glb, bin, out _);
                // V is flipped because glTF puts the UV origin at the top left and Unity at the
                // bottom left.
                for (int i = 0; i < n; i++) uvs.Add(new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]));
            }
            else for (int i = 0; i < n; i++) uvs.Add(Vector2.zero);

            int[] tris;
            if (prim.TryGetProperty("indices", out var ia)) tris = ReadIndices(root, ia.GetInt32(), glb, bin);
            else { tris = new int[n]; for (int i = 0; i < n; i++) tris[i] = i; }
            // Adding baseVert and swapping each triangle's last two corners restores front-facing
            // winding after the Z mirror.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i] + baseVert, b = tris[i + 1] + baseVert, c = tris[i + 2] + baseVert;
                tris[i] = a; tris[i + 1] = c; tris[i + 2] = b;
            }
            subs.Add(tris);
            int mi = prim.TryGetProperty("material", out var ma) ? ma.GetInt32() : -1;
            // An absent or out-of-range material index gets a gray default.
            mats.Add(mi >= 0 && mi < materials.Length ? materials[mi] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f, null));
        }

        var mesh = new Mesh { name = "HTF_" + meshIndex };
        // 16-bit indices stop at 65535, so larger meshes switch to 32-bit.
        if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(verts.ToArray());
        mesh.normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(norms.ToArray());
        mesh.uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(uvs.ToArray());
        mesh.subMeshCount = subs.Count;
        for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(subs[i]), i);
        mesh.RecalculateBounds();
        // Keeps the mesh from being freed when Unity unloads unused assets.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return (mesh, mats.ToArray());
    }

    private static Material[] BuildMaterials(JsonElement root)
    {
        // Without a materials array, every primitive falls back to the gray default.
        if (!root.TryGetProperty("materials", out var arr)) return Array.Empty<Material>();
        var result = new Material[arr.GetArrayLength()];
        for (int i = 0; i < result.Length; i++)
        {
            var m = arr[i];
            string name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "mat" + i;
            var color = Color.white;
            // Absent factors take glTF's defaults: white, fully metallic and fully rough.
            float metallic = 1f, rough = 1f;
            if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out var bc)) color = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                if (pbr.TryGetProperty("metallicFactor", out var mf)) metallic = mf.GetSingle();
                if (pbr.TryGetProperty("roughnessFactor", out var rf)) rough = rf.GetSingle();
            }
            Color? emissive = null;
            if (m.TryGetProperty("emissiveFactor", out var ef))
            {
                float strength = 1f;
                if (m.TryGetProperty("extensions", out var ext) && ext.TryGetProperty("KHR_materials_emissive_strength", out var es) && es.TryGetProperty("emissiveStrength", out var s)) strength = s.GetSingle();
                // Emission is the factor times the strength capped at 8, then halved: factor (1,
                // 0.5, 0) at strength 4 gives (2, 1, 0). Results at or below 0.001 in every
                // channel mean no emission.
                var ec = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle()) * Mathf.Min(strength, 8f) * 0.5f;
                if (ec.maxColorComponent > 0.001f) emissive = ec;
            }
            // Roughness becomes smoothness as 1 minus rough, and material names get a glb_ prefix.
            result[i] = Models.Mat("glb_" + name, color, metallic, 1f - rough, emissive);
        }
        return result;
    }

    private static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
    {
        var acc = root.GetProperty("accessors")[accessor];
        count = acc.GetProperty("count").GetInt32();
        int comps = Components(acc.GetProperty("type").GetString());
        var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        // glTF component codes: 5126 float, 5125 uint32, 5123 uint16, 5122 int16, 5121 uint8, 5120
        // int8. A missing code is read as float.
        int comp = acc.TryGetProperty("componentType", out var ct) ? ct.GetInt32() : 5126;
        bool normalized = acc.TryGetProperty("normalized", out var nz) && nz.ValueKind == JsonValueKind.True;
        int csize = comp == 5126 || comp == 5125 ? 4 : comp == 5122 || comp == 5123 ? 2 : 1;
        int off = bin + (view.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
            + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        // Without byteStride, elements are packed: a float VEC3 steps 12 bytes.
        int stride = view.TryGetProperty("byteStride", out var bs) ? bs.GetInt32() : comps * csize;
        // `extras.s2q`: per-component offsets followed by per-component scales.
        float[] sq = null;
        // The object check guards TryGetProperty, which throws on other JSON kinds.
        if (acc.TryGetProperty("extras", out var ex) && ex.ValueKind == JsonValueKind.Object && ex.TryGetProperty("s2q", out var s2q))
        {
            sq = new float[s2q.GetArrayLength()];
            int k = 0;
            foreach (var e in s2q.EnumerateArray()) sq[k++] = e.GetSingle();
        }
        // Output is flat, with comps values per element in element order.
        var out_ = new float[count * comps];
        for (int i = 0; i < count; i++)
            for (int c = 0; c < comps; c++)
            {
                int p = off + i * stride + c * csize;
                // Normalized signed values are divided by the type's maximum and clamped at -1,
                // normalized unsigned ones map to 0..1, and unnormalized integers pass through as
                // whole numbers.
                float v = comp switch
                {
                    5122 => normalized ? Math.Max(BitConverter.ToInt16(glb, p) / 32767f, -1f) : BitConverter.ToInt16(glb, p),
                    5123 => normalized ? BitConverter.ToUInt16(glb, p) / 65535f : BitConverter.ToUInt16(glb, p),
                    5120 => normalized ? Math.Max((sbyte)glb[p] / 127f, -1f) : (sbyte)glb[p],
                    5121 => normalized ? glb[p] / 255f : glb[p],
                    _ => BitConverter.ToSingle(glb, p),
                };
                // Applied only when s2q holds two values per component: a VEC3 with offsets of 0
                // and scales of 0.01 turns 100 into 1.
                if (sq != null && sq.Length >= comps * 2) v = sq[c] + v * sq[comps + c];
                out_[i * comps + c] = v;
            }
        return out_;
    }

    private static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
    {
        var acc = root.GetProperty("accessors")[accessor];
        int count = acc.GetProperty("count").GetInt32();
        // Unlike in ReadFloats, componentType is required here; bytes and shorts are read by their
        // codes, and anything else as uint32.
        int comp = acc.GetProperty("componentType").GetInt32();
        var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        // Indices are read packed, since byteStride isn't consulted.
        int off = bin + (view.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
            + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        var idx = new int[count];
        for (int i = 0; i < count; i++)
            idx[i] = comp switch
            {
                5121 => glb[off + i],
                5123 => BitConverter.ToUInt16(glb, off + i * 2),
                _ => (int)BitConverter.ToUInt32(glb, off + i * 4),
            };
        return idx;
    }

    /// <summary>
    /// Unknown types, matrices included, count as one component.
    /// </summary>
    private static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
}
