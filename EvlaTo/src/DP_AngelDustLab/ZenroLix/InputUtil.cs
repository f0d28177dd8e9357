using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DP_AngelDustLab.ZenroLix;

// Input through UnityEngine's legacy Input class, falling back to the new input
// system's current devices once the legacy calls throw.
internal static class InputUtil
{
    /// <summary>
    /// Once set it stays set for the run. One throw from any legacy call moves all four reads to
    /// the new input system.
    /// </summary>
    private static bool _legacyBroken;

    // Set while a screen is open; Down and Held then read nothing.
    public static bool Suppressed;

    // Parses a key name from the config, case-insensitively; anything unrecognised
    // falls back to `fallback`.
    public static KeyCode Parse(string name, KeyCode fallback)
    {
        // Trims and ignores case, so " f1 " gives F1. Enum.TryParse also takes numbers, so "13"
        // gives the KeyCode of value 13.
        if (!string.IsNullOrWhiteSpace(name) && Enum.TryParse(name.Trim(), true, out KeyCode key))
        {
            return key;
        }

        return fallback;
    }

    /// <summary>
    /// Suppressed gates only these two; the mouse reads ignore it.
    /// </summary>
    public static bool Down(KeyCode key) => !Suppressed && RawDown(key);
    public static bool Held(KeyCode key) => !Suppressed && RawHeld(key);

    // The same reads, ignoring Suppressed.
    public static bool RawDown(KeyCode key)
    {
        if (!_legacyBroken)
        {
            try { return UnityEngine.Input.GetKeyDown(key); }
            catch { _legacyBroken = true; }
        }

        var control = Control(key);
        return control != null && control.wasPressedThisFrame;
    }

    public static bool RawHeld(KeyCode key)
    {
        if (!_legacyBroken)
        {
            try { return UnityEngine.Input.GetKey(key); }
            catch { _legacyBroken = true; }
        }

        var control = Control(key);
        return control != null && control.isPressed;
    }

    // GetMouseButton(0) is left, (1) is right; fallback reads the same mouse button controls.
    public static bool MouseDown(int button)
    {
        if (!_legacyBroken)
        {
            try { return UnityEngine.Input.GetMouseButtonDown(button); }
            catch { _legacyBroken = true; }
        }

        try
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                return false;
            }

            // Any button other than 0 reads the right button, so 2 also reports right.
            return button == 0 ? mouse.leftButton.wasPressedThisFrame : mouse.rightButton.wasPressedThisFrame;
        }
        catch { return false; }
    }

    public static bool MouseHeld(int button)
    {
        if (!_legacyBroken)
        {
            try { return UnityEngine.Input.GetMouseButton(button); }
            catch { _legacyBroken = true; }
        }

        try
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                return false;
            }

            return button == 0 ? mouse.leftButton.isPressed : mouse.rightButton.isPressed;
        }
        catch { return false; }
    }

    // The new input system's control for a legacy KeyCode, or null where there is none.
    private static KeyControl? Control(KeyCode key)
    {
        try
        {
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return null;
            }

            // Legacy names become Key names, e.g. Alpha1 to Digit1 and Keypad5 to Numpad5. Names
            // with no Key match, such as mouse codes, give null and read as not pressed.
            var name = key.ToString();
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            else if (name == "Return") name = "Enter";
            else if (name == "KeypadEnter") name = "NumpadEnter";
            else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);

            return Enum.TryParse(name, true, out Key k) ? keyboard[k] : null;
        }
        catch { return null; }
    }
}
