using System;
using UnityEngine;
using InputSystem = UnityEngine.InputSystem;

namespace DP_VapeLab.ZenroLix;

/// <summary>
/// Keyboard and mouse reads through the legacy input layer. Once a legacy read throws,
/// every later read goes through the Input System instead.
/// </summary>
internal static class InputUtil
{
    /// <summary>
    /// This is a one-way switch: nothing clears it, so after one failure every read uses the Input
    /// System.
    /// </summary>
    private static bool _legacyBroken;
    /// <summary>While set, Down and Held report nothing.</summary>
    public static bool Suppressed;

    public static KeyCode Parse(string name, KeyCode fallback)
    {
        // Parsing trims and ignores case, so " r " gives KeyCode.R. A blank or unknown name gives
        // the fallback.
        return !string.IsNullOrWhiteSpace(name) && Enum.TryParse(name.Trim(), true, out KeyCode code) ? code : fallback;
    }

    public static bool Down(KeyCode key) => !Suppressed && RawDown(key);
    public static bool Held(KeyCode key) => !Suppressed && RawHeld(key);

    /// <summary>Reads the key even while input is suppressed.</summary>
    public static bool RawDown(KeyCode key)
    {
        if (!_legacyBroken)
        {
            // The read that throws falls through to the Input System within the same call.
            try { return Input.GetKeyDown(key); }
            catch { _legacyBroken = true; }
        }
        var control = Control(key);
        return control != null && control.wasPressedThisFrame;
    }

    public static bool RawHeld(KeyCode key)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetKey(key); }
            catch { _legacyBroken = true; }
        }
        var control = Control(key);
        return control != null && control.isPressed;
    }

    public static bool MouseDown(int button)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetMouseButtonDown(button); }
            catch { _legacyBroken = true; }
        }
        try
        {
            var mouse = InputSystem.Mouse.current;
            if (mouse == null) return false;
            // Any button other than 0 reads the right button, so 2 also reports right-click.
            return button == 0 ? mouse.leftButton.wasPressedThisFrame : mouse.rightButton.wasPressedThisFrame;
        }
        catch { return false; }
    }

    public static bool MouseHeld(int button)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetMouseButton(button); }
            catch { _legacyBroken = true; }
        }
        try
        {
            var mouse = InputSystem.Mouse.current;
            if (mouse == null) return false;
            return button == 0 ? mouse.leftButton.isPressed : mouse.rightButton.isPressed;
        }
        catch { return false; }
    }

    // The Input System names its keys "Digit1" and "Numpad5" where the old enum says "Alpha1"
    // and "Keypad5". Keys the system does not have read as not pressed.
    private static InputSystem.Controls.KeyControl Control(KeyCode key)
    {
        try
        {
            InputSystem.Keyboard keyboard = InputSystem.Keyboard.current;
            if (keyboard == null) return null;
            string name = key.ToString();
            // "Alpha1" becomes "Digit1", because Substring(5) drops "Alpha".
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            else if (name == "Return") name = "Enter";
            else if (name == "KeypadEnter") name = "NumpadEnter";
            else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);
            // The parse ignores case. A name with no Input System key returns null, which reads as
            // not pressed.
            return Enum.TryParse(name, true, out InputSystem.Key code) ? keyboard[code] : null;
        }
        catch { return null; }
    }
}
