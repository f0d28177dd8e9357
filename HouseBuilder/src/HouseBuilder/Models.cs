using System;
using UnityEngine;
using ElleFen;

namespace HouseBuilder
{
    /// <summary>
    /// The hidden template root plus small material, nav-blocking and icon helpers.
    /// </summary>
    internal static class Models
    {
        private static GameObject _root;
        public static Transform Root
        {
            // The root is created lazily and kept inactive, so templates parented under it neither
            // render nor run. It survives scene loads, and it is made again if it was destroyed.
            get { if (_root == null) { _root = new GameObject("HouseBuilder_Templates"); _root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_root); } return _root.transform; }
        }

        /// <summary>
        /// A tinted material dressed with its texture; with an emission it is the
        /// plain emissive material instead, and with an alpha under 1 a see-through one.
        /// </summary>
        public static Material Mat(string key, Color c, float metallic = 0f, float smoothness = 0.3f, Color? emission = null, float alpha = 1f)
        {
            if (alpha < 1f) { c.a = alpha; return Glass.Clear(FortifyApi.Mat("hb_" + key, c, metallic, smoothness)); }
            // Every key gets the "hb_" prefix. Only the non-emissive path is dressed with a
            // texture.
            if (emission == null)
            {
                var made = FortifyApi.Mat("hb_" + key, c, metallic, smoothness);
                HbTex.Dress(made, "hb_" + key);
                return made;
            }
            return FortifyApi.Emissive("hb_" + key, c, emission.Value, smoothness);
        }

        public static void NavBlock(GameObject go, Vector3 center, Vector3 size)
        {
            // A carving box cuts the navmesh around the piece. A failure is ignored, so the piece
            // is still built without one.
            try { var ob = go.AddComponent<UnityEngine.AI.NavMeshObstacle>(); ob.shape = UnityEngine.AI.NavMeshObstacleShape.Box; ob.center = center; ob.size = size; ob.carving = true; } catch { }
        }

        /// <summary>A plain square icon in the given colour with a darker rim.</summary>
        public static Sprite FallbackIcon(Color color)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var clear = new Color(0, 0, 0, 0);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The shape covers pixels 7 to 56 on each axis. The rim is the band from 7 to
                    // 10 and from 53 to 56, drawn at 55% of the colour. Everything else is
                    // transparent.
                    bool inShape = x > 6 && x < 57 && y > 6 && y < 57;
                    bool rim = inShape && (x < 11 || x > 52 || y < 11 || y > 52);
                    t.SetPixel(x, y, !inShape ? clear : rim ? color * 0.55f : color);
                }
            // Both the texture and the sprite are flagged so that unloading unused assets does not
            // free them while nothing references them.
            t.Apply(); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var s = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            s.hideFlags = HideFlags.DontUnloadUnusedAsset; return s;
        }
    }
}
