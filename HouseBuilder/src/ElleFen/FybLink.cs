/*
 * Wraps calls into the Fortify companion mod's HoldTheFort API so this mod still runs when that
 * assembly is missing. Present scans the loaded assemblies once, asks for the API level through a
 * guarded call and caches the answer. Each forwarding method is marked NoInlining, so the JIT
 * resolves the HoldTheFort types only when that method body is compiled on its first call. The
 * public wrappers catch nothing, so any failure in the interop reaches the caller. Suppress skips
 * the compiled reference entirely and writes a static field by reflection.
 */
using System;
using System.Reflection;
using MelonLoader;

namespace ElleFen;

/// <summary>
/// Link to the Fortify companion mod. Every call into it goes through its own method so the
/// interop is only resolved when that method actually runs.
/// </summary>
internal static class FybLink
{
    /// <summary>
    /// True only when the Fortify assembly is loaded and reports level 3 or higher.
    /// Checked once and cached.
    /// </summary>
    public static bool Present
    {
        get
        {
            // _present is tri-state: -1 unchecked, 0 absent or too low, 1 usable; after the first
            // get it is never -1 again, so the scan runs once.
            if (_present >= 0) return _present == 1;
            // Set to 0 before scanning so that no match, or an exception anywhere in the loop,
            // leaves the answer as absent rather than unchecked.
            _present = 0;
            try
            {
                // Only assemblies loaded at the first read are seen; one loaded later is ignored
                // because the result is cached.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name != "EldeLio.Schedule2") continue;
                    // Level 2 gives 0 and level 3 gives 1; Level returns 0 when the interop
                    // throws, so a broken link reads as absent.
                    _present = Level() >= 3 ? 1 : 0;
                    break;
                }
            }
            catch { _present = 0; }
            return _present == 1;
        }
    }
    /// <summary>
    /// Starts at -1, meaning the check has not run yet.
    /// </summary>
    private static int _present = -1;

    // Every call below goes through a noinline method, so the interop is never touched on
    // this mod's own call path unless the call is made.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int Level() { try { return LevelInner(); } catch { return 0; } }
    /// <summary>
    /// Kept separate from Level so the HoldTheFort reference sits in a method compiled only when
    /// Level calls it, inside Level's try, where a load failure is caught and turned into 0.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int LevelInner() { return HoldTheFort.FortifyApi.Level; }
    /// <summary>
    /// Like the wrappers below, forwards one API member unchanged, with no catch of its own.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static string Version() { return HoldTheFort.FortifyApi.Version; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool DevKeys() { return HoldTheFort.FortifyApi.DevKeys; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UnityEngine.KeyCode UseKey() { return HoldTheFort.FortifyApi.UseKey; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void LogEvent(string kind, string place, int crew, string outcome)
    { HoldTheFort.FortifyApi.LogEvent(kind, place, crew, outcome); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Collections.Generic.IReadOnlyList<(string Title, UnityEngine.AudioClip Clip)> Songs()
    { return HoldTheFort.FortifyApi.YourSongs; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void ReserveArea(string key, UnityEngine.Vector3 c, float r, float lot)
    { HoldTheFort.FortifyApi.ReserveArea(key, c, r, lot); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void AddBuildArea(string key, Func<UnityEngine.Vector3, bool> inside, UnityEngine.Transform frame)
    { HoldTheFort.FortifyApi.AddBuildArea(key, inside, frame); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void RemoveBuildArea(string key)
    { HoldTheFort.FortifyApi.RemoveBuildArea(key); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void AddShelter(string key, Func<UnityEngine.Vector3, bool> inside)
    { HoldTheFort.FortifyApi.AddShelter(key, inside); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void RemoveShelter(string key)
    { HoldTheFort.FortifyApi.RemoveShelter(key); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void AddTreeClearing(string key, UnityEngine.Vector3 c, float r)
    { HoldTheFort.FortifyApi.AddTreeClearing(key, c, r); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void RemoveTreeClearing(string key)
    { HoldTheFort.FortifyApi.RemoveTreeClearing(key); }
    /// <summary>
    /// Returns whatever bool the API gives for the parking request under this key.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool ParkFoodTruck(string key, UnityEngine.Vector3 p, float yaw)
    { return HoldTheFort.FortifyApi.ParkFoodTruck(key, p, yaw); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void ReleaseFoodTruck(string key)
    { HoldTheFort.FortifyApi.ReleaseFoodTruck(key); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool FoodTruckParkedBy(string key)
    { return HoldTheFort.FortifyApi.FoodTruckParkedBy(key); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void DevView(UnityEngine.Vector3 from, UnityEngine.Vector3 at)
    { HoldTheFort.FortifyApi.DevView(from, at); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void DevViewEnd() { HoldTheFort.FortifyApi.DevViewEnd(); }

    /// <summary>Sets the Fortify input suppression flag, found by reflection.</summary>
    public static void Suppress(bool on)
    {
        // Does not consult Present; it finds the assembly by name at each call and needs no
        // compiled reference to its types.
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (a.GetName().Name != "EldeLio.Schedule2") continue;
            // The null-conditional on GetType means a missing InputUtil type yields a null field
            // instead of an exception.
            System.Reflection.FieldInfo f = a.GetType("HoldTheFort.InputUtil")
                ?.GetField("Suppressed", System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // The static field takes a null target; when the type or field is absent nothing is
            // written.
            if (f != null) f.SetValue(null, on);
            // Stops at the first matching assembly whether or not the field was found.
            return;
        }
    }
}
