/*
 * Keeps the phone's product manager entries showing each product's current icon, correcting any
 * entry whose sprite still points at an older picture. Update is polled and throttled: every 2
 * seconds until 4 minutes after Loaded, every 15 seconds otherwise. A process-wide AppDomain slot
 * lets only the first loaded copy with a given namespace do the work.
 */
using System;
using System.Collections.Generic;
using DP_PreRollShop.ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DP_PreRollShop.DordeTia
{
    /// <summary>
    /// Fix the icons the product-manager app's entries were given before the products' own
    /// pictures were ready.
    /// </summary>
    internal static class LabPmPictures
    {
        private const string Slot = "EldeLio.Labs.ProductManagerPictures";
        private static float _next;
        private static float _fastUntil;
        private static int _errors;

        /// <summary>
        /// Start the brisk scan: every 2 seconds for the first 4 minutes, then every 15.
        /// </summary>
        public static void Loaded()
        {
            // Before this is first called both fields are 0, so Update already runs but only at
            // the 15-second pace.
            _fastUntil = Time.unscaledTime + 240f;
            _next = Time.unscaledTime + 2f;
        }

        public static void Update()
        {
            // Six caught failures stop the scan for good, as does the 99 set when another copy
            // owns the slot.
            if (_errors > 5 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + (Time.unscaledTime < _fastUntil ? 2f : 15f);
            if (!Mine()) { _errors = 99; return; }   // another copy already owns this slot
            try
            {
                var pm = PlayerSingleton<ProductManagerApp>.Instance;
                if (pm == null) return;
                var names = new List<string>();
                Fix(pm.entries, names);
                Fix(pm.favouriteEntries, names);
                if (names.Count > 0)
                    ZenroLix.Kit.Log?.Msg("Product Manager: put the right picture on " + string.Join(", ", names)
                        + " (drawn after the list was made, so it was showing the product it was made from).");
            }
            catch (Exception e)
            {
                // The warning is logged only on the sixth failure, the same one that stops further
                // scans.
                if (++_errors > 5) ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": Product Manager pictures (" + e.Message + ").");
            }
        }

        private static void Fix(Il2CppSystem.Collections.Generic.List<ProductEntry> list, List<string> names)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var entry = list[i];
                if (entry == null || entry.Icon == null) continue;
                var prod = entry.Definition;
                var icon = prod?.Icon;
                if (icon == null) continue;                       // no picture to put on it
                var cur = entry.Icon.sprite;
                // Compared by native pointer, so an entry already showing the current icon is left
                // alone.
                if (cur != null && cur.Pointer == icon.Pointer) continue;
                entry.Icon.sprite = icon;
                // Each product's name is logged at most once per session, even if its entry has to
                // be corrected again.
                if (Told.Add(prod.ID)) names.Add(prod.Name);
            }
        }

        /// <summary>Only one copy tends the app's lists: the first to claim the shared slot.</summary>
        private static bool Mine()
        {
            try
            {
                var id = LabHost.Def.Ns;
                // AppDomain data is shared across assemblies in the process, so the first copy to
                // store its namespace here claims the slot and the others compare against it.
                if (!(AppDomain.CurrentDomain.GetData(Slot) is string owner)) { AppDomain.CurrentDomain.SetData(Slot, id); return true; }
                return owner == id;
            }
            catch { return true; }
        }

        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
