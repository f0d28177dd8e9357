/*
 * Timing hooks that do nothing: Start returns 0, Stop and Count are empty, and Time runs its
 * action while swallowing any exception.
 */
using System;

namespace Schedule2;

static class Perf
{
    internal static bool On = false;
    public static long Start() => 0;
    public static void Stop(string key, long t0) { }
    public static void Time(string key, Action a) { long t0 = Start(); try { a(); } catch { } Stop(key, t0); }
    public static void Count(string key) { }
}
