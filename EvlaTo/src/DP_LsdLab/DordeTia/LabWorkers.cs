using System;
using System.Collections.Generic;
using DP_LsdLab.ZenroLix;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using S1API.Products;
using Schedule2;
using UnityEngine;
using Si = Il2CppScheduleOne.ItemFramework.ItemSlot;

namespace DP_LsdLab.DordeTia;

/// <summary>
/// Lets an employee of the property a station stands in run that station.
/// A shelf near the station holds the supplies; the worker walks over, loads
/// batches from it and puts what's made on a shelf you pick (the supply
/// shelf by default). Store-bought inputs that run low are restocked on the
/// supply shelf and paid for from the bank.
/// </summary>
internal static partial class LabWorkers
{
    /// <summary>How many batches a worker keeps queued at a station.</summary>
    public const int KeepLoaded = 3;

    internal static bool DevOnShift;

    /// <summary>How close (m) a shelf has to be to count as the station's.</summary>
    private const float ShelfRange = 30f;

    /// <summary>
    /// Seconds between job runs, in unscaled time.
    /// </summary>
    private const float Tick = 2f;
    /// <summary>
    /// Seconds, on Time.time, before a worker who hasn't arrived works from where they stand.
    /// </summary>
    private const float WalkGiveUp = 40f;

    private static float _next;

    /// <summary>A station's worker assignment.</summary>
    internal sealed class Job
    {
        public string Worker = "";
        public string Supply = "";
        public string Output = "";                // "" = back on the supply rack
        public bool Restock = true;
        public int Recipe;
        public string Status = "";
        public bool Problem;
        /// <summary>
        /// Time.time when the current walk began. -1 means not walking.
        /// </summary>
        public float WalkFrom = -1f;
        /// <summary>
        /// Time.time of the last walk order. -100 makes the first order go out at once.
        /// </summary>
        public float OrderAt = -100f;
        public string Told;
        /// <summary>
        /// Key of the last announced problem. ToldAt is its unscaledTime.
        /// </summary>
        public float ToldAt = -10000f;
        /// <summary>
        /// unscaledTime of the last unload or load. -1 means the clock hasn't started, and Heal
        /// starts it.
        /// </summary>
        public float ActedAt = -1f;
        /// <summary>
        /// -1000 keeps the first restart from being held back by the two-minute spacing.
        /// </summary>
        public float HealedAt = -1000f;
    }

    /// <summary>A storage near the station.</summary>
    internal sealed class Shelf
    {
        /// <summary>
        /// "GUID" or "GUID#i", as Shelves builds it. Jobs store this.
        /// </summary>
        public string Key;
        public string Name;
        public StorageEntity S;
        /// <summary>
        /// Metres from the station when listed.
        /// </summary>
        public float Dist;
    }

    /// <summary>One slot's share of a product pull.</summary>
    private sealed class Cut
    {
        public Si Slot;
        /// <summary>
        /// Pack items removed from the slot. Used is the units consumed, and Left the units
        /// returned loose.
        /// </summary>
        public int Items;
        public int Used;
        public int Left;
        public ProductDefinition Def;
        public int Q;
        public Il2CppScheduleOne.Product.Packaging.PackagingDefinition Pack;
    }

    /// <summary>Clears the in-memory state.</summary>
    public static void Reset()
    {
        Bought.Clear();
        _boughtCost = 0f;
        Warned.Clear();
        RestockedAt.Clear();
        _next = 0f;
    }

