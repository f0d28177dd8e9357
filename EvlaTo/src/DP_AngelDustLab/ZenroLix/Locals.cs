/*
 * Gives each of the mod's own NPCs at least two connections among the game's local NPCs,
 * preferring locals in the same region and nearest first, and makes sure one link is to someone
 * already unlocked, so the mod's customers can be reached through people the player knows. Keep is
 * the throttled entry point: it refreshes the cached locals from Schedule2.LocalsCache and calls
 * Link for each NPC, which adds two-way links through Join. Reset clears the shared static caches
 * and timers for a new scene.
 */
using System.Collections.Generic;
using DP_AngelDustLab.ElleFen;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using UnityEngine;

namespace DP_AngelDustLab.ZenroLix;

// Links the mod's own customers to nearby locals, so they can be unlocked through
// someone the player knows.
internal static class Locals
{
    /// <summary>
    /// How many local connections each of the mod's NPCs should end up with.
    /// </summary>
    private const int Nearest = 2;

    /// <summary>
    /// Starts far in the past so the first Keep treats the cache as stale.
    /// </summary>
    private static float _localsAt = -100f;
    /// <summary>
    /// Earliest unscaled time at which Keep will do any work again.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Reset leaves this set, so only the first failure is ever logged.
    /// </summary>
    private static bool _warned;
    private static readonly List<NPC> _locals = new();
    /// <summary>
    /// Native pointers of the cached locals, so connections can be checked against them without a
    /// list scan.
    /// </summary>
    private static readonly HashSet<System.IntPtr> _localSet = new();
    /// <summary>
    /// Pointers of NPCs whose sample status has already been logged.
    /// </summary>
    private static readonly HashSet<System.IntPtr> _reported = new();

    public static void Reset()
    {
        _locals.Clear();
        _localSet.Clear();
        _reported.Clear();
        _localsAt = -100f;
        // Zero lets the next Keep call run at once.
        _next = 0f;
    }

    // Checked every five seconds at most; the locals are looked up again every minute.
    public static void Keep(IList<NPC> ours, string title)
    {
        if (ours == null || ours.Count == 0 || Time.unscaledTime < _next)
        {
            return;
        }

        _next = Time.unscaledTime + 5f;

        try
        {
            // Reloads when the cache is empty, when its first entry is a destroyed object, or when
            // it is over 60 seconds old.
            if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f)
            {
                FindLocals();
            }

            if (_locals.Count == 0)
            {
                return;
            }

            foreach (var mine in ours)
            {
                if (mine != null)
                {
                    Link(mine, title);
                }
            }
        }
        catch (System.Exception ex)
        {
            if (!_warned)
            {
                _warned = true;
                Kit.Log?.Warning(title + ": linking customers to the locals (" + ex.Message + ").");
            }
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
    /// Matches on the native Pointer rather than on the managed reference.
    /// </summary>
    private static bool Has(Il2CppSystem.Collections.Generic.List<NPC> list, NPC n)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            if (c != null && c.Pointer == n.Pointer)
            {
                return true;
            }
        }
        return false;
    }

    private static void Join(NPC me, NPC local)
    {
        var mine = me.RelationData.Connections;
        if (!Has(mine, local))
        {
            mine.Add(local);
        }

        // Mirror the link rather than linking one-way.
        var back = local.RelationData?.Connections;
        if (back != null && !Has(back, me))
        {
            back.Add(me);
        }
    }

    private static void Link(NPC me, string title)
    {
        NPCRelationData rel = me.RelationData;
        var conns = rel?.Connections;
        if (conns == null)
        {
            return;
        }

        // have counts connections that are cached locals; got records whether any of them is
        // unlocked.
        int have = 0;
        bool got = false;
        for (int i = 0; i < conns.Count; i++)
        {
            var c = conns[i];
            if (c == null || !_localSet.Contains(c.Pointer))
            {
                continue;
            }

            have++;
            if (c.RelationData != null && c.RelationData.Unlocked)
            {
                got = true;
            }
        }

        // Enough local connections, and one of them known (or already unlocked): done.
        if (have >= Nearest && (got || rel.Unlocked))
        {
            return;
        }

        var at = me.transform.position;
        var region = me.Region;

        // Locals in the same region come first; if there are none, every cached local is a
        // candidate.
        var candidates = new List<NPC>();
        foreach (var l in _locals)
        {
            if (l != null && l.Region == region)
            {
                candidates.Add(l);
            }
        }
        if (candidates.Count == 0)
        {
            candidates.AddRange(_locals);
        }
        // Sorted nearest first by squared distance, which gives the same order as true distance.
        candidates.Sort((a, b) => ((a.transform.position - at).sqrMagnitude)
            .CompareTo((b.transform.position - at).sqrMagnitude));

        var named = new List<string>();
        foreach (var local in candidates)
        {
            // With one local link already, only the nearest unconnected candidate is added,
            // bringing have to 2.
            if (have >= Nearest)
            {
                break;
            }
            if (Has(conns, local))
            {
                continue;
            }

            Join(me, local);
            have++;
            if (local.RelationData.Unlocked)
            {
                got = true;
            }
            named.Add(local.FirstName);
        }

        // Make sure at least one link is to someone the player already knows.
        if (!got && !rel.Unlocked)
        {
            foreach (var local in candidates)
            {
                if (local.RelationData.Unlocked && !Has(conns, local))
                {
                    Join(me, local);
                    named.Add(local.FirstName + " (you know them)");
                    break;
                }
            }
        }

        // Nothing is logged unless links were added and dev keys are on.
        if (named.Count <= 0 || !FortifyApi.DevKeys)
        {
            return;
        }

        // Once per customer, say whether a sample can be offered.
        var note = "";
        // The sample note is added only the first time an NPC is reported; later reports name the
        // links alone.
        if (!_reported.Contains(me.Pointer))
        {
            _reported.Add(me.Pointer);
            try
            {
                var customer = me.GetComponent<Il2CppScheduleOne.Economy.Customer>();
                string reason = null;
                bool valid = customer != null && customer.SampleOptionValid(ref reason);
                note = rel.Unlocked ? " Already a customer."
                    : valid ? " A sample can be offered now."
                    : " No sample yet: " + reason + ".";
            }
            catch (System.Exception ex)
            {
                note = " (sample check: " + ex.Message + ")";
            }
        }
        Kit.Log?.Msg(title + ": " + me.FirstName + " knows " + string.Join(", ", named) + "." + note);
    }
}
