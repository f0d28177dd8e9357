/*
 * Gives registered renderers a glowing digital clock face and redraws it when the game time
 * changes. Add prepares each renderer once: it sets UVs across its mesh bounds and gives it one of
 * two shared materials, red, or cyan for stove clocks. Each material is built lazily with its own
 * 64x24 texture. Update reads the time as an hhmm integer and, only when it differs from the last
 * value drawn, repaints both faces' textures, so all clocks of one colour show the same pixels.
 * Prune drops destroyed renderers; Reset forgets the renderers but keeps both faces.
 */
using System;
using System.Collections.Generic;
using S1API.GameTime;
using ZenroLix;
using UnityEngine;

namespace CozyFurniture
{
    /// <summary>
    /// Clocks that show the time of day. The digits are drawn as 7-segment characters
    /// into a texture of their own and mapped onto the renderer's own quad, with a
    /// material of their own.
    /// </summary>
    internal static class Clocks
    {
        /// <summary>
        /// Created on the first Add of that kind and never rebuilt; Reset leaves both faces in
        /// place.
        /// </summary>
        private static Face _red;
        private static Face _cyan;  // stove
        /// <summary>
        /// Renderers share their face's material, so drawing never walks this list; it only feeds
        /// Count, Prune and the empty check in Update.
        /// </summary>
        private static readonly List<(Renderer r, bool stove)> All = new List<(Renderer, bool)>();
        /// <summary>
        /// Mesh instance IDs whose UVs were already written, so a mesh shared by several clocks is
        /// rewritten once; never cleared, not even by Reset.
        /// </summary>
        private static readonly HashSet<int> UvDone = new HashSet<int>();
        /// <summary>
        /// No real time equals -1, so after Add or Reset the next Update always redraws.
        /// </summary>
        private static int _shown = -1;

        /// <summary>
        /// 7-segment patterns: a top, b top-right, c bottom-right, d bottom, e
        /// bottom-left, f top-left, g middle.
        /// </summary>
        private static readonly string[] Digits = { "abcdef", "bc", "abged", "abgcd", "fgbc", "afgcd", "afgedc", "abc", "abcdefg", "abcdfg" };

        /// <summary>
        /// Includes entries whose renderer has been destroyed until Prune runs.
        /// </summary>
        public static int Count => All.Count;

        public static void Add(Renderer r, bool stove)
        {
            if (r == null)
            {
                return;
            }

            // Runs before the material is set, so the texture is mapped onto the freshly written
            // UVs.
            Uvs(r);
            Face f = stove ? (_cyan ?? (_cyan = Make(new Color(0.35f, 1f, 0.9f))))
                : (_red ?? (_red = Make(new Color(1f, 0.15f, 0.1f))));
            r.sharedMaterial = f.Mat;
            All.Add((r, stove));
            _shown = -1;  // force a draw even if the time hasn't changed
        }

        public static void Prune()
        {
            // Unity's overloaded == makes destroyed renderers compare equal to null, so this drops
            // clocks whose objects are gone.
            All.RemoveAll(x => x.r == null);
        }

        public static void Reset()
        {
            All.Clear();
            _shown = -1;
        }

        private static Face Make(Color ink)
        {
            var f = new Face { Ink = ink };
            // The size must match Draw's 64*24 pixel array and the limits Rect clamps to; no
            // mipmaps are made.
            f.Tex = new Texture2D(64, 24, TextureFormat.RGBA32, false);
            f.Tex.filterMode = FilterMode.Bilinear;
            f.Tex.wrapMode = TextureWrapMode.Clamp;
            f.Tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // A new Material copied from the base, so setting textures and emission here leaves
            // the source material untouched.
            f.Mat = new Material(Models.Mat("cf_clock_base", new Color(0.02f, 0.02f, 0.02f), 0f, 0.5f, Color.white));
            f.Mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // mainTexture covers shaders that use the main texture property; _BaseMap is set as
            // well when the shader has it.
            f.Mat.mainTexture = f.Tex;
            if (f.Mat.HasProperty("_BaseMap"))
            {
                f.Mat.SetTexture("_BaseMap", f.Tex);
            }

            // The texture also drives the emission, so the digits glow in their own colour.
            if (f.Mat.HasProperty("_EmissionMap"))
            {
                f.Mat.SetTexture("_EmissionMap", f.Tex);
            }

            // Emission is the texture times 1.6, so lit segments glow in the ink colour while the
            // near-black background adds almost nothing.
            f.Mat.SetColor("_EmissionColor", Color.white * 1.6f);
            return f;
        }

