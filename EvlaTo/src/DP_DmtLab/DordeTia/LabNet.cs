/*
 * Runs co-op lab stations with the host as the authority. A guest removes ingredients from its own
 * inventory and sends the host a "load" message carrying the recipe index and one quality per
 * batch. The host checks the station against it and either queues the batches or grants the
 * ingredients back. Collecting works the same way: the guest asks with "take", and the host grants
 * the tray to that session and clears it. Init must run first so the host's handlers and the give
 * and reparse hooks are in place.
 */
using System;
using System.Globalization;
using System.Linq;
using DP_DmtLab.ZenroLix;
using UnityEngine;

namespace DP_DmtLab.DordeTia
{
    static class LabNet
    {
        /// <summary>registered once at load: the host resolves a guest's ops and says how to refund one; ZenroLix moves the bytes.</summary>
        public static void Init()
        {
            Placement.NetOps["load"] = HostLoad;
            Placement.NetOps["take"] = HostTake;
            Placement.NetGive = LabInv.Give;
            Kit.Reparse = LabStations.Reparse;
        }

        /// <summary>guest: takes the ingredients for up to n batches and asks the host to queue them. The host stays the authority.</summary>
        public static int GuestLoad(LabStations.Station st, int recipe, int n)
        {
            if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // A station that already has a queue only accepts more of the recipe it is making.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
            var uid = Placement.UidOf(st.P);
            if (uid == null) return 0;
            var rs = st.Spec.Recipes[recipe];
            var taken = new System.Collections.Generic.List<int>();
            for (int i = 0; i < n; i++)
            {
                // The loop stops at the first batch that can't be fully paid for, so fewer than n
                // batches may be sent.
                if (LabStations.CanMake(rs) < 1) break;
                int total = 0, count = 0;
                bool ok = true;
                foreach (var s in rs.Inputs)
                    if (!LabInv.Take(s, s.Qty, ref total, ref count)) { ok = false; break; }
                if (!ok) break;
                // Batch quality is the mean input quality, rounded, plus the recipe's boost,
                // clamped to 0 to 4. Example: total 6 over 2 inputs gives 3, and a boost of 1
                // makes 4. When no input counted toward quality, the recipe's fixed quality is
                // used.
                taken.Add(count > 0 ? Mathf.Clamp(Mathf.RoundToInt(total / (float)count) + rs.Boost, 0, 4) : rs.Quality);
            }
            if (taken.Count == 0) return 0;
            // Qualities travel as one comma-joined argument, for example "3,4,2".
            Placement.NetSend("load", uid, recipe.ToString(CultureInfo.InvariantCulture), string.Join(",", taken));
            LabHost.Sound(st.P, true);
            return taken.Count;
        }

        /// <summary>guest: collect. The host clears only what it resolves, so this just asks.</summary>
        public static int GuestTake(LabStations.Station st)
        {
            // The returned count is only what the guest saw as ready; the items themselves arrive
            // from the host's grant.
            int n = st?.ReadyCount ?? 0;
            var uid = Placement.UidOf(st?.P);
            if (n > 0 && uid != null) Placement.NetSend("take", uid);
            return n;
        }

        static void HostLoad(string session, string uid, string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int recipe)) return;
            var taken = new System.Collections.Generic.List<int>();
            foreach (var s in args[1].Split(','))
                if (int.TryParse(s, out int q)) taken.Add(Mathf.Clamp(q, 0, 4));
            if (taken.Count == 0) return;
            var st = Placement.FindByUid(uid)?.State as LabStations.Station;
            if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length ||
                (st.Queue.Count > 0 && st.Recipe != recipe))
            {
                Refund(session, st, recipe, taken);   // their view was stale; give it back
                return;
            }
            st.Recipe = recipe;
            // The timer restarts only when nothing was queued or it was unset, so adding to a
            // running queue keeps its progress.
            if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
            st.Queue.AddRange(taken);
            LabStations.Store(st);
            LabStations.Show(st);
            LabHost.Sound(st.P, true);
        }
        static void Refund(string session, LabStations.Station st, int recipe, System.Collections.Generic.List<int> qualities)
        {
            // If the station or recipe no longer resolves, nothing is granted and nothing is
            // logged.
            var rs = st != null && recipe >= 0 && recipe < st.Spec.Recipes.Length ? st.Spec.Recipes[recipe] : null;
            if (rs == null) return;
            foreach (var q in qualities)
                foreach (var s in rs.Inputs)
                {
                    // Items go back with quality -1. Product inputs go back at the batch's
                    // quality, once per batch.
                    if (s.Item != null) Placement.NetGrant(session, s.Item, -1, s.Qty);
                    else if (s.Product != null)
                    {
                        var id = LabHost.Def.Product(s.Product)?.Id;
                        if (id != null) Placement.NetGrant(session, id, q, s.Qty);
                    }
                }
            Kit.Log?.Msg("Co-op: a friend's batch didn't fit the station any more, so their ingredients went back to them.");
        }
        static void HostTake(string session, string uid, string[] args)
        {
            var st = Placement.FindByUid(uid)?.State as LabStations.Station;
            if (st == null || st.Tray.Count == 0) return;
            foreach (var r in st.Tray)
                if (r.N > 0) Placement.NetGrant(session, r.Id, r.Q, r.N);
            st.Tray.Clear();
            LabStations.Store(st);
            LabStations.Show(st);
        }
    }
}
