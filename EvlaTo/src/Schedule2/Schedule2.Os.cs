using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;

// Small helpers shared by every pack.
namespace Schedule2
{
    // Names a coroutine after the method that runs it, so the timing says
    // which loop it was. With timing off the coroutine passes straight through.
    public static class Co
    {
        public static object Start(IEnumerator e)
        {
            // Perf.On is read only once, when the coroutine starts. A coroutine started with
            // timing off stays unwrapped even if timing is turned on later. A null enumerator is
            // handed to MelonCoroutines as it is.
            return MelonLoader.MelonCoroutines.Start(Perf.On && e != null ? Wrap(e) : e);
        }
        static string Name(IEnumerator e)
        {
            string n = e.GetType().Name;
            // For a nested type named "<Tick>d__3" declared in Foo, this gives "co:Foo.Tick". A
            // name without a '<' ... '>' pair is used whole.
            int a = n.IndexOf('<'), b = n.IndexOf('>');
            string owner = e.GetType().DeclaringType != null ? e.GetType().DeclaringType.Name + "." : "";
            return "co:" + owner + (a >= 0 && b > a ? n.Substring(a + 1, b - a - 1) : n);
        }
        static IEnumerator Wrap(IEnumerator e)
        {
            string name = Name(e);
            while (true)
            {
                long t0 = Perf.Start();
                bool more;
                // The finally stops the timer even when MoveNext throws, so a failing step is
                // still recorded and the exception still propagates. Only the time spent inside
                // MoveNext is measured, not the wait on what it yields.
                try { more = e.MoveNext(); } finally { Perf.Stop(name, t0); }
                if (!more) yield break;
                object cur = e.Current;
                var nested = cur as IEnumerator;
                // Nested enumerators are wrapped as well, so their steps are timed under their own
                // names. Anything else, such as waits or null, passes through unchanged.
                yield return nested != null ? Wrap(nested) : cur;
            }
        }
    }


    // Reads the cursor once a frame and hands the same answer to every caller.
    internal static class FrameShare
    {
        static int _frame = -1;
        static Vector2 _mouse;
        static bool _down;

        // The mouse in GUI coordinates (screen height minus the polled y)
        // and whether the left button went down this frame.
        //
        // If the legacy Input API throws once, it is not asked again and the
        // Input System is read instead.
        static bool _legacyBroken;
        public static void Mouse(out Vector2 guiMouse, out bool leftDown)
        {
            int f = UnityEngine.Time.frameCount;
            if (f != _frame)
            {
                _frame = f;
                Vector2 pos = Vector2.zero;
                bool ok = false, down = false;
                if (!_legacyBroken)
                {
                    try { pos = Input.mousePosition; down = Input.GetMouseButtonDown(0); ok = true; }
                    catch { _legacyBroken = true; }
                }
                if (!ok)
                {
                    try
                    {
                        var m = UnityEngine.InputSystem.Mouse.current;
                        if (m != null) { pos = m.position.ReadValue(); down = m.leftButton.wasPressedThisFrame; }
                    }
                    catch { }
                }
                // The polled y counts up from the bottom and GUI y counts down from the top. On a
                // 1080-high screen, y = 1000 becomes 80. If both reads fail, the result is (0,
                // Screen.height) with the button not down.
                _mouse = new Vector2(pos.x, Screen.height - pos.y);
                _down = down;
            }
            guiMouse = _mouse;
            leftDown = _down;
        }
    }

    // Whether any key went down or the left or right mouse button is held,
    // read once a frame.
    internal static class InputShare
    {
        static int _f = -1;
        static bool _any;
        static bool _broken;
        public static bool Any()
        {
            int f = UnityEngine.Time.frameCount;
            if (f == _f) return _any;
            _f = f;
            _any = false;
            if (!_broken)
            {
                // A successful read returns here, so only a throw reaches the Input System
                // fallback. The flag then sticks for the rest of the session.
                try { _any = Input.anyKeyDown || Input.GetMouseButton(0) || Input.GetMouseButton(1); return _any; }
                catch { _broken = true; }
            }
            // Fallback to the Input System; if that throws too, input is
            // reported.
            try
            {
                var kb = Keyboard.current; var mo = UnityEngine.InputSystem.Mouse.current;
                _any = (kb != null && kb.anyKey.wasPressedThisFrame) ||
                       (mo != null && (mo.leftButton.isPressed || mo.rightButton.isPressed));
            }
            catch { _any = true; }
            return _any;
        }
    }

    // The networked player list, copied once per frame.
    internal static class PlayerSnap
    {
        static readonly List<Il2CppScheduleOne.PlayerScripts.Player> _l = new List<Il2CppScheduleOne.PlayerScripts.Player>();
        static int _f = -1;
        public static List<Il2CppScheduleOne.PlayerScripts.Player> List()
        {
            // Every caller gets the same list object, cleared and refilled on the next frame. Do
            // not keep it across frames or modify it.
            if (_f == UnityEngine.Time.frameCount) return _l;
            _f = UnityEngine.Time.frameCount;
            _l.Clear();
            try
            {
                var ps = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
                int n = ps != null ? ps.Count : 0;
                // Null entries are dropped. If the read throws partway, the list keeps the players
                // read so far.
                for (int i = 0; i < n; i++) { var p = ps[i]; if (p != null) _l.Add(p); }
            }
            catch { }
            return _l;
        }
    }

