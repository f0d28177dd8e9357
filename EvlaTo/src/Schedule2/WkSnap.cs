/*
 * Static state: a player, a camera, a frame index starting at -1, a busy flag, a string and a
 * native pointer.
 */
using System;
using UnityEngine;
using S1 = Il2CppScheduleOne;

namespace Schedule2;

static class WkSnap
{
    static S1.PlayerScripts.Player _p;
    static Camera _c;
    static int _f = -1;
    static bool _busy;

    static string _eq;
    static IntPtr _eqPtr;
}
