using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using S1API.GameTime;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using DP_VapeLab.ZenroLix;
using M = DP_VapeLab.ZenroLix.Kit;

namespace DP_VapeLab.DordeTia
{
    /// <summary>
    /// Special customers only buy a few kinds of drug, and their groups live on the special customer manager.
    /// Every five seconds, once per manager instance, the pack's drug is added to every group that doesn't have it yet.
    /// </summary>
    internal static class LabSpecials
    {
        private static float _next;
        private static int _doneFor = -1;
        public static string Report = "";

        public static void Tick()
        {
            // Unscaled time, so the five-second pace holds while the game is paused or
            // time-scaled.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f;
            try
            {
                var def = LabHost.Def;
                if (def == null) return;
                EDrugType drug = def.Compat;
                // With no manager, the mark is cleared so that the next manager gets the pass.
                if (!NetworkSingleton<SpecialCustomerManager>.InstanceExists) { _doneFor = -1; return; }
                var manager = NetworkSingleton<SpecialCustomerManager>.Instance;
                var groups = manager._specialCustomerGroups;
                // An empty list isn't marked done, so the pass is tried again in five seconds.
                if (groups == null || groups.Count == 0) return;
                // The instance ID tells one manager from the next, so a fresh manager after a load
                // is patched again.
                int id = manager.GetInstanceID();
                if (_doneFor == id) return; // this list is already in place
                var sb = new StringBuilder();
                int added = 0;
                for (int i = 0; i < groups.Count; i++)
                {
                    var g = groups[i];
                    if (g == null) continue;
                    if (g.DrugPreference == null) g.DrugPreference = new Il2CppSystem.Collections.Generic.List<EDrugType>();
                    // The Contains check keeps the drug from being added twice. Only real
                    // additions count towards the log.
                    if (!g.DrugPreference.Contains(drug)) { g.DrugPreference.Add(drug); added++; }
                    sb.Append(g.GroupName).Append(':');
                    for (int j = 0; j < g.DrugPreference.Count; j++) sb.Append(' ').Append(g.DrugPreference[j]);
                    sb.Append("; ");
                }
                Report = sb.ToString();
                _doneFor = id;
                if (added > 0) M.Log?.Msg(def.Title + ": special customers who buy " + drug + " now: " + Report);
            }
            catch (Exception e)
            {
                M.Log?.Warning(LabHost.Def?.Title + ": special customers (" + e.Message + ").");
                // A failure leaves the mark unset and waits a minute before trying again.
                _next = Time.unscaledTime + 60f;
            }
        }

        /// <summary>For the console: forget what was done and run the pass again (a fresh list may be in place).</summary>
        public static string DevInfo()
        {
            // Clearing both the mark and the timer lets the Tick below run at once.
            _doneFor = -1;
            _next = 0f;
            Tick();
            return Report;
        }
    }
}
