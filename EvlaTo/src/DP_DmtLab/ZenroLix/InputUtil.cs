using System;
using UnityEngine;


namespace DP_DmtLab.ZenroLix;

/// <summary>One place for the mod's own keys, so that a text field can take them away while the player is typing.</summary>
internal static class InputUtil
{
    /// <summary>Set while a focused text field has the keyboard, so that the mod's keys do nothing while the player types.</summary>
    public static bool Suppressed;

    /// <summary>Set once the legacy input layer has thrown; the new input layer is read from then on.</summary>
    private static bool _legacyBroken;

    /// <summary>The key a name stands for, or the fallback when the name is empty or unknown.</summary>
    public static KeyCode Parse(string name, KeyCode fallback)
        => !string.IsNullOrWhiteSpace(name) && Enum.TryParse(name.Trim(), ignoreCase: true, out KeyCode k) ? k : fallback;

    /// <summary>
    /// Suppressed affects only Down and Held. RawDown and RawHeld read the key even while a text
    /// field has focus.
    /// </summary>
    public static bool Down(KeyCode key) => !Suppressed && RawDown(key);
    public static bool Held(KeyCode key) => !Suppressed && RawHeld(key);

    public static bool RawDown(KeyCode key)
    {
        // After the legacy layer throws once, it is never tried again this session; every read
        // then goes to the new layer.
        if (!_legacyBroken) try { return UnityEngine.Input.GetKeyDown(key); }
            catch { _legacyBroken = true; }
        var c = Control(key);
        // No keyboard, or a name the new layer lacks, reads as not pressed.
        return c != null && c.wasPressedThisFrame;
    }

    public static bool RawHeld(KeyCode key)
    {
        if (!_legacyBroken) try { return UnityEngine.Input.GetKey(key); }
            catch { _legacyBroken = true; }
        var c = Control(key);
        return c != null && c.isPressed;
    }

    /// <summary>0 left, 1 right.</summary>
    public static bool MouseDown(int button)
    {
        if (!_legacyBroken) try { return UnityEngine.Input.GetMouseButtonDown(button); }
            catch { _legacyBroken = true; }
        try
        {
            var m = UnityEngine.InputSystem.Mouse.current;
            if (m == null) return false;
            // On the new layer, any button other than 0 reads the right button.
            return button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame;
        }
        catch { return false; }
    }

    public static bool MouseHeld(int button)
    {
        if (!_legacyBroken) try { return UnityEngine.Input.GetMouseButton(button); }
            catch { _legacyBroken = true; }
        try
        {
            var m = UnityEngine.InputSystem.Mouse.current;
            if (m == null) return false;
            return button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed;
        }
        catch { return false; }
    }

    /// <summary>The keyboard key a <see cref="KeyCode"/> names, for reading it from the new input layer. The two layers do not spell a few of the
    /// keys the same way: a number is Alpha3 and Digit3, RETURN is Enter, and a numpad key is Keypad4 and Numpad4.</summary>
    private static UnityEngine.InputSystem.Controls.KeyControl Control(KeyCode key)
    {
        try
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return null;

            string name = key.ToString();
            // Substring(5) drops "Alpha", so Alpha3 becomes Digit3. Substring(6) drops "Keypad",
            // so Keypad4 becomes Numpad4.
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            else if (name == "Return") name = "Enter";
            else if (name == "KeypadEnter") name = "NumpadEnter";
            else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);

            // Names the new layer does not know give null, which callers treat as not pressed.
            return Enum.TryParse(name, ignoreCase: true, out UnityEngine.InputSystem.Key k) ? kb[k] : null;
        }
        catch { return null; }
    }
}
