// Stand-in for the game's input (Il2CppScheduleOne.GameInput): no button goes down unless the host
// presses it for a frame; the motion axis and typing flag keep what is set on them.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public enum ButtonCode { Sprint, PrimaryClick }

        /// <summary>Buttons pressed this frame; the host fills and clears it.</summary>
        internal static readonly HashSet<ButtonCode> Pressed = new();

        public static bool IsTyping;
        public static Vector2 MotionAxis;
        public static bool GetButtonDown(ButtonCode button) => Pressed.Contains(button);
    }
}
