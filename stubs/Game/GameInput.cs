// Stand-in for the game's input (Il2CppScheduleOne.GameInput): no button goes down unless the host
// presses it for a frame or holds it; the motion axis and typing flag keep what is set on them.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public enum ButtonCode { Sprint, PrimaryClick }

        /// <summary>Buttons pressed this frame, and buttons held down; the host fills them.</summary>
        internal static readonly HashSet<ButtonCode> Pressed = new(), Held = new();

        public static bool IsTyping;
        public static Vector2 MotionAxis;
        public static bool GetButtonDown(ButtonCode button) => Pressed.Contains(button);
        public static bool GetButton(ButtonCode button) => Pressed.Contains(button) || Held.Contains(button);
    }
}
