using System;
using System.Collections.Generic;
using DP_EdiblesKitchen.ElleFen;
using DP_EdiblesKitchen.ZenroLix;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using S1API.Money;
using S1API.Products;
using UnityEngine;

namespace DP_EdiblesKitchen.DordeTia
{
    /// <summary>
    /// Staff at the station's property. Hire a worker, give them a bed there, pick them at the
    /// station, and they load batches from the supply shelf you picked and put what's made on the
    /// output shelf. Bought supplies that run low are restocked from the bank.
    /// </summary>
    static partial class LabWorkers
    {
        /// <summary>batches kept loaded at once while at work</summary>
        public const int KeepLoaded = 3;

        const float ShelfRange = 30f;
        const float Tick = 2f;
        const float WalkGiveUp = 40f;

        /// <summary>
        /// One station's setup and running state. Only Worker, Supply, Output, Restock and Recipe
        /// are written to the save line.
        /// </summary>
        internal sealed class Job
        {
            /// <summary>
            /// Index into the station's recipes; it is clamped on use, so a saved value out of
            /// range picks the nearest end.
            /// </summary>
            public int Recipe;
            /// <summary>whether the status is a problem</summary>
            public bool Problem;
            /// <summary>the problem last told, so it isn't told twice</summary>
            public string Told;
            /// <summary>who at the property runs it (their NPC GUID). Empty: nobody</summary>
            public string Worker = "";
            /// <summary>the shelf they take supplies from (a child key)</summary>
            public string Supply = "";
            /// <summary>the shelf they put what's made on. Empty: the supply shelf</summary>
            public string Output = "";
            /// <summary>restock bought supplies from the bank when the shelf is low</summary>
            public bool Restock = true;
            /// <summary>what they're doing now and why (shown on the screen)</summary>
            public string Status = "";
            /// <summary>when we sent them to the station. -1: no trip in progress</summary>
            public float WalkFrom = -1f;
            /// <summary>when they were last sent a destination</summary>
            public float OrderAt = -100f;
            public float ToldAt = -10000f;
            /// <summary>when they last did something at the station. -1: nothing to do</summary>
            public float ActedAt = -1f;
            /// <summary>
            /// Starts far back so the first restart isn't held by the two-minute gap.
            /// </summary>
            public float HealedAt = -1000f;
        }

        /// <summary>
        /// A storage near the station. Dist is in metres and sets the list order.
        /// </summary>
        internal sealed class Shelf
        {
            public string Key;
            public string Name;
            public StorageEntity S;
            public float Dist;
        }

        /// <summary>restocked since the last report, item name to count</summary>
        static readonly Dictionary<string, int> Bought = new Dictionary<string, int>();
        static readonly Dictionary<string, float> Warned = new Dictionary<string, float>();
        /// <summary>
        /// "shelf key|item id" to the time of that shelf's last restock of that item.
        /// </summary>
        static readonly Dictionary<string, float> RestockedAt = new Dictionary<string, float>();
        /// <summary>
        /// Unscaled time of the next tick.
        /// </summary>
        static float _next;
        static float _reportAt;
        static float _boughtCost;

        internal static bool DevOnShift;

        /// <summary>
        /// With Bought emptied, no report goes out until something is bought again.
        /// </summary>
        public static void Reset()
        {
            Bought.Clear();
            _boughtCost = 0f;
            Warned.Clear();
            RestockedAt.Clear();
            _next = 0f;
        }

        // ── the save line ───────────────────────────────────────────────────────────

        public static string Write(Job j)
        {
            // A job with neither a worker nor a supply shelf saves as an empty string.
            if (j == null || (string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply)))
                return "";
            // Fields are split on ';' when read, so Clean removes ';' and '|' from values. Restock
            // is written as "True" or "False".
            return $"w;{Clean(j.Worker)};{Clean(j.Supply)};{Clean(j.Output)};{j.Restock};{j.Recipe}";
        }

