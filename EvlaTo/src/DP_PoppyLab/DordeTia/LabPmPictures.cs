using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;
using Kit = DP_PoppyLab.ZenroLix.Kit;

namespace DP_PoppyLab.DordeTia;

/// <summary>
/// Keeps the Product Manager drawing the right picture on its entries.
///
/// An entry can keep showing a picture that is not its product's own icon.
/// Every so often the entries (and the favourite entries) are checked, and
/// any entry whose picture is not its product's icon gets that icon back.
/// Checks run often for a while after a lab is loaded, then slowly.
/// </summary>
internal static class LabPmPictures
{
    /// <summary>
    /// A process-wide key, so the labs loaded in one session share a single owner for these checks.
    /// </summary>
    private const string Slot = "EldeLio.Labs.ProductManagerPictures";
    private static readonly System.Collections.Generic.HashSet<string> Told =
        new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private static float _next;
    private static int _errors;

    /// <summary>A lab was loaded this session: check often for a while.</summary>
    public static void Loaded()
    {
        _fastUntil = Time.unscaledTime + 240f;
        _next = Time.unscaledTime + 2f;
    }
    private static float _fastUntil;

    /// <summary>A quick check for a while after a lab is loaded, then a slow
    /// one, each only fixing what is wrong.</summary>
    public static void Update()
    {
        // Stops after more than five failures, and for good once another lab owns the checks
        // (errors set to 99).
        if (_errors > 5 || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + (Time.unscaledTime < _fastUntil ? 2f : 15f);
        if (!Mine()) { _errors = 99; return; } // another lab is checking
        try
        {
            var a = PlayerSingleton<ProductManagerApp>.Instance;
            if (a == null) return;
            var names = new List<string>();
            Fix(a.entries, names);
            Fix(a.favouriteEntries, names);
            if (names.Count > 0)
                Kit.Log?.Msg("Product Manager: put the right picture on " + string.Join(", ", names)
                             + " (drawn after the list was made, so it was showing the product it was made from).");
        }
        catch (Exception ex)
        {
            if (++_errors > 5) Kit.Log?.Warning($"{LabHost.Def.Title}: Product Manager pictures ({ex.Message}).");
        }
    }

    private static void Fix(Il2CppSystem.Collections.Generic.List<ProductEntry> list, List<string> names)
    {
        if (list == null) return;
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e == null || e.Icon == null) continue;
            var def = e.Definition;
            var want = def?.Icon;
            if (want == null) continue;
            var shown = e.Icon.sprite;
            // Sprites are compared by native pointer, since two wrappers of one sprite are
            // different objects.
            if (shown != null && shown.Pointer == want.Pointer) continue;
            e.Icon.sprite = want;
            // Each product is named in the log only once per session.
            if (Told.Add(def.ID)) names.Add(def.Name);
        }
    }

    /// <summary>Only the first lab that runs these checks in the process
    /// keeps doing them; the others stay out of its way.</summary>
    private static bool Mine()
    {
        try
        {
            string n = LabHost.Def.Ns;
            var slot = AppDomain.CurrentDomain.GetData(Slot) as string;
            // The first lab to claim the slot keeps it. If the slot can't be read, this lab runs
            // the checks anyway.
            if (slot == null) { AppDomain.CurrentDomain.SetData(Slot, n); return true; }
            return slot == n;
        }
        catch { return true; }
    }
}
