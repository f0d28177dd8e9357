using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using UnityEngine;
using ElleFen;

namespace ZenroLix;

/// <summary>
/// Who a stall's customer already knows, so a sample can be offered to them.
///
/// Each customer is given connections to known locals until it has two, nearest first and
/// from its own region where there are any, with both ends of the connection kept. When none
/// of them is someone the player already knows, the nearest one who is gets added as well.
/// A customer who already has two local connections and knows someone, or is a customer
/// already, is left alone.
/// </summary>
internal static class Locals
{
    private const int Nearest = 2, Need = 2;

    private static float _next, _localsAt = -100f;
    private static readonly List<NPC> _locals = new();
    private static readonly HashSet<nint> _localSet = new();
    private static readonly HashSet<nint> _reported = new();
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
        // Runs at most every 5 seconds of unscaled time; the next time is set before the work, so
        // a pass that throws also waits.
        if (ours is null || ours.Count == 0 || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 5f;
        try
        {
            // Found again each minute, and whenever the first one has gone.
            if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f) FindLocals();
            if (_locals.Count == 0) return;
            foreach (var npc in ours)
                if (npc != null) Link(npc, title);
        }
        catch (Exception e)
        {
            // Warned once only; Reset does not clear this.
            if (!_warned) { _warned = true; Kit.Log?.Warning($"{title}: linking customers to the locals ({e.Message}).");}
        }
    }

    private static void FindLocals()
    {
        _localsAt = Time.unscaledTime;
        _locals.Clear(); _localSet.Clear();
        Schedule2.LocalsCache.Fill(_locals, _localSet);
    }

    private static bool Has(Il2CppSystem.Collections.Generic.List<NPC> list, NPC n)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            // Matched by native pointer, since two wrappers can stand for the same NPC.
            if (c != null && c.Pointer == n.Pointer) return true;
        }
        return false;
    }

    private static void Join(NPC me, NPC local)
    {
        var list = me.RelationData.Connections;
        if (!Has(list, local)) list.Add(local);             // the customer's side
        var back = local.RelationData?.Connections;         // and the local's, both ends the way the game keeps them
        // A local without relation data gets only the customer's side of the link.
        if (back is not null && !Has(back, me)) back.Add(me);
    }

    private static void Link(NPC me, string title)
    {
        var rel = me.RelationData;
        var list = rel?.Connections;
        if (list is null) return;

        // Wanted before touching anything: two local connections already present, and one of
        // them known or the customer already unlocked.
        int have = 0; bool known = false;
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            if (c == null || !_localSet.Contains(c.Pointer)) continue;
            have++;
            if (c.RelationData is not null && c.RelationData.Unlocked) known = true;
        }
        // Both must hold to skip: two local links alone are not enough when none is known and the
        // customer is still locked.
        if (have >= Need && (known || rel.Unlocked)) return;

        // The nearest locals, from the customer's own region when there are any.
        Vector3 at = me.transform.position;
        var region = me.Region;
        var rows = new List<NPC>();
        foreach (var l in _locals)
        {
            if (l != null && l.Region == region) rows.Add(l);
        }
        if (rows.Count == 0) rows.AddRange(_locals);
        // Squared distance gives the same order without square roots.
        rows.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));

        var added = new List<string>();
        foreach (var l in rows)
        {
            // Existing local links count toward Need, so a customer who has one gets only one
            // more.
            if (have >= Need) break;
            if (Has(list, l)) continue;
            Join(me, l);
            have++;
            if (l.RelationData.Unlocked) known = true;
            added.Add(l.FirstName);
        }
        // Nobody near was known: the nearest known local is added as well.
        if (!known && !rel.Unlocked)
        {
            foreach (var l in rows)
            {
                if (!l.RelationData.Unlocked || Has(list, l)) continue;
                Join(me, l);
                added.Add($"{l.FirstName} (you know them)");
                break;
            }
        }

        if (added.Count > 0 && FortifyApi.DevKeys)
        {
            string offer = "";
            // The sample status is reported once per customer until Reset; later additions log
            // names only.
            if (_reported.Add(me.Pointer))
            {
                try
                {
                    var customer = me.GetComponent<Customer>();
                    string why = null;
                    bool ok = customer != null && customer.SampleOptionValid(ref why);
                    offer = rel.Unlocked ? " Already a customer." : ok ? " A sample can be offered now." : $" No sample yet: {why}.";
                }
                catch (Exception e) { offer = $" (sample check: {e.Message})"; }
            }
            Kit.Log?.Msg($"{title}: {me.FirstName} knows {string.Join(", ", added)}.{offer}");
        }
    }
}
