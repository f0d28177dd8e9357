using System;
using UnityEngine;
using UI = UnityEngine.InputSystem;

namespace DP_PreRollShop.ZenroLix;
/// <summary>
/// Key checks that survive both input systems.
///
/// If the old call fails once this drops to polling the hardware and never calls it again.
///
/// KeyCode and Key mostly share names; the numbers (Alpha0..9) and a few words do not, so
/// those are translated.
/// </summary>
static class InputUtil {
    /// <summary>
    /// This is static and never cleared. After the first exception, no key or mouse check uses the
    /// legacy Input again for the rest of the process.
    /// </summary>
    static bool _legacyBroken;

    /// <summary>
    /// Case and surrounding spaces are ignored. Null, blank or unknown names give the fallback,
    /// while a numeric string like "13" parses as that enum value.
    /// </summary>
    public static KeyCode Parse(string name, KeyCode fallback) {
        return !string.IsNullOrWhiteSpace(name) && Enum.TryParse(name.Trim(), true, out KeyCode k) ? k : fallback;
    }

    /// <summary>While set, Down and Held report no keys.</summary>
    public static bool Suppressed;

    /// <summary>
    /// The Raw versions ignore Suppressed.
    /// </summary>
    public static bool Down(KeyCode key) => Suppressed ? false : RawDown(key);
    public static bool Held(KeyCode key) => Suppressed ? false : RawHeld(key);
    public static bool RawDown(KeyCode key) {
        if (!_legacyBroken) {
            try { return Input.GetKeyDown(key); }
            catch { _legacyBroken = true; }
        }
        // This is also reached on the very call whose legacy check threw.
        var control = Control(key);
        return control != null && control.wasPressedThisFrame;
    }

    public static bool RawHeld(KeyCode key) {
        if (!_legacyBroken) {
            try { return Input.GetKey(key); }
            catch { _legacyBroken = true; }
        }
        var control = Control(key);
        return control != null && control.isPressed;
    }

    /// <summary>0 is the left button, 1 the right.</summary>
    public static bool MouseDown(int button) {
        if (!_legacyBroken) {
            try { return Input.GetMouseButtonDown(button); }
            catch { _legacyBroken = true; }
        }
        try {
            var m = UI.Mouse.current;
            if (m == null) return false;
            return button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame;
        } catch { return false; }
    }

    public static bool MouseHeld(int button) {
        if (!_legacyBroken) {
            try { return Input.GetMouseButton(button); }
            catch { _legacyBroken = true; }
        }
        try {
            var m = UI.Mouse.current;
            if (m == null) return false;
            return button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed;
        } catch { return false; }
    }

    static UI.Controls.KeyControl Control(KeyCode key) {
        try {
            var kb = UI.Keyboard.current;
            if (kb == null) return null;
            string name = key.ToString();
            // Alpha5 becomes Digit5, Return becomes Enter and Keypad7 becomes Numpad7. KeypadEnter
            // has to be checked before the general Keypad prefix.
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            else if (name == "Return") name = "Enter";
            else if (name == "KeypadEnter") name = "NumpadEnter";
            else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);
            // A name with no matching Key gives null, which every caller reads as not pressed.
            return Enum.TryParse(name, true, out UI.Key k) ? kb[k] : null;
        } catch { return null; }
    }
}
