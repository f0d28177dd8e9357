using DP_PillPress.ElleFen;
using DP_PillPress.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using S1 = Il2CppScheduleOne;

namespace DP_PillPress.DordeTia
{
    /// <summary>
    /// Workers and shelves.
    ///
    /// A worker runs a station: they walk to it, take the inputs off the shelf the player chose,
    /// load the station, and put what is ready onto the output shelf (the supply shelf unless
    /// the player picked another). With restocking on, missing inputs are bought from the bank.
    /// </summary>
    internal static partial class LabWorkers
    {
        internal sealed class Job
        {
            public string Worker = "";
            public string Supply = "";
            public string Output = "";
            public bool Restock = true;
            public int Recipe;

            public string Status = "";
            public bool Problem;
            /// <summary>
            /// -1 means no walk is being timed.
            /// </summary>
            public float WalkFrom = -1f;
            /// <summary>
            /// Starts far in the past so the first walk order is not held back by the 6 s gap.
            /// </summary>
            public float OrderAt = -100f;
            public string Told;
            public float ToldAt = -10000f;
            /// <summary>When the worker last did something at the station (brought a batch, took a
            /// tray). <see cref="Heal"/> restarts a job that has been pecking at the same state for
            /// 2 minutes: a worker who finishes one step and stops needs nudging, not debugging.
            /// -1 until the job has actually started.</summary>
            public float ActedAt = -1f;
            /// <summary>
            /// Starts far in the past so the first heal is not blocked by the 120 s gap.
            /// </summary>
            public float HealedAt = -1000f;
        }

        /// <summary>A storage rack the job can use: found live, so the player can move it and the
        /// Key (its GUID) follows it.</summary>
        internal sealed class Shelf
        {
            /// <summary>
            /// The build's GUID, GUID#index when it holds several storage entities, or a position
            /// when the GUID can't be read.
            /// </summary>
            public string Key;
            public string Name;
            public StorageEntity S;
            /// <summary>
            /// Metres from the station when the list was built.
            /// </summary>
            public float Dist;
        }

        /// <summary>One bag (or stack) planned to come off the shelf for a batch.</summary>
        private sealed class Cut
        {
            public ItemSlot Slot;
            /// <summary>
            /// Whole bags taken off the slot.
            /// </summary>
            public int Items;
            /// <summary>
            /// Units of this bag that count toward the batch.
            /// </summary>
            public int Used;
            /// <summary>
            /// Units over the need, returned to the shelf as a new bag.
            /// </summary>
            public int Left;
            public ProductDefinition Def;
            public int Q;
            public PackagingDefinition Pack;
        }

        /// <summary>Room left in front of each worker so another batch can be queued.</summary>
        public const int KeepLoaded = 3;
        internal static bool DevOnShift;
        private const float ShelfRange = 30f;       // the supply shelf has to be near the station
        private const float Tick = 2f;
        private const float WalkGiveUp = 40f;       // a worker who can't get there in this long works where they are
        /// <summary>
        /// Unscaled time of the next worker tick; setting it to 0 runs the next Update at once.
        /// </summary>
        private static float _next;

        // What the bank paid for, batched into one note so the phone is not flooded.
        private static readonly Dictionary<string, int> Bought = new();
        private static float _reportAt;
        private static float _boughtCost;

        // Keys of things we already said, with when they may be said again.
        private static readonly Dictionary<string, float> Warned = new();

        // When each input was last restocked onto each shelf.
        private static readonly Dictionary<string, float> RestockedAt = new();

        public static void Reset()
        {
            Bought.Clear();
            _boughtCost = 0f;
            Warned.Clear();
            RestockedAt.Clear();
            _next = 0f;
        }

        /// <summary>"w;worker id;supply key;output key;restock;recipe" ("" when there is nothing
        /// to keep), and back.</summary>
        public static string Write(Job j)
        {
            // A job with neither a worker nor a supply shelf is not saved.
            if (j == null || (string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply)))
                return "";
            // The recipe is the last field, so a save this version reads back knows what the
            // player had selected instead of falling back to the first recipe.
            return "w;" + Clean(j.Worker) + ";" + Clean(j.Supply) + ";" + Clean(j.Output) +
                   ";" + (j.Restock ? 1 : 0) + ";" + j.Recipe;
        }

