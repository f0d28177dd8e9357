/*
 * Carries lab station actions between co-op guests and the host through Placement. A guest pays
 * for ingredients locally, then sends "load" with one quality per run, or "take" to collect
 * finished batches. The host handlers check the station's current state, then queue the runs or
 * refund them, and grant tray contents. After each change the host stores and shows the station.
 * Init registers these handlers and the give and reparse hooks, and must run before any messages
 * arrive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DP_LsdLab.ZenroLix;

namespace DP_LsdLab.DordeTia
{
    /// <summary>The lab in co-op: recipe-selected stations, queued jobs and their trays, kept by the host
    /// and shared with everyone - see LabStations.cs.</summary>
    internal static class LabNet
    {
        public static void Init()
        {
            Placement.NetOps["load"] = HostLoad;
            Placement.NetOps["take"] = HostTake;
            Placement.NetGive = LabInv.Give;
            Kit.Reparse = LabStations.Reparse;
        }

        /// <summary>The guest asks for a batch; the host answers for everyone. The guest sends as many
        /// runs as it could pay for, up to the number asked.</summary>
        public static int GuestLoad(LabStations.Station st, int recipe, int n)
        {
            if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length) { return 0; }
            // A station still working through another recipe refuses the batch.
            if (st.Queue.Count > 0 && st.Recipe != recipe) { return 0; }
            var uid = Placement.UidOf(st.P);
            if (uid == null) { return 0; }
            var rs = st.Spec.Recipes[recipe];
            // Taken here already; the host refunds them if the station has moved on by the time the
            // request arrives.
            var got = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // CanMake is checked before every run, so the loop stops as soon as the inventory
                // runs out.
                if (LabStations.CanMake(rs) < 1) { break; }
                int total = 0, found = 0;
                bool ok = true;
                foreach (var inp in rs.Inputs) { if (!LabInv.Take(inp, inp.Qty, ref total, ref found)) { ok = false; break; } }
                if (!ok) { break; }
                // The run's quality is the rounded mean total/found plus Boost, clamped to 0–4.
                // For example, total 7 over 2 inputs gives 3.5, which rounds to 4
                // (Mathf.RoundToInt rounds halves to even). With no quality-bearing inputs, the
                // recipe's own Quality is used.
                got.Add(found <= 0 ? rs.Quality : Mathf.Clamp(Mathf.RoundToInt(total / (float)found) + rs.Boost, 0, 4));
            }
            if (got.Count > 0)
            {
                // The invariant culture makes the index parse the same way on the host; qualities
                // travel as a list such as "3,3,2".
                Placement.NetSend("load", uid, recipe.ToString(System.Globalization.CultureInfo.InvariantCulture), string.Join(",", got));
                LabHost.Sound(st.P, true);
            }
            return got.Count;
        }

        /// <summary>Asks the host for the station's finished batches and returns how many were ready.</summary>
        public static int GuestTake(LabStations.Station st)
        {
            // This is the guest's local count; the host grants whatever its own tray holds.
            int n = st?.ReadyCount ?? 0;
            var uid = Placement.UidOf(st?.P);
            if (n > 0 && uid != null) { Placement.NetSend("take", uid); }
            return n;
        }

        static void HostLoad(string session, string uid, string[] args)
        {
            // Malformed requests are dropped.
            if (args.Length < 2 || !int.TryParse(args[0], out var recipe)) { return; }
            var qs = new List<int>();
            foreach (var s in args[1].Split(','))
            {
                // Each quality is clamped to 0–4 again, and entries that aren't numbers are
                // skipped.
                if (int.TryParse(s, out var q)) { qs.Add(Mathf.Clamp(q, 0, 4)); }
            }
            if (qs.Count == 0) { return; }
            var p = Placement.FindByUid(uid);
            var st = p?.State as LabStations.Station;
            // Repeats the guest's checks against the host's current state, which may have changed
            // while the request was in flight.
            if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length || (st.Queue.Count > 0 && st.Recipe != recipe))
            {
                Refund(session, st, recipe, qs);
                return;
            }
            st.Recipe = recipe;
            // The timer restarts only when the queue was empty or Start is negative; otherwise the
            // new runs queue behind the current ones.
            if (st.Queue.Count == 0 || st.Start < 0) { st.Start = LabStations.Now; }
            st.Queue.AddRange(qs);
            LabStations.Store(st);
            LabStations.Show(st);
            LabHost.Sound(st.P, true);
        }

        /// <summary>The station can't take the guest's batch any more, so the ingredients the guest paid
        /// come straight back.</summary>
        static void Refund(string session, LabStations.Station st, int recipe, List<int> qualities)
        {
            // Without a station and a valid recipe there is no input list, so nothing is granted.
            var rs = st != null && recipe >= 0 && recipe < st.Spec.Recipes.Length ? st.Spec.Recipes[recipe] : null;
            if (rs == null) { return; }
            foreach (var q in qualities)
            {
                foreach (var inp in rs.Inputs)
                {
                    // Each run returns every input in full. Items come back with quality −1, and
                    // products come back with the quality that run was sent with.
                    if (inp.Item != null) { Placement.NetGrant(session, inp.Item, -1, inp.Qty); }
                    else if (inp.Product != null)
                    {
                        var id = LabHost.Def.Product(inp.Product)?.Id;
                        if (id != null) { Placement.NetGrant(session, id, q, inp.Qty); }
                    }
                }
            }
            Kit.Log?.Msg($"Co-op: a friend's batch didn't fit the station any more, so their ingredients went back to them.");
        }

        static void HostTake(string session, string uid, string[] args)
        {
            var st = Placement.FindByUid(uid)?.State as LabStations.Station;
            if (st == null || st.Tray.Count == 0) { return; }
            // Each non-empty tray entry goes to the requesting session. The tray is then cleared,
            // so a repeated take finds nothing.
            foreach (var r in st.Tray) { if (r.N > 0) { Placement.NetGrant(session, r.Id, r.Q, r.N); } }
            st.Tray.Clear();
            LabStations.Store(st);
            LabStations.Show(st);
        }
    }
}