    internal static class CamSnap
    {
        static int _f = -1;
        static bool _ok;
        static Vector3 _p;
        /// The local camera's world position, and whether it resolved, read
        /// once per frame.
        public static bool Pos(out Vector3 p)
        {
            if (_f != UnityEngine.Time.frameCount)
            {
                _f = UnityEngine.Time.frameCount;
                _ok = false;
                try
                {
                    var pc = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                    // The game's first-person camera, or Camera.main when it
                    // has none.
                    Camera cam = pc != null ? pc.Camera : null;
                    if (cam == null) cam = Camera.main;
                    if (cam != null)
                    {
                        Transform tr = cam.transform;
                        _p = tr.position;
                        _ok = true;
                    }
                }
                catch { }
            }
            // On failure _p is not reset, so p holds the last resolved position while the method
            // returns false.
            p = _p;
            return _ok;
        }
    }

    // Whether a player or the local camera is near a spot.
    internal static class PinNear
    {
        static int _f = -1;
        static readonly List<Vector3> _p = new List<Vector3>();
        /// Is there a player or the camera within 80 m of this spot? No
        /// positions known counts as yes.
        public static bool Near(Vector3 spot)
        {
            int f = UnityEngine.Time.frameCount;
            if (f != _f)
            {
                _f = f; _p.Clear();
                try
                {
                    foreach (var pl in PlayerSnap.List()) { if (pl != null) _p.Add(pl.transform.position); }
                }
                catch { }
                Vector3 cam;
                if (CamSnap.Pos(out cam)) _p.Add(cam);
            }
            if (_p.Count == 0) return true;
            for (int i = 0; i < _p.Count; i++)
                if ((_p[i] - spot).sqrMagnitude < 80f * 80f) return true;
            return false;
        }
    }

    // The game's own customer NPCs, leaving out NPCs that S1API mods add.
    // Rebuilt when the registry count changes, a cached entry is gone, or
    // five minutes have passed.
    internal static class LocalsCache
    {
        static readonly List<NPC> _list = new List<NPC>();
        static readonly HashSet<nint> _set = new HashSet<nint>();
        static int _count = -1;
        static float _at = -1000f;
        internal static void Fill(List<NPC> into, HashSet<nint> set)
        {
            // Fill appends to the caller's list and set without clearing them.
            Refresh();
            foreach (NPC n in _list) into.Add(n);
            foreach (nint b in _set) set.Add(b);
        }
        static void Refresh()
        {
            var src = NPCManager.NPCRegistry;
            int count = src != null ? src.Count : 0;
            // Only the first cached entry is checked for having been destroyed.
            bool empties = _list.Count > 0 && _list[0] == null;
            if (count == _count && !empties && UnityEngine.Time.unscaledTime - _at < 300f) return;
            long t0 = Perf.Start();
            _count = count;
            _at = UnityEngine.Time.unscaledTime;
            _list.Clear();
            _set.Clear();
            var roster = new HashSet<nint>();
            // mine is the S1API assembly. Actors whose type comes from any other assembly are
            // mod-added and go into roster to be left out.
            var mine = typeof(S1API.Entities.NPC).Assembly;
            try
            {
                foreach (S1API.Entities.NPC actor in S1API.Entities.NPC.All)
                    try { if (actor != null && actor.GetType().Assembly != mine && actor.gameObject != null) roster.Add(actor.gameObject.Pointer); }
                    catch { }
            }
            catch { }
            for (int i = 0; src != null && i < src.Count; i++)
            {
                NPC n = src[i];
                try
                {
                    // The check compares native gameObject pointers, so two different wrappers of
                    // the same object still match.
                    if (n == null || n.gameObject == null || roster.Contains(n.gameObject.Pointer) || n.RelationData == null) continue;
                    if (n.GetComponent<Customer>() == null) continue;
                    // _set holds the NPC component's pointer, not the gameObject's, unlike roster.
                    _list.Add(n); _set.Add(n.Pointer);
                }
                catch { }
            }
            Perf.Stop("Locals.Find", t0);
        }
    }

    // An NPC movement's capsule collider: the field when it can be read,
    // otherwise the component on the same object.
    internal static class NpcCompat
    {
        static bool _no;
        [MethodImpl(MethodImplOptions.NoInlining)]
        static CapsuleCollider Field(NPCMovement m) { return m._capsuleCollider; }
        internal static CapsuleCollider Cap(NPCMovement m)
        {
            if (m == null) return null;
            // After the first failure the field is never tried again, and GetComponent is always
            // used.
            if (!_no) { try { return Field(m); } catch (Exception) { _no = true; } }
            return m.GetComponent<CapsuleCollider>();
        }
    }
}
