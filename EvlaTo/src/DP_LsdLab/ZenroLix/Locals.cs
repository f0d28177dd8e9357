/*
 * Links a mod's customers to nearby locals, both ways. Keep runs at most once every five seconds
 * of unscaled time. It refills the cached locals from LocalsCache when needed, then calls Link for
 * each non-null customer. Link counts the customer's connections that are cached locals, tops them
 * up to two from the same region, nearest first, and makes sure one of them is unlocked. Reset
 * empties the cache and clears the throttle, so the next Keep scans again.
 */
using System;
using System.Collections.Generic;
using Schedule2;
using Il2Cpp = Il2CppScheduleOne.NPCs;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using S1 = Il2CppScheduleOne;
using UnityEngine;

namespace DP_LsdLab.ZenroLix
{
    // Connects a mod's own customers to the nearest locals, in both of their relation lists.
    internal static class Locals
    {
        /// <summary>
        /// Starts far in the past, so the first age check sees an old cache.
        /// </summary>
        private static float _localsAt = -100f;
        // how many locals each customer should know
        private const int Nearest = 2;

        private static float _next;
        private static bool _warned;
        private static readonly List<Il2Cpp.NPC> _locals = new List<Il2Cpp.NPC>();
        private static readonly HashSet<IntPtr> _localSet = new HashSet<IntPtr>();
        /// <summary>
        /// Native pointers of customers whose sample status has been logged, so each is reported
        /// once.
        /// </summary>
        private static readonly HashSet<IntPtr> _reported = new HashSet<IntPtr>();

        public static void Reset() { _locals.Clear(); _localSet.Clear(); _reported.Clear(); _localsAt = -100f; _next = 0; }

        public static void Keep(IList<Il2Cpp.NPC> ours, string title)
        {
            if (ours == null || ours.Count == 0) return;
            if (Time.unscaledTime < _next) return;
            // A call at 12.0 s sets the next allowed run to 17.0 s; calls before that return at
            // once.
            _next = Time.unscaledTime + 5f;
            try
            {
                // The cache is refilled when it is empty, when its first entry has become null (as
                // after a scene change), or when it is over 60 seconds old.
                if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f) FindLocals();
                if (_locals.Count == 0) return;                 // nothing linkable in this scene yet
                foreach (var n in ours) if (n != null) Link(n, title);
            }
            catch (Exception e)
            { if (!_warned) { _warned = true; Kit.Log?.Warning(title + ": linking customers to the locals (" + e.Message + ")."); } }
        }

        private static void FindLocals()
        {
            _localsAt = Time.unscaledTime; _locals.Clear(); _localSet.Clear();
            LocalsCache.Fill(_locals, _localSet);
        }

        /// <summary>
        /// Compares native pointers, so two wrappers around the same NPC count as one.
        /// </summary>
        private static bool Has(Il2CppSystem.Collections.Generic.List<Il2Cpp.NPC> list, Il2Cpp.NPC n)
        { for (int i = 0; i < list.Count; i++) { var x = list[i]; if (x != null && x.Pointer == n.Pointer) return true; } return false; }

        // the relation in both of its books
        private static void Join(Il2Cpp.NPC me, Il2Cpp.NPC local)
        {
            var ref1 = me.RelationData.Connections;
            if (!Has(ref1, local)) ref1.Add(local);
            var ref2 = local.RelationData?.Connections;
            // The local's side may have no relation data; then only the customer's list gets the
            // link.
            if (ref2 != null && !Has(ref2, me)) ref2.Add(me);
        }

        private static void Link(Il2Cpp.NPC me, string title)
        {
            var data = me.RelationData; var ref1 = data?.Connections;
            if (ref1 == null) return;

            int known = 0; bool unlocked = false;
            for (int i = 0; i < ref1.Count; i++)
            {
                var c = ref1[i]; if (c == null) continue;
                if (!_localSet.Contains(c.Pointer)) continue;
                known++;
                if (c.RelationData != null && c.RelationData.Unlocked) unlocked = true;
            }
            // A customer that already knows two cached locals is left alone, but only when one of
            // them or the customer itself is unlocked.
            if (known >= Nearest && (unlocked || data.Unlocked)) return;

            var at = me.transform.position; var reg = me.Region;
            var pool = new List<Il2Cpp.NPC>();
            foreach (var c in _locals) if (c != null && c.Region == reg) pool.Add(c);
            if (pool.Count == 0) pool.AddRange(_locals);    // nobody in this region
            // Sorts by squared distance, which gives the same order as true distance without
            // square roots.
            pool.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));

            var added = new List<string>();
            foreach (var c in pool)
            {
                if (known >= Nearest) break;
                if (Has(ref1, c)) continue;
                Join(me, c);
                known++;
                if (c.RelationData.Unlocked) unlocked = true;
                added.Add(c.FirstName);
            }
            // one unlocked relation, near or not
            if (!unlocked && !data.Unlocked)
                foreach (var c in pool)
                    if (c.RelationData.Unlocked && !Has(ref1, c)) { Join(me, c); added.Add(c.FirstName + " (you know them)"); break; }

            // with dev keys on, log who was linked, and once per customer whether a sample can be offered
            if (added.Count == 0 || !FortifyApi.DevKeys) return;
            string why = "";
            // Dev keys on: the sample check runs for each customer only on the first time it gains
            // new links.
            if (!_reported.Contains(me.Pointer))
            {
                _reported.Add(me.Pointer);
                try
                {
                    var cust = me.GetComponent<S1.Economy.Customer>();
                    string reason = null;
                    bool ok = cust != null && cust.SampleOptionValid(ref reason);
                    why = data.Unlocked ? " Already a customer." : ok ? " A sample can be offered now." : " No sample yet: " + reason + ".";
                }
                catch (Exception e) { why = " (sample check: " + e.Message + ")"; }
            }
            Kit.Log?.Msg($"{title}: {me.FirstName} knows {string.Join(", ", added)}.{why}");
        }
    }
}
