/*
 * Immediate-mode GUI helpers that draw fills, frames, fitted text and buttons with Unity's GUI,
 * with colours and shapes passing through UiTheme. Capture runs before drawing: it stores the
 * mouse position and latches a press that Click consumes, so one press activates at most one
 * button. Solid styles, text styles and fitted font sizes are cached in static dictionaries keyed
 * on their inputs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Schedule2;
using Object = UnityEngine.Object;

namespace DP_PreRollShop.ElleFen;

internal static class Ui
{
    private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();

    private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();

    private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();

    private static Vector2 _mouse;

    private static bool _click;

    private static int _clickFrame;

    /// <summary>
    /// The latch stays set for the press frame and the next one unless consumed, then clears; a new
    /// press restarts it.
    /// </summary>
    public static void Capture()
    {
        FrameShare.Mouse(out _mouse, out var down);
        if (down)
        {
            _click = true;
            _clickFrame = Time.frameCount;
        }
        else if (_click && Time.frameCount - _clickFrame > 1)
        {
            _click = false;
        }
    }

    public static bool Hover(Rect r)
    {
        return r.Contains(_mouse);
    }

    public static bool Click(Rect r)
    {
        if (!_click || !r.Contains(_mouse))
        {
            return false;
        }
        _click = false;
        return true;
    }

    /// <summary>
    /// Caches a style with a 2x2 background of c, keyed by colour rounded to 8 bits per channel and
    /// packed into one int. For example, opaque red becomes 255&lt;&lt;24 | 255. A style whose
    /// texture is gone is rebuilt, and past 600 entries all cached textures are destroyed and the
    /// cache starts over.
    /// </summary>
    private static GUIStyle SolidStyle(Color c)
    {
        var r = (int)(Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f);
        var g = (int)(Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f);
        var b = (int)(Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f);
        var a = (int)(Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f);
        var k = (r << 24) | (g << 16) | (b << 8) | a;
        GUIStyle s;
        if (Solid.TryGetValue(k, out s) && s != null && s.normal.background != null) return s;
        if (Solid.Count > 600)
        {
            foreach (var stale in Solid.Values)
                if (stale != null && stale.normal.background != null) Object.Destroy(stale.normal.background);
            Solid.Clear();
        }
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var col = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
        t.SetPixels32(new Color32[] { col, col, col, col });
        t.Apply();
        t.hideFlags = HideFlags.DontSave;
        s = new GUIStyle();
        s.normal.background = t;
        s.border = new RectOffset(0, 0, 0, 0);
        s.padding = new RectOffset(0, 0, 0, 0);
        s.margin = new RectOffset(0, 0, 0, 0);
        Solid[k] = s;
        return s;
    }

    public static void Fill(Rect r, Color c)
    {
        c = UiTheme.Panel(c, r);
        // Skips colours that are effectively invisible.
        if (c.a <= 0.003f) return;
        // When Rounded returns true it has drawn the fill itself.
        if (UiTheme.Rounded(r, c)) return;
        GUI.Label(r, "", SolidStyle(c));
    }

    /// <summary>
    /// Draws four strips of thickness t inside r. For a 100×40 rect with t = 2, that is two 100×2
    /// strips and two 2×40 strips that overlap at the corners.
    /// </summary>
    public static void Frame(Rect r, Color c, float t = 2f)
    {
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    /// <summary>
    /// Shrinks the font one step at a time from size down to max(9, 55% of size) until the text
    /// fits; for size 20 the floor is 11. When nothing fits, the floor is returned. Results are
    /// cached per text, size, rect, wrap and font style, and the style's size is restored
    /// afterwards.
    /// </summary>
    private static int FitSize(Rect r, string text, GUIStyle style, int size)
    {
        if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) return size;
        var key = text + "\u0001" + size + "\u0001" + (int)r.width + "\u0001" + (int)r.height + "\u0001" + (style.wordWrap ? 1 : 0) + ((int)style.fontStyle);
        if (FitCache.TryGetValue(key, out var hit)) return hit;
        var f = size;
        try
        {
            var m = new GUIContent(text);
            var floor = Math.Max(9, (int)(size * 0.55f));
            for (; f > floor; f--)
            {
                style.fontSize = f;
                // Unwrapped text must fit the width. Wrapped text must fit the height, and it must
                // also fit on one line when it has no space, so a single word is never broken.
                if (!style.wordWrap ? style.CalcSize(m).x <= r.width + 2f : style.CalcHeight(m, r.width) <= r.height + 2f && (text.IndexOf(' ') >= 0 || style.CalcSize(m).x <= r.width + 2f)) break;
            }
        }
        catch
        {
            f = size;
        }
        style.fontSize = size;
        if (FitCache.Count > 3000) FitCache.Clear();
        FitCache[key] = f;
        return f;
    }

    public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
    {
        // The anchor (0–8) times 4 plus two flag bits stays below 64, so keys for different sizes
        // never collide.
        var k = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
        if (!Styles.TryGetValue(k, out var style) || style == null)
        {
            style = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = a,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                wordWrap = wrap
            };
            Styles[k] = style;
        }
        // Colour is set on every call because the cached styles are shared across colours.
        style.normal.textColor = c;
        var t = s ?? "";
        style.fontSize = FitSize(r, t, style, size);
        GUI.Label(r, t, style);
        // Puts back the base size so the cached style is measured from it next time.
        style.fontSize = size;
    }

    public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
    {
        // Disabled buttons never show hover or report clicks.
        var h = enabled && Hover(r);
        var v = UiTheme.Button(enabled, selected, h);
        Fill(r, v);
        Frame(r, UiTheme.Edge(enabled, h), 1f);
        Text(r, label, size, UiTheme.Label(enabled, selected));
        return enabled && Click(r);
    }
}
