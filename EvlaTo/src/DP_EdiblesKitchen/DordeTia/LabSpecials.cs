using System;
using System.Text;
using UnityEngine;
using MelonLoader;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSystem.Collections.Generic;

namespace DP_EdiblesKitchen.DordeTia
{
    // The special customers also buy the lab's own drug type: every group on the live SpecialCustomerManager gets it added to
    // its drug preferences. A slow tick checks this, so a manager that only exists after a load is caught up as soon as its
    // groups are there.
    internal static class LabSpecials
    {
        static int _doneFor = -1;        // manager instance the list was last updated for
        public static string Report = "";// who each drug pays a premium for, for diagnostics
        static float _next;

        public static void Tick()
        {
            // Uses unscaled time, so the five-second pace holds even when game time is paused or
            // scaled.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f;
            // On any failure the warning is logged and the next try waits a minute rather than
            // five seconds.
            try
            {
                // the drug type the lab makes.
                var lab = LabHost.Def;
                if (lab == null) return;
                var drug = lab.Compat;
                if (!NetworkSingleton<SpecialCustomerManager>.InstanceExists) { _doneFor = -1; return; } // gone with a save, so it is awaited again
                var mgr = NetworkSingleton<SpecialCustomerManager>.Instance;

                var groups = mgr._specialCustomerGroups;
                if (groups == null || groups.Count == 0) return;    // the customer groups come a little later

                // A manager made after a load has a different instance ID, so every group is gone
                // over again for it.
                int id = mgr.GetInstanceID();
                if (_doneFor == id) return;                         // caught up for this manager already

                var sb = new StringBuilder();
                int added = 0;
                for (int i = 0; i < groups.Count; i++)
                {
                    var c = groups[i];
                    if (c == null) continue;
                    // a group without a preference list gets one.
                    if (c.DrugPreference == null) c.DrugPreference = new List<EDrugType>();
                    // The Contains check keeps repeat passes from adding the drug twice to the
                    // same group.
                    if (!c.DrugPreference.Contains(drug)) { c.DrugPreference.Add(drug); added++; }
                    sb.Append(c.GroupName).Append(':');
                    for (int d = 0; d < c.DrugPreference.Count; d++) sb.Append(' ').Append(c.DrugPreference[d]);
                    sb.Append("; ");
                }
                Report = sb.ToString();
                _doneFor = id;                                      // only once decided, so a load that arrives late is still caught
                if (added > 0) ZenroLix.Kit.Log?.Msg(LabHost.Def.Title + ": special customers who buy " + drug + " now: " + Report);
            }
            catch (Exception ex) { ZenroLix.Kit.Log?.Warning(LabHost.Def?.Title + ": special customers (" + ex.Message + ")."); _next = Time.unscaledTime + 60f; }
        }

        /// <summary>
        /// Forces an immediate full pass, ignoring both the five-second pace and the manager
        /// already handled.
        /// </summary>
        public static string DevInfo()
        {
            _doneFor = -1; _next = 0f;   // show what is there now, not what an earlier manager had
            Tick();
            return Report;
        }
    }
}
