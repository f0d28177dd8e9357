/*
 * Turns a binary glTF model embedded in the assembly, optionally gzip-compressed, into a Unity
 * GameObject hierarchy. LoadEmbedded reads and unpacks the resource. Load parses the JSON chunk,
 * builds all materials up front, then walks the node tree from its roots through BuildNode.
 * BuildMesh builds each referenced mesh once, reading accessor data from the binary chunk and
 * splitting primitives into a solid mesh and a glass mesh by material, and a per-load cache shares
 * the result between nodes. Positions, normals, rotations and triangle winding are mirrored on z
 * to move from glTF's right-handed axes to Unity's left-handed ones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Res = Schedule2.Res;

namespace HouseBuilder
{
    internal static class GltfLoader
    {
        /// <summary>
        /// Result of one glTF mesh. Either mesh may be null when no primitive fell into that group,
        /// and each material array lines up by index with its mesh's submeshes.
        /// </summary>
        private sealed class Built { public Mesh SolidMesh, GlassMesh; public Material[] SolidMats, GlassMats; }

        public static GameObject LoadEmbedded(string fileName, Transform parent)
        {
            // Resources are looked up under the models. prefix in this assembly; a missing one is
            // reported as a file error rather than returned as null.
            using var s = Res.Open(Assembly.GetExecutingAssembly(), "HouseBuilder.models." + fileName);
            if (s == null) throw new System.IO.FileNotFoundException("Embedded model missing: " + fileName);
            using var ms = new System.IO.MemoryStream();
            s.CopyTo(ms);
            var data = ms.ToArray();
            // Data that starts with the gzip signature bytes is inflated first; anything else is
            // passed through as raw GLB.
            if (data.Length > 2 && data[0] == 0x1F && data[1] == 0x8B)
            {
                using var gz = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
                using var out2 = new System.IO.MemoryStream();
                gz.CopyTo(out2);
                data = out2.ToArray();
            }
            return Load(data, System.IO.Path.GetFileNameWithoutExtension(fileName), parent);
        }

        public static GameObject Load(byte[] glb, string name, Transform parent)
        {
            // Requires at least the 12-byte file header and the 8-byte JSON chunk header, and the
            // GLB magic value at the start.
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67u)
                throw new System.IO.InvalidDataException("Not a GLB file");
            // JSON chunk length, read from the first chunk header; the JSON text starts right
            // after it, at byte 20.
            int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
            string json = System.Text.Encoding.UTF8.GetString(glb, 20, jsonLen);
            // Start of the binary chunk's data: 20 header bytes, then the JSON, then 8 more bytes
            // for the binary chunk's own header. Every accessor offset is added to this value.
            int bin = 20 + jsonLen + 8;
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // glass comes back parallel to materials and flags which material indices go into
            // glass meshes.
            var materials = BuildMaterials(root, out var glass);
            var meshCache = new Dictionary<int, Built>();

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var nodes = root.GetProperty("nodes");
            // Roots are taken as every node that no node lists as a child. For example, with node
            // 0 holding children [1, 2] and node 3 standing alone, only 0 and 3 are built here,
            // and 1 and 2 are reached by recursion.
            var isChild = new HashSet<int>();
            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (nodes[i].TryGetProperty("children", out var ch))
                    foreach (var c in ch.EnumerateArray()) isChild.Add(c.GetInt32());
            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (!isChild.Contains(i)) BuildNode(root, nodes, i, go.transform, glb, bin, materials, glass, meshCache);
            return go;
        }

        /// <summary>
        /// Copies the managed material array into an IL2CPP array because sharedMaterials takes
        /// that type; the renderer is returned so callers can adjust it further.
        /// </summary>
        private static MeshRenderer? AddRenderer(GameObject go, Mesh mesh, Material[] mats)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var arr = new Il2CppReferenceArray<Material>(mats.Length);
            for (int i = 0; i < mats.Length; i++) arr[i] = mats[i];
            mr.sharedMaterials = arr;
            return mr;
        }

        private static void BuildNode(System.Text.Json.JsonElement root, System.Text.Json.JsonElement nodes, int index, Transform parent,
            byte[] glb, int bin, Material[] materials, bool[] glass, Dictionary<int, Built> meshCache)
        {
            var n = nodes[index];
            // Nodes without a name are called node followed by their index.
            var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index);
            var t = go.transform;
            t.SetParent(parent, false);
            // z is negated to mirror glTF's right-handed space into Unity's. The rotation below
            // negates x and y to match the same mirror, and scale needs no change.
            if (n.TryGetProperty("translation", out var tr))
                t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
            if (n.TryGetProperty("rotation", out var ro))
                t.localRotation = new Quaternion(-ro[0].GetSingle(), -ro[1].GetSingle(), ro[2].GetSingle(), ro[3].GetSingle());
            if (n.TryGetProperty("scale", out var sc))
                t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());

            if (n.TryGetProperty("mesh", out var mi))
            {
                int meshIdx = mi.GetInt32();
                // Each mesh is built once per index and reused by every node that references it,
                // so those nodes share one Mesh object.
                if (!meshCache.TryGetValue(meshIdx, out var built))
                    built = meshCache[meshIdx] = BuildMesh(root, meshIdx, glb, bin, materials, glass);
                if (built.SolidMesh != null)
                    AddRenderer(go, built.SolidMesh, built.SolidMats);
                // Glass goes on a separate child object so Glass.Setup can configure its renderer
                // apart from the solid one.
                if (built.GlassMesh != null)
                {
                    var gg = new GameObject("Glass");
                    gg.transform.SetParent(t, false);
                    Glass.Setup(AddRenderer(gg, built.GlassMesh, built.GlassMats)!);
                }
            }
            // Children are parented under this node's transform, so their local transforms stack
            // on top of it.
            if (!n.TryGetProperty("children", out var ch)) return;
            foreach (var c in ch.EnumerateArray())
                BuildNode(root, nodes, c.GetInt32(), t, glb, bin, materials, glass, meshCache);
        }

        /// <summary>
        /// Merges all primitives of one glTF mesh into two vertex lists, solid and clear. Each
        /// primitive becomes one submesh with its own material.
        /// </summary>
        private static Built BuildMesh(System.Text.Json.JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials, bool[] glass)
        {
            var mesh = root.GetProperty("meshes")[meshIndex];
            var prims = mesh.GetProperty("primitives");
            var solid = new MeshParts();
            var clear = new MeshParts();
            foreach (var prim in prims.EnumerateArray())
            {
                int mat = prim.TryGetProperty("material", out var mi) ? mi.GetInt32() : -1;
                // A primitive goes to the glass part only when its material index is in range and
                // flagged; a missing or out-of-range material counts as solid.
                var dst = (mat >= 0 && mat < glass.Length && glass[mat]) ? clear : solid;
                var attrs = prim.GetProperty("attributes");
                // Index where this primitive's vertices start in the shared list; its indices are
                // shifted by this amount below.
                int baseVert = dst.Verts.Count;
                var pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int count);
                for (int i = 0; i < count; i++)
                    dst.Verts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));
                // Missing normals default to up, which also makes BoxUv below project those
                // vertices onto x and z.
                if (attrs.TryGetProperty("NORMAL", out var ni))
                {
                    var nrm = ReadFloats(root, ni.GetInt32(), glb, bin, out _);
                    for (int i = 0; i < count; i++)
                        dst.Normals.Add(new Vector3(nrm[i * 3], nrm[i * 3 + 1], -nrm[i * 3 + 2]));
                }
                else for (int i = 0; i < count; i++) dst.Normals.Add(Vector3.up);
                // glTF puts the texture origin at the top, so v is flipped.
                if (attrs.TryGetProperty("TEXCOORD_0", out var ti))
                {
                    var uv = ReadFloats(root, ti.GetInt32(), glb, bin, out _);
                    for (int i = 0; i < count; i++)
                        dst.Uvs.Add(new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]));
                }
                else for (int i = 0; i < count; i++)
                    dst.Uvs.Add(HbTex.BoxUv(dst.Verts[baseVert + i], dst.Normals[baseVert + i]));
                int[] idx;
                if (prim.TryGetProperty("indices", out var ii))
                    idx = ReadIndices(root, ii.GetInt32(), glb, bin);
                else
                {
                    // Without an index accessor the vertices are taken in order, three per
                    // triangle.
                    idx = new int[count];
                    for (int i = 0; i < count; i++) idx[i] = i;
                }
                // Each triangle (a, b, c) becomes (a+base, c+base, b+base). The offset points into
                // the merged list, and the swap reverses winding so faces stay outward after the z
                // mirror. For example, with 24 earlier vertices, (0, 1, 2) becomes (24, 26, 25).
                for (int i = 0; i + 2 < idx.Length; i += 3) { (idx[i + 1], idx[i + 2]) = (idx[i + 2] + baseVert, idx[i + 1] + baseVert); idx[i] += baseVert; }
                dst.Subs.Add(idx);
                // Keeps Mats the same length as Subs; primitives without a usable material get a
                // gray fallback.
                dst.Mats.Add(mat >= 0 && mat < materials.Length ? materials[mat] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f));
            }
            // Build returns null for a part with no primitives, and BuildNode checks for that
            // before adding a renderer.
            return new Built { SolidMesh = solid.Build(name: "HTF_" + meshIndex), SolidMats = solid.Mats.ToArray(), GlassMesh = clear.Build(name: "HTF_" + meshIndex + "_glass"), GlassMats = clear.Mats.ToArray() };
        }

        /// <summary>Converts glTF PBR metallic-roughness materials into the same flat shared materials used elsewhere.</summary>
        private static Material[] BuildMaterials(System.Text.Json.JsonElement root, out bool[] glass)
        {
            // A file without materials yields empty arrays, so every primitive then counts as
            // solid and gets the default material.
            if (!root.TryGetProperty("materials", out var mats))
            {
                glass = Array.Empty<bool>();
                return Array.Empty<Material>();
            }
            var result = new Material[mats.GetArrayLength()];
            glass = new bool[result.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var m = mats[i];
                string name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "mat" + i;
                var col = Color.white;
                float metallic = 1f, rough = 1f; // spec values
                if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
                {
                    if (pbr.TryGetProperty("baseColorFactor", out var c))
                        col = new Color(c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle(), c[3].GetSingle());
                    if (pbr.TryGetProperty("metallicFactor", out var me)) metallic = me.GetSingle();
                    if (pbr.TryGetProperty("roughnessFactor", out var ro)) rough = ro.GetSingle();
                }
                // Glass is decided from the name, alpha mode and base alpha. Nearly opaque glass,
                // with alpha of at least 0.99, uses the shared pane; any other glass gets a tinted
                // material built from its colour.
                string alphaMode = m.TryGetProperty("alphaMode", out var am) ? am.GetString() : null;
                if (Glass.IsGlass(name, alphaMode, col.a))
                {
                    glass[i] = true;
                    result[i] = col.a >= 0.99f ? Glass.Pane : Glass.Tinted(name, col, metallic, 1f - rough);
                }
                else
                {
                    Color? emit = null;
                    if (m.TryGetProperty("emissiveFactor", out var em))
                    {
                        // KHR_materials_emissive_strength lets factors exceed 1; otherwise scale to something sane for hdr.
                        float strength = 1f;
                        if (m.TryGetProperty("extensions", out var ext) && ext.TryGetProperty("KHR_materials_emissive_strength", out var es)
                            && es.TryGetProperty("emissiveStrength", out var es2)) strength = es2.GetSingle();
                        // Strength is capped at 8 and the result halved; for example, factor (1,
                        // 0.5, 0) with strength 4 gives (2, 1, 0). A colour whose brightest
                        // channel is 0.001 or less gets no emission.
                        var e = new Color(em[0].GetSingle(), em[1].GetSingle(), em[2].GetSingle()) * Mathf.Min(strength, 8f) * 0.5f;
                        if (e.maxColorComponent > 0.001f) emit = e;
                    }
                    // Roughness is inverted before it is passed on, and names get a glb_ prefix.
                    result[i] = Models.Mat("glb_" + name, col, metallic, 1f - rough, emit);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads a float accessor into a flat array of count times components values; count is
        /// handed back so callers can size their vertex loops by it.
        /// </summary>
        private static float[] ReadFloats(System.Text.Json.JsonElement root, int accessor, byte[] glb, int bin, out int count)
        {
            var acc = root.GetProperty("accessors")[accessor];
            count = acc.GetProperty("count").GetInt32();
            int comps = Components(acc.GetProperty("type").GetString());
            var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            // The byte position is the binary chunk start plus the view's offset and the
            // accessor's offset, each defaulting to 0.
            int offset = bin + (view.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0) +
                         (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            // Without a stride the elements are taken as tightly packed 4-byte floats, for example
            // 12 bytes per VEC3.
            int stride = view.TryGetProperty("byteStride", out var sd) ? sd.GetInt32() : comps * 4;
            var result = new float[count * comps];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < comps; c++)
                    result[i * comps + c] = BitConverter.ToSingle(glb, offset + i * stride + c * 4);
            return result;
        }

        /// <summary>
        /// Reads an index accessor and widens each entry to int. The element size comes from
        /// componentType: one byte, two bytes, or four bytes for any other value.
        /// </summary>
        private static int[] ReadIndices(System.Text.Json.JsonElement root, int accessor, byte[] glb, int bin)
        {
            var acc = root.GetProperty("accessors")[accessor];
            int count = acc.GetProperty("count").GetInt32();
            int type = acc.GetProperty("componentType").GetInt32();
            var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            int offset = bin + (view.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0) +
                         (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            var result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = type switch
                {
                    5121 => glb[offset + i],
                    5123 => BitConverter.ToUInt16(glb, offset + i * 2),
                    _ => (int)BitConverter.ToUInt32(glb, offset + i * 4),
                };
            return result;
        }

        /// <summary>
        /// Component count for each glTF accessor type; unknown types count as 1.
        /// </summary>
        private static int Components(string type) => type switch
        {
            "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1,
        };

        /// <summary>
        /// Accumulates one group of primitives. Verts, Normals and Uvs stay the same length, and
        /// Subs and Mats grow together.
        /// </summary>
        private sealed class MeshParts
        {
            public readonly List<Vector3> Verts = new(), Normals = new();
            public readonly List<Vector2> Uvs = new();
            public readonly List<int[]> Subs = new();
            public readonly List<Material> Mats = new();
            public Mesh? Build(string name)
            {
                if (Subs.Count == 0) return null;
                var mesh = new Mesh { name = name };
                // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
                // cannot address more than 65536 vertices.
                if (Verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices = new Il2CppStructArray<Vector3>(Verts.ToArray());
                mesh.normals = new Il2CppStructArray<Vector3>(Normals.ToArray());
                mesh.uv = new Il2CppStructArray<Vector2>(Uvs.ToArray());
                mesh.subMeshCount = Subs.Count;
                for (int i = 0; i < Subs.Count; i++)
                    mesh.SetTriangles(new Il2CppStructArray<int>(Subs[i]), i);
                mesh.RecalculateBounds();
                // Marks the mesh so that Unity's unused-asset unloading leaves it alone.
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return mesh;
            }
        }
    }
}
