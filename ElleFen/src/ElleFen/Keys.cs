/*
 * Reads keyboard and mouse through Unity's legacy Input class while it works, and through the
 * Input System package after its first failure. One process-wide flag decides the path for every
 * reader. Down and Held add the Suppressed gate on top of RawDown and RawHeld, while the mouse and
 * text readers are never gated. Control maps a legacy KeyCode name to the Input System's Key name,
 * so both paths take the same KeyCode arguments.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ElleFen;

/// <summary>
/// Key reads that survive the legacy input module failing: the first exception from the legacy
/// 'Input' class disables that path for good, and reads go through Unity.InputSystem from then on.
/// </summary>
internal static class Keys
{
    /// <summary>
    /// Never cleared once set, so after one legacy failure in any method, every later read skips
    /// Input.
    /// </summary>
    private static bool _legacyBroken;

    /// <summary>
    /// Mutes only Down and Held; RawDown, RawHeld, MouseDown and Typed ignore it.
    /// </summary>
    public static bool Suppressed;

    /// <summary>KeyCode by name (case-insensitive), or the fallback when empty or unknown.</summary>
    public static KeyCode Parse(string name, KeyCode fallback)
    {
        // Trims and ignores case, so " f5 " gives KeyCode.F5; a name matching no KeyCode returns
        // fallback.
        if (string.IsNullOrWhiteSpace(name) || !Enum.TryParse(name.Trim(), true, out KeyCode k)) return fallback;
        return k;
    }

    public static bool Down(KeyCode key)
        => !Suppressed && RawDown(key);

    public static bool Held(KeyCode key)
        => !Suppressed && RawHeld(key);

    /// <summary>Raw reads with no suppression gate.</summary>
    public static bool RawDown(KeyCode key)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetKeyDown(key); }
            catch { _legacyBroken = true; } // legacy Input failed: use the input system from now on
        }
        // A key that Control cannot map, or a missing keyboard, reads as not pressed.
        var k = Control(key);
        return k != null && k.wasPressedThisFrame;
    }

    public static bool RawHeld(KeyCode key)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetKey(key); }
            catch { _legacyBroken = true; }
        }
        var k = Control(key);
        return k != null && k.isPressed;
    }

    /// <summary>Mouse buttons, same fallback. 0 = left, otherwise right, as Input.GetMouseButtonDown.</summary>
    public static bool MouseDown(int button)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetMouseButtonDown(button); }
            catch { _legacyBroken = true; }
        }
        try
        {
            var m = Mouse.current;
            // Any button other than 0, including 2, reads the right button.
            return m != null && (button == 0 ? m.leftButton.wasPressedThisFrame
                                             : m.rightButton.wasPressedThisFrame);
        }
        catch { return false; }
    }

    /// <summary>
    /// Typed text (a-z, 0-9, space, backspace, '-', "'", '.') for a name field - replaces
    /// Input.inputString. Shift gives upper-case letters and the shifted digit symbols.
    /// </summary>
    public static string Typed(bool shift)
    {
        if (!_legacyBroken)
        {
            // The legacy string already holds this frame's typed characters, so shift is ignored
            // on this path.
            try { return Input.inputString ?? ""; }
            catch { _legacyBroken = true; }
        }
        var sb = new StringBuilder();
        // KeyCode.A to Z are consecutive, so 'c' maps to KeyCode.A + 2, which is KeyCode.C.
        // Letters pressed in the same frame come out in alphabetical order, not typing order.
        for (char c = 'a'; c <= 'z'; c++)
            if (RawDown((KeyCode)((int)KeyCode.A + (c - 'a'))))
                sb.Append(shift ? char.ToUpperInvariant(c) : c);
        // Indexed by digit: with shift, Alpha1 gives shifted[1], which is '!', and Alpha0 gives
        // ')'.
        const string shifted = ")!@#$%^&*(";
        for (int d = 0; d <= 9; d++)
            if (RawDown((KeyCode)((int)KeyCode.Alpha0 + d)))
                sb.Append(shift ? shifted[d] : (char)('0' + d));
        if (RawDown(KeyCode.Space)) sb.Append(' ');
        if (RawDown(KeyCode.Minus)) sb.Append('-');
        if (RawDown(KeyCode.Quote)) sb.Append('\'');
        if (RawDown(KeyCode.Period)) sb.Append('.');
        // Backspace comes out as '\b', the same character Input.inputString uses, so callers
        // handle both paths alike.
        if (RawDown(KeyCode.Backspace)) sb.Append('\b');
        return sb.ToString();
    }

    private static KeyControl Control(KeyCode key)
    {
        try
        {
            var kb = Keyboard.current;
            if (kb == null) return null;
            var name = key.ToString();
            // Renames legacy names to Input System names: Alpha5 becomes Digit5, Return becomes
            // Enter, and Keypad7 becomes Numpad7.
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            else if (name == "Return") name = "Enter";
            else if (name == "KeypadEnter") name = "NumpadEnter";
            else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);
            // The parse ignores case. A name with no Key counterpart gives null, which callers
            // read as not pressed.
            return Enum.TryParse(name, true, out Key k) ? kb[k] : null;
        }
        catch { return null; }
    }
}
