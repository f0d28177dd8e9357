/*
 * Each call to Tick flips a latch on a sprint press, clears it once the movement stick has rested
 * for a moment, and writes the result to PlayerMovement.ForceSprint only when it differs from what
 * was last written. Turning the option off, or losing the player, clears the state.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace AccessibilityPack
{
    // Vanilla sprint needs the button held. With tap sprint, pressing
    // sprint once keeps it on until you stop.
    internal static class Sprint
    {
        private static bool _on, _forced;
        private static float _still;

        public static void Tick()
        {
            PlayerMovement pm = PlayerSingleton<PlayerMovement>.Instance;
            if (!AccessMod.TapSprint.Value || pm == null)
            {
                // ForceSprint is cleared only if this code set it, so a force set elsewhere is
                // left alone.
                if (_forced && pm != null)
                    pm.ForceSprint = false;
                _forced = _on = false;
                return;
            }

            if (GameInput.IsTyping)
                return;

            if (GameInput.GetButtonDown(GameInput.ButtonCode.Sprint))
                _on = !_on;

            // 0.04 is the squared length, so the stick must pass 0.2 of full tilt to count as
            // moving.
            bool moving = GameInput.MotionAxis.sqrMagnitude > 0.04f;
            // _still sums seconds of rest; any motion resets it, and after 0.35 s the latch drops.
            _still = moving ? 0f : _still + Time.deltaTime;
            if (_still > 0.35f)
                _on = false;

            bool on = _on && moving;
            if (on != _forced)
            {
                pm.ForceSprint = on;
                _forced = on;
            }
        }
    }
}
