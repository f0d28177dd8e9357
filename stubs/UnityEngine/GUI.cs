// Stand-in for Unity's immediate-mode GUI and the cursor. Styles keep what is set on them; drawing
// draws nothing, and text measures as empty (zero size).
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum CursorLockMode { None, Locked, Confined }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>The GUI event being handled; the host runs OnGUI as the repaint pass.</summary>
    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        /// <summary>
        /// Unity's Use turns the event's type into Used; here it becomes Layout, since this
        /// EventType has no Used.
        /// </summary>
        public void Use() => type = EventType.Layout;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIContent
    {
        /// <summary>
        /// The text is dropped here, whereas Unity's GUIContent keeps it in its text property.
        /// </summary>
        public GUIContent(string text) { }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal.background = other.normal.background; normal.textColor = other.normal.textColor;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; border = other.border; padding = other.padding; margin = other.margin; clipping = other.clipping;
        }
        public GUIStyleState normal { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public int clipping { get; set; }
        public Vector2 CalcSize(GUIContent content) => Vector2.zero;
        public float CalcHeight(GUIContent content, float width) => 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public sealed class GUISkin
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new() { wordWrap = true };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
    }
}
