/*
 * Runs loading and collecting at lab stations over the placement transport, with Init registering
 * HostLoad and HostTake as the "load" and "take" operations. GuestLoad removes a guest's inputs
 * from its own inventory, batch by batch, and sends the recipe index with one comma-separated
 * quality per batch. HostLoad parses these and re-checks the station. It then either appends them
 * to the queue or refunds the inputs to that guest's session. GuestTake only sends a request, and
 * HostTake grants the whole tray to the requester and empties it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DP_AngelDustLab.ZenroLix;
using UnityEngine;

namespace DP_AngelDustLab.DordeTia;

/// <summary>
/// Co-op, owner-authoritative on the placement transport (NetSend/NetGrant,
/// ZenroLix.Placement): a guest takes the inputs and sends one short request, the
/// owner changes the station. A load the station no longer accepts is refunded to
/// the guest who sent it.
/// </summary>
internal static class LabNet
{
    // A load carries the recipe and one quality per piece.
    public static void Init()
    {
        Placement.NetOps["load"] = HostLoad;
        Placement.NetOps["take"] = HostTake;
        Placement.NetGive = LabInv.Give;
        Kit.Reparse = LabStations.Reparse;
    }

    public static int GuestLoad(LabStations.Station st, int recipe, int n)
    {
        if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
        if (st.Queue.Count > 0 && st.Recipe != recipe) return 0; // shown state only; host rechecks
        var uid = Placement.UidOf(st.P);
        if (uid == null) return 0;
        var rs = st.Spec.Recipes[recipe];
        var qs = new List<int>();
        for (int i = 0; i < n; i++)
        {
            // Stops at the first batch that can't be completed, so n is an upper bound and the
            // return value is the count actually taken.
            if (LabStations.CanMake(rs) < 1) break;
            int q = 0, tot = 0; bool ok = true;
            foreach (var r in rs.Inputs)
                if (!LabInv.Take(r, r.Qty, ref q, ref tot)) { ok = false; break; }
            if (!ok) break;
            // Quality is the rounded q/tot plus the recipe's boost, clamped to 0–4: q 6 over tot 2
            // with boost 1 gives 3 + 1 = 4. When no input counted toward quality, the recipe's
            // fixed quality is used.
            qs.Add(tot > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)q / tot) + rs.Boost, 0, 4) : rs.Quality);
        }
        if (qs.Count > 0)
        {
            // Qualities travel as text such as "3,4,2", the form HostLoad splits on commas.
            Placement.NetSend("load", uid, recipe.ToString(CultureInfo.InvariantCulture), string.Join(",", qs));
            LabHost.Sound(st.P, true);
        }
        return qs.Count;
    }

    public static int GuestTake(LabStations.Station st)
    {
        // Returns the ready count shown locally; only the host changes the tray.
        int c = st?.ReadyCount ?? 0;
        var uid = Placement.UidOf(st?.P);
        if (c > 0 && uid != null) Placement.NetSend("take", uid);
        return c;
    }


    private static void HostLoad(string session, string uid, string[] args)
    {
        // A message without a parsable recipe index is ignored.
        if (args.Length < 2 || !int.TryParse(args[0], out int recipe)) return;
        var qs = new List<int>();
        // Unparsable entries are skipped and the rest are clamped to 0–4, so "2,x,9" queues 2 and
        // 4.
        foreach (var q in args[1].Split(',')) if (int.TryParse(q, out int v)) qs.Add(Mathf.Clamp(v, 0, 4));
        if (qs.Count == 0) return;
        var st = Placement.FindByUid(uid)?.State as LabStations.Station;
        // The station may have changed since the guest looked, so a recipe that differs from a
        // non-empty queue is refunded rather than mixed in.
        if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length ||
            (st.Queue.Count > 0 && st.Recipe != recipe)) { Refund(session, st, recipe, qs); return; }
        st.Recipe = recipe;
        // The timer restarts when the queue was empty or Start is negative; otherwise the running
        // start time is kept.
        if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
        st.Queue.AddRange(qs);
        LabStations.Store(st);
        LabStations.Show(st);
        LabHost.Sound(st.P, true);
    }

    // The guest has already taken the inputs from their own stacks: give them back
    // to that guest only.
    private static void Refund(string session, LabStations.Station st, int recipe, List<int> qualities)
    {
        var rs = st != null && recipe >= 0 && recipe < st.Spec.Recipes.Length ? st.Spec.Recipes[recipe] : null;
        if (rs == null) return;
        // Inputs are granted once per refused piece: product inputs return at that piece's
        // quality, and item inputs with -1.
        foreach (var q in qualities) foreach (var r in rs.Inputs)
        {
            if (r.Item != null) Placement.NetGrant(session, r.Item, -1, r.Qty);
            else if (r.Product != null) { var pid = LabHost.Def.Product(r.Product)?.Id; if (pid != null) Placement.NetGrant(session, pid, q, r.Qty); }
        }
        Kit.Log?.Msg("Co-op: a friend's batch didn't fit the station any more, so their ingredients went back to them.");
    }

    private static void HostTake(string session, string uid, string[] args)
    {
        var st = Placement.FindByUid(uid)?.State as LabStations.Station;
        if (st == null || st.Tray.Count == 0) return;
        // Each tray entry goes to the requesting session at its own quality, and empty entries are
        // skipped; the tray is then cleared for everyone.
        foreach (var r in st.Tray) if (r.N > 0) Placement.NetGrant(session, r.Id, r.Q, r.N);
        st.Tray.Clear();
        LabStations.Store(st);
        LabStations.Show(st);
    }
}
