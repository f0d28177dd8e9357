using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using S1API.Money;
using Schedule2;
using DP_AngelDustLab.ElleFen;
using DP_AngelDustLab.ZenroLix;

using Il2CppScheduleOne.Core.Items.Framework;
namespace DP_AngelDustLab.DordeTia;

/// <summary>
/// One employee runs a station on a property the player owns. They take the inputs from a storage rack near the station,
/// keep up to three batches loaded, put what's made on an output rack (or the supply rack), and with Restock on buy
/// missing inputs from the bank balance. Only the host runs the workers.
/// </summary>
internal static partial class LabWorkers
{
  /// <summary>How many batches the workers keep loaded in a station while its inputs last.</summary>
  public const int KeepLoaded = 3;

  internal static bool DevOnShift;

  /// <summary>How close a supply shelf has to be to the station to count as its supply.</summary>
  private const float ShelfRange = 30f;
  /// <summary>
  /// Seconds between passes over the stations.
  /// </summary>
  private const float Tick = 2f;

  /// <summary>How long a worker may go to get to the station before we start it anyway.</summary>
  private const float WalkGiveUp = 40f;
  /// <summary>
  /// Time of the next pass. Zero runs one on the next Update.
  /// </summary>
  private static float _next;

  /// <summary>What the staff bought this visit, per item, waiting to be reported.</summary>
  private static readonly Dictionary<string, int> Bought = new();
  /// <summary>
  /// When the pending purchases are next reported.
  /// </summary>
  private static float _reportAt;
  private static float _boughtCost;

  /// <summary>The reasons we've already said, with the time they may be said again.</summary>
  private static readonly Dictionary<string, float> Warned = new();

  /// <summary>When each input was last restocked on each shelf, so the stock can settle before we top up again.</summary>
  private static readonly Dictionary<string, float> RestockedAt = new();

  /// <summary>Clears the announcements and the warnings for a new save.</summary>
  public static void Reset()
  {
    Bought.Clear();
    _boughtCost = 0f;
    Warned.Clear();
    RestockedAt.Clear();
    _next = 0f;
  }

  internal sealed class Job
  {
    public int Recipe;
    public string Worker = "";
    public string Supply = "";
    public string Output = "";
    public bool Restock = true;
    public string Status = "";
    public bool Problem;

    /// <summary>We've said this problem once; say it again if the reason changes or it goes away for a while.</summary>
    public string Told;

    // while the worker walks over
    public float WalkFrom = -1f;
    /// <summary>
    /// Far enough back that the first order to walk goes out at once.
    /// </summary>
    public float OrderAt = -100f;
    public float ToldAt = -10000f;

    /// <summary>When the worker last did something at this station: loaded or unloaded. -1 until then.</summary>
    public float ActedAt = -1f;

    /// <summary>Our last attempt to help one along, so asking for a fix waits out the cooldown.</summary>
    public float HealedAt = -1000f;
  }

  internal sealed class Shelf
  {
    public string Key;
    public string Name;
    public StorageEntity S;
    public float Dist;
  }

