/*
 * Connects lab stations to co-op messaging. Init registers the host's handlers for "load" and
 * "take" and hooks item granting and reparsing. A guest pays for ingredients locally and sends one
 * quality per batch; the host queues those batches, or grants the ingredients back when the
 * station can't take them. A take grants the whole shared tray to the sender and then empties it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DP_PillPress.ZenroLix;
using UnityEngine;

namespace DP_PillPress.DordeTia;

// The co-op messages this mod adds: loading a recipe, and taking the finished product out.
internal static class LabNet
{
    public static void Init()
    {
        // Loading and taking from a station run on the host (it owns the shared tray and can grant the pills).
        Placement.NetOps["load"] = HostLoad;
        Placement.NetOps["take"] = HostTake;
        Placement.NetGive = (key, q, n) => LabInv.Give(key, q, n);
        Kit.Reparse = LabStations.Reparse;
    }

    // A co-op friend asks the host to load a batch, paid for from their own stock.
    public static int GuestLoad(LabStations.Station st, int recipe, int n)
    {
        // A missing station or an out-of-range recipe returns 0 and sends nothing.
        if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
        // No interleaving: a station holds one recipe at a time, so a second load waits until the first batch has drained.
        if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
        string uid = Placement.UidOf(st.P); if (uid == null) return 0;
        var rc = st.Spec.Recipes[recipe];
        var q = new List<int>();
        // n is an upper bound, and the loop stops at the first batch that can't be made or paid
        // for.
        for (int i = 0; i < n; i++)
        {
            if (LabStations.CanMake(rc) < 1) break;
            // The game's averaged-quality rule, against this friend's own stock.
            int sum = 0, rated = 0; bool ok = true;
            foreach (var inp in rc.Inputs)
                if (!LabInv.Take(inp, inp.Qty, ref sum, ref rated)) { ok = false; break; }
            if (!ok) break;
            // Example: two rated inputs of 3 and 4 give sum 7 over 2, which rounds to 4, then
            // Boost 1 gives 5, clamped to 4; with no rated inputs the recipe's fixed Quality is
            // used.
            q.Add(rated > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)sum / rated) + rc.Boost, 0, 4) : rc.Quality);
        }
        if (q.Count > 0)
        {
            // The message carries the station UID, the recipe index as invariant text, and the
            // qualities joined with commas, such as "3,3,4".
            Placement.NetSend("load", uid, recipe.ToString(CultureInfo.InvariantCulture), string.Join(",", q));
            LabHost.Sound(st.P, true);
        }
        return q.Count;
    }

    public static int GuestTake(LabStations.Station st)
    {
        int have = st?.ReadyCount ?? 0;             // 0 when there is no station, never a crash
        string uid = Placement.UidOf(st?.P);
        if (have > 0 && uid != null) Placement.NetSend("take", uid);    // the host empties the shared tray
        return have;
    }

    private static void HostLoad(string session, string uid, string[] a)
    {
        // a[0] is the recipe index and a[1] is the comma-separated qualities.
        if (a.Length < 2 || !int.TryParse(a[0], out int recipe)) return;
        var qualities = new List<int>();
        // Entries that aren't numbers are dropped and the rest are clamped to 0 through 4.
        foreach (var s in a[1].Split(',')) if (int.TryParse(s, out int q)) qualities.Add(Mathf.Clamp(q, 0, 4));
        if (qualities.Count == 0) return;
        var st = Placement.FindByUid(uid)?.State as LabStations.Station;
        if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length
            || (st.Queue.Count > 0 && st.Recipe != recipe)) { Refund(session, st, recipe, qualities); return; }
        st.Recipe = recipe;
        // The timer restarts only for an empty queue or one with no start, so adding to a running
        // batch keeps its timing.
        if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
        st.Queue.AddRange(qualities);
        LabStations.Store(st); LabStations.Show(st);
        LabHost.Sound(st.P, true);
    }

    // The host ruled the friend's batch out, after their own tray took the stock: give it back.
    private static void Refund(string session, LabStations.Station st, int recipe, List<int> qualities)
    {
        // If the recipe can't be resolved here, nothing is refunded.
        var rc = st != null && recipe >= 0 && recipe < st.Spec.Recipes.Length ? st.Spec.Recipes[recipe] : null;
        if (rc == null) return;
        // Each batch returns every input: plain items are granted with quality -1, and products
        // with that batch's own quality.
        foreach (var q in qualities) foreach (var inp in rc.Inputs)
            if (inp.Item != null) Placement.NetGrant(session, inp.Item, -1, inp.Qty);
            else if (inp.Product != null) { var id = LabHost.Def.Product(inp.Product)?.Id; if (id != null) Placement.NetGrant(session, id, q, inp.Qty); }
        Kit.Log?.Msg("Co-op: a friend's batch didn't fit the station any more, so their ingredients went back to them.");
    }

    private static void HostTake(string session, string uid, string[] _)
    {
        // Nothing happens for an unknown UID or an empty tray.
        if (!(Placement.FindByUid(uid)?.State is LabStations.Station st) || st.Tray.Count == 0) return;
        foreach (var r in st.Tray) if (r.N > 0) Placement.NetGrant(session, r.Id, r.Q, r.N);
        // The tray is cleared only after every row has been granted, then the emptied state is
        // stored and shown.
        st.Tray.Clear(); LabStations.Store(st); LabStations.Show(st);
    }

}
