/*
 * Turns a binary glTF (GLB) buffer into a Unity GameObject tree. Load reads the JSON chunk, builds
 * one material per glTF material, then walks from each root node through BuildNode, which builds
 * each referenced mesh once through BuildMesh and shares it among nodes. BuildMesh pulls vertex
 * data through ReadFloats and ReadIndices, which read straight from the GLB's binary chunk by
 * offset, and converts coordinates from right- to left-handed. LoadEmbedded feeds Load from a
 * resource compiled into the mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Schedule2;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace EvlaTo.ZenroLix
{
    // Reads a .glb into Unity meshes and materials.
    internal static class GltfLoader
    {
        /// <summary>A model compiled into the mod, by its file name</summary>
        public static GameObject LoadEmbedded(string fileName, Transform parent)
        {
            // The resource name is Kit.ModelResourcePrefix plus the file name; a null stream from
            // Res.Open becomes a FileNotFoundException.
            using var r = Res.Open(Kit.ModelResourcePrefix + fileName);
            if (r == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
            using var ms = new MemoryStream();
            r.CopyTo(ms);
            // The file name without its extension names the root object, so crate.glb gives crate.
            return Load(ms.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
        }

        public static GameObject Load(byte[] glb, string name, Transform parent)
        {
            // A GLB starts with a 12-byte header whose first four bytes must match the expected
            // magic value. The JSON chunk's length follows at byte 12 and its type at 16, so the
            // JSON text begins at byte 20.
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67u)
                throw new InvalidDataException("Not a GLB file");
            int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
            string json = Encoding.UTF8.GetString(glb, 20, jsonLen);
            // The binary chunk follows the JSON chunk, and skipping its 8-byte length and type
            // header gives where its data starts. Every later offset is measured from here; a
            // 100-byte JSON chunk puts the binary data at 128.
            int bin = 20 + jsonLen + 8;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var materials = BuildMaterials(root);
            // Nodes that use the same mesh share one Unity mesh
            var meshCache = new Dictionary<int, (Mesh, Material[])>();

            var go = new GameObject(name);
            // worldPositionStays false keeps the model's transform local to the given parent.
            go.transform.SetParent(parent, false);

            // Root nodes are whatever isn't somebody's child
            var nodes = root.GetProperty("nodes");
            // Every index listed as someone's child is collected. Nodes outside the set are built
            // as roots under go, and BuildNode reaches the rest by recursion.
            var hasParent = new HashSet<int>();
            for (int i = 0; i < nodes.GetArrayLength(); i++)
            {
                if (!nodes[i].TryGetProperty("children", out var kids)) continue;
                foreach (var k in kids.EnumerateArray()) hasParent.Add(k.GetInt32());
            }
            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (!hasParent.Contains(i)) BuildNode(root, nodes, i, go.transform, glb, bin, materials, meshCache);
            return go;
        }

        static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent,
                              byte[] glb, int bin, Material[] materials, Dictionary<int, (Mesh, Material[])> meshCache)
        {
            var node = nodes[index];
            // Unnamed nodes are called node plus their index, for example node3.
            var go = new GameObject(node.TryGetProperty("name", out var n) ? n.GetString() : "node" + index);
            var t = go.transform;
            t.SetParent(parent, false);
            // glTF is right-handed, Unity left-handed: negate Z per-node, and the
            // quaternion follows from negating X and Y (valid for TRS without shear).
            if (node.TryGetProperty("translation", out var tr))
                t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
            if (node.TryGetProperty("rotation", out var rot))
                t.localRotation = new Quaternion(-rot[0].GetSingle(), -rot[1].GetSingle(), rot[2].GetSingle(), rot[3].GetSingle());
            // Scale is taken as is, since the Z flip is already carried by position, rotation and
            // vertices.
            if (node.TryGetProperty("scale", out var sc))
                t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());

            if (node.TryGetProperty("mesh", out var meshRef))
            {
                int mi = meshRef.GetInt32();
                // The first node using a mesh builds it; later nodes reuse the same Mesh and
                // material array from meshCache.
                if (!meshCache.TryGetValue(mi, out var built)) built = meshCache[mi] = BuildMesh(root, mi, glb, bin, materials);
                go.AddComponent<MeshFilter>().sharedMesh = built.Item1;
                var mr = go.AddComponent<MeshRenderer>();
                // Copied into an Il2CppReferenceArray, the array type the interop sharedMaterials
                // property takes, one material per submesh.
                var mats = new Il2CppReferenceArray<Material>(built.Item2.Length);
                for (int i = 0; i < built.Item2.Length; i++) mats[i] = built.Item2[i];
                mr.sharedMaterials = mats;
            }
            if (node.TryGetProperty("children", out var kids))
                foreach (var k in kids.EnumerateArray()) BuildNode(root, nodes, k.GetInt32(), t, glb, bin, materials, meshCache);
        }

        /// <summary>
        /// Merges every primitive of one glTF mesh into one Unity mesh, with one submesh and one
        /// material per primitive. Vertices are appended, so each primitive's indices are shifted
        /// by baseVert, the vertex count before it. If the first primitive has 24 vertices, the
        /// second's index 0 becomes 24.
        /// </summary>
        static (Mesh, Material[]) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
        {
            var prims = root.GetProperty("meshes")[meshIndex].GetProperty("primitives");
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>();
            var subTris = new List<int[]>(); var subMats = new List<Material>();

            foreach (var prim in prims.EnumerateArray())
            {
                var attrs = prim.GetProperty("attributes");
                int baseVert = verts.Count;

                var pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int count);
                // Z is negated to match the handedness change applied to node transforms.
                for (int i = 0; i < count; i++) verts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));

                // Normals get the same Z flip; without NORMAL every vertex gets an up normal, so
                // all lists stay as long as the vertex list.
                if (attrs.TryGetProperty("NORMAL", out var n))
                {
                    var nm = ReadFloats(root, n.GetInt32(), glb, bin, out _);
                    for (int i = 0; i < count; i++) norms.Add(new Vector3(nm[i * 3], nm[i * 3 + 1], -nm[i * 3 + 2]));
                }
                else for (int i = 0; i < count; i++) norms.Add(Vector3.up);

                if (attrs.TryGetProperty("TEXCOORD_0", out var uv))
                {
                    var coords = ReadFloats(root, uv.GetInt32(), glb, bin, out _);
                    // V becomes 1 minus v because glTF puts the texture origin at the top left and
                    // Unity at the bottom left; missing UVs are zero.
                    for (int i = 0; i < count; i++) uvs.Add(new Vector2(coords[i * 2], 1f - coords[i * 2 + 1]));
                }
                else for (int i = 0; i < count; i++) uvs.Add(Vector2.zero);

                int[] tris;
                // Without indices, the vertices are taken in order, three per triangle.
                if (prim.TryGetProperty("indices", out var ix)) tris = ReadIndices(root, ix.GetInt32(), glb, bin);
                else { tris = new int[count]; for (int i = 0; i < count; i++) tris[i] = i; }
                // Z negation flips winding — swap each triangle's last two indices
                for (int i = 0; i + 2 < tris.Length; i += 3) { int a = tris[i] + baseVert, b = tris[i + 1] + baseVert, c = tris[i + 2] + baseVert; tris[i] = a; tris[i + 1] = c; tris[i + 2] = b; }
                subTris.Add(tris);

                int mat = prim.TryGetProperty("material", out var m) ? m.GetInt32() : -1;
                // A missing or out-of-range material index falls back to a gray Models.Mat named
                // gltf_default.
                subMats.Add(mat >= 0 && mat < materials.Length ? materials[mat] : Models.Mat("gltf_default", Color.gray, 0, 0.3f));
            }

            var mesh = new Mesh { name = "HTF_" + meshIndex };
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices can't
            // address more than 65535.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
            mesh.normals = new Il2CppStructArray<Vector3>(norms.ToArray());
            mesh.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
            // subMeshCount is set before SetTriangles fills each submesh by its index.
            mesh.subMeshCount = subTris.Count;
            for (int i = 0; i < subTris.Count; i++) mesh.SetTriangles(new Il2CppStructArray<int>(subTris[i]), i);
            // Bounds are recomputed from the vertices set above.
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset; // kept when unused assets are unloaded
            return (mesh, subMats.ToArray());
        }

        /// <summary>
        /// Builds one Models.Mat per glTF material, in the same order so primitive material indices
        /// match the array. Defaults are white, metallic 1 and roughness 1, and Models.Mat receives
        /// 1 minus roughness, so a roughness of 0.3 passes 0.7.
        /// </summary>
        static Material[] BuildMaterials(JsonElement root)
        {
            // With no materials array, the result is empty and every primitive gets the gray
            // fallback.
            if (!root.TryGetProperty("materials", out var ms)) return Array.Empty<Material>();
            var array = new Material[ms.GetArrayLength()];
            for (int i = 0; i < array.Length; i++)
            {
                var m = ms[i];
                var name = m.TryGetProperty("name", out var mn) ? mn.GetString() : "mat" + i;
                Color color = Color.white;
                float metallic = 1, roughness = 1;
                if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
                {
                    if (pbr.TryGetProperty("baseColorFactor", out var bc))
                        color = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                    if (pbr.TryGetProperty("metallicFactor", out var metallicEl)) metallic = metallicEl.GetSingle();
                    if (pbr.TryGetProperty("roughnessFactor", out var roughnessEl)) roughness = roughnessEl.GetSingle();
                }
                // Emission, scaled by its strength (capped at 8) and halved
                Color? emission = null;
                if (m.TryGetProperty("emissiveFactor", out var ef))
                {
                    float strength = 1;
                    if (m.TryGetProperty("extensions", out var ex) && ex.TryGetProperty("KHR_materials_emissive_strength", out var ees)
                        && ees.TryGetProperty("emissiveStrength", out var es)) strength = es.GetSingle();
                    // For example, emissiveFactor (1, 0.5, 0) with strength 20 is capped to 8 and
                    // halved, giving (4, 2, 0).
                    var e = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle()) * Mathf.Min(strength, 8) * 0.5f;
                    // A result whose largest channel is at most 0.001 counts as no emission.
                    if (e.maxColorComponent > 0.001f) emission = e;
                }
                array[i] = Models.Mat("glb_" + name, color, metallic, 1f - roughness, emission);
            }
            return array;
        }

        /// <summary>
        /// Reads one accessor as floats, ncomp per element, straight from the GLB bytes. Component
        /// c of element i sits at bin + view offset + accessor offset + i * stride + c * compSize.
        /// Stride defaults to the packed element size, so packed float VEC3 data steps 12 bytes.
        /// Integer values become floats, scaled to -1..1 or 0..1 when normalized is true. The
        /// element count comes back through count.
        /// </summary>
        static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
        {
            var acc = root.GetProperty("accessors")[accessor];
            count = acc.GetProperty("count").GetInt32();
            var type = acc.GetProperty("type").GetString();
            int ncomp = Components(type);
            var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            // A missing componentType is read as float, which is also the switch's default branch.
            int compType = acc.TryGetProperty("componentType", out var ct) ? ct.GetInt32() : 5126;
            bool norm = acc.TryGetProperty("normalized", out var nn) && nn.ValueKind == JsonValueKind.True;
            int compSize = compType == 5126 || compType == 5125 ? 4 : compType == 5122 || compType == 5123 ? 2 : 1;
            int offset = bin + (view.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
                             + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            int stride = view.TryGetProperty("byteStride", out var bs) ? bs.GetInt32() : ncomp * compSize;

            // extras.s2q: per-component offsets followed by per-component scales
            float[]? q = null;
            if (acc.TryGetProperty("extras", out var extras) && extras.ValueKind == JsonValueKind.Object
                && extras.TryGetProperty("s2q", out var s2q))
            {
                q = new float[s2q.GetArrayLength()];
                int qi = 0;
                foreach (var v in s2q.EnumerateArray()) q[qi++] = v.GetSingle();
            }

            var result = new float[count * ncomp];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < ncomp; c++)
                {
                    int o = offset + i * stride + c * compSize;
                    // Signed normalized values are clamped at -1 because the most negative
                    // integer, as in -32768 / 32767, lands just below it.
                    float v = compType switch
                    {
                        5122 => norm ? Math.Max(BitConverter.ToInt16(glb, o) / 32767f, -1f) : BitConverter.ToInt16(glb, o),
                        5123 => norm ? BitConverter.ToUInt16(glb, o) / 65535f : BitConverter.ToUInt16(glb, o),
                        5120 => norm ? Math.Max((sbyte)glb[o] / 127f, -1f) : (sbyte)glb[o],
                        5121 => norm ? (float)glb[o] / 255f : glb[o],
                        _ => BitConverter.ToSingle(glb, o),
                    };
                    // With s2q holding at least two values per component, each component becomes
                    // offset plus value times scale. For VEC3, q[0..2] are offsets and q[3..5]
                    // scales, so q[0] = 1 and q[3] = 0.5 turn a raw 4 into 3. Shorter arrays are
                    // ignored.
                    if (q != null && q.Length >= ncomp * 2) v = q[c] + v * q[ncomp + c];
                    result[i * ncomp + c] = v;
                }
            return result;
        }

        /// <summary>
        /// Reads an index accessor as ints: bytes, 16-bit values, or 32-bit values for any other
        /// component type. The values are read packed, with no stride.
        /// </summary>
        static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
        {
            var acc = root.GetProperty("accessors")[accessor];
            int count = acc.GetProperty("count").GetInt32();
            int ct = acc.GetProperty("componentType").GetInt32();
            var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            int offset = bin + (view.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
                             + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            var result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = ct switch
                {
                    5121 => glb[offset + i],
                    5123 => BitConverter.ToUInt16(glb, offset + i * 2),
                    _ => (int)BitConverter.ToUInt32(glb, offset + i * 4),
                };
            return result;
        }

        /// <summary>
        /// Components per element by accessor type; any other type string counts as 1.
        /// </summary>
        static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
    }
}
