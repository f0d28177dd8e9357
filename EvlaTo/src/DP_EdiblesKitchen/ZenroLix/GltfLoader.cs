/*
 * Turns a binary glTF (GLB) byte array into a Unity GameObject hierarchy with meshes and
 * materials. Load splits the file into header, JSON and binary parts, builds every material once,
 * then builds each root node; BuildNode recurses into children and shares meshes through a
 * per-load cache keyed by glTF mesh index. BuildMesh reads vertex data through ReadFloats and
 * ReadIndices, which index straight into the byte array at offsets measured from the start of the
 * binary data. Positions are mirrored on Z to convert handedness, with rotations, triangle winding
 * and the UV V axis adjusted to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Configuration;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.VoiceOver;
using MelonLoader;
using S1API.Entities;
using S1API.HarmonyPatches;
using S1API.Internal.SaveInfo;
using S1API.Lifecycle;
using S1API.Phone.NPCMessaging;
using S1API;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SlDelivery = Il2CppScheduleOne.Delivery;
using SlQuality = Il2CppScheduleOne.ItemFramework.EQuality;
using SlStorable = Il2CppScheduleOne.ObjectScripts.Storable;
using static DP_EdiblesKitchen.ZenroLix.Core;

namespace DP_EdiblesKitchen.ZenroLix
{
    // ---- GLB loader ---------------------------------------------------------
    // reads the whole GLB (header, JSON chunk, binary chunk), creates a Unity mesh per
    // glTF mesh, materials from the glTF pbrMetallicRoughness/emissive, children + transforms.

    internal static class GltfLoader
    {
        /// <summary>
        /// Looks the resource up as Kit.ModelResourcePrefix plus fileName and names the root object
        /// after the file without its extension, so "oven.glb" gives "oven".
        /// </summary>
        public static GameObject LoadEmbedded(string fileName, Transform parent)
        {
            using (var stream = Schedule2.Res.Open(Kit.ModelResourcePrefix + fileName))
            {
                // A missing resource throws rather than returning null, so callers must catch it.
                if (stream == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
                using (var buffer = new MemoryStream())
                {
                    // The whole file is copied into memory because Load reads accessors at
                    // arbitrary byte offsets.
                    stream.CopyTo(buffer);
                    return Load(buffer.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
                }
            }
        }

        /// <summary>
        /// Throws InvalidDataException when the data is shorter than 20 bytes or its first four
        /// bytes are not the GLB magic; the returned root is parented to parent with its local
        /// transform kept.
        /// </summary>
        public static GameObject Load(byte[] glb, string name, Transform parent)
        {
            // GLB header: "glTF", version, total length -- then the JSON chunk, then the binary chunk.
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) throw new InvalidDataException("Not a GLB file");
            // The JSON chunk length sits at byte 12, after the 12-byte file header; its text
            // starts at byte 20, after that chunk's own 8-byte header.
            int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
            string json = System.Text.Encoding.UTF8.GetString(glb, 20, jsonLen);
            // Example: a 1000-byte JSON chunk gives bin = 20 + 1000 + 8 = 1028. This assumes the
            // binary chunk comes straight after the JSON chunk.
            int bin = 20 + jsonLen + 8; // skip the BIN chunk header; its data follows immediately

            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                // Built once per file and shared by every mesh, so primitives that use the same
                // glTF material get the same Unity material.
                var materials = BuildMaterials(root);
                // Nodes that point at the same mesh index reuse one Unity Mesh instead of building
                // it again.
                var meshCache = new Dictionary<int, (Mesh, Material[])>();
                var host = new GameObject(name);
                host.transform.SetParent(parent, false);
                var nodes = root.GetProperty("nodes");
                // A node is a root only if no node lists it as a child; roots are built here and
                // the rest through BuildNode's recursion. Example: if node 0 lists children [1,
                // 2], only node 0 is started from this loop.
                var children = new HashSet<int>();
                for (int i = 0; i < nodes.GetArrayLength(); i++)
                    if (nodes[i].TryGetProperty("children", out var ch)) foreach (var c in ch.EnumerateArray()) children.Add(c.GetInt32());
                for (int i = 0; i < nodes.GetArrayLength(); i++)
                    if (!children.Contains(i)) BuildNode(root, nodes, i, host.transform, glb, bin, materials, meshCache);
                return host;
            }
        }

        static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent, byte[] glb, int bin,
            Material[] materials, Dictionary<int, (Mesh, Material[])> meshCache)
        {
            var n = nodes[index];
            // Unnamed nodes are named "node" plus their index, such as "node3".
            var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index);
            var tr = go.transform;
            tr.SetParent(parent, false);
            if (n.TryGetProperty("translation", out var t)) tr.localPosition = new Vector3(t[0].GetSingle(), t[1].GetSingle(), -t[2].GetSingle()); // glTF right-handed -> Unity left-handed
            // Negating x and y mirrors the rotation through the Z plane, to match the Z flip on
            // the translation; scale needs no change.
            if (n.TryGetProperty("rotation", out var r)) tr.localRotation = new Quaternion(-r[0].GetSingle(), -r[1].GetSingle(), r[2].GetSingle(), r[3].GetSingle());
            if (n.TryGetProperty("scale", out var s)) tr.localScale = new Vector3(s[0].GetSingle(), s[1].GetSingle(), s[2].GetSingle());

            if (n.TryGetProperty("mesh", out var m))
            {
                int mi = m.GetInt32();
                // The first node that uses a mesh builds it and stores it; later nodes take the
                // stored pair.
                if (!meshCache.TryGetValue(mi, out var built)) built = meshCache[mi] = BuildMesh(root, mi, glb, bin, materials);
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = built.Item1;
                var mr = go.AddComponent<MeshRenderer>();
                // The materials are copied into an interop array because the renderer's property
                // takes an IL2CPP array, not a managed one.
                var mats = new Il2CppReferenceArray<Material>(built.Item2.Length);
                for (int i = 0; i < built.Item2.Length; i++) mats[i] = built.Item2[i];
                mr.sharedMaterials = mats;                              // preserves the glTF's multiple materials
            }
            // Children are built depth-first under this node's transform, so their local
            // transforms apply relative to it.
            if (n.TryGetProperty("children", out var ch)) foreach (var c in ch.EnumerateArray())
                BuildNode(root, nodes, c.GetInt32(), tr, glb, bin, materials, meshCache);
        }

        /// <summary>
        /// Returns one Mesh with one submesh per primitive, plus a material array in the same
        /// order, so submesh i draws with material i.
        /// </summary>
        static (Mesh, Material[]) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
        {
            // A glTF mesh is a list of primitives, each with its own geometry and material.
            // We make one Unity mesh with matching submeshes.
            var prims = root.GetProperty("meshes")[meshIndex].GetProperty("primitives");

            // Every primitive's vertices, normals and UVs go into shared lists, keeping all three
            // the same length.
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int[]>(); var mats = new List<Material>();
            foreach (var p in prims.EnumerateArray())
            {
                var attrs = p.GetProperty("attributes");
                // Records where this primitive's vertices begin, so its indices can be shifted to
                // point into the shared list.
                int vStart = verts.Count;

                int count;
                // The POSITION accessor's count also sets how many normals and UVs are added for
                // this primitive.
                var pos = ReadFloats(root, root.GetProperty("accessors")[attrs.GetProperty("POSITION").GetInt32()], glb, bin, out count);
                for (int i = 0; i < count; i++) verts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));
                if (attrs.TryGetProperty("NORMAL", out var na))
                {
                    var nrm = ReadFloats(root, root.GetProperty("accessors")[na.GetInt32()], glb, bin, out _);
                    for (int i = 0; i < count; i++) normals.Add(new Vector3(nrm[i * 3], nrm[i * 3 + 1], -nrm[i * 3 + 2]));
                }
                else for (int i = 0; i < count; i++) normals.Add(Vector3.up);
                if (attrs.TryGetProperty("TEXCOORD_0", out var ua))
                {
                    var uv = ReadFloats(root, root.GetProperty("accessors")[ua.GetInt32()], glb, bin, out _);
                    // V is flipped because glTF and Unity put UV zero on opposite edges; v = 0.25
                    // becomes 0.75.
                    for (int i = 0; i < count; i++) uvs.Add(new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]));
                }
                else for (int i = 0; i < count; i++) uvs.Add(Vector2.zero);

                int[] triIdx;
                // A primitive without indices uses its vertices in order: 0, 1, 2, and so on.
                if (p.TryGetProperty("indices", out var ia)) triIdx = ReadIndices(root, root.GetProperty("accessors")[ia.GetInt32()], glb, bin);
                else { triIdx = new int[count]; for (int i = 0; i < count; i++) triIdx[i] = i; }
                // flip winding too (cancels the mirror's face-inversion)
                for (int i = 0; i + 2 < triIdx.Length; i += 3) { int t = triIdx[i + 1]; triIdx[i + 1] = triIdx[i + 2]; triIdx[i + 2] = t; }
                // Example: if an earlier primitive added 100 vertices, this primitive's index 0
                // becomes 100.
                for (int i = 0; i < triIdx.Length; i++) triIdx[i] += vStart;
                tris.Add(triIdx);
                int mat = p.TryGetProperty("material", out var mm) ? mm.GetInt32() : -1;
                // A missing or out-of-range material index falls back to the shared gray
                // "gltf_default" material.
                mats.Add(mat >= 0 && mat < materials.Length ? materials[mat] : Models.Mat("gltf_default", Color.gray));
            }

            var mesh = new Mesh { name = "HTF_" + meshIndex };
            // Meshes past 65k vertices need 32-bit indices; with 16-bit ones they fail to load
            // and show up transparent.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
            mesh.normals = new Il2CppStructArray<Vector3>(normals.ToArray());
            mesh.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
            // The submesh count is set before SetTriangles so every index from 0 to tris.Count - 1
            // exists.
            mesh.subMeshCount = tris.Count;
            for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(new Il2CppStructArray<int>(tris[i]), i);
            // Bounds are recalculated once, after all vertices and triangles are set.
            mesh.RecalculateBounds();
            // This flag keeps Unity's unused-asset unloading from freeing the mesh while nothing
            // in the scene is using it.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return (mesh, mats.ToArray());
        }

        static Material[] BuildMaterials(JsonElement root)
        {
            // A file with no materials yields an empty array, so every primitive then gets the
            // gray default.
            if (!root.TryGetProperty("materials", out var mats)) return Array.Empty<Material>();
            var result = new Material[mats.GetArrayLength()];
            for (int i = 0; i < result.Length; i++)
            {
                var m = mats[i];
                string name = m.TryGetProperty("name", out var nn) ? nn.GetString() : "mat" + i;
                Color color = Color.white;
                // White, metallic 1 and roughness 1 are glTF's values when the factors are absent.
                float metal = 1f, rough = 1f;
                if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
                {
                    // baseColorFactor is read as four values: red, green, blue and alpha.
                    if (pbr.TryGetProperty("baseColorFactor", out var c)) color = new Color(c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle(), c[3].GetSingle());
                    if (pbr.TryGetProperty("metallicFactor", out var mf)) metal = mf.GetSingle();
                    if (pbr.TryGetProperty("roughnessFactor", out var rf)) rough = rf.GetSingle();
                }
                Color? emission = null;
                if (m.TryGetProperty("emissiveFactor", out var em))
                {
                    // emissiveFactor is glTF's emission colour; the optional
                    // KHR_materials_emissive_strength extension is a brightness multiplier.
                    float strength = 1f;
                    if (m.TryGetProperty("extensions", out var ext)
                        && ext.TryGetProperty("KHR_materials_emissive_strength", out var es)
                        && es.TryGetProperty("emissiveStrength", out var esv)) strength = esv.GetSingle();
                    // Strength is capped at 8, then everything is halved, so emissiveFactor [1,1,1] lands at 50% grey.
                    Color e = new Color(em[0].GetSingle(), em[1].GetSingle(), em[2].GetSingle()) * Mathf.Min(strength, 8f) * 0.5f;
                    // An emission whose brightest channel is 0.001 or less is dropped, leaving the
                    // material with no emission.
                    if (e.maxColorComponent > 0.001f) emission = e;
                }
                // Roughness is passed as smoothness, 1 minus roughness, so 0.3 becomes 0.7; names
                // get a "glb_" prefix.
                result[i] = Models.Mat("glb_" + name, color, metal, 1f - rough, emission);
            }
            return result;
        }

        // Reads a glTF accessor as floats: 32-bit floats or (normalized) integers, optionally dequantized via 's2q'.
        static float[] ReadFloats(JsonElement root, JsonElement accessor, byte[] glb, int bin, out int count)
        {
            count = accessor.GetProperty("count").GetInt32();
            // Components per element comes from the accessor's type, for example 3 for "VEC3".
            int comps = Components(accessor.GetProperty("type").GetString());
            var view = root.GetProperty("bufferViews")[accessor.GetProperty("bufferView").GetInt32()];
            // With no componentType the accessor is treated as 5126, which the switch below reads
            // as 4-byte floats.
            int compType = accessor.TryGetProperty("componentType", out var ct) ? ct.GetInt32() : 5126;
            // A normalized integer accessor is glTF's quantized form: read as a float cast, the
            // raw integer would push the mesh hundreds of units out.
            bool normalized = accessor.TryGetProperty("normalized", out var nz) && nz.ValueKind == JsonValueKind.True;
            // Bytes per component: 4 for types 5126 and 5125, 2 for 5122 and 5123, 1 for anything
            // else.
            int stride0 = compType == 5126 || compType == 5125 ? 4 : compType == 5122 || compType == 5123 ? 2 : 1;
            // The read start is the binary chunk start plus the buffer view's offset plus the
            // accessor's own offset; either offset counts as 0 when absent.
            int off = bin + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0) + (accessor.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            // Without byteStride, elements are packed tightly: a VEC3 of 2-byte components has a
            // stride of 6.
            int stride = view.TryGetProperty("byteStride", out var bs) ? bs.GetInt32() : comps * stride0;
            // Per-channel affine s2q = [min | range], stored in the accessor's 's2q' extras array.
            float[] deq = null;
            // The s2q values are read here but only applied below when there are at least two per
            // component.
            if (accessor.TryGetProperty("extras", out var ext) && ext.ValueKind == JsonValueKind.Object && ext.TryGetProperty("s2q", out var q))
            { deq = new float[q.GetArrayLength()]; int qi = 0; foreach (var qe in q.EnumerateArray()) deq[qi++] = qe.GetSingle(); }
            var result = new float[count * comps];
            for (int i = 0; i < count; i++) for (int c = 0; c < comps; c++)
            {
                // Example: element 2, component 1, with a stride of 12 and 4-byte components reads
                // at off + 24 + 4 = off + 28.
                int p = off + i * stride + c * stride0;
                float v = compType switch
                {
                    // glTF normalization: signed to -1..1, unsigned to 0..1.
                    5122 => normalized ? Math.Max(BitConverter.ToInt16(glb, p) / 32767f, -1f) : BitConverter.ToInt16(glb, p),
                    5123 => normalized ? BitConverter.ToUInt16(glb, p) / 65535f : BitConverter.ToUInt16(glb, p),
                    5120 => normalized ? Math.Max((sbyte)glb[p] / 127f, -1f) : (sbyte)glb[p],
                    5121 => normalized ? glb[p] / 255f : glb[p],
                    _ => BitConverter.ToSingle(glb, p),
                };
                // 's2q' values are encoded in quantized space, so restore after normalization.
                if (deq != null && deq.Length >= comps * 2) v = deq[c] + v * deq[comps + c];
                result[i * comps + c] = v;
            }
            return result;
        }

        /// <summary>
        /// Unlike ReadFloats this requires componentType, and it reads elements back to back at 1,
        /// 2 or 4 bytes each.
        /// </summary>
        static int[] ReadIndices(JsonElement root, JsonElement accessor, byte[] glb, int bin)
        {
            int count = accessor.GetProperty("count").GetInt32();
            int compType = accessor.GetProperty("componentType").GetInt32();
            var view = root.GetProperty("bufferViews")[accessor.GetProperty("bufferView").GetInt32()];
            int off = bin + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0) + (accessor.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            var result = new int[count];
            for (int i = 0; i < count; i++) result[i] = compType switch { 5121 => glb[off + i], 5123 => BitConverter.ToUInt16(glb, off + i * 2), _ => (int)BitConverter.ToUInt32(glb, off + i * 4) };
            return result;
        }

        /// <summary>
        /// Unknown type strings count as 1 component.
        /// </summary>
        static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
    }
}
