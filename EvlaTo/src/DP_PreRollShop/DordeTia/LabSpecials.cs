using System;
using System.Collections.Generic;
using System.Linq;
using S1API.Entities;
using S1API.Products.Properties;
using S1API.Quests;
using S1API.Regions;
using S1API.Storage;
using UnityEngine;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.DevUtilities;
using MelonLoader;
using DP_PreRollShop.ZenroLix;

namespace DP_PreRollShop.DordeTia;

/// <summary>
/// DORDETIA — special customer groups only take the drug kinds in their preference list, so
/// the running lab's drug kind is added to every group's list. Never removed; pure addition.
/// Re-checked every few seconds until it has been done for the current customer manager.
/// </summary>
internal static class LabSpecials
{
    private static float _next;
    private static int _doneFor = -1;
    public static string Report = "";

    public static void Tick()
    {
        // Runs at most every 5 unscaled seconds, so a paused or slowed game still rechecks.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 5f;
        try
        {
            var def = LabHost.Def;
            if (def == null) return;
            var drug = def.Compat;
            // With no manager there is nothing to patch; clearing the key makes the next manager
            // get the pass.
            if (!NetworkSingleton<SpecialCustomerManager>.InstanceExists) { _doneFor = -1; return; }
            var m = NetworkSingleton<SpecialCustomerManager>.Instance;
            var groups = m._specialCustomerGroups;
            if (groups == null || groups.Count == 0) return; // groups not built yet
            // The pass is keyed to this manager's instance ID, so a newly created manager is
            // patched again, while the same one is skipped.
            int key = m.GetInstanceID();
            if (_doneFor == key) return;
            var sb = new System.Text.StringBuilder();
            int added = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                if (g == null) continue;
                if (g.DrugPreference == null) g.DrugPreference = new Il2CppSystem.Collections.Generic.List<EDrugType>();
                // The Contains check keeps the pass idempotent: repeated runs never add the drug
                // twice.
                if (!g.DrugPreference.Contains(drug)) { g.DrugPreference.Add(drug); added++; }
                sb.Append(g.GroupName).Append(':');
                for (int k = 0; k < g.DrugPreference.Count; k++) sb.Append(' ').Append(g.DrugPreference[k]);
                sb.Append("; ");
            }
            Report = sb.ToString();
            _doneFor = key;
            if (added > 0) Kit.Log?.Msg($"{def.Title}: special customers who buy {drug} now: {Report}");
        }
        catch (Exception ex)
        {
            Kit.Log?.Warning($"{LabHost.Def?.Title}: special customers ({ex.Message}).");
            // After a failure, retry after 60 s instead of 5; _doneFor is not set, so the pass is
            // retried.
            _next = Time.unscaledTime + 60f; // back off
        }
    }

    /// <summary>Dev console: redo the preference pass and report.</summary>
    public static string DevInfo() { _doneFor = -1; _next = 0; Tick(); return Report; }
}
