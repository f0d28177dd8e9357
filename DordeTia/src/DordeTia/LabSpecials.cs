/*
 * Makes sure every special customer group lists the lab's drug type among its preferences. Tick
 * runs at most every 5 seconds of unscaled time and works once per SpecialCustomerManager
 * instance, matched by its instance ID. It waits while the groups are still empty. It records each
 * group's preferences in Report and logs only when a type was added. A failure is logged and backs
 * off for 60 seconds.
 */
using System;
using ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using UnityEngine;

namespace DordeTia
{
    /// <summary>Adds the lab's drug to every special customer group's preferences, once per
    /// manager instance, checked every 5 seconds.</summary>
    internal static class LabSpecials
    {
        private static float _next;
        /// <summary>
        /// Instance ID of the manager last handled, or -1 so the next tick handles whatever manager
        /// exists.
        /// </summary>
        private static int _doneFor = -1;
        public static string Report = "";

        public static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f;
            try
            {
                var def = LabHost.Def;
                if (def == null) return;
                // The lab definition's Compat value is used directly as the drug type.
                var drug = (EDrugType)def.Compat;
                if (!NetworkSingleton<SpecialCustomerManager>.InstanceExists) { _doneFor = -1; return; } // gone: reread a fresh instance
                var mgr = NetworkSingleton<SpecialCustomerManager>.Instance;
                var groups = mgr._specialCustomerGroups;
                if (groups == null || groups.Count == 0) return; // empty during scene load: retry next tick
                int id = mgr.GetInstanceID();
                // Once a manager is handled, later ticks skip it until a different instance
                // appears.
                if (_doneFor == id) return;
                var sb = new System.Text.StringBuilder();
                int added = 0;
                for (int i = 0; i < groups.Count; i++) // index loop — Il2Cpp List enumerator wants its own call
                {
                    var g = groups[i];
                    if (g == null) continue;
                    if (g.DrugPreference == null) g.DrugPreference = new Il2CppSystem.Collections.Generic.List<EDrugType>();
                    if (!g.DrugPreference.Contains(drug)) { g.DrugPreference.Add(drug); added++; }
                    sb.Append(g.GroupName).Append(':');
                    for (int k = 0; k < g.DrugPreference.Count; k++) sb.Append(' ').Append((object)g.DrugPreference[k]);
                    sb.Append("; ");
                }
                Report = sb.ToString();
                _doneFor = id;
                if (added > 0) Kit.Log?.Msg(def.Title + ": special customers who buy " + drug + " now: " + Report);
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": special customers (" + e.Message + ")."); _next = Time.unscaledTime + 60f; }
        }
        /// <summary>
        /// Clears the handled marker and the timer, so the next Tick rebuilds Report at once.
        /// </summary>
        public static string DevInfo() { _doneFor = -1; _next = 0f; Tick(); return Report; }
    }
}
