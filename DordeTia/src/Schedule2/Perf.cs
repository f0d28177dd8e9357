/*
 * Timing hooks that do nothing here: Start returns 0, Stop and Count ignore their input, and Time
 * runs the action while swallowing any exception.
 */
namespace Schedule2;
internal static class Perf {
    internal static bool On;
    public static long Start() => 0L;
    public static void Stop(string key, long t0) { }
    public static void Count(string key) { }
    public static void Time(string key, System.Action a) {
        long t0 = Start();
        try { a(); } catch { }
        Stop(key, t0);
    }
}
