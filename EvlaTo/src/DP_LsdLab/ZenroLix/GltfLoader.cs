/*
 * Turns a GLB byte array into a GameObject tree. Load checks the header, parses the JSON chunk and
 * builds materials once. It then walks from each root node, meaning any node no other node lists
 * as a child, and BuildNode recurses through the children. Each mesh index is built once by
 * BuildMesh and shared through a cache. BuildMesh reads vertex data through ReadFloats and
 * ReadIndices, mirrors Z for Unity, and flips the triangle winding and the V coordinate to match.
 * Emission settings and an optional extras-based dequantisation are applied as the data is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace DP_LsdLab.ZenroLix;

/// <summary>Builds a GameObject hierarchy from a binary glTF (GLB) model, converting to Unity's left-handed axes.</summary>
internal static class GltfLoader
{
    /// <summary>
    /// Compared with the first four bytes of the file.
    /// </summary>
    private const uint GlbMagic = 0x46546C67;

    /// <summary>
    /// glTF accessor componentType codes, matched against each accessor's componentType value.
    /// </summary>
    private const int ComponentByte = 5120;
    private const int ComponentUnsignedByte = 5121;
    private const int ComponentShort = 5122;
    private const int ComponentUnsignedShort = 5123;
    private const int ComponentUnsignedInt = 5125;
    private const int ComponentFloat = 5126;

    public static GameObject LoadEmbedded(string fileName, Transform parent)
    {
        // The resource name is Kit.ModelResourcePrefix followed by the file name; a missing
        // resource throws, not returns null.
        using var stream = Schedule2.Res.Open(Kit.ModelResourcePrefix + fileName);
        if (stream == null)
            throw new FileNotFoundException("Embedded model missing: " + fileName);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Load(buffer.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
    }

    public static GameObject Load(byte[] glb, string name, Transform parent)
    {
        // Anything shorter than the 12-byte header plus the first chunk's 8-byte header is
        // rejected.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != GlbMagic)
            throw new InvalidDataException("Not a GLB file");
        // The JSON chunk length sits at byte 12, and its data starts at byte 20.
        var jsonLength = (int)BitConverter.ToUInt32(glb, 12);
        var json = Encoding.UTF8.GetString(glb, 20, jsonLength);
        // Skips the JSON and the binary chunk's own 8-byte header: a JSON length of 1000 puts
        // binary data at byte 1028, and all accessor offsets are added to this.
        var bin = 20 + jsonLength + 8;
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var materials = BuildMaterials(root);
        // Nodes that point at the same mesh index share one Mesh and material array.
        var meshCache = new Dictionary<int, (Mesh, Material[])>();
        var top = new GameObject(name);
        top.transform.SetParent(parent, false);

        var nodes = root.GetProperty("nodes");
        // Collects every index listed as a child, so only the roots are built from the top and
        // children come through recursion.
        var children = new HashSet<int>();
        foreach (var node in nodes.EnumerateArray())
        {
            if (!node.TryGetProperty("children", out var kids))
                continue;
            foreach (var kid in kids.EnumerateArray())
                children.Add(kid.GetInt32());
        }

        for (var i = 0; i < nodes.GetArrayLength(); i++)
        {
            if (!children.Contains(i))
                BuildNode(root, nodes, i, top.transform, glb, bin, materials, meshCache);
        }
        return top;
    }

    private static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent, byte[] glb, int bin,
        Material[] materials, Dictionary<int, (Mesh, Material[])> meshCache)
    {
        var node = nodes[index];
        // Unnamed nodes are named after their index, for example node7.
        var go = new GameObject(node.TryGetProperty("name", out var nodeName) ? nodeName.GetString() : "node" + index);
        var t = go.transform;
        t.SetParent(parent, false);

        if (node.TryGetProperty("translation", out var pos))
            t.localPosition = new Vector3(pos[0].GetSingle(), pos[1].GetSingle(), -pos[2].GetSingle());
        if (node.TryGetProperty("rotation", out var rot))
            t.localRotation = new Quaternion(-rot[0].GetSingle(), -rot[1].GetSingle(), rot[2].GetSingle(), rot[3].GetSingle());
        if (node.TryGetProperty("scale", out var scale))
            t.localScale = new Vector3(scale[0].GetSingle(), scale[1].GetSingle(), scale[2].GetSingle());

        if (node.TryGetProperty("mesh", out var meshRef))
        {
            var meshIndex = meshRef.GetInt32();
            if (!meshCache.TryGetValue(meshIndex, out var built))
                built = meshCache[meshIndex] = BuildMesh(root, meshIndex, glb, bin, materials);
            go.AddComponent<MeshFilter>().sharedMesh = built.Item1;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new Il2CppReferenceArray<Material>(built.Item2);
        }

        if (!node.TryGetProperty("children", out var kids))
            return;
        foreach (var kid in kids.EnumerateArray())
            BuildNode(root, nodes, kid.GetInt32(), t, glb, bin, materials, meshCache);
    }

    private static (Mesh, Material[]) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
    {
        // Each glTF primitive becomes one submesh, and all primitives append to shared vertex,
        // normal and UV lists.
        var primitives = root.GetProperty("meshes")[meshIndex].GetProperty("primitives");
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var submeshes = new List<int[]>();
        var subMaterials = new List<Material>();

        foreach (var prim in primitives.EnumerateArray())
        {
            var attributes = prim.GetProperty("attributes");
            // Indices in this primitive are offset by the vertices already added by earlier
            // primitives.
            var baseVertex = vertices.Count;
            // POSITION is required; GetProperty throws if it is absent.
            var positions = ReadFloats(root, attributes.GetProperty("POSITION").GetInt32(), glb, bin, out var count);
            for (var v = 0; v < count; v++)
                vertices.Add(new Vector3(positions[v * 3], positions[v * 3 + 1], -positions[v * 3 + 2]));

            if (attributes.TryGetProperty("NORMAL", out var normalRef))
            {
                var values = ReadFloats(root, normalRef.GetInt32(), glb, bin, out _);
                for (var v = 0; v < count; v++)
                    normals.Add(new Vector3(values[v * 3], values[v * 3 + 1], -values[v * 3 + 2]));
            }
            else
            {
                // Missing normals are filled with up vectors so the normal list stays as long as
                // the vertex list.
                for (var v = 0; v < count; v++)
                    normals.Add(Vector3.up);
            }

            if (attributes.TryGetProperty("TEXCOORD_0", out var uvRef))
            {
                var values = ReadFloats(root, uvRef.GetInt32(), glb, bin, out _);
                for (var v = 0; v < count; v++)
                    uvs.Add(new Vector2(values[v * 2], 1f - values[v * 2 + 1]));
            }
            else
            {
                for (var v = 0; v < count; v++)
                    uvs.Add(Vector2.zero);
            }

            int[] indices;
            if (prim.TryGetProperty("indices", out var indexRef))
            {
                indices = ReadIndices(root, indexRef.GetInt32(), glb, bin);
            }
            else
            {
                // Without an index accessor, vertices are taken in order as consecutive triangles.
                indices = new int[count];
                for (var v = 0; v < count; v++)
                    indices[v] = v;
            }

            // offset into the shared vertex list and flip the winding for the mirrored Z axis
            for (var i = 0; i + 2 < indices.Length; i += 3)
            {
                // With a base of 24, the triangle (0,1,2) becomes (24,26,25).
                var first = indices[i] + baseVertex;
                var second = indices[i + 1] + baseVertex;
                var third = indices[i + 2] + baseVertex;
                indices[i] = first;
                indices[i + 1] = third;
                indices[i + 2] = second;
            }
            submeshes.Add(indices);

            // A missing or out-of-range material index falls back to a shared gray default.
            var materialIndex = prim.TryGetProperty("material", out var materialRef) ? materialRef.GetInt32() : -1;
            subMaterials.Add(materialIndex >= 0 && materialIndex < materials.Length
                ? materials[materialIndex]
                : Models.Mat("gltf_default", Color.gray, 0f, 0.3f, null));
        }

        var mesh = new Mesh { name = "HTF_" + meshIndex };
        // Unity's default 16-bit index format cannot address more vertices than that, so large
        // meshes switch to 32-bit.
        if (vertices.Count > 65000)
            mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = new Il2CppStructArray<Vector3>(vertices.ToArray());
        mesh.normals = new Il2CppStructArray<Vector3>(normals.ToArray());
        mesh.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
        mesh.subMeshCount = submeshes.Count;
        for (var s = 0; s < submeshes.Count; s++)
            mesh.SetTriangles(new Il2CppStructArray<int>(submeshes[s]), s);
        mesh.RecalculateBounds();
        // Keeps the mesh from being freed by Unity's unused-asset cleanup while no object
        // references it.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return (mesh, subMaterials.ToArray());
    }

    private static Material[] BuildMaterials(JsonElement root)
    {
        // A file with no materials yields an empty array, so every primitive gets the default
        // material.
        if (!root.TryGetProperty("materials", out var list))
            return Array.Empty<Material>();
        var result = new Material[list.GetArrayLength()];
        for (var i = 0; i < result.Length; i++)
        {
            var mat = list[i];
            var matName = mat.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : "mat" + i;
            var color = Color.white;
            // Metallic and roughness default to 1 when the file leaves them out, as glTF
            // specifies.
            var metallic = 1f;
            var roughness = 1f;
            if (mat.TryGetProperty("pbrMetallicRoughness", out var pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out var baseColor))
                    color = new Color(baseColor[0].GetSingle(), baseColor[1].GetSingle(), baseColor[2].GetSingle(), baseColor[3].GetSingle());
                if (pbr.TryGetProperty("metallicFactor", out var metallicProp))
                    metallic = metallicProp.GetSingle();
                if (pbr.TryGetProperty("roughnessFactor", out var roughnessProp))
                    roughness = roughnessProp.GetSingle();
            }

            Color? emission = null;
            if (mat.TryGetProperty("emissiveFactor", out var emissive))
            {
                var strength = 1f;
                if (mat.TryGetProperty("extensions", out var extensions)
                    && extensions.TryGetProperty("KHR_materials_emissive_strength", out var strengthExt)
                    && strengthExt.TryGetProperty("emissiveStrength", out var strengthProp))
                    strength = strengthProp.GetSingle();
                // Strength is capped at 8 and then halved: emissive (1,0.5,0) at strength 20 gives
                // (4,2,0).
                var glow = new Color(emissive[0].GetSingle(), emissive[1].GetSingle(), emissive[2].GetSingle())
                           * Mathf.Min(strength, 8f) * 0.5f;
                // Near-black emission counts as none.
                if (glow.maxColorComponent > 0.001f)
                    emission = glow;
            }

            // Roughness is passed inverted: a roughness of 0.3 is passed as 0.7.
            result[i] = Models.Mat("glb_" + matName, color, metallic, 1f - roughness, emission);
        }
        return result;
    }

    private static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
    {
        var acc = root.GetProperty("accessors")[accessor];
        // Count is the number of elements; the result holds count times components values.
        count = acc.GetProperty("count").GetInt32();
        var components = Components(acc.GetProperty("type").GetString());
        var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        // An accessor without a componentType is read as float.
        var componentType = acc.TryGetProperty("componentType", out var typeProp) ? typeProp.GetInt32() : ComponentFloat;
        var normalized = acc.TryGetProperty("normalized", out var normProp) && normProp.ValueKind == JsonValueKind.True;
        var size = componentType == ComponentFloat || componentType == ComponentUnsignedInt ? 4
            : componentType == ComponentShort || componentType == ComponentUnsignedShort ? 2
            : 1;
        var start = bin
                    + (view.TryGetProperty("byteOffset", out var viewOffset) ? viewOffset.GetInt32() : 0)
                    + (acc.TryGetProperty("byteOffset", out var accOffset) ? accOffset.GetInt32() : 0);
        // Without a view stride the data is tightly packed: a float VEC3 steps 12 bytes per
        // element.
        var stride = view.TryGetProperty("byteStride", out var strideProp) ? strideProp.GetInt32() : components * size;

        // optional dequantisation: per-component offsets followed by per-component scales
        float[] dequant = null;
        // The s2q array holds per-component offsets followed by per-component scales.
        if (acc.TryGetProperty("extras", out var extras) && extras.ValueKind == JsonValueKind.Object
            && extras.TryGetProperty("s2q", out var s2q))
        {
            dequant = new float[s2q.GetArrayLength()];
            var n = 0;
            foreach (var value in s2q.EnumerateArray())
                dequant[n++] = value.GetSingle();
        }

        var result = new float[count * components];
        for (var e = 0; e < count; e++)
        {
            for (var c = 0; c < components; c++)
            {
                var at = start + e * stride + c * size;
                float value;
                switch (componentType)
                {
                    case ComponentShort:
                        var s = BitConverter.ToInt16(glb, at);
                        // Normalised signed values divide by 32767 and clamp at -1, so -32768 maps
                        // to -1.
                        value = normalized ? Math.Max(s / 32767f, -1f) : s;
                        break;
                    case ComponentUnsignedShort:
                        var us = BitConverter.ToUInt16(glb, at);
                        value = normalized ? us / 65535f : us;
                        break;
                    case ComponentByte:
                        var sb = (sbyte)glb[at];
                        value = normalized ? Math.Max(sb / 127f, -1f) : sb;
                        break;
                    case ComponentUnsignedByte:
                        var b = glb[at];
                        value = normalized ? b / 255f : b;
                        break;
                    default:
                        value = BitConverter.ToSingle(glb, at);
                        break;
                }
                if (dequant != null && dequant.Length >= components * 2)
                    value = dequant[c] + value * dequant[components + c];
                result[e * components + c] = value;
            }
        }
        return result;
    }

    private static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
    {
        var acc = root.GetProperty("accessors")[accessor];
        var count = acc.GetProperty("count").GetInt32();
        // componentType is required here; any type other than unsigned byte or unsigned short is
        // read as 32-bit.
        var componentType = acc.GetProperty("componentType").GetInt32();
        var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        var start = bin
                    + (view.TryGetProperty("byteOffset", out var viewOffset) ? viewOffset.GetInt32() : 0)
                    + (acc.TryGetProperty("byteOffset", out var accOffset) ? accOffset.GetInt32() : 0);
        var result = new int[count];
        // Indices are read tightly packed from start, with no stride.
        for (var i = 0; i < count; i++)
        {
            result[i] = componentType switch
            {
                ComponentUnsignedByte => glb[start + i],
                ComponentUnsignedShort => BitConverter.ToUInt16(glb, start + i * 2),
                _ => (int)BitConverter.ToUInt32(glb, start + i * 4),
            };
        }
        return result;
    }

    private static int Components(string type)
    {
        // Any type not listed, such as a matrix type, is counted as one component.
        return type switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            _ => 1,
        };
    }
}
