/*
 * Immediate-mode drawing helpers for Unity's OnGUI. Capture must run once per frame before Hover,
 * Click or Button: it records the mouse position in GUI coordinates and latches a click that Click
 * later consumes. Fill and Frame paint flat colours through cached single-colour styles. Text
 * reuses label styles and shrinks the font until the text fits its rect. Button combines all of
 * these.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ElleFen
{
    // IMGUI helpers.
    internal static class Ui
    {
        /// <summary>
        /// Mouse position with the origin at the top left, matching GUI rects.
        /// </summary>
        private static Vector2 _mouse;
        private static bool _click;
        /// <summary>
        /// Frame on which the press was seen. The latch is dropped once more than one frame has
        /// passed: a press on frame 100 still counts on frame 101 and is cleared on frame 102.
        /// </summary>
        private static int _clickFrame;

        public static void Capture()
        {
            // Input.mousePosition throws InvalidOperationException under the
            // InputSystem-only input backend; fall back to the new Input System.
            Vector2 m = default;
            bool got = false;
            try { m = Input.mousePosition; got = true; } catch { }
            if (!got)
            {
                try { var mouse = UnityEngine.InputSystem.Mouse.current; if (mouse != null) m = mouse.position.ReadValue(); } catch { }
            }
            // Both input sources measure y from the bottom of the screen, so y is flipped. On a
            // 1080-high screen, y 100 becomes 980.
            _mouse = new Vector2(m.x, Screen.height - m.y);
            if (Keys.MouseDown(0)) { _click = true; _clickFrame = Time.frameCount; }
            else if (_click && Time.frameCount - _clickFrame > 1) _click = false;
        }

        public static bool Hover(Rect r) => r.Contains(_mouse);
        public static Vector2 MousePos => _mouse;

        /// <summary>
        /// Clicking clears the latch, so when rects overlap, only the first one checked in a frame
        /// reports the click.
        /// </summary>
        public static bool Click(Rect r)
        {
            if (!_click || !r.Contains(_mouse)) return false;
            _click = false;
            return true;
        }

        /// <summary>
        /// Label styles keyed by the packed value built in Text.
        /// </summary>
        private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();

        // Flat solid-colour backing for Fill: a plain GUIStyle whose normal
        // background is a 2x2 texture.
        private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();

        /// <summary>
        /// Each channel is rounded to 8 bits, so colours that round to the same bytes share one
        /// style and one texture.
        /// </summary>
        private static GUIStyle SolidStyle(Color c)
        {
            int r = (int)(Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f);
            int gg = (int)(Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f);
            int b = (int)(Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f);
            int a = (int)(Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f);
            // Example: (1, 0.5, 0, 1) gives the bytes 255, 128, 0, 255. The shift of r by 24 can
            // make the key negative, which is still a valid dictionary key.
            int key = (r << 24) | (gg << 16) | (b << 8) | a;
            // A cached style is reused only while its texture exists. A destroyed Unity texture
            // compares equal to null, so its style gets rebuilt.
            if (Solid.TryGetValue(key, out var s) && s != null && s.normal.background != null) return s;
            // Once more than 600 colours are cached, every texture is destroyed and the cache
            // starts over, which bounds texture memory when colours change often.
            if (Solid.Count > 600)
            {
                foreach (var kv in Solid.Values)
                    if (kv != null && kv.normal.background != null) UnityEngine.Object.Destroy(kv.normal.background);
                Solid.Clear();
            }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var c32 = new Color32((byte)r, (byte)gg, (byte)b, (byte)a);
            tex.SetPixels32(new Il2CppStructArray<Color32>(new[] { c32, c32, c32, c32 }));
            tex.Apply();
            // Only this dictionary refers to the texture, so this flag stops
            // Resources.UnloadUnusedAssets from freeing it.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            s = new GUIStyle();
            s.normal.background = tex;
            s.border = new RectOffset(0, 0, 0, 0);
            s.padding = new RectOffset(0, 0, 0, 0);
            s.margin = new RectOffset(0, 0, 0, 0);
            Solid[key] = s;
            return s;
        }

        public static void Image(Rect r, Texture t) { if (t != null) GUI.DrawTexture(r, t); }

        public static void Fill(Rect r, Color c)
        {
            // Colours with alpha below about 1/255 would be invisible, so nothing is drawn.
            if (c.a <= 0.003f) return;
            GUI.Label(r, "", SolidStyle(c));
        }

        /// <summary>
        /// Draws four strips of thickness t along the inside edges of r.
        /// </summary>
        public static void Frame(Rect r, Color c, float t = 2f)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();

        // Largest font size (down to 55% of the base size) at which the text fits
        // the rect; cached per text/size/rect (CalcSize allocates, so don't call
        // it every frame).
        private static int FitSize(Rect r, string text, GUIStyle style, int size)
        {
            // Empty text, rects 4 pixels or smaller, and sizes of 9 or below are returned
            // unchanged and not cached.
            if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) return size;
            // The key covers text, size, width and height truncated to whole pixels, the wrap flag
            // and the font style, so a resized rect is measured again.
            string ck = text + "\u0001" + size + "\u0001" + (int)r.width + "\u0001" + (int)r.height + "\u0001" + (style.wordWrap ? 1 : 0) + (int)style.fontStyle;
            if (FitCache.TryGetValue(ck, out var cached)) return cached;
            int s = size;
            try
            {
                var content = new GUIContent(text);
                // Smallest size tried. For example, 20 gives 11, and 12 gives 9 because of the
                // floor.
                int min = Math.Max(9, (int)(size * 0.55f));
                // If nothing fits, the loop ends with s at min.
                for (; s > min; s--)
                {
                    style.fontSize = s;
                    bool fits;
                    if (!style.wordWrap)
                    {
                        // Allows 2 pixels of slack.
                        fits = style.CalcSize(content).x <= r.width + 2f;
                    }
                    else
                    {
                        if (style.CalcHeight(content, r.width) > r.height + 2f) continue; // too many lines: shrink
                        // Multi-word text whose wrapped height fits is accepted, because wrapping
                        // takes care of the width.
                        if (text.IndexOf(' ') >= 0) break;                                // wraps in at least one spot
                        // A single word cannot wrap, so its width also has to fit.
                        fits = style.CalcSize(content).x <= r.width + 2f;                 // single-word text
                    }
                    if (fits) break;
                }
            }
            catch { s = size; }
            style.fontSize = size; // leave the shared style at the caller's base size
            // The cache is simply cleared once it passes 3000 entries.
            if (FitCache.Count > 3000) FitCache.Clear();
            FitCache[ck] = s;
            return s;
        }

        public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // Anchor values stay below 16, so anchor times 4 never reaches 64 and the fields
            // cannot collide. Example: size 17, MiddleCenter (4), bold and wrap give 1088 + 16 + 2
            // + 1 = 1107.
            int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out var st) || st == null)
            {
                // GUI.skin can only be read inside OnGUI, so Text and Button must be called from
                // there.
                st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
                Styles[key] = st;
            }
            // One style is shared by every colour, so the colour is set on each call.
            st.normal.textColor = c;
            string t = s ?? "";
            st.fontSize = FitSize(r, t, st, size);
            GUI.Label(r, t, st);
            // Restores the base size, because the shared style is measured against it the next
            // time.
            st.fontSize = size;
        }

        // A flat solid button. enabled=false shows it greyed out; selected
        // highlights it gold. Returns true when clicked this frame.
        public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            // A disabled button never shows hover.
            bool hover = enabled && Hover(r);
            Color bg = !enabled
                ? new Color(0.18f, 0.18f, 0.20f, 0.90f)
                : selected ? new Color(0.85f, 0.65f, 0.20f, 0.97f)
                : hover ? new Color(0.36f, 0.32f, 0.46f, 0.97f)
                : new Color(0.24f, 0.22f, 0.30f, 0.95f);
            Fill(r, bg);
            Frame(r, enabled ? new Color(1f, 1f, 1f, hover ? 0.55f : 0.25f) : new Color(1f, 1f, 1f, 0.08f));
            Text(r, label, size, !enabled ? new Color(0.50f, 0.50f, 0.55f) : selected ? Color.black : Color.white);
            // Click is only checked when the button is enabled, so a disabled button never uses up
            // the click latch.
            return enabled && Click(r);
        }
    }
}
