/*
 * Immediate-mode GUI helpers for drawing filled boxes, outlines, fitted text and buttons. Capture
 * reads the mouse position and click from FrameShare into shared state, and Click consumes that
 * click, so Capture has to run before buttons are tested. Fill draws a flat colour through cached
 * 2×2 texture styles unless UiTheme draws a rounded shape itself. Text reuses label styles keyed
 * by their settings and shrinks the font until the text fits, remembering each result.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Schedule2;
using UnityEngine;
using Cursor = UnityEngine.Cursor;
using CursorLockMode = UnityEngine.CursorLockMode;

namespace EvlaTo.ElleFen;

internal static class Ui
{
    private static Vector2 _mouse;
    private static bool _click;
    private static int _clickFrame;

    private static readonly Dictionary<int, GUIStyle> Styles = new();
    private static readonly Dictionary<int, GUIStyle> Solid = new();
    private static readonly Dictionary<string, int> FitCache = new();

    public static void Capture()
    {
        FrameShare.Mouse(out _mouse, out var click);
        if (click)
        {
            _click = true;
            // The frame is stored so the expiry check below can drop the click: set on frame 100,
            // it is kept on 101 and dropped on 102.
            _clickFrame = Time.frameCount;
            return;
        }
        // A click no button took is dropped after a frame, so it does not fire a button later.
        if (_click && Time.frameCount - _clickFrame > 1) { _click = false; }
    }

    public static bool Hover(Rect r) => r.Contains(_mouse);

    public static bool Click(Rect r)
    {
        if (!_click || !r.Contains(_mouse)) { return false; }
        // Clearing the flag lets one click fire at most one button.
        _click = false;
        return true;
    }

    private static GUIStyle SolidStyle(Color c)
    {
        // Key by the clamped, rounded 8-bit channels, so colours that look the same share one style.
        static int Ch(float x) => (int)(Math.Clamp(x, 0f, 1f) * 255f + 0.5f);
        // Example: a red channel of 0.5 becomes (int)(127.5 + 0.5) = 128 in the top byte.
        int key = ((Ch(c.r) << 24) | (Ch(c.g) << 16) | (Ch(c.b) << 8) | Ch(c.a));
        // A cached style whose texture has been destroyed is rebuilt rather than reused.
        if (Solid.TryGetValue(key, out var cached) && cached != null && cached.normal.background != null) { return cached; }
        if (Solid.Count > 600)
        {
            // Too many colours: free their textures and start over
            foreach (var dead in Solid.Values)
            {
                if (dead != null && dead.normal.background != null) { UnityEngine.Object.Destroy(dead.normal.background); }
            }
            Solid.Clear();
        }
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var px = new Color32((byte)Ch(c.r), (byte)Ch(c.g), (byte)Ch(c.b), (byte)Ch(c.a));
        t.SetPixels32(new Il2CppStructArray<Color32>(new[] { px, px, px, px }));
        t.Apply();
        // This keeps the texture from being unloaded as unused; only the 600-entry purge above
        // destroys it.
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var s = new GUIStyle { normal = { background = t }, border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
        Solid[key] = s;
        return s;
    }

    /// <summary>
    /// UiTheme.Panel may change the colour first. Fills that are almost fully transparent are
    /// skipped, and a solid label is drawn only when Rounded did not draw the shape.
    /// </summary>
    public static void Fill(Rect r, Color c) { c = UiTheme.Panel(c, r); if (c.a <= 0.003f) { return; } if (!UiTheme.Rounded(r, c)) GUI.Label(r, "", SolidStyle(c)); }

    public static void Frame(Rect r, Color c, float t = 2f)
    {
        // Each edge is a strip t wide; at the corners the strips overlap and are painted twice.
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    // The largest font size, down to a floor, at which the text fits the box.
    private static int FitSize(Rect r, string text, GUIStyle style, int size)
    {
        // Empty text, boxes of 4 px or less, and sizes of 9 or below keep the requested size.
        if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) { return size; }
        // The same box is measured every frame: cache the outcome per distinct input.
        string key = text + "\x1" + size + "\x1" + (int)r.width + "\x1" + (int)r.height + "\x1" + (style.wordWrap ? 1 : 0) + (int)style.fontStyle;
        if (FitCache.TryGetValue(key, out var memo)) { return memo; }
        int fit = size;
        try
        {
            var gc = new GUIContent(text);
            // Example: size 20 gives a floor of max(9, 11) = 11, so sizes 20 down to 12 are tried;
            // if none fits, fit ends at 11.
            int floor = Math.Max(9, (int)(size * 0.55f));
            for (int step = size; step > floor; step--)
            {
                style.fontSize = step;
                bool fits = style.wordWrap
                    ? style.CalcHeight(gc, r.width) <= r.height + 2f && (text.IndexOf(' ') < 0 || style.CalcSize(gc).x <= r.width + 2f)
                    : style.CalcSize(gc).x <= r.width + 2f;
                if (fits) { break; }
                fit = step - 1;
            }
        }
        catch { fit = size; }
        // The style is shared with Text, so its base size is put back after measuring.
        style.fontSize = size;
        // Once more than 3000 results are stored, the whole cache is dropped rather than pruned.
        if (FitCache.Count > 3000) { FitCache.Clear(); }
        FitCache[key] = fit;
        return fit;
    }

    public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
    {
        // Pack the style inputs into one int key.
        int key = (size << 6) | ((int)a << 2) | (bold ? 2 : 0) | (wrap ? 1 : 0);
        if (!Styles.TryGetValue(key, out var st) || st == null)
        {
            st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
            Styles[key] = st;
        }
        // The style is shared: set colour and fitted size for this draw, then restore the size.
        st.normal.textColor = c;
        string text = s ?? "";
        st.fontSize = FitSize(r, text, st, size);
        GUI.Label(r, text, st);
        st.fontSize = size;
    }

    public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
    {
        bool hover = enabled && Hover(r);
        Color fill = UiTheme.Button(enabled, selected, hover);
        Fill(r, fill);
        Frame(r, UiTheme.Edge(enabled, hover), 1f);
        Text(r, label, size, UiTheme.Label(enabled, selected));
        // The short-circuit skips Click when the button is disabled, so a click over it is not
        // consumed and stays available to other buttons.
        return enabled && Click(r);
    }
}
