/*
 * Tick is polled from outside and acts at most once every five seconds of unscaled time. Once the
 * special customer manager exists and its groups are filled, it adds the lab definition's Compat
 * drug type to each group's DrugPreference list. The manager's instance id is kept so the pass
 * runs once per manager, and it is forgotten when the manager disappears, so a reloaded scene gets
 * a new pass. Each pass rebuilds Report, a readable list of every group's preferences, and DevInfo
 * forces a fresh pass and returns it.
 */
using System;
using System.Linq;
using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using DP_PillPress.ZenroLix;
using Il2CppList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.SpecialCustomers.SpecialCustomerData>;

namespace DP_PillPress.DordeTia
{
    /// <summary>
    /// Adds the lab's drug to every special customer group's preference list, once per manager instance,
    /// so those customers start asking for it.
    /// </summary>
    internal static class LabSpecials
    {
        /// <summary>
        /// Instance id of the manager last handled; -1 means none has been handled yet or the last
        /// one went away.
        /// </summary>
        private static int _doneFor = -1;
        /// <summary>
        /// Unscaled-time moment before which Tick returns at once.
        /// </summary>
        private static float _next;
        public static string Report = "";

        public static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f;
            try
            {
                var def = LabHost.Def; if (def == null) return;
                EDrugType drug = def.Compat;
                if (!NetworkSingleton<SpecialCustomerManager>.InstanceExists) { _doneFor = -1; return; } // after scene unload
                SpecialCustomerManager mgr = NetworkSingleton<SpecialCustomerManager>.Instance;
                Il2CppList groups = mgr._specialCustomerGroups;
                if (groups == null || groups.Count == 0) return;           // not seeded yet
                int id = mgr.GetInstanceID();
                if (_doneFor == id) return;                                // once per manager instance
                var sb = new StringBuilder();
                int added = 0;
                for (int i = 0; i < groups.Count; i++)
                {
                    var g = groups[i];
                    if (g == null) continue;
                    // A null list is replaced first so the drug can be added to it.
                    if (g.DrugPreference == null) g.DrugPreference = new List<EDrugType>();
                    // The Contains check keeps a repeated pass from duplicating the drug, and
                    // added counts only real insertions, so the log line below appears only when
                    // something changed.
                    if (!g.DrugPreference.Contains(drug)) { g.DrugPreference.Add(drug); added++; }
                    sb.Append(g.GroupName).Append(':');
                    for (int j = 0; j < g.DrugPreference.Count; j++) sb.Append(' ').Append(g.DrugPreference[j]);
                    sb.Append("; ");
                }
                Report = sb.ToString();
                // Set only after the loop ends without an exception; a throw leaves the old id, so
                // the retry works on the same manager again.
                _doneFor = id;
                if (added > 0) Kit.Log?.Msg(def.Title + ": special customers who buy " + drug + " now: " + Report);
            }
            catch (Exception e)
            {
                Kit.Log?.Warning((LabHost.Def?.Title) + ": special customers (" + e.Message + ").");
                // Overrides the five-second step set at the top, so a failure waits a minute
                // before the next try.
                _next = Time.unscaledTime + 60f;                           // retry a minute from now
            }
        }

        public static string DevInfo()
        {
            // Clearing both fields gets Tick past the throttle and the once-per-manager check, so
            // Report is rebuilt now.
            _doneFor = -1; _next = 0f; Tick();
            return Report;
        }
    }
}
