using System;
using System.Collections.Generic;
using DP_PillPress.ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    // The Product Manager can show a row with another picture than the
    // product's own icon; this puts each product's icon back. It polls every
    // 2 seconds for a while after loading, then every 15. Only one Lab per
    // process does it, claimed through a slot in the AppDomain.
    internal static class LabPmPictures
    {
        public static void Loaded()
        {
            // Fast polling for four minutes after loading.
            _fastUntil = Time.unscaledTime + 240f;
            _next = Time.unscaledTime + 2f;
        }

        private static float _next;
        private static float _fastUntil;
        private static int _errors;
        public static void Update()
        {
            // More than five errors, or losing the slot to another Lab, stops this for the rest of
            // the process.
            if (_errors > 5 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + (Time.unscaledTime < _fastUntil ? 2f : 15f);
            if (!Mine()) { _errors = 99; return; }
            try
            {
                var app = PlayerSingleton<ProductManagerApp>.Instance;
                if (app == null) return;
                var names = new List<string>();
                Fix(app.entries, names);
                Fix(app.favouriteEntries, names);
                // Logged only when something changed, and each product is named once per process.
                if (names.Count > 0) Kit.Log?.Msg("Product Manager: put the right picture on " + string.Join(", ", names) + " (drawn after the list was made, so it was showing the product it was made from).");
            }
            catch (Exception ex) { if (++_errors > 5) Kit.Log?.Warning($"{LabHost.Def.Title}: Product Manager pictures ({ex.Message})."); }
        }

        private static void Fix(Il2CppSystem.Collections.Generic.List<ProductEntry> list, List<string> names)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e == null || e.Icon == null) continue;
                var d = e.Definition;
                var solo = d?.Icon;
                if (solo == null) continue;
                var shown = e.Icon.sprite;
                // Rows already showing the product's own icon are left alone.
                if (shown != null && shown.Pointer == solo.Pointer) continue;
                e.Icon.sprite = solo;
                if (Told.Add(d.ID)) names.Add(d.Name);
            }
        }

        // The first Lab to call in claims the slot with its namespace; a Lab
        // with another namespace stands down.
        private static bool Mine()
        {
            try
            {
                string mine = LabHost.Def.Ns;
                // AppDomain data is shared by every assembly in the process, so each Lab sees the
                // same slot.
                string current = System.AppDomain.CurrentDomain.GetData(Slot) as string;
                if (current == null) { System.AppDomain.CurrentDomain.SetData(Slot, mine); return true; }
                return current == mine;
            }
            catch { return true; }
        }

        private static readonly HashSet<string> Told = new(StringComparer.OrdinalIgnoreCase);
        private const string Slot = "EldeLio.Labs.ProductManagerPictures";
    }
}
