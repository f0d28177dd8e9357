using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using S1API.Product;
using DP_EdiblesKitchen.ZenroLix;

namespace DP_EdiblesKitchen.DordeTia
{
    /// <summary>Keeps the Product Manager (phone) entries showing their product's own current picture. When several
    /// copies of this class are loaded, only the one that claimed the shared slot first does the watching.</summary>
    internal static class LabPmPictures
    {
        /// <summary>
        /// Process-wide AppDomain data, so every loaded copy of this class sees the same slot.
        /// </summary>
        private const string Slot = "EldeLio.Labs.ProductManagerPictures";
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static float _next, _fastUntil;
        private static int _errors;

        /// <summary>After loading: check often for a while.</summary>
        public static void Loaded()
        {
            // Every 2 seconds for the first 4 minutes after loading, every 15 seconds after that.
            _fastUntil = UnityEngine.Time.unscaledTime + 240f;
            _next = UnityEngine.Time.unscaledTime + 2f;
        }

        public static void Update()
        {
            // More than five failures, or not owning the slot, stops this for the rest of the
            // session.
            if (_errors > 5 || UnityEngine.Time.unscaledTime < _next) return;
            _next = UnityEngine.Time.unscaledTime + (UnityEngine.Time.unscaledTime < _fastUntil ? 2f : 15f);
            // Another copy owns the slot. Setting 99 turns this copy off for good.
            if (!Mine()) { _errors = 99; return; }
            try
            {
                var app = PlayerSingleton<Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductManagerApp>.Instance;
                if (app == null) return;
                var names = new List<string>();
                Fix(app.entries, names);
                Fix(app.favouriteEntries, names);
                if (names.Count > 0) Kit.Log?.Msg("Product Manager: put the right picture on " + string.Join(", ", names)
                    + " (drawn after the list was made, so it was showing the product it was made from).");
            }
            catch (Exception ex)
            {
                if (++_errors > 5) Kit.Log?.Warning(LabHost.Def.Title + ": Product Manager pictures (" + ex.Message + ").");
            }
        }

        /// <summary>Give each of these entries its own product's picture.</summary>
        private static void Fix(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.ProductEntry> list, List<string> names)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e == null || e.Icon == null) continue;
                var prod = e.Definition;
                var proper = prod?.Icon;
                if (proper == null) continue;
                var got = e.Icon.sprite;
                // Compares native pointers, because two wrappers of the same sprite need not be
                // the same managed object.
                if (got != null && got.Pointer == proper.Pointer) continue;
                e.Icon.sprite = proper;
                // Each product is named in the log only the first time it is corrected.
                if (Told.Add(prod.ID)) names.Add(prod.Name);
            }
        }

        /// <summary>True when the shared slot holds this copy's namespace (claiming it if it is free).</summary>
        private static bool Mine()
        {
            try
            {
                var ns = LabHost.Def.Ns;
                var v = AppDomain.CurrentDomain.GetData(Slot) as string;
                // The first copy to get here claims the slot.
                if (v == null) { AppDomain.CurrentDomain.SetData(Slot, ns); return true; }
                return v == ns;
            }
            catch { return true; }
        }
    }
}
