// Stand-in for Unity's graphics objects: textures keep their pixels (the graphics card's copies
// copy them), sprites their texture, and meshes, materials, renderers, lights and cameras their
// settings; nothing is rendered, and images are decoded (PNG, JPEG, through StbImageSharp) but not
// encoded. Camera.main is the first active camera tagged "MainCamera". The screen is a fixed
// 1920x1080.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public class Texture : Object
    {
        internal Color[] Pixels = new Color[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public virtual bool isReadable => true;
        public int mipmapCount { get; protected set; } = 1;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A texture keeping its pixels, so reads and writes of them work.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
            Pixels = new Color[width * height];
        }
        public TextureFormat format { get; }
        public Il2CppStructArray<Color> GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Il2CppStructArray<Color> colors) { Color[] c = colors; Array.Copy(c, Pixels, Math.Min(c.Length, Pixels.Length)); }
        public Il2CppStructArray<Color32> GetPixels32() => Pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            Color32[] c = colors;
            for (int i = 0; i < c.Length && i < Pixels.Length; i++) Pixels[i] = c[i];
        }
        /// <summary>Takes a decoded image's size and its RGBA rows, which run top to bottom (a texture's run bottom to top).</summary>
        internal void Load(int w, int h, byte[] rgba)
        {
            width = w; height = h; Pixels = new Color[w * h];
            for (int i = 0; i < Pixels.Length; i++)
                Pixels[(h - 1 - i / w) * w + i % w] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
        }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says; Unity clamps
        /// or repeats them according to the texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = c; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// The texture stays readable here; in Unity, makeNoLongerReadable set to true frees the
        /// pixel copy in memory, and isReadable becomes false.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>Copies pixels of the active render texture into this one.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active render texture, Unity reads from the screen; here nothing is copied.
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.Pixels[Math.Clamp((int)source.y + y, 0, rt.height - 1) * rt.width + Math.Clamp((int)source.x + x, 0, rt.width - 1)]);
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        { this.width = width; this.height = height; this.format = format; Pixels = new Color[width * height]; }
        public RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;
        public override bool isReadable => false;
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, default);
        /// <summary>
        /// Unity may hand back a texture from its pool; this always makes a new one, and
        /// ReleaseTemporary destroys it at once instead of returning it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    /// <summary>The graphics card's copies, done on the kept pixels.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            // Pixels are copied index by index with no scaling, so a source of another size lands
            // shifted across rows and the copy stops at the shorter array; Unity draws the source
            // stretched over the whole target.
            Array.Copy(source.Pixels, dest.Pixels, Math.Min(source.Pixels.Length, dest.Pixels.Length));
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null) return;
            // The element and mip arguments are ignored, and the whole pixel array is copied as
            // far as the shorter array allows.
            Array.Copy(src.Pixels, dst.Pixels, Math.Min(src.Pixels.Length, dst.Pixels.Length));
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These are fixed answers, whereas Unity reports what the graphics device actually
        /// supports.
        /// </summary>
        public static Rendering.CopyTextureSupport copyTextureSupport => Rendering.CopyTextureSupport.Basic;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p)
        {
            var lo = Vector3.Min(min, p); var hi = Vector3.Max(max, p);
            center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f;
        }
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);
        public void Expand(Vector3 amount) => extents += amount * 0.5f;
        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds b) =>
            min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;

        /// <summary>The world box around a local box seen through a transform.</summary>
        internal static Bounds Around(Transform t, Vector3 centre, Vector3 size)
        {
            var b = new Bounds(t.TransformPoint(centre), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(centre + Vector3.Scale(size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new();
        /// <summary>The engine's shader of that name; one object per name.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any name yields a shader here; Unity's Find gives null for a shader that it does not
            // have.
            if (!Known.TryGetValue(name, out var s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>A material keeps its shader, colour, properties and keywords; a property is there once set.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new();
        readonly HashSet<string> _keywords = new();
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>A copy of another material: its shader, colour, properties and keywords.</summary>
        public Material(Material source)
        {
            // doubleSidedGI, globalIlluminationFlags and the main texture's scale and offset are
            // not copied here; Unity's copy takes every setting.
            shader = source.shader; color = source.color; mainTexture = source.mainTexture; renderQueue = source.renderQueue;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }
        public int renderQueue { get; set; } = -1;
        public bool doubleSidedGI { get; set; }
        public void SetInt(string name, int v) => _props[name] = v;
        public void SetOverrideTag(string tag, string value) => _props["tag:" + tag] = value;
        public Shader shader { get; set; }
        /// <summary>
        /// color and mainTexture are kept apart from the named properties; in Unity they read and
        /// write the shader's main colour and texture properties, so SetColor or SetTexture on
        /// those names changes them.
        /// </summary>
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public void SetShaderPassEnabled(string pass, bool enabled) { }
        public void SetTexture(string name, Texture t) => _props[name] = t;
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public void SetTextureScale(string name, Vector2 v) => _props[name + "_ST.scale"] = v;
        public void SetTextureOffset(string name, Vector2 v) => _props[name + "_ST.offset"] = v;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        /// <summary>
        /// This is true only for a name already set on this material; Unity's HasProperty asks
        /// whether the shader declares the property, whether set or not.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetColor(string name, Color c) => _props[name] = c;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float f) => _props[name] = f;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
    }

    /// <summary>A mesh keeps its vertex data; as in Unity, reading an array gives a copy of it.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Vector4[] _tangents = new Vector4[0];
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value?.Clone() ?? new Vector3[0]; }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value?.Clone() ?? new Vector3[0]; }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])value?.Clone() ?? new Vector4[0]; }
        /// <summary>
        /// Only sub-mesh 0 is read or replaced here; Unity's triangles gives every sub-mesh's
        /// indices together, and setting it leaves a single sub-mesh.
        /// </summary>
        public int[] triangles { get => (int[])_subs[0].Clone(); set => _subs[0] = (int[])value?.Clone() ?? new int[0]; }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value?.Clone() ?? new Vector2[0]; }
        public bool isReadable => true;
        int[][] _subs = { new int[0] };
        public int subMeshCount { get => _subs.Length; set => Array.Resize(ref _subs, Math.Max(1, value)); }
        public void SetTriangles(Il2CppStructArray<int> tris, int submesh) { if (submesh >= 0 && submesh < _subs.Length) _subs[submesh] = (int[])((int[])tris).Clone(); }
        public Il2CppStructArray<int> GetTriangles(int submesh) => (int[])_subs[submesh].Clone();
        /// <summary>A copy has its own arrays.</summary>
        internal override Object CloneObject(Transform parent)
        {
            var copy = (Mesh)base.CloneObject(parent);
            copy._subs = Array.ConvertAll(_subs, t => (int[])t.Clone());
            return copy;
        }
        /// <summary>Each vertex's normal: the sum of its triangles' face normals, normalised.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            var vertices = _vertices;
            foreach (var t in _subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        public Rendering.IndexFormat indexFormat { get; set; }
        /// <summary>Tangents serve only shading; none are kept.</summary>
        public void RecalculateTangents() { }
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>Merges the meshes' chosen sub-meshes, each carried by its matrix when useMatrices,
        /// into one sub-mesh or one each; the bounds take in every mesh's box.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uvs = new List<Vector2>(); var subs = new List<int[]>();
            Bounds? b = null;
            foreach (var c in combine)
            {
                var m = useMatrices ? c.transform : Matrix4x4.identity;
                var src = c.mesh;
                int at = v.Count;
                foreach (var p in src.vertices) v.Add(m.MultiplyPoint3x4(p));
                for (int i = 0; i < src.vertices.Length; i++) n.Add(i < src.normals.Length ? m.MultiplyVector(src.normals[i]).normalized : Vector3.zero);
                for (int i = 0; i < src.vertices.Length; i++) uvs.Add(i < src.uv.Length ? src.uv[i] : Vector2.zero);
                subs.Add(src._subs[Math.Clamp(c.subMeshIndex, 0, src._subs.Length - 1)].Select(i => i + at).ToArray());
                for (int i = 0; i < 8; i++)
                {
                    var e = src.bounds.extents;
                    var p = m.MultiplyPoint3x4(src.bounds.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z));
                    if (b is Bounds had) { had.Encapsulate(p); b = had; } else b = new Bounds(p, Vector3.zero);
                }
            }
            // Only positions, normals and the first uv set are carried; tangents keep whatever
            // this mesh already had, while Unity also combines tangents and the other vertex
            // channels.
            vertices = v.ToArray(); normals = n.ToArray(); uv = uvs.ToArray();
            _subs = mergeSubMeshes ? new[] { subs.SelectMany(t => t).ToArray() } : subs.Count > 0 ? subs.ToArray() : new[] { new int[0] };
            bounds = b ?? default;
        }
    }

    /// <summary>A mesh to merge, with its sub-mesh and pose.</summary>
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        /// <summary>
        /// In Unity, reading material gives this renderer its own copy; here it is the shared
        /// material itself, so a change reaches every renderer that shares it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        Material[] _mats = new Material[0];
        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new[] { value }; else _mats[0] = value; }
        }
        public Il2CppReferenceArray<Material> sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])value ?? new Material[0]; }
        /// <summary>The world box of the mesh drawn, or a point at the renderer.</summary>
        public Bounds bounds
        {
            get
            {
                // Only a MeshFilter's mesh counts, so a skinned, trail or line renderer here
                // reports a zero-size box at its position; Unity gives the box of what each one
                // draws.
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : Bounds.Around(transform, mesh.bounds.center, mesh.bounds.size);
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    /// <summary>Levels of detail for a model; with nothing rendered, it only keeps whether it is on.</summary>
    public sealed class LODGroup : Behaviour
    {
    }

    /// <summary>A fading trail behind a moving object; nothing is drawn, so clearing it has nothing to clear.</summary>
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public AnimationCurve widthCurve { get; set; }
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    /// <summary>A curve through keys (time, value); nothing draws with it, so its keys are not kept.</summary>
    public sealed class AnimationCurve
    {
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new();
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => ((Color32)c).r.ToString("X2") + ((Color32)c).g.ToString("X2") + ((Color32)c).b.ToString("X2");
        public static string ToHtmlStringRGBA(Color c) => ToHtmlStringRGB(c) + ((Color32)c).a.ToString("X2");
    }

    /// <summary>A line through its points; baking it into a mesh draws nothing, so the mesh stays empty.</summary>
    public sealed class LineRenderer : Renderer
    {
        Vector3[] _points = new Vector3[0];
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public int numCapVertices { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public void BakeMesh(Mesh mesh, bool useTransform) { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// The pivot is dropped here; Unity keeps it as the sprite's pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity's CreateInstance also calls the object's Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first active, enabled camera tagged "MainCamera".</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }
        /// <summary>Takes the other camera's settings and place.</summary>
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        /// <summary>Draws nothing: the target keeps its pixels.</summary>
        public void Render() { }
        /// <summary>Where a world point shows on the screen (pixels from the lower left; z is the depth ahead of the camera).</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            if (Mathf.Abs(l.z) < 1e-6f) return new Vector3(0f, 0f, l.z);
            return new Vector3((l.x / (l.z * tan * aspect) + 1f) * 0.5f * Screen.width, (l.y / (l.z * tan) + 1f) * 0.5f * Screen.height, l.z);
        }
        /// <summary>The ray from the camera through a screen point (the screen's middle looks straight ahead).</summary>
        public Ray ScreenPointToRay(Vector3 p)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var d = new Vector3((p.x / Screen.width * 2f - 1f) * tan * Screen.width / Screen.height, (p.y / Screen.height * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * d);
        }
    }

    /// <summary>Images decode through StbImageSharp; nothing is encoded, so encoding gives no bytes.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
        /// <summary>Decodes a PNG or JPEG (through StbImageSharp) into the texture, which takes its size.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                // markNonReadable is ignored, so the texture stays readable; Unity makes it
                // non-readable when that argument is true.
                tex.Load(img.Width, img.Height, img.Data);
                return true;
            }
            catch { return false; }
        }
        public static Il2CppStructArray<byte> EncodeToJPG(Texture2D tex, int quality) => new byte[0];
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex) => new byte[0];
    }

    /// <summary>Nothing is drawn, so no screenshot is written.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }

    /// <summary>The scene's lighting and fog settings; they keep what is set on them.</summary>
    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Rendering.SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        /// <summary>Every object of the type that exists, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();

        static readonly Dictionary<string, Object> Builtin = new();

        /// <summary>One engine resource per path, made on first use.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Any path yields a new object here, whereas Unity's built-in resources are a fixed
            // set.
            if (!Builtin.TryGetValue(path, out var o) || o == null)
            {
                o = (T)Activator.CreateInstance(typeof(T), true);
                o.name = path;
                Builtin[path] = o;
            }
            return (T)o;
        }
    }
}
