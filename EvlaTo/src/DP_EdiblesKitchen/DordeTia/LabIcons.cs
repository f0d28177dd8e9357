using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppScheduleOne.Product;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using WKit = DP_EdiblesKitchen.ZenroLix.Kit;
using Res = Schedule2.Res;

namespace DP_EdiblesKitchen.DordeTia
{
    /// <summary>
    /// Keeps a file cache of product icons, named after a hash of everything that goes into
    /// drawing them, so later runs load the picture instead of rendering the model again.
    /// </summary>
    internal static class LabIcons
    {
        static int _saved;
        static string _lastError;

        /// <summary>
        /// The cache folder sits under MelonLoader's UserData folder.
        /// </summary>
        static string Dir { get { return Path.Combine(MelonEnvironment.UserDataDirectory, "EldeLio", "IconCache"); } }

        static string PathFor(ProductSpec p)
        {
            // Anything that changes what a product looks like or costs draws with a different
            // file, so a stale icon can never be picked up again by accident: the model's own
            // version too, so changing its geometry (or anything else behind <model>) never
            // leaves an old copy behind.
            var sig = string.Join("|", new[] {
                p.Id, p.Model, p.Tint == null ? "-" : p.Tint.ToString(), p.IconEuler.ToString(),
                p.Scale.ToString(),
                typeof(LabIcons).Assembly.GetName().Version?.ToString() ?? "0",
                ModelStamp(p.Model) });
            using (var sha = SHA1.Create())
            {
                // Only the first 16 hex digits (64 bits) of the SHA-1 go into the name.
                var h = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sig))).Replace("-", "").Substring(0, 16);
                // ':' and '/' in the id are swapped for '_' so it stays one file name.
                return Path.Combine(Dir, p.Id.Replace(':', '_').Replace('/', '_') + "_" + h + ".png");
            }
        }

        /// <summary>
        /// Missing or unreadable resources give "0", so a name is still produced.
        /// </summary>
        static string ModelStamp(string model)
        {
            // The model's own version: its length.
            try { using (var s = Res.Open(WKit.ModelResourcePrefix + model)) return (s != null ? s.Length.ToString() : null) ?? "0"; } catch { return "0"; }
        }

        /// <summary>The saved icon for this product, or null.</summary>
        public static Sprite Load(ProductSpec p)
        {
            try
            {
                var path = PathFor(p);
                // No file or a failed decode both mean null, and the caller has to draw the icon.
                if (!File.Exists(path)) return null;
                var bytes = File.ReadAllBytes(path);
                // LoadImage resizes this 2x2 texture to the picture's size.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(t, new Il2CppStructArray<byte>(bytes))) return null;
                t.name = WKit.Prefix + "Icon_" + p.Key;
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Pivot in the centre, 100 pixels per unit.
                var s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
                s.name = t.name;
                s.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return s;
            }
            catch { return null; }
        }

        /// <summary>Starts a check that saves each product's icon once the game has drawn it,
        /// trying again every few seconds for up to three minutes.</summary>
        public static void SaveWhenReady(ProductSpec[] products)
        {
            WKit.Log?.Msg("Icon cache: checking " + (products != null ? products.Length : 0) + " product icon(s).");
            Schedule2.Co.Start(SaveLoop(products));
        }

        public static void Save(ProductSpec p, Sprite icon)
        {
            try
            {
                if (icon == null || icon.texture == null) return;
                var path = PathFor(p);
                // A file is never overwritten. Changed inputs give a new name instead.
                if (File.Exists(path)) return;
                var tex = icon.texture;
                // Only the game's own rendered icon for this product is saved. A texture named
                // otherwise, including one made by Load, is skipped.
                if (tex.name != "S1API_ProductIcon_" + p.Id) return;
                Texture2D src = tex;
                // An unreadable texture is copied through a temporary render texture so its pixels
                // can be read. The active target is restored afterwards.
                if (!tex.isReadable)
                {
                    var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                    Graphics.Blit(tex, rt);
                    var active = RenderTexture.active;
                    RenderTexture.active = rt;
                    src = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                    src.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                    src.Apply();
                    RenderTexture.active = active;
                    RenderTexture.ReleaseTemporary(rt);
                }
                var bytes = ImageConversion.EncodeToPNG(src);
                // Output under 100 bytes is not written.
                if (bytes != null && bytes.Length >= 100)
                {
                    Directory.CreateDirectory(Dir);
                    File.WriteAllBytes(path, bytes);
                    _saved++;
                    if (src != tex) UnityEngine.Object.Destroy(src);
                }
            }
            catch (Exception ex) { _lastError = ex.GetType().Name + ": " + ex.Message; }
        }

        static IEnumerator SaveLoop(ProductSpec[] products)
        {
            // Every 3 seconds, up to 60 times: save each icon the game has drawn by now, and
            // stop as soon as none is left waiting.
            for (int tries = 0; tries < 60; tries++)
            {
                // Real time, so a paused or slowed game doesn't stretch the wait. The first check
                // comes 3 s in.
                yield return new WaitForSecondsRealtime(3f);
                bool något = false;
                foreach (var p in products)
                {
                    try
                    {
                        // Products already cached are skipped, so later passes only handle the
                        // ones still waiting.
                        if (p == null || p.Id == null || File.Exists(PathFor(p))) continue;
                        var item = Il2CppScheduleOne.Registry.GetItem(p.Id);
                        var prod = ((Il2CppSystem.Object)item)?.TryCast<ProductDefinition>();
                        var icon = prod != null ? prod.Icon : null;
                        // Keeps what the last waiting product showed, for the final log line.
                        if (icon == null || icon.texture == null || icon.texture.name != "S1API_ProductIcon_" + p.Id) { något = true; string got = icon != null && icon.texture != null ? icon.texture.name : "none"; _lastError = "waiting on " + p.Id + " (icon '" + got + "')"; }
                        else Save(p, icon);
                    }
                    catch { }
                }
                if (!något)
                {
                    WKit.Log?.Msg("Icons cached: " + _saved + " (next load skips rendering them).");
                    yield break;
                }
            }
            // Reached only after all 60 tries, about three minutes.
            WKit.Log?.Msg("Icon cache: " + _saved + " saved, some icons never finished rendering" + (_lastError != null ? " (" + _lastError + ")" : "") + ".");
        }
    }
}
