// Stand-in for S1API's UI builders (S1API.UI): plain uGUI objects under a parent.
using UnityEngine;
using UnityEngine.UI;

namespace S1API.UI
{
    public static class UIFactory
    {
        /// <summary>A text object named name under parent.</summary>
        public static Text Text(string name, string text, Transform parent, int size, TextAnchor anchor, FontStyle style)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.text = text; t.fontSize = size; t.alignment = anchor; t.fontStyle = style;
            return t;
        }

        /// <summary>A button of the given colour and size with a text label as its child.</summary>
        public static (GameObject, Button, Text) ButtonWithLabel(string name, string label, Transform parent, Color color, float width, float height)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            go.AddComponent<Image>().color = color;
            var b = go.AddComponent<Button>();
            var t = Text("Label", label, go.transform, 14, TextAnchor.MiddleCenter, FontStyle.Normal);
            return (go, b, t);
        }
    }
}
