// Stand-in for Unity's immediate-mode GUI (GUI, GUISkin, GUIStyle, Event): the GUI state, skins and
// styles keep what is set on them; drawing paints nothing. The host runs OnGUI on a repaint event.
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    /// <summary>The GUI event being handled; null outside OnGUI.</summary>
    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin { name = "GameSkin" };
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    }
}
