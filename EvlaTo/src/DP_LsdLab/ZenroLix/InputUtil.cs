using System;
using UnityEngine;

namespace DP_LsdLab.ZenroLix
{
    // Reads keys and mouse through the legacy input calls, and falls back to the new
    // Input System once those start failing.
    internal static class InputUtil
    {
        /// <summary>
        /// Once any legacy call throws, all reads use the new Input System for the rest of the
        /// session. The flag is never cleared.
        /// </summary>
        private static bool _legacyBroken;

        // set while a dialogue or menu is taking keystrokes; Down and Held then report nothing,
        // the raw reads stay live
        public static bool Suppressed;

        /// <summary>
        /// Names are trimmed and matched ignoring case, so " return " gives KeyCode.Return. A blank
        /// or unknown name gives the fallback.
        /// </summary>
        public static KeyCode Parse(string name, KeyCode fallback)
        {
            return !string.IsNullOrWhiteSpace(name) &&
                   Enum.TryParse(name.Trim(), true, out KeyCode k) ? k : fallback;
        }

        public static bool Down(KeyCode key) => !Suppressed && RawDown(key);
        public static bool Held(KeyCode key) => !Suppressed && RawHeld(key);

        // Escape is the host's own key and must still land while a chat or timer box is up
        public static bool RawDown(KeyCode key)
        {
            if (!_legacyBroken)
                try { return Input.GetKeyDown(key); } catch { _legacyBroken = true; }
            // A null control means there is no keyboard or no matching key, and it reads as not
            // pressed.
            return Control(key)?.wasPressedThisFrame ?? false;
        }

        public static bool RawHeld(KeyCode key)
        {
            if (!_legacyBroken)
                try { return Input.GetKey(key); } catch { _legacyBroken = true; }
            return Control(key)?.isPressed ?? false;
        }

        public static bool MouseDown(int button)
        {
            if (!_legacyBroken) try { return Input.GetMouseButtonDown(button); } catch { _legacyBroken = true; }
            try
            {
                var m = UnityEngine.InputSystem.Mouse.current;
                // Only 0 means the left button; any other number reads the right one.
                return m != null && (button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame);
            }
            catch { return false; }
        }

        public static bool MouseHeld(int button)
        {
            if (!_legacyBroken) try { return Input.GetMouseButton(button); } catch { _legacyBroken = true; }
            try
            {
                var m = UnityEngine.InputSystem.Mouse.current;
                return m != null && (button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed);
            }
            catch { return false; }
        }

        // KeyCode shares its names with the new system's Key enum for most keys;
        // the stragglers (Alpha1..0, Return, KeypadEnter, Keypad1..0) are renamed.
        private static UnityEngine.InputSystem.Controls.KeyControl Control(KeyCode key)
        {
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb == null) return null;
                string n = key.ToString();
                // Alpha1 becomes Digit1. KeypadEnter is tested before the Keypad prefix, or it
                // would turn into NumpadEnter's wrong form, Numpad + Enter.
                if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
                else if (n == "Return") n = "Enter";
                else if (n == "KeypadEnter") n = "NumpadEnter";
                else if (n.StartsWith("Keypad")) n = "Numpad" + n.Substring(6);
                // A name with no match in Key gives null instead of throwing.
                if (!Enum.TryParse(n, true, out UnityEngine.InputSystem.Key k)) return null;
                return kb[k];
            }
            catch { return null; }
        }
    }
}
