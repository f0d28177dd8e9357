using System;
using System.Collections.Generic;
using System.Linq;
using DP_PreRollShop.ElleFen;
using DP_PreRollShop.ZenroLix;
using DP_PreRollShop.DordeTia;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using Schedule2;
using UnityEngine;

namespace DP_PreRollShop.DordeTia;

/// <summary>
/// Workers staffing a station. A job names the worker, the shelf the supplies come from and an
/// optional shelf for what is made (the supply shelf when none is picked).
///
/// The worker walks to the station, hands finished output over to the output shelf, and loads
/// batches from the supply shelf, taking only whole batches. Bought inputs can be restocked onto
/// the supply shelf from the online balance. It only runs at a property you own.
/// </summary>
internal static partial class LabWorkers
{
    /// <summary>A storage this close to the station can be picked as a shelf.</summary>
    private const float ShelfRange = 30f;

    private const float Tick = 2f;
    private const float WalkGiveUp = 40f;

    /// <summary>What one job remembers between restarts.</summary>
    internal sealed class Job
    {
        /// <summary>
        /// An index into the station's recipes, clamped wherever it is used.
        /// </summary>
        public int Recipe;
        public string Worker = "";
        public string Supply = "";
        /// <summary>
        /// Empty means what is made goes on the supply shelf.
        /// </summary>
        public string Output = "";
        public bool Restock = true;
        public string Status = "";
        /// <summary>
        /// Negative when no walk is under way.
        /// </summary>
        public float WalkFrom = -1f;
        /// <summary>
        /// Far enough in the past that the first walk order goes out at once.
        /// </summary>
        public float OrderAt = -100f;
        public bool Problem;
        /// <summary>
        /// Starts far in the past so the first problem is notified straight away.
        /// </summary>
        public float ToldAt = -10000f;
        /// <summary>
        /// The last problem notified, or null when none is pending.
        /// </summary>
        public string Told;
        /// <summary>
        /// Negative until the worker first has work; after that, the last time anything was loaded
        /// or unloaded.
        /// </summary>
        public float ActedAt = -1f;
        /// <summary>
        /// Starts far in the past so the first restart is not held back.
        /// </summary>
        public float HealedAt = -1000f;
    }

    internal sealed class Shelf
    {
        /// <summary>
        /// The storage's GUID, or its position when that can't be read, with "#n" added when one
        /// item holds several storages.
        /// </summary>
        public string Key;
        public string Name;
        public StorageEntity S;
        public float Dist;
    }

    private static readonly Dictionary<string, int> Bought = new();
    private static readonly Dictionary<string, float> Warned = new();
    private static readonly Dictionary<string, float> RestockedAt = new();
    /// <summary>Batches a worker keeps queued at the station.</summary>
    public const int KeepLoaded = 3;
    private static float _next, _reportAt, _boughtCost;

    internal static bool DevOnShift;

    /// <summary>
    /// Clears only what is kept for this session. Jobs live on the stations and are untouched.
    /// </summary>
    public static void Reset()
    {
        Bought.Clear();
        _boughtCost = 0f;
        Warned.Clear();
        RestockedAt.Clear();
        _next = 0f;
    }

