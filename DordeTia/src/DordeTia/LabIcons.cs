using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZenroLix;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Product;

namespace DordeTia
{
    /// <summary>Keeps a product's catalogue icon on disk once the game has rendered it, and serves it back as a plain
    /// sprite on later loads.
    ///
    /// The cached file is keyed to everything that changes what the icon looks like (the model's own resource, how
    /// it's tinted and angled, its scale) and to this mod's build, so editing an icon rebuilds the cache the next run
    /// instead of showing the old picture. Delete the files under UserData\EldeLio\IconCache\ to get them all
    /// re-rendered.
    /// </summary>
    internal static class LabIcons
    {
        private static string Dir => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "EldeLio", "IconCache");

        private static string PathFor(ProductSpec p)
        {
            // The key covers the id, model, tint, angle, scale, build version and model size.
            // Changing any of them gives a new file name, and the old files are left on disk.
            const string Sep = "|";
            string[] parts = { p.Id, p.Model, p.Tint?.ToString() ?? "-", p.IconEuler.ToString(), p.Scale.ToString(),
                               typeof(LabIcons).Assembly.GetName().Version?.ToString() ?? "0", ModelStamp(p.Model) };
            string sig = string.Join(Sep, parts);
            using var sha = SHA1.Create();
            // The key is the first 16 hex digits (64 bits) of the SHA-1 of the joined signature.
            string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sig))).Replace("-", "").Substring(0, 16);
            // ':' and '/' in the id become '_', so an id like "a:b" yields "a_b_<hash>.png".
            return Path.Combine(Dir, p.Id.Replace(':', '_').Replace('/', '_') + "_" + hash + ".png");
        }

        private static string ModelStamp(string model)
        {
            // The stamp is the model resource's byte length, or "0" when it is missing or
            // unreadable.
            try { using var s = Schedule2.Res.Open(Kit.ModelResourcePrefix + model); return s?.Length.ToString() ?? "0"; }
            catch { return "0"; }
        }

        /// <summary>The cached catalogue icon for a product, or null (the product's own texture is used instead).</summary>
        public static Sprite Load(ProductSpec p)
        {
            try
            {
                string path = PathFor(p);
                if (!File.Exists(path)) return null;
                var bytes = File.ReadAllBytes(path);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the 2×2 placeholder to the file's size. A corrupt file returns
                // null, so the game's own icon is used.
                if (!ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(bytes))) return null;
                tex.name = Kit.Prefix + "Icon_" + p.Key;
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Pivot at the centre, 100 pixels per unit.
                var sp = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                sp.name = tex.name; sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sp;
            }
            catch { return null; }
        }

        public static void SaveWhenReady(ProductSpec[] products)
        {
            Kit.Log?.Msg("Icon cache: checking " + (products?.Length ?? 0) + " product icon(s).");
            // Carries on checking them every few seconds until every one is cached or it gives up.
            Schedule2.Co.Start(SaveLoop(products));
        }

        public static void Save(ProductSpec p, Sprite icon)
        {
            try
            {
                if (icon == null || icon.texture == null) return;
                string path = PathFor(p);
                // An existing file is never overwritten. A changed icon gets a different path
                // instead.
                if (File.Exists(path)) return;                                 // an up-to-date image is kept
                var tex = icon.texture;
                // Only a texture with this name counts as a finished icon. Anything else is still
                // a placeholder.
                if (tex.name != "S1API_ProductIcon_" + p.Id) return;           // only save a fully built item icon
                Texture2D src = tex;
                if (!tex.isReadable)
                {
                    // Not readable: render it to a temporary copy instead of ReadPixels on the original.
                    var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                    Graphics.Blit(tex, rt);
                    var prev = RenderTexture.active;
                    RenderTexture.active = rt;
                    src = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                    src.ReadPixels(new Rect(0f, 0f, tex.width, tex.height), 0, 0);
                    src.Apply();
                    // The previous active target is restored before the temporary one is released.
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);
                }
                var png = ImageConversion.EncodeToPNG(src);
                if (png != null && png.Length >= 100)                          // skip an empty/failed capture
                {
                    Directory.CreateDirectory(Dir);
                    File.WriteAllBytes(path, (byte[])png);
                    _saved++;
                    if (!ReferenceEquals(src, tex)) UnityEngine.Object.Destroy(src);   // the temporary readable copy
                }
            }
            catch (Exception e) { _lastError = e.GetType().Name + ": " + e.Message; }
        }

        private static int _saved;
        private static string _lastError;

        private static IEnumerator SaveLoop(ProductSpec[] products)
        {
            // Every 3 seconds, up to 60 times: saves each product whose finished icon is ready and not yet cached.
            for (int i = 0; i < 60; i++)
            {
                // Waits before the first check. 60 rounds of 3 s means it gives up after about 3
                // minutes.
                yield return new WaitForSecondsRealtime(3f);
                bool waiting = false;
                foreach (var p in products)
                {
                    try
                    {
                        // A product with no id is skipped, so it never holds the loop open.
                        if (p == null || p.Id == null || File.Exists(PathFor(p))) continue;
                        var def = Il2CppScheduleOne.Registry.GetItem(p.Id)?.TryCast<ProductDefinition>();
                        var icon = def?.Icon;
                        if (icon == null || icon.texture == null || icon.texture.name != "S1API_ProductIcon_" + p.Id)
                        { waiting = true; _lastError = "waiting on " + p.Id + " (icon '" + (icon?.texture?.name ?? "none") + "')"; continue; }
                        Save(p, icon);
                    }
                    catch { }
                }
                if (!waiting) { Kit.Log?.Msg("Icons cached: " + _saved + " (next load skips rendering them)."); yield break; }
            }
            Kit.Log?.Msg("Icon cache: " + _saved + " saved, some icons never finished rendering" + (_lastError != null ? " (" + _lastError + ")" : "") + ".");
        }
    }
}
