/*
 * Builds themed UI pieces. S2Ui makes a uGUI button whose bold, centred label stretches over it.
 * UiTheme supplies colours for IMGUI panels, buttons, edges and labels. It also draws a rounded
 * box from a 32 by 32 texture that is built on the first repaint and reused.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Schedule2;

internal static class S2Ui {
    static Font _font;

    internal static (GameObject, Button, Text) ButtonWithLabel(string name, string label, Transform parent, Color bgColor, float Width, float Height) {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>().sizeDelta = new Vector2(Width, Height);
        var img = go.AddComponent<Image>();
        img.color = bgColor;
        var btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        var lo = new GameObject("Label");
        lo.transform.SetParent(go.transform, false);
        var rt = lo.AddComponent<RectTransform>();
        // Anchors at 0 and 1 with zero offsets make the label fill the button at any size.
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        var txt = lo.AddComponent<Text>();
        txt.text = label;
        txt.alignment = TextAnchor.MiddleCenter;
        txt.fontSize = 16;
        txt.fontStyle = FontStyle.Bold;
        txt.color = Color.white;
        // The built-in font is loaded once and shared by all labels.
        if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        txt.font = _font;
        return (go, btn, txt);
    }
}

internal static class UiTheme {
    static Texture2D _roundTex;
    static GUIStyle _round;

    public static readonly Color PanelBg = new Color(0.055f, 0.06f, 0.075f, 0.95f);
    public static readonly Color Accent = new Color(0.96f, 0.74f, 0.27f, 1f);

    // Large, near-black, opaque panels get the theme background; everything else stays.
    public static Color Panel(Color c, Rect r) {
        // Translucent or small rects keep their colour; for example, a rect 100 wide or a colour
        // with alpha 0.5 comes back unchanged.
        if (c.a < 0.7f || r.width < 120f || r.height < 44f) return c;
        float hi = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        float lo = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        // Only dark, nearly grey colours are replaced: the brightest channel must be at most
        // 0.125, and all channels must lie within 0.05 of each other.
        if (hi > 0.125f || hi - lo > 0.05f) return c;
        // Brighter inputs get more lift. For example, hi 0.0825 gives (0.0425 / 0.085) × 0.04 =
        // 0.02 added to red and green, 0.024 added to blue, and alpha raised to at least 0.9.
        float lift = Mathf.Clamp01((hi - 0.04f) / 0.085f) * 0.04f;
        return new Color(PanelBg.r + lift, PanelBg.g + lift, PanelBg.b + lift * 1.2f, Mathf.Max(c.a, 0.9f));
    }

    public static Color Button(bool enabled, bool selected, bool hover) {
        if (!enabled) return new Color(0.11f, 0.115f, 0.13f, 0.88f);
        // Disabled takes precedence over selected, and selected over hover.
        if (selected) return Accent;
        return hover ? new Color(0.21f, 0.23f, 0.29f, 0.98f) : new Color(0.13f, 0.14f, 0.18f, 0.97f);
    }

    public static Color Edge(bool enabled, bool hover) {
        if (!enabled) return new Color(1f, 1f, 1f, 0.05f);
        return hover ? new Color(Accent.r, Accent.g, Accent.b, 0.85f) : new Color(1f, 1f, 1f, 0.14f);
    }

    public static Color Label(bool enabled, bool selected) {
        if (!enabled) return new Color(0.48f, 0.5f, 0.55f);
        return selected ? new Color(0.08f, 0.07f, 0.05f) : new Color(0.94f, 0.95f, 0.97f);
    }

    // Draws a rounded box; false when the rect or colour is too small or faint for it.
    public static bool Rounded(Rect r, Color c) {
        if (r.width < 28f || r.height < 18f || c.a < 0.5f) return false;
        // Outside a repaint event it reports true without drawing, so callers get the same answer
        // in every event pass.
        if (Event.current == null || Event.current.type != EventType.Repaint) return true;
        if (_round == null || _roundTex == null) {
            _roundTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++) {
                    // Distance is measured from the inner square between 9 and 23. Pixels within
                    // 8.5 are opaque, and alpha fades to zero at 9.5, which gives soft rounded
                    // corners.
                    float dx = Mathf.Max(0f, Mathf.Max(9f - (x + 0.5f), x + 0.5f - 23f));
                    float dy = Mathf.Max(0f, Mathf.Max(9f - (y + 0.5f), y + 0.5f - 23f));
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(9.5f - dist) * 255f));
                }
            _roundTex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(px));
            _roundTex.Apply();
            _round = new GUIStyle();
            _round.normal.background = _roundTex;
            // Borders of 11 pixels are kept unstretched when the texture is scaled to the rect, so
            // the corners stay round.
            _round.border = new RectOffset(11, 11, 11, 11);
            _round.padding = new RectOffset(0, 0, 0, 0);
            _round.margin = new RectOffset(0, 0, 0, 0);
        }
        var was = GUI.color;
        // The tint is multiplied into the current GUI.color, which is restored afterwards so later
        // drawing is unaffected.
        GUI.color = new Color(c.r * was.r, c.g * was.g, c.b * was.b, c.a * was.a);
        _round.Draw(r, false, false, false, false);
        GUI.color = was;
        return true;
    }
}
