/*
 * Samples the mouse once per frame and gives every caller the same position and left-click, with y
 * flipped into GUI coordinates. The first call in a frame reads the legacy Input class, or the
 * Input System once legacy has thrown, and later calls in that frame return the cached values.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Schedule2
{
    // Reads the mouse once per frame and hands every consumer the same answer, in GUI
    // coordinates. The legacy input class is tried first; once it throws, the Input System is used.
    internal static class FrameShare
    {
        private static Vector2 _mouse;
        private static bool _down;
        /// <summary>
        /// -1 never matches a frame count, so the first call always reads.
        /// </summary>
        private static int _frame = -1;

        /// <summary>
        /// Once set, the legacy class is not tried again.
        /// </summary>
        private static bool _legacyBroken;
        public static void Mouse(out Vector2 guiMouse, out bool leftDown)
        {
            int f = Time.frameCount;
            if (f != _frame)
            {
                _frame = f;
                Vector2 m = default; bool got = false, d = false;
                if (!_legacyBroken)
                {
                    // GetMouseButtonDown is true only on the frame the button went down.
                    try { m = (Vector2)Input.mousePosition; d = Input.GetMouseButtonDown(0); got = true; }
                    catch { _legacyBroken = true; }
                }
                // Also runs on the frame the legacy read threw.
                if (!got)
                {
                    try
                    {
                        var mouse = UnityEngine.InputSystem.Mouse.current;
                        // With no mouse the position stays zero and the button reads as not
                        // pressed.
                        if (mouse != null) { m = mouse.position.ReadValue(); d = mouse.leftButton.wasPressedThisFrame; }
                    }
                    catch { }
                }
                // Screen y runs up from the bottom, GUI y down from the top; at a height of 1080,
                // a mouse y of 80 becomes 1000.
                _mouse = new Vector2(m.x, Screen.height - m.y);
                _down = d;
            }
            guiMouse = _mouse; leftDown = _down;
        }
    }
}