    // ---- saving: one line, never read as a header, empty when there is nobody to remember
    public static string Write(Job j)
        => j == null || (string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply))
            ? ""
            : $"w;{Clean(j.Worker)};{Clean(j.Supply)};{Clean(j.Output)};{j.Restock};{j.Recipe}";

    public static Job Read(string s)
    {
        if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal))
            return null;
        var a = s.Split(';');
        if (a.Length < 5)
            return null;
        // Restock is written as True or False. Anything other than 0 or a case-insensitive False
        // reads as on.
        var j = new Job { Worker = a[1], Supply = a[2], Output = a[3], Restock = a[4] != "0" && !string.Equals(a[4], "False", StringComparison.OrdinalIgnoreCase) };
        // A line with no recipe field, or an unreadable one, leaves Recipe at 0.
        if (a.Length > 5)
            int.TryParse(a[5], out j.Recipe);
        return j;
    }

    /// <summary>
    /// Fields lose ';' and '|' so they can't break the line's layout when it is split again.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace(";", "").Replace("|", "");

    // ---- the property the station is on the books of
    public static Property PropertyOf(LabStations.Station st)
        => st?.P?.Go == null ? null : Placement.PropertyAt(st.P.Go.transform.position, 12f);

    // ---- shelves near the station, one line per shelf
    public static List<Shelf> Shelves(LabStations.Station st)
    {
        var list = new List<Shelf>();
        var prop = PropertyOf(st);
        if (prop == null)
            return list;
        var p = st.P.Go.transform.position;
        try
        {
            var all = prop.BuildableItems;
            for (int i = 0; all != null && i < all.Count; i++)
            {
                var bi = all[i];
                if (bi == null)
                    continue;
                try
                {
                    if (bi.IsDestroyed)
                        continue;
                }
                catch { }
                // The shelf itself, or each of its levels, holds the stuff; each gets its own key.
                Il2CppArrayBase<StorageEntity> rs = bi.GetComponentsInChildren<StorageEntity>(true);
                if (rs == null || rs.Length == 0)
                    continue;
                string id;
                try { id = bi.GUID.ToString(); }
                catch { id = Pos(bi.transform.position); }
                for (int r = 0; r < rs.Length; r++)
                {
                    var s = rs[r];
                    if (s == null)
                        continue;
                    // Each level is measured on its own, so only the levels of a tall rack that
                    // are within range get listed.
                    float d = Vector3.Distance(s.transform.position, p);
                    if (d > ShelfRange)
                        continue;
                    string name = null;
                    try { name = s.StorageEntityName; } catch { }
                    if (string.IsNullOrEmpty(name))
                        try { name = bi.ItemInstance?.Name; } catch { }
                    list.Add(new Shelf
                    {
                        Key = rs.Length > 1 ? id + "#" + r : id,
                        Name = string.IsNullOrEmpty(name) ? "Storage" : name,
                        S = s,
                        Dist = d,
                    });
                }
            }
        }
        catch (Exception e)
        {
            // A failure part way through keeps the shelves listed so far.
            Warn("shelves", "listing the shelves (" + e.Message + ")");
        }
        // Nearest first, which the fallback supply pick relies on.
        list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
        return list;
    }

    /// <summary>
    /// Whether a storage's name reads as a shelf; the nearest such storage is the default
    /// supply shelf.
    /// </summary>
    private static bool IsShelf(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        const string Cues = "rack|shelf|shelves|storage|safe|pantry|cabinet|locker|crate";
        foreach (var c in Cues.Split('|'))
            if (name.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    public static Shelf Find(List<Shelf> list, string key)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        foreach (var s in list)
            if (s.Key == key)
                return s;
        return null;
    }

    // ---- the employees of a property, one line each
    public static List<Employee> Staff(Property prop)
    {
        var list = new List<Employee>();
        try
        {
            var all = prop?.Employees;
            for (int i = 0; all != null && i < all.Count; i++)
                if (all[i] != null)
                    list.Add(all[i]);
        }
        catch { }
        return list;
    }

    public static Employee FindWorker(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        try
        {
            var props = Property.OwnedProperties;
            // Workers are looked up across every owned property, not only the station's.
            for (int p = 0; props != null && p < props.Count; p++)
                foreach (var e in Staff(props[p]))
                    if (Id(e) == id)
                        return e;
        }
        catch { }
        return null;
    }

    /// <summary>A stable id for a worker, to save; <see cref="NameOf"/> is for display.</summary>
    public static string Id(Employee e)
    {
        if (e == null)
            return "";
        // An employee is an NPC: GUID, then ID, either way a string to save.
        try
        {
            Il2CppSystem.Guid g = e.GUID;
            return g.ToString();
        }
        catch { }
        try
        {
            return e.ID ?? "";
        }
        catch { }
        return "";
    }

    public static string NameOf(Employee e)
    {
        try
        {
            string n = e.FullName;
            if (!string.IsNullOrEmpty(n))
                return n;
        }
        catch { }
        try
        {
            return e.FirstName;
        }
        catch { }
        return "Worker";
    }

    /// <summary>Just the first name, what is said out loud; <see cref="NameOf"/> is the full name.</summary>
    public static string First(Employee e)
    {
        try
        {
            string n = e.FirstName;
            if (!string.IsNullOrEmpty(n))
                return n;
        }
        catch { }
        return NameOf(e);
    }

    public static string RoleOf(Employee e)
    {
        try
        {
            return e.EmployeeType.ToString();
        }
        catch { }
        return "worker";
    }

    // ---------------- their day ----------------

    public static void Update()
    {
        // The summary is checked every frame, before the tick gate.
        if (Bought.Count > 0 && Time.unscaledTime >= _reportAt)
            Report();
        if (Time.unscaledTime < _next)
            return;
        _next = Time.unscaledTime + Tick;
        if (FortifyApi.IsGuest)
            return;
        foreach (var st in LabStations.All)
        {
            if (st?.Job == null || st.P?.Go == null || string.IsNullOrEmpty(st.Job.Worker))
                continue;
            try { Run(st); }
            catch (Exception ex) { Warn("run" + st.Spec.Id, $"a worker at the {st.Spec.Name} (" + ex.Message + ")"); }
        }
    }

    /// <summary>The recipe the station makes, what it shows and what workers manage around.</summary>
    public static RecipeSpec RecipeOf(LabStations.Station st)
    {
        var all = st.Spec.Recipes;
        if (all.Length == 0)
            return null;
        // A worker keeps its own recipe; the owner's pick is only what it starts on
        int ri = Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, all.Length - 1);
        return all[ri];
    }

    private static void Run(LabStations.Station st)
    {
        var j = st.Job;
        var prop = PropertyOf(st);
        if (prop == null)
        {
            Say(st, "Workers only work at places you own.", true);
            return;
        }
        var emp = FindWorker(j.Worker);
        string nm = emp != null ? First(emp) : "Your worker";
        string gone = Issue(emp, prop, nm);
        if (gone != null)
        {
            Say(st, gone, true);
            j.WalkFrom = -1f;
            return;
        }
        var shelves = Shelves(st);
        var supply = Find(shelves, j.Supply);
        if (supply == null)
        {
            Say(st, $"Pick the shelf {nm} takes the supplies from.", true);
            return;
        }
        var output = Find(shelves, j.Output) ?? supply;

        // Math.Max keeps the clamp range valid when the station has no recipes.
        int ri = Mathf.Clamp(j.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
        var cur = RecipeOf(st);
        if (cur == null)
            return;
        if (j.Restock)
            Restock(st, cur, supply, prop);

        // One worker per station does both: finished batches go to the output shelf first, then
        // the station is loaded from the supply shelf. A queued recipe is worked down before the
        // worker switches to another one.
        bool having = st.Tray.Count > 0;
        // A queue still running at another recipe blocks loading altogether until it is empty.
        // LoadFrom refuses the same case.
        bool switching = st.Queue.Count > 0 && st.Recipe != ri;
        // Tops the queue up to KeepLoaded: with one batch queued, two more are wanted.
        int want = switching ? 0 : KeepLoaded - st.Queue.Count;
        // At most as many batches as the supply shelf holds every input for.
        int can = want > 0 ? CanMake(cur, supply.S) : 0;
        bool loading = want > 0 && can > 0;
        if (!having && !loading)
        {
            // Going idle resets both clocks, so the stale timer in Heal and the walk timer in
            // AtStation start fresh when work turns up again.
            j.ActedAt = -1f;
            j.WalkFrom = -1f;
            if (st.Queue.Count > 0)
            {
                Say(st, switching
                    ? $"{nm} lets the {st.Current?.Name} finish, then switches to {cur.Name}."
                    : $"{nm} keeps the {st.Spec.Name} going: {cur.Name}, supplies from the {supply.Name}.",
                    false);
            }
            else
                Say(st, $"{nm} is waiting for supplies on the {supply.Name}: " + Missing(cur, supply.S) + ".", true);
            return;
        }
        // Heal runs before the walk check, so a worker who never reaches the station still counts
        // as stuck after two minutes.
        Heal(st, j, emp, nm);
        // A station is never run from across the room. They walk off the instant they are told
        // to work, and everything below waits until they are standing at it.
        if (!AtStation(emp, st, j))
        {
            Say(st, $"{nm} is on the way to the {st.Spec.Name}.", false);
            return;
        }
        j.WalkFrom = -1f;
        try { emp.MarkIsWorking(); } catch { }
        if (having)
        {
            int moved = Unload(st, output.S);
            if (moved > 0)
            {
                j.ActedAt = Time.unscaledTime;
                Kit.Log?.Msg($"{LabHost.Def.Title}: {nm} put {moved} on the {output.Name} from the {st.Spec.Name}.");
            }
            if (st.Tray.Count > 0)
                Say(st, $"The {output.Name} is full: {st.ReadyCount} waiting at the station.", true);
        }
        if (loading)
        {
            int did = LoadFrom(st, ri, Math.Min(want, can), supply.S);
            if (did > 0)
            {
                j.ActedAt = Time.unscaledTime;
                Say(st, $"{nm} loaded {did} batch{(did == 1 ? "" : "es")} of {cur.Name} from the {supply.Name}.", false);
                Kit.Log?.Msg($"{LabHost.Def.Title}: {nm} loaded {did} batch(es) of {cur.Name} into the {st.Spec.Name} from the {supply.Name}.");
            }
        }
    }

    /// <summary>
    /// Nothing unloaded or loaded for two minutes while there is work to do: the job starts over.
    /// A supply or output shelf that is gone is replaced, and the worker is sent to the station again.
    /// </summary>
    private static void Heal(LabStations.Station st, Job job, Employee e, string who)
    {
        const float Stale = 120f;
        float now = Time.unscaledTime;
        // A station waiting on a full output shelf is not stuck, so that keeps the clock reset.
        if (job.ActedAt < 0f)
            job.ActedAt = now;
        // This matches the text Run says when the output shelf is full, so the two must be changed
        // together.
        if (job.Status != null && job.Status.Contains(" is full:"))
            job.ActedAt = now;
        // HealedAt also limits restarts to one every two minutes, even if the worker never acts
        // again.
        if (now - job.ActedAt < Stale || now - job.HealedAt < Stale)
            return;
        job.HealedAt = now;
        Kit.Log?.Msg($"{LabHost.Def.Title}: {who} hadn't touched the {st.Spec.Name} for {now - job.ActedAt:0} s (status: {job.Status}); restarting their job.");
        job.WalkFrom = -1f;
        job.OrderAt = -100f;
        job.Told = null;
        try
        {
            // The supply shelf may be gone: fall back to the first shelf still near the station.
            var shelves = Shelves(st);
            if (Find(shelves, job.Supply) == null)
            {
                var any = shelves.Find(x => IsShelf(x.Name));
                // A storage whose name reads as a shelf is preferred, then the nearest storage.
                // The old key is kept when nothing is near.
                job.Supply = any != null ? any.Key : shelves.Count > 0 ? shelves[0].Key : job.Supply;
            }
            // An output shelf that is gone is cleared, which sends output to the supply shelf.
            if (!string.IsNullOrEmpty(job.Output) && Find(shelves, job.Output) == null)
                job.Output = "";
        }
        catch { }
        try { if (e != null) e.SetDestination(Front(st, e.transform.position), true); } catch { }
        job.ActedAt = now;
        LabStations.Store(st);
    }

    /// <summary>What the worker is doing, told back on the card and out loud when it stops.</summary>
    private static void Say(LabStations.Station st, string text, bool problem)
    {
        var j = st.Job;
        j.Status = text;
        j.Problem = problem;
        // A status that is not a problem clears Told, so the same problem coming back is notified
        // again.
        if (!problem)
        {
            j.Told = null;
            return;
        }
        // The status line is always up to date, but the same problem is notified only once, and
        // one that has gone away can be notified again. Prompts to pick something and the note
        // about owned places stay off the notifications.
        if (j.Told == text)
            return;
        j.Told = text;
        j.ToldAt = Time.unscaledTime;
        // These prefixes match the prompts Run says. The status line still shows them; only the
        // notification is skipped.
        if (text.StartsWith("Pick", StringComparison.Ordinal)
            || text.StartsWith("Workers only", StringComparison.Ordinal))
            return;
        try { FortifyApi.Notify(LabHost.Def.Title, st.Spec.Name + ": " + text); } catch { }
    }

    /// <summary>
    /// A worker must be standing at the station before it is run: they are sent to its nearest
    /// side and left to walk. True once they are in range, when they are already busy with work,
    /// when they cannot be sent at all, or when they have been walking for too long.
    /// </summary>
    private static bool AtStation(Employee e, LabStations.Station st, Job j)
    {
        if (!LabHost.WorkersWalk)
            return true;
        try { if (e.IsAnyWorkInProgress()) return true; } catch { }
        Vector3 ep;
        try { ep = e.transform.position; } catch { return true; }
        var front = Front(st, ep);
        // Measured across the ground plus a height check, so a worker on another floor doesn't count.
        if (Vector3.Distance(new Vector3(ep.x, front.y, ep.z), front) < 2.2f && Mathf.Abs(ep.y - front.y) < 2.5f)
            return true;
        // The walk timer runs on Time.time, game time, while the rest of the job runs on unscaled
        // time.
        float now = Time.time;
        // A negative WalkFrom means no walk is under way. Starting one also clears OrderAt, so the
        // first order goes out at once.
        if (j.WalkFrom < 0f)
        {
            j.WalkFrom = now;
            j.OrderAt = -100f;
        }
        if (now - j.WalkFrom > WalkGiveUp)
        {
            // Stuck somewhere they cannot path out of: a station that never starts is worse, so
            // the work is done from where they are.
            if (ElleFen.FortifyApi.DevKeys)
                Kit.Log?.Msg($"Dev: {First(e)} didn't reach the {st.Spec.Name} in {WalkGiveUp:0} s ({Vector3.Distance(ep, front):0.0} m away); working it anyway.");
            return true;
        }
        // The destination is sent again every 6 seconds while they walk.
        if (now - j.OrderAt > 6f)
        {
            j.OrderAt = now;
            try
            {
                // Send them to the side of the station nearest to where they are.
                e.SetDestination(front, false);
            }
            catch (Exception ex)
            {
                Kit.Log?.Msg($"{LabHost.Def.Title}: a worker can't be sent over (" + ex.Message + ").");
                // Returning true lets the work go on from where they stand rather than leave the
                // station idle.
                return true;
            }
            if (ElleFen.FortifyApi.DevKeys)
                Kit.Log?.Msg($"Dev: sent {First(e)} to the {st.Spec.Name} ({Vector3.Distance(ep, front):0.0} m away).");
        }
        return false;
    }

    /// <summary>The side of the station that is nearest the worker, where they are sent.</summary>
    private static Vector3 Front(LabStations.Station st, Vector3 from)
    {
        var t = st.P.Go.transform;
        var sz = st.Spec.Box;
        // Each side point sits 0.65 m past the edge of the station's box, along the station's own
        // forward and right axes.
        var sides = new[]
        {
            t.position + t.forward * (sz.z * 0.5f + 0.65f),
            t.position - t.forward * (sz.z * 0.5f + 0.65f),
            t.position + t.right * (sz.x * 0.5f + 0.65f),
            t.position - t.right * (sz.x * 0.5f + 0.65f),
        };
        var best = sides[0];
        float bd = float.MaxValue;
        foreach (var sidePos in sides)
        {
            // Squared distance is enough to pick the nearest side.
            float d = (sidePos - from).sqrMagnitude;
            if (d < bd) { bd = d; best = sidePos; }
        }
        return best;
    }

    // ---- shelf contents ----

    private static List<ItemSlot> SlotsOf(StorageEntity s)
    {
        var list = new List<ItemSlot>();
        try
        {
            var all = s?.ItemSlots;
            for (int i = 0; all != null && i < all.Count; i++)
                if (all[i] != null)
                    list.Add(all[i]);
        }
        catch { }
        return list;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>How many of one input the shelf has, by the same rule the station matches it by.</summary>
    public static int HaveIn(InputSpec i, List<ItemSlot> slots)
    {
        int have = 0;
        foreach (var slot in slots)
        {
            var item = slot.ItemInstance;
            if (item == null)
                continue;
            if (i.Item != null)
            {
                if (Same(item.ID, i.Item))
                    have += slot.Quantity;
            }
            else
            {
                var p = item.TryCast<ProductItemInstance>();
                // Product stacks count in units: 3 packs of a packaging that holds 5 count as 15.
                if (LabInv.Matches(i, p))
                    have += p.Quantity * LabInv.Per(p);
            }
        }
        return have;
    }

    /// <summary>How many whole batches the shelf can pay for.</summary>
    public static int CanMake(RecipeSpec r, StorageEntity s)
    {
        // With no inputs there is nothing to pay with, so the answer is zero rather than the
        // ceiling.
        if (r == null || r.Inputs.Length == 0)
            return 0;
        var slots = SlotsOf(s);
        // 99 is the ceiling when every input is plentiful. Needing 2 and 3 per batch with 7 and 10
        // on the shelf gives min(3, 3) = 3 batches.
        int n = 99;
        foreach (var i in r.Inputs)
            n = Math.Min(n, HaveIn(i, slots) / Math.Max(1, i.Qty));
        return n;
    }

    /// <summary>The inputs one batch still needs, for the status line.</summary>
    private static string Missing(RecipeSpec r, StorageEntity s)
    {
        var slots = SlotsOf(s);
        var parts = new List<string>();
        foreach (var i in r.Inputs)
        {
            int have = HaveIn(i, slots);
            if (have < i.Qty)
                parts.Add($"{i.Qty - have} more {LabInv.NameOf(i)}");
        }
        return parts.Count > 0 ? string.Join(", ", parts) : "nothing";
    }

    /// <summary>
    /// Takes <paramref name="n"/> units of one input off a shelf, smallest packs first. The shelf
    /// is read fresh here, since what HaveIn said a tick ago may have been lifted by hand since,
    /// and for products nothing is taken unless the whole amount can be.
    /// </summary>
    private static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
    {
        var slots = SlotsOf(s);
        if (HaveIn(i, slots) < n)
            return false;
        if (i.Item != null)
        {
            // Plain items are uniform, any stack will do.
            int left = n;
            foreach (var slot in slots)
            {
                if (left <= 0)
                    break;
                var item = slot.ItemInstance;
                if (item == null || !Same(item.ID, i.Item))
                    continue;
                int take = Math.Min(slot.Quantity, left);
                slot.ChangeQuantity(-take, false);
                left -= take;
            }
            return left <= 0;
        }
        // Products: each pack counts for as many units as its packaging holds.
        var cut = new List<(ItemSlot slot, ProductItemInstance p, int per)>();
        foreach (var slot in slots)
        {
            var p = slot.ItemInstance?.TryCast<ProductItemInstance>();
            if (LabInv.Matches(i, p))
                cut.Add((slot, p, LabInv.Per(p)));
        }
        // smallest packs first
        cut.Sort((a, b) => a.per.CompareTo(b.per));
        var plan = new List<Cut>();
        int need = n;
        foreach (var c in cut)
        {
            if (need <= 0)
                break;
            // Packs needed to cover what is still owed, rounded up and capped by the stack: owing
            // 7 units from packs of 5 takes 2 packs, 10 units, so 7 are used and 3 go back on the
            // shelf loose.
            int k = Math.Min(c.p.Quantity, (need + c.per - 1) / c.per);
            if (k <= 0)
                continue;
            int amount = k * c.per, used = Math.Min(amount, need), left = amount - used;
            ProductDefinition def = c.p.Definition?.TryCast<ProductDefinition>();
            if (left > 0)
            {
                // What is left over of an opened pack goes back on the shelf as loose product, so
                // the shelf must have room for it unless the whole stack is taken anyway.
                if (def == null)
                    continue;
                bool whole = c.slot.Quantity == k;
                int fits = 0;
                try { fits = s.HowManyCanFit(new ProductItemInstance(def, left, c.p.Quality, null)); }
                catch { }
                // A stack that can't take back its leftover is skipped in favour of larger packs.
                // Taking the whole stack frees its slot, which is why that case goes ahead even
                // when the leftover does not fit beforehand.
                if (!whole && fits < left)
                    continue;
            }
            plan.Add(new Cut { Slot = c.slot, Items = k, Used = used, Left = left, Def = def, Q = (int)c.p.Quality, Pack = c.p.AppliedPackaging });
            need -= used;
        }
        if (need > 0)
            return false;
        // Nothing has left the shelf until here. The plan is carried out only once it covers the
        // whole amount, so a take that falls short leaves the shelf as it was.
        foreach (var c in plan)
        {
            // Leftover product goes back at its quality, and the emptied packaging goes back on
            // the shelf when it fits.
            c.Slot.ChangeQuantity(-c.Items, false);
            // Quality is weighted by the units actually used, not by the packs opened.
            qsum += c.Q * c.Used;
            qn += c.Used;
            if (c.Left > 0 && c.Def != null)
                try { StoragePut.Put(s, new ProductItemInstance(c.Def, c.Left, (EQuality)c.Q, null)); } catch { }
            if (c.Pack != null)
                try
                {
                    // One emptied packaging goes back for each pack opened.
                    var pk = c.Pack.GetDefaultInstance(c.Items);
                    if (pk != null && s.CanItemFit(pk, c.Items))
                        StoragePut.Put(s, pk);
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

    /// <summary>
    /// Loads up to <paramref name="n"/> batches from the supply shelf, a batch only when the shelf
    /// holds every input for it. Stops at the first batch it cannot take.
    /// </summary>
    private static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
    {
        if (recipe < 0 || recipe >= st.Spec.Recipes.Length)
            return 0;
        // A queue that is running is worked down at the recipe it has: a worker never switches it
        // over while its batches are still being made.
        if (st.Queue.Count > 0 && st.Recipe != recipe)
            return 0;
        var r = st.Spec.Recipes[recipe];
        int did = 0;
        for (int b = 0; b < n; b++)
        {
            // Checked again for each batch, since the previous batch has just taken from the same
            // shelf.
            if (CanMake(r, s) < 1)
                break;
            int qsum = 0, qn = 0;
            bool ok = true;
            // The shelf as it was before this batch, put back when a later input can't be taken.
            var before = SlotsOf(s).Select(x => (slot: x, item: x.ItemInstance?.GetCopy(-1))).ToList();
            foreach (var i in r.Inputs)
                if (!TakeFrom(i, i.Qty, ref qsum, ref qn, s))
                {
                    ok = false;
                    break;
                }
            if (!ok)
            {
                foreach (var (slot, item) in before)
                    try
                    {
                        if (item != null)
                            slot.SetStoredItem(item, false);
                        else
                            slot.ClearStoredInstance(false);
                    }
                    catch { }
                Warn("take" + st.Spec.Id, "a worker couldn't take everything for a batch of " + r.Name);
                break;
            }
            // Batch quality is the unit-weighted average of the product inputs, rounded, plus the
            // recipe's boost, kept within 0..4. For example, 11 over 4 units is 2.75, which rounds
            // to 3, and a boost of 1 makes 4. With no product inputs the recipe's own quality is
            // used.
            int q = qn > 0
                ? Mathf.Clamp(Mathf.RoundToInt((float)qsum / qn) + r.Boost, 0, 4)
                : r.Quality;
            st.Recipe = recipe;
            // The start time is set only when the queue was empty or never started, so adding
            // batches to a running queue doesn't restart the one in progress.
            if (st.Queue.Count == 0 || st.Start < 0)
                st.Start = LabStations.Now;
            st.Queue.Add(q);
            did++;
        }
        if (did > 0)
        {
            LabStations.Store(st);
            LabStations.Show(st);
            LabHost.Sound(st.P, true);
        }
        return did;
    }

    /// <summary>Puts the station's output on a shelf, as what it was: its id, and for a product its quality.</summary>
    private static int Unload(LabStations.Station st, StorageEntity s)
    {
        int did = 0;
        foreach (var e in st.Tray)
        {
            ItemDefinition def = null;
            try { def = Registry.GetItem(e.Id); }
            catch { }
            if (def == null)
                continue;
            var pd = def.TryCast<ProductDefinition>();
            // Output goes on in stacks no bigger than the item's stack limit.
            int cap = Math.Max(1, def.StackLimit);
            int guard = 0;
            // The guard stops the loop after 64 stacks per entry in one unload.
            while (e.N > 0 && guard++ < 64)
            {
                int q = Math.Min(cap, e.N);
                var inst = Make(def, pd, e.Q, q);
                int room = 0;
                try { room = s.HowManyCanFit(inst); }
                catch { }
                // A full shelf ends this entry, and what remains stays in the tray for the next
                // tick.
                if (room <= 0)
                    break;
                // The stack shrinks to what fits, so a partly full shelf still takes some.
                if (room < q)
                {
                    q = room;
                    inst = Make(def, pd, e.Q, q);
                }
                if (inst == null)
                    break;
                int put = StoragePut.Put(s, inst);
                e.N -= put;
                did += put;
                // The shelf took less than it was offered, so nothing more is tried for this
                // entry.
                if (put < q)
                    break;
            }
        }
        // Emptied entries are dropped only after the loop, since the tray is being enumerated.
        // Entries whose item can't be found stay.
        st.Tray.RemoveAll(x => x.N <= 0);
        if (did > 0)
        {
            LabStations.Store(st);
            LabStations.Show(st);
        }
        return did;
    }

    /// <summary>One take, as what the batch was: a product at its quality, anything else as its default.</summary>
    private static ItemInstance Make(ItemDefinition def, ProductDefinition pd, int quality, int q)
    {
        try
        {
            // A negative quality means none was recorded, and the product is made at Standard.
            if (pd != null)
                return new ProductItemInstance(
                    pd,
                    q,
                    (EQuality)Mathf.Clamp(quality < 0 ? (int)EQuality.Standard : quality, 0, 4),
                    null);
            return def.GetDefaultInstance(q);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Buys a recipe's bought inputs straight onto the supply shelf when it runs low: as much as
    /// fits and the online balance covers, paid from that balance.
    /// </summary>
    private static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Property prop)
    {
        foreach (var i in r.Inputs)
        {
            if (i.Item == null)
                continue; // products are grown and made by you, there is no bank stock to buy
            var def = LabHost.Def.Item(i.Item);
            if (def == null)
                continue;
            string key = supply.Key + "|" + i.Item;
            // The same item on the same shelf is bought at most once every 30 seconds.
            if (RestockedAt.TryGetValue(key, out float ago) && Time.unscaledTime - ago < 30f)
                continue;
            var slots = SlotsOf(supply.S);
            int have = HaveIn(i, slots);
            // Buying starts below KeepLoaded batches' worth and fills to twice that. With 2 per
            // batch it starts below 6 and orders 12 minus what is there, so 8 when 4 are on the
            // shelf.
            if (have >= i.Qty * KeepLoaded)
                continue;
            ItemDefinition item = null;
            try { item = Registry.GetItem(i.Item); }
            catch { }
            if (item == null)
                continue;
            int q = i.Qty * KeepLoaded * 2 - have;
            int space = 0;
            // Room is measured for a single item.
            try { space = supply.S.HowManyCanFit(item.GetDefaultInstance(1)); }
            catch { }
            q = Math.Min(q, space);
            if (q <= 0)
            {
                Warn("full" + supply.Key + i.Item, $"no room on the {supply.Name} to restock " + item.Name, true);
                continue;
            }
            // The price follows the kit's price multiplier, 1 when none is set, and is never
            // negative.
            float unit = Mathf.Max(0f, def.Price * (Kit.PriceMultiplier?.Invoke() ?? 1f));
            float bal = 0f;
            try { bal = S1API.Money.Money.GetOnlineBalance(); }
            catch { }
            // bring the order down to what the account can cover
            if (unit > 0f && bal < unit * q)
                q = (int)(bal / unit);
            if (q <= 0)
            {
                Warn("bank" + i.Item, $"not enough in the bank to restock " + item.Name + " for the " + st.Spec.Name, true);
                continue;
            }
            int left = q, made = 0;
            int cap = Math.Max(1, item.StackLimit);
            while (left > 0)
            {
                int chunk = Math.Min(cap, left);
                var give = item.GetDefaultInstance(chunk);
                if (give == null)
                    break;
                StoragePut.Put(supply.S, give);
                left -= chunk;
                made += chunk;
            }
            if (made <= 0)
                continue;
            // The cooldown starts only once something went on the shelf, so an attempt that bought
            // nothing is tried again on the next tick.
            RestockedAt[key] = Time.unscaledTime;
            if (unit > 0f)
            {
                try
                {
                    // Charged as the unit price times the quantity placed, in one transaction.
                    S1API.Money.Money.CreateOnlineTransaction("Restock: " + item.Name, -unit, made, LabHost.Def.Title + " at " + prop?.PropertyName);
                }
                catch (Exception ex)
                {
                    Kit.Log?.Warning(LabHost.Def.Title + ": restock payment (" + ex.Message + ").");
                }
            }
            Bought.TryGetValue(item.Name, out int old);
            Bought[item.Name] = old + made;
            _boughtCost += unit * made;
            // The first restock after a quiet spell schedules the summary 20 s later. Restocks
            // after that join the same summary rather than push it back.
            if (_reportAt < Time.unscaledTime)
                _reportAt = Time.unscaledTime + 20f;
            Kit.Log?.Msg($"{LabHost.Def.Title}: restocked {made}x {item.Name} on the {supply.Name} (${unit * made:N0}).");
        }
    }

    private static void Report()
    {
        var parts = new List<string>();
        foreach (var kv in Bought)
            parts.Add($"{kv.Value}x {kv.Key}");
        try
        {
            FortifyApi.Notify("Workers restocked", $"{string.Join(", ", parts)}: ${_boughtCost:N0} from the bank.");
        }
        catch { }
        Bought.Clear();
        _boughtCost = 0f;
        // After a summary the next one is held back for 60 s, so restock notices come at most once
        // a minute.
        _reportAt = Time.unscaledTime + 60f;
    }

    private static void Warn(string key, string text, bool tell = false)
    {
        if (Warned.TryGetValue(key, out float until) && Time.unscaledTime < until)
            return;
        // The key, not the text, decides repeats: the same key is logged at most once every 30
        // minutes.
        Warned[key] = Time.unscaledTime + 1800f;
        Kit.Log?.Msg(LabHost.Def.Title + ": " + text + ".");
        if (tell)
            try { FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text.Substring(1) + "."); }
            catch { }
    }

    /// <summary>A stable id for a shelf whose GUID can't be read.</summary>
    private static string Pos(Vector3 p) => $"p{p.x:0.0}_{p.y:0.0}_{p.z:0.0}";

    // ---- dev: stock a station's supply shelf with everything its recipe takes ----
    public static void DevStock(LabStations.Station st)
    {
        var j = st?.Job;
        var supply = j == null ? null : Find(Shelves(st), j.Supply);
        if (supply == null)
        {
            Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first.");
            return;
        }
        var r = RecipeOf(st);
        if (r == null)
            return;
        foreach (var i in r.Inputs)
        {
            int total = i.Qty * KeepLoaded * 2;
            string id = i.Item;
            if (id == null)
                id = i.Product != null ? LabHost.Def.Product(i.Product)?.Id : LabInv.AnyOfTypeId(i.Type ?? LabHost.Def.InputType);
            ItemDefinition item = null;
            try { item = Registry.GetItem(id); }
            catch { }
            if (item == null)
                continue;
            var pd = item.TryCast<ProductDefinition>();
            int cap = Math.Max(1, item.StackLimit);
            int need = total;
            while (need > 0)
            {
                int q = Math.Min(cap, need);
                var inst = Make(item, pd, (int)EQuality.Premium, q);
                // Stocking stops at the first stack that doesn't fit.
                if (inst == null || !supply.S.CanItemFit(inst, q))
                    break;
                StoragePut.Put(supply.S, inst);
                need -= q;
            }
            Kit.Log?.Msg($"Dev stock: {total - need}x {item.Name} on the {supply.Name}.");
        }
        _next = 0f;
    }

    /// <summary>The next worker employed at the property, cycling through them and then to none.</summary>
    public static string NextWorker(LabStations.Station st, int selectedRecipe)
    {
        var prop = PropertyOf(st);
        if (prop == null)
            return "Workers only work at places you own. Put the station down at one of yours.";
        var staff = Staff(prop);
        if (staff.Count == 0)
            return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";
        var j = st.Job ?? (st.Job = new Job { Recipe = selectedRecipe });
        int cur = -1;
        for (int i = 0; i < staff.Count; i++)
            if (Id(staff[i]) == j.Worker)
                cur = i;
        // A worker who isn't found gives cur -1, so the first of the staff is picked. After the
        // last one comes none.
        int ni = cur + 1;
        if (ni >= staff.Count)
        {
            j.Worker = "";
            j.Status = "";
            j.Told = null;
            LabStations.Store(st);
            return "No worker: the station only runs when you load it.";
        }
        var e = staff[ni];
        j.Worker = Id(e);
        j.Recipe = selectedRecipe;
        j.Told = null;
        // A supply shelf that still exists is kept; otherwise the default pick is made.
        if (string.IsNullOrEmpty(j.Supply) || Find(Shelves(st), j.Supply) == null)
        {
            var shelves = Shelves(st);
            var any = shelves.Find(x => IsShelf(x.Name));
            j.Supply = any != null ? any.Key : shelves.Count > 0 ? shelves[0].Key : "";
        }
        j.Status = "";
        // Clearing _next makes the new job run on the next Update instead of waiting out the tick.
        _next = 0f;
        LabStations.Store(st);
        return $"{NameOf(e)} ({RoleOf(e)}) runs the {st.Spec.Name} now.";
    }

    /// <summary>The next shelf the worker takes supplies from, cycling, or the next one whatever is made goes on.</summary>
    public static string NextShelf(LabStations.Station st, bool output)
    {
        var shelves = Shelves(st);
        if (shelves.Count == 0)
            return "No shelves near this station. Put a storage rack within " + ShelfRange.ToString("0") + " m of it.";
        var j = st.Job ?? (st.Job = new Job { Recipe = Math.Max(0, st.Recipe) });
        string cur = output ? j.Output : j.Supply;
        int ni = -1;
        for (int i = 0; i < shelves.Count; i++)
            if (shelves[i].Key == cur)
                ni = i;
        var pick = ni + 1;
        if (output)
        {
            if (pick >= shelves.Count)
            {
                j.Output = "";
                LabStations.Store(st);
                return "What's made goes on the supply shelf.";
            }
            j.Output = shelves[pick].Key;
        }
        else
        {
            // The supply pick wraps round to the first shelf and is never empty, while the output
            // pick ends on the supply shelf instead.
            if (pick >= shelves.Count)
                pick = 0;
            j.Supply = shelves[pick].Key;
        }
        _next = 0f;
        LabStations.Store(st);
        var s = shelves[pick];
        return output
            ? $"What's made goes on the {s.Name} ({s.Dist:0} m away)."
            : $"Supplies come from the {s.Name} ({s.Dist:0} m away).";
    }

    public static string WorkerLabel(LabStations.Station st)
    {
        var j = st.Job;
        if (j == null || string.IsNullOrEmpty(j.Worker))
            return "Worker: none";
        var e = FindWorker(j.Worker);
        return e != null ? $"Worker: {NameOf(e)} ({RoleOf(e)})" : "Worker: gone (pick another)";
    }

    public static string ShelfLabel(LabStations.Station st, bool output)
    {
        var j = st.Job;
        string key = j == null ? "" : (output ? j.Output : j.Supply);
        if (output && string.IsNullOrEmpty(key))
            return "Goes to: the supply shelf";
        if (string.IsNullOrEmpty(key))
            return "Supplies from: pick a shelf";
        var s = Find(Shelves(st), key);
        string got = s != null ? $"{s.Name} ({s.Dist:0} m)" : "a shelf that's gone";
        return output ? "Goes to: " + got : "Supplies from: " + got;
    }
}
