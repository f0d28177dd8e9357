/*
 * Runs hired employees at production stations on a two-second timer in unscaled time. On each
 * tick, Update passes every station that has a worker key to Run. Run checks the property and the
 * worker and finds the supply and output shelves from Shelves by their saved keys. It may restock
 * bought inputs, and once the worker stands at the station it unloads the tray and then queues
 * batches, keeping at most three. A per-station Job holds the worker key, the shelf keys, the
 * recipe index and the timing fields that Run, Heal, AtStation and Say read and update, and Write
 * and Read turn a Job into a saved line and back. Static dictionaries limit repeat purchases and
 * warnings and collect purchases into one report, and the Next and Label methods cycle the choices
 * and build the display text.
 */
using System;
using System.Collections.Generic;
using DP_PoppyLab.ElleFen;
using DP_PoppyLab.ZenroLix;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace DP_PoppyLab.DordeTia
{
    /// <summary>
    /// The workers that work a production station: an employee of the property the station stands
    /// on is sent to it, takes the recipe's supplies from a shelf near the station and loads batches
    /// (up to three queued), and moves what's made onto the output shelf (or the supply shelf when
    /// none is picked). With restocking on, missing bought ingredients are put on the supply shelf
    /// and paid for from the bank, and what was bought is reported in one message a while later.
    /// Everything here runs off our own timer.
    /// </summary>
    internal static partial class LabWorkers
    {
        /// <summary>How many batches a worker loads at once when the shelf could supply more.</summary>
        public const int KeepLoaded = 3;

        internal static bool DevOnShift;

        /// <summary>Within this distance of the station, a storage counts as one of its shelves.</summary>
        private const float ShelfRange = 30f;
        /// <summary>How often the workers are run.</summary>
        private const float Tick = 2f;
        /// <summary>After this many seconds of walking, a worker works the station wherever they are.</summary>
        private const float WalkGiveUp = 40f;

        /// <summary>
        /// Unscaled time of the next worker tick. Setting it to 0, as NextWorker, NextShelf,
        /// DevStock and Reset do, makes the next Update run the workers at once.
        /// </summary>
        private static float _next;
        /// <summary>When the next restock report is due.</summary>
        private static float _reportAt;
        /// <summary>
        /// Total spent on restocking since the last report, summed as price times units, and zeroed
        /// again by Report.
        /// </summary>
        private static float _boughtCost;

        /// <summary>When each shelf got what it was short of, keyed by shelf + item, so the worker doesn't pay twice.</summary>
        private static readonly Dictionary<string, float> RestockedAt = new Dictionary<string, float>();
        /// <summary>Until when a couldn't-do-this message isn't sent again, keyed by station + reason.</summary>
        private static readonly Dictionary<string, float> Warned = new Dictionary<string, float>();
        /// <summary>What was bought since the last report, for one "workers restocked" line a while after it happens.</summary>
        private static readonly Dictionary<string, int> Bought = new Dictionary<string, int>();

        /// <summary>
        /// Clears the purchase tally, the warning throttle and the restock cooldowns, so none of
        /// them carry over. _reportAt is left as it is, but with Bought empty Update never calls
        /// Report.
        /// </summary>
        public static void Reset()
        {
            Bought.Clear();
            _boughtCost = 0f;
            Warned.Clear();
            RestockedAt.Clear();
            _next = 0f;
        }

        /// <summary>The station's worker and shelves as one string, for saving.</summary>
        public static string Write(LabWorkers.Job j)
        {
            // A job with neither a worker nor a supply shelf is saved as an empty string, which
            // Read turns back into null.
            if ((j == null) || (string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply))) {
                return "";
            }
            // The field order is "w", worker, supply, output, restock flag, recipe index. Clean
            // strips ';' and '|' so a key can't shift the fields. For example, worker "abc",
            // supply "k1", no output, restock on and recipe 2 give "w;abc;k1;;1;2".
            return $"w;{Clean(j.Worker)};{Clean(j.Supply)};{Clean(j.Output)};{(j.Restock ? 1 : 0)};{j.Recipe}";
        }

        public static LabWorkers.Job Read(string s)
        {
            // A line that doesn't begin with "w;" means no job.
            if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal)) {
                return null;
            }
            string[] f = s.Split(';');
            // At least five fields are needed. The recipe field may be missing, and then Recipe
            // stays 0. The restock flag is off only for "0" or "False"; any other text turns it
            // on.
            if (f.Length < 5) {
                return null;
            }
            LabWorkers.Job j = new LabWorkers.Job {
                Worker = f[1],
                Supply = f[2],
                Output = f[3],
                Restock = (f[4] != "0" && f[4] != "False"),
            };
            if (f.Length > 5) {
                // TryParse writes 0 when it fails, so a damaged recipe field falls back to the
                // first recipe.
                int.TryParse(f[5], out j.Recipe);
            }
            return j;
        }
        // Strips the separators used in the saved line.
        private static string Clean(string s) { return (s ?? "").Replace(";", "").Replace("|", ""); }

        /// <summary>
        /// The property a station was put on: where the worker lives and which shelves are theirs.
        /// The spot is matched to the nearest property within 12 units.
        /// </summary>
        public static Property PropertyOf(LabStations.Station st)
        {
            return (st?.P?.Go != null) ? Placement.PropertyAt(st.P.Go.transform.position, 12f) : null;
        }

        /// <summary>
        /// Every storage on the station's property within reach of the station, nearest first.
        /// BuildableItems can be null while a place is still being set up, so it's checked.
        /// </summary>
        public static List<Shelf> Shelves(LabStations.Station st)
        {
            // Each storage component found on a buildable becomes its own Shelf entry. A station
            // with no property gets an empty list.
            var list = new List<Shelf>();
            Property prop = PropertyOf(st);
            if (prop == null) {
                return list;
            }
            Vector3 at = st.P.Go.transform.position;
            try {
                Il2CppSystem.Collections.Generic.List<BuildableItem> items = prop.BuildableItems;
                for (int i = 0; (items != null) && (i < items.Count); i++) {
                    BuildableItem b = items[i];
                    if (b == null) {
                        continue;
                    }
                    try {
                        if (b.IsDestroyed) {
                            continue;
                        }
                    }
                    catch { }
                    // The true argument also includes inactive children, so storages on disabled
                    // sub-objects are listed as well.
                    var stores = b.GetComponentsInChildren<StorageEntity>(true);
                    if (stores == null || stores.Length == 0) {
                        continue;
                    }
                    // The key is the buildable's GUID. If reading the GUID throws, it is the
                    // position rounded to one decimal, so the shelf can still be saved and matched
                    // later.
                    string key;
                    try {
                        key = b.GUID.ToString();
                    }
                    catch {
                        key = Pos(b.transform.position);
                    }
                    for (int m = 0; m < stores.Length; m++) {
                        StorageEntity se = stores[m];
                        if (se == null) {
                            continue;
                        }
                        // Distance is measured from each storage's own position, not from the
                        // buildable's, so one large buildable can add some of its storages and
                        // leave out others.
                        float dist = Vector3.Distance(se.transform.position, at);
                        if (dist > ShelfRange) {
                            continue;
                        }
                        string name = null;
                        try {
                            name = se.StorageEntityName;
                        }
                        catch { }
                        // The name falls back from the storage's name to the placed item's name,
                        // then to "Storage".
                        if (string.IsNullOrEmpty(name)) {
                            try {
                                name = b.ItemInstance?.Name;
                            }
                            catch { }
                        }
                        // A buildable with several storages gives keys with "#index" added, for
                        // example "guid#1" for the second. These keys match across calls only
                        // while GetComponentsInChildren returns the storages in the same order.
                        list.Add(new Shelf {
                            Key = stores.Length > 1 ? key + "#" + m : key,
                            Name = string.IsNullOrEmpty(name) ? "Storage" : name,
                            S = se,
                            Dist = dist,
                        });
                    }
                }
            }
            catch (Exception e) {
                // An exception ends the listing early but keeps the shelves already found. The log
                // line is limited to once per half hour under the key "shelves".
                Warn("shelves", "listing the shelves (" + e.Message + ")");
            }
            // Sorted nearest first, so shelves[0] is the closest. NextShelf cycles in this order,
            // and Heal and NextWorker fall back to shelves[0].
            list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            return list;
        }

        /// <summary>
        /// A case-insensitive substring test against a fixed word list. Heal and NextWorker use it
        /// to prefer a storage whose name sounds like a shelf (for example "Storage Rack") over the
        /// nearest storage of any kind.
        /// </summary>
        private static bool IsShelf(string name)
        {
            if (string.IsNullOrEmpty(name)) {
                return false;
            }
            string[] words = { "rack", "shelf", "shelves", "storage", "safe", "pantry", "cabinet", "locker", "crate" };
            foreach (string w in words) {
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Finds a shelf by its key, or null once the placed item is gone.</summary>
        public static Shelf Find(List<Shelf> list, string key)
        {
            // An empty key finds nothing. Run reads that as "no output shelf chosen" and uses the
            // supply shelf instead.
            if (string.IsNullOrEmpty(key)) {
                return null;
            }
            foreach (var s in list) {
                if (s.Key == key) {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the property's employees into a managed list and skips null entries. A null
        /// property, or an exception while reading, returns whatever was copied so far, possibly
        /// nothing.
        /// </summary>
        public static List<Employee> Staff(Property prop)
        {
            var list = new List<Employee>();
            try {
                Il2CppSystem.Collections.Generic.List<Employee> l = prop?.Employees;
                for (int i = 0; (l != null) && (i < l.Count); i++) {
                    if (l[i] != null) {
                        list.Add(l[i]);
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>Finds a worker by their key among the staff of every property you own.</summary>
        public static Employee FindWorker(string id)
        {
            if (string.IsNullOrEmpty(id)) {
                return null;
            }
            // Searches the staff of every owned property in order and returns the first employee
            // whose Id equals the key. Job.Worker is written by Id, so both sides use the same
            // GUID-first rule.
            try {
                Il2CppSystem.Collections.Generic.List<Property> props = Property.OwnedProperties;
                for (int i = 0; (props != null) && (i < props.Count); i++) {
                    foreach (Employee e in Staff(props[i])) {
                        if (Id(e) == id) {
                            return e;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>An employee's identity: their GUID's string form, else their ID.</summary>
        public static string Id(Employee e)
        {
            if (e == null) {
                return "";
            }
            try {
                // The GUID string is preferred. ID is used only when reading the GUID throws, and
                // "" when both fail or the employee is null.
                Il2CppSystem.Guid g = e.GUID;
                return g.ToString();
            }
            catch { }
            try {
                return e.ID ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>The employee's full name, or their first name, or "Worker".</summary>
        public static string NameOf(Employee e)
        {
            // Each read is guarded, so a property that throws, for example on a null employee,
            // falls through to the next choice.
            try {
                string n = e.FullName;
                if (!string.IsNullOrEmpty(n)) {
                    return n;
                }
            }
            catch { }
            try {
                return e.FirstName;
            }
            catch { }
            return "Worker";
        }

        /// <summary>
        /// Short form used in status messages: the first name when it is non-empty, otherwise the
        /// NameOf result.
        /// </summary>
        public static string First(Employee e)
        {
            try {
                string n = e.FirstName;
                if (!string.IsNullOrEmpty(n)) {
                    return n;
                }
            }
            catch { }
            return NameOf(e);
        }

        /// <summary>
        /// The employee type's enum name, or "worker" when reading it fails, which includes a null
        /// employee.
        /// </summary>
        public static string RoleOf(Employee e)
        {
            try {
                EEmployeeType t = e.EmployeeType;
                return t.ToString();
            }
            catch {
                return "worker";
            }
        }

        /// <summary>Each station a worker mans is run off this clock rather than polled every frame.</summary>
        public static void Update()
        {
            // The report is checked on every frame, before the tick gate, so it is sent within a
            // frame of its due time and doesn't wait for a worker tick.
            if ((Bought.Count > 0) && (Time.unscaledTime >= _reportAt)) {
                Report();
            }
            if (Time.unscaledTime < _next) {
                return;
            }
            // Ticks are counted in unscaled time, so the two-second pace doesn't change with the
            // game's time scale.
            _next = Time.unscaledTime + Tick;
            // While FortifyApi.IsGuest is true, no worker runs here.
            if (DP_PoppyLab.ElleFen.FortifyApi.IsGuest) {
                return;
            }
            foreach (LabStations.Station st in LabStations.All) {
                LabWorkers.Job jb = st == null ? null : st.Job;
                // Only stations that have a job with a worker key and a placed object are run.
                if (jb != null && st.P?.Go != null && !string.IsNullOrEmpty(jb.Worker)) {
                    try {
                        Run(st);
                    } catch (Exception e) {
                        // Each station's exception is caught on its own, so one failing station
                        // doesn't stop the others. The warning key includes the station id, so
                        // each station logs at most once per half hour.
                        Warn("run" + st.Spec.Id, $"a worker at the {st.Spec.Name} ({e.Message})");
                    }
                }
            }
        }

        /// <summary>The recipe the worker is set to, else the station's own.</summary>
        public static RecipeSpec RecipeOf(LabStations.Station st)
        {
            // Uses the job's recipe index when there is a job, otherwise the station's.
            // Out-of-range values are clamped: index 5 with three recipes gives index 2, and -1
            // gives 0. A station with no recipes returns null.
            RecipeSpec[] recs = st.Spec.Recipes;
            if (recs.Length == 0) {
                return null;
            }
            return recs[Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, recs.Length - 1)];
        }

        private static void Run(LabStations.Station st)
        {
            LabWorkers.Job job = st.Job;
            Property prop = PropertyOf(st);
            if (prop == null) {
                Say(st, "Workers only work at places you own.", true);
                return;
            }
            Employee worker = FindWorker(job.Worker);
            string who = (worker != null) ? First(worker) : "Your worker";
            // A non-null issue text stops the run. Clearing WalkFrom makes the 40-second walk
            // window start again once the worker can work.
            string issue = Issue(worker, prop, who);
            if (issue != null) {
                Say(st, issue, true);
                job.WalkFrom = -1f;
                return;
            }
            List<Shelf> shelves = Shelves(st);
            Shelf supply = Find(shelves, job.Supply);
            if (supply == null) {
                // Say sets this as the status but sends no notification for texts that start with
                // "Pick".
                Say(st, $"Pick the shelf {who} takes the supplies from.", true);
                return;
            }
            Shelf output = Find(shelves, job.Output);
            if (output == null) {
                // Finished goods go to the supply shelf when no output shelf is set or the chosen
                // one is gone.
                output = supply;
            }
            int recipe = Mathf.Clamp(job.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            RecipeSpec rec = RecipeOf(st);
            if (rec == null) {
                return;
            }
            if (job.Restock) {
                // Restocking happens before the counts below, so items bought on this tick already
                // count toward CanMake.
                Restock(st, rec, supply, prop);
            }
            // The three values decide the tick. unload is true when anything waits on the tray.
            // room is how many more batches fit in a queue of at most three, and it is 0 while the
            // queue still holds batches of a different recipe. can is how many batches the supply
            // shelf holds. Example: one queued batch of the same recipe and inputs for five
            // batches give room 2, can 5, and Math.Min(2, 5) = 2 batches loaded.
            bool unload = st.Tray.Count > 0;
            bool switching = st.Queue.Count > 0 && st.Recipe != recipe;
            int room = !switching ? 3 - st.Queue.Count : 0;
            int can = room > 0 ? CanMake(rec, supply.S) : 0;
            bool load = room > 0 && can > 0;
            // With nothing to do, ActedAt is reset so Heal's two-minute idle clock only runs while
            // there is work. The status says either that the worker keeps things going, or which
            // supplies are short for one batch.
            if (!unload && !load) {
                job.ActedAt = -1f;
                job.WalkFrom = -1f;
                if (st.Queue.Count > 0) {
                    string text = !switching
                        ? $"{who} keeps the {st.Spec.Name} going: {rec.Name}, supplies from the {supply.Name}."
                        : $"{who} lets the {st.Current?.Name} finish, then switches to {rec.Name}.";
                    Say(st, text, false);
                    return;
                }
                Say(st, $"{who} is waiting for supplies on the {supply.Name}: {Missing(rec, supply.S)}.", true);
                return;
            }
            // Heal runs only when there is work, so a worker who has been stuck for two minutes is
            // sent back and may get new shelves.
            Heal(st, job, worker, who);
            // AtStation may send a walk order. The run stops here until the worker arrives or the
            // give-up time passes.
            if (!AtStation(worker, st, job)) {
                Say(st, $"{who} is on the way to the {st.Spec.Name}.", false);
                return;
            }
            job.WalkFrom = -1f;
            try {
                worker.MarkIsWorking();
            }
            catch { }
            // The tray is unloaded before loading, so finished goods leave the station in the same
            // tick that new batches start.
            if (unload) {
                int put = Unload(st, output.S);
                if (put > 0) {
                    job.ActedAt = Time.unscaledTime;
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} put {put} on the {output.Name} from the {st.Spec.Name}.");
                }
                // Whatever didn't fit stays on the tray. This status text contains " is full:",
                // which Heal looks for so that a full shelf doesn't count as an idle worker.
                if (st.Tray.Count > 0) {
                    Say(st, $"The {output.Name} is full: {st.ReadyCount} waiting at the station.", true);
                }
            }
            if (load) {
                // Uses the clamped job recipe index, and never more batches than either the room
                // or the supplies allow.
                int n = LoadFrom(st, recipe, Math.Min(room, can), supply.S);
                if (n > 0) {
                    job.ActedAt = Time.unscaledTime;
                    Say(st, $"{who} loaded {n} batch{(n == 1 ? "" : "es")} of {rec.Name} from the {supply.Name}.", false);
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} loaded {n} batch(es) of {rec.Name} into the {st.Spec.Name} from the {supply.Name}.");
                }
            }
        }

        /// <summary>
        /// Restarts a worker's job when they haven't touched the station for two minutes: picks the
        /// shelves again if theirs are gone and sends them back to the station.
        /// </summary>
        private static void Heal(LabStations.Station st, LabWorkers.Job job, Employee e, string who)
        {
            float now = Time.unscaledTime;
            // ActedAt below zero means the idle clock isn't running, so this call only starts it.
            if (job.ActedAt < 0f) {
                job.ActedAt = now;
                return;
            }
            // Waiting on a full output shelf keeps the idle clock at zero, so the worker isn't
            // restarted for it.
            if (job.Status != null && job.Status.Contains(" is full:")) {
                job.ActedAt = now;
                return;
            }
            // A restart needs two minutes without action and at least two minutes since the last
            // restart.
            if (now - job.ActedAt < 120f || now - job.HealedAt < 120f) {
                return;
            }
            job.HealedAt = now;
            Kit.Log?.Msg($"{LabHost.Def.Title}: {who} hadn't touched the {st.Spec.Name} for {now - job.ActedAt:0} s (status: {job.Status}); restarting their job.");
            job.WalkFrom = -1f;
            // OrderAt at -100 makes the next AtStation send a walk order at once. Clearing Told
            // lets the next problem message notify again.
            job.OrderAt = -100f;
            job.Told = null;
            try {
                List<Shelf> shelves = Shelves(st);
                if (Find(shelves, job.Supply) == null) {
                    // The supply shelf is chosen again only when the saved one is gone. The first
                    // nearby storage whose name passes IsShelf is preferred, then the nearest
                    // storage, and the old key is kept when there are none.
                    Shelf pick = shelves.Find(x => IsShelf(x.Name));
                    job.Supply = pick != null ? pick.Key : shelves.Count > 0 ? shelves[0].Key : job.Supply;
                }
                // An output key that no longer matches a shelf is cleared, so finished goods go to
                // the supply shelf.
                if (!string.IsNullOrEmpty(job.Output) && Find(shelves, job.Output) == null) {
                    job.Output = "";
                }
            }
            catch { }
            try {
                if (e != null) {
                    e.SetDestination(Front(st, e.transform.position), true);
                }
            }
            catch { }
            job.ActedAt = now;
            // Saves the changed shelf keys.
            LabStations.Store(st);
        }

        /// <summary>
        /// The status is always set. A problem notifies once for each distinct text, until a
        /// non-problem status clears Told. Texts starting with "Pick" or "Workers only" change the
        /// status without a notification.
        /// </summary>
        private static void Say(LabStations.Station st, string text, bool problem)
        {
            LabWorkers.Job job = st.Job;
            job.Status = text;
            job.Problem = problem;
            if (!problem) {
                job.Told = null;
                return;
            }
            if (job.Told == text) {
                return;
            }
            job.Told = text;
            job.ToldAt = Time.unscaledTime;
            if (!text.StartsWith("Pick", StringComparison.Ordinal) && !text.StartsWith("Workers only", StringComparison.Ordinal)) {
                try {
                    FortifyApi.Notify(LabHost.Def.Title, st.Spec.Name + ": " + text);
                }
                catch { }
            }
        }

        /// <summary>Whether the worker is at the station; if not, sends them there every few seconds.</summary>
        private static bool AtStation(Employee e, LabStations.Station st, LabWorkers.Job j)
        {
            // When LabHost.WorkersWalk is off, the worker counts as present and works from
            // wherever they are.
            if (!LabHost.WorkersWalk) {
                return true;
            }
            try {
                // A worker with other work in progress counts as present, so Run goes on without
                // sending them.
                if (e.IsAnyWorkInProgress()) {
                    return true;
                }
            }
            catch { }
            Vector3 pos;
            try {
                pos = e.transform.position;
            }
            catch {
                return true;
            }
            Vector3 front = Front(st, pos);
            // Arrival means within 2.2 units of the target spot horizontally (measured at the
            // target's height) and within 2.5 units vertically.
            if (Vector3.Distance(new Vector3(pos.x, front.y, pos.z), front) < 2.2f && Mathf.Abs(pos.y - front.y) < 2.5f) {
                return true;
            }
            // The walk window is counted in Time.time, which follows the game's time scale.
            float now = Time.time;
            if (j.WalkFrom < 0f) {
                j.WalkFrom = now;
                j.OrderAt = -100f;
            }
            // After WalkGiveUp (40) seconds of walking, the station is worked wherever the worker
            // is.
            if (now - j.WalkFrom > WalkGiveUp) {
                if (FortifyApi.DevKeys) {
                    Kit.Log?.Msg($"Dev: {First(e)} didn't reach the {st.Spec.Name} in {WalkGiveUp:0} s ({Vector3.Distance(pos, front):0.0} m away); working it anyway.");
                }
                return true;
            }
            // The walk order is repeated at most once every 6 seconds while the worker is on the
            // way.
            if (now - j.OrderAt > 6f) {
                j.OrderAt = now;
                try {
                    e.SetDestination(front, false);
                }
                catch (Exception ex) {
                    Kit.Log?.Msg(LabHost.Def.Title + ": a worker can't be sent over (" + ex.Message + ").");
                    // If the order can't be given, the worker works in place rather than waiting
                    // forever.
                    return true;
                }
                if (FortifyApi.DevKeys) {
                    Kit.Log?.Msg($"Dev: sent {First(e)} to the {st.Spec.Name} ({Vector3.Distance(pos, front):0.0} m away).");
                }
            }
            return false;
        }

        /// <summary>The spot beside the station, on whichever of its four sides is nearest.</summary>
        private static Vector3 Front(LabStations.Station st, Vector3 from)
        {
            // There are four candidate spots, 0.65 units beyond each face of the station's box:
            // half the box depth along forward and back, half the width along right and left. The
            // one nearest to the given point by squared distance wins. Example: with box.z = 2,
            // the front spot lies 1.65 units ahead of the centre.
            Transform t = st.P.Go.transform;
            Vector3 box = st.Spec.Box;
            Vector3[] sides = {
                t.position + t.forward * (box.z * 0.5f + 0.65f),
                t.position - t.forward * (box.z * 0.5f + 0.65f),
                t.position + t.right * (box.x * 0.5f + 0.65f),
                t.position - t.right * (box.x * 0.5f + 0.65f),
            };
            Vector3 best = sides[0];
            float bestD = float.MaxValue;
            foreach (Vector3 v in sides) {
                float d = (v - from).sqrMagnitude;
                if (d < bestD) {
                    bestD = d;
                    best = v;
                }
            }
            return best;
        }

        /// <summary>
        /// Copies the storage's slots into a managed list, skipping nulls. A null storage, or an
        /// exception, gives what was copied so far.
        /// </summary>
        private static List<ItemSlot> SlotsOf(StorageEntity s)
        {
            var list = new List<ItemSlot>();
            try {
                Il2CppSystem.Collections.Generic.List<ItemSlot> l = s != null ? s.ItemSlots : null;
                for (int i = 0; (l != null) && (i < l.Count); i++) {
                    if (l[i] != null) {
                        list.Add(l[i]);
                    }
                }
            }
            catch { }
            return list;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>How much of an input the slots hold, counting product in units.</summary>
        public static int HaveIn(InputSpec i, List<ItemSlot> slots)
        {
            // Inputs with an item ID count every slot whose item ID matches, ignoring case, by
            // slot quantity. Product inputs count matching product in units, quantity times
            // LabInv.Per. Example: two items with Per 5 count as 10.
            int n = 0;
            foreach (ItemSlot slot in slots) {
                ItemInstance it = slot.ItemInstance;
                if (it == null) {
                    continue;
                }
                if (i.Item != null) {
                    if (Same(it.ID, i.Item)) {
                        n += slot.Quantity;
                    }
                }
                else {
                    ProductItemInstance p = it.TryCast<ProductItemInstance>();
                    if (LabInv.Matches(i, p)) {
                        n += p.Quantity * LabInv.Per(p);
                    }
                }
            }
            return n;
        }

        /// <summary>How many batches of the recipe the storage holds supplies for.</summary>
        public static int CanMake(RecipeSpec r, StorageEntity s)
        {
            // A null recipe, or one with no inputs, can make 0 batches.
            if (r == null || r.Inputs.Length == 0) {
                return 0;
            }
            List<ItemSlot> slots = SlotsOf(s);
            // The answer is the smallest have/qty over all inputs, capped at 99, and a Qty below 1
            // is treated as 1. Example: needing 2 of A (7 held) and 1 of B (2 held) gives min(3,
            // 2) = 2 batches.
            int n = 99;
            foreach (InputSpec i in r.Inputs) {
                n = Math.Min(n, HaveIn(i, slots) / Math.Max(1, i.Qty));
            }
            return n;
        }

        private static string Missing(RecipeSpec r, StorageEntity s)
        {
            List<ItemSlot> slots = SlotsOf(s);
            var missing = new List<string>();
            foreach (InputSpec i in r.Inputs) {
                int have = HaveIn(i, slots);
                // Lists the shortfall for a single batch, or "nothing" when every input is
                // covered.
                if (have < i.Qty) {
                    missing.Add($"{i.Qty - have} more {LabInv.NameOf(i)}");
                }
            }
            return missing.Count > 0 ? string.Join(", ", missing) : "nothing";
        }

        /// <summary>
        /// Takes n of an input from the storage. Product is taken from the smallest packs first; a
        /// pack that holds more than is needed is opened, the rest goes back as loose product and
        /// the packaging is put back where there's room. Adds the quality of what was used to the sums.
        /// </summary>
        private static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
        {
            List<ItemSlot> slots = SlotsOf(s);
            // Checks the total first, so a shortfall returns false before any slot is touched.
            if (HaveIn(i, slots) < n) {
                return false;
            }
            if (i.Item != null) {
                // Plain items are taken from the slots in order until the need is met.
                int need = n;
                foreach (ItemSlot slot in slots) {
                    if (need <= 0) {
                        break;
                    }
                    ItemInstance it = slot.ItemInstance;
                    if (it != null && Same(it.ID, i.Item)) {
                        int take = Math.Min(slot.Quantity, need);
                        slot.ChangeQuantity(-take, false);
                        need -= take;
                    }
                }
                return need <= 0;
            }
            var found = new List<(ItemSlot Slot, ProductItemInstance Item, int Per)>();
            foreach (ItemSlot slot in slots) {
                ProductItemInstance p = slot.ItemInstance?.TryCast<ProductItemInstance>();
                if (LabInv.Matches(i, p)) {
                    found.Add((slot, p, LabInv.Per(p)));
                }
            }
            // Items with the fewest units each come first, so large packs are opened only when
            // smaller ones don't cover the need.
            found.Sort((a, b) => a.Per.CompareTo(b.Per));
            var cuts = new List<Cut>();
            int left = n;
            foreach (var f in found) {
                if (left <= 0) {
                    break;
                }
                // items is ceil(left/Per), capped by what the slot holds. Example: with 3 units
                // left and Per 5, one item is taken: units 5, used 3, and rest 2 is returned as
                // loose product.
                int items = Math.Min(f.Item.Quantity, (left + f.Per - 1) / f.Per);
                if (items <= 0) {
                    continue;
                }
                int units = items * f.Per;
                int used = Math.Min(units, left);
                int rest = units - used;
                ProductDefinition def = f.Item.Definition?.TryCast<ProductDefinition>();
                // A leftover needs a product definition to be rebuilt, and room on the storage for
                // it. The room check is skipped when the cut empties the whole slot. Otherwise the
                // slot is passed over.
                if (rest > 0) {
                    if (def == null) {
                        continue;
                    }
                    bool wholeSlot = f.Slot.Quantity == items;
                    int fits = 0;
                    try {
                        fits = s.HowManyCanFit(new ProductItemInstance(def, rest, f.Item.Quality, null));
                    }
                    catch { }
                    if (!wholeSlot && fits < rest) {
                        continue;
                    }
                }
                cuts.Add(new Cut {
                    Slot = f.Slot,
                    Items = items,
                    Used = used,
                    Left = rest,
                    Def = def,
                    Q = (int)f.Item.Quality,
                    Pack = f.Item.AppliedPackaging,
                });
                left -= used;
            }
            // The cuts are planned before anything is removed, so returning false here leaves the
            // storage unchanged.
            if (left > 0) {
                return false;
            }
            // Now the cuts are applied. Quality is summed per unit actually used, so the caller
            // can work out a unit-weighted average.
            foreach (Cut c in cuts) {
                c.Slot.ChangeQuantity(-c.Items, false);
                qsum += c.Q * c.Used;
                qn += c.Used;
                if (c.Left > 0 && c.Def != null) {
                    try {
                        Schedule2.StoragePut.Put(s, new ProductItemInstance(c.Def, c.Left, (EQuality)c.Q, null));
                    }
                    catch { }
                }
                if (c.Pack != null) {
                    try {
                        // One packaging item per opened item goes back, and only when all of them
                        // fit.
                        ItemInstance pack = c.Pack.GetDefaultInstance(c.Items);
                        if (pack != null && s.CanItemFit(pack, c.Items)) {
                            Schedule2.StoragePut.Put(s, pack);
                        }
                    }
                    catch { }
                }
            }
            return true;
        }

        /// <summary>Loads up to n batches of the recipe from the storage into the station's queue.</summary>
        private static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
        {
            // An out-of-range recipe index loads nothing, and so does a queue that still holds
            // batches of a different recipe.
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) {
                return 0;
            }
            if (st.Queue.Count > 0 && st.Recipe != recipe) {
                return 0;
            }
            RecipeSpec rec = st.Spec.Recipes[recipe];
            int loaded = 0;
            for (int b = 0; b < n; b++) {
                if (CanMake(rec, s) < 1) {
                    break;
                }
                int qsum = 0;
                int qn = 0;
                bool ok = true;
                // The shelf as it was, put back when a later input can't be taken, so the earlier ones aren't lost.
                var before = new List<(ItemSlot slot, ItemInstance item)>();
                foreach (ItemSlot slot in SlotsOf(s)) {
                    // A copy of each slot's item, or null for an empty slot, is kept so the slot
                    // can be restored.
                    before.Add((slot, slot.ItemInstance?.GetCopy(-1)));
                }
                foreach (InputSpec i in rec.Inputs) {
                    if (!TakeFrom(i, i.Qty, ref qsum, ref qn, s)) {
                        ok = false;
                        break;
                    }
                }
                if (!ok) {
                    // Restores every slot to its saved copy, or empties it, undoing what the
                    // earlier inputs took for this batch. Loading then stops.
                    foreach (var (slot, item) in before) {
                        try {
                            if (item != null) {
                                slot.SetStoredItem(item, false);
                            } else {
                                slot.ClearStoredInstance(false);
                            }
                        }
                        catch { }
                    }
                    Warn("take" + st.Spec.Id, "a worker couldn't take everything for a batch of " + rec.Name);
                    break;
                }
                // Batch quality is the unit-weighted average quality of the product used, rounded,
                // plus rec.Boost, and clamped to 0..4. With no product inputs it is rec.Quality.
                // Example: 3 units at quality 2 and 1 at 4 give 10/4 = 2.5. RoundToInt gives 2,
                // and a boost of 1 makes 3.
                int quality = qn > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)qsum / qn) + rec.Boost, 0, 4) : rec.Quality;
                st.Recipe = recipe;
                // The start time is set only when the queue was empty or the start was unset, so
                // adding batches doesn't restart the one in progress.
                if (st.Queue.Count == 0 || st.Start < 0d) {
                    st.Start = LabStations.Now;
                }
                st.Queue.Add(quality);
                loaded++;
            }
            // The station is saved, shown and played as a sound once per load, not once per batch.
            if (loaded > 0) {
                LabStations.Store(st);
                LabStations.Show(st);
                LabHost.Sound(st.P, true);
            }
            return loaded;
        }

        /// <summary>Moves what's waiting on the station's tray into the storage, as far as it fits.</summary>
        private static int Unload(LabStations.Station st, StorageEntity s)
        {
            int moved = 0;
            // Each tray entry is looked up by item ID, and entries whose definition can't be found
            // are skipped.
            foreach (LabStations.Ready r in st.Tray) {
                ItemDefinition def = null;
                try {
                    def = Il2CppScheduleOne.Registry.GetItem(r.Id);
                }
                catch { }
                if (def == null) {
                    continue;
                }
                ProductDefinition pd = def.TryCast<ProductDefinition>();
                // Moves one stack at a time. The guard caps each entry at 64 rounds.
                int stack = Math.Max(1, def.StackLimit);
                int guard = 0;
                while (r.N > 0 && guard++ < 64) {
                    int q = Math.Min(stack, r.N);
                    ItemInstance it = Make(def, pd, r.Q, q);
                    int fits = 0;
                    try {
                        fits = s.HowManyCanFit(it);
                    }
                    catch { }
                    if (fits <= 0) {
                        break;
                    }
                    // When less than a stack fits, the instance is rebuilt at the size that fits.
                    if (fits < q) {
                        q = fits;
                        it = Make(def, pd, r.Q, q);
                    }
                    if (it == null) {
                        break;
                    }
                    int put = Schedule2.StoragePut.Put(s, it);
                    r.N -= put;
                    moved += put;
                    // A put smaller than asked ends this entry, since the storage took less than
                    // it reported.
                    if (put < q) {
                        break;
                    }
                }
            }
            // Emptied entries are dropped. Partly moved ones stay with their remaining N.
            st.Tray.RemoveAll(x => x.N <= 0);
            if (moved > 0) {
                LabStations.Store(st);
                LabStations.Show(st);
            }
            return moved;
        }

        private static ItemInstance Make(ItemDefinition def, ProductDefinition pd, int quality, int q)
        {
            try {
                if (pd != null) {
                    // Product gets the given quality; a negative quality becomes 2, and the result
                    // is clamped to 0..4. Other items use the default instance. An exception gives
                    // null, which the callers stop on.
                    return new ProductItemInstance(pd, q, (EQuality)Mathf.Clamp(quality < 0 ? 2 : quality, 0, 4), null);
                }
                return def.GetDefaultInstance(q);
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Tops up the bought ingredients on the supply shelf when it holds less than three batches'
        /// worth, up to six batches' worth, as far as the shelf and the bank allow, and pays for them.
        /// </summary>
        private static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Property prop)
        {
            // Only inputs with a plain item ID are bought. Product inputs are skipped.
            foreach (InputSpec input in r.Inputs) {
                if (input.Item == null) {
                    continue;
                }
                ItemDef def = LabHost.Def.Item(input.Item);
                if (def == null) {
                    continue;
                }
                string key = supply.Key + "|" + input.Item;
                float at;
                // A shelf and item pair restocked less than ShelfRange (30) seconds ago is
                // skipped, so one shortage isn't paid for twice.
                if (RestockedAt.TryGetValue(key, out at) && Time.unscaledTime - at < ShelfRange) {
                    continue;
                }
                int have = HaveIn(input, SlotsOf(supply.S));
                // Restocking starts below three batches' worth.
                if (have >= input.Qty * 3) {
                    continue;
                }
                ItemDefinition item = null;
                try {
                    item = Il2CppScheduleOne.Registry.GetItem(input.Item);
                }
                catch { }
                if (item == null) {
                    continue;
                }
                // The target is six batches' worth minus what is held. Example: Qty 2 and 1 held
                // give 12 - 1 = 11. This is then cut to the room on the shelf and to what the bank
                // can pay for.
                int want = input.Qty * 3 * 2 - have;
                int fits = 0;
                try {
                    // Room is checked with a one-unit instance of the item.
                    fits = supply.S.HowManyCanFit(item.GetDefaultInstance(1));
                }
                catch { }
                want = Math.Min(want, fits);
                if (want <= 0) {
                    Warn("full" + supply.Key + input.Item, "no room on the " + supply.Name + " to restock " + item.Name, true);
                    continue;
                }
                float price = Mathf.Max(0f, def.Price * (Kit.PriceMultiplier?.Invoke() ?? 1f));
                float bank = 0f;
                try {
                    bank = S1API.Money.Money.GetOnlineBalance();
                }
                catch { }
                // With price 8 and a balance of 50, 11 units would cost 88, so the amount drops to
                // (int)(50/8) = 6. Free items skip this check.
                if (price > 0f && bank < price * want) {
                    want = (int)(bank / price);
                }
                if (want <= 0) {
                    Warn("bank" + input.Item, "not enough in the bank to restock " + item.Name + " for the " + st.Spec.Name, true);
                    continue;
                }
                int left = want;
                int stack = Math.Max(1, item.StackLimit);
                int put = 0;
                // The units are put on the shelf in stack-sized pieces.
                while (left > 0) {
                    int q = Math.Min(stack, left);
                    ItemInstance it = item.GetDefaultInstance(q);
                    if (it == null) {
                        break;
                    }
                    Schedule2.StoragePut.Put(supply.S, it);
                    left -= q;
                    put += q;
                }
                if (put <= 0) {
                    continue;
                }
                // The cooldown starts only when something was put.
                RestockedAt[key] = Time.unscaledTime;
                if (price > 0f) {
                    try {
                        S1API.Money.Money.CreateOnlineTransaction("Restock: " + item.Name, -price, put, LabHost.Def.Title + " at " + prop?.PropertyName);
                    }
                    catch (Exception e) {
                        Kit.Log?.Warning(LabHost.Def.Title + ": restock payment (" + e.Message + ").");
                    }
                }
                // Purchases collect under the item name for one report. The report is due 20
                // seconds after the first purchase, and later purchases don't push that time back.
                int had;
                Bought.TryGetValue(item.Name, out had);
                Bought[item.Name] = had + put;
                _boughtCost += price * put;
                if (_reportAt < Time.unscaledTime) {
                    _reportAt = Time.unscaledTime + 20f;
                }
                Kit.Log?.Msg($"{LabHost.Def.Title}: restocked {put}x {item.Name} on the {supply.Name} (${price * put:N0}).");
            }
        }

        /// <summary>
        /// Sends one notification listing every item bought and the total cost, then clears the
        /// tally. Setting _reportAt 60 seconds ahead makes purchases in that time wait for it, so
        /// reports come at least a minute apart.
        /// </summary>
        private static void Report()
        {
            var lines = new List<string>();
            foreach (KeyValuePair<string, int> kv in Bought) {
                lines.Add($"{kv.Value}x {kv.Key}");
            }
            string joined = string.Join(", ", lines);
            try {
                FortifyApi.Notify("Workers restocked", $"{joined}: ${_boughtCost:N0} from the bank.");
            }
            catch { }
            Bought.Clear();
            _boughtCost = 0f;
            _reportAt = Time.unscaledTime + 60f;
        }

        /// <summary>Logs a problem at most once every half hour per key, and tells the player when asked to.</summary>
        private static void Warn(string key, string text, bool tell = false)
        {
            // The key suppresses repeats for 1800 seconds (half an hour). The log line and the
            // optional notification are suppressed together.
            float until;
            if (Warned.TryGetValue(key, out until) && Time.unscaledTime < until) {
                return;
            }
            Warned[key] = Time.unscaledTime + 1800f;
            Kit.Log?.Msg(LabHost.Def.Title + ": " + text + ".");
            if (tell) {
                try {
                    // Capitalises the first letter for the notification, so text must not be
                    // empty.
                    FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text.Substring(1) + ".");
                }
                catch { }
            }
        }

        /// <summary>
        /// Fallback shelf key built from the position, one decimal per axis.
        /// </summary>
        private static string Pos(Vector3 p)
        {
            return $"p{p.x:0.0}_{p.y:0.0}_{p.z:0.0}";
        }

        /// <summary>Dev: puts six batches' worth of every input on the worker's supply shelf.</summary>
        public static void DevStock(LabStations.Station st)
        {
            // Needs a job and a supply shelf that still exists. Otherwise it only logs a hint.
            LabWorkers.Job job = st != null ? st.Job : null;
            Shelf supply = job == null ? null : Find(Shelves(st), job.Supply);
            if (supply == null) {
                Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first.");
                return;
            }
            RecipeSpec rec = RecipeOf(st);
            if (rec == null) {
                return;
            }
            foreach (InputSpec input in rec.Inputs) {
                // Six batches' worth of each input, like Restock's target.
                int want = input.Qty * 3 * 2;
                string id = input.Item;
                if (id == null) {
                    // Product inputs use the named product's item ID. Type inputs use any item of
                    // the input's type, or of the definition's default type.
                    if (input.Product != null) {
                        id = LabHost.Def.Product(input.Product)?.Id;
                    }
                    else {
                        id = LabInv.AnyOfTypeId(input.Type ?? LabHost.Def.InputType);
                    }
                }
                ItemDefinition def = null;
                try {
                    def = Il2CppScheduleOne.Registry.GetItem(id);
                }
                catch { }
                if (def == null) {
                    continue;
                }
                ProductDefinition pd = def.TryCast<ProductDefinition>();
                int stack = Math.Max(1, def.StackLimit);
                int left = want;
                while (left > 0) {
                    int q = Math.Min(stack, left);
                    // Products are made at quality 3. Stocking stops for an input at the first
                    // stack that doesn't fit, and the log reports how many were placed.
                    ItemInstance it = Make(def, pd, 3, q);
                    if (it == null || !supply.S.CanItemFit(it, q)) {
                        break;
                    }
                    Schedule2.StoragePut.Put(supply.S, it);
                    left -= q;
                }
                Kit.Log?.Msg($"Dev stock: {want - left}x {def.Name} on the {supply.Name}.");
            }
            // Makes the workers run on the next Update.
            _next = 0f;
        }

        /// <summary>Moves the station on to the next employee of its property, or to none after the last.</summary>
        public static string NextWorker(LabStations.Station st, int selectedRecipe)
        {
            Property prop = PropertyOf(st);
            if (prop == null) {
                return "Workers only work at places you own. Put the station down at one of yours.";
            }
            List<Employee> staff = Staff(prop);
            if (staff.Count == 0) {
                return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";
            }
            LabWorkers.Job job = st.Job;
            if (job == null) {
                // A station without a job gets one, starting with the recipe selected in the UI.
                job = new LabWorkers.Job { Recipe = selectedRecipe };
                st.Job = job;
            }
            int at = -1;
            // at is the current worker's index in the staff list, or -1, so the cycle starts at
            // the first employee.
            for (int i = 0; i < staff.Count; i++) {
                if (Id(staff[i]) == job.Worker) {
                    at = i;
                }
            }
            int next = at + 1;
            // Stepping past the last employee leaves the station without a worker, so the cycle
            // goes through every employee and then none.
            if (next >= staff.Count) {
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
            // A new worker gets a supply shelf when none is set or the saved one is gone.
            // Shelf-like names are preferred, then the nearest storage, else none.
            if (string.IsNullOrEmpty(job.Supply) || Find(Shelves(st), job.Supply) == null) {
                List<Shelf> shelves = Shelves(st);
                Shelf pick = shelves.Find(x => IsShelf(x.Name));
                job.Supply = pick != null ? pick.Key : shelves.Count > 0 ? shelves[0].Key : "";
            }
            job.Status = "";
            _next = 0f;
            LabStations.Store(st);
            return $"{NameOf(e)} ({RoleOf(e)}) runs the {st.Spec.Name} now.";
        }

        /// <summary>Moves the supply or output shelf on to the next one near the station.</summary>
        public static string NextShelf(LabStations.Station st, bool output)
        {
            List<Shelf> shelves = Shelves(st);
            if (shelves.Count == 0) {
                return "No shelves near this station. Put a storage rack within 30 m of it.";
            }
            LabWorkers.Job job = st.Job;
            if (job == null) {
                // A new job created here starts with the station's recipe, or recipe 0 when that
                // is negative.
                job = new LabWorkers.Job { Recipe = Math.Max(0, st.Recipe) };
                st.Job = job;
            }
            string cur = output ? job.Output : job.Supply;
            int at = -1;
            for (int i = 0; i < shelves.Count; i++) {
                if (shelves[i].Key == cur) {
                    at = i;
                }
            }
            int next = at + 1;
            // The output cycle includes a "none" step after the last shelf, which sends goods to
            // the supply shelf. The supply cycle wraps back to the nearest shelf.
            if (output) {
                if (next >= shelves.Count) {
                    job.Output = "";
                    LabStations.Store(st);
                    return "What's made goes on the supply shelf.";
                }
                job.Output = shelves[next].Key;
            }
            else {
                if (next >= shelves.Count) {
                    next = 0;
                }
                job.Supply = shelves[next].Key;
            }
            _next = 0f;
            LabStations.Store(st);
            Shelf sh = shelves[next];
            if (output) {
                return $"What's made goes on the {sh.Name} ({sh.Dist:0} m away).";
            }
            return $"Supplies come from the {sh.Name} ({sh.Dist:0} m away).";
        }

        /// <summary>
        /// "gone" means the key no longer matches any employee of an owned property.
        /// </summary>
        public static string WorkerLabel(LabStations.Station st)
        {
            LabWorkers.Job job = st.Job;
            if (job == null || string.IsNullOrEmpty(job.Worker)) {
                return "Worker: none";
            }
            Employee e = FindWorker(job.Worker);
            if (e == null) {
                return "Worker: gone (pick another)";
            }
            return $"Worker: {NameOf(e)} ({RoleOf(e)})";
        }

        public static string ShelfLabel(LabStations.Station st, bool output)
        {
            LabWorkers.Job job = st.Job;
            // An empty output key means the supply shelf. An empty supply key means none has been
            // chosen. A key without a matching shelf is shown as gone.
            string key = job == null ? "" : output ? job.Output : job.Supply;
            if (output && string.IsNullOrEmpty(key)) {
                return "Goes to: the supply shelf";
            }
            if (string.IsNullOrEmpty(key)) {
                return "Supplies from: pick a shelf";
            }
            Shelf sh = Find(Shelves(st), key);
            string where = sh != null ? $"{sh.Name} ({sh.Dist:0} m)" : "a shelf that's gone";
            return output ? "Goes to: " + where : "Supplies from: " + where;
        }

        /// <summary>A station's worker, shelves and what the worker is doing.</summary>
        internal sealed class Job
        {
            public int Recipe;
            public bool Problem;
            public string Told;
            public string Worker = "";
            public string Supply = "";
            public string Output = "";
            public bool Restock = true;
            public string Status = "";
            /// <summary>
            /// -1 means no walk is being timed. AtStation starts the window on its first call.
            /// </summary>
            public float WalkFrom = -1f;
            /// <summary>
            /// -100 makes the first AtStation call send a walk order at once.
            /// </summary>
            public float OrderAt = -100f;
            public float ToldAt = -10000f;
            /// <summary>
            /// -1 means Heal's idle clock isn't running.
            /// </summary>
            public float ActedAt = -1f;
            /// <summary>
            /// Starts far in the past, so the first restart isn't held back by the two-minute gap.
            /// </summary>
            public float HealedAt = -1000f;
        }

        /// <summary>A storage near a station.</summary>
        internal sealed class Shelf
        {
            /// <summary>
            /// The buildable's GUID (or its position key), with "#index" added when it has several
            /// storages.
            /// </summary>
            public string Key;
            public string Name;
            public StorageEntity S;
            /// <summary>
            /// Distance from the station when the list was built, used for sorting and shown in the
            /// shelf text.
            /// </summary>
            public float Dist;
        }

        /// <summary>What is taken from one slot for a batch.</summary>
        private sealed class Cut
        {
            public ItemSlot Slot;
            /// <summary>
            /// Items is the whole items removed from the slot. Used is the units going into the
            /// batch. Left is the units returned as loose product, always Items times Per minus
            /// Used.
            /// </summary>
            public int Items;
            public int Used;
            public int Left;
            public ProductDefinition Def;
            /// <summary>
            /// The quality of the items taken, weighted by Used when the batch quality is worked
            /// out.
            /// </summary>
            public int Q;
            /// <summary>
            /// The packaging on the items taken, returned to the storage when it fits.
            /// </summary>
            public PackagingDefinition Pack;
        }
    }
}
