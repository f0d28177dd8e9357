/*
 * Carries co-op actions on lab stations between a guest and the host. Init registers HostLoad and
 * HostTake under the op names the guest methods send, plus the give and reparse hooks. To load,
 * the guest takes ingredients from their own inventory, works out a quality per batch and sends
 * the qualities; the host checks them against the station and queues them or refunds the
 * ingredients. To take, the guest sends only the station uid and the host grants every tray row to
 * that session and clears the tray. Host changes are saved with Store and then displayed with
 * Show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using S1API.Saving;
using UnityEngine;
using DP_PreRollShop.ZenroLix;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;

namespace DP_PreRollShop.DordeTia
{
    /// <summary>
    /// What a player does to somebody else's lab.
    /// <para>
    /// An op here is a request, and the host is the only place a station's state
    /// or stock is ever written. A guest owns their own carried ingredients,
    /// though, so they take them from themselves and ask the host to add them.
    /// </para>
    /// </summary>
    internal static class LabNet
    {
        public static void Init()
        {
            Placement.NetOps["load"] = HostLoad;
            Placement.NetOps["take"] = HostTake;
            Placement.NetGive = LabInv.Give;
            Kit.Reparse = LabStations.Reparse;
        }

        /// <summary>A guest's move: take the ingredients now and ask the host to load them.</summary>
        public static int GuestLoad(LabStations.Station st, int recipe, int n)
        {
            if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length) { return 0; }
            // A station's queue holds only one recipe, so a different recipe is refused while
            // batches are queued.
            if (st.Queue.Count > 0 && st.Recipe != recipe) { return 0; }
            string uid = Placement.UidOf(st.P);
            if (uid == null) { return 0; }
            var spec = st.Spec.Recipes[recipe];
            var qualities = new System.Collections.Generic.List<int>();
            // Stops at the first batch that cannot be made, so fewer than n batches may be sent;
            // the count actually taken is returned.
            for (int i = 0; i < n; i++)
            {
                if (LabStations.CanMake(spec) < 1) { break; }
                int total = 0, count = 0;
                bool all = true;
                foreach (var inp in spec.Inputs)
                {
                    if (!LabInv.Take(inp, inp.Qty, ref total, ref count)) { all = false; break; }
                }
                if (!all) { break; }
                // Quality is the rounded average of the taken inputs plus the recipe's Boost,
                // clamped to 0..4: a total of 7 over 3 gives 2.33, rounded to 2, plus Boost 1
                // gives 3. With nothing counted, the recipe's fixed Quality is used.
                qualities.Add(count > 0
                    ? Mathf.Clamp(Mathf.RoundToInt(total / (float)count) + spec.Boost, 0, 4)
                    : spec.Quality);
            }
            if (qualities.Count > 0)
            {
                // Sends the uid, the recipe index in invariant form and the qualities joined by
                // commas, such as "3,3,2".
                Placement.NetSend("load", new[] { uid, recipe.ToString(CultureInfo.InvariantCulture),
                    string.Join(",", qualities.ToArray()) });
                LabHost.Sound(st.P, true);
            }
            return qualities.Count;
        }

        public static int GuestTake(LabStations.Station st)
        {
            // The locally seen ReadyCount is returned right away; the items themselves arrive when
            // the host grants them.
            int n = st == null ? 0 : st.ReadyCount;
            string uid = Placement.UidOf(st == null ? null : st.P);
            if (n > 0 && uid != null) { Placement.NetSend("take", new[] { uid }); }
            return n;
        }

        // -- host side ------------------------------------------------------

        private static void HostLoad(string session, string uid, string[] args)
        {
            int recipe;
            if (args.Length < 2 || !int.TryParse(args[0], out recipe)) { return; }
            var qs = new System.Collections.Generic.List<int>();
            foreach (var tok in args[1].Split(','))
            {
                int q;
                // Unparsable tokens are dropped and every quality is clamped to 0..4, whatever the
                // guest sent.
                if (int.TryParse(tok, out q)) { qs.Add(Mathf.Clamp(q, 0, 4)); }
            }
            if (qs.Count == 0) { return; }
            var st = Placement.FindByUid(uid)?.State as LabStations.Station;
            // the guest already took the ingredients, so a batch that no longer
            // fits the station goes back to them
            if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length
                || st.Queue.Count > 0 && st.Recipe != recipe)
            { Refund(session, st, recipe, qs); return; }
            st.Recipe = recipe;
            // The timer only starts when nothing is queued or it has not started (negative Start),
            // so appending batches does not reset the running one.
            if (st.Queue.Count == 0 || st.Start < 0d) { st.Start = LabStations.Now; }
            st.Queue.AddRange(qs);
            LabStations.Store(st);
            LabStations.Show(st);
            LabHost.Sound(st.P, true);
        }

        private static void Refund(string session, LabStations.Station st,
            int recipe, System.Collections.Generic.List<int> qualities)
        {
            var spec = st != null && recipe >= 0 && recipe < st.Spec.Recipes.Length
                ? st.Spec.Recipes[recipe] : null;
            // If the station or recipe is gone there is no spec to refund from, so nothing goes
            // back.
            if (spec == null) { return; }
            foreach (var q in qualities)
                foreach (var inp in spec.Inputs)
                {
                    // Items are granted with quality -1, and products at the batch's own quality,
                    // one full set of inputs per batch.
                    if (inp.Item != null) { Placement.NetGrant(session, inp.Item, -1, inp.Qty); continue; }
                    if (inp.Product == null) { continue; }
                    string pid = LabHost.Def.Product(inp.Product)?.Id;
                    if (pid != null) { Placement.NetGrant(session, pid, q, inp.Qty); }
                }
            Kit.Log?.Msg("Co-op: a friend's batch didn't fit the station any more, so their ingredients went back to them.");
        }

        private static void HostTake(string session, string uid, string[] args)
        {
            var st = Placement.FindByUid(uid)?.State as LabStations.Station;
            if (st == null || st.Tray.Count == 0) { return; }
            foreach (var r in st.Tray)
                if (r.N > 0) { Placement.NetGrant(session, r.Id, r.Q, r.N); }
            st.Tray.Clear();
            LabStations.Store(st);
            LabStations.Show(st);
        }
    }
}
