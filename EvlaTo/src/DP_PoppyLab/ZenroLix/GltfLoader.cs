/*
 * Turns a .glb byte array, or an embedded resource read through Schedule2.Res, into a Unity
 * GameObject tree. Load splits the file into its JSON chunk and binary chunk, builds every
 * material once, then walks the node hierarchy from each root node, making one GameObject per
 * node. Meshes are built on first use and cached by mesh index within one Load call, so nodes
 * sharing a mesh share the Mesh and its material array. Positions, normals, translations and
 * rotations are mirrored on Z to go from glTF's axes to Unity's, and the triangle winding is
 * flipped to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Schedule2;
using UnityEngine;

namespace DP_PoppyLab.ZenroLix
{
    /// <summary>
    /// Loads a .glb model at run time and builds a Unity object out of it:
    /// meshes, transforms and materials. That means a model is just a .glb file made in Blender, no bundles needed.
    ///
    /// Each primitive keeps its own material instead of being welded onto the next one.
    /// </summary>
    internal static class GltfLoader
    {
        public static GameObject LoadEmbedded(string fileName, Transform parent)
        {
            // The resource name is Kit.ModelResourcePrefix plus the file name; the file name
            // without its extension becomes the root object's name.
            using (var s = Schedule2.Res.Open(Kit.ModelResourcePrefix + fileName))
            {
                if (s == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return Load(ms.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent); }
            }
        }

        public static GameObject Load(byte[] glb, string name, Transform parent)
        {
            // Needs at least 20 bytes: the 12-byte file header plus the first chunk's 8-byte
            // header. The first four bytes must equal the expected magic value.
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67u) throw new InvalidDataException("Not a GLB file");
            // The first chunk's length is stored at byte 12, and its JSON text starts at byte 20.
            int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
            string json = System.Text.Encoding.UTF8.GetString(glb, 20, jsonLen);
            // Example: with a 1000-byte JSON chunk, the binary chunk's header is at 1020 and its
            // data starts at 1028. Every accessor offset is added to this value.
            int bin = 20 + jsonLen + 8;   // skip the length and the "BIN\0" tag

            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                var materials = BuildMaterials(root);
                var meshCache = new Dictionary<int, (Mesh mesh, Material[])>();

                var go = new GameObject(name);
                go.transform.SetParent(parent, false);

                var nodes = root.GetProperty("nodes");
                // start from the nodes nothing else points at, and walk down from there
                var childSet = new HashSet<int>();
                for (int i = 0; i < nodes.GetArrayLength(); i++)
                {
                    if (nodes[i].TryGetProperty("children", out var kids))
                        foreach (var k in kids.EnumerateArray()) childSet.Add(k.GetInt32());
                }
                for (int i = 0; i < nodes.GetArrayLength(); i++)
                    if (!childSet.Contains(i)) BuildNode(root, nodes, i, go.transform, glb, bin, materials, meshCache);

                return go;
            }
        }

        private static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent,
            byte[] glb, int bin, Material[] materials, Dictionary<int, (Mesh mesh, Material[])> meshCache)
        {
            var n = nodes[index];
            // Nodes without a name get "node" plus their index.
            var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index);
            var t = go.transform;
            t.SetParent(parent, false);

            // Negating Z flips handedness. For the rotation the matching change is to negate X and
            // Y of the quaternion; scale needs no change.
            if (n.TryGetProperty("translation", out var tr)) t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
            if (n.TryGetProperty("rotation", out var rot)) t.localRotation = new Quaternion(-rot[0].GetSingle(), -rot[1].GetSingle(), rot[2].GetSingle(), rot[3].GetSingle());
            if (n.TryGetProperty("scale", out var sc)) t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());

            if (n.TryGetProperty("mesh", out var mi))
            {
                int mIdx = mi.GetInt32();
                // The cache is keyed by mesh index, so a mesh used by several nodes is built only
                // once.
                if (!meshCache.TryGetValue(mIdx, out var built)) built = meshCache[mIdx] = BuildMesh(root, mIdx, glb, bin, materials);
                go.AddComponent<MeshFilter>().sharedMesh = built.mesh;
                var ren = go.AddComponent<MeshRenderer>();
                // The renderer takes an Il2Cpp array, so the cached managed array is copied into
                // one element by element.
                var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(built.Item2.Length);
                for (int i = 0; i < built.Item2.Length; i++) arr[i] = built.Item2[i];
                ren.sharedMaterials = arr;
            }

            // Children are built recursively under this node's transform.
            if (n.TryGetProperty("children", out var kids))
                foreach (var k in kids.EnumerateArray()) BuildNode(root, nodes, k.GetInt32(), t, glb, bin, materials, meshCache);
        }

        private static (Mesh mesh, Material[] mats) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
        {
            var mesh = root.GetProperty("meshes")[meshIndex];
            var prims = mesh.GetProperty("primitives");

            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int[]>();
            var mats = new List<Material>();

            foreach (var prim in prims.EnumerateArray())
            {
                var attrs = prim.GetProperty("attributes");
                // All primitives share one vertex list. baseVertex is where this primitive's
                // vertices begin, and its indices are shifted by it below.
                int baseVertex = verts.Count;
                var pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int posCount);
                for (int i = 0; i < posCount; i++) verts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));
                // Missing normals default to up and missing UVs to zero, so normals and uvs always
                // stay the same length as verts.
                if (attrs.TryGetProperty("NORMAL", out var ni))
                {
                    var nrm = ReadFloats(root, ni.GetInt32(), glb, bin, out _);
                    for (int i = 0; i < posCount; i++) normals.Add(new Vector3(nrm[i * 3], nrm[i * 3 + 1], -nrm[i * 3 + 2]));
                } else for (int i = 0; i < posCount; i++) normals.Add(Vector3.up);
                if (attrs.TryGetProperty("TEXCOORD_0", out var ui))
                {
                    var uv = ReadFloats(root, ui.GetInt32(), glb, bin, out _);
                    // glTF has the V axis the opposite way round to Unity's
                    for (int i = 0; i < posCount; i++) uvs.Add(new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]));
                } else for (int i = 0; i < posCount; i++) uvs.Add(Vector2.zero);

                int[] idx;
                // Without an index accessor, the vertices are used in order 0, 1, 2 and so on.
                if (prim.TryGetProperty("indices", out var ii)) idx = ReadIndices(root, ii.GetInt32(), glb, bin);
                else { idx = new int[posCount]; for (int i = 0; i < posCount; i++) idx[i] = i; }
                // flipping Z mirrors the model, so the triangles are wound the other way and the
                // faces point inwards. swapping two of each set's three turns them round again.
                for (int k = 0; k + 2 < idx.Length; k += 3)
                {
                    // Example: triangle (0, 1, 2) in a primitive that starts at vertex 10 becomes
                    // (10, 12, 11).
                    int a = idx[k] + baseVertex, b = idx[k + 1] + baseVertex, c = idx[k + 2] + baseVertex;
                    idx[k] = a; idx[k + 1] = c; idx[k + 2] = b;
                }
                tris.Add(idx);    // one submesh per primitive
                // A missing or out-of-range material index falls back to a gray default from
                // Models.Mat.
                int matIdx = prim.TryGetProperty("material", out var pm) ? pm.GetInt32() : -1;
                mats.Add(matIdx >= 0 && matIdx < materials.Length ? materials[matIdx] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f));
            }

            var m = new Mesh { name = "HTF_" + meshIndex };
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices can
            // address at most 65536 vertices.
            if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(verts.ToArray());
            m.normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(normals.ToArray());
            m.uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(uvs.ToArray());
            // There is one submesh per primitive, in the same order as mats, so submesh i draws
            // with material i.
            m.subMeshCount = tris.Count;
            for (int i = 0; i < tris.Count; i++) m.SetTriangles(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(tris[i]), i);
            m.RecalculateBounds();
            // Keeps the mesh from being freed by Unity's unused-asset unloading while nothing
            // references it.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return (m, mats.ToArray());
        }

        private static Material[] BuildMaterials(JsonElement root)
        {
            // A file without materials gives an empty array, so every primitive gets the gray
            // default.
            if (!root.TryGetProperty("materials", out var array)) return Array.Empty<Material>();
            var result = new Material[array.GetArrayLength()];
            for (int i = 0; i < result.Length; i++)
            {
                var m = array[i];
                string name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "mat" + i;
                // A missing factor means white, fully metallic and fully rough. Roughness is
                // inverted before it is passed on, so 0.3 roughness becomes 0.7.
                Color color = Color.white; float metallic = 1f, roughness = 1f;
                if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
                {
                    if (pbr.TryGetProperty("baseColorFactor", out var bc)) color = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                    if (pbr.TryGetProperty("metallicFactor", out var mf)) metallic = mf.GetSingle();
                    if (pbr.TryGetProperty("roughnessFactor", out var rf)) roughness = rf.GetSingle();
                }
                // self-lighting parts, dimmed down to a glow rather than a headlight
                Color? glow = null;
                if (m.TryGetProperty("emissiveFactor", out var ef))
                {
                    float k = 1f;
                    if (m.TryGetProperty("extensions", out var ext) && ext.TryGetProperty("KHR_materials_emissive_strength", out var es) && es.TryGetProperty("emissiveStrength", out var s)) k = s.GetSingle();
                    // The strength is capped at 8 and the result halved. Example: factor (1, 0.5,
                    // 0) with strength 20 gives a multiplier of 8 × 0.5 = 4, so the glow is (4, 2,
                    // 0).
                    var c = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle()) * Mathf.Min(k, 8f) * 0.5f;
                    // a factor of zero is how most plain materials say they have no glow (the file writes
                    // black where it means none), so don't turn that into a pointless emission channel
                    if (c.maxColorComponent > 0.001f) glow = c;
                }
                result[i] = Models.Mat("glb_" + name, color, metallic, 1f - roughness, glow);
            }
            return result;
        }

        // ---------- binary reader ----------

        private static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
        {
            // Returns count × components floats, stored element by element, read from the
            // accessor's buffer view.
            var acc = root.GetProperty("accessors")[accessor];
            count = acc.GetProperty("count").GetInt32();
            int comps = Components(acc.GetProperty("type").GetString());
            var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            // The component type defaults to 5126 when absent; the switch's default case reads
            // such values as 4-byte floats.
            int compType = acc.TryGetProperty("componentType", out var ct) ? ct.GetInt32() : 5126;
            bool normalized = acc.TryGetProperty("normalized", out var nz) && nz.ValueKind == JsonValueKind.True;
            int compSize = compType == 5126 || compType == 5125 ? 4 : compType == 5122 || compType == 5123 ? 2 : 1;
            // Data starts at bin plus the view offset plus the accessor offset. The stride falls
            // back to tightly packed: for a VEC3 of 4-byte floats it is 12, so element i,
            // component c is at off + 12i + 4c.
            int off = bin + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            int stride = view.TryGetProperty("byteStride", out var sd) ? sd.GetInt32() : comps * compSize;

            float[] quant = null;
            // An "s2q" array in the accessor's extras holds per-component offsets followed by
            // per-component scales. It is applied only when it has at least 2 × components values.
            // Example for VEC3 with [0,0,0,0.01,0.01,0.01]: a raw 150 becomes 0 + 150 × 0.01 =
            // 1.5.
            if (acc.TryGetProperty("extras", out var ex) && ex.ValueKind == JsonValueKind.Object && ex.TryGetProperty("s2q", out var q))
            {
                quant = new float[q.GetArrayLength()];
                int qi = 0; foreach (var v in q.EnumerateArray()) quant[qi++] = v.GetSingle();
            }
            var result = new float[count * comps];
            for (int i = 0; i < count; i++)
            {
                for (int c = 0; c < comps; c++)
                {
                    int p = off + i * stride + c * compSize;
                    float v;
                    switch (compType)
                    {
                        // Normalized signed values are divided by their maximum and clamped, so
                        // the lowest raw value (-32768 or -128) maps to -1 rather than just below
                        // it. Normalized unsigned values map onto 0 to 1.
                        case 5122: { short s = BitConverter.ToInt16(glb, p); v = normalized ? Math.Max(s / 32767f, -1f) : s; break; }
                        case 5123: { ushort u = BitConverter.ToUInt16(glb, p); v = normalized ? u / 65535f : u; break; }
                        case 5120: { sbyte s = (sbyte)glb[p]; v = normalized ? Math.Max(s / 127f, -1f) : s; break; }
                        case 5121: { byte u = glb[p]; v = normalized ? u / 255f : u; break; }
                        default: v = BitConverter.ToSingle(glb, p); break;
                    }
                    if (quant != null && quant.Length >= comps * 2) v = quant[c] + v * quant[comps + c];
                    result[i * comps + c] = v;
                }
            }
            return result;
        }

        private static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
        {
            // byteStride isn't used here. Indices are read as 1 byte each for 5121, 2 bytes for
            // 5123, and 4-byte unsigned otherwise.
            var acc = root.GetProperty("accessors")[accessor];
            int count = acc.GetProperty("count").GetInt32();
            int compType = acc.GetProperty("componentType").GetInt32();
            var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            int off = bin + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            var result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = compType == 5121 ? glb[off + i] : compType == 5123 ? BitConverter.ToUInt16(glb, off + i * 2) : (int)BitConverter.ToUInt32(glb, off + i * 4);
            return result;
        }

        /// <summary>
        /// Unknown type strings count as one component.
        /// </summary>
        private static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
    }
}