    /// <summary>
    /// An empty string means no job. Fields are ';'-separated, and Clean strips ';' and '|' so a
    /// value can't split the record.
    /// </summary>
    public static string Write(Job j) => j == null || (string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply))
        ? ""
        : $"w;{Clean(j.Worker)};{Clean(j.Supply)};{Clean(j.Output)};{j.Restock};{j.Recipe}";

    public static Job Read(string s)
    {
        if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal)) return null;
        string[] a = s.Split(';');
        // Fewer than five fields is not a job record.
        if (a.Length < 5) return null;
        var j = new Job { Worker = a[1], Supply = a[2], Output = a[3], Restock = a[4] != "0" && !string.Equals(a[4], "False", StringComparison.OrdinalIgnoreCase) };
        // The recipe field is optional and stays 0 when missing or unreadable.
        if (a.Length > 5) int.TryParse(a[5], out j.Recipe);
        return j;
    }

    private static string Clean(string s) => (s ?? "").Replace(";", "").Replace("|", "");

    /// <summary>The property the station sits in, or null out in the world.</summary>
    public static Property PropertyOf(LabStations.Station st)
    {
        if (st?.P?.Go == null) return null;
        return DP_LsdLab.ZenroLix.Placement.PropertyAt(st.P.Go.transform.position, 12f);
    }

    /// <summary>Shelves near the station, nearest first, with stable keys (GUID#i).</summary>
    public static List<Shelf> Shelves(LabStations.Station st)
    {
        var list = new List<Shelf>();
        Property prop = PropertyOf(st);
        if (prop == null) return list;
        Vector3 p = st.P.Go.transform.position;
        try
        {
            Il2CppSystem.Collections.Generic.List<BuildableItem> all = prop.BuildableItems;
            for (int b = 0; all != null && b < all.Count; b++)
            {
                BuildableItem bi = all[b];
                if (bi == null) continue;
                try { if (bi.IsDestroyed) continue; } catch { }
                var il = bi.GetComponentsInChildren<StorageEntity>(true);
                if (il == null || il.Length == 0) continue;
                string guid;
                // If the GUID can't be read, the position is used, rounded to 0.1 m.
                try { guid = bi.GUID.ToString(); } catch { guid = Pos(bi.transform.position); }
                for (int i = 0; i < il.Length; i++)
                {
                    StorageEntity s = il[i];
                    if (s == null) continue;
                    float d = Vector3.Distance(s.transform.position, p);
                    // Straight-line distance from the station, so shelves on other floors within
                    // range count too.
                    if (d > ShelfRange) continue;
                    string n = null;
                    try { n = s.StorageEntityName; } catch { }
                    if (string.IsNullOrEmpty(n)) { try { n = bi.ItemInstance?.Name; } catch { } }
                    // A buildable with several storages gets one key per storage, "GUID#i". A
                    // single storage uses the bare GUID, so adding or removing storages on one
                    // buildable changes its keys.
                    list.Add(new Shelf { Key = il.Length > 1 ? guid + "#" + i : guid, Name = string.IsNullOrEmpty(n) ? "Storage" : n, S = s, Dist = d });
                }
            }
        }
        catch (Exception e) { Warn("shelves", "listing the shelves (" + e.Message + ")"); }
        // Nearest first: automatic picks and the panel cycling both follow this order.
        list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
        return list;
    }

    /// <summary>
    /// A case-insensitive substring match. Names with any of these words are preferred for the
    /// automatic supply pick.
    /// </summary>
    private static bool IsShelf(string name) => !string.IsNullOrEmpty(name) && (name.IndexOf("rack", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("shelf", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("shelves", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("storage", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("safe", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("pantry", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("cabinet", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("locker", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("crate", StringComparison.OrdinalIgnoreCase) >= 0);

    public static Shelf Find(List<Shelf> list, string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        foreach (Shelf s in list) if (s.Key == key) return s;
        return null;
    }

    /// <summary>The property's employees, as a snapshot list.</summary>
    public static List<Employee> Staff(Property prop)
    {
        var list = new List<Employee>();
        try
        {
            Il2CppSystem.Collections.Generic.List<Employee> emps = prop?.Employees;
            for (int i = 0; emps != null && i < emps.Count; i++) if (emps[i] != null) list.Add(emps[i]);
        }
        catch { }
        return list;
    }

    /// <summary>A worker by stable id (GUID), null if gone.</summary>
    public static Employee FindWorker(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        try
        {
            Il2CppSystem.Collections.Generic.List<Property> props = Property.OwnedProperties;
            for (int p = 0; props != null && p < props.Count; p++)
            {
                List<Employee> emps = Staff(props[p]);
                for (int i = 0; i < emps.Count; i++) if (Id(emps[i]) == id) return emps[i];
            }
        }
        catch { }
        return null;
    }

    public static string Id(Employee e)
    {
        if (e == null) return "";
        // GUID first, then the ID string, then "". Stored jobs and lookups must use this same
        // form.
        try { Il2CppSystem.Guid g = e.GUID; return g.ToString(); } catch { }
        try { return e.ID ?? ""; } catch { }
        return "";
    }

    public static string NameOf(Employee e)
    {
        try { string n = e.FullName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
        try { return e.FirstName; } catch { }
        return "Worker";
    }

    public static string First(Employee e)
    {
        try { string n = e.FirstName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
        return NameOf(e);
    }

    public static string RoleOf(Employee e)
    {
        try { return e.EmployeeType.ToString(); } catch { return "worker"; }
    }

    /// <summary>Runs the jobs every couple of seconds; only the host does.</summary>
    public static void Update()
    {
        // Checked every frame, outside the job tick, so a report isn't late by up to a tick.
        if (Bought.Count > 0 && Time.unscaledTime >= _reportAt) Report();
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + Tick;
        // The tick time is advanced first, so a guest also checks only every Tick.
        if (ElleFen.FortifyApi.IsGuest) return;          // the host runs the jobs
        foreach (LabStations.Station st in LabStations.All)
        {
            if (st?.Job == null || st.P?.Go == null || string.IsNullOrEmpty(st.Job.Worker)) continue;
            try { Run(st); }
            catch (Exception e) { Warn("run" + st.Spec.Id, $"a worker at the {st.Spec.Name} ({e.Message})"); }
        }
    }

    /// <summary>The recipe a station's worker is on, clamped; null when the station has none.</summary>
    public static RecipeSpec RecipeOf(LabStations.Station st)
    {
        RecipeSpec[] list = st.Spec.Recipes;
        // The job's recipe wins over the station's. A stale index beyond the list picks the last
        // recipe.
        return list.Length == 0 ? null : list[Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, list.Length - 1)];
    }

    private static void Run(LabStations.Station st)
    {
        Job job = st.Job;
        Property prop = PropertyOf(st);
        if (prop == null) { Say(st, "Workers only work at places you own.", true); return; }
        Employee emp = FindWorker(job.Worker);
        string who = emp != null ? First(emp) : "Your worker";
        string issue = Issue(emp, prop, who);
        // The walk clock resets so it restarts once the issue is cleared.
        if (issue != null) { Say(st, issue, true); job.WalkFrom = -1f; return; }
        List<Shelf> shelves = Shelves(st);
        Shelf supply = Find(shelves, job.Supply);
        if (supply == null) { Say(st, "Pick the shelf " + who + " takes the supplies from.", true); return; }
        // An empty or vanished output key falls back to the supply shelf.
        Shelf output = Find(shelves, job.Output) ?? supply;
        // Clamped the same way as RecipeOf. Math.Max keeps the upper bound at 0 for a station with
        // no recipes, which rec == null then turns away.
        int ri = Mathf.Clamp(job.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
        RecipeSpec rec = RecipeOf(st);
        if (rec == null) return;
        // Restocking first lets items bought now count toward what can be made below.
        if (job.Restock) Restock(st, rec, supply, prop);
        bool unload = st.Tray.Count > 0;
        // Queued batches of another recipe must drain first, because LoadFrom refuses to mix
        // recipes, so nothing is loaded while switching.
        bool switching = st.Queue.Count > 0 && st.Recipe != ri;
        // Tops the queue up to KeepLoaded. With 1 queued, up to 2 more are loaded.
        int batches = switching ? 0 : KeepLoaded - st.Queue.Count;
        int canMake = batches > 0 ? CanMake(rec, supply.S) : 0;
        bool load = batches > 0 && canMake > 0;
        if (!unload && !load)
        {
            job.ActedAt = -1f; job.WalkFrom = -1f;                              // idle: not stuck, just waiting
            if (st.Queue.Count > 0)
                Say(st, switching
                    ? $"{who} lets the {st.Current?.Name} finish, then switches to {rec.Name}."
                    : $"{who} keeps the {st.Spec.Name} going: {rec.Name}, supplies from the {supply.Name}.", false);
            else Say(st, $"{who} is waiting for supplies on the {supply.Name}: {Missing(rec, supply.S)}.", true);
            return;
        }
        // Heal only runs when there is something to unload or load, so an idle job never restarts.
        Heal(st, job, emp, who);
        if (!AtStation(emp, st, job)) { Say(st, who + " is on the way to the " + st.Spec.Name + ".", false); return; }
        job.WalkFrom = -1f;
        try { emp.MarkIsWorking(); } catch { }             // they're visibly on this shift, at the station
        if (unload)
        {
            int n = Unload(st, output.S);
            if (n > 0) { job.ActedAt = Time.unscaledTime; Kit.Log?.Msg($"{LabHost.Def.Title}: {who} put {n} on the {output.Name} from the {st.Spec.Name}."); }
            // A full shelf leaves the rest waiting in the tray: say so.
            if (st.Tray.Count > 0) Say(st, $"The {output.Name} is full: {st.ReadyCount} waiting at the station.", true);
        }
        if (load)
        {
            int n = LoadFrom(st, ri, Math.Min(batches, canMake), supply.S);
            if (n > 0)
            {
                job.ActedAt = Time.unscaledTime;
                Say(st, $"{who} loaded {n} batch{(n == 1 ? "" : "es")} of {rec.Name} from the {supply.Name}.", false);
                Kit.Log?.Msg($"{LabHost.Def.Title}: {who} loaded {n} batch(es) of {rec.Name} into the {st.Spec.Name} from the {supply.Name}.");
            }
        }
    }

    /// <summary>
    /// When a job with work to do hasn't acted for two minutes, reset the
    /// walk, swap shelves that no longer exist for ones that do, and send
    /// the worker to the station again.
    /// </summary>
    private static void Heal(LabStations.Station st, Job job, Employee e, string who)
    {
        float now = Time.unscaledTime;
        if (job.ActedAt < 0f) { job.ActedAt = now; return; }                  // a fresh job's clock starts now
        // Keeps the clock fresh while the output shelf is full, so a job held by the host isn't
        // restarted. This depends on the " is full:" wording that Run writes.
        if (job.Status != null && job.Status.Contains(" is full:")) { job.ActedAt = now; return; }  // host's to fix
        // Restarts at most once per two minutes, and only after two minutes without an action.
        if (now - job.ActedAt < 120f || now - job.HealedAt < 120f) return;
        job.HealedAt = now;
        Kit.Log?.Msg($"{LabHost.Def.Title}: {who} hadn't touched the {st.Spec.Name} for {now - job.ActedAt:0} s (status: {job.Status}); restarting their job.");
        job.WalkFrom = -1f; job.OrderAt = -100f; job.Told = null;
        try
        {
            List<Shelf> all = Shelves(st);
            if (Find(all, job.Supply) == null)
            {
                // Prefers a shelf whose name looks like storage, then the nearest. The old key is
                // kept when nothing is near.
                Shelf alt = all.Find(x => IsShelf(x.Name));
                job.Supply = alt != null ? alt.Key : (all.Count > 0 ? all[0].Key : job.Supply);
            }
            // An output shelf that is gone falls back to "", which means the supply shelf.
            if (!string.IsNullOrEmpty(job.Output) && Find(all, job.Output) == null)
                job.Output = "";
        }
        catch { }
        try { if (e != null) e.SetDestination(Front(st, e.transform.position), true); } catch { }
        job.ActedAt = now;
        LabStations.Store(st);
    }

    /// <summary>
    /// Sets the job's status line. Problems are also announced to the host,
    /// each at most once per half hour, except for missing setup.
    /// </summary>
    private static void Say(LabStations.Station st, string text, bool problem)
    {
        Job j = st.Job;
        j.Status = text;
        j.Problem = problem;
        // Setup prompts ("Pick..." and "Workers only...") set the status but never notify.
        if (!problem || !LabHost.WorkerMessages || text.StartsWith("Pick", StringComparison.Ordinal) || text.StartsWith("Workers only", StringComparison.Ordinal)) return;
        int c = text.IndexOf(':');
        // The key is the text before the first colon. "The X is full: 3 waiting" and "...: 5
        // waiting" are then one problem, announced once per half hour.
        string key = c > 0 ? text.Substring(0, c) : text;               // the problem, not the numbers
        float now = Time.unscaledTime;
        if (j.Told == key && now - j.ToldAt < 1800f) return;
        j.Told = key; j.ToldAt = now;
        try { ElleFen.FortifyApi.Notify(LabHost.Def.Title, st.Spec.Name + ": " + text); } catch { }
    }

    /// <summary>
    /// Whether the worker stands at the station. Otherwise they are sent
    /// there (the order repeated every few seconds); after a while, or when
    /// they can't be sent, they are let work where they are.
    /// </summary>
    private static bool AtStation(Employee e, LabStations.Station st, Job j)
    {
        if (!LabHost.WorkersWalk) return true;
        try { if (e.IsAnyWorkInProgress()) return true; } catch { }
        Vector3 at;
        try { at = e.transform.position; } catch { return true; }     // a worker we can't see is let through
        Vector3 dest = Front(st, at);
        // Horizontal distance is measured at the destination's height, and height is checked apart
        // from it. A worker within 2.2 m on the same floor counts as there, but one standing right
        // above or below does not.
        if (Vector3.Distance(new Vector3(at.x, dest.y, at.z), dest) < 2.2f && Mathf.Abs(at.y - dest.y) < 2.5f) return true;
        float now = Time.time;
        // A new walk starts its clock, and OrderAt is reset so the first order goes out at once.
        if (j.WalkFrom < 0f) { j.WalkFrom = now; j.OrderAt = -100f; }
        if (now - j.WalkFrom > WalkGiveUp)
        {
            if (ElleFen.FortifyApi.DevKeys) Kit.Log?.Msg($"Dev: {First(e)} didn't reach the {st.Spec.Name} in {WalkGiveUp:0} s ({Vector3.Distance(at, dest):0.0} m away); working it anyway.");
            return true;
        }
        // The destination is re-sent every 6 s in case the worker was pulled elsewhere.
        if (now - j.OrderAt > 6f)
        {
            j.OrderAt = now;
            try { e.SetDestination(dest, false); }
            catch (Exception ex)
            {
                // The game won't route them there: let them work where they
                // stand rather than leave the job idle for good.
                Kit.Log?.Msg(LabHost.Def.Title + ": a worker can't be sent over (" + ex.Message + ").");
                return true;
            }
            if (ElleFen.FortifyApi.DevKeys) Kit.Log?.Msg($"Dev: sent {First(e)} to the {st.Spec.Name} ({Vector3.Distance(at, dest):0.0} m away).");
        }
        return false;
    }

    /// <summary>The nearest open side of the station's box: where a person stands when using it.</summary>
    private static Vector3 Front(LabStations.Station st, Vector3 from)
    {
        Transform t = st.P.Go.transform;
        Vector3 box = st.Spec.Box;
        Vector3[] sides =
        {
            t.position + t.forward * (box.z * 0.5f + 0.65f),
            t.position - t.forward * (box.z * 0.5f + 0.65f),
            t.position + t.right   * (box.x * 0.5f + 0.65f),
            t.position - t.right   * (box.x * 0.5f + 0.65f),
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

    private static List<Si> SlotsOf(StorageEntity s)
    {
        var list = new List<Si>();
        try { Il2CppSystem.Collections.Generic.List<Si> all = s?.ItemSlots; for (int i = 0; all != null && i < all.Count; i++) if (all[i] != null) list.Add(all[i]); } catch { }
        return list;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>What the slots hold of this input: an item by its id, a product by whatever matches it, counted per unit inside packs.</summary>
    public static int HaveIn(InputSpec i, List<Si> slots)
    {
        int have = 0;
        foreach (Si slot in slots)
        {
            ItemInstance ii = slot.ItemInstance;
            if (ii == null) continue;
            // Store items match by id, ignoring case, counting the stack as it is. Packs are only
            // unpacked for products.
            if (i.Item != null) { if (Same(ii.ID, i.Item)) have += slot.Quantity; continue; }
            ProductItemInstance p = ii.TryCast<ProductItemInstance>();
            if (!LabInv.Matches(i, p)) continue;
            have += p.Quantity * LabInv.Per(p);              // a pack counts as the units it holds
        }
        return have;
    }

    /// <summary>How many batches the shelf can feed: the tightest ingredient decides.</summary>
    public static int CanMake(RecipeSpec r, StorageEntity s)
    {
        if (r == null || r.Inputs.Length == 0) return 0;
        List<Si> slots = SlotsOf(s);
        // 99 caps the count. A Qty of 0 divides by 1.
        int n = 99;
        foreach (InputSpec i in r.Inputs) n = Math.Min(n, HaveIn(i, slots) / Math.Max(1, i.Qty));
        return n;
    }

    private static string Missing(RecipeSpec r, StorageEntity s)
    {
        List<Si> slots = SlotsOf(s);
        var bits = new List<string>();
        foreach (InputSpec i in r.Inputs)
        {
            int got = HaveIn(i, slots);
            if (got < i.Qty) bits.Add($"{i.Qty - got} more {LabInv.NameOf(i)}");
        }
        return bits.Count > 0 ? string.Join(", ", bits) : "nothing";
    }

    /// <summary>
    /// Takes n of one input off the shelf, all or nothing. Products are taken
    /// smallest packs first; an opened pack's leftover units go back on the
    /// shelf loose, with its packaging. Adds the taken units' quality to the
    /// running sum.
    /// </summary>
    private static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
    {
        List<Si> slots = SlotsOf(s);
        if (HaveIn(i, slots) < n) return false;
        if (i.Item != null)
        {
            int left = n;
            foreach (Si slot in slots)
            {
                if (left <= 0) break;
                ItemInstance ii = slot.ItemInstance;
                if (ii == null || !Same(ii.ID, i.Item)) continue;
                int t = Math.Min(slot.Quantity, left);
                slot.ChangeQuantity(-t, false);
                left -= t;
            }
            return left <= 0;
        }
        // a product
        var found = new List<(Si, ProductItemInstance, int)>();
        foreach (Si slot in slots)
        {
            ProductItemInstance p = slot.ItemInstance?.TryCast<ProductItemInstance>();
            if (LabInv.Matches(i, p)) found.Add((slot, p, LabInv.Per(p)));
        }
        // Smallest packs first, so loose units are used before a pack is opened. To take 3, three
        // singles go before a 5-pack.
        found.Sort((a, b) => a.Item3.CompareTo(b.Item3));     // smaller packs first
        var cuts = new List<Cut>();
        int need = n;
        foreach ((Si slot, ProductItemInstance p, int per) in found)
        {
            if (need <= 0) break;
            // Whole packs to open, capped by what the slot holds: with 7 units needed from packs
            // of 5, that is 2 packs, giving 10 units, 7 used and 3 left over.
            int items = Math.Min(p.Quantity, (need + per - 1) / per);
            if (items <= 0) continue;
            int packs = items * per;
            int used = Math.Min(packs, need);
            int left = packs - used;
            var def = p.Definition?.TryCast<ProductDefinition>();
            if (left > 0)
            {
                if (def == null) continue;
                // The leftover units need room on the shelf, unless the whole slot is emptied
                bool whole = slot.Quantity == items;
                int room = 0;
                try { room = s.HowManyCanFit(new ProductItemInstance(def, left, p.Quality, null)); } catch { }
                // A cut whose leftover can't go back is skipped, so a later, bigger pack may cover
                // the need instead. If none does, need stays above zero and nothing is taken.
                if (!whole && room < left) continue;
            }
            cuts.Add(new Cut { Slot = slot, Items = items, Used = used, Left = left, Def = def, Q = (int)p.Quality, Pack = p.AppliedPackaging });
            need -= used;
        }
        // Cuts are only applied once the whole need is covered, so a product pull that falls short
        // leaves the shelf as it was.
        if (need > 0) return false;
        foreach (Cut cut in cuts)
        {
            cut.Slot.ChangeQuantity(-cut.Items, false);
            qsum += cut.Q * cut.Used;
            qn += cut.Used;
            if (cut.Left > 0 && cut.Def != null)
            {
                try { StoragePut.Put(s, new ProductItemInstance(cut.Def, cut.Left, (EQuality)cut.Q, null)); } catch { }
            }
            if (cut.Pack != null)                             // the emptied packaging goes back on the shelf
            {
                try
                {
                    ItemInstance box = cut.Pack.GetDefaultInstance(cut.Items);
                    // The emptied packaging goes back only if all of it fits.
                    if (box != null && s.CanItemFit(box, cut.Items)) StoragePut.Put(s, box);
                }
                catch { }
            }
        }
        return true;
    }

    /// <summary>Queues up to n batches of the recipe from the shelf; the batch quality follows the inputs'.</summary>
    private static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
    {
        if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
        if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;          // let the batches in flight finish
        RecipeSpec r = st.Spec.Recipes[recipe];
        int made = 0;
        for (int b = 0; b < n; b++)
        {
            if (CanMake(r, s) < 1) break;
            int qsum = 0, qn = 0;
            bool ok = true;
            // The shelf as it was, put back when a later input can't be taken, so the earlier ones aren't lost.
            List<(Si sl, ItemInstance it)> before = SlotsOf(s).ConvertAll(x => (x, x.ItemInstance?.GetCopy(-1)));
            foreach (InputSpec i in r.Inputs) if (!TakeFrom(i, i.Qty, ref qsum, ref qn, s)) { ok = false; break; }
            if (!ok)
            {
                foreach ((Si sl, ItemInstance it) in before)
                    try { if (it != null) sl.SetStoredItem(it, false); else sl.ClearStoredInstance(false); } catch { }
                Warn("take" + st.Spec.Id, "a worker couldn't take everything for a batch of " + r.Name);
                break;
            }
            // Batch quality is the unit-weighted mean of the taken products' quality, plus the
            // recipe's boost, kept in 0..4. For example, units of 2, 2 and 3 give 7/3, which
            // rounds to 2, and a boost of 1 makes 3. RoundToInt sends .5 to the even neighbour, so
            // 2.5 gives 2. With only store items taken, qn is 0 and the recipe's fixed quality is
            // used.
            int q = qn > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)qsum / qn) + r.Boost, 0, 4) : r.Quality;
            st.Recipe = recipe;                                 // the batch knows what it is now
            // The start time is only set for an empty or unstarted queue, so adding batches behind
            // a running one doesn't restart it.
            if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
            st.Queue.Add(q);
            made++;
        }
        if (made > 0) { LabStations.Store(st); LabStations.Show(st); LabHost.Sound(st.P, true); }
        return made;
    }

    /// <summary>Puts the tray onto a shelf, as much as fits.</summary>
    private static int Unload(LabStations.Station st, StorageEntity s)
    {
        int put = 0;
        foreach (LabStations.Ready x in st.Tray)
        {
            ItemDefinition def = null;
            try { def = Registry.GetItem(x.Id); } catch { }
            if (def == null) continue;
            var pd = def.TryCast<ProductDefinition>();
            int max = Math.Max(1, def.StackLimit);
            int guard = 0;
            // At most 64 stacks per tray entry per call. Anything not placed stays in the tray for
            // next time.
            while (x.N > 0 && guard++ < 64)
            {
                int q = Math.Min(max, x.N);
                ItemInstance ii = Make(def, pd, x.Q, q);
                int fit = 0;
                try { fit = s.HowManyCanFit(ii); } catch { }
                if (fit <= 0) break;
                // Rebuilds the stack with only what fits.
                if (fit < q) { q = fit; ii = Make(def, pd, x.Q, q); }
                if (ii == null) break;
                int g = StoragePut.Put(s, ii);
                x.N -= g; put += g;
                if (g < q) break;                             // the shelf filled up
            }
        }
        // Only fully placed entries leave the tray. Partly placed ones keep their remaining N.
        st.Tray.RemoveAll(x => x.N <= 0);
        if (put > 0) { LabStations.Store(st); LabStations.Show(st); }
        return put;
    }

    private static ItemInstance Make(ItemDefinition def, ProductDefinition pd, int quality, int q)
    {
        try
        {
            // A negative quality means unset and becomes 2. Any value is kept in 0..4.
            if (pd != null) return new ProductItemInstance(pd, q, (EQuality)Mathf.Clamp(quality < 0 ? 2 : quality, 0, 4), null);
            return def.GetDefaultInstance(q);
        }
        catch { return null; }
    }

    private static readonly Dictionary<string, int> Bought = new Dictionary<string, int>();
    private static readonly Dictionary<string, float> Warned = new Dictionary<string, float>();
    private static readonly Dictionary<string, float> RestockedAt = new Dictionary<string, float>();
    private static float _boughtCost, _reportAt;

    /// <summary>
    /// Puts the recipe's missing store items on the supply shelf, paid from
    /// the bank. Throttled per shelf and input so a waiting job doesn't
    /// restock every couple of seconds.
    /// </summary>
    private static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Property prop)
    {
        foreach (InputSpec i in r.Inputs)
        {
            // Only store items, with an item id, are bought. Product inputs are never restocked.
            if (i.Item == null) continue;
            ItemDef d = LabHost.Def.Item(i.Item);
            if (d == null) continue;
            string rk = supply.Key + "|" + i.Item;                // per shelf and input
            // An entry younger than ShelfRange seconds skips this input on this shelf.
            if (RestockedAt.TryGetValue(rk, out float at) && Time.unscaledTime - at < ShelfRange) continue;
            List<Si> slots = SlotsOf(supply.S);
            int have = HaveIn(i, slots);
            // No purchase while the shelf holds a full KeepLoaded round of this input.
            if (have >= i.Qty * KeepLoaded) continue;
            ItemDefinition def = null;
            try { def = Registry.GetItem(i.Item); } catch { }
            if (def == null) continue;
            // Refill target is two rounds of KeepLoaded batches. With Qty 2 and 4 on hand, 4 < 6
            // triggers a refill and want is 12 - 4 = 8, before the room and bank caps.
            int want = i.Qty * KeepLoaded * 2 - have;             // two rounds ahead
            int fits = 0;
            try { fits = supply.S.HowManyCanFit(def.GetDefaultInstance(1)); } catch { }
            want = Math.Min(want, fits);
            // Keyed per shelf and item, so each full shelf warns on its own.
            if (want <= 0) { Warn("full" + supply.Key + i.Item, "no room on the " + supply.Name + " to restock " + def.Name, true); continue; }
            float price = Mathf.Max(0f, d.Price * (Kit.PriceMultiplier?.Invoke() ?? 1f));
            float bank = 0f;
            try { bank = S1API.Money.Money.GetOnlineBalance(); } catch { }
            // Buys only what the bank covers. With 50 in the bank at 15 each, want drops to 3.
            if (price > 0f && bank < price * want) want = (int)(bank / price);
            if (want <= 0) { Warn("bank" + i.Item, "not enough in the bank to restock " + def.Name + " for the " + st.Spec.Name, true); continue; }
            int left0 = want; int stack = Math.Max(1, def.StackLimit); int done = 0;
            while (left0 > 0)
            {
                int q = Math.Min(stack, left0);
                ItemInstance ii = def.GetDefaultInstance(q);
                if (ii == null) break;
                StoragePut.Put(supply.S, ii);
                left0 -= q; done += q;
            }
            if (done > 0)
            {
                RestockedAt[rk] = Time.unscaledTime;
                if (price > 0f)
                {
                    // The unit price goes in negative with the count as quantity, so the bank is
                    // charged price × done.
                    try { S1API.Money.Money.CreateOnlineTransaction("Restock: " + def.Name, -price, done, LabHost.Def.Title + " at " + prop?.PropertyName); }
                    catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": restock payment (" + e.Message + ")."); }
                }
                Bought.TryGetValue(def.Name, out int ex);
                Bought[def.Name] = ex + done;
                _boughtCost += price * done;
                // The report time only moves when it has passed. The first purchase after a quiet
                // spell opens a 20 s window, and later ones join it. After a report, the 60 s set
                // by Report holds.
                if (_reportAt < Time.unscaledTime) _reportAt = Time.unscaledTime + 20f;   // wait to collect a few, then tell the players once
                Kit.Log?.Msg($"{LabHost.Def.Title}: restocked {done}x {def.Name} on the {supply.Name} (${price * done:N0}).");
            }
        }
    }

    /// <summary>One summary line at most once a minute for what the workers bought.</summary>
    private static void Report()
    {
        var bits = new List<string>();
        // One entry per item name bought since the last report.
        foreach (KeyValuePair<string, int> kv in Bought) bits.Add($"{kv.Value}x {kv.Key}");
        if (LabHost.WorkerMessages)
            try { ElleFen.FortifyApi.Notify("Workers restocked", $"{string.Join(", ", bits)}: ${_boughtCost:N0} from the bank."); } catch { }
        Bought.Clear();
        _boughtCost = 0f;
        _reportAt = Time.unscaledTime + 60f;
    }

    /// <summary>Once per condition per half hour: the log, and optionally the player.</summary>
    private static void Warn(string key, string text, bool tell = false)
    {
        // Warned holds the time a key may warn again, not when it last warned.
        if (Warned.TryGetValue(key, out float at) && Time.unscaledTime < at) return;
        Warned[key] = Time.unscaledTime + 1800f;
        Kit.Log?.Msg(LabHost.Def.Title + ": " + text + ".");
        if (tell)
        {
            // Capitalises the first letter, so text must not be empty.
            try { ElleFen.FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text.Substring(1) + "."); }
            catch { }
        }
    }

    private static string Pos(Vector3 p) => $"p{p.x:0.0}_{p.y:0.0}_{p.z:0.0}";

    /// <summary>Dev keys: stock the job's supply shelf for two rounds.</summary>
    public static void DevStock(LabStations.Station st)
    {
        Job job = st?.Job;
        Shelf supply = job == null ? null : Find(Shelves(st), job.Supply);
        if (supply == null) { Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first."); return; }
        RecipeSpec r = RecipeOf(st);
        if (r == null) return;
        foreach (InputSpec i in r.Inputs)
        {
            int left = i.Qty * KeepLoaded * 2;
            string id = i.Item ?? (i.Product != null ? LabHost.Def.Product(i.Product)?.Id : LabInv.AnyOfTypeId(i.Type ?? LabHost.Def.InputType));
            ItemDefinition def = null;
            try { def = Registry.GetItem(id); } catch { }
            if (def == null) continue;
            var pd = def.TryCast<ProductDefinition>();
            int stack = Math.Max(1, def.StackLimit);
            int rem0 = left;
            while (rem0 > 0)
            {
                int q = Math.Min(stack, rem0);
                ItemInstance ii = Make(def, pd, 3, q);
                // Stops at the first stack that doesn't fit. The log shows how many went on.
                if (ii == null || !supply.S.CanItemFit(ii, q)) break;
                StoragePut.Put(supply.S, ii);
                rem0 -= q;
            }
            Kit.Log?.Msg($"Dev stock: {left - rem0}x {def.Name} on the {supply.Name}.");
        }
        // Zero makes the next Update run the jobs at once.
        _next = 0f;
    }

    // ---- station panel ------------------------------------------

    /// <summary>Cycles through the property's workers, then none.</summary>
    public static string NextWorker(LabStations.Station st, int selectedRecipe)
    {
        Property prop = PropertyOf(st);
        if (prop == null) return "Workers only work at places you own. Put the station down at one of yours.";
        List<Employee> staff = Staff(prop);
        if (staff.Count == 0) return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";
        Job j = st.Job ?? (st.Job = new Job { Recipe = selectedRecipe });
        int at = -1;
        // With no worker or a gone one, at stays -1 and cycling starts at the first employee.
        for (int i = 0; i < staff.Count; i++) if (Id(staff[i]) == j.Worker) at = i;
        int next = at + 1;
        // Past the last employee the worker is cleared, but the job keeps its shelves and recipe.
        if (next >= staff.Count)
        {
            j.Worker = ""; j.Status = ""; j.Told = null;
            LabStations.Store(st);
            return "No worker: the station only runs when you load it.";
        }
        Employee e = staff[next];
        j.Worker = Id(e);
        j.Recipe = selectedRecipe;
        j.Told = null;                                         // the first problem gets announced again
        // An unset or vanished supply shelf is replaced, preferring storage-like names, then the
        // nearest, else "".
        if (string.IsNullOrEmpty(j.Supply) || Find(Shelves(st), j.Supply) == null)
        {
            List<Shelf> all = Shelves(st);
            Shelf first = all.Find(x => IsShelf(x.Name));
            j.Supply = first != null ? first.Key : (all.Count > 0 ? all[0].Key : "");
        }
        j.Status = "";
        _next = 0f;
        LabStations.Store(st);
        return $"{NameOf(e)} ({RoleOf(e)}) runs the {st.Spec.Name} now.";
    }

    /// <summary>Cycles the supply shelf or the output shelf through what's near.</summary>
    public static string NextShelf(LabStations.Station st, bool output)
    {
        List<Shelf> shelves = Shelves(st);
        if (shelves.Count == 0) return "No shelves near this station. Put a storage rack within 30 m of it.";
        // A negative station recipe becomes 0.
        Job j = st.Job ?? (st.Job = new Job { Recipe = Math.Max(0, st.Recipe) });
        string cur = output ? j.Output : j.Supply;
        int at = -1;
        for (int i = 0; i < shelves.Count; i++) if (shelves[i].Key == cur) at = i;
        int next = at + 1;
        if (output)
        {
            // past the last shelf it goes back to the supply rack
            if (next >= shelves.Count) { j.Output = ""; LabStations.Store(st); return "What's made goes on the supply shelf."; }
            j.Output = shelves[next].Key;
        }
        else
        {
            if (next >= shelves.Count) next = 0;
            j.Supply = shelves[next].Key;
        }
        _next = 0f;
        LabStations.Store(st);
        Shelf s = shelves[next];
        return output ? $"What's made goes on the {s.Name} ({s.Dist:0} m away)." : $"Supplies come from the {s.Name} ({s.Dist:0} m away).";
    }

    /// <summary>The worker line for the panel; a gone worker reads as gone, not a GUID.</summary>
    public static string WorkerLabel(LabStations.Station st)
    {
        Job j = st.Job;
        if (j == null || string.IsNullOrEmpty(j.Worker)) return "Worker: none";
        Employee e = FindWorker(j.Worker);
        return e != null ? $"Worker: {NameOf(e)} ({RoleOf(e)})" : "Worker: gone (pick another)";
    }

    public static string ShelfLabel(LabStations.Station st, bool output)
    {
        Job j = st.Job;
        string key = j == null ? "" : (output ? j.Output : j.Supply);
        if (output && string.IsNullOrEmpty(key)) return "Goes to: the supply shelf";
        if (string.IsNullOrEmpty(key)) return "Supplies from: pick a shelf";
        Shelf s = Find(Shelves(st), key);
        string name = s != null ? $"{s.Name} ({s.Dist:0} m)" : "a shelf that's gone";
        return output ? "Goes to: " + name : "Supplies from: " + name;
    }
}
