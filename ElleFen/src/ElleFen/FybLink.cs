/*
 * Reaches the optional HoldTheFort fortification mod only at runtime. Present scans the loaded
 * assemblies once and caches whether HoldTheFort is loaded and reports an API Level of at least 3.
 * Every other member except Suppress forwards straight to HoldTheFort.FortifyApi and does no check
 * of its own, so callers test Present before using them. Suppress finds the assembly itself and
 * uses reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ElleFen;

/// <summary>
/// How a mod talks to Hold the Fort without a link-time dependency: HoldTheFort is found only at
/// runtime, so the mod still starts when it is absent. Every fortress call goes through a
/// [MethodImpl(NoInlining)] wrapper, so a caller never JITs a direct reference into HoldTheFort.
/// </summary>
internal static class FybLink
{
    /// <summary>
    /// Cached answer for Present: -1 not yet checked, 0 absent or too old, 1 usable. Only Present
    /// writes it, so the assembly scan runs at most once per process.
    /// </summary>
    private static int _present = -1;

    public static bool Present
    {
        get
        {
            if (_present >= 0) return _present == 1;
            // Set to 0 before scanning, so a throw, an old Level or no matching assembly all leave
            // a cached "absent" and the scan is not repeated.
            _present = 0;
            try
            {
                // Matches the simple assembly name exactly. A HoldTheFort whose Level is 2 still
                // counts as absent, and so does one where reading Level throws, because Level then
                // gives 0.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    if (asm.GetName().Name == "HoldTheFort") { _present = Level() >= 3 ? 1 : 0; break; }
            }
            catch { _present = 0; }
            return _present == 1;
        }
    }

    /// <summary>
    /// Catches any failure from LevelInner and reports 0. The FortifyApi reference sits in a
    /// separate non-inlined method, so a failure to resolve it surfaces inside this try rather than
    /// in Present.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Level() { try { return LevelInner(); } catch { return 0; } }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int LevelInner() => HoldTheFort.FortifyApi.Level;

    /// <summary>
    /// Each call should follow a true Present, since nothing here checks again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Version() => HoldTheFort.FortifyApi.Version;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool DevKeys() => HoldTheFort.FortifyApi.DevKeys;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static KeyCode UseKey() => HoldTheFort.FortifyApi.UseKey;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LogEvent(string kind, string place, int crew, string outcome)
        => HoldTheFort.FortifyApi.LogEvent(kind, place, crew, outcome);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IReadOnlyList<(string, AudioClip)> Songs() => HoldTheFort.FortifyApi.YourSongs;

    // Build sites, shelters, tree clearings, food trucks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReserveArea(string key, Vector3 c, float r, float lot)
        => HoldTheFort.FortifyApi.ReserveArea(key, c, r, lot);
    /// <summary>
    /// The inside predicate is handed to HoldTheFort as a delegate, so HoldTheFort calls back into
    /// this mod to test positions. The same key later removes the area.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform frame)
        => HoldTheFort.FortifyApi.AddBuildArea(key, inside, frame);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RemoveBuildArea(string key) => HoldTheFort.FortifyApi.RemoveBuildArea(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddShelter(string key, Func<Vector3, bool> inside)
        => HoldTheFort.FortifyApi.AddShelter(key, inside);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RemoveShelter(string key) => HoldTheFort.FortifyApi.RemoveShelter(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddTreeClearing(string key, Vector3 c, float r)
        => HoldTheFort.FortifyApi.AddTreeClearing(key, c, r);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RemoveTreeClearing(string key) => HoldTheFort.FortifyApi.RemoveTreeClearing(key);
    /// <summary>
    /// Returns HoldTheFort's answer unchanged. FoodTruckParkedBy and ReleaseFoodTruck take the same
    /// key.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ParkFoodTruck(string key, Vector3 p, float yaw)
        => HoldTheFort.FortifyApi.ParkFoodTruck(key, p, yaw);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReleaseFoodTruck(string key) => HoldTheFort.FortifyApi.ReleaseFoodTruck(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool FoodTruckParkedBy(string key) => HoldTheFort.FortifyApi.FoodTruckParkedBy(key);

    /// <summary>
    /// DevViewEnd is the matching call that ends a DevView.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DevView(Vector3 from, Vector3 at) => HoldTheFort.FortifyApi.DevView(from, at);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DevViewEnd() => HoldTheFort.FortifyApi.DevViewEnd();

    /// <summary>
    /// Sets HoldTheFort's input suppression flag (InputUtil.Suppressed) by reflection, so no direct
    /// reference to InputUtil is compiled here. Hosts without the field are left alone.
    /// </summary>
    public static void Suppress(bool on)
    {
        // Scans on every call instead of using the Present cache. It stops at the first
        // HoldTheFort assembly whether or not the field exists, and a missing type or field leaves
        // f null, so nothing is set.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.GetName().Name != "HoldTheFort") continue;
            var f = asm.GetType("HoldTheFort.InputUtil")?
                .GetField("Suppressed", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            // Null target because the field is static.
            f?.SetValue(null, on);
            return;
        }
    }
}
