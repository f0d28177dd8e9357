using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DP_LsdLab.ElleFen;

/// <summary>The panel doors: hover, pointer capture and the small drawing set.</summary>
internal static class Ui
{
    private static Vector2 _mouse;
    private static bool _click;
    private static int _clickFrame;

    /// <summary>
    /// A press latches a click. After release it stays pending one more frame, so the next frame's
    /// drawing can still take it.
    /// </summary>
    public static void Capture() { Schedule2.FrameShare.Mouse(out _mouse, out bool down); if (down) { _click = true; _clickFrame = Time.frameCount; } else if (_click && Time.frameCount - _clickFrame > 1) _click = false; }
    public static bool Hover(Rect r) => r.Contains(_mouse);
    /// <summary>
    /// A click is consumed by the first rect that claims it, so overlapping buttons do not both
    /// fire.
    /// </summary>
    public static bool Click(Rect r) { if (!_click || !r.Contains(_mouse)) return false; _click = false; return true; }

    // GUI.Label with a blank string and a small solid texture paints a
    // filled rectangle of that colour. One style is kept per distinct
    // colour, and each keeps a real texture.
    private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
    private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();
    private static GUIStyle SolidStyle(Color c)
    {
        // Each channel is rounded to a byte and packed into one int. Colours that round the same
        // share a style; 0.5 becomes 128.
        int key = ((int)(Math.Clamp(c.r, 0f, 1f) * 255 + .5f) << 24) | ((int)(Math.Clamp(c.g, 0f, 1f) * 255 + .5f) << 16) | ((int)(Math.Clamp(c.b, 0f, 1f) * 255 + .5f) << 8) | (int)(Math.Clamp(c.a, 0f, 1f) * 255 + .5f);
        // A destroyed background compares equal to null, so its style is rebuilt.
        if (Solid.TryGetValue(key, out GUIStyle s) && s != null && s.normal.background != null) return s;
        // If the cache has grown past 600 colours its textures are freed
        // and it starts over rather than growing forever.
        if (Solid.Count > 600)
        {
            foreach (GUIStyle o in Solid.Values) if (o != null && o.normal.background != null) UnityEngine.Object.Destroy(o.normal.background);
            Solid.Clear();
        }
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var x = new Color32((byte)(int)(Math.Clamp(c.r, 0f, 1f) * 255 + .5f), (byte)(int)(Math.Clamp(c.g, 0f, 1f) * 255 + .5f), (byte)(int)(Math.Clamp(c.b, 0f, 1f) * 255 + .5f), (byte)(int)(Math.Clamp(c.a, 0f, 1f) * 255 + .5f));
        // DontUnloadUnusedAsset keeps the texture from being freed by an unused-asset sweep while
        // the cache still holds it.
        t.SetPixels32(new Il2CppStructArray<Color32>(new[] { x, x, x, x })); t.Apply(); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var st = new GUIStyle { normal = { background = t }, border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
        Solid[key] = st; return st;
    }
    /// <summary>
    /// The theme may recolour the fill. Near-transparent fills are skipped, and Rounded returns
    /// true when it has drawn the rect itself.
    /// </summary>
    public static void Fill(Rect r, Color c) { c = Schedule2.UiTheme.Panel(c, r); if (c.a <= 0.003f || Schedule2.UiTheme.Rounded(r, c)) return; GUI.Label(r, "", SolidStyle(c)); }
    /// <summary>
    /// The four strips lie inside the rect and overlap at the corners.
    /// </summary>
    public static void Frame(Rect r, Color c, float t = 2) { Fill(new Rect(r.x, r.y, r.width, t), c); Fill(new Rect(r.x, r.yMax - t, r.width, t), c); Fill(new Rect(r.x, r.y, t, r.height), c); Fill(new Rect(r.xMax - t, r.y, t, r.height), c); }
    public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
    {
        // One label style per size, anchor, weight and wrapping; the font
        // size is shrunk for this draw only when the text does not fit.
        int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
        if (!Styles.TryGetValue(key, out GUIStyle st) || st == null) { st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap }; Styles[key] = st; }
        st.normal.textColor = c;
        string content = s ?? "";
        st.fontSize = FitSize(r, content, st, size);
        GUI.Label(r, content, st);
        // The size is put back because the style is shared with later draws.
        st.fontSize = size;
    }

    // The largest size at or below `size` that seats the text in the
    // rect, or `size` when it already fits. Memoised per text, size,
    // width, height and style; the memo is cleared past 3000 entries.
    private static int FitSize(Rect r, string text, GUIStyle style, int size)
    {
        if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) return size;
        string key = text + "\u0001" + size + "\u0001" + (int)r.width + "\u0001" + (int)r.height + "\u0001" + (style.wordWrap ? 1 : 0) + (int)style.fontStyle;
        if (FitCache.TryGetValue(key, out int hit)) return hit;
        int k = size;
        try
        {
            var c = new GUIContent(text);
            // The floor is max(9, 55% of size); for size 20 it is 11. If no larger size fits, the
            // floor is returned untested.
            for (int floor = Math.Max(9, (int)(size * .55f)); k > floor; k--)
            {
                style.fontSize = k;
                bool ok = style.wordWrap
                    ? style.CalcHeight(c, r.width) <= r.height + 2f && (text.IndexOf(' ') >= 0 || style.CalcSize(c).x <= r.width + 2f)
                    : style.CalcSize(c).x <= r.width + 2f;
                if (ok) break;
            }
        }
        catch { k = size; }
        style.fontSize = size;
        if (FitCache.Count > 3000) FitCache.Clear();
        FitCache[key] = k;
        return k;
    }
    private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();
    public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
    {
        bool hover = enabled && Hover(r);
        Color f = Schedule2.UiTheme.Button(enabled, selected, hover);
        Fill(r, f); Frame(r, Schedule2.UiTheme.Edge(enabled, hover), 1f); Text(r, label, size, Schedule2.UiTheme.Label(enabled, selected));
        return enabled && Click(r);
    }
}
