using System.Collections.Generic;
using UnityEngine;

namespace DP_DmtLab.ElleFen;

// Flat IMGUI widgets for a panel that carries its own look. Everything costs one
// label per rectangle, colours go through one theme, and mouse input is read once
// before the first window rather than left to each window.
internal static class Ui
{
    /// <summary>
    /// Label styles keyed by size, anchor, bold and wrap. The colour is set on each draw.
    /// </summary>
    private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
    /// <summary>
    /// 2x2 fill styles keyed by packed RGBA.
    /// </summary>
    private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();

    private static Vector2 _mouse;
    private static bool _click;
    private static int _clickFrame;

    public static void Capture()
    {
        Schedule2.FrameShare.Mouse(out _mouse, out var down);
        if (down)
        {
            _click = true;
            // The frame is stored so that windows drawn later in the same frame can still take the
            // click.
            _clickFrame = Time.frameCount;
            return;
        }

        // a click nobody took expires after a frame
        if (_click && Time.frameCount - _clickFrame > 1) _click = false;
    }

    public static bool Hover(Rect r) => r.Contains(_mouse);

    public static bool Click(Rect r)
    {
        if (!_click || !r.Contains(_mouse)) return false;
        // Taking the click clears it, so only the first matching Click sees it.
        _click = false;
        return true;
    }

    private static GUIStyle SolidStyle(Color c)
    {
        // Clamps to [0, 1] and rounds, so 0.5 becomes 128.
        byte b(float v) => (byte)(System.Math.Clamp(v, 0f, 1f) * 255f + 0.5f);
        var key = b(c.r) << 24 | b(c.g) << 16 | b(c.b) << 8 | b(c.a);

        // A style whose texture was destroyed is rebuilt rather than reused.
        if (Solid.TryGetValue(key, out var hit) && hit != null && hit.normal.background != null) return hit;

        // Past 600 colours, every cached texture is destroyed and the cache starts over.
        if (Solid.Count > 600)
        {
            foreach (var st in Solid.Values)
                if (st != null && st.normal.background != null) Object.Destroy(st.normal.background);
            Solid.Clear();
        }

        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var col = new Color32(b(c.r), b(c.g), b(c.b), b(c.a));
        tex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(new[] { col, col, col, col }));
        tex.Apply();
        // Keeps the texture through unloads of unused assets while the cache holds it.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var style = new GUIStyle();
        style.normal.background = tex;
        style.border = new RectOffset(0, 0, 0, 0);
        style.padding = new RectOffset(0, 0, 0, 0);
        style.margin = new RectOffset(0, 0, 0, 0);

        Solid[key] = style;
        return style;
    }

    public static void Fill(Rect r, Color c)
    {
        c = Schedule2.UiTheme.Panel(c, r);
        if (c.a <= 0.003f) return;
        // when the theme drew the rectangle rounded there is nothing more to paint
        if (Schedule2.UiTheme.Rounded(r, c)) return;
        GUI.Label(r, "", SolidStyle(c));
    }

    /// <summary>
    /// Four strips of thickness t inside r. The corners are painted twice.
    /// </summary>
    public static void Frame(Rect r, Color c, float t = 2f)
    {
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    // Font sizes already fitted, keyed by text, size, area and style; emptied past 3000 entries.
    private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();

    // Point size that fits the area: shrink against the real GUIStyle until the
    // measured text clears it, down to 55% of the size and never below 9.
    private static int FitSize(Rect r, string text, GUIStyle style, int size)
    {
        if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) return size;

        // Width and height are truncated to whole pixels in the key.
        var key = text + "\u0001" + size + "\u0001" + (int)r.width + "\u0001" + (int)r.height
                + "\u0001" + (style.wordWrap ? 1 : 0) + (int)style.fontStyle;
        if (FitCache.TryGetValue(key, out var cached)) return cached;

        int fit = size;
        try
        {
            var gc = new GUIContent(text);
            // For example, size 20 stops at 11 and size 14 stops at 9. The last size tried is kept
            // even if it still overflows.
            for (int floor = Mathf.Max(9, (int)(size * 0.55f)); fit > floor; fit--)
            {
                style.fontSize = fit;
                bool ok;

                // Allows 2 px of slack beyond the area.
                if (!style.wordWrap) ok = style.CalcSize(gc).x <= r.width + 2f;
                else if (style.CalcHeight(gc, r.width) > r.height + 2f) continue;
                // wrapped text with spaces has fitted once its height fits; a single
                // word must also fit the width.
                else if (text.IndexOf(' ') >= 0) break;
                else ok = style.CalcSize(gc).x <= r.width + 2f;

                if (ok) break;
            }
        }
        catch { fit = size; }

        // The style is shared and cached, so its base size is put back.
        style.fontSize = size;
        if (FitCache.Count > 3000) FitCache.Clear();
        FitCache[key] = fit;
        return fit;
    }

    public static void Text(Rect r, string s, int size, Color c,
        TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
    {
        // TextAnchor values stay below 9, so anchor*4 plus the flags stays under 64 and keys never
        // overlap. For example, size 17, MiddleCenter, bold and wrapped gives 1107.
        var key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
        if (!Styles.TryGetValue(key, out var st) || st == null)
        {
            st = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = a,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                wordWrap = wrap,
            };
            Styles[key] = st;
        }

        st.normal.textColor = c;
        var text = s ?? "";
        st.fontSize = FitSize(r, text, st, size);
        GUI.Label(r, text, st);
        st.fontSize = size;
    }

    public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
    {
        var hover = enabled && Hover(r);

        // one shared look for every button: panel, thin edge and label colours from the theme.
        Fill(r, Schedule2.UiTheme.Button(enabled, selected, hover));
        Frame(r, Schedule2.UiTheme.Edge(enabled, hover), 1f);
        Text(r, label, size, Schedule2.UiTheme.Label(enabled, selected));
        // A disabled button never takes the click, so it stays available to other widgets.
        return enabled && Click(r);
    }
}
