using System;
using System.Collections.Generic;
namespace DP_PillPress.ElleFen
{
    // Simple immediate-mode menu controls drawn with IMGUI. Mouse input is read
    // through Schedule2.FrameShare, and colours come from Schedule2.UiTheme.
    internal static class Ui
    {
        private static UnityEngine.Vector2 _mouse;
        private static bool _click;
        private static int _clickFrame;

        public static void Capture()
        {
            bool down;
            Schedule2.FrameShare.Mouse(out _mouse, out down);
            // A press keeps the click pending for one more frame after the last frame it was seen
            // down. Example: down at frame 100 stays pending through frame 101 and clears at 102.
            if (down) { _click = true; _clickFrame = UnityEngine.Time.frameCount; }
            else if (_click && UnityEngine.Time.frameCount - _clickFrame > 1) _click = false;
        }

        public static bool Hover(UnityEngine.Rect r) { return r.Contains(_mouse); }

        public static bool Click(UnityEngine.Rect r)
        {
            // The first control that contains the mouse takes the click, so overlapping controls
            // never both fire on one click.
            if (!_click || !r.Contains(_mouse)) return false;
            _click = false;
            return true;
        }

        private static readonly System.Collections.Generic.Dictionary<int, UnityEngine.GUIStyle> Styles = new System.Collections.Generic.Dictionary<int, UnityEngine.GUIStyle>();
        private static readonly System.Collections.Generic.Dictionary<int, UnityEngine.GUIStyle> Solid = new System.Collections.Generic.Dictionary<int, UnityEngine.GUIStyle>();

        /// <summary>A style that draws a plain one-colour block as a label's
        /// background. Styles are cached per colour.</summary>
        private static UnityEngine.GUIStyle SolidStyle(UnityEngine.Color c)
        {
            var r = (int)(System.Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f);
            var g = (int)(System.Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f);
            var b = (int)(System.Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f);
            var a = (int)(System.Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f);
            // Colours that round to the same 8-bit channels share one style. Example: 0.5 becomes
            // 128.
            var key = (r << 24) | (g << 16) | (b << 8) | a;
            // A cached style whose texture has been destroyed is made again.
            if (Solid.TryGetValue(key, out var s) && s != null && s.normal.background != null) return s;
            // When too many colours have been cached, free their textures and start over.
            if (Solid.Count > 600)
            {
                foreach (var o in Solid.Values) if (o != null && o.normal.background != null) UnityEngine.Object.Destroy(o.normal.background);
                Solid.Clear();
            }
            var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
            var p = new UnityEngine.Color32((byte)r, (byte)g, (byte)b, (byte)a);
            tex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Color32>(new UnityEngine.Color32[] { p, p, p, p }));
            tex.Apply();
            // Keeps the texture from being freed by unloads of unused assets while the cache still
            // points at it.
            tex.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            s = new UnityEngine.GUIStyle();
            s.normal.background = tex;
            s.border = new UnityEngine.RectOffset(0, 0, 0, 0);
            s.padding = new UnityEngine.RectOffset(0, 0, 0, 0);
            s.margin = new UnityEngine.RectOffset(0, 0, 0, 0);
            Solid[key] = s;
            return s;
        }

        public static void Fill(UnityEngine.Rect r, UnityEngine.Color c)
        {
            // The theme may adjust the colour, or handle the block itself.
            c = Schedule2.UiTheme.Panel(c, r);
            // Nearly transparent colours draw nothing.
            if (c.a <= 0.003f || Schedule2.UiTheme.Rounded(r, c)) return;
            UnityEngine.GUI.Label(r, "", SolidStyle(c));
        }

        public static void Frame(UnityEngine.Rect r, UnityEngine.Color c, float t = 2f)
        {
            // The edges lie inside the rect and overlap at the corners.
            Fill(new UnityEngine.Rect(r.x, r.y, r.width, t), c);
            Fill(new UnityEngine.Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new UnityEngine.Rect(r.x, r.y, t, r.height), c);
            Fill(new UnityEngine.Rect(r.xMax - t, r.y, t, r.height), c);
        }

        // Fitted font sizes, keyed by text, size, rect and style. The cache is
        // cleared when it grows large.
        private static readonly System.Collections.Generic.Dictionary<string, int> FitCache = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>Returns the largest size, no larger than the one given and no
        /// smaller than about half of it, that lets the text fit inside the rect.
        /// The style's own size is put back afterwards.</summary>
        private static int FitSize(UnityEngine.Rect r, string text, UnityEngine.GUIStyle style, int size)
        {
            // Sizes of 9 or less, empty text and tiny rects are returned as given.
            if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) return size;
            var key = text + "\u0001" + size.ToString() + "\u0001" + ((int)r.width).ToString() + "\u0001" + ((int)r.height).ToString() + "\u0001" + (style.wordWrap ? 1 : 0).ToString() + ((int)style.fontStyle).ToString();
            if (FitCache.TryGetValue(key, out var hit)) return hit;
            var asked = size;
            try
            {
                var g = new UnityEngine.GUIContent(text);
                // Example: asking 20 gives a floor of 11. If no size in 20..12 fits, the loop ends
                // at 11. A 2-pixel slack is allowed on each test.
                for (var s = Math.Max(9, (int)(size * 0.55f)); size > s; size--)
                {
                    style.fontSize = size;
                    if (!style.wordWrap)
                    {
                        if (style.CalcSize(g).x <= r.width + 2f) break;
                    }
                    else if (style.CalcHeight(g, r.width) <= r.height + 2f)
                    {
                        // Text without spaces cannot wrap, so it must also fit the width.
                        if (text.IndexOf(' ') >= 0) break;
                        if (style.CalcSize(g).x <= r.width + 2f) break;
                    }
                }
            }
            catch { size = asked; }
            // The style is shared, so its size is put back for the next caller.
            style.fontSize = asked;
            if (FitCache.Count > 3000) FitCache.Clear();
            FitCache[key] = size;
            return size;
        }

        public static void Text(UnityEngine.Rect r, string s, int size, UnityEngine.Color c, UnityEngine.TextAnchor a = UnityEngine.TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // One style for each size, anchor, weight and wrap setting, made once and reused.
            var wrapBit = wrap ? 1 : 0;
            // The anchor (0 to 8) times 4 plus the two flag bits stays below 64, so keys never
            // collide. Example: 17, MiddleCenter, bold, wrap gives 1088 + 16 + 2 + 1 = 1107.
            var key = (int)(size * 64 + (int)a * 4 + (bold ? 2 : 0) + wrapBit);
            if (!Styles.TryGetValue(key, out var st) || st == null)
            {
                st = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? UnityEngine.FontStyle.Bold : UnityEngine.FontStyle.Normal, wordWrap = wrap };
                Styles[key] = st;
            }
            // Shared styles are recoloured on every call.
            st.normal.textColor = c;
            var text = s ?? "";
            st.fontSize = FitSize(r, text, st, size);
            UnityEngine.GUI.Label(r, text, st);
            st.fontSize = size;
        }

        /// <summary>A button: true the frame it was clicked.</summary>
        public static bool Button(UnityEngine.Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            var hov = enabled && Hover(r);
            var fill = Schedule2.UiTheme.Button(enabled, selected, hov);
            Fill(r, fill);
            Frame(r, Schedule2.UiTheme.Edge(enabled, hov), 1f);
            Text(r, label, size, Schedule2.UiTheme.Label(enabled, selected), UnityEngine.TextAnchor.MiddleCenter);
            // A disabled button never takes the click, so it remains for a control under it.
            return enabled && Click(r);
        }
    }
}
