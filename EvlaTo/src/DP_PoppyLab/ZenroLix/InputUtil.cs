using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DP_PoppyLab.ZenroLix
{
    /// <summary>
    /// Keyboard and mouse reads that try the legacy Input class first and, after
    /// its first throw, read the device through the Input System for good.
    /// </summary>
    internal static class InputUtil
    {
        /// <summary>
        /// One-way switch: after the legacy Input class throws once, it is not tried again for the
        /// rest of the process.
        /// </summary>
        private static bool _legacyBroken;

        /// <summary>Down and Held return false while this is set.</summary>
        public static bool Suppressed;

        public static KeyCode Parse(string name, KeyCode fallback)
        {
            // Trimmed and case-insensitive. Null, blank or unknown names give the fallback.
            return !string.IsNullOrWhiteSpace(name) && System.Enum.TryParse(name.Trim(), true, out KeyCode k) ? k : fallback;
        }

        public static bool Down(KeyCode key) { return !Suppressed && RawDown(key); }
        public static bool Held(KeyCode key) { return !Suppressed && RawHeld(key); }

        /// <summary>Press read that ignores Suppressed.</summary>
        public static bool RawDown(KeyCode key)
        {
            // A throw switches paths for good, and this same call falls through to the Input
            // System read.
            if (!_legacyBroken) { try { return Input.GetKeyDown(key); } catch { _legacyBroken = true; } }
            var k = Control(key);
            return k != null && k.wasPressedThisFrame;
        }

        /// <summary>Hold read that ignores Suppressed.</summary>
        public static bool RawHeld(KeyCode key)
        {
            if (!_legacyBroken) { try { return Input.GetKey(key); } catch { _legacyBroken = true; } }
            var k = Control(key);
            return k != null && k.isPressed;
        }

        public static bool MouseDown(int button)
        {
            if (!_legacyBroken) { try { return Input.GetMouseButtonDown(button); } catch { _legacyBroken = true; } }
            try
            {
                var m = Mouse.current;
                if (m == null) return false;
                return button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame;
            }
            catch { return false; }
        }

        public static bool MouseHeld(int button)
        {
            if (!_legacyBroken) { try { return Input.GetMouseButton(button); } catch { _legacyBroken = true; } }
            try
            {
                var m = Mouse.current;
                if (m == null) return false;
                return button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Unity's KeyCode and the Input System's Key differ in naming:
        /// KeyCode.Alpha1 is Key.Digit1, KeyCode.Return is Key.Enter, and the
        /// keypad entries are spelled differently too. Names that line up
        /// (Space, Tab, Escape, F-keys, letters) pass through unchanged.
        /// </summary>
        private static KeyControl Control(KeyCode key)
        {
            try
            {
                var kb = Keyboard.current;
                // With no keyboard, or no matching Key, the key reads as not pressed.
                if (kb == null) return null;
                string name = key.ToString();
                // Alpha1 becomes Digit1, Keypad5 becomes Numpad5, and Return becomes Enter. Other
                // names are tried as they are.
                if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
                else if (name == "Return") name = "Enter";
                else if (name == "KeypadEnter") name = "NumpadEnter";
                else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);
                return System.Enum.TryParse(name, true, out Key k) ? kb[k] : null;
            }
            catch { return null; }
        }
    }
}
