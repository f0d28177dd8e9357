using UnityEngine;
using ElleFen;

namespace ZenroLix
{
    /// <summary>
    /// The hidden root the item templates live under, plus the kit's material and icon helpers.
    /// </summary>
    internal static class Models
    {
        private static GameObject _root;
        public static Transform Root
        {
            // Made at first use and kept inactive, so templates under it neither render nor run; it
            // survives scene loads and is made again if it was destroyed.
            get { if (_root == null) { _root = new GameObject(Kit.Prefix + "Templates"); _root.SetActive(false); Object.DontDestroyOnLoad(_root); } return _root.transform; }
        }

        /// <summary>A shared lit material by key, or the emissive one when an emission is given.</summary>
        public static Material Mat(string key, Color c, float metallic = 0f, float smooth = 0.3f, Color? emission = null)
            => emission == null ? FortifyApi.Mat(key, c, metallic, smooth) : FortifyApi.Emissive(key, c, emission.Value, smooth);

        /// <summary>Solid meshes: every mesh under root whose object's name starts with prefix gets a collider of its own shape.</summary>
        public static void MeshColliders(GameObject root, string prefix)
        {
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.gameObject.name.StartsWith(prefix) && mf.GetComponent<MeshCollider>() == null)
                    mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
        }

        /// <summary>A plain square icon in the given colour with a darker rim.</summary>
        public static Sprite FallbackIcon(Color color)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var clear = new Color(0, 0, 0, 0);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    bool inShape = x > 6 && x < 57 && y > 6 && y < 57;
                    bool rim = inShape && (x < 11 || x > 52 || y < 11 || y > 52);
                    t.SetPixel(x, y, !inShape ? clear : rim ? color * 0.55f : color);
                }
            t.Apply(); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var s = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            s.hideFlags = HideFlags.DontUnloadUnusedAsset; return s;
        }
    }
}
