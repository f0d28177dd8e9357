/*
 * Turns a GLB byte buffer into a hierarchy of Unity GameObjects carrying meshes and materials.
 * Load reads the header and JSON chunk, builds every material once, then walks the node tree from
 * each root node; BuildNode creates a transform per node and asks BuildMesh for a node's mesh only
 * the first time that mesh index is seen. BuildMesh and BuildMaterials pull raw values out of the
 * binary chunk through ReadFloats, ReadIndices and LoadTexture, which all resolve accessor or
 * bufferView offsets relative to the start of that chunk. Decoded textures are kept in a static
 * cache that outlives a single Load call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ZenroLix
{
    /// <summary>
    /// Minimal binary glTF (GLB) loader: loads a .glb embedded in the plugin as a Unity GameObject tree (meshes, normals, UVs, materials from the glTF PBR base colour and base colour texture). Coordinates
    /// convert from glTF right-handed to Unity left-handed by mirroring Z.
    /// </summary>
    internal static class GltfLoader
    {
        public static GameObject LoadEmbedded(string fileName, Transform parent)
        {
            // The embedded resource is copied into a MemoryStream because Load needs the whole
            // file as a byte array to index chunks by offset.
            using (var s = Schedule2.Res.Open(Kit.ModelResourcePrefix + fileName))
            {
                if (s == null) throw new System.IO.FileNotFoundException("Embedded model missing: " + fileName);
                using var ms = new System.IO.MemoryStream();
                s.CopyTo(ms);
                return Load(ms.ToArray(), System.IO.Path.GetFileNameWithoutExtension(fileName), parent);
            }
        }

        public static GameObject Load(byte[] glb, string name, Transform parent)
        {
            // Twenty bytes is the 12-byte GLB header plus the 8-byte JSON chunk header; the first
            // uint32 is compared against the GLB magic value.
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) throw new System.IO.InvalidDataException("Not a GLB file");
            // The uint32 at offset 12 is the JSON chunk's length, so its text starts at 20; e.g. a
            // length of 1000 puts the BIN chunk header at 1020 and its data at 1028.
            int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
            string json = System.Text.Encoding.UTF8.GetString(glb, 20, jsonLen);
            int binOffset = 20 + jsonLen + 8; // skip BIN chunk header
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Materials are built up front so every primitive can look them up by index; this
            // offset equals binOffset.
            var materials = BuildMaterials(root, glb, 20 + jsonLen + 8);
            // The cache lives only for this Load call, so nodes that share a mesh index share one
            // Unity Mesh and material set.
            var meshCache = new Dictionary<int, (Mesh, Material[])>(); // mesh index -> mesh + per-primitive materials

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var nodes = root.GetProperty("nodes");
            // Every node not referenced as a child is a root.
            var referenced = new HashSet<int>();
            // Nodes are indexed into a HashSet, so a child listed twice is harmless; the scenes
            // array is not consulted, and every unreferenced node is placed under the returned
            // object.
            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (nodes[i].TryGetProperty("children", out var ch)) foreach (var c in ch.EnumerateArray()) referenced.Add(c.GetInt32());
            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (!referenced.Contains(i)) BuildNode(root, nodes, i, go.transform, glb, binOffset, materials, meshCache);

            return go;
        }

        private static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent, byte[] glb, int bin,
            Material[] materials, Dictionary<int, (Mesh, Material[])> meshCache)
        {
            var node = nodes[index];
            var go = new GameObject(node.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index);
            var t = go.transform;
            t.SetParent(parent, false);
            // Translation mirrors Z to match the vertex mirroring in BuildMesh.
            if (node.TryGetProperty("translation", out var tr)) t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
            // Mirroring across the Z axis is matched on a rotation by negating its X and Y
            // components while keeping Z and W.
            if (node.TryGetProperty("rotation", out var rot)) t.localRotation = new Quaternion(-rot[0].GetSingle(), -rot[1].GetSingle(), rot[2].GetSingle(), rot[3].GetSingle());
            if (node.TryGetProperty("scale", out var sc)) t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());

            if (node.TryGetProperty("mesh", out var mi))
            {
                int mIndex = mi.GetInt32();
                // The tuple is stored in the cache during the assignment, so later nodes with this
                // mesh reuse it instead of decoding again.
                if (!meshCache.TryGetValue(mIndex, out var md)) md = meshCache[mIndex] = BuildMesh(root, mIndex, glb, bin, materials);
                var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = md.Item1;
                var r = go.AddComponent<MeshRenderer>();
                // Materials are copied into an Il2Cpp array because the interop sharedMaterials
                // setter takes that type, with one entry per submesh.
                var arr = new Il2CppReferenceArray<Material>(md.Item2.Length);
                for (int i = 0; i < md.Item2.Length; i++) arr[i] = md.Item2[i];
                r.sharedMaterials = arr;
            }
            if (node.TryGetProperty("children", out var kids))
                foreach (var c in kids.EnumerateArray()) BuildNode(root, nodes, c.GetInt32(), t, glb, bin, materials, meshCache);
        }

        private static (Mesh, Material[]) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
        {
            // Every primitive of the glTF mesh is merged into one Unity mesh, with one submesh per
            // primitive.
            var mesh = root.GetProperty("meshes")[meshIndex];
            var primitives = mesh.GetProperty("primitives");
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var subTris = new List<int[]>(); var subMats = new List<Material>();

            foreach (var prim in primitives.EnumerateArray())
            {
                var attrs = prim.GetProperty("attributes");
                // Indices are local to their primitive, so each is shifted by the vertices already
                // added; e.g. if the first primitive had 24 vertices, index 0 of the second
                // becomes 24.
                int baseVertex = verts.Count;
                var pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int count);
                for (int i = 0; i < count; i++) verts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));
                if (attrs.TryGetProperty("NORMAL", out var nrm))
                {
                    var nv = ReadFloats(root, nrm.GetInt32(), glb, bin, out _);
                    for (int i = 0; i < count; i++) normals.Add(new Vector3(nv[i * 3], nv[i * 3 + 1], -nv[i * 3 + 2]));
                }
                else for (int i = 0; i < count; i++) normals.Add(Vector3.up);
                if (attrs.TryGetProperty("TEXCOORD_0", out var uv))
                { var uvs0 = ReadFloats(root, uv.GetInt32(), glb, bin, out _); for (int i = 0; i < count; i++) uvs.Add(new Vector2(uvs0[i * 2], 1f - uvs0[i * 2 + 1])); }
                else for (int i = 0; i < count; i++) uvs.Add(Vector2.zero);

                int[] tris;
                if (prim.TryGetProperty("indices", out var ii)) tris = ReadIndices(root, ii.GetInt32(), glb, bin);
                else { tris = new int[count]; for (int i = 0; i < count; i++) tris[i] = i; }
                // glTF is counter-clockwise front faces; the Z mirror flips them, so swap each triangle's winding to keep them visible.
                for (int i = 0; i + 2 < tris.Length; i += 3) { int a = tris[i] + baseVertex, b2 = tris[i + 1] + baseVertex, c2 = tris[i + 2] + baseVertex; tris[i] = a; tris[i + 1] = c2; tris[i + 2] = b2; }
                subTris.Add(tris);
                int matIndex = prim.TryGetProperty("material", out var m) ? m.GetInt32() : -1;
                // A primitive with no material, or one past the end of the array, gets a grey
                // fallback material.
                subMats.Add(matIndex >= 0 && matIndex < materials.Length ? materials[matIndex] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f, null));
            }

            var um = new Mesh { name = "HTF_" + meshIndex };
            // Sixteen-bit indices top out at 65535, so larger meshes switch to 32-bit indices.
            if (verts.Count > 65000) um.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            um.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
            um.normals = new Il2CppStructArray<Vector3>(normals.ToArray());
            um.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
            um.subMeshCount = subTris.Count;
            for (int s = 0; s < subTris.Count; s++) um.SetTriangles(new Il2CppStructArray<int>(subTris[s]), s);
            um.RecalculateBounds();
            // The mesh is flagged so Unity's unused-asset sweep does not unload it while only
            // these objects reference it.
            um.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return (um, subMats.ToArray());
        }

        private static Material[] BuildMaterials(JsonElement root, byte[] glb, int bin)
        {
            if (!root.TryGetProperty("materials", out var mats)) return Array.Empty<Material>();
            var result = new Material[mats.GetArrayLength()];
            for (int i = 0; i < result.Length; i++)
            {
                var m = mats[i];
                string name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "mat" + i;
                // These defaults match glTF's own defaults when the factors are omitted.
                Color baseColor = Color.white; float metallic = 1f; float roughness = 1f;
                if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
                {
                    if (pbr.TryGetProperty("baseColorFactor", out var bc)) baseColor = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                    if (pbr.TryGetProperty("metallicFactor", out var me)) metallic = me.GetSingle();
                    if (pbr.TryGetProperty("roughnessFactor", out var ro)) roughness = ro.GetSingle();
                }
                Color? emission = null;
                if (m.TryGetProperty("emissiveFactor", out var ef))
                {
                    // KHR_materials_emissive_strength multiplies the emissive factor; clamp and tone down against Bloom washout.
                    float strength = 1f;
                    if (m.TryGetProperty("extensions", out var ext) && ext.TryGetProperty("KHR_materials_emissive_strength", out var es) && es.TryGetProperty("emissiveStrength", out var esv)) strength = esv.GetSingle();
                    // Example: emissiveFactor (1, 0.5, 0) with strength 20 is capped to 8 and
                    // halved, giving (4, 2, 0); an all-black result leaves emission null.
                    float boost = Mathf.Min(strength, 8f);
                    var ec = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle()) * boost * 0.5f;
                    if (ec.maxColorComponent > 0.001f) emission = ec;
                }
                Texture2D baseTex = null;
                // The ValueKind check is needed because pbr is a default, undefined element when
                // the material has no pbrMetallicRoughness block.
                if (pbr.ValueKind == JsonValueKind.Object && pbr.TryGetProperty("baseColorTexture", out var bct)) baseTex = LoadTexture(root, bct.GetProperty("index").GetInt32(), glb, bin);
                // An emissive texture shines as an always-on emission map, so the detail shows without a light-up pass.
                if (baseTex != null && emission == null && m.TryGetProperty("emissiveTexture", out _)) emission = Color.white;
                // Roughness is converted to smoothness as 1 minus roughness; with a texture the
                // colour is white, so baseColorFactor does not tint the texture.
                var mat = Models.Mat("glb_" + name, baseTex != null ? Color.white : baseColor, metallic, 1f - roughness, emission);
                if (baseTex != null)
                {
                    mat.mainTexture = baseTex;
                    // Shaders that sample _BaseMap rather than the main texture slot get the
                    // texture set there too.
                    if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", baseTex);
                    if (emission != null && m.TryGetProperty("emissiveTexture", out _))
                    {
                        // The base colour texture doubles as the emission map; without the
                        // strength extension the emission colour stays plain white, otherwise it
                        // is the capped strength halved.
                        if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", baseTex);
                        float strength = 1f;
                        if (m.TryGetProperty("extensions", out var ext2) && ext2.TryGetProperty("KHR_materials_emissive_strength", out var es2) && es2.TryGetProperty("emissiveStrength", out var esv2)) strength = Mathf.Min(esv2.GetSingle(), 8f) * 0.5f;
                        mat.SetColor("_EmissionColor", Color.white * strength);
                    }
                }
                result[i] = mat;
            }
            return result;
        }

        /// <summary>
        /// Static for the process lifetime, so textures are decoded once across every model loaded.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TexCache = new Dictionary<string, Texture2D>();

        private static Texture2D LoadTexture(JsonElement root, int texIndex, byte[] glb, int bin)
        {
            try
            {
                int imageIndex = root.GetProperty("textures")[texIndex].GetProperty("source").GetInt32();
                var image = root.GetProperty("images")[imageIndex];
                // Key by name + image index + file size: two different models can both have an entry called "Plane.002" at the same image index, and a name-only key would hand back the
                // first one (a swapped texture).
                string cacheKey = (image.TryGetProperty("name", out var inm) ? inm.GetString() : "img") + "#" + imageIndex + "#" + glb.Length;
                // A cached texture that Unity has since destroyed compares equal to null and is
                // decoded again.
                if (TexCache.TryGetValue(cacheKey, out var hit) && hit != null) return hit;
                var bufferViews = root.GetProperty("bufferViews");
                var view = bufferViews[image.GetProperty("bufferView").GetInt32()];
                // Image bytes are located through the image's bufferView, relative to the BIN
                // chunk data.
                int offset = bin + (view.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0);
                int length = view.GetProperty("byteLength").GetInt32();
                var bytes = new byte[length];
                System.Buffer.BlockCopy(glb, offset, bytes, 0, length);
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(bytes), false)) return null; // PNG/JPEG decode via ImageConversion.LoadImage
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 8;
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                TexCache[cacheKey] = tex;
                return tex;
            }
            catch { return null; }
        }

        private static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
        {
            var acc = root.GetProperty("accessors")[accessor];
            count = acc.GetProperty("count").GetInt32();
            // Components per element come from the accessor type, e.g. VEC3 gives 3.
            int components = Components(acc.GetProperty("type").GetString());
            var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            // A missing componentType is read as 5126, 32-bit float, which is the switch's default
            // branch below.
            int componentType = acc.TryGetProperty("componentType", out var ct) ? ct.GetInt32() : 5126;
            bool normalized = acc.TryGetProperty("normalized", out var nz) && nz.ValueKind == JsonValueKind.True;
            int compSize = componentType switch { 5122 or 5123 => 2, 5125 or 5126 => 4, _ => 1 }; // signed/unsigned 16-bit = 2, 32-bit = 4, 8-bit = 1
            // The absolute position adds the BIN chunk start, the bufferView offset and the
            // accessor offset.
            int baseOffset = bin + (view.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            // Interleaved views declare byteStride; otherwise elements are packed, e.g. a float
            // VEC3 steps 3 × 4 = 12 bytes.
            int stride = view.TryGetProperty("byteStride", out var bs) ? bs.GetInt32() : components * compSize;
            float[] s2q = null; // dequantize transform from extras.s2q: [offset per component..., scale per component...]
            if (acc.TryGetProperty("extras", out var ex) && ex.ValueKind == JsonValueKind.Object && ex.TryGetProperty("s2q", out var s2qEl))
            {
                s2q = new float[s2qEl.GetArrayLength()];
                int w = 0; foreach (var v in s2qEl.EnumerateArray()) s2q[w++] = v.GetSingle();
            }
            var result = new float[count * components];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < components; c++)
                {
                    int p = baseOffset + i * stride + c * compSize;
                    float value;
                    switch (componentType)
                    {
                        // Normalized signed values are clamped so the most negative integer, e.g.
                        // -32768 / 32767, still maps to exactly -1.
                        case 5122: { var s = BitConverter.ToInt16(glb, p); value = normalized ? Math.Max(s / 32767f, -1f) : s; break; }
                        case 5123: { var u = BitConverter.ToUInt16(glb, p); value = normalized ? u / 65535f : u; break; }
                        case 5120: { sbyte s = (sbyte)glb[p]; value = normalized ? Math.Max(s / 127f, -1f) : s; break; }
                        case 5121: { var u = glb[p]; value = normalized ? u / 255f : u; break; }
                        default: value = BitConverter.ToSingle(glb, p); break;
                    }
                    // With s2q present, each component is offset + value × scale; for VEC3,
                    // offsets are entries 0–2 and scales 3–5, and a shorter array is ignored.
                    if (s2q != null && s2q.Length >= components * 2) value = s2q[c] + value * s2q[components + c];
                    result[i * components + c] = value;
                }
            return result;
        }

        private static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
        {
            var acc = root.GetProperty("accessors")[accessor];
            int count = acc.GetProperty("count").GetInt32();
            int componentType = acc.GetProperty("componentType").GetInt32();
            var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            int baseOffset = bin + (view.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            var result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = componentType switch { 5121 => glb[baseOffset + i], 5123 => BitConverter.ToUInt16(glb, baseOffset + i * 2), _ => (int)BitConverter.ToUInt32(glb, baseOffset + i * 4) };
            return result;
        }

        /// <summary>
        /// Unknown type names count as one component.
        /// </summary>
        private static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
    }
}
