// Stand-in for Unity's input: the legacy Input class and the Input System package
// (UnityEngine.InputSystem) with one keyboard and one mouse attached. A key or mouse button
// (Mouse0, Mouse1, ...) reads up unless the host presses it for a frame or holds it down; the
// pointer sits where the host puts it (a screen point, y up from the bottom), and the mouse's
// delta is how far it was moved since the last frame. Both input paths read the same keys.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
        KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327,
    }

    public static class Input
    {
        /// <summary>Keys pressed this frame and keys held down; the host fills them.</summary>
        internal static readonly HashSet<KeyCode> Pressed = new(), Held = new();
        /// <summary>How far the host moved the pointer since the last frame.</summary>
        internal static Vector2 Moved;

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetKey(KeyCode key) => Pressed.Contains(key) || Held.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => false;
        public static string inputString => "";
        public static Vector3 mousePosition { get; internal set; }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice
    {
    }

    /// <summary>The keyboard: each key reads the legacy key of the same name (Digit1 is Alpha1,
    /// Enter is Return, Numpad5 is Keypad5, LeftCtrl is LeftControl); anyKey reads every key but
    /// the mouse buttons.</summary>
    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new();
        public Controls.ButtonControl anyKey { get; } = new(k => k != KeyCode.None && k < KeyCode.Mouse0);
        public Controls.KeyControl this[Key key] => new(KeyCodeOf(key));

        static KeyCode KeyCodeOf(Key key)
        {
            string n = key == Key.Enter ? "Return" : key.ToString();
            if (n.StartsWith("Digit")) n = "Alpha" + n.Substring(5);
            else if (n.StartsWith("Numpad")) n = "Keypad" + n.Substring(6);
            else if (n.EndsWith("Ctrl")) n = n.Substring(0, n.Length - 4) + "Control";
            return Enum.TryParse(n, true, out KeyCode k) ? k : KeyCode.None;
        }
    }

    /// <summary>The mouse: its buttons are Mouse0 and Mouse1, its position the pointer.</summary>
    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new();
        public Controls.Vector2Control position { get; } = new(() => Input.mousePosition);
        public Controls.ButtonControl leftButton { get; } = new(k => k == KeyCode.Mouse0);
        public Controls.ButtonControl rightButton { get; } = new(k => k == KeyCode.Mouse1);
        public Controls.Vector2Control delta { get; } = new(() => Input.Moved);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button that reads the keys it is given, as the host presses and holds them.</summary>
    public class ButtonControl
    {
        readonly Func<KeyCode, bool> _reads;
        internal ButtonControl(Func<KeyCode, bool> reads) { _reads = reads; }
        public bool isPressed => Input.Pressed.Any(_reads) || Input.Held.Any(_reads);
        public bool wasPressedThisFrame => Input.Pressed.Any(_reads);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key) : base(k => k == key && key != KeyCode.None) { }
    }

    public class Vector2Control
    {
        readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) { _read = read; }
        public Vector2 ReadValue() => _read();
    }
}
