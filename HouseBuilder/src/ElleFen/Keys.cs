using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ElleFen;

internal static class Keys
{
    /// <summary>
    /// Set once the legacy Input class throws, as it does when only the new Input System is
    /// enabled. It is never reset, so from then on every reader uses the Input System.
    /// </summary>
    private static bool _legacyBroken;

    /// <summary>The build box is open: the gated readers report no keys.</summary>
    public static bool Suppressed;

    /// <summary>AppDomain key holding the frame in which a text box last typed.</summary>
    private const string TextBoxKey = "EldeLio.TextBoxFrame";

    /// <summary>A key injected for one read by Down; one read consumes it.</summary>
    public static UnityEngine.KeyCode FakeKey;

    /// <summary>Key names as written in a config; a blank or unknown name gives the fallback.</summary>
    public static UnityEngine.KeyCode Parse(string name, UnityEngine.KeyCode fallback)
    {
        return !string.IsNullOrWhiteSpace(name)
            && System.Enum.TryParse(name.Trim(), true, out UnityEngine.KeyCode k) ? k : fallback;
    }

    /// <summary>Stamps the current frame as one in which a text box typed, so the gated
    /// readers swallow world keys for that frame.</summary>
    public static void MarkTextBox()
    {
        try { AppDomain.CurrentDomain.SetData(TextBoxKey, UnityEngine.Time.frameCount); }
        catch { }
    }

    private static bool TextBoxElsewhere()
    {
        // Shared through the AppDomain so other mods in the same process can stamp and see it. A
        // stamp up to 2 frames old still counts: stamped at frame 100, keys stay swallowed through
        // frame 102.
        try { return AppDomain.CurrentDomain.GetData(TextBoxKey) is int f && UnityEngine.Time.frameCount - f <= 2; }
        catch { return false; }
    }

    public static bool Down(UnityEngine.KeyCode key)
    {
        // The fake key bypasses Suppressed and the text box check. It is cleared only when Down is
        // asked for that same key, so asks for other keys leave it pending.
        if (FakeKey != UnityEngine.KeyCode.None && key == FakeKey) { FakeKey = UnityEngine.KeyCode.None; return true; }
        return !Suppressed && !TextBoxElsewhere() && RawDown(key);
    }

    public static bool Held(UnityEngine.KeyCode key)
    {
        return !Suppressed && !TextBoxElsewhere() && RawHeld(key);
    }

    /// <summary>Raw, for code that must keep working inside the box (the ESC that closes it).</summary>
    public static bool RawDown(UnityEngine.KeyCode key)
    {
        if (!_legacyBroken)
        {
            try { return UnityEngine.Input.GetKeyDown(key); }
            catch { _legacyBroken = true; }
        }
        KeyControl c = Control(key);
        return c != null && c.wasPressedThisFrame;
    }

    public static bool RawHeld(UnityEngine.KeyCode key)
    {
        if (!_legacyBroken)
        {
            try { return UnityEngine.Input.GetKey(key); }
            catch { _legacyBroken = true; }
        }
        KeyControl c = Control(key);
        return c != null && c.isPressed;
    }

    public static bool MouseDown(int button)
    {
        if (!_legacyBroken)
        {
            try { return UnityEngine.Input.GetMouseButtonDown(button); }
            catch { _legacyBroken = true; }
        }
        try
        {
            Mouse m = Mouse.current;
            return m != null && (button == 0 ? m.leftButton.wasPressedThisFrame
                                             : m.rightButton.wasPressedThisFrame);
        }
        catch { return false; }
    }

    /// <summary>This frame's typed characters: the engine's own inputString when the legacy
    /// path exists, and the keyboard's wasPressedThisFrame reads when it does not — shift
    /// picks upper case letters and the digits' symbols.</summary>
    public static string Typed(bool shift)
    {
        if (!_legacyBroken)
        {
            try { return UnityEngine.Input.inputString ?? ""; }
            catch { _legacyBroken = true; }
        }
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (char c = 'a'; c <= 'z'; c++)
            if (RawDown((UnityEngine.KeyCode)(97 + (c - 'a')))) sb.Append(shift ? char.ToUpperInvariant(c) : c);
        for (int d = 0; d <= 9; d++)
            if (RawDown((UnityEngine.KeyCode)(48 + d))) sb.Append(shift ? ")!@#$%^&*("[d] : (char)('0' + d));
        if (RawDown(UnityEngine.KeyCode.Space)) sb.Append(' ');
        if (RawDown(UnityEngine.KeyCode.Minus)) sb.Append('-');
        if (RawDown(UnityEngine.KeyCode.Quote)) sb.Append('\'');
        if (RawDown(UnityEngine.KeyCode.Period)) sb.Append('.');
        // Backspace arrives as '\b' in the same string, as it does in inputString, so callers
        // handle both paths alike.
        if (RawDown(UnityEngine.KeyCode.Backspace)) sb.Append('\b');
        return sb.ToString();
    }

    private static KeyControl Control(UnityEngine.KeyCode key)
    {
        try
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return null;
            string n = key.ToString();
            // Legacy KeyCode names differ from Input System Key names, e.g. Alpha5 becomes Digit5
            // and KeypadPlus becomes NumpadPlus. A name that still fails to parse gives null,
            // which the readers treat as not pressed.
            if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
            else if (n == "Return") n = "Enter";
            else if (n == "KeypadEnter") n = "NumpadEnter";
            else if (n.StartsWith("Keypad")) n = "Numpad" + n.Substring(6);
            return System.Enum.TryParse(n, true, out Key k) ? kb[k] : null;
        }
        catch { return null; }
    }
}
