using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using S1API.Money;
using Schedule2;
using UnityEngine;
using DP_VapeLab.ElleFen;
using DP_VapeLab.ZenroLix;

namespace DP_VapeLab.DordeTia
{
    /// <summary>
    /// Staff at your own places. If you own the property a lab sits in and an employee
    /// works there, you pick one of them for the station: they walk over to it, take the
    /// inputs out of a shelf you picked, keep a few runs loaded and put what's made on the
    /// shelf you picked. No supplies, no walk.
    /// </summary>
    internal static partial class LabWorkers
    {
        internal sealed class Job
        {
            public int Recipe;
            public string Worker = "";
            public string Supply = "";
            public string Output = "";     // shelf for the output; empty = the supply shelf
            public bool Restock = true;    // they buy the recipe's supplies when the shelf runs dry
            public string Status = "";
            public bool Problem;
            /// <summary>
            /// The last problem text announced; repeats of it are not re-announced.
            /// </summary>
            public string Told;
            // State of the walk.
            public float WalkFrom = -1f;   // when the walk began
            public float OrderAt = -100f;  // last time they were sent over
            public float ToldAt = -10000f;  // last shout, so the same problem isn't repeated
            public float ActedAt = -1f;     // when they last put something away or loaded
            public float HealedAt = -1000f; // last restart, so one can't loop the wait
        }

        /// <summary>
        /// Dist is from the station's position and is used for sorting and labels.
        /// </summary>
        internal sealed class Shelf
        {
            public string Key;
            public string Name;
            public StorageEntity S;
            public float Dist;
        }

        /// <summary>
        /// The queue target, also used as the restock threshold and in the restock and dev-stock
        /// amounts.
        /// </summary>
        public const int KeepLoaded = 3;
        internal static bool DevOnShift;
        private const float ShelfRange = 30f;    // from the station, for work and for running out
        private const float Tick = 2f;

        private static readonly Dictionary<string, int> Bought = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> Warned = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> RestockedAt = new Dictionary<string, float>();
        private static float _next, _reportAt, _boughtCost;
        /// <summary>
        /// Seconds of game time.
        /// </summary>
        private const float WalkGiveUp = 40f;         // past this they work it wherever they stand

        public static void Reset()
        {
            Bought.Clear(); _boughtCost = 0f; Warned.Clear(); RestockedAt.Clear(); _next = 0f;
        }

        // ---- saved in each station's room data

        public static string Write(Job j)
        {
            // With neither worker nor supply set, nothing is saved, and Read turns "" back into
            // null.
            if (j == null || string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply)) return "";
            // The fields are worker, supply, output, Restock and Recipe in that order. Clean drops
            // ";" so a value can't shift the fields Read splits on, and drops "|" too.
            return $"w;{Clean(j.Worker)};{Clean(j.Supply)};{Clean(j.Output)};{j.Restock};{j.Recipe}";
        }

