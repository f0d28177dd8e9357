/*
 * Lets a co-op guest load and empty lab stations while the host keeps their state. Init registers
 * HostLoad and HostTake as the host's handlers for "load" and "take" messages. A guest takes the
 * recipe inputs from its own inventory, works out each batch's quality and sends the list; the
 * host queues them if the station still fits, or else grants the inputs back. Taking sends only
 * the station's uid, and the host grants the tray's contents to that session.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppSystem.Collections.Generic;
using DP_VapeLab.ZenroLix;

namespace DP_VapeLab.DordeTia
{
    /// <summary>Co-op support: the host keeps the stations and the stock, a guest asks.</summary>
    internal static class LabNet
    {
        public static void Init()
        {
            Placement.NetOps["load"] = HostLoad;
            Placement.NetOps["take"] = HostTake;
            Placement.NetGive = LabInv.Give;
            Kit.Reparse = LabStations.Reparse;
        }

        // ------------------------------------------------------------------------- guest

        /// <summary>How many batches were sent to the host.</summary>
        public static int GuestLoad(LabStations.Station st, int recipe, int n)
        {
            if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // A station queues batches of one recipe at a time, so a busy station on another
            // recipe takes nothing.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;

            var uid = Placement.UidOf(st.P);
            if (uid == null) return 0;

            // The same thing the host does with it: take what the inputs are really worth.
            var r = st.Spec.Recipes[recipe];
            var qs = new System.Collections.Generic.List<int>();
            for (int i = 0; i < n; i++)
            {
                // Stops at the first batch that can't be made, so the return value can be below n.
                if (LabStations.CanMake(r) < 1) break;
                int sum = 0, cnt = 0; bool all = true;
                foreach (var x in r.Inputs)
                    if (!LabInv.Take(x, x.Qty, ref sum, ref cnt)) { all = false; break; }
                if (!all) break;
                // Quality is the average of the taken inputs plus the recipe's boost, clamped to
                // 0..4; inputs of 2 and 3 give 2.5, which Mathf.RoundToInt rounds to 2, plus a
                // boost of 1 makes 3. Inputs with no quality fall back to the recipe's fixed
                // Quality.
                qs.Add(cnt > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)sum / cnt) + r.Boost, 0, 4) : r.Quality);
            }
            // One message carries every batch: the recipe index, then the qualities joined by
            // commas.
            if (qs.Count > 0) { Placement.NetSend("load", uid, recipe.ToString(CultureInfo.InvariantCulture), string.Join(",", qs)); LabHost.Sound(st.P, true); }
            return qs.Count;
        }

        public static int GuestTake(LabStations.Station st)
        {
            // The count comes from the guest's own copy of the station, not from what the host
            // later grants.
            int n = st?.ReadyCount ?? 0;
            var uid = Placement.UidOf(st?.P);
            if (n > 0 && uid != null) Placement.NetSend("take", uid);
            return n;
        }

        // ------------------------------------------------------------------------- host

        /// <summary>The quality comes with the load rather than being chosen three times over.</summary>
        private static void HostLoad(string session, string uid, string[] args)
        {
            // args[0] is the recipe index, args[1] the comma list; unparsable entries are dropped
            // and the rest clamped again.
            if (args.Length < 2 || !int.TryParse(args[0], out int recipe)) return;
            var qs = new System.Collections.Generic.List<int>();
            foreach (var p in args[1].Split(','))
                if (int.TryParse(p, out int q)) qs.Add(Mathf.Clamp(q, 0, 4));
            if (qs.Count == 0) return;

            // The inputs were taken on the guest's side, so on a refused load they go back.
            var st = Placement.FindByUid(uid)?.State as LabStations.Station;
            if (st == null ||
                recipe < 0 || recipe >= st.Spec.Recipes.Length ||
                (st.Queue.Count > 0 && st.Recipe != recipe)) { Refund(session, st, recipe, qs); return; }

            st.Recipe = recipe;
            // The clock is only reset for an empty or unstarted queue, so adding to a running
            // queue keeps its progress.
            if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
            st.Queue.AddRange(qs);
            LabStations.Store(st);
            LabStations.Show(st);
            LabHost.Sound(st.P, true);
        }

        /// <summary>Sends a refused batch's ingredients back to the guest who sent it.</summary>
        private static void Refund(string session, LabStations.Station st, int recipe, System.Collections.Generic.List<int> qualities)
        {
            // The inputs to send back come from the recipe, so they need the station and a valid
            // index.
            var r = st != null && recipe >= 0 && recipe < st.Spec.Recipes.Length ? st.Spec.Recipes[recipe] : null;
            if (r == null) return;
            foreach (var q in qualities)
                foreach (var ix in r.Inputs)
                {
                    // Each queued batch returns a full set of inputs: items with quality -1,
                    // products with that batch's quality.
                    if (ix.Item != null) Placement.NetGrant(session, ix.Item, -1, ix.Qty);
                    else if (ix.Product != null) { var id = LabHost.Def.Product(ix.Product)?.Id; if (id != null) Placement.NetGrant(session, id, q, ix.Qty); }
                }
            Kit.Log?.Msg("Co-op: a friend's batch didn't fit the station any more, so their ingredients went back to them.");
        }

        private static void HostTake(string session, string uid, string[] args)
        {
            // Slots with no count are skipped, then the whole tray is cleared and saved.
            if (!(Placement.FindByUid(uid)?.State is LabStations.Station st) || st.Tray.Count == 0) return;
            foreach (var x in st.Tray)
                if (x.N > 0) Placement.NetGrant(session, x.Id, x.Q, x.N);
            st.Tray.Clear();
            LabStations.Store(st);
            LabStations.Show(st);
        }
    }
}
