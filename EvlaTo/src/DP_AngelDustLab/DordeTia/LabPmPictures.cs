using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;
using DP_AngelDustLab.ZenroLix;

namespace DP_AngelDustLab.DordeTia;

/// <summary>
/// Puts each product's own picture back on the Product Manager's rows wherever a row shows a different one - every
/// 2 seconds for a while after loading, every 15 seconds after that.
/// </summary>
internal static class LabPmPictures
{
    /// <summary>
    /// An app-domain key every lab reads, so they can agree on which one handles the rows.
    /// </summary>
    private const string Slot = "EldeLio.Labs.ProductManagerPictures";

    private static float _next;
    private static float _fastUntil;
    /// <summary>
    /// After more than 5 failures Update stops for good; 99 stops it when another lab owns the
    /// rows.
    /// </summary>
    private static int _errors;

    // Products already reported in the log.
    private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static void Loaded()
    {
        // After loading, checks run every 2 seconds for 240 seconds, then every 15.
        _fastUntil = Time.unscaledTime + 240f;
        _next = Time.unscaledTime + 2f;
    }

    public static void Update()
    {
        if (_errors > 5 || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + (Time.unscaledTime < _fastUntil ? 2f : 15f);

        if (!Mine()) { _errors = 99; return; }   // another lab looks after the Product Manager's rows

        try
        {
            var pm = PlayerSingleton<ProductManagerApp>.Instance;
            if (pm == null) return;

            var fixedNow = new List<string>();
            Fix(pm.entries,          fixedNow);
            Fix(pm.favouriteEntries, fixedNow);

            if (fixedNow.Count > 0)
                Kit.Log?.Msg($"Product Manager: put the right picture on {string.Join(", ", fixedNow)} (drawn after the list was made, so it was showing the product it was made from).");
        }
        catch (Exception e)
        {
            // Only the failure that stops the updates is logged.
            if (++_errors > 5) Kit.Log?.Warning($"{LabHost.Def.Title}: Product Manager pictures ({e.Message}).");
        }
    }

    private static void Fix(Il2CppSystem.Collections.Generic.List<ProductEntry> list, List<string> names)
    {
        if (list == null) return;
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e == null || e.Icon == null) continue;

            var prod = e.Definition;
            var right = prod?.Icon;
            if (right == null) continue;

            var shown = e.Icon.sprite;
            // Sprites are compared by native pointer, so a row that already shows the product's
            // own icon is left alone.
            if (shown != null && shown.Pointer == right.Pointer) continue;

            e.Icon.sprite = right;
            if (Told.Add(prod.ID)) names.Add(prod.Name);
        }
    }

    // Only one lab does this: the first to claim the slot in the app domain. The others leave the rows alone.
    private static bool Mine()
    {
        try
        {
            string mine = LabHost.Def.Ns;

            // The first lab to call this stores its namespace; later callers match only if they
            // have the same one. If the app domain can't be read, this lab handles the rows.
            if (!(AppDomain.CurrentDomain.GetData(Slot) is string c)) { AppDomain.CurrentDomain.SetData(Slot, mine); return true; }
            return c == mine;
        }
        catch { return true; }
    }
}