        public static Job Read(string s)
        {
            // A line without the "w;" start or with fewer than five fields reads as no job.
            if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal)) return null;
            string[] a = s.Split(';');
            if (a.Length < 5) return null;
            // Restock is off only for "0" or "False" in any case; anything else, empty included,
            // reads as on.
            Job j = new Job { Worker = a[1], Supply = a[2], Output = a[3], Restock = a[4] != "0" && !string.Equals(a[4], "False", StringComparison.OrdinalIgnoreCase) };
            // an older save line can be shorter than this
            if (a.Length > 5 && int.TryParse(a[5], out int r)) j.Recipe = r;
            return j;
        }

        static string Clean(string s) => (s ?? "").Replace(";", "").Replace("|", "");

        // ── finding the place ───────────────────────────────────────────────────────

        /// <summary>the property the station sits in. Null if it isn't in one you own</summary>
        public static Il2CppScheduleOne.Property.Property PropertyOf(LabStations.Station st)
        {
            if (st?.P?.Go == null) return null;
            return Placement.PropertyAt(st.P.Go.transform.position, 12f);
        }

        /// <summary>every storage the property has put down near this station, nearest first</summary>
        public static List<Shelf> Shelves(LabStations.Station st)
        {
            List<Shelf> list = new List<Shelf>();
            Il2CppScheduleOne.Property.Property prop = PropertyOf(st);
            if (prop == null) return list;
            Vector3 at = st.P.Go.transform.position;
            try
            {
                var items = prop.BuildableItems;
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    Il2CppScheduleOne.EntityFramework.BuildableItem it = items[i];
                    if (it == null) continue;
                    // A read that throws counts as not destroyed.
                    try { if (it.IsDestroyed) continue; } catch { }
                    // the rack's storage can sit a step or two down the hierarchy
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<StorageEntity> found =
                        it.GetComponentsInChildren<StorageEntity>(true);
                    if (found == null || found.Length == 0) continue;
                    string parent;
                    try { parent = it.GUID.ToString(); }
                    catch { parent = Pos(it.transform.position); }
                    for (int s = 0; s < found.Length; s++)
                    {
                        StorageEntity se = found[s];
                        if (se == null) continue;
                        float d = Vector3.Distance(se.transform.position, at);
                        // Matches the 30 m the player is told in NextShelf.
                        if (d > 30f) continue;
                        string name = null;
                        try { name = se.StorageEntityName; } catch { }
                        if (string.IsNullOrEmpty(name))
                        {
                            try { name = it.ItemInstance?.Name; } catch { }
                        }
                        list.Add(new Shelf
                        {
                            Key = found.Length > 1 ? parent + "#" + s : parent,
                            Name = string.IsNullOrEmpty(name) ? "Storage" : name,
                            S = se,
                            Dist = d
                        });
                    }
                }
            }
            catch (Exception e) { Warn("shelves", "listing the shelves (" + e.Message + ")"); }
            // a rack beside the station reads before one on the other side of the room
            list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            return list;
        }

        /// <summary>whether a storage's name reads like a shelf, rack or other place to keep supplies</summary>
        static bool IsShelf(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Matched anywhere in the name and in any case, so "Wooden Crate" counts.
            foreach (string w in new[] { "rack", "shelf", "shelves", "storage", "safe", "pantry", "cabinet", "locker", "crate" })
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        public static Shelf Find(List<Shelf> list, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (Shelf s in list) if (s.Key == key) return s;
            return null;
        }

        // ── the staff ───────────────────────────────────────────────────────────────

        public static List<Il2CppScheduleOne.Employees.Employee> Staff(Il2CppScheduleOne.Property.Property prop)
        {
            List<Il2CppScheduleOne.Employees.Employee> list = new List<Il2CppScheduleOne.Employees.Employee>();
            try
            {
                var es = prop?.Employees;
                for (int i = 0; es != null && i < es.Count; i++)
                    if (es[i] != null) list.Add(es[i]);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Searches every owned property, not just the station's.
        /// </summary>
        public static Il2CppScheduleOne.Employees.Employee FindWorker(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                var owned = Il2CppScheduleOne.Property.Property.OwnedProperties;
                for (int p = 0; owned != null && p < owned.Count; p++)
                    foreach (Il2CppScheduleOne.Employees.Employee e in Staff(owned[p]))
                        if (Id(e) == id) return e;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Job.Worker is compared against this string, so the order of fallbacks has to stay the
        /// same or saved jobs stop finding their worker.
        /// </summary>
        public static string Id(Il2CppScheduleOne.Employees.Employee e)
        {
            if (e == null) return "";
            try { Il2CppSystem.Guid g = e.GUID; return g.ToString(); } catch { }
            try { return e.ID ?? ""; } catch { }
            return "";
        }

        public static string NameOf(Il2CppScheduleOne.Employees.Employee e)
        {
            try { string n = e.FullName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            try { return e.FirstName; } catch { }
            return "Worker";
        }

        public static string First(Il2CppScheduleOne.Employees.Employee e)
        {
            try { string n = e.FirstName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            return NameOf(e);
        }

        public static string RoleOf(Il2CppScheduleOne.Employees.Employee e)
        {
            try { Il2CppScheduleOne.Employees.EEmployeeType t = e.EmployeeType; return t.ToString(); }
            catch { return "worker"; }
        }

        // ── the day ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Run every frame; does its work once every couple of seconds. Looks for a station with a
        /// worker on it, checks the shelf, and if there's room and something to load, sends the
        /// worker over: they walk there and load the batch. The station cooks on its own after
        /// that; the worker comes back when there's something to carry off or load.
        /// </summary>
        public static void Update()
        {
            // Checked before the two-second gate so the report isn't held back by it.
            if (Bought.Count > 0 && Time.unscaledTime >= _reportAt) Report();
            if (Time.unscaledTime < _next) return;
            // Unscaled time, so game speed doesn't change the pace.
            _next = Time.unscaledTime + 2f;
            // a guest is visiting someone's lab: their own crew doesn't work here
            if (FortifyApi.IsGuest) return;
            foreach (LabStations.Station st in LabStations.All)
            {
                if (st?.Job == null) continue;
                if (st.P?.Go == null || string.IsNullOrEmpty(st.Job.Worker)) continue;
                try { Run(st); }
                catch (Exception e) { Warn("run" + st.Spec.Id, $"a worker at the {st.Spec.Name} ({e.Message})"); }
            }
        }

        /// <summary>the recipe a station would make next if nobody changed it</summary>
        public static RecipeSpec RecipeOf(LabStations.Station st)
        {
            RecipeSpec[] recipes = st.Spec.Recipes;
            if (recipes.Length == 0) return null;
            // The job's recipe wins over the station's. Example: 5 with 3 recipes gives index 2,
            // and -1 gives 0.
            return recipes[Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, recipes.Length - 1)];
        }

        static void Run(LabStations.Station st)
        {
            Job job = st.Job;
            Il2CppScheduleOne.Property.Property prop = PropertyOf(st);
            if (prop == null)
            {
                Say(st, "Workers only work at places you own.");
                return;
            }
            Il2CppScheduleOne.Employees.Employee e = FindWorker(job.Worker);
            string who = e != null ? First(e) : "Your worker";
            string pay = Issue(e, prop, who);
            // Any text from Issue stops the worker. Clearing the trip means the walk timer starts
            // fresh once it clears.
            if (pay != null) { Say(st, pay); job.WalkFrom = -1f; return; }
            List<Shelf> shelves = Shelves(st);
            Shelf supply = Find(shelves, job.Supply);
            if (supply == null) { Say(st, $"Pick the shelf {who} takes the supplies from."); return; }
            Shelf output = Find(shelves, job.Output) ?? supply;
            int pick = Mathf.Clamp(job.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            RecipeSpec recipe = RecipeOf(st);
            if (recipe == null) return;
            // Restocking comes before counting, so bought supplies can be loaded on this same
            // tick.
            if (job.Restock) Restock(st, recipe, supply, prop);
            bool hasCooked = st.Tray.Count > 0;
            // what's already cooking finishes first: a different recipe only goes in once the queue is empty
            bool swap = st.Queue.Count > 0 && st.Recipe != pick;
            // A station switching recipes takes nothing new until its queue is empty. Example: 1
            // batch queued gives need 2; more than 3 queued makes need negative, so nothing loads.
            int need = swap ? 0 : KeepLoaded - st.Queue.Count;
            int can = need > 0 ? CanMake(recipe, supply.S) : 0;
            bool hasSupplies = need > 0 && can > 0;
            if (!hasCooked && !hasSupplies)
            {
                // The worker is released, and ActedAt -1 restarts Heal's two-minute clock the next
                // time there is work.
                job.ActedAt = -1f;
                job.WalkFrom = -1f;
                if (st.Queue.Count > 0)
                    Say(st, swap
                        ? $"{who} lets the {st.Current?.Name} finish, then switches to {recipe.Name}."
                        : $"{who} keeps the {st.Spec.Name} going: {recipe.Name}, supplies from the {supply.Name}.", false);
                else
                    Say(st, $"{who} is waiting for supplies on the {supply.Name}: {Missing(recipe, supply.S)}.");
                return;
            }
            // This runs before the walk so that a worker who is stuck gets sent again.
            Heal(st, job, e, who);
            if (!AtStation(e, st, job))
            {
                Say(st, $"{who} is on the way to the {st.Spec.Name}.", false);
                return;
            }
            job.WalkFrom = -1f;
            try { e.MarkIsWorking(); } catch { }
            // off with what's done first
            if (hasCooked)
            {
                int moved = Unload(st, output.S);
                if (moved > 0)
                {
                    job.ActedAt = Time.unscaledTime;
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} put {moved} on the {output.Name} from the {st.Spec.Name}.");
                }
                // what would not go in stays at the station
                if (st.Tray.Count > 0)
                    Say(st, $"The {output.Name} is full: {st.ReadyCount} waiting at the station.");
            }
            if (hasSupplies)
            {
                // Loads as many as are both needed and possible. Example: need 2, can 5 gives 2.
                int loaded = LoadFrom(st, pick, Math.Min(need, can), supply.S);
                if (loaded > 0)
                {
                    job.ActedAt = Time.unscaledTime;
                    Say(st, $"{who} loaded {loaded} batch{(loaded == 1 ? "" : "es")} of {recipe.Name} from the {supply.Name}.", false);
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} loaded {loaded} batch(es) of {recipe.Name} into the {st.Spec.Name} from the {supply.Name}.");
                }
            }
        }

        /// <summary>
        /// A worker who has had something to do at the station but hasn't done it for two minutes
        /// gets their trip reset, a supply shelf that's gone replaced, and is sent back over.
        /// </summary>
        static void Heal(LabStations.Station st, Job job, Il2CppScheduleOne.Employees.Employee e, string who)
        {
            float now = Time.unscaledTime;
            // The first call only starts the clock.
            if (job.ActedAt < 0f) { job.ActedAt = now; return; }
            if (job.Status != null && job.Status.Contains(" is full:"))
            {
                // staying at the station because the shelf is full is not standing around
                job.ActedAt = now;
                return;
            }
            // A restart waits for two minutes without action and at most one happens every two
            // minutes.
            if (now - job.ActedAt < 120f || now - job.HealedAt < 120f) return;
            job.HealedAt = now;
            Kit.Log?.Msg($"{LabHost.Def.Title}: {who} hadn't touched the {st.Spec.Name} for {now - job.ActedAt:0} s (status: {job.Status}); restarting their job.");
            job.WalkFrom = -1f;
            job.OrderAt = -100f;
            job.Told = null;
            // a supply shelf that's gone: point them at a storage near the station rather than leaving them empty
            try
            {
                List<Shelf> shelves = Shelves(st);
                if (Find(shelves, job.Supply) == null)
                {
                    Shelf pantry = shelves.Find(x => IsShelf(x.Name));
                    // A storage whose name reads like a shelf is preferred, then the nearest one;
                    // with none at all the old key stays.
                    job.Supply = pantry != null ? pantry.Key : shelves.Count > 0 ? shelves[0].Key : job.Supply;
                }
                // An output shelf that's gone falls back to the supply shelf.
                if (!string.IsNullOrEmpty(job.Output) && Find(shelves, job.Output) == null) job.Output = "";
            }
            catch { }
            try { if (e != null) e.SetDestination(Front(st, e.transform.position), true); } catch { }
            job.ActedAt = now;
            LabStations.Store(st);
        }

        static void Say(LabStations.Station st, string text, bool problem = true)
        {
            Job job = st.Job;
            job.Status = text;
            job.Problem = problem;
            // A problem-free status clears Told, so the same problem coming back later is told
            // again.
            if (!problem) { job.Told = null; return; }
            // a problem is told once, until its text changes
            if (job.Told == text) return;
            job.Told = text;
            job.ToldAt = Time.unscaledTime;
            // "Pick a shelf" and "Workers only work…" name an action the player takes, not troubles:
            // they show on the station's screen; everything else is real news.
            if (!text.StartsWith("Pick", StringComparison.Ordinal)
                && !text.StartsWith("Workers only", StringComparison.Ordinal))
            {
                try { FortifyApi.Notify(LabHost.Def.Title, st.Spec.Name + ": " + text); } catch { }
            }
        }

        /// <summary>
        /// False until the worker has reached the station, when workers walk: send them and wait.
        /// A worker who doesn't get there in time works it from wherever they are.
        /// </summary>
        static bool AtStation(Il2CppScheduleOne.Employees.Employee e, LabStations.Station st, Job j)
        {
            // When workers don't walk they always count as being there.
            if (!LabHost.WorkersWalk) return true;
            // Work already in progress, or a position that can't be read, counts as being there.
            try { if (e.IsAnyWorkInProgress()) return true; } catch { }
            Vector3 at;
            try { at = e.transform.position; } catch { return true; }
            Vector3 goal = Front(st, at);
            // flat distance, with some height allowed: on a platform or a raised station the agent
            // often stops short of where the station's front is
            if (Vector3.Distance(new Vector3(at.x, goal.y, at.z), goal) < 2.2f
                && Mathf.Abs(at.y - goal.y) < 2.5f) return true;
            // Scaled game time, unlike the tick, so this clock stops while the game is paused.
            float now = Time.time;
            // A new trip clears OrderAt so the first order goes out straight away.
            if (j.WalkFrom < 0f) { j.WalkFrom = now; j.OrderAt = -100f; }
            if (now - j.WalkFrom > 40f)
            {
                // waiting forever on a worker who isn't going to come is no good: after a while
                // the station works from wherever they are
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg($"Dev: {First(e)} didn't reach the {st.Spec.Name} in 40 s ({Vector3.Distance(at, goal):0.0} m away); working it anyway.");
                return true;
            }
            // The destination is sent again every 6 s while walking, in case the agent dropped it.
            if (now - j.OrderAt > 6f)
            {
                j.OrderAt = now;
                // a worker who can't be sent works from where they are
                try { e.SetDestination(goal, false); }
                catch (Exception x) { Kit.Log?.Msg(LabHost.Def.Title + ": a worker can't be sent over (" + x.Message + ")."); return true; }
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg($"Dev: sent {First(e)} to the {st.Spec.Name} ({Vector3.Distance(at, goal):0.0} m away).");
            }
            return false;
        }

        /// <summary>a point a step in front of the station, on whichever side the worker is nearest</summary>
        static Vector3 Front(LabStations.Station st, Vector3 from)
        {
            Transform t = st.P.Go.transform;
            Vector3 b = st.Spec.Box;
            // Points 0.65 beyond half the box on each of the four sides. Example: box depth 1.0
            // puts the front and back points 1.15 from the centre.
            Vector3[] c = {
                t.position + t.forward * (b.z * 0.5f + 0.65f),
                t.position - t.forward * (b.z * 0.5f + 0.65f),
                t.position + t.right * (b.x * 0.5f + 0.65f),
                t.position - t.right * (b.x * 0.5f + 0.65f)
            };
            Vector3 best = c[0];
            float d = float.MaxValue;
            foreach (Vector3 v in c)
            {
                // Squared distances rank the same as distances without taking a root.
                float sq = (v - from).sqrMagnitude;
                if (sq < d) { d = sq; best = v; }
            }
            return best;
        }

        // ── shelves ─────────────────────────────────────────────────────────────────

        static List<Il2CppScheduleOne.ItemFramework.ItemSlot> SlotsOf(StorageEntity s)
        {
            List<Il2CppScheduleOne.ItemFramework.ItemSlot> list = new List<Il2CppScheduleOne.ItemFramework.ItemSlot>();
            try
            {
                var slots = s?.ItemSlots;
                for (int i = 0; slots != null && i < slots.Count; i++)
                    if (slots[i] != null) list.Add(slots[i]);
            }
            catch { }
            return list;
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>how many of an input a shelf holds</summary>
        public static int HaveIn(InputSpec i, List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots)
        {
            int n = 0;
            foreach (var slot in slots)
            {
                var it = slot.ItemInstance;
                if (it == null) continue;
                // Named items count by slot quantity. Products count in pieces, quantity times
                // pieces per item.
                if (i.Item != null) { if (Same(it.ID, i.Item)) n += slot.Quantity; continue; }
                Il2CppScheduleOne.Product.ProductItemInstance p =
                    it.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                if (LabInv.Matches(i, p)) n += p.Quantity * LabInv.Per(p);
            }
            return n;
        }

        /// <summary>how many batches the shelf has supplies for</summary>
        public static int CanMake(RecipeSpec r, StorageEntity s)
        {
            if (r == null || r.Inputs.Length == 0) return 0;
            List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots = SlotsOf(s);
            // 99 is the cap when every input is plentiful; a Qty below 1 counts as 1, so nothing
            // divides by zero.
            int batches = 99;
            foreach (InputSpec i in r.Inputs)
                batches = Math.Min(batches, HaveIn(i, slots) / Math.Max(1, i.Qty));
            return batches;
        }

        /// <summary>what's missing for one batch, for the worker's status</summary>
        static string Missing(RecipeSpec r, StorageEntity s)
        {
            List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots = SlotsOf(s);
            List<string> left = new List<string>();
            foreach (InputSpec i in r.Inputs)
            {
                int have = HaveIn(i, slots);
                if (have < i.Qty) left.Add($"{i.Qty - have} more {LabInv.NameOf(i)}");
            }
            return left.Count > 0 ? string.Join(", ", left) : "nothing";
        }

        /// <summary>Takes n of one input off a shelf, smallest pieces first for an any-product pull.</summary>
        static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
        {
            List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots = SlotsOf(s);
            // Nothing is taken unless the shelf holds the full amount.
            if (HaveIn(i, slots) < n) return false;
            if (i.Item != null)
            {
                int left = n;
                foreach (Il2CppScheduleOne.ItemFramework.ItemSlot slot in slots)
                {
                    if (left <= 0) break;
                    var it = slot.ItemInstance;
                    if (it == null || !Same(it.ID, i.Item)) continue;
                    int take = Math.Min(slot.Quantity, left);
                    slot.ChangeQuantity(-take, false);
                    left -= take;
                }
                return left <= 0;
            }
            // an any-product pull uses whole items where it can, pieces only off the last one
            var have = new List<(Il2CppScheduleOne.ItemFramework.ItemSlot sl, Il2CppScheduleOne.Product.ProductItemInstance it, int per)>();
            foreach (var slot in slots)
            {
                Il2CppScheduleOne.Product.ProductItemInstance p =
                    slot.ItemInstance?.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                if (LabInv.Matches(i, p)) have.Add((slot, p, LabInv.Per(p)));
            }
            // Items with the fewest pieces go first.
            have.Sort((a, b) => a.per.CompareTo(b.per));
            List<Cut> cuts = new List<Cut>();
            int left2 = n;
            foreach (var h in have)
            {
                if (left2 <= 0) break;
                // Whole items are taken rounding up, and the extra pieces come back. Example: 5
                // pieces needed from items of 2 pieces each, 10 on hand: 3 items are taken (6
                // pieces), 5 are used and 1 goes back as a single.
                int whole = Math.Min(h.it.Quantity, (left2 + h.per - 1) / h.per);
                if (whole <= 0) continue;
                int tookFrom = whole * h.per;
                int used = Math.Min(tookFrom, left2);
                int keep = tookFrom - used;
                var def = h.it.Definition?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                // what's left over of a cut item goes back on the shelf as singles of the same product,
                // so there has to be room for it unless the whole slot is taken
                if (keep > 0)
                {
                    if (def == null) continue;
                    bool all = h.sl.Quantity == whole;
                    int room = 0;
                    try { room = s.HowManyCanFit(new Il2CppScheduleOne.Product.ProductItemInstance(def, keep, h.it.Quality, null)); }
                    catch { }
                    // A cut item needs room on the shelf for its leftover singles. When the whole
                    // slot is taken, its own space frees up and no room check is needed; otherwise
                    // this slot is passed over.
                    if (!all && room < keep) continue;
                }
                cuts.Add(new Cut { Slot = h.sl, Items = whole, Used = used, Left = keep, Def = def, Q = (int)h.it.Quality, Pack = h.it.AppliedPackaging });
                left2 -= used;
            }
            // Slots only change in the loop below, so a pull that can't be covered leaves this
            // input's slots untouched.
            if (left2 > 0) return false;
            foreach (Cut c in cuts)
            {
                c.Slot.ChangeQuantity(-c.Items, false);
                // Quality is weighted by the pieces used. Named items add nothing here, so they
                // never count toward a batch's grade.
                qsum += c.Q * c.Used;
                qn += c.Used;
                // the leftover goes back as singles of that grade
                if (c.Left > 0 && c.Def != null)
                {
                    try { Schedule2.StoragePut.Put(s, new Il2CppScheduleOne.Product.ProductItemInstance(c.Def, c.Left, (Il2CppScheduleOne.ItemFramework.EQuality)c.Q, null)); }
                    catch { }
                }
                // the packaging back off, so it's still there for the next batch
                if (c.Pack != null)
                {
                    try
                    {
                        Il2CppScheduleOne.ItemFramework.ItemInstance pk = c.Pack.GetDefaultInstance(c.Items);
                        if (pk != null && s.CanItemFit(pk, c.Items)) Schedule2.StoragePut.Put(s, pk);
                    }
                    catch { }
                }
            }
            return true;
        }

        sealed class Cut
        {
            public Il2CppScheduleOne.ItemFramework.ItemSlot Slot;
            public int Items;
            public int Used;
            public int Left;
            public Il2CppScheduleOne.Product.ProductDefinition Def;
            public int Q;
            public Il2CppScheduleOne.Product.Packaging.PackagingDefinition Pack;
        }

        /// <summary>Loads n more batches of a recipe with what the shelf has. The station does the cooking.</summary>
        static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
        {
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // a different recipe only goes in once the queue is empty
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
            RecipeSpec r = st.Spec.Recipes[recipe];
            int done = 0;
            for (int i = 0; i < n; i++)
            {
                // Checked again each batch, since the batches before used up supplies.
                if (CanMake(r, s) < 1) break;
                int qsum = 0, qn = 0;
                bool ok = true;
                // what the shelf held before this batch, put back if an input can't be taken
                var before = new List<(Il2CppScheduleOne.ItemFramework.ItemSlot sl, Il2CppScheduleOne.ItemFramework.ItemInstance it)>();
                foreach (Il2CppScheduleOne.ItemFramework.ItemSlot sl in SlotsOf(s)) before.Add((sl, sl.ItemInstance?.GetCopy(-1)));
                foreach (InputSpec inp in r.Inputs)
                {
                    if (!TakeFrom(inp, inp.Qty, ref qsum, ref qn, s)) { ok = false; break; }
                }
                if (!ok)
                {
                    foreach (var b in before)
                    {
                        try { if (b.it != null) b.sl.SetStoredItem(b.it, false); else b.sl.ClearStoredInstance(false); }
                        catch { }
                    }
                    Warn("take" + st.Spec.Id, "a worker couldn't take everything for a batch of " + r.Name);
                    break;
                }
                // Average grade of the product pieces plus the recipe's boost, kept within 0 to 4.
                // Example: 4 pieces at grade 2 and 4 at grade 3 average 2.5, which
                // Mathf.RoundToInt takes to the even 2; with Boost 1 that gives 3. With no product
                // inputs, the recipe's fixed Quality is used.
                int quality = qn > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)qsum / qn) + r.Boost, 0, 4) : r.Quality;
                st.Recipe = recipe;
                // The start time is set only when the queue was empty or had no start yet.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
                st.Queue.Add(quality);
                done++;
            }
            // Saved, shown and sounded once for the whole round.
            if (done > 0) { LabStations.Store(st); LabStations.Show(st); LabHost.Sound(st.P, true); }
            return done;
        }

        /// <summary>
        /// Puts finished batches on the shelf until it won't take any more. A batch that only partly
        /// fits goes on in parts; one that won't go at all stays on the station and the next visit
        /// tries again from where it was.
        /// </summary>
        static int Unload(LabStations.Station st, StorageEntity s)
        {
            int done = 0;
            foreach (LabStations.Ready rq in st.Tray)
            {
                Il2CppScheduleOne.ItemFramework.ItemDefinition def = null;
                try { def = Il2CppScheduleOne.Registry.GetItem(rq.Id); } catch { }
                if (def == null) continue;
                var pd = def.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                int stack = Math.Max(1, def.StackLimit);
                int guard = 0;
                // At most 64 puts per tray entry.
                while (rq.N > 0 && guard++ < 64)
                {
                    int q = Math.Min(stack, rq.N);
                    Il2CppScheduleOne.ItemFramework.ItemInstance item = Make(def, pd, rq.Q, q);
                    int room = 0;
                    try { room = s.HowManyCanFit(item); } catch { }
                    // An entry with no room left stays in the tray for the next visit.
                    if (room <= 0) break;
                    // The stack shrinks to what fits. Example: 20 ready with room for 7 puts 7.
                    if (room < q) { q = room; item = Make(def, pd, rq.Q, q); }
                    if (item == null) break;
                    int put = Schedule2.StoragePut.Put(s, item);
                    rq.N -= put;
                    done += put;
                    // A put that falls short stops this entry.
                    if (put < q) break;
                }
            }
            // Emptied entries are removed after the loop, not while it iterates.
            st.Tray.RemoveAll(x => x.N <= 0);
            if (done > 0) { LabStations.Store(st); LabStations.Show(st); }
            return done;
        }

        /// <summary>one item out, whatever the station made it from</summary>
        static Il2CppScheduleOne.ItemFramework.ItemInstance Make(Il2CppScheduleOne.ItemFramework.ItemDefinition def,
            Il2CppScheduleOne.Product.ProductDefinition pd, int quality, int q)
        {
            try
            {
                // A negative quality becomes 2, and any grade is kept within 0 to 4. Items that
                // aren't products ignore quality. Null when the item can't be made.
                return pd != null
                    ? new Il2CppScheduleOne.Product.ProductItemInstance(pd, q, (Il2CppScheduleOne.ItemFramework.EQuality)Mathf.Clamp(quality < 0 ? 2 : quality, 0, 4), null)
                    : def.GetDefaultInstance(q);
            }
            catch { return null; }
        }

        // ── what goes short ─────────────────────────────────────────────────────────

        /// <summary>
        /// Tops up a bought supply when the shelf holds less than three batches of it: up to six
        /// batches' worth, as much as fits and the bank can pay for, charged at the item's price.
        /// </summary>
        static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Il2CppScheduleOne.Property.Property prop)
        {
            foreach (InputSpec i in r.Inputs)
            {
                // Only named items are bought; any-product inputs are never restocked.
                if (i.Item == null) continue;
                ItemDef d = LabHost.Def.Item(i.Item);
                if (d == null) continue;
                string key = supply.Key + "|" + i.Item;
                // not again within half a minute of the last restock
                if (RestockedAt.TryGetValue(key, out float at) && Time.unscaledTime - at < 30f) continue;
                List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots = SlotsOf(supply.S);
                int have = HaveIn(i, slots);
                // Example: Qty 2 means restocking below 6. With 4 on hand, 12 - 4 = 8 are wanted,
                // then cut to what fits.
                if (have >= i.Qty * 3) continue;
                Il2CppScheduleOne.ItemFramework.ItemDefinition idef = null;
                try { idef = Il2CppScheduleOne.Registry.GetItem(i.Item); } catch { }
                if (idef == null) continue;
                int deliver = i.Qty * 3 * 2 - have;
                int can = 0;
                try { can = supply.S.HowManyCanFit(idef.GetDefaultInstance(1)); } catch { }
                deliver = Math.Min(deliver, can);
                if (deliver <= 0)
                {
                    Warn("full" + supply.Key + i.Item, "no room on the " + supply.Name + " to restock " + idef.Name, true);
                    continue;
                }
                float unit = Mathf.Max(0f, d.Price * (Kit.PriceMultiplier?.Invoke() ?? 1f));
                float bank = 0f;
                try { bank = Money.GetOnlineBalance(); } catch { }
                // The bank sets the limit. Example: price 5 with 23 in the bank buys 4. Free items
                // are not limited by the bank.
                if (unit > 0f && bank < unit * deliver) deliver = (int)(bank / unit);
                if (deliver <= 0)
                {
                    Warn("bank" + i.Item, "not enough in the bank to restock " + idef.Name + " for the " + st.Spec.Name, true);
                    continue;
                }
                int left = deliver;
                int stack = Math.Max(1, idef.StackLimit);
                int bought = 0;
                while (left > 0)
                {
                    int q = Math.Min(stack, left);
                    Il2CppScheduleOne.ItemFramework.ItemInstance inst = idef.GetDefaultInstance(q);
                    if (inst == null) break;
                    Schedule2.StoragePut.Put(supply.S, inst);
                    left -= q;
                    bought += q;
                }
                if (bought <= 0) continue;
                RestockedAt[key] = Time.unscaledTime;
                if (unit > 0f)
                {
                    // Charged as a negative unit price times the amount bought.
                    try { Money.CreateOnlineTransaction("Restock: " + idef.Name, -unit, bought, LabHost.Def.Title + " at " + prop?.PropertyName); }
                    catch (Exception x) { Kit.Log?.Warning(LabHost.Def.Title + ": restock payment (" + x.Message + ")."); }
                }
                Bought.TryGetValue(idef.Name, out int p);
                Bought[idef.Name] = p + bought;
                _boughtCost += unit * bought;
                // The report goes 20 s after the first restock of a round; later restocks don't
                // push it back.
                if (_reportAt < Time.unscaledTime) _reportAt = Time.unscaledTime + 20f;
                Kit.Log?.Msg($"{LabHost.Def.Title}: restocked {bought}x {idef.Name} on the {supply.Name} (${unit * bought:N0}).");
            }
        }

        /// <summary>
        /// After a round of restocking, say what was bought and how much it cost.
        /// </summary>
        static void Report()
        {
            var lines = new List<string>();
            foreach (KeyValuePair<string, int> kv in Bought) lines.Add($"{kv.Value}x {kv.Key}");
            try { FortifyApi.Notify("Workers restocked", $"{string.Join(", ", lines)}: ${_boughtCost:N0} from the bank."); }
            catch { }
            Bought.Clear();
            _boughtCost = 0f;
            // Reports come at least a minute apart, since a restock only sets a new time once this
            // one has passed.
            _reportAt = Time.unscaledTime + 60f;
        }

        /// <summary>
        /// Said once, then again roughly every half hour while it stands, and not at all in between.
        ///
        /// Said on the screen only when <paramref name="tell"/>; otherwise only in the log.
        /// </summary>
        static void Warn(string key, string text, bool tell = false)
        {
            // The same key stays quiet for 1800 s, half an hour. Keys like "bank"+item are shared
            // by every station.
            if (Warned.TryGetValue(key, out float at) && Time.unscaledTime < at) return;
            Warned[key] = Time.unscaledTime + 1800f;
            Kit.Log?.Msg(LabHost.Def.Title + ": " + text + ".");
            if (tell)
            {
                try { FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text.Substring(1) + "."); }
                catch { }
            }
        }

        /// <summary>
        /// Position to one decimal, like "p1.5_0.0_-3.2".
        /// </summary>
        static string Pos(Vector3 p) => $"p{p.x:0.0}_{p.y:0.0}_{p.z:0.0}";

        // ── settings, without a page ────────────────────────────────────────────────

        public static string NextWorker(LabStations.Station st, int selectedRecipe)
        {
            Il2CppScheduleOne.Property.Property prop = PropertyOf(st);
            if (prop == null) return "Workers only work at places you own. Put the station down at one of yours.";
            List<Il2CppScheduleOne.Employees.Employee> staff = Staff(prop);
            if (staff.Count == 0)
                return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";
            Job j = st.Job ?? (st.Job = new Job { Recipe = selectedRecipe });
            int at = -1;
            for (int i = 0; i < staff.Count; i++) if (Id(staff[i]) == j.Worker) at = i;
            // Cycles through the staff. After the last one comes "no worker", then the first
            // again.
            int next = at + 1;
            if (next >= staff.Count)
            {
                j.Worker = "";
                j.Status = "";
                j.Told = null;
                LabStations.Store(st);
                return "No worker: the station only runs when you load it.";
            }
            Il2CppScheduleOne.Employees.Employee pick = staff[next];
            j.Worker = Id(pick);
            j.Recipe = selectedRecipe;
            j.Told = null;
            // A fresh or missing supply pick takes a storage that reads like a shelf, else the
            // nearest one, else none.
            if (string.IsNullOrEmpty(j.Supply) || Find(Shelves(st), j.Supply) == null)
            {
                List<Shelf> sh = Shelves(st);
                Shelf first = sh.Find(x => IsShelf(x.Name));
                j.Supply = first != null ? first.Key : (sh.Count > 0 ? sh[0].Key : "");
            }
            j.Status = "";
            // A zero tick time makes the change run on the next frame.
            _next = 0f;
            LabStations.Store(st);
            return $"{NameOf(pick)} ({RoleOf(pick)}) runs the {st.Spec.Name} now.";
        }

        public static string NextShelf(LabStations.Station st, bool output)
        {
            List<Shelf> shelves = Shelves(st);
            if (shelves.Count == 0) return "No shelves near this station. Put a storage rack within 30 m of it.";
            Job j = st.Job ?? (st.Job = new Job { Recipe = Math.Max(0, st.Recipe) });
            string cur = output ? j.Output : j.Supply;
            int at = -1;
            for (int i = 0; i < shelves.Count; i++) if (shelves[i].Key == cur) at = i;
            int next = at + 1;
            // The output cycle has an extra "supply shelf" step at the end; the supply cycle wraps
            // straight back to the first shelf.
            if (output)
            {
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
            Shelf p = shelves[next];
            return output ? $"What's made goes on the {p.Name} ({p.Dist:0} m away)." : $"Supplies come from the {p.Name} ({p.Dist:0} m away).";
        }

        public static string WorkerLabel(LabStations.Station st)
        {
            Job j = st.Job;
            if (j == null || string.IsNullOrEmpty(j.Worker)) return "Worker: none";
            Il2CppScheduleOne.Employees.Employee e = FindWorker(j.Worker);
            if (e == null) return "Worker: gone (pick another)";
            return $"Worker: {NameOf(e)} ({RoleOf(e)})";
        }

        public static string ShelfLabel(LabStations.Station st, bool output)
        {
            Job j = st.Job;
            string key = j == null ? "" : (output ? j.Output : j.Supply);
            if (output && string.IsNullOrEmpty(key)) return "Goes to: the supply shelf";
            if (string.IsNullOrEmpty(key)) return "Supplies from: pick a shelf";
            Shelf s = Find(Shelves(st), key);
            string text = s != null ? $"{s.Name} ({s.Dist:0} m)" : "a shelf that's gone";
            return output ? "Goes to: " + text : "Supplies from: " + text;
        }

        /// <summary>puts six batches' worth of each input of the current recipe on the supply shelf</summary>
        public static void DevStock(LabStations.Station st)
        {
            Job j = st?.Job;
            Shelf shelf = j == null ? null : Find(Shelves(st), j.Supply);
            if (shelf == null) { Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first."); return; }
            RecipeSpec r = RecipeOf(st);
            if (r == null) return;
            foreach (InputSpec i in r.Inputs)
            {
                int want = i.Qty * 3 * 2;
                // A named item, else the listed product's item, else some item of the input's
                // type.
                string id = i.Item ?? (i.Product != null ? LabHost.Def.Product(i.Product)?.Id : LabInv.AnyOfTypeId(i.Type ?? LabHost.Def.InputType));
                Il2CppScheduleOne.ItemFramework.ItemDefinition def = null;
                try { def = Il2CppScheduleOne.Registry.GetItem(id); } catch { }
                if (def == null) continue;
                var pd = def.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                int stack = Math.Max(1, def.StackLimit);
                while (want > 0)
                {
                    int q = Math.Min(stack, want);
                    // Made at grade 3; stops at the first stack that won't fit.
                    Il2CppScheduleOne.ItemFramework.ItemInstance item = Make(def, pd, 3, q);
                    if (item == null || !shelf.S.CanItemFit(item, q)) break;
                    Schedule2.StoragePut.Put(shelf.S, item);
                    want -= q;
                }
                Kit.Log?.Msg($"Dev stock: {i.Qty * 3 * 2 - want}x {def.Name} on the {shelf.Name}.");
            }
            _next = 0f;
        }
    }
}
