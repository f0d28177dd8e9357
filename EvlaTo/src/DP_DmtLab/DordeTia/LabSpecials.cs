/*
 * Every five seconds of unscaled time, adds the running lab's compatible drug to the
 * DrugPreference list of each special customer group. The work is done once per
 * SpecialCustomerManager instance, and the instance ID is kept so later ticks skip it. A summary
 * of each group's preferences is built along the way and kept in Report. DevInfo clears that
 * memory so the pass runs again at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using DP_DmtLab.ZenroLix;

namespace DP_DmtLab.DordeTia
{
    // Every few seconds, checks the special customer groups and adds the lab's compatible drug to each
    // group's DrugPreference once per manager instance. The result is kept in Report.
    internal static class LabSpecials
    {
        /// <summary>
        /// Instance ID of the manager whose groups were last patched; -1 means no patch is on
        /// record, so the next tick patches the groups.
        /// </summary>
        private static int _doneFor = -1;
        private static float _next;

        public static string Report = "";

        public static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            // The next check is pushed back before any work, so an early return below still waits
            // the full five seconds.
            _next = Time.unscaledTime + 5f;
            try
            {
                LabDef def = LabHost.Def;
                if (def == null) return;
                EDrugType drug = def.Compat;
                if (!NetworkSingleton<SpecialCustomerManager>.InstanceExists)
                {
                    _doneFor = -1;                   // the manager gets rebuilt
                    return;
                }
                SpecialCustomerManager mgr = NetworkSingleton<SpecialCustomerManager>.Instance;
                var list = mgr._specialCustomerGroups;
                if (list == null || list.Count == 0) return;

                // Keyed on the manager's instance ID, so a new manager object gets patched once
                // more, while the same one is only patched once.
                int key = mgr.GetInstanceID();
                if (_doneFor == key) return;

                var shown = new StringBuilder();
                int added = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    SpecialCustomerData sc = list[i];
                    if (sc == null) continue;
                    // A group with no preference list gets an empty one, so the Contains and Add
                    // below never meet null.
                    if (sc.DrugPreference == null) sc.DrugPreference = new Il2CppSystem.Collections.Generic.List<EDrugType>();
                    if (!sc.DrugPreference.Contains(drug))
                    {
                        sc.DrugPreference.Add(drug);
                        added++;
                    }
                    // Report gets one entry per group: its name, a colon, each preferred drug
                    // after a space, then "; ".
                    shown.Append(sc.GroupName).Append(':');
                    for (int j = 0; j < sc.DrugPreference.Count; j++) shown.Append(' ').Append(sc.DrugPreference[j]);
                    shown.Append("; ");
                }
                Report = shown.ToString();
                _doneFor = key;
                // Only a pass that actually changed a list is logged; a repeat pass over groups
                // that already hold the drug stays silent.
                if (added > 0)
                    Kit.Log?.Msg(def.Title + ": special customers who buy " + drug + " now: " + Report);
            }
            catch (Exception ex)
            {
                Kit.Log?.Warning(LabHost.Def?.Title + ": special customers (" + ex.Message + ").");
                // After an error the next attempt waits a minute instead of five seconds, so a
                // failing pass isn't retried and logged every few seconds.
                _next = Time.unscaledTime + 60f;
            }
        }

        // Forces a fresh run and returns its report.
        public static string DevInfo()
        {
            // Both resets are needed: clearing _doneFor alone would still wait for the throttle,
            // and clearing _next alone would stop at the done check.
            _doneFor = -1;
            _next = 0f;
            Tick();
            return Report;
        }
    }
}
