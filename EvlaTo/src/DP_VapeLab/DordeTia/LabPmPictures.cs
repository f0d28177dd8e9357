using System;
using System.Collections.Generic;
using DP_VapeLab.ZenroLix;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppProduct = Il2CppScheduleOne.Product.ProductDefinition;
using Il2CppEntry = Il2CppScheduleOne.Product.ProductEntry;

namespace DP_VapeLab.DordeTia;

/// <summary>
/// The Product Manager's rows keep the picture they were drawn with, so a product whose
/// picture changed after the list was made keeps showing the old one. This puts each
/// product's current picture on rows that show a different one.
///
/// <para>This only fixes rows that already exist: it never builds or changes the list
/// and never invents a product.</para>
/// </summary>
internal static class LabPmPictures
{
    private static float _next, _fastUntil;

    /// <summary>
    /// Checks every 2 seconds for the first 240 seconds after a load, then every 15.
    /// </summary>
    public static void Loaded() { _fastUntil = Time.unscaledTime + 240f; _next = Time.unscaledTime + 2f; }

    public static void Update()
    {
        // Stops after more than five errors. Setting 99 when another lab holds the slot stops it
        // for good.
        if (_errors > 5 || Time.unscaledTime < _next) return;
        // The next check is scheduled before any work, so an error can't make it run every frame.
        _next = Time.unscaledTime + (Time.unscaledTime < _fastUntil ? 2f : 15f);
        // only the lab that holds the slot does this
        if (!Mine()) { _errors = 99; return; }
        try
        {
            var app = Il2CppScheduleOne.DevUtilities.PlayerSingleton<ProductManagerApp>.Instance;
            if (app == null) return;
            var names = new List<string>();
            Fix(app.entries, names);
            Fix(app.favouriteEntries, names);
            if (names.Count > 0)
                Kit.Log?.Msg("Product Manager: put the right picture on " + string.Join(", ", names)
                    + " (drawn after the list was made, so it was showing the product it was made from).");
        }
        catch (Exception x)
        {
            if (++_errors > 5) Kit.Log?.Warning($"{LabHost.Def!.Title}: Product Manager pictures ({x.Message}).");
        }
    }

    private static readonly HashSet<string> Told = new(StringComparer.OrdinalIgnoreCase);

    private static void Fix(Il2CppSystem.Collections.Generic.List<Il2CppEntry>? list, List<string> names)
    {
        if (list == null) return;
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e == null || e.Icon == null) continue;
            Il2CppProduct? def = e.Definition;
            var want = def?.Icon;
            if (want == null) continue;
            var have = e.Icon.sprite;
            // Compared by native pointer, since the same picture may come back as a different
            // wrapper.
            if (have == null || have.Pointer != want.Pointer)
            {
                e.Icon.sprite = want;
                // Each product is named in the log only once per session; its row is still
                // corrected every time.
                if (Told.Add(def!.ID)) names.Add(def.Name);
            }
        }
    }

    /// <summary>One lab's own fix-up, per game, so a second lab sharing this kit doesn't repeat it.</summary>
    private static bool Mine()
    {
        try
        {
            var d = System.AppDomain.CurrentDomain;
            string me = LabHost.Def.Ns;
            // AppDomain data is shared by every mod in the process. The first lab to claim the
            // slot wins, and every copy must use the same key.
            var cur = d.GetData(Slot) as string;
            if (cur == null) { d.SetData(Slot, me); return true; }
            return cur == me;
        }
        catch { return true; }
    }

    private const string Slot = "EldeLio.Labs.ProductManagerPictures";
    private static int _errors = 0;
}