        public static Job Read(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal)) return null;
            var parts = s.Split(';');
            // Saves with five fields, without a recipe, load with Recipe 0.
            if (parts.Length < 5) return null;
            // Anything other than "0" reads as restocking on.
            var j = new Job { Worker = parts[1], Supply = parts[2], Output = parts[3], Restock = parts[4] != "0" };
            if (parts.Length > 5) int.TryParse(parts[5], out j.Recipe);
            return j;
        }

        /// <summary>
        /// Semicolons are the field separator and pipes are stripped too, so ids holding either are
        /// saved altered.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace(";", "").Replace("|", "");

        // ------ the property and its staff --------------------------------------------------

        /// <summary>The property this station stands in: where the player built it.</summary>
        public static Property PropertyOf(LabStations.Station st)
        {
            var go = st?.P?.Go;
            // A station counts as on a property within 12 m of its position.
            return go == null ? null : Placement.PropertyAt(go.transform.position, 12f);
        }

        // ------ the supply shelves ------------------------------------------------------------

        /// <summary>Every storage rack on this property within reach of its station, nearest first.
        ///
        /// This reads the live property, not a cache of it: a shelf the player built after loading
        /// the game is there the moment they look, and one they moved shows where it is now.</summary>
        public static List<Shelf> Shelves(LabStations.Station st)
        {
            var list = new List<Shelf>();
            var prop = PropertyOf(st);
            if (prop == null) return list;
            Vector3 here = st.P.Go.transform.position;
            try
            {
                var built = prop.BuildableItems;
                for (int i = 0; built != null && i < built.Count; i++)
                {
                    var bi = built[i];
                    if (bi == null) continue;
                    try { if (bi.IsDestroyed) continue; } catch { }
                    var ships = bi.GetComponentsInChildren<StorageEntity>(true);
                    if (ships == null || ships.Length == 0) continue;
                    string guid;
                    try { guid = bi.GUID.ToString(); }
                    catch { guid = Pos(bi.transform.position); }
                    for (int s = 0; s < ships.Length; s++)
                    {
                        var ship = ships[s];
                        if (ship == null) continue;
                        float d = Vector3.Distance(ship.transform.position, here);
                        if (d > ShelfRange) continue;
                        string name = null;
                        try { name = ship.StorageEntityName; } catch { }
                        if (string.IsNullOrEmpty(name)) try { name = bi.ItemInstance?.Name; } catch { }
                        // A build can hang more than one storage entity off its prefab: each of
                        // them gets its own key.
                        list.Add(new Shelf { Key = ships.Length > 1 ? guid + "#" + s : guid,
                                             Name = string.IsNullOrEmpty(name) ? "Storage" : name,
                                             S = ship, Dist = d });
                    }
                }
            }
            catch (Exception e) { Warn("shelves", "listing the shelves (" + e.Message + ")"); }
            // Nearest first: the fallback picks in Heal and NextWorker take the nearest matching
            // rack.
            list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            return list;
        }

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

        /// <summary>Every worker on the property, in the order the game keeps them.</summary>
        public static List<Employee> Staff(Property prop)
        {
            var list = new List<Employee>();
            try
            {
                var emps = prop?.Employees;
                for (int i = 0; emps != null && i < emps.Count; i++)
                    if (emps[i] != null) list.Add(emps[i]);
            }
            catch { }
            return list;
        }

        /// <summary>The worker with this id, wherever they are working.</summary>
        public static Employee FindWorker(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                var props = Property.OwnedProperties;
                for (int i = 0; props != null && i < props.Count; i++)
                    foreach (var e in Staff(props[i]))
                        if (Id(e) == id) return e;
            }
            catch { }
            return null;
        }

        /// <summary>An employee's id: their NPC GUID.</summary>
        public static string Id(Employee e)
        {
            if (e == null) return "";
            // The GUID is tried first, then the ID field.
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

        public static string First(Employee e)
        {
            try { string n = e.FirstName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            return NameOf(e);
        }

        /// <summary>What this worker's contract says they do.</summary>
        public static string RoleOf(Employee e)
        {
            try { return e.EmployeeType.ToString(); } catch { return "worker"; }
        }

        // ------ the beat ------------------------------------------------------------------

        public static void Update()
        {
            // What the bank paid is said once every so often, not once a tick.
            if (Bought.Count > 0 && Time.unscaledTime >= _reportAt) Report();
            // Workers act every Tick (2 s), but the report check above runs every frame.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Tick;
            // Workers are paid from the host's bank, so a guest runs none of them.
            if (FortifyApi.IsGuest) return;

            foreach (var st in LabStations.All)
            {
                if (st?.Job == null) continue;
                if (st.P?.Go == null || string.IsNullOrEmpty(st.Job.Worker)) continue;
                try { Run(st); }
                catch (Exception e) { Warn("run" + st.Spec.Id, "a worker at the " + st.Spec.Name + " (" + e.Message + ")"); }
            }
        }

        /// <summary>The recipe this station makes for its worker: the job's pick when there is
        /// a job, otherwise whatever the station is set to.</summary>
        public static RecipeSpec RecipeOf(LabStations.Station st)
        {
            var recipes = st.Spec.Recipes;
            if (recipes.Length == 0) return null;
            // An out-of-range recipe index falls to the nearest valid one.
            return recipes[Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, recipes.Length - 1)];
        }

        private static void Run(LabStations.Station st)
        {
            var job = st.Job;
            var prop = PropertyOf(st);
            if (prop == null)
            {
                Say(st, "Workers only work at places you own.", true);
                return;
            }

            // The worker who is paid to work the station.
            var emp = FindWorker(job.Worker);
            string who = emp != null ? First(emp) : "Your worker";
            // A worker who can't work right now says why and does not walk anywhere.
            string off = Issue(emp, prop, who);
            // Clearing WalkFrom restarts the give-up timer once the worker can work again.
            if (off != null) { Say(st, off, true); job.WalkFrom = -1f; return; }

            var shelves = Shelves(st);
            var supply = Find(shelves, job.Supply);
            if (supply == null)
            {
                Say(st, "Pick the shelf " + who + " takes the supplies from.", true);
                return;
            }
            // What is made goes on the output shelf, and on the supply shelf when none is chosen
            // or the chosen one no longer stands.
            var output = Find(shelves, job.Output) ?? supply;

            // Clamped to 0 even when the station has no recipes; RecipeOf then returns null below.
            int recipe = Mathf.Clamp(job.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            var rec = RecipeOf(st);
            if (rec == null) return;

            if (job.Restock) Restock(st, rec, supply, prop);

            bool waiting = st.Tray.Count > 0;          // there is a batch to get off the station
            // Another recipe still running finishes before this one is loaded.
            bool switching = st.Queue.Count > 0 && st.Recipe != recipe;
            // KeepLoaded minus what is queued: with 3 and one batch queued, 2 more may be loaded.
            // While switching recipes nothing is loaded.
            int room = !switching ? KeepLoaded - st.Queue.Count : 0;
            int can = room > 0 ? CanMake(rec, supply.S) : 0;
            bool more = room > 0 && can > 0;
            if (!waiting && !more)
            {
                // Idle jobs clear ActedAt so Heal's two-minute clock only runs while there is work
                // to do.
                job.ActedAt = -1f;
                job.WalkFrom = -1f;
                if (st.Queue.Count > 0)
                {
                    Say(st, !switching
                        ? $"{who} keeps the {st.Spec.Name} going: {rec.Name}, supplies from the {supply.Name}."
                        : $"{who} lets the {st.Current?.Name} finish, then switches to {rec.Name}.", false);
                }
                else
                {
                    Say(st, $"{who} is waiting for supplies on the {supply.Name}: " + Missing(rec, supply.S) + ".", true);
                }
                return;
            }

            // Heal runs before the arrival check so a worker stuck on the walk is restarted too.
            Heal(st, job, emp, who);

            // The way there, then the work: a worker who has not arrived is still on the walk.
            if (!AtStation(emp, st, job)) { Say(st, $"{who} is on the way to the {st.Spec.Name}.", false); return; }
            job.WalkFrom = -1f;
            try { emp.MarkIsWorking(); } catch { }

            if (waiting)
            {
                int unloaded = Unload(st, output.S);
                if (unloaded > 0)
                {
                    job.ActedAt = Time.unscaledTime;
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} put {unloaded} on the {output.Name} from the {st.Spec.Name}.");
                }
                // Still non-empty after unloading means the output shelf ran out of room.
                if (st.Tray.Count > 0) Say(st, "The " + output.Name + " is full: " + st.ReadyCount + " waiting at the station.", true);
            }

            if (more)
            {
                // Load up to the room in front of the station and what the supply covers.
                int loaded = LoadFrom(st, recipe, Math.Min(room, can), supply.S);
                if (loaded > 0)
                {
                    job.ActedAt = Time.unscaledTime;
                    Say(st, $"{who} loaded {loaded} batch{(loaded == 1 ? "" : "es")} of {rec.Name} from the {supply.Name}.", false);
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} loaded {loaded} batch(es) of {rec.Name} into the {st.Spec.Name} from the {supply.Name}.");
                }
            }
        }

        /// <summary>A job whose worker has done nothing at the station for two minutes is
        /// restarted: the walk is ordered again, and a supply or output shelf that is gone is
        /// replaced or dropped.</summary>
        private static void Heal(LabStations.Station st, Job job, Employee e, string who)
        {
            float now = Time.unscaledTime;
            // The first tick with work only starts the clock; no restart can happen on it.
            if (job.ActedAt < 0f) { job.ActedAt = now; return; }           // the clock starts here
            // This text has to match the "is full:" message Run gives when the output shelf takes
            // nothing more; changing either one lets Heal restart a worker who is only waiting for
            // room.
            if (job.Status != null && job.Status.Contains(" is full:")) { job.ActedAt = now; return; }   // waiting on the player, not stuck
            // Both the last action and the last heal must be 120 s back, so a restart is tried at
            // most every two minutes.
            if (now - job.ActedAt < 120f || now - job.HealedAt < 120f) return;
            job.HealedAt = now;
            Kit.Log?.Msg($"{LabHost.Def.Title}: {who} hadn't touched the {st.Spec.Name} for {now - job.ActedAt:0} s (status: {job.Status}); restarting their job.");
            job.WalkFrom = -1f;
            // Forces a fresh walk order on the next AtStation call.
            job.OrderAt = -100f;
            // Clearing Told lets a problem that still holds be said again after the restart.
            job.Told = null;
            try
            {
                var shelves = Shelves(st);
                if (Find(shelves, job.Supply) == null)
                {
                    var rack = shelves.Find(x => IsShelf(x.Name));
                    // With no shelf left near the station, the old key is kept rather than
                    // cleared.
                    job.Supply = rack != null ? rack.Key : (shelves.Count > 0 ? shelves[0].Key : job.Supply);
                }
                if (!string.IsNullOrEmpty(job.Output) && Find(shelves, job.Output) == null)
                    job.Output = "";
            }
            catch { }
            try { if (e != null) e.SetDestination(Front(st, e.transform.position), true); } catch { }
            job.ActedAt = now;
            // What was fixed has to survive the next reload: the heal above lives on this
            // object, which reloading the building throws away and rebuilds from the record.
            LabStations.Store(st);
        }

        // ------ talking ---------------------------------------------------------------------

        private static void Say(LabStations.Station st, string text, bool problem)
        {
            var j = st.Job;
            j.Status = text;
            j.Problem = problem;
            // Only problems are deduplicated and notified; a normal status clears Told so the next
            // problem is always said.
            if (!problem) { j.Told = null; return; }

            // A problem is said once, not once per tick.
            if (j.Told == text) return;
            j.Told = text;
            j.ToldAt = Time.unscaledTime;
            // These prefixes match the messages for an unowned property and an unpicked shelf,
            // which the player sees on the station and is not sent to the phone. Rewording those
            // messages changes whether they notify.
            if (text.StartsWith("Pick", StringComparison.Ordinal) ||
                text.StartsWith("Workers only", StringComparison.Ordinal)) return;
            try { FortifyApi.Notify(LabHost.Def.Title, st.Spec.Name + ": " + text); } catch { }
        }

        // ------ getting there ---------------------------------------------------------------

        // Whether a worker is close enough to be working the station: within reach of the side
        // of the station nearest them and on its floor. A worker who is not there is sent over;
        // one who can't get there in time works it anyway.
        private static bool AtStation(Employee e, LabStations.Station st, Job j)
        {
            // Without walking there is nothing to gate on.
            if (!LabHost.WorkersWalk) return true;
            // A worker busy with their work counts as there.
            try { if (e.IsAnyWorkInProgress()) return true; } catch { }

            Vector3 p;
            // If the worker's position can't be read, the walk is not gated and the worker counts
            // as there.
            try { p = e.transform.position; } catch { return true; }
            Vector3 mine = Front(st, p);
            // Distance is measured flat, at the face's height, so only the horizontal reach counts
            // here.
            Vector3 theirs = new Vector3(p.x, mine.y, p.z);
            float reach = Vector3.Distance(theirs, mine);
            // 2.2 m across and 2.5 m in height; the height check keeps a worker on the floor above
            // or below from counting as arrived.
            if (reach < 2.2f && Mathf.Abs(p.y - mine.y) < 2.5f) return true;   // there: close, on ITS OWN floor
            // The walk is timed in scaled game time, unlike the unscaled clock used elsewhere, so
            // WalkGiveUp and the 6 s re-order count time while the game runs.
            float now = Time.time;
            // A new walk clears OrderAt so the first order goes out on this tick, not 6 s later.
            if (j.WalkFrom < 0f) { j.WalkFrom = now; j.OrderAt = -100f; }       // they have the job now
            if (now - j.WalkFrom > WalkGiveUp)
            {
                // They cannot get to the station: they work it from where they are.
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg($"Dev: {First(e)} didn't reach the {st.Spec.Name} in {WalkGiveUp:0} s ({Vector3.Distance(p, mine):0.0} m away); working it anyway.");
                return true;
            }
            // The order is repeated every 6 s in case the worker's path was dropped or overridden.
            if (now - j.OrderAt > 6f)
            {
                j.OrderAt = now;
                // If the worker can't be sent, the walk is not gated and they work from where they
                // are.
                try { e.SetDestination(mine, false); }
                catch (Exception ex) { Kit.Log?.Msg(LabHost.Def.Title + ": a worker can't be sent over (" + ex.Message + ")."); return true; }
                if (FortifyApi.DevKeys) Kit.Log?.Msg($"Dev: sent {First(e)} to the {st.Spec.Name} ({Vector3.Distance(p, mine):0.0} m away).");
            }
            return false;
        }

        // The point a step out from the side of the station's footprint nearest the worker.
        private static Vector3 Front(LabStations.Station st, Vector3 from)
        {
            var tr = st.P.Go.transform;
            var box = st.Spec.Box;
            // Each face point sits 0.65 m past half the footprint on that axis: a box 2 m deep
            // puts the front and back points 1.65 m from the centre.
            Vector3[] faces =
            {
                tr.position + tr.forward * (box.z * 0.5f + 0.65f),
                tr.position - tr.forward * (box.z * 0.5f + 0.65f),
                tr.position + tr.right * (box.x * 0.5f + 0.65f),
                tr.position - tr.right * (box.x * 0.5f + 0.65f),
            };
            var best = faces[0];
            float bd = float.MaxValue;
            foreach (var f in faces)
            {
                // Squared distance orders the faces the same as true distance without a square
                // root.
                float d = (f - from).sqrMagnitude;
                if (d < bd) { bd = d; best = f; }
            }
            return best;
        }

        // ------ the shelf -------------------------------------------------------------------

        // Every slot of a shelf, full or not.
        private static List<ItemSlot> SlotsOf(StorageEntity s)
        {
            var list = new List<ItemSlot>();
            try
            {
                var item = s != null ? s.ItemSlots : null;
                for (int i = 0; item != null && i < item.Count; i++) if (item[i] != null) list.Add(item[i]);
            }
            catch { }
            return list;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>How much of one input the shelf holds: the item's own quantity, or with a
        /// filter every bag of that product of any quality, weighted by what a bag is worth.</summary>
        public static int HaveIn(InputSpec i, List<ItemSlot> slots)
        {
            int have = 0;
            foreach (var it in slots)
            {
                var inst = it.ItemInstance;
                if (inst == null) continue;
                if (i.Item != null)
                {
                    if (Same(inst.ID, i.Item)) have += it.Quantity;
                    continue;
                }
                var p = inst.TryCast<ProductItemInstance>();
                if (LabInv.Matches(i, p)) have += p.Quantity * LabInv.Per(p);
            }
            return have;
        }

        /// <summary>How many whole batches of a recipe only what is on the shelf will run (0 when
        /// an input is short).</summary>
        public static int CanMake(RecipeSpec r, StorageEntity s)
        {
            if (r == null || r.Inputs.Length == 0) return 0;
            var slots = SlotsOf(s);
            int n = 99;
            foreach (var input in r.Inputs)
                n = Math.Min(n, HaveIn(input, slots) / Math.Max(1, input.Qty));
            return n;
        }

        private static string Missing(RecipeSpec r, StorageEntity s)
        {
            var slots = SlotsOf(s);
            var bits = new List<string>();
            foreach (var input in r.Inputs)
            {
                int have = HaveIn(input, slots);
                // Example: 1 on hand of an input needing 3 reads "2 more" of it.
                if (have < input.Qty) bits.Add((input.Qty - have) + " more " + LabInv.NameOf(input));
            }
            return bits.Count > 0 ? string.Join(", ", bits) : "nothing";
        }

        // ------ taking from the shelf ------------------------------------------------------

        /// <summary>Takes <paramref name="n"/> bags' worth of one input off the shelf: whole bags,
        /// then the last one cut down, so nothing is ever over-taken. <paramref name="qsum"/> and
        /// <paramref name="qn"/> add the quality of what is used; a cut bag's share is returned to
        /// the shelf at its own quality.</summary>
        private static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
        {
            var slots = SlotsOf(s);
            // Checked up front so nothing is taken when the shelf can't cover n.
            if (HaveIn(i, slots) < n) return false;

            if (i.Item != null)
            {
                int need = n;
                foreach (var slot in slots)
                {
                    if (need <= 0) break;
                    var inst = slot.ItemInstance;
                    if (inst == null || !Same(inst.ID, i.Item)) continue;
                    int take = Math.Min(slot.Quantity, need);
                    // Each matching slot is drained in shelf order until the need is met.
                    slot.ChangeQuantity(-take, false);
                    need -= take;
                }
                return need <= 0;
            }

            // One row per bag, the cheapest first, so finishing a batch strips the bags that do
            // the least for it.
            var rows = new List<(ItemSlot slot, ProductItemInstance p, int per)>();
            foreach (var slot in slots)
            {
                var p = slot.ItemInstance?.TryCast<ProductItemInstance>();
                if (LabInv.Matches(i, p)) rows.Add((slot, p, LabInv.Per(p)));
            }
            // Cheapest per bag first, so higher-value bags stay on the shelf longest.
            rows.Sort((a, b) => a.per.CompareTo(b.per));

            var plan = new List<Cut>();
            int needRest = n;
            foreach (var r in rows)
            {
                if (needRest <= 0) break;
                // Whole bags are taken by rounding up, then the surplus of the last bag is left
                // over: with 5 units still needed and 2 per bag, (5 + 2 - 1) / 2 = 3 bags, 6
                // units, 5 used and 1 left to go back. The count never exceeds the bags in the
                // slot.
                int whole = Math.Min(r.p.Quantity, (needRest + r.per - 1) / r.per);
                if (whole <= 0) continue;
                int need = whole * r.per;
                int used = Math.Min(need, needRest);
                int left = need - used;
                var def = r.p.Definition?.TryCast<ProductDefinition>();
                if (left > 0)
                {
                    // A bag is only cut when what is left of it can go back: the product has to
                    // be known, and either the slot empties or the shelf has room for the rest.
                    if (def == null) continue;
                    // A bag whose slot empties can always take its remainder back, since its own
                    // slot is freed.
                    bool gone = r.slot.Quantity == whole;
                    int room = 0;
                    // Room is checked for the leftover at the bag's own quality, as it will be put
                    // back.
                    try { room = s.HowManyCanFit(new ProductItemInstance(def, left, r.p.Quality, null)); } catch { }
                    if (!gone && room < left) continue;
                }
                // What the bags were packed in goes back to the shelf with them.
                var pack = r.p.AppliedPackaging;
                plan.Add(new Cut { Slot = r.slot, Items = whole, Used = used, Left = left,
                                   Def = def, Q = (int)r.p.Quality, Pack = pack });
                needRest -= used;
            }
            // The shelf is changed only after the whole plan covers n, so returning false here
            // leaves every slot, and qsum and qn, as they were.
            if (needRest > 0) return false;

            foreach (var c in plan)
            {
                c.Slot.ChangeQuantity(-c.Items, false);
                // Quality is weighted by units used, not by bags, so a cut bag counts only for its
                // used share.
                qsum += c.Q * c.Used; qn += c.Used;
                // The leftover goes back onto the shelf as a real bag (not a quantity change on
                // whatever the slot holds).
                if (c.Left > 0 && c.Def != null)
                    try { Schedule2.StoragePut.Put(s, new ProductItemInstance(c.Def, c.Left, (EQuality)c.Q, null)); } catch { }
                // The packaging of what left the shelf goes back with it.
                if (c.Pack != null)
                    try
                    {
                        var back = c.Pack.GetDefaultInstance(c.Items);
                        if (back != null && s.CanItemFit(back, c.Items)) Schedule2.StoragePut.Put(s, back);
                    }
                    catch { }
            }
            return true;
        }

        private static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
        {
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // A different recipe can't be queued behind one already running.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;

            var rec = st.Spec.Recipes[recipe];
            int loaded = 0;
            for (int i = 0; i < n; i++)
            {
                // Re-checked before every batch because the previous batch changed the shelf.
                if (CanMake(rec, s) < 1) break;   // an input has run out
                int sum = 0, cnt = 0;
                bool got = true;
                // The shelf as it was, put back when a later input can't be taken, so the earlier ones aren't lost.
                var before = SlotsOf(s).ConvertAll(x => (slot: x, item: x.ItemInstance?.GetCopy(-1)));
                foreach (var input in rec.Inputs)
                    if (!TakeFrom(input, input.Qty, ref sum, ref cnt, s)) { got = false; break; }
                if (!got)
                {
                    foreach (var (slot, item) in before)
                        try { if (item != null) slot.SetStoredItem(item, false); else slot.ClearStoredInstance(false); } catch { }
                    Warn("take" + st.Spec.Id, "a worker couldn't take everything for a batch of " + rec.Name);
                    break;   // a worker who looks twice: the next tick sees what is actually there
                }

                // The batch's quality is the average of what was taken, plus the recipe's boost.
                int q = cnt > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)sum / cnt) + rec.Boost, 0, 4) : rec.Quality;
                st.Recipe = recipe;
                // The start time is set only when the queue was empty or had none, so adding to a
                // running queue doesn't restart it.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
                st.Queue.Add(q);
                loaded++;
            }
            if (loaded > 0)
            {
                // The station is stored, redrawn and sounded once per call, not per batch.
                LabStations.Store(st);
                LabStations.Show(st);
                LabHost.Sound(st.P, true);
            }
            return loaded;
        }

        // ------ putting what is ready back -------------------------------------------------

        /// <summary>Moves the ready batches from the tray onto the shelf, a stack at a time, as
        /// far as they fit.</summary>
        private static int Unload(LabStations.Station st, StorageEntity s)
        {
            int unloaded = 0;
            foreach (var b in st.Tray)
            {
                ItemDefinition def = null;
                try { def = S1.Registry.GetItem(b.Id); } catch { }
                if (def == null) continue;
                var pd = def.TryCast<ProductDefinition>();
                // A stack limit of 0 is treated as 1.
                int limit = Math.Max(1, def.StackLimit);
                int guard = 0;
                // The guard caps the loop at 64 stacks per tray entry.
                while (b.N > 0 && guard++ < 64)
                {
                    int q = Math.Min(limit, b.N);
                    ItemInstance inst = Make(def, pd, b.Q, q);
                    int fit = 0;
                    try { fit = s.HowManyCanFit(inst); } catch { }
                    if (fit <= 0) break;                  // nothing more will fit anywhere: stop
                    // A partial fit is rebuilt at the smaller count rather than offered in full.
                    if (fit < q) { q = fit; inst = Make(def, pd, b.Q, q); }
                    if (inst == null) break;

                    int put = Schedule2.StoragePut.Put(s, inst);
                    b.N -= put;
                    unloaded += put;
                    if (put < q) break;                   // the shelf took less than it was given
                }
            }
            // Entries emptied are dropped; a partly moved entry keeps its remaining count for the
            // next tick.
            st.Tray.RemoveAll(x => x.N <= 0);
            if (unloaded > 0) { LabStations.Store(st); LabStations.Show(st); }
            return unloaded;
        }

        private static ItemInstance Make(ItemDefinition def, ProductDefinition pd, int quality, int q)
        {
            try
            {
                if (pd != null)
                    return new ProductItemInstance(pd, q, (EQuality)Mathf.Clamp(quality < 0 ? 2 : quality, 0, 4), null);
                return def.GetDefaultInstance(q);
            }
            catch { return null; }
        }

        // ------ restocking ------------------------------------------------------------------

        /// <summary>Buys the recipe's inputs and puts them on the supply shelf when it holds less
        /// than three batches' worth, up to six, paying from the host's bank.
        ///
        /// Restocks are BATCHED in the note: what was bought and for how much is said once for a
        /// while of buying rather than once per batch.</summary>
        private static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Property prop)
        {
            foreach (var input in r.Inputs)
            {
                if (input.Item == null) continue;           // a base drug is the player's to bring
                var de = LabHost.Def.Item(input.Item);
                if (de == null) continue;                   // only what the lab has a price for
                string key = supply.Key + "|" + input.Item;
                // Each input is restocked onto each shelf at most once per 30 s of unscaled time,
                // keyed by shelf and item.
                if (RestockedAt.TryGetValue(key, out float at) && Time.unscaledTime - at < ShelfRange)
                    continue;

                var slots = SlotsOf(supply.S);
                int have = HaveIn(input, slots);
                // Restocking starts only below three batches' worth.
                if (have >= input.Qty * 3) continue;        // enough for three batches already
                ItemDefinition def = null;
                try { def = S1.Registry.GetItem(input.Item); } catch { }
                if (def == null) continue;

                // Up to six batches' worth and no more, and only what the shelf has room for.
                int want = input.Qty * 3 * 2 - have;
                int limit = 0;
                // Room is measured as how many single units of the item fit.
                try { limit = supply.S.HowManyCanFit(def.GetDefaultInstance(1)); } catch { }
                want = Math.Min(want, limit);
                if (want <= 0)
                {
                    Warn("full" + supply.Key + input.Item, "no room on the " + supply.Name + " to restock " + def.Name, true);
                    continue;
                }

                float price = Mathf.Max(0f, de.Price * (Kit.PriceMultiplier?.Invoke() ?? 1f));
                float bank = 0f;
                try { bank = S1API.Money.Money.GetOnlineBalance(); } catch { }
                // Only what the balance covers is bought, rounded down: price 5, balance 23 and
                // want 8 give 4.
                if (price > 0f && bank < price * want) want = (int)(bank / price);
                if (want <= 0)
                {
                    Warn("bank" + input.Item, "not enough in the bank to restock " + def.Name + " for the " + st.Spec.Name, true);
                    continue;
                }

                // Put it on a stack at a time and count what went in, so the bank is charged for
                // that and the note says how many.
                int left = want, stack = Math.Max(1, def.StackLimit), placed = 0;
                while (left > 0)
                {
                    int q = Math.Min(stack, left);
                    var inst = def.GetDefaultInstance(q);
                    if (inst == null) break;
                    Schedule2.StoragePut.Put(supply.S, inst);
                    left -= q; placed += q;
                }
                if (placed <= 0) continue;
                // The cooldown starts only once something was placed, so a failed attempt is
                // retried next tick.
                RestockedAt[key] = Time.unscaledTime;

                if (price > 0f)
                {
                    // Charges the unit price times the placed count as one transaction.
                    try { S1API.Money.Money.CreateOnlineTransaction("Restock: " + def.Name, -price, placed, LabHost.Def.Title + " at " + prop?.PropertyName); }
                    catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": restock payment (" + e.Message + ")."); }
                }
                Bought.TryGetValue(def.Name, out int had);
                Bought[def.Name] = had + placed;
                _boughtCost += price * placed;
                // The first purchase opens a 20 s window; purchases inside it join the same note.
                // After a report, the next note waits at least 60 s.
                if (_reportAt < Time.unscaledTime) _reportAt = Time.unscaledTime + 20f;
                Kit.Log?.Msg($"{LabHost.Def.Title}: restocked {placed}x {def.Name} on the {supply.Name} (${price * placed:N0}).");
            }
        }

        /// <summary>One note for everything the bank bought since the last one.</summary>
        private static void Report()
        {
            var bits = new List<string>();
            foreach (var kv in Bought) bits.Add(kv.Value + "x " + kv.Key);
            try
            {
                FortifyApi.Notify("Workers restocked",
                                  string.Join(", ", bits) + ": $" + _boughtCost.ToString("N0") + " from the bank.");
            }
            catch { }
            Bought.Clear();
            _boughtCost = 0f;
            // Clears the batch and holds off the next note for 60 s.
            _reportAt = Time.unscaledTime + 60f;
        }

        private static void Warn(string key, string text, bool tell = false)
        {
            if (Warned.TryGetValue(key, out float at) && Time.unscaledTime < at) return;
            // Each key is logged at most once per 1800 s, half an hour, of unscaled time.
            Warned[key] = Time.unscaledTime + 1800f;    // once each, every half hour at most
            Kit.Log?.Msg(LabHost.Def.Title + ": " + text + ".");
            // Some warnings are the player's to act on, so they are told as well.
            if (tell)
                try { FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text.Substring(1) + "."); }
                catch { }
        }

        private static string Pos(Vector3 p) => "p" + p.x.ToString("0.0") + "_" + p.y.ToString("0.0") + "_" + p.z.ToString("0.0");

        // ------ dev mode --------------------------------------------------------------------

        /// <summary>Fills a recipe's inputs (six batches) onto the worker's supply shelf for
        /// free, so the work can be seen without waiting for supplies.</summary>
        public static void DevStock(LabStations.Station st)
        {
            var job = st?.Job;
            var supply = job == null ? null : Find(Shelves(st), job.Supply);
            if (supply == null) { Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first."); return; }
            var r = RecipeOf(st);
            if (r == null) return;

            foreach (var input in r.Inputs)
            {
                // An input that names no item takes the product it asks for, or any product of
                // its type.
                string id = input.Item
                    ?? (input.Product != null ? LabHost.Def.Product(input.Product)?.Id
                                              : LabInv.AnyOfTypeId(input.Type ?? LabHost.Def.InputType));
                ItemDefinition def = null;
                try { def = S1.Registry.GetItem(id); } catch { }
                if (def == null) continue;
                var pd = def.TryCast<ProductDefinition>();
                // Six batches' worth at quality 3.
                int limit = Math.Max(1, def.StackLimit), need = input.Qty * 3 * 2;
                while (need > 0)
                {
                    int q = Math.Min(limit, need);
                    ItemInstance inst = Make(def, pd, 3, q);
                    // Stops at the first stack that doesn't fit whole; what was placed is logged
                    // below.
                    if (inst == null || !supply.S.CanItemFit(inst, q)) break;
                    Schedule2.StoragePut.Put(supply.S, inst);
                    need -= q;
                }
                Kit.Log?.Msg($"Dev stock: {input.Qty * 3 * 2 - need}x {def.Name} on the {supply.Name}.");
            }
            // Runs the workers on the next frame so the new stock is used at once.
            _next = 0f;
        }

        // ------ picking the worker ----------------------------------------------------------

        /// <summary>Puts the next worker on the station (and off whoever had it). Workers first,
        /// then "none".</summary>
        public static string NextWorker(LabStations.Station st, int selectedRecipe)
        {
            var prop = PropertyOf(st);
            if (prop == null) return "Workers only work at places you own. Put the station down at one of yours.";

            var staff = Staff(prop);
            if (staff.Count == 0) return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";

            var job = st.Job ?? (st.Job = new Job { Recipe = selectedRecipe });
            int at = -1;
            // When the current worker isn't found, at stays -1 and the first worker is picked.
            for (int i = 0; i < staff.Count; i++) if (Id(staff[i]) == job.Worker) at = i;

            int nextAt = at + 1;
            // Past the last worker the station goes back to no worker.
            if (nextAt >= staff.Count) { job.Worker = ""; job.Status = ""; job.Told = null; LabStations.Store(st); return "No worker: the station only runs when you load it."; }

            var e = staff[nextAt];
            job.Worker = Id(e);
            job.Recipe = selectedRecipe;
            job.Told = null;
            // A supply shelf that still stands is kept; otherwise the nearest rack is taken.
            if (string.IsNullOrEmpty(job.Supply) || Find(Shelves(st), job.Supply) == null)
            {
                var shelves = Shelves(st);
                var rack = shelves.Find(x => IsShelf(x.Name));
                job.Supply = rack != null ? rack.Key : (shelves.Count > 0 ? shelves[0].Key : "");
            }
            job.Status = "";
            _next = 0f;
            LabStations.Store(st);
            return NameOf(e) + " (" + RoleOf(e) + ") runs the " + st.Spec.Name + " now.";
        }

        /// <summary>Puts the next shelf (supply or output) on the station, none first.</summary>
        public static string NextShelf(LabStations.Station st, bool output)
        {
            var shelves = Shelves(st);
            if (shelves.Count == 0)
                return "No shelves near this station. Put a storage rack within " + ShelfRange + " m of it.";

            var job = st.Job ?? (st.Job = new Job { Recipe = Math.Max(0, st.Recipe) });
            string cur = output ? job.Output : job.Supply;
            int at = -1;
            for (int i = 0; i < shelves.Count; i++) if (shelves[i].Key == cur) at = i;
            int next = at + 1;

            if (output)
            {
                // Past the last shelf, what is made goes on the supply shelf.
                if (next >= shelves.Count) { job.Output = ""; LabStations.Store(st); return "What's made goes on the supply shelf."; }
                job.Output = shelves[next].Key;
            }
            else
            {
                // The supply choice wraps to the first shelf; only the output cycles through
                // "none".
                if (next >= shelves.Count) next = 0;   // a supply shelf has to be one of them
                job.Supply = shelves[next].Key;
            }
            _next = 0f;
            LabStations.Store(st);
            var picked = shelves[next];
            return output
                ? "What's made goes on the " + picked.Name + " (" + picked.Dist.ToString("0") + " m away)."
                : "Supplies come from the " + picked.Name + " (" + picked.Dist.ToString("0") + " m away).";
        }

        // Who works the station, with their role, or that nobody does or they are gone.
        public static string WorkerLabel(LabStations.Station st)
        {
            var job = st.Job;
            if (job == null || string.IsNullOrEmpty(job.Worker)) return "Worker: none";
            var emp = FindWorker(job.Worker);
            if (emp == null) return "Worker: gone (pick another)";
            return "Worker: " + NameOf(emp) + " (" + RoleOf(emp) + ")";
        }

        // The shelf the worker gets supplies from and puts what is made on: the shelf's name
        // and how far away it is, like the worker's name is shown.
        public static string ShelfLabel(LabStations.Station st, bool output)
        {
            var job = st.Job;
            string key = job == null ? "" : (output ? job.Output : job.Supply);
            if (output && string.IsNullOrEmpty(key)) return "Goes to: the supply shelf";
            if (string.IsNullOrEmpty(key)) return "Supplies from: pick a shelf";
            var have = Find(Shelves(st), key);
            string name = have != null ? have.Name + " (" + have.Dist.ToString("0") + " m)" : "a shelf that's gone";
            return output ? "Goes to: " + name : "Supplies from: " + name;
        }
    }
}
