using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Property.Utilities.Power;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.PlayerScripts.Map;
using Il2CppScheduleOne.PlayerScripts.Movement;
using Il2CppScheduleOne.PlayerTasks.Approaches;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.OverheadQuestIndicator;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DP_EdiblesKitchen.ZenroLix
{
    /// <summary>
    /// Tolerant keybinding and input. Unity's legacy Input throws once per frame when
    /// the game is started with the new Input System, so the new one is used once it does.
    /// </summary>
    internal static class InputUtil
    {
        /// <summary>
        /// Set on the first throw and never cleared; from then on only the new Input System is
        /// read.
        /// </summary>
        private static bool _legacyBroken;

        /// <summary>True while a store's own window is open. The mod's keys and clicks
        /// act on the world, not the window, so they go quiet until it is closed.</summary>
        public static bool Suppressed;

        // Attribute bindings: a broken pref falls back to the default.
        public static KeyCode Parse(string name, KeyCode fallback)
        {
            // Trimmed and case-insensitive, so " f1 " gives F1. Null, blank or unknown names give
            // the fallback; a number string parses as that enum value.
            return !string.IsNullOrWhiteSpace(name)
                   && Enum.TryParse(name.Trim(), true, out KeyCode k) ? k : fallback;
        }

        /// <summary>
        /// Only these two honour Suppressed; the Raw and mouse methods read input regardless.
        /// </summary>
        public static bool Down(KeyCode key)  { return !Suppressed && RawDown(key); }
        public static bool Held(KeyCode key) { return !Suppressed && RawHeld(key); }

        public static bool RawDown(KeyCode key)
        {
            if (!_legacyBroken)
            {
                // The call that throws falls through to the new system, so that frame's press is
                // not lost.
                try { return Input.GetKeyDown(key); } catch { _legacyBroken = true; }
            }
            // No keyboard or no matching Key reads as not pressed.
            var k = Control(key);
            return k != null && k.wasPressedThisFrame;
        }

        public static bool RawHeld(KeyCode key)
        {
            if (!_legacyBroken)
            {
                try { return Input.GetKey(key); } catch { _legacyBroken = true; }
            }
            var k = Control(key);
            return k != null && k.isPressed;
        }

        public static bool MouseDown(int button)
        {
            if (!_legacyBroken)
            {
                try { return Input.GetMouseButtonDown(button); } catch { _legacyBroken = true; }
            }
            try
            {
                var mouse = Mouse.current;
                if (mouse == null) return false;
                // Any button other than 0 reads the right button.
                return button == 0 ? mouse.leftButton.wasPressedThisFrame : mouse.rightButton.wasPressedThisFrame;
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
                var mouse = Mouse.current;
                if (mouse == null) return false;
                return button == 0 ? mouse.leftButton.isPressed : mouse.rightButton.isPressed;
            }
            catch { return false; }
        }

        // KeyCode and the new system's Key differ on numpad and digit names, so the
        // few that do are translated. Everything else is just the same name.
        private static KeyControl Control(KeyCode key)
        {
            try
            {
                var kb = Keyboard.current;
                if (kb == null) return null;
                string n = key.ToString();
                // Alpha1 becomes Digit1, Keypad5 becomes Numpad5, Return becomes Enter.
                if      (n.StartsWith("Alpha"))     n = "Digit" + n.Substring(5);
                else if (n == "Return")             n = "Enter";
                else if (n == "KeypadEnter")        n = "NumpadEnter";
                else if (n.StartsWith("Keypad"))    n = "Numpad" + n.Substring(6);
                // Names with no Key match, or any error, give null, which reads as not pressed.
                return Enum.TryParse(n, true, out Key k) ? kb[k] : null;
            }
            catch { return null; }
        }
    }
}
