#if IL2CPP
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.UI.Relations;
using UnityEngine;
using ElleFen;
using ZenroLix;

namespace DordeTia
{
    /// <summary>
    /// Keeps a lab's customers showing: their potential-customer map marker is set up and
    /// refreshed, and the contact cards that belong to them redraw their blackout. The same is
    /// done for the customers they are connected to. In dev mode a report of their state is logged.
    /// </summary>
    internal static class LabMarks
    {
        /// <summary>The contact cards in the scene, by the customer they belong to; looked up again every 30 seconds.</summary>
        private static float _circlesAt = -100f;
        private static readonly Dictionary<IntPtr, List<RelationCircle>> Circles = new();
        private static readonly HashSet<IntPtr> Done = new();

        private static float _next;
        private static float _reportAt = -1f;
        private static bool _warned;
        private static int _reports;

        /// <summary>A new run starts the lists again.</summary>
        public static void Reset()
        {
            Circles.Clear();
            Done.Clear();
            _circlesAt = -100f;
            _next = 0f;
            _reportAt = -1f;
            _reports = 0;
        }

        /// <summary>Called while a run is on; does its work every 3 seconds.</summary>
        public static void Update(IList<NPC> ours)
        {
            if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 3f;
            // The first report waits for the world to be settled
            if (_reportAt < 0f) _reportAt = Time.unscaledTime + 25f;

            try
            {
                if (Time.unscaledTime - _circlesAt > 30f) FindCircles();

                // 1: our customers, themselves, first
                Done.Clear();
                foreach (var n in ours)
                    if (n != null && Done.Add(n.Pointer)) Refresh(n, true);
                // 2: the customers they are connected to; any already done are left alone
                foreach (var n in ours)
                {
                    var to = n != null ? n.RelationData?.Connections : null;
                    for (var i = 0; to != null && i < to.Count; i++)
                    {
                        var t = to[i];
                        if (t != null && Done.Add(t.Pointer)) Refresh(t, false);
                    }
                }

                if (FortifyApi.DevKeys && Time.unscaledTime > _reportAt)
                {
                    _reportAt = ++_reports < 2 ? Time.unscaledTime + 150f : float.MaxValue;
                    Report(ours);
                }
            }
            catch (Exception e)
            {
                if (_warned) return;
                _warned = true;
                Kit.Log?.Warning(LabHost.Def.Title + ": showing the customers on the map (" + e.Message + ").");
            }
        }

        private static void Refresh(NPC n, bool ours)
        {
            try
            {
                var c = n.GetComponent<Customer>();
                // Our own customers get their marker set up if they have none yet
                if (c != null)
                {
                    if (ours && c._potentialCustomerPoI_k__BackingField == null && c.NPC != null) c.SetupPoI();
                    c.UpdatePotentialCustomerPoI();
                }
                if (!Circles.TryGetValue(n.Pointer, out var list)) return;
                foreach (var r in list) if (r != null) r.UpdateBlackout();
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Kit.Log?.Warning($"{LabHost.Def.Title}: showing {n?.FirstName} on the map ({e.Message})."); }
            }
        }

        private static void FindCircles()
        {
            _circlesAt = Time.unscaledTime;
            Circles.Clear();
            var all = UnityEngine.Object.FindObjectsOfType<RelationCircle>(true);
            for (var i = 0; all != null && i < all.Length; i++)
            {
                var r = all[i];
                var npc = r != null ? r.AssignedNPC : null;
                if (npc == null) continue;
                if (!Circles.TryGetValue(npc.Pointer, out var list)) Circles[npc.Pointer] = list = new List<RelationCircle>();
                list.Add(r);
            }
        }

        private static void Report(IList<NPC> ours)
        {
            FindCircles();
            var sb = new StringBuilder(LabHost.Def.Title + ": customers on the map and in Contacts:");
            foreach (var n in ours)
            {
                if (n == null) continue;
                var d = n.RelationData;
                var c = n.GetComponent<Customer>();
                var marker = c != null ? c._potentialCustomerPoI_k__BackingField : null;
                Circles.TryGetValue(n.Pointer, out var cards);
                var known = new List<string>();
                var to = d?.Connections;
                for (var i = 0; to != null && i < to.Count; i++) if (to[i] != null && to[i].RelationData != null && to[i].RelationData.Unlocked) known.Add(to[i].FirstName);
                var toldAbout = d == null ? "?" : d.Unlocked ? "a customer already" : known.Count > 0 ? "knows " + string.Join(", ", known) + " (you know them)" : "knows nobody you know yet";
                sb.Append($"\n  {n.FirstName} {n.LastName} [{n.Region}]: {toldAbout}; map marker {(marker == null ? "none" : marker.enabled ? "SHOWN" : "hidden")}; contact cards {(cards != null ? cards.Count : 0)}");
            }
            Kit.Log?.Msg(sb.ToString());
        }
    }
}
#endif
