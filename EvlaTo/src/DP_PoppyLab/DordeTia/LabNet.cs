using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using DP_PoppyLab.ZenroLix;
namespace DP_PoppyLab.DordeTia;

// Co-op for one lab's stations. The host owns every loaded batch; a guest's client asks
// with "load" (recipe plus one quality per batch, ingredients taken up front) and "take".
internal static class LabNet
{
  // Registers the lab's network ops with the kit.
  public static void Init()
  {
    Placement.NetOps["load"] = HostLoad;
    Placement.NetOps["take"] = HostTake;
    Placement.NetGive = LabInv.Give;
    Kit.Reparse = LabStations.Reparse;
  }

  // Guest client: loads up to n whole batches of a recipe from what this player holds; each
  // batch's quality rides along. Returns the number of batches sent.
  public static int GuestLoad(LabStations.Station st, int recipe, int n)
  {
    if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
    // A station's queue holds one recipe, so a different recipe is refused until it empties.
    if (st.Queue.Count > 0 && st.Recipe != recipe) return 0; // One recipe at a time.
    var uid = Placement.UidOf(st.P);
    if (uid == null) return 0;
    var r = st.Spec.Recipes[recipe];
    var qs = new List<int>();
    for (int k = 0; k < n; k++)
    {
      if (LabStations.CanMake(r) < 1) break;
      int sum = 0, cnt = 0;
      bool all = true;
      foreach (var inc in r.Inputs)
        if (!LabInv.Take(inc, inc.Qty, ref sum, ref cnt)) { all = false; break; }
      if (!all) break;
      // A batch's quality is the rounded mean of its taken inputs plus the recipe's boost, kept
      // within 0..4. A sum of 7 over 3 inputs gives 2, and a boost of 1 makes it 3. With no graded
      // input, the recipe's own quality is used.
      qs.Add(cnt > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)sum / cnt) + r.Boost, 0, 4) : r.Quality);
    }
    // Wire form: the recipe index, then qualities joined by commas, such as "3,3,2".
    if (qs.Count > 0) { Placement.NetSend("load", uid, recipe.ToString(CultureInfo.InvariantCulture), string.Join(",", qs.ToArray())); LabHost.Sound(st.P, true); }
    return qs.Count;
  }

  // Guest client: how many batches this station's tray holds (the host hands them over).
  public static int GuestTake(LabStations.Station st)
  {
    // The count reflects this client's view of the tray. The host decides what is actually handed
    // over.
    int n = st?.ReadyCount ?? 0;
    var uid = Placement.UidOf(st?.P);
    if (n > 0 && uid != null) Placement.NetSend("take", uid);
    return n;
  }

  static void HostLoad(string session, string uid, string[] args)
  {
    if (args.Length < 2 || !int.TryParse(args[0], out var recipe)) return;
    var qs = new List<int>();
    foreach (var s in args[1].Split(','))
      if (int.TryParse(s, out var q)) qs.Add(Mathf.Clamp(q, 0, 4));
    if (qs.Count == 0) return;
    var st = Placement.FindByUid(uid)?.State as LabStations.Station;
    // The guest has already consumed the ingredients, so a load that doesn't fit is refunded
    // rather than dropped.
    if (st == null || recipe < 0 || recipe >= st.Spec.Recipes.Length || (st.Queue.Count > 0 && st.Recipe != recipe))
    {
      Refund(session, st, recipe, qs);
      return;
    }
    st.Recipe = recipe;
    // Timing restarts only for an empty queue or an unset start. Batches added to a running queue
    // keep the running start.
    if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
    st.Queue.AddRange(qs);
    LabStations.Store(st);
    LabStations.Show(st);
    LabHost.Sound(st.P, true);
  }

  // Host side: hands a friend's already-taken ingredients back when their batch doesn't fit
  // the station any more, so consuming the inputs up front never destroys anything.
  static void Refund(string session, LabStations.Station st, int recipe, List<int> qualities)
  {
    var r = st != null && recipe >= 0 && recipe < st.Spec.Recipes.Length ? st.Spec.Recipes[recipe] : null;
    if (r == null) return;
    // Each batch returns one full set of inputs. Items come back with quality -1, and products
    // come back with that batch's quality.
    foreach (var _ in qualities)
      foreach (var inc in r.Inputs)
      {
        if (inc.Item != null) Placement.NetGrant(session, inc.Item, -1, inc.Qty);
        else if (inc.Product != null) { var pid = LabHost.Def.Product(inc.Product)?.Id; if (pid != null) Placement.NetGrant(session, pid, _, inc.Qty); }
      }
    Kit.Log?.Msg("Co-op: a friend's batch didn't fit the station any more, so their ingredients went back to them.");
  }

  static void HostTake(string session, string uid, string[] args)
  {
    var st = Placement.FindByUid(uid)?.State as LabStations.Station;
    if (st == null || st.Tray.Count == 0) return;
    foreach (var rd in st.Tray)
      if (rd.N > 0) Placement.NetGrant(session, rd.Id, rd.Q, rd.N);
    // Cleared after granting, so a repeated "take" grants nothing.
    st.Tray.Clear();
    LabStations.Store(st);
    LabStations.Show(st);
  }
}
