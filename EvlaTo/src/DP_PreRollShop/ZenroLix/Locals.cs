using System.Collections.Generic;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using UnityEngine;

namespace DP_PreRollShop.ZenroLix;
/// <summary>
/// Joins our named customers into the social life of the towns that already exist.
/// Relations are two-way, so both sides get the connection.
/// </summary>
internal static class Locals {
    /// <summary>
    /// Each customer is brought up to this many local connections.
    /// </summary>
    const int Nearest = 2;

    /// <summary>Every five seconds, links each of our customers to nearby locals.</summary>
    public static void Keep(IList<NPC> ours, string title) {
        // Runs at most once every 5 s of unscaled time, so it still runs while the game is paused.
        if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 5f;
        // Any failure ends this pass. The warning is printed once, and Reset does not clear it.
        try {
            // Gathered again when the list is empty, when its first entry has been destroyed, or
            // when it is over 60 s old.
            if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f) FindLocals();
            if (_locals.Count == 0) return;
            foreach (var me in ours)
                if (me != null) Link(me, title);
        } catch (System.Exception e) { if (!_warned) { _warned = true; Kit.Log?.Warning(title + ": linking customers to the locals (" + e.Message + ")."); } }
    }
    /// <summary>
    /// _next at 0 lets the next Keep call run at once.
    /// </summary>
    public static void Reset() { _locals.Clear(); _localSet.Clear(); _reported.Clear(); _localsAt = -100f; _next = 0f; }

    /// <summary>When the local list was last gathered; it is gathered again after a minute.</summary>
    static float _localsAt = -100f;

    static void FindLocals() {
        _localsAt = Time.unscaledTime;
        _locals.Clear();
        _localSet.Clear();
        // The set holds native pointers, so membership matches the object rather than one managed
        // wrapper of it.
        Schedule2.LocalsCache.Fill(_locals, _localSet);
    }

    static readonly List<NPC> _locals = new();
    static readonly HashSet<System.IntPtr> _localSet = new();
    static float _next;
    static bool _warned;

    static bool Has(Il2CppSystem.Collections.Generic.List<NPC> list, NPC n) {
        // Matches on Pointer because two wrappers can stand for the same native NPC.
        for (int i = 0; i < list.Count; i++) { var x = list[i]; if (x != null && x.Pointer == n.Pointer) return true; }
        return false;
    }

    /// <summary>Two-way, so each side lists the other.</summary>
    static void Join(NPC me, NPC local) {
        var mine = me.RelationData.Connections;
        if (!Has(mine, local)) mine.Add(local);
        // When the local has no relation data, only the customer's side gets the link.
        var theirs = local.RelationData?.Connections;
        if (theirs != null && !Has(theirs, me)) theirs.Add(me);
    }

    static readonly HashSet<System.IntPtr> _reported = new();

    /// <summary>Gives a customer at least two local connections, preferring its own region.</summary>
    static void Link(NPC me, string title) {
        var rel = me.RelationData; var list = rel?.Connections; if (list == null) return;
        int locals = 0; bool any = false;
        for (int i = 0; i < list.Count; i++) {
            var x = list[i]; if (x == null) continue;
            if (_localSet.Contains(x.Pointer)) { locals++; if (x.RelationData != null && x.RelationData.Unlocked) any = true; }
        }
        // Skips a customer that already has two locals and is either unlocked itself or has an
        // unlocked local among them.
        if (locals >= Nearest && (any || rel.Unlocked)) return;
        var at = me.transform.position;
        // Locals from the customer's own region, nearest first; all locals when there are none.
        var want = me.Region; var sameRegion = new List<NPC>();
        foreach (var l in _locals) if (l != null && l.Region == want) sameRegion.Add(l);
        // Copied so the sort below never reorders _locals.
        var pool = sameRegion.Count > 0 ? sameRegion : new List<NPC>(_locals);
        // Squared distance gives the same order as true distance without a square root.
        pool.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));
        var added = new List<string>();
        foreach (var l in pool) {
            if (locals >= Nearest) break;
            if (Has(list, l)) continue;
            Join(me, l); locals++; if (l.RelationData.Unlocked) any = true; added.Add(l.FirstName);
        }
        // With nobody known on either side, one unlocked local is added as well.
        if (!any && !rel.Unlocked) foreach (var l in pool) if (l.RelationData.Unlocked && !Has(list, l)) {
            Join(me, l); added.Add(l.FirstName + " (you know them)"); break;
        }
        if (added.Count > 0 && ElleFen.FortifyApi.DevKeys) {
            // Where each one stands on samples, reported once per customer.
            var where = "";
            // Each customer is described only on its first report. Later reports log the names
            // with an empty status.
            if (_reported.Add(me.Pointer)) try {
                var cust = me.GetComponent<Customer>(); string why = null;
                bool has = cust != null && cust.SampleOptionValid(ref why);
                where = rel.Unlocked ? " Already a customer." : has ? " A sample can be offered now." : " No sample yet: " + why + ".";
            } catch (System.Exception ex) { where = " (sample check: " + ex.Message + ")"; }
            Kit.Log?.Msg($"{title}: {me.FirstName} knows {string.Join(", ", added)}.{where}");
        }
    }
}
