/*
 * Builds a uGUI button: a sized RectTransform with a coloured Image as its target graphic, and a
 * child Text label that is centred, white, bold and size 16.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Schedule2;

static class S2Ui
{
    static Font _font;

    internal static (GameObject Root, Button Btn, Text Lbl) ButtonWithLabel(string name, string label, Transform parent, Color bgColor, float Width, float Height)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>().sizeDelta = new Vector2(Width, Height);
        var img = go.AddComponent<Image>(); img.color = bgColor;
        var btn = go.AddComponent<Button>(); btn.targetGraphic = img;
        var tgo = new GameObject("Label"); tgo.transform.SetParent(go.transform, false);
        var rt = tgo.AddComponent<RectTransform>();
        // Full anchors with zero offsets make the label fill and track the button's rect.
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        var text = tgo.AddComponent<Text>(); text.text = label; text.alignment = TextAnchor.MiddleCenter; text.fontSize = 16; text.fontStyle = FontStyle.Bold;
        text.color = Color.white;
        // The built-in Arial font is loaded once and reused for every later label.
        if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        text.font = _font;
        return (go, btn, text);
    }
}
