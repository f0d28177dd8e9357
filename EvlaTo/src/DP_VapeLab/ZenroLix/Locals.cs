using System.Collections.Generic;
using UnityEngine;
using S1N = Il2CppScheduleOne.NPCs;

namespace DP_VapeLab.ZenroLix;

/// <summary>
/// Links this kit's dealers to the locals of the scene, both ways, and keeps the link.
/// The locals are rebuilt with each scene, so the link is remade while the kit runs.
/// </summary>
internal static class Locals
{
    /// <summary>How many locals each dealer is linked to.</summary>
    private const int Nearest = 2;

    /// <summary>Earliest time of the next pass; passes run at most every 5 s.</summary>
    private static float _next;

    /// <summary>This round's locals, kept between passes.</summary>
    private static readonly List<S1N.NPC> _locals = new();
    /// <summary>
    /// Keyed by native pointer, the same way Has compares NPCs.
    /// </summary>
    private static readonly HashSet<nint> _localSet = new();
    /// <summary>
    /// Dealers whose sample status was already logged; each dealer is logged once per round.
    /// </summary>
    private static readonly HashSet<nint> _reported = new();

    /// <summary>When the locals were last gathered; they are gathered again after a minute.</summary>
    private static float _localsAt = -100f;
    private static bool _warned;

    /// <summary>A new round has new locals: forget what was kept.</summary>
    public static void Reset()
    {
        _locals.Clear();
        _localSet.Clear();
        _reported.Clear();
        // -100 makes the 60 s age test pass on the first call.
        _localsAt = -100f;
        _next = 0f;
    }

    /// <summary>
    /// Keeps the link between each of <paramref name="ours"/> and the locals.
    /// </summary>
    public static void Keep(IList<S1N.NPC> ours, string title)
    {
        if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
        // The next time is set before the try, so a pass that throws also waits 5 s.
        _next = Time.unscaledTime + 5f;
        try
        {
            // Gather again when the list is empty, the first entry has been destroyed, or the list
            // is over 60 s old.
            if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f) FindLocals();
            if (_locals.Count == 0) return;    // a round with nobody in it

            foreach (var me in ours)
                if (me != null) Link(me, title);
        }
        catch (System.Exception ex)
        {
            // Say it once and keep going.
            if (!_warned)
            {
                _warned = true;
                Kit.Log?.Warning($"{title}: linking customers to the locals ({ex.Message}).");
            }
        }
    }

    /// <summary>The locals roster comes from Schedule2.LocalsCache.</summary>
    private static void FindLocals()
    {
        _localsAt = Time.unscaledTime;
        _locals.Clear();
        _localSet.Clear();
        Schedule2.LocalsCache.Fill(_locals, _localSet);
    }

    private static bool Has(Il2CppSystem.Collections.Generic.List<S1N.NPC> list, S1N.NPC n)
    {
        for (int i = 0; i < list.Count; i++)
        {
            S1N.NPC c = list[i];
            // Compared by native pointer rather than by wrapper object.
            if (c != null && c.Pointer == n.Pointer) return true;
        }
        return false;
    }

    /// <summary>Both ways: a confirmation that knows only the seller finds nobody.</summary>
    private static void Join(S1N.NPC me, S1N.NPC local)
    {
        var mine = me.RelationData.Connections;
        // Each side is checked first, so repeated passes never add a duplicate.
        if (!Has(mine, local)) mine.Add(local);

        var theirs = local.RelationData?.Connections;
        // A local with no relation data gets only the one-way link.
        if (theirs != null && !Has(theirs, me)) theirs.Add(me);
    }

    private static void Link(S1N.NPC me, string title)
    {
        var data = me.RelationData;
        var linked = data?.Connections;
        if (linked == null) return;

        // Counted, and what is already there kept, checked against the locals themselves.
        int have = 0;
        bool knows = false;
        for (int i = 0; i < linked.Count; i++)
        {
            S1N.NPC n = linked[i];
            // Only links to this round's locals count; connections left from an earlier scene are
            // ignored.
            if (n == null || !_localSet.Contains(n.Pointer)) continue;
            have++;
            if (n.RelationData != null && n.RelationData.Unlocked) knows = true;
        }
        // Done once there are 2 local links and either one of them or the dealer is already
        // unlocked.
        if (have >= Nearest && (knows || data.Unlocked)) return;

        var at = me.transform.position;
        var region = me.Region;

        var pool = new List<S1N.NPC>();
        foreach (var n in _locals)
            if (n != null && n.Region == region) pool.Add(n);
        if (pool.Count == 0) pool.AddRange(_locals);  // someone is better than a sale that cannot start

        // Squared distances keep the same order without square roots: 3 m and 4 m compare as 9 and
        // 16.
        pool.Sort((a, b) =>
        {
            var da = a.transform.position - at;
            var db = b.transform.position - at;
            return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
        });

        var added = new List<string>();

        foreach (var n in pool)
        {
            if (have >= Nearest) break;
            if (Has(linked, n)) continue;

            Join(me, n);
            have++;
            if (n.RelationData.Unlocked) knows = true;
            added.Add(n.FirstName);
        }

        // If nobody linked is known to the player yet, add the nearest one who is.
        if (!knows && !data.Unlocked)
        {
            // This extra link can raise the total to Nearest + 1, which is 3.
            foreach (var n in pool)
            {
                if (n.RelationData.Unlocked && !Has(linked, n))
                {
                    Join(me, n);
                    added.Add(n.FirstName + " (you know them)");
                    break;
                }
            }
        }

        // With dev keys on, report the new links and, once per dealer, whether a sample can be offered.
        if (added.Count > 0 && FortifyApi.DevKeys)
        {
            string note = "";
            // The new links are logged on every pass that adds some, but the sample check only
            // once per dealer.
            if (!_reported.Contains(me.Pointer))
            {
                _reported.Add(me.Pointer);
                try
                {
                    var customer = me.GetComponent<Il2CppScheduleOne.Economy.Customer>();
                    string reason = null;
                    bool offered = customer != null && customer.SampleOptionValid(ref reason);
                    note = data.Unlocked ? " Already a customer."
                        : offered ? " A sample can be offered now." : $" No sample yet: {reason}.";
                }
                catch (System.Exception ex) { note = $" (sample check: {ex.Message})"; }
            }
            Kit.Log?.Msg($"{title}: {me.FirstName} knows {string.Join(", ", added)}.{note}");
        }
    }
}
