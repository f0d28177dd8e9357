using System;
using System.Text;
using DP_PoppyLab.ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace DP_PoppyLab.DordeTia
{
    /// <summary>Every "special customer" group is taught the lab's product. The lab's drug
    /// type is added to each group's DrugPreference, so those buyers will take it too. This
    /// is done once for each manager instance and checked every five seconds while the world
    /// runs.</summary>
    internal static class LabSpecials
    {
        // Checked every five seconds, not every frame.
        static float _next;

        // The instance id of the manager already patched; -1 = none yet. Keying on the
        // instance means a new scene's manager gets patched again.
        static int _doneFor = -1;

        /// One entry per group, for the dev report: name, then what they buy.
        public static string Report = "";

        public static void Tick()
        {
            // Throttled on unscaled time, so a paused or slowed game still gets checked every five
            // seconds.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f;
            try
            {
                var lab = LabHost.Def;
                if (lab == null) return;
                EDrugType drug = lab.Compat;
                if (!NetworkSingleton<SpecialCustomerManager>.InstanceExists)
                {
                    // A new scene. Whatever is in _doneFor belongs to a world that's gone; the
                    // next manager that shows up is a brand new list to patch.
                    _doneFor = -1;
                    return;
                }
                SpecialCustomerManager m = NetworkSingleton<SpecialCustomerManager>.Instance;
                List<SpecialCustomerData> groups = m._specialCustomerGroups;
                if (groups == null || groups.Count == 0)
                {
                    // Not filled yet: nothing is recorded, so the next check looks again.
                    return;
                }
                // Patched once per manager instance; the same manager is skipped on later checks.
                int id = m.GetInstanceID();
                if (_doneFor == id) return;

                var sb = new StringBuilder();
                int added = 0;
                for (int i = 0; i < groups.Count; i++)
                {
                    SpecialCustomerData g = groups[i];
                    if (g == null) continue;
                    // Defensive: a group may come without a preference list.
                    if (g.DrugPreference == null)
                        g.DrugPreference = new List<EDrugType>();
                    // The Contains check makes repeat passes harmless: a forced pass from DevInfo
                    // adds nothing new.
                    if (!g.DrugPreference.Contains(drug))
                    {
                        g.DrugPreference.Add(drug);
                        added++;
                    }
                    sb.Append(g.GroupName).Append(':');
                    for (int p = 0; p < g.DrugPreference.Count; p++)
                        sb.Append(' ').Append(g.DrugPreference[p]);
                    sb.Append("; ");
                }
                Report = sb.ToString();
                // Recorded only after the whole loop. A throw part way leaves it unset, so the
                // retry walks every group again, and the Contains check stops a drug being added
                // twice.
                _doneFor = id;
                // Logged only when some group actually gained the drug.
                if (added > 0)
                    Kit.Log?.Msg(lab.Title + ": special customers who buy " + drug + " now: " + Report);
            }
            catch (Exception e)
            {
                Kit.Log?.Warning(LabHost.Def?.Title + ": special customers (" + e.Message + ").");
                // Try again in a minute rather than giving up for good.
                _next = Time.unscaledTime + 60f;
            }
        }

        public static string DevInfo()
        {
            // Clearing both forces a full pass right now, so the report is rebuilt even when
            // nothing changes.
            _doneFor = -1; _next = 0f;
            Tick();
            return Report;
        }
    }
}
