using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using DrugPack;
using DP_LsdLab.ZenroLix;
using DP_LsdLab.DordeTia;
using UnityEngine;

namespace LsdLabMod
{
    /// <summary>
    /// The stamp art on blotter and cosmic tabs. A mask from the embedded stamp set is drawn onto a rainbow
    /// blotter or onto a starry purple cosmic tab with the art in gold. Brand It's stamp is used when that mod
    /// is loaded; otherwise the Art setting picks the stamp.
    /// </summary>
    internal static class Art
    {
        /// <summary>The art set, in order.</summary>
        public static readonly string[] Names =
        {
            "crown", "skull", "leaf", "star", "flame", "diamond", "bolt", "moon", "eye", "heart",
            "rocket", "spade", "dice", "mushroom", "cherry", "dollar", "anchor", "ghost", "sun", "alien",
            "snowflake", "butterfly", "mountain", "target", "cat", "palm", "pill", "lips", "spiral", "rose",
            "wolf",
        };

        /// <summary>
        /// Null until the first LoadSet. After that it is a list, empty if loading failed, and a
        /// failed load is never retried.
        /// </summary>
        private static List<byte[]> _masks;
        /// <summary>
        /// Side length of every mask in pixels; each mask holds _size * _size bytes, one 0-255
        /// coverage value per pixel.
        /// </summary>
        private static int _size;
        private static float _next;
        /// <summary>
        /// One entry per distinct source art material, so every pack that shares that material also
        /// shares one clone.
        /// </summary>
        private static readonly List<Face> Faces = new List<Face>();
        /// <summary>
        /// Finished textures keyed "b" or "c" plus the stamp id, so there are at most two per mask,
        /// kept for the session.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Made = new Dictionary<string, Texture2D>();
        /// <summary>
        /// The last stamp drawn; -1 until the first Apply.
        /// </summary>
        private static int _applied = -1;
        private const int Tex = 128;

        private static bool LoadSet()
        {
            // The first result is kept: a missing or bad set leaves an empty list, and every later
            // call returns false at once.
            if (_masks != null)
            {
                return _masks.Count > 0;
            }

            _masks = new List<byte[]>();
            try
            {
                using Stream s = Schedule2.Res.Open("LsdLabMod.res.stamps.bin");
                if (s == null)
                {
                    Kit.Log?.Warning("LSD Lab: the art is missing, so tabs come out plain.");
                    return false;
                }

                // After decompression the layout is the ASCII tag, a count, the mask side, then
                // for each mask a length-prefixed block followed by the mask bytes.
                BinaryReader r = new BinaryReader(new ZLibStream(s, CompressionMode.Decompress));
                // A wrong tag leaves the list empty, and that also counts as a finished load.
                if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "BIS1")
                {
                    return false;
                }

                int n = r.ReadInt32();
                _size = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    // The length-prefixed block before each mask is read past and dropped.
                    r.ReadBytes(r.ReadInt32());
                    _masks.Add(r.ReadBytes(_size * _size));
                }
            }
            catch (Exception e)
            {
                // Masks read before the failure stay in the list, so a truncated set still gives
                // its leading stamps.
                Kit.Log?.Warning("LSD Lab: the art couldn't be read (" + e.Message + ").");
            }

