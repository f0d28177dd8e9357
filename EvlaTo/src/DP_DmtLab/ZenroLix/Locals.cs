using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using UnityEngine;
using DP_DmtLab.ElleFen;



namespace DP_DmtLab.ZenroLix;

/// <summary>
/// Gives each new customer two connections to locals, the nearest ones in the customer's region, and one the player already knows if
/// none of them is known yet, so that the customer can be approached. The locals are looked up again every minute rather than kept for good.
/// </summary>
internal static class Locals
{
    private const int Nearest = 2;
    private static float _next;
    private static bool _warned;
    /// <summary>
    /// Far in the past, so the first Keep after a reset looks the locals up at once.
    /// </summary>
    private static float _localsAt = -100f;
    private static readonly List<NPC> _locals = new List<NPC>();
    /// <summary>
    /// Keyed by the native pointer, so two wrappers of one game object count as the same local.
    /// </summary>
    private static readonly HashSet<IntPtr> _localSet = new HashSet<IntPtr>();
    /// <summary>
    /// Each customer's sample check is logged only the first time it is joined.
    /// </summary>
    private static readonly HashSet<IntPtr> _reported = new HashSet<IntPtr>();

    /// <summary>Forgets the locals and the customers already reported, for a new scene.</summary>
    public static void Reset()
    {
        _locals.Clear();
        _localSet.Clear();
        _reported.Clear();
        _localsAt = -100f;
        _next = 0;
    }

    /// <summary>At most every five seconds, links each of the given customers to the locals.</summary>
    public static void Keep(IList<NPC> ours, string title)
    {
        if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
        // The next time is set before the work, so a call that throws still waits the full five
        // seconds.
        _next = Time.unscaledTime + 5f;
        try
        {
            // Looked up again when there are none, when the first is gone, or after a minute.
            if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f) FindLocals();
            if (_locals.Count == 0) return;

            foreach (var n in ours) if (n != null) Link(n, title);
        }
        catch (Exception e) { if (!_warned) { _warned = true; Kit.Log?.Warning(title + ": linking customers to the locals (" + e.Message + ")."); } }
    }

    private static void FindLocals()
    {
        _localsAt = Time.unscaledTime;
        _locals.Clear();
        _localSet.Clear();
        Schedule2.LocalsCache.Fill(_locals, _localSet);
    }

    private static bool Has(Il2CppSystem.Collections.Generic.List<NPC> list, NPC n)
    {
        // Matched by pointer rather than by wrapper, as with the sets above.
        for (int i = 0; i < list.Count; i++)
        { var c = list[i]; if (c != null && c.Pointer == n.Pointer) return true; }
        return false;
    }

    /// <summary>Joins the two both ways.</summary>
    private static void Join(NPC me, NPC local)
    {
        // Link has already checked that the customer's RelationData is not null. A local without
        // it is joined one way only.
        var mine = me.RelationData.Connections;
        if (!Has(mine, local)) mine.Add(local);
        var theirs = local.RelationData?.Connections;
        if (theirs != null && !Has(theirs, me)) theirs.Add(me);
    }

    private static void Link(NPC me, string title)
    {
        var rels = me.RelationData;
        var conns = rels?.Connections;
        if (conns == null) return;

        // Counted by pointer against the set of locals.
        int have = 0;
        bool knows = false;
        for (int i = 0; i < conns.Count; i++)
        {
            NPC c = conns[i];
            if (c == null || !_localSet.Contains(c.Pointer)) continue;
            have++;
            if (c.RelationData != null && c.RelationData.Unlocked) knows = true;
        }
        // Nothing to do once two locals are linked and either one of them, or the customer, is
        // already known.
        if (have >= Nearest && (knows || rels.Unlocked)) return;

        var here = me.transform.position;
        var reg = me.Region;
        var sameRegion = new List<NPC>();
        foreach (var l in _locals) if (l != null && l.Region == reg) sameRegion.Add(l);
        // With no local in the customer's region, all the locals are candidates.
        if (sameRegion.Count == 0) sameRegion.AddRange(_locals);
        // Nearest first. Squared distance keeps the same order without a square root.
        sameRegion.Sort((a, b) => (a.transform.position - here).sqrMagnitude.CompareTo((b.transform.position - here).sqrMagnitude));

        var joined = new List<string>();
        foreach (var l in sameRegion)
        {
            // Existing links count toward the two: a customer with one local link gets one new
            // one.
            if (have >= Nearest) break;
            if (Has(conns, l)) continue;
            Join(me, l);
            have++;
            if (l.RelationData.Unlocked) knows = true;
            joined.Add(l.FirstName);
        }
        // If none is known yet, one known local is added beyond the two, so a customer can end up
        // with three links.
        if (!knows && !rels.Unlocked)
            foreach (var n in sameRegion) if (n.RelationData.Unlocked && !Has(conns, n)) { Join(me, n); joined.Add(n.FirstName + " (you know them)"); break; }

        // Reported only with dev keys on, and only when something was joined.
        if (joined.Count == 0 || !FortifyApi.DevKeys) return;
        string diag = "";
        if (!_reported.Contains(me.Pointer))
        {
            _reported.Add(me.Pointer);
            try
            {
                var cust = me.GetComponent<Customer>();
                string why = null;
                bool valid = cust != null && cust.SampleOptionValid(ref why);
                diag = rels.Unlocked ? " Already a customer." : valid ? " A sample can be offered now." : " No sample yet: " + why + ".";
            }
            catch (Exception e) { diag = " (sample check: " + e.Message + ")"; }
        }
        Kit.Log?.Msg($"{title}: {me.FirstName} knows {string.Join(", ", joined)}.{diag}");
    }
}
