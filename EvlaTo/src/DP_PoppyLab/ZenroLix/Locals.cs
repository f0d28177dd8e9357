using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using UnityEngine;

namespace DP_PoppyLab.ZenroLix
{
    /// <summary>
    /// Gives the mod's own customers connections to the nearest local NPCs, so
    /// the player can be introduced to them through people already known.
    /// Each customer is joined to the locals nearest it in its own region (or
    /// among all locals when none share it), both ways, until it knows two.
    /// </summary>
    internal static class Locals
    {
        // How many locals each customer should know.
        private const int Nearest = 2;

        /// <summary>
        /// Starts far in the past so the cache counts as stale on the first check.
        /// </summary>
        private static float _localsAt = -100f;
        private static readonly List<NPC> _locals = new List<NPC>();
        /// <summary>
        /// Keyed by native pointer, because two managed wrappers of the same game object are not
        /// reference-equal.
        /// </summary>
        private static readonly HashSet<IntPtr> _localSet = new HashSet<IntPtr>();
        /// <summary>
        /// Customers whose sample state has already been logged. Cleared by Reset.
        /// </summary>
        private static readonly HashSet<IntPtr> _reported = new HashSet<IntPtr>();
        private static float _next;
        private static bool _warned;

        public static void Reset()
        {
            _locals.Clear();
            _localSet.Clear();
            _reported.Clear();
            _localsAt = -100f;
            _next = 0f;
        }

        public static void Keep(IList<NPC> ours, string title)
        {
            // Runs at most once every 5 seconds of unscaled time, so pausing does not stop it.
            // Null or empty lists do not advance the timer.
            if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f;
            try
            {
                // The cache is rebuilt when it is empty, when its first entry is
                // dead, or when a minute has passed since it was filled.
                if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f)
                    FindLocals();
                if (_locals.Count == 0) return;
                foreach (NPC n in ours)
                    if (n != null) Link(n, title);
            }
            catch (Exception ex)
            {
                // Said once per session.
                if (!_warned) { _warned = true; Kit.Log?.Warning(title + ": linking customers to the locals (" + ex.Message + ")."); }
            }
        }

        private static void FindLocals()
        {
            _localsAt = Time.unscaledTime;
            _locals.Clear();
            _localSet.Clear();
            Schedule2.LocalsCache.Fill(_locals, _localSet);
        }

        /// <summary>
        /// Matches by native pointer, for the same reason as _localSet.
        /// </summary>
        private static bool Has(Il2CppSystem.Collections.Generic.List<NPC> list, NPC n)
        {
            for (int i = 0; i < list.Count; i++)
            {
                NPC x = list[i];
                if (x != null && x.Pointer == n.Pointer) return true;
            }
            return false;
        }

        private static void Join(NPC me, NPC local)
        {
            Il2CppSystem.Collections.Generic.List<NPC> c = me.RelationData.Connections;
            if (!Has(c, local)) c.Add(local);
            // A local without relation data gets a one-way link: the customer knows the local, but
            // the local does not know the customer.
            Il2CppSystem.Collections.Generic.List<NPC> pc = local.RelationData?.Connections;
            if (pc != null && !Has(pc, me)) pc.Add(me);
        }

        private static void Link(NPC me, string title)
        {
            NPCRelationData d = me.RelationData;
            var c = d?.Connections;
            if (c == null) return;

            int known = 0;
            bool anyone = false;
            for (int i = 0; i < c.Count; i++)
            {
                NPC n = c[i];
                // Only connections in the locals cache count. Other customers or unknown NPCs are
                // ignored.
                if (n == null || !_localSet.Contains(n.Pointer)) continue;
                known++;
                if (n.RelationData != null && n.RelationData.Unlocked) anyone = true;
            }
            // A man who already knows enough locals, and is unlocked himself or
            // knows an unlocked one, is left alone.
            if (known >= Nearest)
            {
                if (anyone || d.Unlocked) return;
            }

            Vector3 at = me.transform.position;

            // Locals in his own region, or all of them when none share it.
            EMapRegion region = me.Region;
            var near = new List<NPC>();
            foreach (NPC o in _locals)
                if (o != null && o.Region == region) near.Add(o);
            if (near.Count == 0)
                near.AddRange(_locals);

            // Nearest first.
            near.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));
            var names = new List<string>();

            // Locals already known were counted above and are skipped here, so they are not
            // counted twice.
            foreach (NPC n in near)
            {
                if (known >= Nearest) break;
                if (!Has(c, n))
                {
                    Join(me, n);
                    known++;
                    if (n.RelationData.Unlocked) anyone = true;
                    names.Add(n.FirstName);
                }
            }

            // Without an unlocked contact, the nearest unlocked local not yet
            // known is added, so the player has someone to be introduced through.
            if (!anyone && !d.Unlocked)
                foreach (NPC k in near)
                    if (k.RelationData.Unlocked && !Has(c, k))
                        { Join(me, k); names.Add(k.FirstName + " (you know them)"); break; }

            // Logged only with dev keys enabled. "which" stays empty after the first report for a
            // customer.
            if (names.Count > 0 && ElleFen.FortifyApi.DevKeys)
            {
                string which = "";
                // The sample state is added only the first time a man is reported.
                if (!_reported.Contains(me.Pointer))
                {
                    _reported.Add(me.Pointer);
                    try
                    {
                        Customer cu = me.GetComponent<Customer>();
                        string why = null;
                        // SampleOptionValid fills in the reason when it returns false.
                        bool co = cu != null && cu.SampleOptionValid(ref why);
                        which = d.Unlocked ? " Already a customer." : co ? " A sample can be offered now." : " No sample yet: " + why + ".";
                    }
                    catch (Exception ex) { which = " (sample check: " + ex.Message + ")"; }
                }
                Kit.Log?.Msg(title + ": " + me.FirstName + " knows " + string.Join(", ", names) + "." + which);
            }
        }
    }
}
