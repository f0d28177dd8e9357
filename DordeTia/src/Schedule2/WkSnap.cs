/*
 * Declares WkSnap, a static holder of fields with no methods.
 */
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Schedule2;

internal static class WkSnap {
    static Player _p; static int _f = -1; static Camera _c; static bool _busy;
    static string _eq; static nint _eqPtr;
}
