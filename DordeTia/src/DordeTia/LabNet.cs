/*
 * Lets a guest in a co-op session use a lab station that the host owns. On the guest, ingredients
 * are taken locally and one quality per batch is worked out. That list goes to the host as a
 * "load" message. The host's handlers, registered by Init, parse the qualities, clamp them and
 * queue them on the station. They hand ingredients back when the station is busy with another
 * recipe. A "take" message makes the host grant every tray entry to the sender's session and then
 * clear the tray.
 */
using ZenroLix;
using Il2CppScheduleOne.Interaction;
using MelonLoader;
using System.Collections.Generic;
using UnityEngine;

namespace DordeTia;

internal static class LabNet
{
    /// Subscribes the lab's operations and routes a friend's intake onto this
    /// machine's own pipeline, the same one its buttons use.
    public static void Init()
    {
        Placement.NetOps["load"] = HostLoad;
        Placement.NetOps["take"] = HostTake;
        Placement.NetGive = LabInv.Give;
        Kit.Reparse = LabStations.Reparse;
    }

    // ---- guest ------------------------------------------------------

    /// Reserves locally so the HUD reacts at once, then asks the host. The
    /// qualities reserved here ride along so both sides count identically.
    public static int GuestLoad(LabStations.Station st, int recipe, int n)
    {
        if (st is null || recipe < 0 || recipe >= st.Spec.Recipes.Length)
        {
            return 0;
        }
        // A station's queue holds a single recipe, so a different recipe is refused while batches
        // are still queued.
        if (st.Queue.Count > 0 && st.Recipe != recipe)
        {
            return 0;
        }
        var uid = Placement.UidOf(st.P);
        if (uid is null)
        {
            return 0;
        }
        var rs = st.Spec.Recipes[recipe];
        var qs = new List<int>();
        for (var k = 0; k < n; k++)
        {
            if (LabStations.CanMake(rs) < 1)
            {
                break;
            }
            // sum and cnt are filled by LabInv.Take across every input of this one batch, and they
            // feed the average quality below.
            var sum = 0;
            var cnt = 0;
            var ok = true;
            foreach (var need in rs.Inputs)
            {
                if (!LabInv.Take(need, need.Qty, ref sum, ref cnt))
                {
                    ok = false;
                    break;
                }
            }
            if (!ok)
            {
                break;
            }
            // Quality is the rounded mean of the gathered input qualities plus the recipe's Boost,
            // clamped to 0..4. For example, sum 5 and cnt 2 give 2.5, which Mathf.RoundToInt makes
            // 2, and a Boost of 1 gives 3. When no input reported a quality, the recipe's fixed
            // Quality is used.
            qs.Add(cnt > 0 ? Mathf.Clamp(Mathf.RoundToInt(sum / (float)cnt) + rs.Boost, 0, 4) : rs.Quality);
        }
        if (qs.Count > 0)
        {
            // The host makes one batch for each comma-separated entry, so the list length is the
            // batch count.
            Placement.NetSend("load", uid, recipe.ToString(System.Globalization.CultureInfo.InvariantCulture), string.Join(",", qs));
            LabHost.Sound(st.P, true);
        }
        return qs.Count;
    }

    /// The tray empties locally at once; the host then grants what it held.
    public static int GuestTake(LabStations.Station st)
    {
        // The count is read before the host replies, so the caller sees the number at once.
        var n = st?.ReadyCount ?? 0;
        var uid = Placement.UidOf(st?.P);
        if (n > 0 && uid is not null)
        {
            Placement.NetSend("take", uid);
        }
        return n;
    }

    // ---- host -------------------------------------------------------

    private static void HostLoad(string session, string uid, string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out var recipe))
        {
            return;
        }
        var qs = new List<int>();
        // Entries that fail to parse are dropped, so the host may queue fewer batches than the
        // guest sent.
        foreach (var t in args[1].Split(','))
        {
            if (int.TryParse(t, out var q))
            {
                qs.Add(Mathf.Clamp(q, 0, 4));
            }
        }
        if (qs.Count == 0)
        {
            return;
        }
        var p = Placement.FindByUid(uid);
        if (p?.State is not LabStations.Station st)
        {
            Refund(session, null, recipe, qs);
            return;
        }
        if (recipe < 0 || recipe >= st.Spec.Recipes.Length || (st.Queue.Count > 0 && st.Recipe != recipe))
        {
            Refund(session, st, recipe, qs);
            return;
        }
        st.Recipe = recipe;
        // The start time is reset only for an empty or unstarted queue, so adding to a running
        // queue keeps its timer.
        if (st.Queue.Count == 0 || st.Start < 0)
        {
            st.Start = LabStations.Now;
        }
        st.Queue.AddRange(qs);
        LabStations.Store(st);
        LabStations.Show(st);
        LabHost.Sound(st.P, true);
    }

    private static void Refund(string session, LabStations.Station st, int recipe, List<int> qualities)
    {
        // A null station or an out-of-range recipe yields no recipe, and then nothing is granted.
        var rs = st is not null && recipe >= 0 && recipe < st.Spec.Recipes.Length ? st.Spec.Recipes[recipe] : null;
        if (rs is null)
        {
            return;
        }
        foreach (var q in qualities)
        {
            foreach (var n in rs.Inputs)
            {
                if (n.Item is not null)
                {
                    // Plain items come back with quality -1, while product inputs come back at the
                    // quality of their batch.
                    Placement.NetGrant(session, n.Item, -1, n.Qty);
                }
                else if (n.Product is not null)
                {
                    var id = LabHost.Def.Product(n.Product)?.Id;
                    if (id is not null)
                    {
                        Placement.NetGrant(session, id, q, n.Qty);
                    }
                }
            }
        }
        Kit.Log?.Msg("Co-op: a friend's batch didn't fit the station any more, so their ingredients went back to them.");
    }

    private static void HostTake(string session, string uid, string[] args)
    {
        var p = Placement.FindByUid(uid);
        if (p?.State is not LabStations.Station st || st.Tray.Count == 0)
        {
            return;
        }
        foreach (var r in st.Tray)
        {
            if (r.N > 0)
            {
                Placement.NetGrant(session, r.Id, r.Q, r.N);
            }
        }
        // The tray is cleared only after every grant, so a repeated take finds an empty tray and
        // returns early.
        st.Tray.Clear();
        LabStations.Store(st);
        LabStations.Show(st);
    }

}
