using UnityEngine;
using ElleFen;

#if ZENROLIX
namespace ZenroLix
#else
namespace HouseBuilder
#endif
{
    /// <summary>
    /// Put-down and pick-up of your own buildings wait on a timed hold of the right
    /// mouse button, and this is the progress those prompts show. It is shown only
    /// while a prompt is actually up, so it clears itself the moment the aim moves
    /// off the building.
    /// </summary>
    internal static class PickupHold
    {
        /// <summary>
        /// The hold is timed on unscaled time, so slow motion does not stretch it.
        /// </summary>
        private const float Seconds = 0.6f;

        private static float _start = -1f;   // when the current hold began; -1 when not holding
        private static int _target = 0;      // what the hold is on— switching targets resets it
        /// <summary>
        /// Starting at -10 makes the very first call count as a fresh start.
        /// </summary>
        private static int _lastFrame = -10; // the frame Held last ran, so a gap in it means the prompt went
        public static float Progress { get; private set; }

        /// <summary>True while a hold is on screen; it goes quiet once Held has not run
        /// for a couple of frames.</summary>
        public static bool Showing { get { return Progress > 0f && Time.frameCount - _lastFrame <= 2; } }

        /// <summary>
        /// True on the one frame a hold on <paramref name="target"/> has run its full course.
        /// Aiming at a different building, or letting go of the button, starts it over.
        /// </summary>
        public static bool Held(GameObject target)
        {
            int id = target != null ? target.GetInstanceID() : 0;
            int frame = Time.frameCount;
            // A gap of more than two frames counts as a new hold, even on the same target with the
            // button still down.
            bool first_in_a_while = frame - _lastFrame > 2;
            _lastFrame = frame;
            // With a weapon in hand the right button belongs to the weapon, so no hold is counted.
            if (id == 0 || !MouseHeld() || HoldingWeapon())
            {
                _start = -1f; Progress = 0f; _target = id;
                return false;
            }
            // A hold starts only on the frame the button goes down.
            if (_start < 0f || id != _target || first_in_a_while)
            {
                _target = id; Progress = 0f;
                if (!Keys.MouseDown(1)) { _start = -1f; return false; }   // the press began first; this stays dry until it is let go
                _start = Time.unscaledTime;
            }
            // For example, 0.3s into the hold gives a Progress of 0.5.
            Progress = Mathf.Clamp01((Time.unscaledTime - _start) / Seconds);
            if (Progress < 1f) return false;
            // The state is reset after success so this fires once. Another pick-up needs a fresh
            // press.
            _start = -1f; Progress = 0f;
            return true;
        }

        /// <summary>The hold's progress bar, 220 px wide below the hint, drawn from OnGUI while a hold shows.</summary>
        public static void Draw()
        {
            if (!Showing) return;
            float w = 220f, x = Screen.width * 0.5f - w * 0.5f, y = Screen.height * 0.68f + 40f;
            FortifyApi.UiFill(new Rect(x, y, w, 8f), new Color(0f, 0f, 0f, 0.6f));
            FortifyApi.UiFill(new Rect(x, y, w * Progress, 8f), new Color(1f, 1f, 1f, 0.9f));
        }

        // The legacy reader first; the Input System's mouse where that one is unavailable.
        private static bool MouseHeld()
        {
            try { return Input.GetMouseButton(1); }
            catch
            {
                try
                {
                    var m = UnityEngine.InputSystem.Mouse.current;
                    return m != null && m.rightButton.isPressed;
                }
                catch { return false; }
            }
        }

        private static bool HoldingWeapon()
        {
            try
            {
                var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                var eq = inv != null ? inv.Equippable : null;
                if (eq == null) return false;
                // TryCast yields null for other types. Any error is treated as having no weapon in
                // hand.
                return eq.TryCast<Il2CppScheduleOne.Equipping.Equippable_RangedWeapon>() != null
                    || eq.TryCast<Il2CppScheduleOne.Equipping.Equippable_MeleeWeapon>() != null;
            }
            catch { return false; }
        }
    }
}
