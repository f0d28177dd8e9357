/*
 * IMGUI colour palette plus a rounded-rectangle painter. Panel swaps a large, opaque, near-black
 * grey for the theme's panel background. Button, Edge and Label pick colours from enabled,
 * selected and hover state. Rounded draws a box with 9-pixel-radius corners from one cached
 * texture, tinted by the given colour.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Schedule2;

static class UiTheme
{
    public static readonly Color Accent = new(0.96f, 0.74f, 0.27f, 1f);
    public static readonly Color PanelBg = new(0.055f, 0.06f, 0.075f, 0.95f);

    public static Color Panel(Color c, Rect r)
    {
        // Only large, mostly opaque panels are rethemed: alpha at least 0.7 and a size of at least
        // 120 by 44.
        if (c.a < 0.7f || r.width < 120f || r.height < 44f) return c;
        float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        // Only dark, near-grey colours qualify: brightest channel at most 0.125 and channel spread
        // at most 0.05.
        if (max > 0.125f || max - min > 0.05f) return c;
        // Lift rises linearly from 0 at max 0.04 to 0.04 at max 0.125. For example, max 0.0825
        // gives (0.0425/0.085)*0.04 = 0.02. Blue is raised 1.2 times as much, and alpha is at
        // least 0.9.
        float lift = Mathf.Clamp01((max - 0.04f) / 0.085f) * 0.04f;
        return new Color(PanelBg.r + lift, PanelBg.g + lift, PanelBg.b + lift * 1.2f, Mathf.Max(c.a, 0.9f));
    }

    public static Color Button(bool enabled, bool selected, bool hover)
    {
        if (!enabled) return new Color(0.11f, 0.115f, 0.13f, 0.88f);
        if (selected) return Accent;
        return hover ? new Color(0.21f, 0.23f, 0.29f, 0.98f) : new Color(0.13f, 0.14f, 0.18f, 0.97f);
    }

    public static Color Edge(bool enabled, bool hover)
    {
        if (!enabled) return new Color(1f, 1f, 1f, 0.05f);
        return hover ? new Color(Accent.r, Accent.g, Accent.b, 0.85f) : new Color(1f, 1f, 1f, 0.14f);
    }

    public static Color Label(bool enabled, bool selected)
    {
        return enabled ? (selected ? new Color(0.08f, 0.07f, 0.05f) : new Color(0.94f, 0.95f, 0.97f)) : new Color(0.48f, 0.5f, 0.55f);
    }

    static Texture2D _roundTex;
    static GUIStyle _round;

    public static bool Rounded(Rect r, Color c)
    {
        // Small or faint requests (under 28 by 18, or alpha under 0.5) return false without
        // drawing.
        if (r.width < 28f || r.height < 18f || c.a < 0.5f) return false;
        // Outside Repaint events nothing is drawn, but true is still returned.
        if (Event.current == null || Event.current.type != EventType.Repaint) return true;
        if (_round == null || _roundTex == null)
        {
            // The 32x32 white texture is built once. Each pixel's alpha comes from its distance to
            // the nearest corner circle of radius 9, with a half-pixel soft edge. Pixel (0,0) lies
            // about 12.0 from its corner centre and gets alpha 0. A pixel exactly 9 away gets 127,
            // and pixels away from the corners stay fully opaque.
            const int S = 32, RR = 9;
            // DontUnloadUnusedAsset keeps the cached texture from being freed when Unity unloads
            // unused assets.
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float dx = Mathf.Max(0f, Mathf.Max(RR - (x + 0.5f), x + 0.5f - (S - RR)));
                    float dy = Mathf.Max(0f, Mathf.Max(RR - (y + 0.5f), y + 0.5f - (S - RR)));
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    byte a = (byte)(Mathf.Clamp01(RR + 0.5f - d) * 255f);
                    px[y * S + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(new Il2CppStructArray<Color32>(px));
            tex.Apply();
            _roundTex = tex;
            _round = new GUIStyle();
            _round.normal.background = tex;
            // 11-pixel borders keep the curved corners unstretched while the middle stretches to
            // fit any rect.
            _round.border = new RectOffset(RR + 2, RR + 2, RR + 2, RR + 2);
            _round.padding = new RectOffset(0, 0, 0, 0);
            _round.margin = new RectOffset(0, 0, 0, 0);
        }
        var saved = GUI.color;
        // The tint is multiplied by the current GUI.color, so outer tints and fades still apply;
        // the previous colour is restored afterwards.
        GUI.color = new Color(c.r * saved.r, c.g * saved.g, c.b * saved.b, c.a * saved.a);
        _round.Draw(r, false, false, false, false);
        GUI.color = saved;
        return true;
    }
}
