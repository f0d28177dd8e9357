/*
 * Applies embedded tiled textures and normal maps to shared house materials, chosen by their
 * lowercase key prefix, and supplies planar UVs for meshes that have none. Dress picks a texture
 * name, tiling and colour correction from substrings of the key and loads the image pair through
 * Get and Img. It caches both the loaded textures and the materials already handled, then writes
 * colour, texture and scale into the _BaseColor/_BaseMap properties as well as the legacy colour
 * and main texture. BoxUv is called by the glTF loader.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Res = Schedule2.Res;

namespace HouseBuilder
{
    internal static class HbTex
    {
        /// <summary>
        /// While set, Dress does nothing, and the materials it sees meanwhile are not marked as
        /// handled.
        /// </summary>
        internal static bool Off;

        /// <summary>
        /// Cache keyed by texture name; an entry whose base image failed to load is rebuilt on the
        /// next request.
        /// </summary>
        private static readonly Dictionary<string, Tex> Loaded = new();
        private sealed class Tex { public Texture2D A, N; }

        /// <summary>
        /// Loads tex/&lt;name&gt;.jpg from the assembly; linear is true for normal maps so they are
        /// not colour-corrected. Any failure is logged and returns null.
        /// </summary>
        private static Texture2D? Img(string name, bool linear)
        {
            try
            {
                using var s = Res.Open(typeof(HbTex).Assembly, "HouseBuilder.tex." + name + ".jpg");
                if (s == null) return null;
                var ms = new System.IO.MemoryStream();
                s.CopyTo(ms);
                // LoadImage replaces the 2x2 size with the image's own size; mipmaps are enabled
                // for trilinear filtering.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
                if (!ImageConversion.LoadImage(t, new Il2CppStructArray<byte>(ms.ToArray())))
                    return null;
                t.name = "hb_tex_" + name;
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 8;
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return t;
            }
            catch (Exception e) { HouseCore.Log?.Warning("HbTex " + name + ": " + e.Message); return null; }
        }

        private static Tex? Get(string name)
        {
            if (Loaded.TryGetValue(name, out var t) && t.A != null) return t;
            // The normal map is looked up under the same name with an _n suffix and may be null on
            // its own.
            t = new Tex { A = Img(name, false), N = Img(name + "_n", true) };
            Loaded[name] = t;
            return t;
        }

        private static Texture2D? _flat;
        /// <summary>
        /// A lazily created 4x4 white texture, used when no image applies so the material shows its
        /// plain colour.
        /// </summary>
        private static Texture2D Flat
        {
            get
            {
                if (_flat != null) return _flat;
                _flat = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "hb_tex_flat" };
                var px = new Color32[16];
                for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
                _flat.SetPixels32(new Il2CppStructArray<Color32>(px));
                _flat.Apply();
                _flat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _flat;
            }
        }

        private static readonly HashSet<int> Dressed = new();

        /// <summary>
        /// True when k contains any of the given substrings.
        /// </summary>
        private static bool Has(string k, params string[] w) => Array.Exists(w, x => k.Contains(x));

        /// <summary>Bind the matching house texture to the shared parts (walls, roof, window frames, stair,
        /// interior walls, door slabs). Emissive and clear glass parts are skipped.
        /// Part colours are brightened to make up for the texture's darkness and tiled by the texture's repeat.</summary>
        internal static void Dress(Material m, string? key)
        {
            if (Off || m == null || key == null) return;
            if (!Dressed.Add(m.GetInstanceID())) return; // a shared material gets textured once, not once per wall
            try
            {
                string k = key.ToLowerInvariant();
                // Only keys with these prefixes are textured; any other key returns unchanged.
                bool house = k.StartsWith("hb_glb_ps_hs_") || k.StartsWith("hb_house_siding_");
                bool mine = k.StartsWith("hb_hb_garage") || k.StartsWith("hb_hb_pillar") ||
                            k.StartsWith("hb_hb_shutter") || k.StartsWith("hb_hb_glass_frame") ||
                            k.StartsWith("hb_hb_glass_dark_frame") || k.StartsWith("hb_hb_bars") ||
                            k.StartsWith("hb_hb_iwall") || k.StartsWith("hb_door_");
                if (!house && !mine) return;
                if (m.IsKeywordEnabled("_EMISSION") || Has(k, "glass_clear", "ps_hs_glass")) return;
                string? tex = null;
                // A positive norm replaces the colour with that grey level; otherwise a toneDown
                // below 1 brightens the colour by dividing by it. tile is how many UV units one
                // repeat of the image spans.
                float tile = 1f, toneDown = 1f, norm = -1f;
                if (house)
                {
                    // The first substring match wins, so order matters; for example, siding_inside
                    // is checked before plain siding.
                    if (Has(k, "wood_a")) { tex = "hb_oak"; tile = 2.0f; norm = 1.00f; }
                    else if (Has(k, "wood_b")) { tex = "hb_oak"; tile = 2.0f; norm = 0.94f; }
                    else if (Has(k, "wood_c")) { tex = "hb_oak"; tile = 2.0f; norm = 1.04f; }
                    else if (Has(k, "ps_hs_stair")) { tex = "hb_oak"; tile = 2.0f; norm = 0.97f; }
                    else if (Has(k, "stringer", "floor_edge", "ps_hs_door")) { tex = "hb_grain"; tile = 1.0f; toneDown = 0.8f; }
                    else if (Has(k, "siding_inside", "drywall", "ceiling")) { tex = "hb_drywall"; tile = 2.0f; toneDown = 0.93f; }
                    else if (Has(k, "siding")) { tex = "hb_siding"; tile = 1.0f; toneDown = 0.86f; }
                    else if (Has(k, "conc")) { tex = "hb_concrete"; tile = 2.0f; toneDown = 0.8f; }
                    else if (Has(k, "shingle", "ridge")) { tex = "hb_shingle"; tile = 1.0f; toneDown = 0.68f; }
                    else if (Has(k, "soffit")) { tex = "hb_soffit"; tile = 1.0f; toneDown = 0.86f; }
                }
                else
                {
                    if (Has(k, "iwall_paint")) { tex = "hb_drywall"; tile = 1.0f; toneDown = 0.93f; }
                    else if (Has(k, "iwall_oak", "door_wood", "door_barn")) { tex = "hb_grain"; tile = 1.0f; toneDown = 0.8f; }
                    else if (Has(k, "pillar_stone", "pillar_footing")) { tex = "hb_concrete"; tile = 1.0f; toneDown = 0.8f; }
                }
                var col = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color;
                var tx = Flat;
                Texture2D? nrm = null;
                float scale = 1f;
                if (tex != null)
                {
                    var t = Get(tex);
                    if (t?.A != null)
                    {
                        tx = t.A; nrm = t.N; scale = 1f / tile;
                    }
                    else
                    {
                        // If the image failed to load, the colour is left as it was and the flat
                        // texture is used at scale 1.
                        toneDown = 1f;
                        norm = -1f;
                    }
                }
                // For example, siding with toneDown 0.86 turns a red channel of 0.43 into 0.5, and
                // wood_b sets the colour to grey 0.94 with alpha 1.
                if (norm > 0f)
                    col = new Color(Mathf.Clamp01(norm), Mathf.Clamp01(norm), Mathf.Clamp01(norm), 1f);
                else if (toneDown < 1f)
                    col = new Color(Mathf.Clamp01(col.r / toneDown), Mathf.Clamp01(col.g / toneDown), Mathf.Clamp01(col.b / toneDown), col.a);
                var v = new Vector2(scale, scale);
                // Both property sets are written so that shaders reading either one get the same
                // colour and texture.
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
                m.color = col;
                if (m.HasProperty("_BaseMap")) { m.SetTexture("_BaseMap", tx); m.SetTextureScale("_BaseMap", v); }
                m.mainTexture = tx; m.mainTextureScale = v;
                // The normal map is bound only when the shader has a _BumpMap slot, at a fixed
                // strength of 0.6.
                if (nrm != null && m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", nrm);
                    m.SetTextureScale("_BumpMap", v);
                    if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0.6f);
                    m.EnableKeyword("_NORMALMAP");
                }
            }
            catch (Exception e) { HouseCore.Log?.Warning("HbTex.Dress " + key + ": " + e.Message); }
        }

        /// <summary>Box UV for meshes without texture coordinates, from the face normal.</summary>
        internal static Vector2 BoxUv(Vector3 p, Vector3 n)
        {
            // Projects onto the plane facing the dominant normal axis, with ties going to y and
            // then x; for example, normal (0, 1, 0) gives (x, z) and (1, 0, 0) gives (z, y).
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            if (ay >= ax && ay >= az) return new Vector2(p.x, p.z);
            if (ax >= az) return new Vector2(p.z, p.y);
            return new Vector2(p.x, p.y);
        }
    }
}
