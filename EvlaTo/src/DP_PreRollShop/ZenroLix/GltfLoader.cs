/*
 * Turns GLB bytes into a GameObject tree. LoadEmbedded reads a mod resource into memory, and Load
 * parses the JSON chunk, builds every material up front and walks each root node. BuildNode
 * recurses through children and builds each mesh once per load through a cache that nodes share.
 * BuildMesh merges a mesh's primitives into one Unity Mesh, with one submesh and one material slot
 * per primitive, reading vertex data from the binary chunk through ReadFloats and ReadIndices.
 * glTF's right-handed data is mirrored along z for Unity, so positions, normals and rotations are
 * negated, V is flipped and triangle winding is reversed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace DP_PreRollShop.ZenroLix
{
    /// <summary>
    /// Loads a GLB model embedded in the mod into the scene, building its own meshes and materials
    /// so they use the game's shaders. Handles plain GLB 2.0 files: nodes, meshes and material factors;
    /// animations, textures and skins are ignored.
    /// </summary>
    internal static class GltfLoader
    {
        /// <summary>Load a single embedded model (under ModelResourcePrefix) into the scene, under a fresh root object.</summary>
        public static GameObject LoadEmbedded(string fileName, Transform parent)
        {
            // A null stream means the resource is missing, which becomes a FileNotFoundException.
            using var src = Schedule2.Res.Open(Kit.ModelResourcePrefix + fileName);
            if (src == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
            using var ms = new MemoryStream();
            // Copied into one array, because Load reads every chunk by absolute byte offset.
            src.CopyTo(ms);
            return Load(ms.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
        }

        public static GameObject Load(byte[] glb, string name, Transform parent)
        {
            // The 12-byte file header plus the 8-byte JSON chunk header put the JSON text at
            // offset 20. The first uint must match the GLB magic value, and the uint at offset 12
            // is the JSON chunk's length.
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) throw new InvalidDataException("Not a GLB file");
            var jsonLength = (int)BitConverter.ToUInt32(glb, 12);
            var json = Encoding.UTF8.GetString(glb, 20, jsonLength);
            // Start of the BIN chunk's data, which every bufferView byteOffset is relative to. For
            // example, a JSON length of 1000 gives 20 + 1000 + 8 = 1028.
            var bin = 20 + jsonLength + 8; // skip the BIN chunk header
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var materials = BuildMaterials(root);
            // Scoped to a single load, so meshes are shared between nodes of one model only.
            var meshCache = new Dictionary<int, (Mesh mesh, Material[] slots)>();
            var holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            var nodes = root.GetProperty("nodes");
            // Nodes listed as a child of another node are not roots. Only roots are built here,
            // and the rest are reached by recursion, so no node appears twice at the top.
            var children = new HashSet<int>();
            for (var i = 0; i < nodes.GetArrayLength(); i++)
                if (nodes[i].TryGetProperty("children", out var kids))
                    foreach (var k in kids.EnumerateArray()) children.Add(k.GetInt32());
            for (var i = 0; i < nodes.GetArrayLength(); i++)
                if (!children.Contains(i)) BuildNode(root, nodes, i, holder.transform, glb, bin, materials, meshCache);
            return holder;
        }

        private static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent,
            byte[] glb, int bin, Material[] materials, Dictionary<int, (Mesh mesh, Material[] slots)> meshCache)
        {
            var n = nodes[index];
            var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index);
            var t = go.transform;
            t.SetParent(parent, false);
            // glTF translation (1, 2, 3) becomes (1, 2, -3). Negating x and y of the quaternion
            // mirrors the rotation across the same z flip.
            if (n.TryGetProperty("translation", out var tr)) t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
            if (n.TryGetProperty("rotation", out var rot)) t.localRotation = new Quaternion(-rot[0].GetSingle(), -rot[1].GetSingle(), rot[2].GetSingle(), rot[3].GetSingle());
            if (n.TryGetProperty("scale", out var sc)) t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());
            if (n.TryGetProperty("mesh", out var meshIdx))
            {
                var m = meshIdx.GetInt32();
                // A mesh used by several nodes is built once, and those nodes share its Mesh and
                // materials.
                if (!meshCache.TryGetValue(m, out var built))
                    meshCache[m] = built = BuildMesh(root, m, glb, bin, materials);
                var filter = go.AddComponent<MeshFilter>();
                filter.sharedMesh = built.mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                // The managed slot array is copied into an Il2Cpp array, the type that
                // sharedMaterials takes.
                var mats = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(built.slots.Length);
                for (var i = 0; i < built.slots.Length; i++) ((Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Material>)mats)[i] = built.slots[i];
                renderer.sharedMaterials = mats;
            }
            // Children are parented to this node's transform, so their local values compose down
            // the node tree.
            if (n.TryGetProperty("children", out var kids))
                foreach (var k in kids.EnumerateArray()) BuildNode(root, nodes, k.GetInt32(), t, glb, bin, materials, meshCache);
        }

        private static (Mesh mesh, Material[] slots) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
        {
            var mesh = root.GetProperty("meshes")[meshIndex];
            var prims = mesh.GetProperty("primitives");
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triLists = new List<int[]>();
            var mats = new List<Material>();
            foreach (var prim in prims.EnumerateArray())
            {
                var attrs = prim.GetProperty("attributes");
                // Each primitive's indices are local to it, so they are shifted by the vertices
                // already merged. For example, if the first primitive has 24 vertices, the second
                // one's index 0 becomes 24.
                var baseVert = verts.Count;
                var pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out var count);
                for (var i = 0; i < count; i++) verts.Add(new Vector3(pos[i * 3 + 0], pos[i * 3 + 1], -pos[i * 3 + 2]));
                // A missing normal or UV is filled with Vector3.up or Vector2.zero, so every list
                // stays as long as verts, as Unity requires.
                if (attrs.TryGetProperty("NORMAL", out var nAcc))
                {
                    var nor = ReadFloats(root, nAcc.GetInt32(), glb, bin, out _);
                    for (var i = 0; i < count; i++) normals.Add(new Vector3(nor[i * 3 + 0], nor[i * 3 + 1], -nor[i * 3 + 2]));
                }
                else for (var i = 0; i < count; i++) normals.Add(Vector3.up);
                if (attrs.TryGetProperty("TEXCOORD_0", out var uAcc))
                {
                    var uv = ReadFloats(root, uAcc.GetInt32(), glb, bin, out _);
                    // V is flipped because glTF's UV origin is at the top and Unity's is at the
                    // bottom.
                    for (var i = 0; i < count; i++) uvs.Add(new Vector2(uv[i * 2 + 0], 1f - uv[i * 2 + 1]));
                }
                else for (var i = 0; i < count; i++) uvs.Add(Vector2.zero);
                int[] tris;
                if (prim.TryGetProperty("indices", out var iAcc))
                    tris = ReadIndices(root, iAcc.GetInt32(), glb, bin);
                else
                {
                    // For a non-indexed primitive, each run of three vertices in order forms a
                    // triangle.
                    tris = new int[count];
                    for (var i = 0; i < count; i++) tris[i] = i;
                }
                // The model's triangles came out with the handedness flip; the winding has to be flipped to match or back faces render instead.
                for (var i = 0; i + 2 < tris.Length; i += 3) { var a = tris[i] + baseVert; var b = tris[i + 1] + baseVert; var c = tris[i + 2] + baseVert; tris[i] = a; tris[i + 1] = c; tris[i + 2] = b; }
                // The list added here is already shifted by baseVert and rewound, ready for
                // SetTriangles.
                triLists.Add(tris);
                var matIndex = prim.TryGetProperty("material", out var mEl) ? mEl.GetInt32() : -1;
                // A missing or out-of-range material index falls back to a gray default, so slot
                // and submesh counts always match.
                mats.Add(matIndex >= 0 && matIndex < materials.Length ? materials[matIndex] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f, null));
            }
            var m2 = new Mesh(); m2.name = "HTF_" + meshIndex;
            // Past 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices stop
            // at 65535.
            if (verts.Count > 65000) m2.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m2.vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(verts.ToArray());
            m2.normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(normals.ToArray());
            m2.uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(uvs.ToArray());
            // Submesh i takes triLists[i] and slot i. Both lists are appended in the same loop
            // iteration, so they line up.
            m2.subMeshCount = triLists.Count;
            for (var i = 0; i < triLists.Count; i++) m2.SetTriangles(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(triLists[i]), i);
            m2.RecalculateBounds();
            // Keeps the mesh from being freed when Unity unloads unused assets, such as when only
            // a template refers to it.
            m2.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return (m2, mats.ToArray());
        }

        /// <summary>
        /// Defaults of white, metallic 1 and roughness 1 apply when a factor is absent. Roughness
        /// is passed on as 1 - roughness, so 0.3 becomes 0.7.
        /// </summary>
        private static Material[] BuildMaterials(JsonElement root)
        {
            if (!root.TryGetProperty("materials", out var mats)) return Array.Empty<Material>();
            var output = new Material[mats.GetArrayLength()];
            for (var i = 0; i < output.Length; i++)
            {
                var m = mats[i];
                var name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "mat" + i;
                var color = Color.white; float metallic = 1f, roughness = 1f;
                if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
                {
                    if (pbr.TryGetProperty("baseColorFactor", out var bc)) color = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                    if (pbr.TryGetProperty("metallicFactor", out var me)) metallic = me.GetSingle();
                    if (pbr.TryGetProperty("roughnessFactor", out var ro)) roughness = ro.GetSingle();
                }
                Color? emission = null;
                // Emission is emissiveFactor times the strength capped at 8, times 0.5. For
                // example, a factor of (1, 0.5, 0) with a strength of 4 gives (2, 1, 0). A maximum
                // component of 0.001 or less means no emission.
                if (m.TryGetProperty("emissiveFactor", out var em))
                {
                    var mult = 1f;
                    if (m.TryGetProperty("extensions", out var ext) && ext.TryGetProperty("KHR_materials_emissive_strength", out var es) && es.TryGetProperty("emissiveStrength", out var sv)) mult = sv.GetSingle();
                    var glow = new Color(em[0].GetSingle(), em[1].GetSingle(), em[2].GetSingle()) * Mathf.Min(mult, 8f) * 0.5f;
                    if (glow.maxColorComponent > 0.001f) emission = glow;
                }
                output[i] = Models.Mat("glb_" + name, color, metallic, 1f - roughness, emission);
            }
            return output;
        }

        /// <summary>
        /// Returns count × comps floats, flattened. Each element is read at bin + view offset +
        /// accessor offset + i × stride, where stride defaults to packed. For example, a float VEC3
        /// has compSize 4 and stride 12, so element 2, component 1 sits at base + 28.
        /// </summary>
        private static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
        {
            var acc = root.GetProperty("accessors")[accessor];
            count = acc.GetProperty("count").GetInt32();
            var comps = Components(acc.GetProperty("type").GetString());
            var bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            // A missing componentType is read as 32-bit float.
            var compType = acc.TryGetProperty("componentType", out var cte) ? cte.GetInt32() : 5126;
            var normalized = acc.TryGetProperty("normalized", out var nz) && nz.ValueKind == JsonValueKind.True;
            // 5126 and 5125 take 4 bytes, 5122 and 5123 take 2, and anything else takes 1.
            var compSize = compType == 5126 || compType == 5125 ? 4 : compType == 5122 || compType == 5123 ? 2 : 1;
            var baseOff = bin + (bv.TryGetProperty("byteOffset", out var boE) ? boE.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var aoE) ? aoE.GetInt32() : 0);
            var stride = bv.TryGetProperty("byteStride", out var ss) ? ss.GetInt32() : comps * compSize;
            // Optional dequantization in the accessor's extras ("s2q"): per component an offset, then a scale.
            float[] dm = null;
            if (acc.TryGetProperty("extras", out var ex) && ex.ValueKind == JsonValueKind.Object && ex.TryGetProperty("s2q", out var dmj))
            {
                dm = new float[dmj.GetArrayLength()];
                var i = 0;
                foreach (var v in dmj.EnumerateArray()) dm[i++] = v.GetSingle();
            }
            var result = new float[count * comps];
            for (var i = 0; i < count; i++)
                for (var c = 0; c < comps; c++)
                {
                    var o = baseOff + i * stride + c * compSize;
                    float v;
                    switch (compType)
                    {
                        // Normalized signed values are clamped at -1, because -32768 / 32767 falls
                        // just below -1. The signed 8-bit case does the same with -128 / 127.
                        case 5122: { var s = BitConverter.ToInt16(glb, o); v = normalized ? Math.Max(s / 32767f, -1f) : s; break; }
                        case 5123: { var s = BitConverter.ToUInt16(glb, o); v = normalized ? s / 65535f : s; break; }
                        case 5120: { var s = (sbyte)glb[o]; v = normalized ? Math.Max(s / 127f, -1f) : s; break; }
                        case 5121: { var s = glb[o]; v = normalized ? s / 255f : s; break; }
                        default: v = BitConverter.ToSingle(glb, o); break;
                    }
                    // Applies only when there are at least 2 × comps values: offsets in the first
                    // comps, scales in the next. For VEC3 that gives v = dm[c] + v × dm[3 + c].
                    if (dm != null && dm.Length >= comps * 2) v = dm[c] + v * dm[comps + c];
                    result[i * comps + c] = v;
                }
            return result;
        }

        /// <summary>
        /// Indices are read tightly packed, ignoring byteStride. 5121 is read as 8-bit, 5123 as
        /// 16-bit and any other type as 32-bit.
        /// </summary>
        private static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
        {
            var acc = root.GetProperty("accessors")[accessor];
            var count = acc.GetProperty("count").GetInt32();
            var compType = acc.GetProperty("componentType").GetInt32();
            var bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            var off = bin + (bv.TryGetProperty("byteOffset", out var boE) ? boE.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var aoE) ? aoE.GetInt32() : 0);
            var result = new int[count];
            for (var i = 0; i < count; i++)
                result[i] = compType switch
                {
                    5121 => glb[off + i],
                    5123 => BitConverter.ToUInt16(glb, off + i * 2),
                    _ => (int)BitConverter.ToUInt32(glb, off + i * 4),
                };
            return result;
        }

        /// <summary>
        /// Any unrecognized type counts as one component.
        /// </summary>
        private static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
    }
}
