using UnityEngine;

namespace ZenroLix
{
    /// <summary>
    /// Keyboard and mouse input through the legacy Input class, with a fallback to the new Input System if the legacy input is unavailable. Down()/Held() report false while input is
    /// suppressed or while a text field elsewhere in the game is being edited.
    /// </summary>
    internal static class InputUtil
    {
        /// <summary>
        /// Once legacy Input throws, this stays set and all later reads use the new Input System
        /// for the session.
        /// </summary>
        private static bool _legacyBroken;

        /// <summary>While set, Down()/Held() report false.</summary>
        public static bool Suppressed;

        public static KeyCode Parse(string name, KeyCode fallback)
        {
            // Matching is trimmed and case-insensitive. Null, blank or unknown names give the
            // fallback.
            if (!string.IsNullOrWhiteSpace(name) && System.Enum.TryParse(name.Trim(), true, out KeyCode k)) return k;
            return fallback;
        }

        public static bool Down(KeyCode key) => !Suppressed && !TextBoxElsewhere() && RawDown(key);
        public static bool Held(KeyCode key) => !Suppressed && !TextBoxElsewhere() && RawHeld(key);

        /// <summary>True while a text field elsewhere is being edited: it leaves a frame-counter stamp in the AppDomain, which counts for two frames.</summary>
        private static bool TextBoxElsewhere()
        {
            // A stamp at frame 100 blocks input for frames 100 to 102. A missing or non-int stamp
            // counts as not editing.
            try { return System.AppDomain.CurrentDomain.GetData("EldeLio.TextBoxFrame") is int f && Time.frameCount - f <= 2; } catch { return false; }
        }

        /// <summary>Input that never defers to a text box or to suppression.</summary>
        public static bool RawDown(KeyCode key)
        {
            if (!_legacyBroken) { try { return Input.GetKeyDown(key); } catch { _legacyBroken = true; } }
            // A key with no new-system equivalent, or no keyboard, reads as not pressed.
            return Control(key)?.wasPressedThisFrame == true;
        }

        public static bool RawHeld(KeyCode key)
        {
            if (!_legacyBroken) { try { return Input.GetKey(key); } catch { _legacyBroken = true; } }
            return Control(key)?.isPressed == true;
        }

        public static bool MouseDown(int button)
        {
            if (!_legacyBroken) { try { return Input.GetMouseButtonDown(button); } catch { _legacyBroken = true; } }
            // Button 0 reads the left button; every other value reads the right button.
            try { var m = UnityEngine.InputSystem.Mouse.current; return m != null && (button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame); } catch { return false; }
        }

        public static bool MouseHeld(int button)
        {
            if (!_legacyBroken) { try { return Input.GetMouseButton(button); } catch { _legacyBroken = true; } }
            try { var m = UnityEngine.InputSystem.Mouse.current; return m != null && (button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed); } catch { return false; }
        }

        /// <summary>The same key on the new input system, mapping the names that differ between the two ("Alpha1" vs Digit1, "Return" vs Enter).</summary>
        private static UnityEngine.InputSystem.Controls.KeyControl Control(KeyCode key)
        {
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb == null) return null;
                string name = key.ToString();
                // For example, Alpha1 becomes Digit1 and Keypad5 becomes Numpad5.
                if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
                else if (name == "Return") name = "Enter";
                else if (name == "KeypadEnter") name = "NumpadEnter";
                else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);
                return System.Enum.TryParse(name, true, out UnityEngine.InputSystem.Key k) ? kb[k] : null;
            }
            catch { return null; }
        }
    }
}
