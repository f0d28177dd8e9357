using System;
using System.Collections.Generic;
using ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;

namespace DordeTia;

// <summary>
// Keeps the Product Manager app's rows showing each product's current picture. A product
// whose picture changed after the app drew its list otherwise keeps the picture it was
// drawn with.
//
// <para>It looks every 2 seconds for the first four minutes after a save loads, every 15
// seconds after that. If another copy of this code has claimed the job, or it fails more
// than five times, it stops.</para>
// </summary>
internal static class LabPmPictures
{
    // claimed in the AppDomain by the first copy of this code that runs, so only that one
    // fixes the list
    private const string Slot = "EldeLio.Labs.ProductManagerPictures";
    private static float _next;
    private static float _fastUntil;
    private static int _errors;

    // <summary>On a save being loaded: the quick look, starting in two seconds, for four
    // minutes.</summary>
    public static void Loaded()
    {
        // Checks every 2 s for 240 s after the load, the first one 2 s from now.
        _fastUntil = Time.unscaledTime + 240f;
        _next = Time.unscaledTime + 2f;
    }

    public static void Update()
    {
        if (_errors > 5 || Time.unscaledTime < _next) return;
        // The next time is set before the work, so a pass that throws still waits its turn.
        _next = Time.unscaledTime + (Time.unscaledTime < _fastUntil ? 2f : 15f);
        // 99 stops this copy for good, and it never asks for the slot again.
        if (!Mine()) { _errors = 99; return; } // another copy of this is the one asking
        try
        {
            var app = PlayerSingleton<ProductManagerApp>.Instance;
            if (app == null) return;
            var fixedHere = new List<string>();
            Fix(app.entries,         fixedHere);
            Fix(app.favouriteEntries, fixedHere);
            if (fixedHere.Count > 0)
                Kit.Log?.Msg("Product Manager: put the right picture on " + string.Join(", ", fixedHere)
                             + " (drawn after the list was made, so it was showing the product it was made from).");
        }
        catch (Exception e) { if (++_errors > 5) Kit.Log?.Warning(LabHost.Def.Title + ": Product Manager pictures (" + e.Message + ")."); }
    }

    private static void Fix(Il2CppSystem.Collections.Generic.List<ProductEntry> list, List<string> names)
    {
        if (list is null) return;
        for (int i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            if (entry == null || entry.Icon == null) continue;
            var prod = entry.Definition;
            var mine = prod?.Icon;
            if (mine == null) continue;
            var drawn = entry.Icon.sprite;
            // The same native object means the row already shows the product's current picture.
            if (drawn != null && drawn.Pointer == mine.Pointer) continue;
            entry.Icon.sprite = mine;
            // Told only limits the log. The picture is set again whenever it differs.
            if (Told.Add(prod.ID)) names.Add(prod.Name);
        }
    }

    // true when this copy holds the slot, or took it because nobody held it yet
    private static bool Mine()
    {
        try
        {
            string ns = LabHost.Def.Ns;
            // The AppDomain is shared by every assembly in the process, so whichever copy calls
            // first stores its Ns and holds the slot.
            if (System.AppDomain.CurrentDomain.GetData(Slot) is not string claimed)
            {
                System.AppDomain.CurrentDomain.SetData(Slot, ns);
                return true;
            }
            return claimed == ns;
        }
        catch { return true; }
    }

    // products already reported, so each one is named in the log only once
    private static readonly HashSet<string> Told = new(StringComparer.OrdinalIgnoreCase);
}
