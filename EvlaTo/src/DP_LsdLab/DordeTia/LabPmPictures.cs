using System;
using System.Collections.Generic;
using DP_LsdLab.ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;

namespace DP_LsdLab.DordeTia
{
    /// <summary>
    /// The product manager's two lists, the catalogue and the favourites, keep the picture each entry had
    /// when it was built. Every few seconds each entry whose picture differs from its product's current
    /// one is given the current one.
    /// </summary>
    internal static class LabPmPictures
    {
        /// <summary>
        /// App-domain key shared by every lab loaded in the same process.
        /// </summary>
        private const string Slot = "EldeLio.Labs.ProductManagerPictures";
        /// <summary>
        /// Each product is named in the log only once, however often its entry is corrected.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static float _next;
        private static float _fastUntil;
        private static int _errors;

        /// <summary>
        /// Scene change: the lists are rebuilt after a load, so checks are frequent for a while after it.
        /// </summary>
        public static void Loaded()
        {
            _fastUntil = Time.unscaledTime + 240f;
            _next = Time.unscaledTime + 2f;
        }

        public static void Update()
        {
            // Stops after more than five failures; losing the slot sets 99 so this lab never
            // checks again.
            if (_errors > 5 || Time.unscaledTime < _next) return;
            // Every 2 seconds for 240 seconds after a load, every 15 seconds otherwise.
            _next = Time.unscaledTime + (Time.unscaledTime < _fastUntil ? 2f : 15f);
            if (!Mine()) { _errors = 99; return; }
            try
            {
                var pm = PlayerSingleton<ProductManagerApp>.Instance;
                if (pm == null) return;
                var changed = new List<string>();
                Fix(pm.entries, changed);
                Fix(pm.favouriteEntries, changed);
                if (changed.Count > 0)
                    Kit.Log?.Msg("Product Manager: put the right picture on " + string.Join(", ", changed)
                        + " (drawn after the list was made, so it was showing the product it was made from).");
            }
            catch (Exception e)
            {
                if (++_errors > 5) Kit.Log?.Warning(LabHost.Def.Title + ": Product Manager pictures (" + e.Message + ").");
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
                var pic = prod?.Icon;
                if (pic == null) continue;
                var now = entry.Icon.sprite;
                // Compared by native pointer, since two wrapper objects can stand for the same
                // sprite.
                if (now != null && now.Pointer == pic.Pointer) continue;
                entry.Icon.sprite = pic;
                if (Told.Add(prod.ID)) names.Add(prod.Name);
            }
        }

        /// <summary>
        /// Only one lab does this work: the first to claim the slot in the app domain keeps it, and any
        /// other lab stands down.
        /// </summary>
        private static bool Mine()
        {
            try
            {
                var id = LabHost.Def.Ns;
                var marked = AppDomain.CurrentDomain.GetData(Slot) as string;
                if (marked == null) { AppDomain.CurrentDomain.SetData(Slot, id); return true; }
                // Only the lab whose namespace claimed the slot goes on; a second lab with the
                // same namespace counts as the owner too.
                return marked == id;
            }
            catch { return true; }
        }
    }
}
