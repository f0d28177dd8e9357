using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace EvlaTo.ZenroLix;

/// <summary>
/// Key polling that reaches the player. Once a legacy read throws, each read is re-derived
/// from the Input System by name. Suppressed mutes Down and Held while another page has the keys.
/// </summary>
internal static class InputUtil
{
    /// <summary>
    /// One-way and shared: after any legacy read throws, every key and mouse read uses the Input
    /// System for the rest of the session.
    /// </summary>
    private static bool _legacyBroken;
    public static bool Suppressed;

    public static KeyCode Parse(string name, KeyCode fallback)
    {
        // Case and surrounding spaces are forgiven, so " leftalt " gives LeftAlt; empty, blank or
        // unknown names give the fallback.
        return !string.IsNullOrWhiteSpace(name) && Enum.TryParse(name.Trim(), true, out KeyCode k) ? k : fallback;
    }

    /// <summary>
    /// Suppressed mutes only these two; the Raw and Mouse reads ignore it.
    /// </summary>
    public static bool Down(KeyCode key) { return !Suppressed && RawDown(key); }
    public static bool Held(KeyCode key) { return !Suppressed && RawHeld(key); }

    // Reads for code that must react while Suppressed too.
    public static bool RawDown(KeyCode key)
    {
        if (!_legacyBroken) { try { return Input.GetKeyDown(key); } catch { _legacyBroken = true; } }
        var control = Control(key);
        // No keyboard, or a key with no Input System name, reads as not pressed.
        return control is not null && ((ButtonControl)control).wasPressedThisFrame;
    }

    public static bool RawHeld(KeyCode key)
    {
        if (!_legacyBroken) { try { return Input.GetKey(key); } catch { _legacyBroken = true; } }
        var control = Control(key);
        return control is not null && ((ButtonControl)control).isPressed;
    }

    // Mouse reads translated to InputSystem with the same caveat as RawDown.
    public static bool MouseDown(int button)
    {
        if (!_legacyBroken) { try { return Input.GetMouseButtonDown(button); } catch { _legacyBroken = true; } }
        try
        {
            var mouse = Mouse.current;
            if (mouse is null) return false;
            // Any button other than 0 reads the right button.
            return button == 0 ? mouse.leftButton.wasPressedThisFrame : mouse.rightButton.wasPressedThisFrame;
        }
        catch { return false; }
    }

    public static bool MouseHeld(int button)
    {
        if (!_legacyBroken) { try { return Input.GetMouseButton(button); } catch { _legacyBroken = true; } }
        try
        {
            var mouse = Mouse.current;
            if (mouse is null) return false;
            return button == 0 ? mouse.leftButton.isPressed : mouse.rightButton.isPressed;
        }
        catch { return false; }
    }

    private static KeyControl Control(KeyCode key)
    {
        try
        {
            var keyboard = Keyboard.current;
            if (keyboard is null) return null;
            var name = key.ToString();
            // InputSystem spells digits, enter and keypad differently to KeyCode
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            else if (name == "Return") name = "Enter";
            else if (name == "KeypadEnter") name = "NumpadEnter";
            else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);
            return Enum.TryParse(name, true, out Key k) ? keyboard[k] : null;
        }
        catch { return null; }
    }
}
