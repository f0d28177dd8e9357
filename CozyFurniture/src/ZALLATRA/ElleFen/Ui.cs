/*
 * Immediate-mode GUI helpers built on GUI.Label. Capture takes the mouse position and press state
 * from Schedule2.FrameShare.Mouse. Hover and Click test rectangles against that state, and Click
 * consumes the press, so the first button that checks under the cursor takes it. Fill, Frame, Text
 * and Button draw with cached styles: solid colours as 2x2 textures keyed by their RGBA bytes, and
 * text keyed by size, anchor, weight and wrapping.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ZALLATRA.ElleFen
{
    internal static class Ui
    {
        private static UnityEngine.Vector2 _mouse;
        private static bool _click;      // swallowed once used, so one click is one press
        /// <summary>
        /// Frame of the last Capture that saw a press; an unused click expires relative to it.
        /// </summary>
        private static int _clickFrame;

        public static void Capture()
        {
            Schedule2.FrameShare.Mouse(out _mouse, out bool pressed);
            if (pressed)
            {
                // Each Capture that reports a press arms the click again, even one already
                // consumed.
                _click = true;
                _clickFrame = UnityEngine.Time.frameCount;
            }
            else if (_click && UnityEngine.Time.frameCount - _clickFrame > 1)
            {
                // An unused click is dropped once more than one frame has passed since the press;
                // a press on frame 100 still counts on 101 and is gone on 102.
                _click = false;
            }
        }

        public static bool Hover(UnityEngine.Rect r)
        {
            return r.Contains(_mouse);
        }

        public static bool Click(UnityEngine.Rect r)
        {
            if (!_click || !r.Contains(_mouse))
            {
                return false;
            }

            _click = false;
            return true;
        }

        private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();

        private static GUIStyle SolidStyle(Color c)
        {
            // Channels are rounded to bytes, so colours closer than one byte step share a style;
            // opaque white gives 255 in each byte of the key.
            int rr = (int)(UnityEngine.Mathf.Clamp01(c.r) * 255f + 0.5f);
            int gg = (int)(UnityEngine.Mathf.Clamp01(c.g) * 255f + 0.5f);
            int bbb = (int)(UnityEngine.Mathf.Clamp01(c.b) * 255f + 0.5f);
            int aa = (int)(UnityEngine.Mathf.Clamp01(c.a) * 255f + 0.5f);
            int key = (rr << 24) | (gg << 16) | (bbb << 8) | aa;
            // The texture is checked too, since a destroyed texture compares equal to null and
            // would draw nothing.
            if (Solid.TryGetValue(key, out GUIStyle cached) && cached != null && cached.normal.background != null)
            {
                return cached;
            }

            // Past 600 cached colours, every cached texture is destroyed and the cache starts
            // over.
            if (Solid.Count > 600)
            {
                foreach (GUIStyle s in Solid.Values)
                {
                    if (s != null && s.normal.background != null)
                    {
                        UnityEngine.Object.Destroy(s.normal.background);
                    }
                }

                Solid.Clear();
            }

            // A 2x2 texture of one colour, stretched over the rectangle by the style.
            var t = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
            var px = new UnityEngine.Color32((byte)rr, (byte)gg, (byte)bbb, (byte)aa);
            t.SetPixels32(new Il2CppStructArray<UnityEngine.Color32>(new[] { px, px, px, px }));
            t.Apply();
            t.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            var style = new GUIStyle();
            style.normal.background = t;
            style.border = new RectOffset(0, 0, 0, 0);
            style.padding = new RectOffset(0, 0, 0, 0);
            style.margin = new RectOffset(0, 0, 0, 0);
            Solid[key] = style;
            return style;
        }

        public static void Fill(UnityEngine.Rect r, Color c)
        {
            // Colours with alpha at or below 0.003 are skipped and no style is made for them.
            if (c.a > 0.003f)
            {
                UnityEngine.GUI.Label(r, "", SolidStyle(c));
            }
        }

        /// <summary>
        /// Four strips of thickness t along the inside edges; the corners are painted twice.
        /// </summary>
        public static void Frame(UnityEngine.Rect r, Color c, float t = 2f)
        {
            Fill(new UnityEngine.Rect(r.x, r.y, r.width, t), c);
            Fill(new UnityEngine.Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new UnityEngine.Rect(r.x, r.y, t, r.height), c);
            Fill(new UnityEngine.Rect(r.xMax - t, r.y, t, r.height), c);
        }

        public static void Text(UnityEngine.Rect r, string s, int size, Color c, UnityEngine.TextAnchor a = UnityEngine.TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // One style is kept for each combination of size, anchor, weight and wrapping,
            // so nothing is allocated per call.
            int key = (size * 64) + ((int)a * 4) + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out GUIStyle st) || st == null)
            {
                st = new GUIStyle(UnityEngine.GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
                Styles[key] = st;
            }

            // The colour is set on the shared style for each call, so styles don't have to be
            // keyed by colour.
            st.normal.textColor = c;
            UnityEngine.GUI.Label(r, s ?? "", st);
        }

        /// <summary>
        /// A drawn button. Returns true when it is enabled and clicked.
        /// </summary>
        public static bool Button(UnityEngine.Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            bool hover = enabled && Hover(r);
            // Disabled wins over selected, and selected wins over hover.
            var bg = !enabled ? new Color(0.18f, 0.18f, 0.2f, 0.9f)
                : selected ? new Color(0.85f, 0.65f, 0.2f, 0.97f)
                : hover ? new Color(0.36f, 0.32f, 0.46f, 0.97f)
                : new Color(0.24f, 0.22f, 0.3f, 0.95f);
            Fill(r, bg);
            Frame(r, enabled ? new Color(1f, 1f, 1f, hover ? 0.55f : 0.25f) : new Color(1f, 1f, 1f, 0.08f));
            Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f) : selected ? UnityEngine.Color.black : UnityEngine.Color.white);
            // A disabled button never calls Click, so it leaves the press for other buttons.
            return enabled && Click(r);
        }
    }
}