        /// <summary>
        /// 0..1 over the mesh's own bounds, X across, Y up.
        /// </summary>
        private static void Uvs(Renderer r)
        {
            try
            {
                // Renderers without a MeshFilter or mesh are left alone.
                Mesh mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                // HashSet.Add returns false for a mesh already done, which ends the call.
                if (mesh == null || !UvDone.Add(mesh.GetInstanceID()))
                {
                    return;
                }

                var v = mesh.vertices;
                Bounds b = mesh.bounds;
                var uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(v.Length);
                for (int i = 0; i < v.Length; i++)
                {
                    // Maps each vertex into 0..1 of the bounds; with min.x -0.5 and size.x 1, a
                    // vertex at x 0 gets u 0.5. The 1e-3 floor keeps a flat mesh from dividing by
                    // zero.
                    uv[i] = new Vector2((v[i].x - b.min.x) / Mathf.Max(1e-3f, b.size.x),
                        (v[i].y - b.min.y) / Mathf.Max(1e-3f, b.size.y));
                }

                // Written to the shared mesh, so every renderer using that mesh gets these UVs.
                mesh.uv = uv;
            }
            catch (Exception ex)
            {
                // The mesh ID is already recorded by then, so a mesh that fails here is not tried
                // again.
                Kit.Log?.Warning("Clock: " + ex.Message);
            }
        }

        public static void Update()
        {
            if (All.Count == 0)
            {
                return;
            }

            int hhmm;
            try
            {
                hhmm = TimeManager.CurrentTime;
            }
            catch
            {
                // If the time can't be read, _shown is left as it is and the next Update tries
                // again.
                return;
            }

            if (hhmm != _shown)
            {
                _shown = hhmm;
                if (_red != null)
                {
                    Draw(_red, hhmm);
                }

                if (_cyan != null)
                {
                    Draw(_cyan, hhmm);
                }
            }
        }

        private static void Draw(Face f, int hhmm)
        {
            // Texture2D.SetPixels takes rows from the bottom up, so index y*64+x with y 19..21 is
            // near the top of the face.
            var px = new Color[64 * 24];
            for (int i = 0; i < px.Length; i++)
            {
                px[i] = new Color(0.01f, 0.01f, 0.01f, 1f);
            }

            // Draws one 9-pixel-wide glyph whose left edge is at x. Segments run from y 3 to 21,
            // and each segment letter present in the pattern fills one bar.
            void Digit(int x, int k)
            {
                string s = Digits[k];
                if (s.Contains('a')) { Rect(x + 1, 19, x + 9 - 1, 21); }
                if (s.Contains('b')) { Rect(x + 9 - 2, 12, x + 9, 20); }
                if (s.Contains('c')) { Rect(x + 9 - 2, 4, x + 9, 12); }
                if (s.Contains('d')) { Rect(x + 1, 3, x + 9 - 1, 5); }
                if (s.Contains('e')) { Rect(x, 4, x + 2, 12); }
                if (s.Contains('f')) { Rect(x, 12, x + 2, 20); }
                if (s.Contains('g')) { Rect(x + 1, 11, x + 9 - 1, 13); }
            }

            void Rect(int x0, int y0, int x1, int y1)
            {
                // Half-open on both axes and clipped to the texture, so a rectangle partly off the
                // face is cut, not wrapped.
                for (int y = Mathf.Max(0, y0); y < Mathf.Min(24, y1); y++)
                {
                    for (int x = Mathf.Max(0, x0); x < Mathf.Min(64, x1); x++)
                    {
                        px[(y * 64) + x] = f.Ink;
                    }
                }
            }

            // 1345 gives h 13, m 45, pm true and hour 1. 0 gives hour 12 with pm false, and 1200
            // gives 12 with pm true.
            int h = (hhmm / 100) % 24;
            int m = hhmm % 100;
            bool pm = h >= 12;
            int hour = h % 12 == 0 ? 12 : h % 12;

            // Hours only run 1..12 here, so the tens digit is always 1 and is drawn only for 10,
            // 11 and 12.
            if (hour >= 10)
            {
                Digit(3, 1);
            }

            Digit(15, hour % 10);
            Rect(27, 7, 29, 9);   // top colon dot
            Rect(27, 15, 29, 17);   // bottom colon dot
            Digit(32, m / 10);
            Digit(44, m % 10);
            if (pm)
            {
                Rect(57, 4, 61, 8);   // PM dot after the minutes
            }

            // SetPixels only changes the CPU copy; Apply uploads it so the materials show it.
            f.Tex.SetPixels(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color>(px));
            f.Tex.Apply();
        }

        /// <summary>
        /// One colour's shared material, its texture and the ink colour drawn into that texture.
        /// </summary>
        private sealed class Face
        {
            public Texture2D Tex;
            public Material Mat;
            public Color Ink;
        }
    }
}