  public static string Write(Job j)
  {
    // With neither a worker nor a supply shelf there is nothing worth saving, so the job is
    // written as an empty string.
    if (j == null || (string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply))) return "";
    // the fields can't hold ';' or '|'
    return $"w;{Clean(j.Worker)};{Clean(j.Supply)};{Clean(j.Output)};{(j.Restock ? 1 : 0)};{j.Recipe}";
  }
  public static Job Read(string s)
  {
    if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal)) return null;
    string[] a = s.Split(';');
    // Five fields are the least Read accepts. The recipe field is optional and stays 0 when it's
    // missing or isn't a number.
    if (a.Length < 5) return null;
    // Any restock value other than "0" counts as on, so a damaged flag leaves restocking on.
    Job j = new() { Worker = a[1], Supply = a[2], Output = a[3], Restock = a[4] != "0" };
    if (a.Length > 5) int.TryParse(a[5], out j.Recipe);
    return j;
  }
  /// <summary>
  /// Removing ';' and '|' keeps a name from adding fields, so Read's indexes stay in place.
  /// </summary>
  private static string Clean(string s) => (s ?? "").Replace(";", "").Replace("|", "");

  /// <summary>The property a station sits on, or null if it's loose on the ground.</summary>
  public static Property PropertyOf(LabStations.Station st)
  {
    if (st?.P?.Go == null) return null;
    // The station counts as on a property when it is within 12 m of it.
    return Placement.PropertyAt(st.P.Go.transform.position, 12f);
  }

  /// <summary>The property's storage within reach of the station, nearest first. A key is the building's GUID, with '#n' added when it holds several.</summary>
  public static List<Shelf> Shelves(LabStations.Station st)
  {
    List<Shelf> list = new();
    Property prop = PropertyOf(st);
    if (prop == null) return list;
    Vector3 here = st.P.Go.transform.position;
    try
    {
      Il2CppSystem.Collections.Generic.List<BuildableItem> items = prop.BuildableItems;
      for (int i = 0; items != null && i < items.Count; i++)
      {
        BuildableItem item = items[i];
        if (item == null) continue;
        try { if (item.IsDestroyed) continue; } catch { }
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<StorageEntity> all = item.GetComponentsInChildren<StorageEntity>(true);
        if (all == null || all.Length == 0) continue;
        string key;
        // Without a GUID the key comes from the building's position, so it only matches again
        // while the building stays put.
        try { key = item.GUID.ToString(); } catch { key = Pos(item.transform.position); }
        for (int n = 0; n < all.Length; n++)
        {
          StorageEntity s = all[n];
          if (s == null) continue;
          float d = Vector3.Distance(s.transform.position, here);
          if (d > ShelfRange) continue;
          string nm = null;
          try { nm = s.StorageEntityName; } catch { }
          if (string.IsNullOrEmpty(nm))
          {
            try { nm = ((BaseItemInstance)item.ItemInstance)?.Name; } catch { }
          }
          // The '#n' suffix is the storage's index in GetComponentsInChildren order and is added
          // only when the building holds more than one.
          list.Add(new Shelf { Key = all.Length > 1 ? key + "#" + n : key, Name = string.IsNullOrEmpty(nm) ? "Storage" : nm, S = s, Dist = d });
        }
      }
    }
    catch (Exception e) { Warn("shelves", $"listing the shelves ({e.Message})"); }
    // Nearest first, so shelves[0] is the nearest storage wherever a fallback shelf is picked.
    list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
    return list;
  }

  /// <summary>Whether a name reads like storage furniture.</summary>
  private static bool IsShelf(string name)
  {
    // Matches a word anywhere in the name, ignoring case, so 'Storage Rack' or 'Big Safe' counts.
    if (string.IsNullOrEmpty(name)) return false;
    foreach (string w in new[] { "rack", "shelf", "shelves", "storage", "safe", "pantry", "cabinet", "locker", "crate" })
      if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
    return false;
  }
  public static Shelf Find(List<Shelf> list, string key)
  {
    if (string.IsNullOrEmpty(key)) return null;
    foreach (Shelf sh in list) if (sh.Key == key) return sh;
    return null;
  }

  public static List<Employee> Staff(Property prop)
  {
    List<Employee> list = new();
    try
    {
      Il2CppSystem.Collections.Generic.List<Employee> workers = prop?.Employees;
      for (int i = 0; workers != null && i < workers.Count; i++)
        if (workers[i] != null) list.Add(workers[i]);
    }
    catch { }
    return list;
  }
  public static Employee FindWorker(string id)
  {
    if (string.IsNullOrEmpty(id)) return null;
    try
    {
      Il2CppSystem.Collections.Generic.List<Property> props = Property.OwnedProperties;
      for (int i = 0; props != null && i < props.Count; i++)
        foreach (Employee e in Staff(props[i]))
          if (Id(e) == id) return e;
    }
    catch { }
    return null;
  }
  public static string Id(Employee e)
  {
    if (e == null) return "";
    // The GUID comes first and ID is the fallback, so a saved Job.Worker only matches if the same
    // source is used every time.
    try { return e.GUID.ToString(); } catch { }
    try { return e.ID ?? ""; } catch { }
    return "";
  }
  public static string NameOf(Employee e)
  {
    try { string n = e.FullName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
    try { return e.FirstName; } catch { }
    return "Worker";
  }

  /// <summary>Just the first name, for the status lines.</summary>
  public static string First(Employee e)
  {
    try { string f = e.FirstName; if (!string.IsNullOrEmpty(f)) return f; } catch { }
    return NameOf(e);
  }
  public static string RoleOf(Employee e)
  {
    try { return e.EmployeeType.ToString(); } catch { return "worker"; }
  }

  public static void Update()
  {
    // Reports are checked before the tick throttle, so a report goes out on time even between
    // ticks.
    if (Bought.Count > 0 && Time.unscaledTime >= _reportAt) Report();
    if (Time.unscaledTime < _next) return;
    _next = Time.unscaledTime + Tick;

    // only the host runs the workers
    if (FortifyApi.IsGuest) return;
    foreach (LabStations.Station st in LabStations.All)
    {
      if (st?.Job == null || st.P?.Go == null || string.IsNullOrEmpty(st.Job.Worker)) continue;
      // Each station runs in its own try, so one failing station doesn't stop the rest. Its
      // warning is keyed by the station's spec id.
      try { Run(st); }
      catch (Exception e) { Warn("run" + st.Spec.Id, $"a worker at the {st.Spec.Name} ({e.Message})"); }
    }
  }

  /// <summary>The recipe a station's worker is set to, else the station's own.</summary>
  public static RecipeSpec RecipeOf(LabStations.Station st)
  {
    RecipeSpec[] r = st.Spec.Recipes;
    if (r.Length == 0) return null;
    // The index is clamped, so a stale recipe index from a save still picks a real recipe.
    return r[Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, r.Length - 1)];
  }

  private static void Run(LabStations.Station st)
  {
    Job job = st.Job;
    Property prop = PropertyOf(st);
    if (prop == null) { Say(st, "Workers only work at places you own.", true); return; }

    Employee e = FindWorker(job.Worker);
    string who = e != null ? First(e) : "Your worker";
    string fail = Issue(e, prop, who);
    // The walk is reset, so once the worker is usable again the give-up timer starts over.
    if (fail != null) { Say(st, fail, true); job.WalkFrom = -1f; return; }

    List<Shelf> shelves = Shelves(st);
    Shelf supply = Find(shelves, job.Supply);
    if (supply == null) { Say(st, $"Pick the shelf {who} takes the supplies from.", true); return; }
    Shelf output = Find(shelves, job.Output) ?? supply;

    // Math.Max keeps the clamp's upper bound at 0 when there are no recipes. RecipeOf then returns
    // null and the run stops.
    int want = Mathf.Clamp(job.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
    RecipeSpec r = RecipeOf(st);
    if (r == null) return;
    if (job.Restock) Restock(st, r, supply, prop);

    // keep up to KeepLoaded batches of the set recipe; a queue of another recipe runs out first
    bool holding = st.Tray.Count > 0;
    // A queue on another recipe leaves no space, so nothing new goes in until that queue has run
    // out.
    bool stale = st.Queue.Count > 0 && st.Recipe != want;
    // This goes negative if the queue already holds more than KeepLoaded batches, and then refill
    // stays false.
    int space = stale ? 0 : KeepLoaded - st.Queue.Count;
    int batches = space > 0 ? CanMake(r, supply.S) : 0;
    bool refill = space > 0 && batches > 0;

    // With nothing to do, the clocks are cleared, so Heal doesn't treat waiting for supplies as
    // being stuck and the next walk is timed from scratch.
    if (!holding && !refill)
    {
      job.ActedAt = -1f;
      job.WalkFrom = -1f;
      if (st.Queue.Count > 0)
      {
        if (!stale) Say(st, $"{who} keeps the {st.Spec.Name} going: {r.Name}, supplies from the {supply.Name}.");
        else Say(st, $"{who} lets the {st.Current?.Name} finish, then switches to {r.Name}.");
      }
      else Say(st, $"{who} is waiting for supplies on the {supply.Name}: {Missing(r, supply.S)}.", true);
      return;
    }

    // Heal runs before the walk check so a restarted job sends the worker off again on this pass.
    Heal(st, job, e, who);
    if (!AtStation(e, st, job))
    {
      Say(st, $"{who} is on the way to the {st.Spec.Name}.");
      return;
    }
    job.WalkFrom = -1f;
    try { e.MarkIsWorking(); } catch { }

    if (holding)
    {
      // Unloading comes before loading, and what doesn't fit stays in the tray while loading still
      // goes ahead.
      int n = Unload(st, output.S);
      if (n > 0)
      {
        job.ActedAt = Time.unscaledTime;
        Kit.Log?.Msg($"{LabHost.Def.Title}: {who} put {n} on the {output.Name} from the {st.Spec.Name}.");
      }
      // what didn't fit stays at the station
      if (st.Tray.Count > 0) Say(st, $"The {output.Name} is full: {st.ReadyCount} waiting at the station.", true);
    }
    if (refill)
    {
      int n = LoadFrom(st, want, Math.Min(space, batches), supply.S);
      if (n > 0)
      {
        job.ActedAt = Time.unscaledTime;
        Say(st, $"{who} loaded {n} batch{(n == 1 ? "" : "es")} of {r.Name} from the {supply.Name}.");
        Kit.Log?.Msg($"{LabHost.Def.Title}: {who} loaded {n} batch(es) of {r.Name} into the {st.Spec.Name} from the {supply.Name}.");
      }
    }
  }

  /// <summary>
  /// A worker who hasn't done anything at the station for two minutes gets their job restarted, at most every two minutes:
  /// the walk is reset, shelves that are gone are picked again, and they're sent to the station once more.
  /// </summary>
  private static void Heal(LabStations.Station st, Job job, Employee e, string who)
  {
    const float Stuck = 120f, Again = 120f;
    float now = Time.unscaledTime;
    if (job.ActedAt < 0f) { job.ActedAt = now; return; } // nobody to blame yet; watch the clock from now instead
    if (job.Status != null && job.Status.Contains(" is full:")) { job.ActedAt = now; return; } // a full rack is down to the player, and they've seen it
    // Both clocks must be past two minutes: no action for 120 s, and no restart in the last 120 s.
    if (now - job.ActedAt < Stuck || now - job.HealedAt < Again) return;
    job.HealedAt = now;
    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} hadn't touched the {st.Spec.Name} for {now - job.ActedAt:0} s (status: {job.Status}); restarting their job.");
    job.WalkFrom = -1f;
    job.OrderAt = -100f;
    job.Told = null;
    // the shelves they were given may be gone
    try
    {
      List<Shelf> shelves = Shelves(st);
      if (Find(shelves, job.Supply) == null)
      {
        Shelf pick = shelves.Find(x => IsShelf(x.Name));
        // If no shelf is left at all, the old key is kept and Run keeps asking the player to pick
        // one.
        job.Supply = pick != null ? pick.Key : (shelves.Count > 0 ? shelves[0].Key : job.Supply);
      }
      if (!string.IsNullOrEmpty(job.Output) && Find(shelves, job.Output) == null) job.Output = "";
    }
    catch { }
    try { if (e != null) e.SetDestination(Front(st, e.transform.position), true); } catch { }
    job.ActedAt = now;
    // The restart may change the shelf keys, so they're saved.
    LabStations.Store(st);
  }

  /// <summary>Sets the station's status line; a new problem is also notified, unless it's about picking a shelf or the property.</summary>
  private static void Say(LabStations.Station st, string text, bool problem = false)
  {
    Job j = st.Job;
    j.Status = text;
    j.Problem = problem;
    // A status that isn't a problem clears Told, so a problem that comes back later is notified
    // again.
    if (!problem) { j.Told = null; return; }
    if (j.Told == text) return;
    j.Told = text;
    j.ToldAt = Time.unscaledTime;
    // Prompts to pick a shelf, and the ownership message, show only on the status line and raise
    // no notification.
    if (!text.StartsWith("Pick", StringComparison.Ordinal) && !text.StartsWith("Workers only", StringComparison.Ordinal))
      try { FortifyApi.Notify(LabHost.Def.Title, $"{st.Spec.Name}: {text}"); } catch { }
  }

  /// <summary>True when the worker's at the station, when workers don't walk, when they're already busy or can't be placed, or when they've walked longer than WalkGiveUp. Otherwise sends them over every 6 s.</summary>
  private static bool AtStation(Employee e, LabStations.Station st, Job j)
  {
    if (!LabHost.WorkersWalk) return true;
    try { if (e.IsAnyWorkInProgress()) return true; } catch { }
    Vector3 p;
    try { p = e.transform.position; } catch { return true; }
    Vector3 t = Front(st, p);
    // Distance is measured on the level of the target point, so floor height doesn't count. The
    // worker must be within 2.2 m across and 2.5 m up or down.
    if (Vector3.Distance(new Vector3(p.x, t.y, p.z), t) < 2.2f && Mathf.Abs(p.y - t.y) < 2.5f) return true;
    // The walk clock runs on Time.time, unlike the rest, which use unscaledTime.
    float now = Time.time;
    // A new walk also clears OrderAt so the first order goes out on this pass.
    if (j.WalkFrom < 0f) { j.WalkFrom = now; j.OrderAt = -100f; }
    if (now - j.WalkFrom > WalkGiveUp)
    {
      if (FortifyApi.DevKeys) Kit.Log?.Msg($"Dev: {First(e)} didn't reach the {st.Spec.Name} in {WalkGiveUp:0} s ({Vector3.Distance(p, t):0.0} m away); working it anyway.");
      return true;
    }
    if (now - j.OrderAt > 6)
    {
      j.OrderAt = now;
      try { e.SetDestination(t, false); }
      catch (Exception x) { Kit.Log?.Msg($"{LabHost.Def.Title}: a worker can't be sent over ({x.Message})."); return true; }
      if (FortifyApi.DevKeys) Kit.Log?.Msg($"Dev: sent {First(e)} to the {st.Spec.Name} ({Vector3.Distance(p, t):0.0} m away).");
    }
    return false;
  }

  /// <summary>The side of the station's footprint nearest to a point, a little out from it.</summary>
  private static Vector3 Front(LabStations.Station st, Vector3 from)
  {
    Transform t = st.P.Go.transform;
    Vector3 b = st.Spec.Box;
    // A point 0.65 m beyond the middle of each face. A box 2 deep puts the front and back points
    // 1.65 m from the centre.
    Vector3[] sides =
    {
      t.position + t.forward * (b.z * 0.5f + 0.65f),
      t.position - t.forward * (b.z * 0.5f + 0.65f),
      t.position + t.right * (b.x * 0.5f + 0.65f),
      t.position - t.right * (b.x * 0.5f + 0.65f),
    };
    Vector3 best = sides[0];
    float bd = float.MaxValue;
    foreach (Vector3 s in sides)
    {
      float d = (s - from).sqrMagnitude;
      if (d < bd) { bd = d; best = s; }
    }
    return best;
  }

  // ---- the shelf ----------------------------------------------------------------------------------------------------
  private static List<ItemSlot> SlotsOf(StorageEntity s)
  {
    List<ItemSlot> list = new();
    try
    {
      Il2CppSystem.Collections.Generic.List<ItemSlot> slots = s?.ItemSlots;
      for (int i = 0; slots != null && i < slots.Count; i++)
        if (slots[i] != null) list.Add(slots[i]);
    }
    catch { }
    return list;
  }

  // item ids compare without regard to case
  private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

  /// <summary>How many of an input the slots hold: an item by its id, a product by what LabInv matches, counted in units.</summary>
  public static int HaveIn(InputSpec i, List<ItemSlot> slots)
  {
    int have = 0;
    foreach (ItemSlot sl in slots)
    {
      ItemInstance it = sl.ItemInstance;
      if (it == null) continue;
      if (i.Item != null) { if (Same(it.ID, i.Item)) have += sl.Quantity; }
      else
      {
        ProductItemInstance p = it.TryCast<ProductItemInstance>();
        if (LabInv.Matches(i, p)) have += p.Quantity * LabInv.Per(p);
      }
    }
    return have;
  }

  /// <summary>How many whole batches of a recipe the shelf's stock covers.</summary>
  public static int CanMake(RecipeSpec r, StorageEntity s)
  {
    if (r == null || r.Inputs.Length == 0) return 0;
    List<ItemSlot> slots = SlotsOf(s);
    // 99 caps the batch count. Example: 7 on hand at 3 per batch gives 2 batches. Math.Max(1, ...)
    // keeps a zero Qty from dividing by zero.
    int batches = 99;
    foreach (InputSpec i in r.Inputs)
      batches = Math.Min(batches, HaveIn(i, slots) / Math.Max(1, i.Qty));
    return batches;
  }

  /// <summary>What a batch falls short of on this shelf, for the status line: '2 more gelatin'.</summary>
  private static string Missing(RecipeSpec r, StorageEntity s)
  {
    List<ItemSlot> slots = SlotsOf(s);
    List<string> need = new();
    foreach (InputSpec i in r.Inputs)
    {
      int have = HaveIn(i, slots);
      // Example: a batch needs 5 and the shelf has 3, which reads '2 more' followed by the input's
      // name.
      if (have < i.Qty) need.Add($"{i.Qty - have} more {LabInv.NameOf(i)}");
    }
    return need.Count > 0 ? string.Join(", ", need) : "nothing";
  }

  /// <summary>Takes n of an input off the shelf, whatever each item's worth, with the overshoot put back.</summary>
  private static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
  {
    List<ItemSlot> slots = SlotsOf(s);
    // This count comes first, so the item loop below always covers n.
    if (HaveIn(i, slots) < n) return false;
    if (i.Item != null)
    {
      int left = n;
      foreach (ItemSlot sl in slots)
      {
        if (left <= 0) break;
        ItemInstance it = sl.ItemInstance;
        if (it == null || !Same(it.ID, i.Item)) continue;
        int q = Math.Min(sl.Quantity, left);
        sl.ChangeQuantity(-q, false);
        left -= q;
      }
      return left <= 0;
    }
    List<(ItemSlot slot, ProductItemInstance inst, int per)> parts = new();
    foreach (ItemSlot sl in slots)
    {
      ProductItemInstance p = sl.ItemInstance?.TryCast<ProductItemInstance>();
      if (LabInv.Matches(i, p)) parts.Add((sl, p, LabInv.Per(p)));
    }
    parts.Sort((a, b) => a.per.CompareTo(b.per)); // the smallest packs first
    List<Cut> cut = new();
    int need = n;
    foreach ((ItemSlot sl, ProductItemInstance p, int per) in parts)
    {
      if (need <= 0) break;
      // Whole packs, rounded up. Example: need 5 units from packs of 2 gives take 3, 6 units, used
      // 5, extra 1.
      int take = Math.Min(p.Quantity, (need + per - 1) / per);
      if (take <= 0) continue;
      int units = take * per;
      int used = Math.Min(units, need);
      int extra = units - used;
      ProductDefinition def = p.Definition?.TryCast<ProductDefinition>();
      // the rest of a split pack goes back on the shelf, so there has to be room for it unless the whole slot is emptied
      if (extra > 0)
      {
        if (def == null) continue;
        // Emptying the whole slot frees its space for the rest of the pack, so the room check only
        // matters when some of the slot stays.
        bool wholeSlot = sl.Quantity == take;
        int fit = 0;
        try { fit = s.HowManyCanFit(new ProductItemInstance(def, extra, p.Quality, null)); } catch { }
        if (!wholeSlot && fit < extra) continue;
      }
      cut.Add(new Cut { Slot = sl, Items = take, Used = used, Left = extra, Def = def, Q = (int)p.Quality, Pack = p.AppliedPackaging });
      need -= used;
    }
    // Slots are changed only after the plan covers n, so a false return here leaves this input on
    // the shelf untouched.
    if (need > 0) return false;
    foreach (Cut c in cut)
    {
      c.Slot.ChangeQuantity(-c.Items, false);
      // qsum and qn add up quality per unit used, for the batch's average in LoadFrom.
      qsum += c.Q * c.Used;
      qn += c.Used;
      if (c.Left > 0 && c.Def != null) try { StoragePut.Put(s, new ProductItemInstance(c.Def, c.Left, (EQuality)c.Q, null)); } catch { }
      // the packaging goes back on the shelf
      if (c.Pack != null) try
        {
          ItemInstance pk = c.Pack.GetDefaultInstance(c.Items);
          if (pk != null && s.CanItemFit(pk, c.Items)) StoragePut.Put(s, pk);
        }
        catch { }
    }
    return true;
  }

  private sealed class Cut
  {
    public ItemSlot Slot;
    public int Items, Used, Left, Q;
    public ProductDefinition Def;
    public PackagingDefinition Pack;
  }

  /// <summary>Loads up to n batches off the shelf into the station's queue, when the queue is empty or already on that recipe.</summary>
  private static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
  {
    // The uint cast rejects negative and too-large indexes in one comparison.
    if ((uint)recipe >= st.Spec.Recipes.Length) return 0;
    if (st.Queue.Count > 0 && st.Recipe != recipe) return 0; // a queue runs one recipe
    RecipeSpec r = st.Spec.Recipes[recipe];
    int made = 0;
    for (int k = 0; k < n; k++)
    {
      if (CanMake(r, s) < 1) break;
      int qsum = 0, qn = 0;
      bool ok = true;
      // What the shelf held before this batch, so a batch that can't be completed leaves it as it was.
      List<(ItemSlot sl, ItemInstance it)> before = SlotsOf(s).ConvertAll(x => (x, x.ItemInstance?.GetCopy(-1)));
      foreach (InputSpec i in r.Inputs)
        if (!TakeFrom(i, i.Qty, ref qsum, ref qn, s)) { ok = false; break; }
      if (!ok)
      {
        foreach ((ItemSlot sl, ItemInstance it) in before)
          try { if (it != null) sl.SetStoredItem(it, false); else sl.ClearStoredInstance(false); } catch { }
        Warn("take" + st.Spec.Id, $"a worker couldn't take everything for a batch of {r.Name}");
        break;
      }
      // Average input quality, rounded, plus the recipe's boost, clamped to 0..4. Example: units
      // at 2, 2, 3 and 4 give 11/4 = 2.75, which rounds to 3. With no product inputs, qn is 0 and
      // the recipe's own quality is used.
      int avg = qn > 0 ? Mathf.Clamp(Mathf.RoundToInt(qsum / (float)qn) + r.Boost, 0, 4) : r.Quality;
      st.Recipe = recipe;
      // The timer starts only for an empty queue, or one with no start time yet, so batches added
      // later don't restart it.
      if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
      st.Queue.Add(avg);
      made++;
    }
    if (made > 0) { LabStations.Store(st); LabStations.Show(st); LabHost.Sound(st.P, true); }
    return made;
  }

  /// <summary>Puts ready batches onto the output shelf, as much as fits. What doesn't fit stays on the station.</summary>
  private static int Unload(LabStations.Station st, StorageEntity s)
  {
    int total = 0;
    foreach (LabStations.Ready g in st.Tray)
    {
      ItemDefinition def = null;
      try { def = Registry.GetItem(g.Id); } catch { }
      if (def == null) continue;
      ProductDefinition pd = def.TryCast<ProductDefinition>();
      int stack = Math.Max(1, def.StackLimit);
      int guard = 0;
      // At most 64 stacks per tray entry in one call.
      while (g.N > 0 && guard++ < 64)
      {
        int q = Math.Min(stack, g.N);
        ItemInstance it = Make(def, pd, g.Q, q);
        int fit = 0;
        try { fit = s.HowManyCanFit(it); } catch { }
        if (fit <= 0) break;
        // On a partial fit the instance is built again at the size that fits.
        if (fit < q) { q = fit; it = Make(def, pd, g.Q, q); }
        if (it == null) break;
        int put = StoragePut.Put(s, it);
        g.N -= put;
        total += put;
        if (put < q) break;
      }
    }
    // Entries that are all placed leave the tray. Partly placed ones keep their remainder.
    st.Tray.RemoveAll(x => x.N <= 0);
    if (total > 0) { LabStations.Store(st); LabStations.Show(st); }
    return total;
  }

  /// <summary>An item instance for the shelf: a product keeps how the batch was brewed, anything else goes in fresh.</summary>
  private static ItemInstance Make(ItemDefinition def, ProductDefinition pd, int quality, int q)
  {
    try
    {
      if (pd != null)
        return new ProductItemInstance(pd, q, (EQuality)Mathf.Clamp(quality < 0 ? (int)EQuality.Standard : quality, 0, 4), null);
      return def.GetDefaultInstance(q);
    }
    catch { return null; }
  }

  // ---- restocking ---------------------------------------------------------------------------------------------------

  /// <summary>Tops an input that's down to less than three batches' worth up to six, as far as the shelf's room and the bank allow.</summary>
  private static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Property prop)
  {
    foreach (InputSpec i in r.Inputs)
    {
      if (i.Item == null) continue;
      ItemDef def = LabHost.Def.Item(i.Item);
      if (def == null) continue;
      // at most once every 30 s per shelf and input
      string k = supply.Key + "|" + i.Item;
      if (RestockedAt.TryGetValue(k, out float at) && Time.unscaledTime - at < ShelfRange) continue;
      List<ItemSlot> slots = SlotsOf(supply.S);
      int have = HaveIn(i, slots);
      if (have >= i.Qty * 3) continue;
      ItemDefinition idef = null;
      try { idef = Registry.GetItem(i.Item); } catch { }
      if (idef == null) continue;
      // Tops up to six batches' worth. Example: Qty 2 with 4 on hand (under 6) gives 12 - 4 = 8.
      int want = i.Qty * 3 * 2 - have;
      int room = 0;
      try { room = supply.S.HowManyCanFit(idef.GetDefaultInstance(1)); } catch { }
      want = Math.Min(want, room);
      // Keyed per shelf and item, so each full shelf is reported on its own, at most every half
      // hour.
      if (want <= 0) { Warn("full" + supply.Key + i.Item, $"no room on the {supply.Name} to restock {idef.Name}", true); continue; }

      // the money comes out of the bank, so only buy what it covers
      float price = Mathf.Max(0f, def.Price * (Kit.PriceMultiplier?.Invoke() ?? 1f));
      float cash = 0f; try { cash = Money.GetOnlineBalance(); } catch { }
      // A price of 0 skips the bank check. Otherwise only whole units the balance covers are
      // bought. Example: price 5, cash 23, want 8 becomes 4.
      if (price > 0f && cash < price * want) want = (int)(cash / price);
      if (want <= 0) { Warn("bank" + i.Item, $"not enough in the bank to restock {idef.Name} for the {st.Spec.Name}", true); continue; }
      int bought = want, stack = Math.Max(1, idef.StackLimit), made = 0;
      while (bought > 0)
      {
        int q = Math.Min(stack, bought);
        ItemInstance it = idef.GetDefaultInstance(q);
        if (it == null) break;
        StoragePut.Put(supply.S, it);
        bought -= q;
        made += q;
      }
      if (made > 0)
      {
        RestockedAt[k] = Time.unscaledTime;
        // The charge is one unit price times the count actually put on the shelf.
        if (price > 0f) try { Money.CreateOnlineTransaction($"Restock: {idef.Name}", -price, made, $"{LabHost.Def.Title} at {prop?.PropertyName}"); }
          catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: restock payment ({e.Message})."); }
        Bought[idef.Name] = Bought.GetValueOrDefault(idef.Name) + made;
        _boughtCost += price * made;
        // The deadline only moves once it has passed, so a report is due no sooner than 60 s after
        // the last one, and buys in between join it.
        if (_reportAt < Time.unscaledTime) _reportAt = Time.unscaledTime + 20f; // report after a short wait, so more buys join in
        Kit.Log?.Msg($"{LabHost.Def.Title}: restocked {made}x {idef.Name} on the {supply.Name} (${price * made:N0}).");
      }
    }
  }

  private static void Report()
  {
    List<string> parts = new();
    foreach (KeyValuePair<string, int> kv in Bought) parts.Add($"{kv.Value}x {kv.Key}");
    try { FortifyApi.Notify("Workers restocked", $"{string.Join(", ", parts)}: ${_boughtCost:N0} from the bank."); }
    catch { }
    Bought.Clear();
    _boughtCost = 0f;
    // The next report can't come sooner than a minute from now.
    _reportAt = Time.unscaledTime + 60f;
  }

  /// <summary>Logs a problem at most once every half hour per key, so the console says what's wrong without spamming it; tell: also notifies (for things that need the player to act).</summary>
  private static void Warn(string key, string text, bool tell = false)
  {
    if (Warned.TryGetValue(key, out float t) && Time.unscaledTime < t) return;
    // The key stays quiet for 1800 s, half an hour.
    Warned[key] = Time.unscaledTime + 1800f;
    Kit.Log?.Msg($"{LabHost.Def.Title}: {text}.");
    if (tell) try { FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text[1..] + "."); } catch { }
  }
  private static string Pos(Vector3 p) => $"p{p.x:0.0}_{p.y:0.0}_{p.z:0.0}";

  /// <summary>Dev stock: fills the shelf the station's worker draws from with six batches' worth of inputs. No money, no bank.</summary>
  public static void DevStock(LabStations.Station st)
  {
    Shelf supply = st?.Job == null ? null : Find(Shelves(st), st.Job.Supply);
    if (supply == null) { Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first."); return; }
    RecipeSpec r = RecipeOf(st);
    if (r == null) return;
    foreach (InputSpec i in r.Inputs)
    {
      // Six batches' worth, the same target as restocking.
      int want = i.Qty * 3 * 2;
      string iid = i.Item ?? (i.Product != null ? LabHost.Def.Product(i.Product)?.Id : LabInv.AnyOfTypeId(i.Type ?? LabHost.Def.InputType));
      ItemDefinition def = null; try { def = Registry.GetItem(iid); } catch { }
      if (def == null) continue;
      ProductDefinition pd = def.TryCast<ProductDefinition>();
      int stack = Math.Max(1, def.StackLimit), left = want;
      while (left > 0)
      {
        int q = Math.Min(stack, left);
        ItemInstance it = Make(def, pd, (int)EQuality.Premium, q);
        if (it == null || !supply.S.CanItemFit(it, q)) break;
        StoragePut.Put(supply.S, it);
        left -= q;
      }
      Kit.Log?.Msg($"Dev stock: {want - left}x {def.Name} on the {supply.Name}.");
    }
    // Zero makes the next Update run a pass at once instead of waiting for the tick.
    _next = 0f;
  }

  // ---- the station's menu ---------------------------------------------------------------------------------------------
  /// <summary>The next staffer on each press of Worker: the staff one by one, then back to none. A newly picked worker without a supply shelf gets the nearest storage-looking one.</summary>
  public static string NextWorker(LabStations.Station st, int selectedRecipe)
  {
    Property prop = PropertyOf(st);
    if (prop == null) return "Workers only work at places you own. Put the station down at one of yours.";
    List<Employee> staff = Staff(prop);
    if (staff.Count == 0) return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";

    // The job is created on first use, with the recipe selected in the menu.
    Job job = st.Job ?? (st.Job = new Job { Recipe = selectedRecipe });
    int pick = -1;
    for (int i = 0; i < staff.Count; i++) if (Id(staff[i]) == job.Worker) pick = i;
    // Starting from -1, the first press picks the first staffer. Pressing past the last one goes
    // back to no worker.
    int next = pick + 1;
    if (next >= staff.Count)
    {
      job.Worker = "";
      job.Status = "";
      job.Told = null;
      LabStations.Store(st);
      return "No worker: the station only runs when you load it.";
    }
    Employee e = staff[next];
    job.Worker = Id(e);
    job.Recipe = selectedRecipe;
    job.Told = null;
    if (string.IsNullOrEmpty(job.Supply) || Find(Shelves(st), job.Supply) == null)
    {
      List<Shelf> shelves = Shelves(st);
      Shelf pick2 = shelves.Find(x => IsShelf(x.Name));
      job.Supply = pick2 != null ? pick2.Key : (shelves.Count > 0 ? shelves[0].Key : "");
    }
    job.Status = "";
    _next = 0f;
    LabStations.Store(st);
    return $"{NameOf(e)} ({RoleOf(e)}) runs the {st.Spec.Name} now.";
  }

  /// <summary>Output takes a final None, back to the default 'goes on the supply shelf'; Supplies is always one of them, so the loop is just a cycle.</summary>
  public static string NextShelf(LabStations.Station st, bool output)
  {
    List<Shelf> shelves = Shelves(st);
    if (shelves.Count == 0) return "No shelves near this station. Put a storage rack within 30 m of it.";
    Job job = st.Job ?? (st.Job = new Job { Recipe = Math.Max(0, st.Recipe) });
    string cur = output ? job.Output : job.Supply;
    int pick = -1;
    for (int i = 0; i < shelves.Count; i++) if (shelves[i].Key == cur) pick = i;
    int next = pick + 1;
    if (output)
    {
      if (next >= shelves.Count) { job.Output = ""; LabStations.Store(st); return "What's made goes on the supply shelf."; }
      job.Output = shelves[next].Key;
    }
    else
    {
      // Supplies wrap round to the nearest shelf. Output instead ends on None, which means the
      // supply shelf.
      if (next >= shelves.Count) next = 0;
      job.Supply = shelves[next].Key;
    }
    // Zero makes the change take effect on the next Update.
    _next = 0f;
    LabStations.Store(st);
    Shelf sh = shelves[next];
    return output ? $"What's made goes on the {sh.Name} ({sh.Dist:0} m away)." : $"Supplies come from the {sh.Name} ({sh.Dist:0} m away).";
  }

  /// <summary>What the Worker button shows: the name and role of whoever's on it, or 'none'.</summary>
  public static string WorkerLabel(LabStations.Station st)
  {
    Job job = st.Job;
    if (job == null || string.IsNullOrEmpty(job.Worker)) return "Worker: none";
    Employee e = FindWorker(job.Worker);
    return e != null ? $"Worker: {NameOf(e)} ({RoleOf(e)})" : "Worker: gone (pick another)";
  }

  /// <summary>What a shelf button shows: where supplies come from, or where what's made goes.</summary>
  public static string ShelfLabel(LabStations.Station st, bool output)
  {
    Job job = st.Job;
    string key = job == null ? "" : (output ? job.Output : job.Supply);
    if (output && string.IsNullOrEmpty(key)) return "Goes to: the supply shelf";
    if (string.IsNullOrEmpty(key)) return "Supplies from: pick a shelf";
    Shelf sh = Find(Shelves(st), key);
    string desc = sh != null ? $"{sh.Name} ({sh.Dist:0} m)" : "a shelf that's gone";
    return output ? "Goes to: " + desc : "Supplies from: " + desc;
  }
}