        public static Job Read(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal)) return null;
            var a = s.Split(';');
            if (a.Length < 5) return null;
            // bool.ToString writes "True"/"False". Anything other than "0" or "False" reads as on.
            var j = new Job { Worker = a[1], Supply = a[2], Output = a[3], Restock = a[4] != "0" && !string.Equals(a[4], "False", StringComparison.OrdinalIgnoreCase) };
            // Recipe is optional. A missing or unparsable field leaves 0.
            if (a.Length > 5) int.TryParse(a[5], out j.Recipe);
            return j;
        }

        private static string Clean(string s) => (s ?? "").Replace(";", "").Replace("|", "");

        // ---- what a station stands in, which staff belong to it, what its shelves hold

        public static Property PropertyOf(LabStations.Station st)
            => st?.P?.Go == null ? null : Placement.PropertyAt(st.P.Go.transform.position, 12f);

        public static List<Shelf> Shelves(LabStations.Station st)
        {
            var list = new List<Shelf>();
            var prop = PropertyOf(st);
            if (prop == null) return list;
            var c = st.P.Go.transform.position;
            try
            {
                var items = prop.BuildableItems;
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    var item = items[i];
                    if (item == null) continue;
                    try { if (item.IsDestroyed) continue; } catch { }
                    var ss = item.GetComponentsInChildren<StorageEntity>(true);
                    if (ss == null || ss.Length == 0) continue;
                    string guid;
                    try { guid = item.GUID.ToString(); }
                    catch { guid = Pos(item.transform.position); }
                    for (int k = 0; k < ss.Length; k++)
                    {
                        var s = ss[k];
                        if (s == null) continue;
                        float d = Vector3.Distance(s.transform.position, c);
                        // The 30 m is measured from each storage component to the station's
                        // position.
                        if (d > ShelfRange) continue;
                        string name = null;
                        try { name = s.StorageEntityName; } catch { }
                        if (string.IsNullOrEmpty(name)) { try { name = item.ItemInstance?.Name; } catch { } }
                        // One item with several storages gives keys guid#k in
                        // GetComponentsInChildren order, so those keys hold only while that order
                        // does. Without a GUID the key is the position, so moving the item changes
                        // its key.
                        list.Add(new Shelf { Key = ss.Length > 1 ? guid + "#" + k : guid, Name = string.IsNullOrEmpty(name) ? "Storage" : name, S = s, Dist = d });
                    }
                }
            }
            catch (Exception e) { Warn("shelves", "listing the shelves (" + e.Message + ")"); }
            // Nearest first. NextShelf cycles in this order, and the fallback shelf picks take the
            // nearest match.
            list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            return list;
        }

        // A name that reads like storage: a pot or a dryer holds items too, but isn't a shelf.
        private static bool IsShelf(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var w in new[] { "rack", "shelf", "shelves", "storage", "safe", "pantry", "cabinet", "locker", "crate" })
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        public static Shelf Find(List<Shelf> list, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (var s in list) if (s.Key == key) return s;
            return null;
        }

        public static List<Employee> Staff(Property prop)
        {
            var list = new List<Employee>();
            try
            {
                var ee = prop?.Employees;
                for (int i = 0; ee != null && i < ee.Count; i++)
                    if (ee[i] != null) list.Add(ee[i]);
            }
            catch { }
            return list;
        }

        public static Employee FindWorker(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                // This searches every owned property, not only the station's.
                var props = Property.OwnedProperties;
                for (int i = 0; props != null && i < props.Count; i++)
                    foreach (var e in Staff(props[i]))
                        if (Id(e) == id) return e;
            }
            catch { }
            return null;
        }

        public static string Id(Employee e)
        {
            // An id is GUID first, then ID. An empty id never matches, since FindWorker returns
            // null for it.
            if (e == null) return "";
            try { return e.GUID.ToString(); } catch { }
            try { return e.ID ?? ""; } catch { }
            return "";
        }

        public static string NameOf(Employee e)
        {
            try { var n = e.FullName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            try { return e.FirstName; } catch { }
            return "Worker";
        }

        public static string First(Employee e)
        {
            try { var f = e.FirstName; if (!string.IsNullOrEmpty(f)) return f; } catch { }
            return NameOf(e);
        }

        public static string RoleOf(Employee e)
        {
            try { return e.EmployeeType.ToString(); } catch { return "worker"; }
        }

        /// <summary>
        /// Once they're at the station they put away what's cooked, then load the next
        /// one, every few seconds. Inputs come off the shelf they picked, what's made goes
        /// on the shelf they picked, and each may be its own.
        /// </summary>
        public static void Update()
        {
            if (Bought.Count > 0 && Time.unscaledTime >= _reportAt) Report();
            // The report is checked every frame; the work runs once per 2 s tick.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Tick;
            // Nothing runs while FortifyApi.IsGuest is set.
            if (FortifyApi.IsGuest) return;
            foreach (var st in LabStations.All)
            {
                if (st?.Job == null || st.P?.Go == null || string.IsNullOrEmpty(st.Job.Worker)) continue;
                try { Run(st); }
                catch (Exception e) { Warn("run" + st.Spec.Id, $"a worker at the {st.Spec.Name} ({e.Message})"); }
            }
        }

        public static RecipeSpec RecipeOf(LabStations.Station st)
        {
            var rs = st.Spec.Recipes;
            if (rs.Length == 0) return null;
            // A set Job's recipe wins over the station's. The index is clamped into range.
            return rs[Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, rs.Length - 1)];
        }

        private static void Run(LabStations.Station st)
        {
            var j = st.Job;
            var prop = PropertyOf(st);
            if (prop == null) { Say(st, "Workers only work at places you own.", true); return; }

            var w = FindWorker(j.Worker);
            string who = w != null ? First(w) : "Your worker";

            var err = Issue(w, prop, who);
            // Any message from Issue stops the run and clears the walk, so the give-up clock
            // starts fresh once they can work.
            if (err != null) { Say(st, err, true); j.WalkFrom = -1f; return; }

            var shelves = Shelves(st);
            var supply = Find(shelves, j.Supply);
            if (supply == null) { Say(st, "Pick the shelf " + who + " takes the supplies from.", true); return; }
            var outShelf = Find(shelves, j.Output) ?? supply;
            // The Job is set here, so this index is the same one RecipeOf picks.
            int i = Mathf.Clamp(j.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            var r = RecipeOf(st);
            if (r == null) return;
            if (j.Restock) Restock(st, r, supply, prop);

            bool outBusy = st.Tray.Count > 0;
            // While the queue holds another recipe, have is 0, so nothing is loaded until that
            // queue drains.
            bool switchNow = st.Queue.Count > 0 && st.Recipe != i;    // another recipe is still running: it finishes first
            // The target is KeepLoaded in the queue. For example, with 1 queued, up to 2 more are
            // loaded.
            int have = switchNow ? 0 : KeepLoaded - st.Queue.Count;
            int supplyRuns = have > 0 ? CanMake(r, supply.S) : 0;
            bool feed = have > 0 && supplyRuns > 0;
            // Empty tray and nothing to load: clearing ActedAt and WalkFrom keeps idle time out of
            // the two-minute restart and the walk give-up.
            if (!outBusy && !feed)
            {
                // Nothing to do; the status says what's binding.
                j.ActedAt = -1f; j.WalkFrom = -1f;
                if (st.Queue.Count > 0)
                    Say(st, !switchNow ? $"{who} keeps the {st.Spec.Name} going: {r.Name}, supplies from the {supply.Name}."
                                       : $"{who} lets the {st.Current?.Name} finish, then switches to {r.Name}.", false);
                else Say(st, $"{who} is waiting for supplies on the {supply.Name}: {Missing(r, supply.S)}.", true);
                return;
            }

            Heal(st, j, w, who);
            if (!AtStation(w, st, j)) { Say(st, $"{who} is on the way to the {st.Spec.Name}.", false); return; }
            j.WalkFrom = -1f;
            try { w.MarkIsWorking(); } catch { }

            if (outBusy)
            {
                int put = Unload(st, outShelf.S);
                if (put > 0)
                {
                    j.ActedAt = Time.unscaledTime;
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} put {put} on the {outShelf.Name} from the {st.Spec.Name}.");
                }
                // Heal looks for " is full:" in the status to skip its restart, so rewording this
                // message turns that check off.
                if (st.Tray.Count > 0) Say(st, $"The {outShelf.Name} is full: {st.ReadyCount} waiting at the station.", true);
            }
            if (feed)
            {
                int fed = LoadFrom(st, i, Math.Min(have, supplyRuns), supply.S);
                if (fed > 0) { j.ActedAt = Time.unscaledTime; Say(st, $"{who} loaded {fed} batch{(fed == 1 ? "" : "es")} of {r.Name} from the {supply.Name}.", false); Kit.Log?.Msg($"{LabHost.Def.Title}: {who} loaded {fed} batch(es) of {r.Name} into the {st.Spec.Name} from the {supply.Name}."); }
            }
        }

        // A worker who's been written down as doing the job but hasn't done anything for two
        // minutes is somewhere the game can't get them to: restart the trip and send them
        // to the nearest side of the station.
        private static void Heal(LabStations.Station st, Job job, Employee e, string who)
        {
            float now = Time.unscaledTime;
            // The first tick with work to do starts the two-minute clock instead of restarting.
            if (job.ActedAt < 0f) { job.ActedAt = now; return; }
            // A full shelf isn't fixed by restarting: it would only come back around to the same full one.
            if (job.Status != null && job.Status.Contains(" is full:")) { job.ActedAt = now; return; }
            // Restart only after 120 s without acting, and no more than once per 120 s.
            if (now - job.ActedAt < 120f || now - job.HealedAt < 120f) return;
            job.HealedAt = now;
            Kit.Log?.Msg($"{LabHost.Def.Title}: {who} hadn't touched the {st.Spec.Name} for {now - job.ActedAt:0} s (status: {job.Status}); restarting their job.");
            job.WalkFrom = -1f; job.OrderAt = -100f; job.Told = null;
            // A shelf that's gone stops every path below; put them onto one that's there,
            // preferring one named like a shelf over one that isn't (a pot or a dryer, for instance).
            try
            {
                var all = Shelves(st);
                if (Find(all, job.Supply) == null)
                {
                    var any = all.Find(x => IsShelf(x.Name)) ?? (all.Count > 0 ? all[0] : null);
                    // With no storage in range at all, the old key stays.
                    job.Supply = any != null ? any.Key : job.Supply;
                }
                // An output shelf that's gone falls back to the supply shelf.
                if (!string.IsNullOrEmpty(job.Output) && Find(all, job.Output) == null) job.Output = "";
            } catch { }
            // And walk back over from wherever their last path left them.
            try { if (e != null) e.SetDestination(Front(st, e.transform.position), true); } catch { }
            job.ActedAt = now;
            LabStations.Store(st);
        }

        private static void Say(LabStations.Station st, string text, bool problem)
        {
            var j = st.Job; j.Status = text; j.Problem = problem;
            // A status that isn't a problem clears Told, so a problem that comes back is announced
            // again.
            if (!problem) { j.Told = null; return; }
            if (j.Told == text) return;            // the tick comes around every couple of seconds
            j.Told = text; j.ToldAt = Time.unscaledTime;
            // "Pick a shelf", "Workers only work at places you own", "Put the station down at
            // one of yours" are setup hints the panel already shows, not problems.
            if (text.StartsWith("Pick", StringComparison.Ordinal) || text.StartsWith("Workers only", StringComparison.Ordinal)) return;
            try { FortifyApi.Notify(LabHost.Def.Title, st.Spec.Name + ": " + text); } catch { }
        }

        // Walking, not magic: the game's own pathfinding takes them over, and loads when they stand at the rig.
        private static bool AtStation(Employee e, LabStations.Station st, Job j)
        {
            if (!LabHost.WorkersWalk) return true;
            try { if (e.IsAnyWorkInProgress()) return true; } catch { }   // they've started: treat them as there
            Vector3 p;
            try { p = e.transform.position; } catch { return true; }      // can't see them: don't strand the job
            Vector3 f = Front(st, p);
            // Only horizontal distance is measured at the front spot's height (2.2 m), with height
            // checked on its own (2.5 m). This way, floor and step offsets don't keep them "away".
            if (Vector3.Distance(new Vector3(p.x, f.y, p.z), f) < 2.2f && Mathf.Abs(p.y - f.y) < 2.5f) return true;
            // WalkFrom and OrderAt are in Time.time, which follows the game's time scale. The
            // other Job times are in unscaledTime, so the two must not be compared.
            float now = Time.time;
            // The first tick away from the station starts the 40 s give-up clock. OrderAt at -100
            // makes the first order go out at once.
            if (j.WalkFrom < 0f) { j.WalkFrom = now; j.OrderAt = -100f; }
            if (now - j.WalkFrom > WalkGiveUp)
            {
                if (FortifyApi.DevKeys) Kit.Log?.Msg($"Dev: {First(e)} didn't reach the {st.Spec.Name} in {WalkGiveUp:0} s ({Vector3.Distance(p, f):0.0} m away); working it anyway.");
                return true;
            }
            // Orders are re-sent at most every 6 s, not every 2 s tick, so the path isn't
            // restarted each tick.
            if (now - j.OrderAt > 6f)
            {
                j.OrderAt = now;
                // If they can't be sent, count them as there so the station still runs.
                try { e.SetDestination(f, false); } catch (Exception ex) { Kit.Log?.Msg(LabHost.Def.Title + ": a worker can't be sent over (" + ex.Message + ")."); return true; }
                if (FortifyApi.DevKeys) Kit.Log?.Msg($"Dev: sent {First(e)} to the {st.Spec.Name} ({Vector3.Distance(p, f):0.0} m away).");
            }
            return false;
        }

        // The spot by the station closest to them: a little off one of its four sides
        private static Vector3 Front(LabStations.Station st, Vector3 from)
        {
            var tr = st.P.Go.transform;
            var box = st.Spec.Box;
            // Each spot is 0.65 m beyond the box's half-depth or half-width. For example, box.z
            // 1.2 puts the front spot 1.25 m ahead.
            var opts = new[]
            {
                tr.position + tr.forward * (box.z * 0.5f + 0.65f),
                tr.position - tr.forward * (box.z * 0.5f + 0.65f),
                tr.position + tr.right * (box.x * 0.5f + 0.65f),
                tr.position - tr.right * (box.x * 0.5f + 0.65f),
            };
            var best = opts[0]; float bd = float.MaxValue;
            // Squared distance gives the same ordering without a square root.
            foreach (var o in opts) { float d = (o - from).sqrMagnitude; if (d < bd) { bd = d; best = o; } }
            return best;
        }

        // ---- the shelves

        private static List<ItemSlot> SlotsOf(StorageEntity s)
        {
            var list = new List<ItemSlot>();
            try
            {
                var items = s?.ItemSlots;
                for (int i = 0; items != null && i < items.Count; i++) if (items[i] != null) list.Add(items[i]);
            }
            catch { }
            return list;
        }

        // Item ids compare without regard to case.
        private static bool Same(string a, string b)
            => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static int HaveIn(InputSpec i, List<ItemSlot> slots)
        {
            int q = 0;
            foreach (var s in slots)
            {
                var item = s.ItemInstance;
                if (item == null) continue;
                // An item input counts slot units. A product input counts packs times LabInv.Per.
                if (i.Item != null) { if (Same(item.ID, i.Item)) q += s.Quantity; continue; }
                var p = item.TryCast<ProductItemInstance>();
                if (LabInv.Matches(i, p)) q += p.Quantity * LabInv.Per(p);
            }
            return q;
        }

        /// <summary>How many batches of <paramref name="r"/> this shelf holds the supplies for.</summary>
        public static int CanMake(RecipeSpec r, StorageEntity s)
        {
            // A recipe with no inputs gives 0, so workers never load it.
            if (r == null || r.Inputs.Length == 0) return 0;
            var slots = SlotsOf(s);
            int n = 99;
            // The result is the fewest batches any input allows, capped at 99, and a Qty below 1
            // counts as 1. For example, needs of 2 and 3 with 7 and 5 on hand give min(3, 1) = 1.
            foreach (var i in r.Inputs) n = Math.Min(n, HaveIn(i, slots) / Math.Max(1, i.Qty));
            return n;
        }

        private static string Missing(RecipeSpec r, StorageEntity s)
        {
            var slots = SlotsOf(s);
            var bits = new List<string>();
            foreach (var i in r.Inputs)
            {
                int have = HaveIn(i, slots), need = i.Qty;
                if (have < need) bits.Add($"{need - have} more {LabInv.NameOf(i)}");
            }
            return bits.Count > 0 ? string.Join(", ", bits) : "nothing";
        }

        /// <summary>
        /// One batch's worth off this shelf: the whole slots that fit the amount, and off
        /// a loose pack only what that batch used, the rest put back.
        /// </summary>
        // Everything the batch uses goes or nothing does: the amount is counted before any
        // of it is taken off, so a short shelf never spends some of its ingredients.
        private static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
        {
            var slots = SlotsOf(s);
            if (HaveIn(i, slots) < n) return false;
            if (i.Item != null)
            {
                int left = n;
                foreach (var sl in slots)
                {
                    if (left <= 0) break;
                    var ins = sl.ItemInstance;
                    if (ins == null || !Same(ins.ID, i.Item)) continue;
                    int take = Math.Min(sl.Quantity, left);
                    sl.ChangeQuantity(-take, false);
                    left -= take;
                }
                return left <= 0;      // HaveIn said there was enough; this can't be a half-taken recipe
            }
            // Each matching slot comes with its units per pack, and they are sorted smallest first
            // so the amount put back stays small.
            var cuts = new List<(ItemSlot s, ProductItemInstance p, int per)>();
            foreach (var sl in slots)
            {
                var p = sl.ItemInstance?.TryCast<ProductItemInstance>();
                if (LabInv.Matches(i, p)) cuts.Add((sl, p, LabInv.Per(p)));
            }
            // Smallest packs first.
            cuts.Sort((a, b) => a.per.CompareTo(b.per));

            // The plan is complete before anything moves: if the packs can't cover the amount,
            // return false with the shelf untouched.
            var done = new List<Cut>();                // pass 1: the plan, nothing taken yet
            int need = n;
            foreach (var (sl, p, per) in cuts)
            {
                if (need <= 0) break;
                // This is ceiling division, capped by the packs in the slot. For example, a need
                // of 5 with packs of 3 takes 2 packs: got 6, used 5, and 1 goes back.
                int items = Math.Min(p.Quantity, (need + per - 1) / per);   // never more for a pack than it holds
                if (items <= 0) continue;
                int got = items * per, used = Math.Min(got, need), put = got - used;
                var def = p.Definition?.TryCast<ProductDefinition>();
                if (put > 0)
                {
                    if (def == null) continue;
                    // Whatever a batch doesn't use off a larger pack goes back: if it won't,
                    // this pack is no use to this recipe, unless the slot is emptied anyway.
                    bool last = sl.Quantity == items;
                    int fits = 0;
                    try { fits = s.HowManyCanFit(new ProductItemInstance(def, put, p.Quality, null)); } catch { }
                    if (!last && fits < put) continue;
                }
                done.Add(new Cut { Slot = sl, Items = items, Used = used, Left = put, Def = def, Q = (int)p.Quality, Pack = p.AppliedPackaging });
                need -= used;
            }
            if (need > 0) return false;

            foreach (var c in done)                    // pass 2: take them off, a leftover back
            {
                c.Slot.ChangeQuantity(-c.Items, false);
                // qsum and qn count the units the batch uses, not the packs taken, so a part-used
                // large pack weighs only what it gave.
                qsum += c.Q * c.Used; qn += c.Used;
                if (c.Left > 0 && c.Def != null)
                    try { StoragePut.Put(s, new ProductItemInstance(c.Def, c.Left, (EQuality)c.Q, null)); } catch { }
                // and the packaging that came off them goes back too, if it fits
                if (c.Pack != null)
                    try
                    {
                        // One packaging item comes back for each pack taken off.
                        var pack = ((ItemDefinition)c.Pack).GetDefaultInstance(c.Items);
                        if (pack != null && s.CanItemFit(pack, c.Items)) StoragePut.Put(s, pack);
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

        private static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
        {
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // It repeats Run's check, so a call from elsewhere can't mix recipes in one queue.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;    // another recipe is running: that one first
            var r = st.Spec.Recipes[recipe];
            int done = 0;
            for (int k = 0; k < n; k++)
            {
                if (CanMake(r, s) < 1) break;
                int qsum = 0, qn = 0;
                bool ok = true;
                // The shelf as it was, put back when a later input can't be taken, so the earlier ones aren't lost.
                var before = SlotsOf(s).Select(x => (slot: x, item: x.ItemInstance?.GetCopy(-1))).ToList();
                foreach (var i in r.Inputs) if (!TakeFrom(i, i.Qty, ref qsum, ref qn, s)) { ok = false; break; }
                if (!ok)
                {
                    foreach (var (slot, item) in before)
                        try { if (item != null) slot.SetStoredItem(item, false); else slot.ClearStoredInstance(false); } catch { }
                    Warn("take" + st.Spec.Id, "a worker couldn't take everything for a batch of " + r.Name);
                    break;
                }
                // Quality is the unit-weighted average of the product inputs plus the recipe's
                // Boost, kept in 0..4. For example, 3 units at quality 2 and 2 at quality 4 give
                // 14/5 = 2.8, which rounds to 3, and a Boost of 1 makes 4. Mathf.RoundToInt rounds
                // an exact .5 to the even number. With no product inputs (qn is 0), the recipe's
                // own Quality is used.
                int q = qn > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)qsum / qn) + r.Boost, 0, 4) : r.Quality;
                st.Recipe = recipe;
                // The start time is set only when the queue was empty or unset, so adding batches
                // doesn't restart the one running.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
                st.Queue.Add(q);
                done++;
            }
            if (done > 0) { LabStations.Store(st); LabStations.Show(st); LabHost.Sound(st.P, true); }
            return done;
        }

        /// <summary>
        /// Puts finished stacks back on the shelf: a stack that goes in whole leaves the
        /// tray, one that fits in part goes in part and waits the rest out. A product goes
        /// in at its quality, a chemical plain.
        /// </summary>
        private static int Unload(LabStations.Station st, StorageEntity s)
        {
            int done = 0;
            foreach (var r in st.Tray)
            {
                ItemDefinition d = null;
                try { d = Registry.GetItem(r.Id); } catch { }
                if (d == null) continue;
                var pd = d.TryCast<ProductDefinition>();
                int cap = Math.Max(1, d.StackLimit);
                int guard = 0;
                // At most 64 stacks per tray entry per tick.
                while (r.N > 0 && guard++ < 64)
                {
                    int q = Math.Min(cap, r.N);
                    var inst = Make(d, pd, r.Q, q);
                    int fit = 0;
                    try { fit = s.HowManyCanFit(inst); } catch { }
                    if (fit <= 0) break;
                    // A stack that fits only in part is remade at the size that fits.
                    if (fit < q) { q = fit; inst = Make(d, pd, r.Q, q); }
                    if (inst == null) break;
                    int put = StoragePut.Put(s, inst);
                    r.N -= put; done += put;
                    if (put < q) break;                 // shelf full; rest waits in the tray
                }
            }
            // Entries leave the tray only once fully put away; the rest wait for the next tick.
            st.Tray.RemoveAll(x => x.N <= 0);
            if (done > 0) { LabStations.Store(st); LabStations.Show(st); }
            return done;
        }

        private static ItemInstance Make(ItemDefinition def, ProductDefinition pd, int quality, int q)
        {
            try
            {
                return pd != null
                    ? new ProductItemInstance(pd, q, (EQuality)Mathf.Clamp(quality < 0 ? (int)EQuality.Standard : quality, 0, 4), null)
                    : def.GetDefaultInstance(q);
            }
            catch { return null; }
        }

        // ---- supplies

        /// <summary>
        /// A recipe that runs out on the shelf is topped up from the bank at the item's
        /// price, so the station feeds itself instead of sitting.
        /// </summary>
        private static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Property prop)
        {
            foreach (var need in r.Inputs)
            {
                if (need.Item == null) continue;
                var stocked = LabHost.Def.Item(need.Item);
                if (stocked == null) continue;
                string key = supply.Key + "|" + need.Item;
                // Each shelf-and-item pair is skipped for a while after it was last restocked.
                if (RestockedAt.TryGetValue(key, out var at) && Time.unscaledTime - at < ShelfRange) continue;
                var slots = SlotsOf(supply.S);
                int have = HaveIn(need, slots);
                // The shelf counts as stocked at KeepLoaded batches. For example, Qty 2 needs 6
                // units.
                if (have >= need.Qty * KeepLoaded) continue;                 // supplies for several batches are there: leave it
                ItemDefinition def = null;
                try { def = Registry.GetItem(need.Item); } catch { }
                if (def == null) continue;
                // It tops up to twice that. For example, Qty 2 with 1 unit there wants 11, then no
                // more than the shelf can fit.
                int want = need.Qty * KeepLoaded * 2 - have;                 // a few batches' worth
                int fit = 0;
                try { fit = supply.S.HowManyCanFit(def.GetDefaultInstance(1)); } catch { }
                want = Math.Min(want, fit);
                if (want <= 0) { Warn("full" + supply.Key + need.Item, "no room on the " + supply.Name + " to restock " + def.Name, true); continue; }
                float price = Mathf.Max(0f, stocked.Price * ((Kit.PriceMultiplier?.Invoke() ?? 1f)));
                float balance = 0f; try { balance = Money.GetOnlineBalance(); } catch { }
                // This is cut to what the balance covers, rounded down. For example, a price of 5
                // and a balance of 23 buy 4.
                if (price > 0f && balance < price * want) want = (int)(balance / price);      // stocks what the bank can pay for
                if (want <= 0) { Warn("bank" + need.Item, "not enough in the bank to restock " + def.Name + " for the " + st.Spec.Name, true); continue; }
                int left = want, stack = Math.Max(1, def.StackLimit), bought = 0;
                while (left > 0)
                {
                    int q = Math.Min(stack, left);
                    var inst = def.GetDefaultInstance(q);
                    if (inst == null) break;
                    StoragePut.Put(supply.S, inst);
                    left -= q; bought += q;
                }
                if (bought <= 0) continue;
                RestockedAt[key] = Time.unscaledTime;
                if (price > 0f)
                    try { Money.CreateOnlineTransaction("Restock: " + def.Name, -price, bought, LabHost.Def.Title + " at " + prop?.PropertyName); }
                    catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: restock payment ({e.Message})."); }
                Bought.TryGetValue(def.Name, out var already);
                Bought[def.Name] = already + bought;
                _boughtCost += price * bought;
                // The first purchase schedules the report 20 s later, and purchases before then
                // join it. After a report, the next one waits 60 s.
                if (_reportAt < Time.unscaledTime) _reportAt = Time.unscaledTime + 20f;
                Kit.Log?.Msg($"{LabHost.Def.Title}: restocked {bought}x {def.Name} on the {supply.Name} (${price * bought:N0}).");
            }
        }

        private static void Report()
        {
            var parts = new List<string>();
            foreach (var kv in Bought) parts.Add($"{kv.Value}x {kv.Key}");
            try { FortifyApi.Notify("Workers restocked", $"{string.Join(", ", parts)}: ${_boughtCost:N0} from the bank."); } catch { }
            Bought.Clear(); _boughtCost = 0f;
            _reportAt = Time.unscaledTime + 60f;
        }

        // ---- naming what's wrong once, and dev stock

        private static void Warn(string key, string text, bool tell = false)
        {
            if (Warned.TryGetValue(key, out var at) && Time.unscaledTime < at) return;
            // Each key is logged once per 1800 s (30 min), whatever the text.
            Warned[key] = Time.unscaledTime + 1800f;
            Kit.Log?.Msg($"{LabHost.Def.Title}: {text}.");
            // Only things the player can do something about get a popup.
            if (tell) try { FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text.Substring(1) + "."); } catch { }
        }

        private static string Pos(Vector3 p) => $"p{p.x:0.0}_{p.y:0.0}_{p.z:0.0}";

        /// <summary>Dev: put a few batches' worth of the recipe's supplies on the supply shelf so a dev can test a run without farming it.</summary>
        public static void DevStock(LabStations.Station st)
        {
            var supply = st == null ? null : Find(Shelves(st), st.Job?.Supply);
            if (supply == null) { Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first."); return; }
            var r = RecipeOf(st);
            if (r == null) return;
            foreach (var need in r.Inputs)
            {
                // Twice KeepLoaded batches. For example, Qty 2 gives 12 units.
                int q = need.Qty * KeepLoaded * 2;
                string id = need.Item
                    ?? (need.Product != null ? LabHost.Def.Product(need.Product)?.Id
                                             : LabInv.AnyOfTypeId(need.Type ?? LabHost.Def.InputType));
                ItemDefinition def = null;
                try { def = Registry.GetItem(id); } catch { }
                if (def == null) continue;
                var pd = def.TryCast<ProductDefinition>();
                int cap = Math.Max(1, def.StackLimit);
                while (q > 0)
                {
                    int k = Math.Min(cap, q);
                    var inst = Make(def, pd, (int)EQuality.Premium, k);
                    // Stacking stops at the first chunk that won't fit, and the log reports only
                    // what went on.
                    if (inst == null || !supply.S.CanItemFit(inst, k)) break;
                    StoragePut.Put(supply.S, inst);
                    q -= k;
                }
                Kit.Log?.Msg($"Dev stock: {need.Qty * KeepLoaded * 2 - q}x {def.Name} on the {supply.Name}.");
            }
            // Setting _next to 0 makes the next Update run a tick at once.
            _next = 0f;
        }

        // ---- the panel's buttons

        /// <summary>Who works the station: none, then each staff member of the property the station stands in.</summary>
        public static string NextWorker(LabStations.Station st, int selectedRecipe)
        {
            var prop = PropertyOf(st);
            if (prop == null) return "Workers only work at places you own. Put the station down at one of yours.";
            var staff = Staff(prop);
            if (staff.Count == 0) return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";
            var j = st.Job ?? (st.Job = new Job { Recipe = selectedRecipe });
            int idx = -1;
            // A worker not in the list leaves idx at -1, so the cycle starts at the first staff
            // member. After the last one it goes back to none.
            for (int i = 0; i < staff.Count; i++) if (Id(staff[i]) == j.Worker) idx = i;
            int n = idx + 1;
            if (n >= staff.Count) { j.Worker = ""; j.Status = ""; j.Told = null; LabStations.Store(st); return "No worker: the station only runs when you load it."; }
            var e = staff[n];
            j.Worker = Id(e);
            j.Recipe = selectedRecipe;
            j.Told = null;                                                 // new worker: say whatever needs saying about them
            if (string.IsNullOrEmpty(j.Supply) || Find(Shelves(st), j.Supply) == null)
            {
                var all = Shelves(st);
                var any = all.Find(x => IsShelf(x.Name)) ?? (all.Count > 0 ? all[0] : null);  // a pot isn't a shelf: only pick one as a last resort
                j.Supply = any != null ? any.Key : "";
            }
            j.Status = "";
            _next = 0f;
            LabStations.Store(st);
            return $"{NameOf(e)} ({RoleOf(e)}) runs the {st.Spec.Name} now.";
        }

        /// <summary>Where supplies come from, or where what's made goes: storage within 30 m of the station, nearest first.</summary>
        public static string NextShelf(LabStations.Station st, bool output)
        {
            var shelves = Shelves(st);
            if (shelves.Count == 0) return "No shelves near this station. Put a storage rack within 30 m of it.";
            var j = st.Job ?? (st.Job = new Job { Recipe = Math.Max(0, st.Recipe) });
            string cur = output ? j.Output : j.Supply;
            int idx = -1;
            for (int i = 0; i < shelves.Count; i++) if (shelves[i].Key == cur) idx = i;
            int n = idx + 1;
            if (output)
            {
                if (n >= shelves.Count) { j.Output = ""; LabStations.Store(st); return "What's made goes on the supply shelf."; }
                j.Output = shelves[n].Key;
            }
            else
            {
                // The supply shelf wraps to the nearest and is never left empty. The output goes
                // back to "" (the supply shelf) after the last one.
                if (n >= shelves.Count) n = 0;
                j.Supply = shelves[n].Key;
            }
            _next = 0f; LabStations.Store(st);
            var chosen = shelves[n];
            return output ? $"What's made goes on the {chosen.Name} ({chosen.Dist:0} m away)."
                          : $"Supplies come from the {chosen.Name} ({chosen.Dist:0} m away).";
        }

        public static string WorkerLabel(LabStations.Station st)
        {
            var j = st.Job;
            if (j == null || string.IsNullOrEmpty(j.Worker)) return "Worker: none";
            var e = FindWorker(j.Worker);
            return e != null ? $"Worker: {NameOf(e)} ({RoleOf(e)})" : "Worker: gone (pick another)";
        }

        public static string ShelfLabel(LabStations.Station st, bool output)
        {
            var j = st.Job;
            string key = j == null ? "" : (output ? j.Output : j.Supply);
            if (output && string.IsNullOrEmpty(key)) return "Goes to: the supply shelf";
            if (string.IsNullOrEmpty(key)) return "Supplies from: pick a shelf";
            var any = Find(Shelves(st), key);
            var name = any != null ? $"{any.Name} ({any.Dist:0} m)" : "a shelf that's gone";
            return output ? "Goes to: " + name : "Supplies from: " + name;
        }
    }
}
