/*
 * Shared per-frame helpers: a coroutine starter that can time each step, and three small caches
 * that read the mouse, any-input state and the player list at most once per frame. Each cache keys
 * on Time.frameCount, so the first caller in a frame does the reading and later callers get the
 * stored result. Input is read from the legacy manager until it throws once, then from the Input
 * System from then on.
 */
using System.Collections;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Schedule2
{
    // Opt-in coroutine tracing. When Perf is on, the enumerator handed to
    // MelonCoroutines.Start is wrapped: each coroutine is named
    // (co:Owner.Method) and every MoveNext step is timed, unwrapping nested
    // coroutines so a slow inner step is attributed to the inner coroutine
    // rather than its caller.
    public static class CoroutineTiming
    {
        /// <summary>
        /// With timing off, or with a null enumerator, the enumerator goes to MelonCoroutines
        /// unchanged.
        /// </summary>
        public static object Start(IEnumerator e) =>
            MelonCoroutines.Start(Perf.On && e != null ? Wrap(e) : e);

        static string Name(IEnumerator e)
        {
            // Example: an iterator type named '<Run>d__5' nested in 'Lab' gives 'co:Lab.Run'. A
            // name without angle brackets is used whole.
            string n = e.GetType().Name, c = e.GetType().DeclaringType != null ? e.GetType().DeclaringType.Name + "." : "";
            int a = n.IndexOf('<'), b = n.IndexOf('>');
            return "co:" + c + (a >= 0 && b > a ? n.Substring(a + 1, b - a - 1) : n);
        }

        static IEnumerator Wrap(IEnumerator e)
        {
            string name = Name(e);
            while (true)
            {
                long t = Perf.Start();
                bool more;
                // Stop runs in finally, so a step that throws is still timed before the exception
                // propagates.
                try { more = e.MoveNext(); }
                finally { Perf.Stop(name, t); }
                if (!more) yield break;
                object cur = e.Current;
                // A nested enumerator is wrapped too, so its steps are timed under its own name.
                // Other yielded values pass through unchanged.
                yield return cur is IEnumerator inner ? Wrap(inner) : cur;
            }
        }
    }

    // Mouse position (in GUI space) and left-click, read once per frame from
    // the legacy input manager, or from the Input System once that one throws.
    internal static class FrameShare
    {
        static Vector2 _mouse;
        static bool _down, _legacyBroken;
        static int _frame = -1;

        public static void Mouse(out Vector2 guiMouse, out bool leftDown)
        {
            int f = Time.frameCount;
            // Only the first call in a frame reads input; the rest reuse the stored values.
            if (f != _frame)
            {
                _frame = f;
                Vector2 pos = default;
                bool got = false, down = false;
                // Once the legacy read has thrown, this flag stays set and that path is never
                // tried again.
                if (!_legacyBroken)
                {
                    try
                    {
                        pos = UnityEngine.Input.mousePosition;
                        down = UnityEngine.Input.GetMouseButtonDown(0);
                        got = true;
                    }
                    catch { _legacyBroken = true; }
                }
                if (!got)
                {
                    try
                    {
                        var m = UnityEngine.InputSystem.Mouse.current;
                        if (m != null) { pos = m.position.ReadValue(); down = m.leftButton.wasPressedThisFrame; }
                    }
                    catch { }
                }
                // Screen space has y pointing up and GUI space has y pointing down: on a
                // 1080-pixel screen, y = 100 becomes 980. If both readers fail, the position stays
                // zero and maps to the bottom-left corner.
                _mouse = new Vector2(pos.x, Screen.height - pos.y);
                _down = down;
            }
            guiMouse = _mouse;
            leftDown = _down;
        }
    }

    // Whether any key was pressed or a mouse button is held this frame,
    // computed once per frame, with the same legacy / Input System fallback.
    internal static class InputShare
    {
        static bool _any, _broken;
        static int _f = -1;

        public static bool Any()
        {
            int f = Time.frameCount;
            if (f == _f) return _any;
            _f = f;
            _any = false;
            if (!_broken)
            {
                try
                {
                    // Keys count only on the frame they go down, while the left and right buttons
                    // count for as long as they are held.
                    _any = UnityEngine.Input.anyKeyDown || UnityEngine.Input.GetMouseButton(0) || UnityEngine.Input.GetMouseButton(1);
                    return _any;
                }
                catch { _broken = true; }
            }
            // Fallback for when the legacy manager has thrown. If this read throws too, the result
            // is true, so a failed read counts as input.
            try
            {
                var kb = Keyboard.current;
                var m = UnityEngine.InputSystem.Mouse.current;
                _any = (kb != null && kb.anyKey.wasPressedThisFrame)
                    || (m != null && (m.leftButton.isPressed || m.rightButton.isPressed));
            }
            catch { _any = true; }
            return _any;
        }
    }

    // The live players, snapshotted once per frame.
    internal static class PlayerSnap
    {
        static readonly System.Collections.Generic.List<Il2CppScheduleOne.PlayerScripts.Player> _l
            = new System.Collections.Generic.List<Il2CppScheduleOne.PlayerScripts.Player>();
        static int _f = -1;

        /// <summary>
        /// Returns the same list object on every call, cleared and refilled on the first call of
        /// each frame. Changing it changes what later callers see in that frame. Null entries are
        /// skipped, and an exception leaves whatever was already added.
        /// </summary>
        public static System.Collections.Generic.List<Il2CppScheduleOne.PlayerScripts.Player> List()
        {
            if (_f == Time.frameCount) return _l;
            _f = Time.frameCount;
            _l.Clear();
            try
            {
                var all = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
                int n = all != null ? all.Count : 0;
                for (int i = 0; i < n; i++)
                {
                    var p = all[i];
                    if (p != null) _l.Add(p);
                }
            }
            catch { }
            return _l;
        }
    }
}