            return _masks.Count > 0;
        }

        /// <summary> Bilinear sample of mask i in mask-uv space, 0..1. </summary>
        private static float Sample(int i, float u, float v)
        {
            byte[] m = _masks[i];
            // Texels outside the mask read as 0, so sampling past the edge fades to empty.
            Func<int, int, float> px = (x, y) => x >= 0 && y >= 0 && x < _size && y < _size
                ? m[(y * _size) + x] / 255f
                : 0f;
            // The half-pixel shift puts texel centers at (k + 0.5) / _size. With _size 64, u = 0
            // gives fx = -0.5, which blends half of texel 0 with the empty border.
            float fx = (u * _size) - 0.5f;
            float fy = (v * _size) - 0.5f;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            float a = px(x0, y0);
            float b = px(x0 + 1, y0);
            float c = px(x0, y0 + 1);
            float d = px(x0 + 1, y0 + 1);
            return ((a + ((b - a) * tx)) * (1f - ty)) + (((c + ((d - c) * tx)) * ty));
        }

        /// <summary>Brand It's live stamp when its mod is in this game; null otherwise (including when the mod's API changes).</summary>
        private static int? BrandItStamp()
        {
            // The assembly scan runs once, so a Brand It loaded after the first call is not
            // noticed.
            if (!_looked)
            {
                _looked = true;
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        Type t = a.GetType("BrandItMod.Brand", false);
                        if (t != null)
                        {
                            _brand = t;
                            break;
                        }
                    }
                    catch
                    {
                        // Assemblies that refuse the lookup are skipped.
                    }
                }

                if (_brand != null)
                {
                    Kit.Log?.Msg("LSD Lab: Brand It is installed, so your tabs carry your brand's stamp.");
                }
            }

            if (_brand == null)
            {
                return null;
            }

            try
            {
                // Reads the static Current and then its instance Stamp field, public or not;
                // anything other than a boxed int gives null.
                FieldInfo cur = _brand.GetField("Current", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object cfg = cur?.GetValue(null);
                FieldInfo st = cfg?.GetType().GetField("Stamp", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object v = st?.GetValue(cfg);
                if (v is int)
                {
                    return (int)v;
                }
            }
            catch
            {
                // No stamp available; the cfg's setting is the fallback.
            }

            return null;
        }

        /// <summary> Which art should be on the tabs: the brand's stamp, else your config name, else the sun. </summary>
        private static int Wanted()
        {
            // -1 means there is no art; Apply takes it as "leave the texture alone".
            int count = _masks?.Count ?? 0;
            if (count == 0)
            {
                return -1;
            }

            int? brand = BrandItStamp();
            if (brand.HasValue)
            {
                // Wraps any int into 0..count-1, negatives included. With 31 masks, -1 gives 30
                // and 33 gives 2.
                return ((brand.Value % count) + count) % count;
            }

            // Matching is trimmed and case-insensitive, and a missing preference reads as "sun".
            string name = (LsdCore.ArtPref?.Value ?? "sun").Trim();
            // The set can hold fewer masks than Names lists, so an index past the loaded masks
            // counts as unknown.
            int i = Array.FindIndex(Names, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            // Unknown names fall back to the sun (18), or to the first mask in a set too short to hold it.
            return i >= 0 && i < count ? i : 18 < count ? 18 : 0;
        }

        private static bool _looked;
        private static Type _brand;

        private sealed class Face
        {
            public Material M;
            public bool Cosmic;
        }

        /// <summary> Replaces (or registers) an art-sheet material on a pack of the line; it swaps over when the art type or the Brand It stamp does. </summary>
        public static void Decorate(ProductSpec p, GameObject go)
        {
            // includeInactive, so renderers on hidden children are swapped too.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Unity returns a copy of the array, so edits only take effect once it is assigned
                // back below.
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material> mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || !m.name.Contains("ls_art"))
                    {
                        continue;
                    }

                    // Clones are found by name, so each source material is cloned once and later
                    // packs reuse that clone.
                    Face f = Faces.Find(x => x.M != null && x.M.name == m.name + "_ls");
                    if (f == null)
                    {
                        // The source may be shared with other things; ours is ours and is registered for updates.
                        Material own = new Material(m) { name = m.name + "_ls", hideFlags = HideFlags.DontUnloadUnusedAsset };
                        // Cosmic styling follows a case-sensitive "cosmic" in the source
                        // material's name.
                        f = new Face() { M = own, Cosmic = m.name.Contains("cosmic") };
                        Faces.Add(f);
                        // Without a loaded set, the clone keeps the source texture.
                        if (LoadSet())
                        {
                            Apply(f, Wanted());
                        }
                    }

                    mats[i] = f.M;
                    changed = true;
                }

                if (changed)
                {
                    r.sharedMaterials = mats;
                }
            }
        }

        /// <summary>Swaps the stamp when your art type or the Brand It stamp changes; checks every couple of seconds.</summary>
        public static void Update()
        {
            // Throttled on unscaled time, so checks keep running while the game is paused.
            if (Faces.Count == 0 || Time.unscaledTime < _next)
            {
                return;
            }

            // Set before any work, so a failed load or an exception still waits the full interval.
            _next = Time.unscaledTime + 2f;
            if (!LoadSet())
            {
                return;
            }

            int s = Wanted();
            // Apply from Decorate also records _applied, so a new face drawn with the current
            // stamp doesn't cause a redraw of every face.
            if (s < 0 || s == _applied)
            {
                return;
            }

            foreach (Face f in Faces)
            {
                Apply(f, s);
            }

            _applied = s;
            // A set can hold more masks than Names; those extra stamps are logged by number.
            Kit.Log?.Msg("LSD Lab: tabs are printed with the " + (s < Names.Length ? Names[s] : "#" + s) + ".");
        }

        private static void Apply(Face f, int stamp)
        {
            if (f?.M == null || stamp < 0)
            {
                return;
            }

            Texture2D t = Draw(f.Cosmic, stamp);
            if (t == null)
            {
                return;
            }

            f.M.mainTexture = t;
            // The texture is set under both property names as well as mainTexture, to cover
            // shaders that use either name.
            if (f.M.HasProperty("_BaseMap"))
            {
                f.M.SetTexture("_BaseMap", t);
            }

            if (f.M.HasProperty("_MainTex"))
            {
                f.M.SetTexture("_MainTex", t);
            }

            // A white tint keeps the source material's color from recoloring the print.
            f.M.color = Color.white;
            if (f.M.HasProperty("_BaseColor"))
            {
                f.M.SetColor("_BaseColor", Color.white);
            }

            _applied = stamp;
        }

        /// <summary>The stamp as a tab picture. Deterministic from the stamp id so every load matches.</summary>
        private static Texture2D Draw(bool cosmic, int stamp)
        {
            string key = (cosmic ? "c" : "b") + stamp;
            // The null check catches cached textures that Unity has destroyed; those are drawn
            // again.
            if (Made.TryGetValue(key, out Texture2D made) && made != null)
            {
                return made;
            }

            Color32[] px = new Color32[Tex * Tex];
            // Seeded from the stamp, so a stamp always gets the same stars. Stamp 18 seeds 565 for
            // cosmic and 561 for blotter.
            System.Random ns = new System.Random((stamp * 31) + (cosmic ? 7 : 3));

            // Fixed star positions for cosmic from the stamp id, so the picture is the same each time.
            List<Vector3> stars = new List<Vector3>();
            if (cosmic)
            {
                for (int i = 0; i < 26; i++)
                {
                    // x and y are positions in 0..1; z is the star radius, 0.006 to 0.016 of the
                    // width.
                    stars.Add(new Vector3((float)ns.NextDouble(), (float)ns.NextDouble(), 0.006f + ((float)ns.NextDouble() * 0.010f)));
                }
            }

            for (int y = 0; y < Tex; y++)
            {
                for (int x = 0; x < Tex; x++)
                {
                    float fu = (x + .5f) / Tex;
                    float fv = (y + .5f) / Tex;
                    // North-up mask coords, scaled so the stamp clears the tab border 0.13 of the width.
                    float mu = 0.5f + (((x + .5f) / Tex) - .5f) / 0.74f;
                    // Texture row 0 is the bottom row, so v is flipped to land the mask's row 0 at
                    // the top.
                    float mv = 0.5f + (1f - ((y + .5f) / Tex) - .5f) / 0.74f;
                    float s = Sample(stamp, mu, mv);
                    float dx = ((x + .5f) / Tex) - .5f;
                    float dy = ((y + .5f) / Tex) - .5f;
                    float dist = Mathf.Sqrt((dx * dx) + (dy * dy));
                    float ang = Mathf.Atan2(dy, dx);

                    if (!cosmic)
                    {
                        // Blotter: a rainbow swirl, dark art where the mask is, and an off-white paper edge.
                        Color ring = Color.HSVToRGB(Mathf.Repeat((dist * 1.6f) + (ang / (Mathf.PI * 2f) * 0.35f)
                            + (Mathf.Sin((ang * 3f) + (dist * 9f)) * 0.04f), 1f), 0.62f, 0.98f);
                        // The art is fully dark from s >= 0.87 (1 / 1.15), so soft mask edges
                        // still print solid.
                        Color art = Color.Lerp(ring, new Color(0.12f, 0.04f, 0.16f), Mathf.Clamp01(s * 1.15f));
                        float edge = Mathf.Min(Mathf.Min(fu, 1f - fu), Mathf.Min(fv, 1f - fv));
                        // The paper band is 0.035 of the width, about 4.5 pixels. The outermost
                        // pixel (edge 0.0039) keeps about 11% of the art.
                        if (edge < 0.035f)
                        {
                            art = Color.Lerp(new Color(0.95f, 0.93f, 0.88f), art, edge / 0.035f);
                        }

                        px[(y * Tex) + x] = art;
                    }
                    else
                    {
                        // The cosmic tab: a deep purple sky with stars, gold where the mask is.
                        Color sky = Color.Lerp(new Color(0.05f, 0.04f, 0.2f), new Color(0.35f, 0.1f, 0.45f), Mathf.Clamp01(dist * 1.5f));
                        // Stars blend in list order; each is white at its center and fades to the
                        // sky at radius z.
                        foreach (Vector3 st in stars)
                        {
                            float sd = Mathf.Sqrt(((fu - st.x) * (fu - st.x)) + ((fv - st.y) * (fv - st.y)));
                            if (sd < st.z)
                            {
                                sky = Color.Lerp(Color.white, sky, sd / st.z);
                            }
                        }

                        // The art, with a faint brighter band so it reads as a seal rather than sticker color.
                        float glint = 0.75f + (0.25f * Mathf.Sin((fu + fv) * 9f));
                        // glint runs from 0.5 to 1.0 in diagonal bands.
                        Color art = new Color(0.98f * glint, 0.78f * glint, 0.30f * glint);
                        // The art is full gold from s >= 0.83 (1 / 1.2).
                        px[(y * Tex) + x] = Color.Lerp(sky, art, Mathf.Clamp01(s * 1.2f));
                    }
                }
            }

            // Clamp wrap keeps the tab edges from picking up texels from the opposite side when
            // mipmapped.
            Texture2D t = new Texture2D(Tex, Tex, TextureFormat.RGBA32, true) { name = "ls_Art_" + key, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 2 };
            t.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(px));
            t.Apply(true);
            // DontUnloadUnusedAsset keeps cached textures through unused-asset unloads.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Made[key] = t;
            return t;
        }
    }
}
