// Stand-in for Unity's graphics objects: textures keep their pixels, sprites their texture, and
// cameras their settings; nothing is rendered. Camera.main is the first active camera tagged
// "MainCamera". The screen is a fixed 1920x1080.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color32[width * height];
        }
        public void SetPixels32(Il2CppStructArray<Color32> colors) => _pixels = ((Color32[])colors).ToArray();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public class ScriptableObject : Object
    {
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
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Builtin = new();

        /// <summary>One engine resource per path, made on first use.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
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
