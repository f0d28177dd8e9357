// Co-op: friends cook on your bench. Only the host holds the truth. A friend's batch
// arrives as an order (Placement.NetOps); the host books it into the station and,
// when it is taken, it is credited to the person who asked.

using System;
using System.Collections.Generic;
using DP_EdiblesKitchen.ZenroLix;
using UnityEngine;

namespace DP_EdiblesKitchen.DordeTia;

internal static class LabNet
{
    /// <summary>
    /// Registers the host handlers under the op names the guest sends, "load" and "take"; this must
    /// run before any order arrives.
    /// </summary>
    public static void Init()
    {
        ZenroLix.Placement.NetOps["load"] = HostLoad;
        ZenroLix.Placement.NetOps["take"] = HostTake;
        ZenroLix.Placement.NetGive = LabInv.Give;
        ZenroLix.Kit.Reparse = LabStations.Reparse;
    }

#pragma warning disable S1006

    /// <summary>Guest: ask the host to put a batch into one of their stations. The
    /// ingredients are taken from what the guest is holding and the qualities are
    /// sent with the order.</summary>
    public static int GuestLoad(LabStations.Station st, int recipe, int n)
    {
        // Rejects a bad recipe index, and also a different recipe while the queue is busy, because
        // a station holds one recipe at a time.
        if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length) { return 0; }
        if (st.Queue.Count > 0 && st.Recipe != recipe) { return 0; }
        var uid = ZenroLix.Placement.UidOf(st.P);
        if (uid == null) { return 0; }
        var spec = st.Spec.Recipes[recipe];

        var qs = new List<int>();
        // Each pass takes one batch's ingredients and stops at the first batch that cannot be
        // made, so fewer than n batches may be sent.
        for (int i = 0; i < n; i++)
        {
            if (LabStations.CanMake(spec) < 1) { break; }
            int q = 0, units = 0;
            bool ok = true;
            foreach (var input in spec.Inputs)
            {
                if (!LabInv.Take(input, input.Qty, ref q, ref units)) { ok = false; break; }
            }
            if (!ok) { break; }
            // Quality is q over units as filled in by LabInv.Take, rounded, plus the recipe's
            // boost and clamped to 0–4: 7 over 3 rounds to 2, and a boost of 1 gives 3. With no
            // counted units, the recipe's fixed quality is used.
            qs.Add(units > 0
                ? Mathf.Clamp(Mathf.RoundToInt((float)q / units) + spec.Boost, 0, 4)
                : spec.Quality);
        }
        if (qs.Count > 0)
        {
            // The recipe is written in invariant culture and the qualities are joined with commas,
            // the format HostLoad parses.
            ZenroLix.Placement.NetSend("load", uid, recipe.ToString(System.Globalization.CultureInfo.InvariantCulture),
                string.Join(",", qs));
            LabHost.Sound(st.P, true);
        }
        return qs.Count;
    }

    /// <summary>Guest: take what is ready on the host's station. The host decides what
    /// is in there and grants it back to the guest.</summary>
    public static int GuestTake(LabStations.Station st)
    {
        // Returns the guest's local ready count only; the host grants what its tray really holds.
        int n = st?.ReadyCount ?? 0;
        var uid = ZenroLix.Placement.UidOf(st != null ? st.P : null);
        if (n > 0 && uid != null) { ZenroLix.Placement.NetSend("take", uid); }
        return n;
    }

    private static void HostLoad(string session, string uid, string[] args)
    {
        // Unparsable entries in the quality list are dropped, and the rest are clamped to 0–4.
        if (args.Length < 2 || !int.TryParse(args[0], out int recipe)) { return; }
        var qs = new List<int>();
        foreach (var s in args[1].Split(','))
        {
            if (int.TryParse(s, out int q)) { qs.Add(Mathf.Clamp(q, 0, 4)); }
        }
        if (qs.Count == 0) { return; }

        var st = ZenroLix.Placement.FindByUid(uid)?.State as LabStations.Station;
        if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length
            || (st.Queue.Count > 0 && st.Recipe != recipe))
        {
            Refund(session, st, recipe, qs);     // nobody got anything: give it back
            return;
        }
        st.Recipe = recipe;
        // The clock restarts when the queue was empty or had no start time.
        if (st.Queue.Count == 0 || st.Start < 0) { st.Start = LabStations.Now; }
        st.Queue.AddRange(qs);
        LabStations.Store(st);
        LabStations.Show(st);
        LabHost.Sound(st.P, true);
    }

    private static void Refund(string session, LabStations.Station st, int recipe,
        List<int> qualities)
    {
        var spec = st != null && recipe >= 0 && recipe < st.Spec.Recipes.Length
            ? st.Spec.Recipes[recipe] : null;
        if (spec == null) { return; }
        // One full set of inputs goes back for each batch; product inputs carry that batch's
        // quality, and plain items get -1.
        foreach (int q in qualities)
        {
            foreach (var input in spec.Inputs)
            {
                if (input.Item != null)
                {
                    ZenroLix.Placement.NetGrant(session, input.Item, -1, input.Qty);
                }
                else if (input.Product != null)
                {
                    var id = LabHost.Def.Product(input.Product)?.Id;
                    if (id != null) { ZenroLix.Placement.NetGrant(session, id, q, input.Qty); }
                }
            }
        }
        ZenroLix.Kit.Log?.Msg("Co-op: a friend's batch didn't fit the station any more, so their ingredients went back to them.");
    }

    private static void HostTake(string session, string uid, string[] args)
    {
        var st = ZenroLix.Placement.FindByUid(uid)?.State as LabStations.Station;
        // Every tray row goes to the asking session, then the tray is emptied and saved, so a
        // second take finds nothing.
        if (st == null || st.Tray.Count == 0) { return; }
        foreach (var r in st.Tray)
        {
            if (r.N > 0) { ZenroLix.Placement.NetGrant(session, r.Id, r.Q, r.N); }
        }
        st.Tray.Clear();
        LabStations.Store(st);
        LabStations.Show(st);
    }

#pragma warning restore S1006
}
