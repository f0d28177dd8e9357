/*
 * Reads keys and mouse buttons through the legacy Input API until it throws, then switches for the
 * rest of the process to the new input system's Keyboard and Mouse devices. Down and Held add a
 * global suppression flag over the raw reads, and Parse turns a configured key name into a
 * KeyCode.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DP_PillPress.ZenroLix;

// Input.GetKeyDown can throw once the runtime is switched to the new input system, so reads
// are wrapped and fall back to the new input system.
internal static class InputUtil
{
    /// <summary>
    /// Once any legacy read throws, this stays true, and every later read goes straight to the new
    /// input system.
    /// </summary>
    static bool _legacyBroken;

    // while true, Down() and Held() read false; RawDown() and RawHeld() ignore this flag.
    public static bool Suppressed;

    public static KeyCode Parse(string name, KeyCode fallback)
    {
        // Trims and ignores case, e.g. " f5 " gives F5; null, blank or unknown names give the
        // fallback.
        if (!string.IsNullOrWhiteSpace(name) && Enum.TryParse(name.Trim(), true, out KeyCode k)) return k;
        return fallback;
    }

    public static bool Down(KeyCode key) => !Suppressed && RawDown(key);
    public static bool Held(KeyCode key) => !Suppressed && RawHeld(key);

    public static bool RawDown(KeyCode key)
    {
        if (!_legacyBroken)
        {
            // The read that throws falls through to the new input system, so the caller still gets
            // a value that frame.
            try { return Input.GetKeyDown(key); } catch { _legacyBroken = true; }
        }
        var c = Control(key);
        return c != null && c.wasPressedThisFrame;
    }

    public static bool RawHeld(KeyCode key)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetKey(key); } catch { _legacyBroken = true; }
        }
        var c = Control(key);
        return c != null && c.isPressed;
    }

    public static bool MouseDown(int button)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetMouseButtonDown(button); } catch { _legacyBroken = true; }
        }
        try
        {
            var m = Mouse.current;
            if (m == null) return false;
            // Any button other than 0 reads the right button.
            return button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame;
        }
        catch { return false; }
    }

    public static bool MouseHeld(int button)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetMouseButton(button); } catch { _legacyBroken = true; }
        }
        try
        {
            var m = Mouse.current;
            if (m == null) return false;
            return button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed;
        }
        catch { return false; }
    }

    static KeyControl Control(KeyCode key)
    {
        try
        {
            var kb = Keyboard.current;
            if (kb == null) return null;
            var name = key.ToString();
            // Turns KeyCode names into Key names, e.g. Alpha1 to Digit1, Return to Enter, Keypad5
            // to Numpad5. A name with no Key match gives null, which the callers read as not
            // pressed.
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            else if (name == "Return") name = "Enter";
            else if (name == "KeypadEnter") name = "NumpadEnter";
            else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);
            if (!Enum.TryParse(name, true, out Key k)) return null;
            return kb[k];
        }
        catch { return null; }
    }
}
