/*
 * Draws the mod's immediate-mode GUI pieces from a mouse state that Capture must refresh each
 * frame before Hover, Click or Button read it. Colours pass through Schedule2.UiTheme, which may
 * change them or draw a rounded panel itself; otherwise Fill draws an empty label with a cached
 * solid-colour style. Text keeps one shared style per size, anchor, bold and wrap combination, and
 * shrinks the font through FitSize until the string fits. Button chains these steps: a fill, a
 * one-pixel frame, the label, and then a click test.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DP_VapeLab.ElleFen
{
    /// <summary>
    /// Shared immediate-mode GUI helpers: mouse capture, solid fills, frames, text that shrinks to fit, and themed buttons.
    /// </summary>
    internal static class Ui
    {
        private static Vector2 _mouse;
        /// <summary>
        /// Set by Capture on a click frame, and cleared either by the first Click whose rect holds
        /// the mouse or once more than one frame has passed.
        /// </summary>
        private static bool _click;
        private static int _clickFrame;

        // Takes the mouse position and click from the shared frame state; a click is kept for one more frame so the draw that follows can see it
        public static void Capture()
        {
            Schedule2.FrameShare.Mouse(out _mouse, out var c);
            if (c) { _click = true; _clickFrame = Time.frameCount; return; }
            // A click on frame 10 is still there on frame 11 and dropped on frame 12.
            if (_click && (Time.frameCount - _clickFrame) > 1) _click = false;
        }

        public static bool Hover(Rect r) { return r.Contains(_mouse); }
        public static bool Click(Rect r)
        {
            if (!_click || !r.Contains(_mouse)) return false;
            // Consuming the click stops later controls drawn in the same frame from reacting to it
            // as well.
            _click = false;
            return true;
        }

        // One style per colour, each with its own small solid texture
        private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();
        private static GUIStyle SolidStyle(Color c)
        {
            var r = (int)(System.Math.Clamp(c.r, 0f, 1f) * 255 + 0.5f);
            var g = (int)(System.Math.Clamp(c.g, 0f, 1f) * 255 + 0.5f);
            var b = (int)(System.Math.Clamp(c.b, 0f, 1f) * 255 + 0.5f);
            var a = (int)(System.Math.Clamp(c.a, 0f, 1f) * 255 + 0.5f);
            // Each channel is rounded to a byte and packed into one int. For example, (1, 0.5, 0,
            // 1) gives 255, 128, 0, 255 and key 0xFF8000FF. The int may be negative, which is fine
            // as a dictionary key.
            var key = (((r << 24) | (g << 16) | (b << 8) | a));
            if (Solid.TryGetValue(key, out var st) && st != null && st.normal.background != null) return st;
            // Past 600 colours, the whole cache is dropped and its textures destroyed, which keeps
            // the texture count bounded.
            if (Solid.Count > 600) { foreach (var s2 in Solid.Values) { if (s2 != null && s2.normal.background != null) UnityEngine.Object.Destroy(s2.normal.background); } Solid.Clear(); }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var col = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
            tex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(new[] { col, col, col, col }));
            tex.Apply();
            // This keeps the texture from being unloaded as unused while the style still points at
            // it.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            st = new GUIStyle(); st.normal.background = tex; st.border = new RectOffset(0, 0, 0, 0); st.padding = new RectOffset(0, 0, 0, 0); st.margin = new RectOffset(0, 0, 0, 0);
            Solid[key] = st;
            return st;
        }

        public static void Fill(Rect r, Color c)
        {
            // The theme may adjust the colour or draw the panel itself
            c = Schedule2.UiTheme.Panel(c, r);
            // Such fills stop here, before the theme's rounded drawing or the style cache, so no
            // texture is made for them.
            if (c.a <= 0.003f) return;
            if (Schedule2.UiTheme.Rounded(r, c)) return;
            GUI.Label(r, "", SolidStyle(c));
        }

        public static void Frame(Rect r, Color c, float t = 2f)
        {
            // Four strips of thickness t lie inside r; each corner is covered twice.
            Fill(new Rect(r.x, r.y, r.width, t), c); Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c); Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();

        // The largest font size, down to about 55% of the given one, at which the text fits the rect; results are cached
        private static int FitSize(Rect r, string text, GUIStyle style, int size)
        {
            if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) return size;
            // Wrap and font style are part of the key because both change the measured size. Width
            // and height are truncated, so sub-pixel changes share one entry.
            var key = (text + "\u0001" + size + "\u0001" + (int)r.width + "\u0001" + (int)r.height + "\u0001" + (style.wordWrap ? 1 : 0) + (int)style.fontStyle);
            if (FitCache.TryGetValue(key, out var cached)) return cached;
            var step = size;
            try
            {
                var gc = new GUIContent(text);
                // Size 17 gives a floor of max(9, 9) = 9, and size 30 gives 16. If no step fits,
                // the loop ends at the floor.
                var floor = System.Math.Max(9, (int)(size * 0.55f));
                for (; step > floor; step--)
                {
                    style.fontSize = step;
                    bool ok;
                    if (!style.wordWrap) ok = style.CalcSize(gc).x <= r.width + 2f;
                    else if (style.CalcHeight(gc, r.width) > r.height + 2f) continue;
                    else { if (text.IndexOf(' ') >= 0) break; ok = style.CalcSize(gc).x <= r.width + 2f; }
                    if (ok) break;
                }
            }
            catch { step = size; }
            // The style is shared with Text, so its size is restored after measuring.
            style.fontSize = size;
            if (FitCache.Count > 3000) FitCache.Clear();
            FitCache[key] = step;
            return step;
        }

        public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // Anchor values 0 to 8 times 4 stay below 64, so each combination gets its own key.
            var key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out var st) || st == null)
                Styles[key] = st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
            // The colour is set on every call because one cached style serves all text with that
            // key.
            st.normal.textColor = c;
            var t = s ?? "";
            // Shrink text that would not fit its rect
            st.fontSize = FitSize(r, t, st, size);
            GUI.Label(r, t, st);
            st.fontSize = size;
        }

        public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            var hov = enabled && Hover(r);
            Fill(r, Schedule2.UiTheme.Button(enabled, selected, hov));
            Frame(r, Schedule2.UiTheme.Edge(enabled, hov), 1f);
            Text(r, label, size, Schedule2.UiTheme.Label(enabled, selected));
            // A disabled button never consumes the click, leaving it for any later control whose
            // rect holds the mouse.
            return enabled && Click(r);
        }
    }
}
