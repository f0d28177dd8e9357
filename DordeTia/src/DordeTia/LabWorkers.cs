/*
 * Runs hired staff at production stations on a two-second tick. For each station with a worker
 * assigned, it checks the property and the worker, finds nearby storage and can buy missing item
 * inputs from the bank. It then walks the worker over, moves finished batches from the station's
 * tray onto the output shelf and keeps up to three batches queued from the supply shelf. Each
 * station's settings live in a Job, saved as a short semicolon-separated string and changed
 * through the UI stepping methods near the end. Restock purchases are pooled into one notification
 * at most once a minute, and repeated complaints are held back per message group or per warning
 * key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ElleFen;
using ZenroLix;
using Schedule2;

namespace DordeTia
{
    // A worker takes what a station's recipe needs off a shelf, loads the batches, lifts the
    // finished ones out onto a shelf, then loads again. They walk over to the station first.
    // The bank covers what the worker buys when a shelf runs low, so a place never stalls.

    internal static partial class LabWorkers
    {
        // Restock an input when the supply shelf holds less than this many batches' worth of it.
        public const int KeepLoaded = 3;

        internal static bool DevOnShift;

        // How far a shelf may be from its station, and how often the jobs get looked at.
        private const float ShelfRange = 30f;
        private const float Tick = 2f;

        // A worker walks over to the station before it acts on it. Walking stops at 2.2 m and they
        // give up and work anyway after 40 s (somewhere they can't get to).
        private const float WalkGiveUp = 40f;

        /// <summary>
        /// Unscaled time at which Update next looks at the stations; setting it to 0 makes the next
        /// Update run the jobs at once.
        /// </summary>
        private static float _next;

        // What the worker bought this round, keyed by item name. Said in one message now and then,
        // never one per case.
        private static readonly Dictionary<string, int> Bought = new Dictionary<string, int>();
        /// <summary>
        /// Unscaled time at which the pooled purchase report is due; only read while Bought holds
        /// something.
        /// </summary>
        private static float _reportAt;
        /// <summary>
        /// Money spent on the purchases in Bought, in the same units as the bank balance, cleared
        /// with each report.
        /// </summary>
        private static float _boughtCost;

        // Restocked from this shelf already, and when, so one shortfall doesn't order again
        // every tick. Keyed by "supply|item".
        private static readonly Dictionary<string, float> RestockedAt = new Dictionary<string, float>();
        // The failure messages said, and when they may be said again.
        private static readonly Dictionary<string, float> Warned = new Dictionary<string, float>();

        /// <summary>
        /// Forgets pooled purchases, warning cool-offs and restock cool-offs, and makes the next
        /// Update run the jobs immediately.
        /// </summary>
        public static void Reset()
        {
            Bought.Clear();
            _boughtCost = 0;
            Warned.Clear();
            RestockedAt.Clear();
            // Zero is always in the past, so the next Update does a full pass.
            _next = 0;
        }

        // ----- what sits on a station ---------------------------------------------------------

        internal sealed class Job
        {
            // Worker, Supply, Output, Restock and Recipe are written into save data.
            public int Recipe;                // index of the recipe they make
            public bool Problem;              // last status was a worker's complaint (red when shown)
            public string Told;               // what we last said, so it isn't said twice in a row
            public string Worker = "";    // person on this station; "" = nobody
            public string Supply = "";    // shelf they take from
            public string Output = "";    // shelf they put finished batches on; "" = the supply shelf
            public bool Restock = true;     // top the supply shelf up if a shelf is light
            /// <summary>
            /// Heal reads this text and treats a status containing " is full:" as waiting on the
            /// player rather than hung.
            /// </summary>
            public string Status = "";
            public float WalkFrom = -1;         // when they started walking here; <0 = not walking
            public float OrderAt = -100f;       // last time the destination was set
            public float ToldAt = -10000;       // when that last complaint hit the player
            public float ActedAt = -1;       // last time this job did something
            /// <summary>
            /// Starts far in the past so the first heal is never held back by the two-minute
            /// spacing.
            /// </summary>
            public float HealedAt = -1000;       // last time it was reorganised
        }

        // A place a worker can pull from or put batches in: a storage container near the station.
        internal sealed class Shelf
        {
            /// <summary>
            /// Either the buildable's GUID or a position string, with "#index" added when one
            /// buildable holds several storages.
            /// </summary>
            public string Key;              // stable across reloads: where it sits, not what it shows
            public string Name;             // what the player reads it as
            public StorageEntity S;
            public float Dist;                 // how far from the station, for the picker
        }

        // One slot's share of a batch: the items taken out of it, the units used and the units left over.
        private sealed class Cut
        {
            /// <summary>
            /// The cut runs in two passes: TakeFrom first fills these in for every slot it plans to
            /// use, then applies them only when the whole amount is covered.
            /// </summary>
            public ItemSlot Slot;
            /// <summary>
            /// Whole items (packs or singles) removed from the slot.
            /// </summary>
            public int Items;
            /// <summary>
            /// Units that go into the batch; Items times units per item, minus Left.
            /// </summary>
            public int Used;
            /// <summary>
            /// Units from the last opened pack that are put back on the shelf loose.
            /// </summary>
            public int Left;
            public ProductDefinition Def;
            /// <summary>
            /// The product's quality as an int, used both for the quality average and for the
            /// leftover units.
            /// </summary>
            public int Q;
            /// <summary>
            /// The packaging the taken items carried; empty packs of this type are put back when
            /// they fit.
            /// </summary>
            public PackagingDefinition Pack;
        }

        // A save only carries what somebody bothered to write down for it, so a job built before a
        // field existed comes back with that field blank or zero. Fill it in rather than crash.
        public static string Write(Job j)
        {
            // A job with neither a worker nor a supply shelf saves as an empty string, which Read
            // turns back into null.
            if (j == null || (string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply))) return "";
            // Field order is w;worker;supply;output;restock;recipe. Restock is written as the
            // bool's text, "True" or "False".
            return "w;" + Clean(j.Worker) + ";" + Clean(j.Supply) + ";" + Clean(j.Output)
                 + ";" + j.Restock + ";" + j.Recipe;
        }

        public static Job Read(string s)
        {
            // Anything without the "w;" marker is not a job string.
            if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal)) return null;
            var f = s.Split(';');
            // At least the marker and four fields are needed; a string without the recipe field is
            // still accepted.
            if (f.Length < 5) return null;
            // Restock is on unless the field is "0" or "False" in any case, so an unrecognised
            // value keeps restocking enabled.
            var j = new Job { Worker = f[1], Supply = f[2], Output = f[3], Restock = f[4] != "0" && !string.Equals(f[4], "False", StringComparison.OrdinalIgnoreCase) };
            // A missing or unparsable recipe field leaves Recipe at 0, the first recipe.
            if (f.Length > 5) int.TryParse(f[5], out j.Recipe);
            return j;
        }

        /// <summary>
        /// Removes ';' because it separates the saved fields, and '|' as well; null becomes "".
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace(";", "").Replace("|", "");

        // The property a station is sitting on, or null (not on one of yours).
        public static Property PropertyOf(LabStations.Station st)
        {
            if (st?.P?.Go == null) return null;
            // Looks for an owned property within 12 units of the station's position; the lookup
            // itself is in Placement.
            return Placement.PropertyAt(st.P.Go.transform.position, 12f);
        }

        // Storage entities close to a station, nearest first. A rack, a shelf, a safe: anything
        // that holds boxes, batches or packets.
        public static List<Shelf> Shelves(LabStations.Station st)
        {
            // The list is empty when the station isn't on an owned property, so callers can always
            // take a Count.
            var list = new List<Shelf>();
            var prop = PropertyOf(st);
            if (prop == null) return list;
            var at = st.P.Go.transform.position;
            try
            {
                // Every buildable on the property is checked, not only ones that look like
                // shelves; storage is found by its StorageEntity components.
                var all = prop.BuildableItems;
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    var b = all[i];
                    if (b == null) continue;
                    // Reading IsDestroyed can throw on a half-removed object; a throw counts as
                    // alive and the next steps decide.
                    bool dead = false; try { dead = b.IsDestroyed; } catch { }
                    if (dead) continue;
                    // The true argument includes inactive children, so storage on a disabled part
                    // of a buildable is still listed.
                    var children = b.GetComponentsInChildren<StorageEntity>(true);
                    if (children == null || children.Length == 0) continue;
                    string fix;
                    // The GUID gives a key that survives reloads; the rounded position is the
                    // fallback when the GUID can't be read.
                    try { fix = b.GUID.ToString(); } catch { fix = Pos(b.transform.position); }
                    for (int q = 0; q < children.Length; q++)
                    {
                        var se = children[q];
                        if (se == null) continue;
                        float d = Vector3.Distance(se.transform.position, at);
                        // Each storage entity is measured on its own, so parts of one large
                        // buildable can fall inside or outside the 30 m range separately.
                        if (d > ShelfRange) continue;
                        // The name the player reads on the storage, not the asset code.
                        string nm = null;
                        try { nm = se.StorageEntityName; } catch { }
                        if (string.IsNullOrEmpty(nm)) { try { nm = b.ItemInstance?.Name; } catch { } }
                        // Index q is only added when there are several storages, so a plain
                        // single-storage buildable keeps its bare GUID as key.
                        list.Add(new Shelf { Key = children.Length > 1 ? fix + "#" + q : fix, Name = string.IsNullOrEmpty(nm) ? "Storage" : nm, S = se, Dist = d });
                    }
                }
            }
            catch (Exception e) { Warn("shelves", "listing the shelves (" + e.Message + ")"); }
            // Nearest first also makes the UI stepping and the Heal fallback start with the
            // closest shelf.
            list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            return list;
        }

        /// <summary>
        /// A name-based preference used when a supply shelf has to be picked automatically;
        /// matching is a case-insensitive substring test, so "Storage Rack" matches on both words.
        /// </summary>
        private static bool IsShelf(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var w in new[] { "rack", "shelf", "shelves", "storage", "safe", "pantry", "cabinet", "locker", "crate" })
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// A linear scan by key; a null or empty key always gives null, which callers read as "not
        /// chosen".
        /// </summary>
        public static Shelf Find(List<Shelf> list, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (var s in list) if (s.Key == key) return s;
            return null;
        }

        // The staff employed at a property.
        public static List<Employee> Staff(Property prop)
        {
            var list = new List<Employee>();
            try
            {
                // A null property gives an empty list, and any exception while reading the
                // employee list is swallowed, leaving whatever was collected so far.
                var all = prop?.Employees;
                for (int i = 0; all != null && i < all.Count; i++)
                    if (all[i] != null) list.Add(all[i]);
            }
            catch { }
            return list;
        }

        // Why the picked worker can't work this station now (null when they can): gone from your
        // staff, or working at another of your places.
        private static string Issue(Employee worker, Property prop, string who)
        {
            if (worker == null) return who + " doesn't work for you any more. Pick another worker.";
            if (!Staff(prop).Contains(worker)) return who + " works at another place. Pick someone from this one.";
            return null;
        }

        /// <summary>
        /// Searches the staff of every owned property, so a worker is found even if housed
        /// somewhere other than the station's property.
        /// </summary>
        public static Employee FindWorker(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                var all = Property.OwnedProperties;
                for (int i = 0; all != null && i < all.Count; i++)
                    foreach (var e in Staff(all[i]))
                        if (Id(e) == id) return e;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The GUID is preferred and the ID is the fallback; the saved Worker field holds whichever
        /// one this returns.
        /// </summary>
        public static string Id(Employee e)
        {
            if (e == null) return "";
            try { return e.GUID.ToString(); } catch { }
            try { return e.ID ?? ""; } catch { }
            return "";
        }

        /// <summary>
        /// Falls back from full name to first name to the fixed word "Worker"; FirstName is
        /// returned as it is, even when empty.
        /// </summary>
        public static string NameOf(Employee e)
        {
            try { var n = e.FullName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            try { return e.FirstName; } catch { }
            return "Worker";
        }

        /// <summary>
        /// Short name for status lines, falling back to NameOf when the first name is empty or
        /// unreadable.
        /// </summary>
        public static string First(Employee e)
        {
            try { var n = e.FirstName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            return NameOf(e);
        }

        /// <summary>
        /// Uses the employee type's enum name as shown to the player; "worker" if it can't be read.
        /// </summary>
        public static string RoleOf(Employee e)
        {
            try { return e.EmployeeType.ToString(); } catch { return "worker"; }
        }

        // ----- the update loop ----------------------------------------------------------------

        // Looks at every station with a worker on it every couple of seconds.
        public static void Update()
        {
            // The purchase report is checked every frame, outside the two-second tick, so it goes
            // out on time even on frames that skip the jobs.
            if (Bought.Count > 0 && Time.unscaledTime >= _reportAt) Report();
            // The jobs run at most once every Tick seconds of unscaled time.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Tick;
            // On a guest the timer still advances, but no station is touched.
            if (FortifyApi.IsGuest) return; // a worker is one player's own people; the host keeps watch
            foreach (var st in LabStations.All)
            {
                // Stations without a job, without a placed object or without a worker assigned are
                // left alone.
                if (st?.Job == null || st.P?.Go == null || string.IsNullOrEmpty(st.Job.Worker)) continue;
                try { Run(st); }
                catch (Exception e) { Warn("run" + st.Spec.Id, "a worker at the " + st.Spec.Name + " (" + e.Message + ")"); }
            }
        }

        // The one recipe a station works on: the one picked, else the last batch it ran.
        public static RecipeSpec RecipeOf(LabStations.Station st)
        {
            // The index is clamped, so a saved recipe number beyond the list picks the last
            // recipe; for example, with two recipes a value of 5 gives recipe 1. An empty recipe
            // list gives null.
            var r = st.Spec.Recipes;
            if (r.Length == 0) return null;
            // The station's own last recipe is used only when no job exists.
            return r[UnityEngine.Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, r.Length - 1)];
        }

        /// <summary>
        /// One tick of a worker at one station, in order: checks, restock, decide what there is to
        /// do, heal a stalled job, walk over, unload, load.
        /// </summary>
        private static void Run(LabStations.Station st)
        {
            var job = st.Job;
            var prop = PropertyOf(st);
            if (prop == null) { Say(st, "Workers only work at places you own.", true); return; }

            // A worker who can't be found stays null here, and the status lines call them "Your
            // worker".
            var worker = FindWorker(job.Worker);
            string who = worker != null ? First(worker) : "Your worker";

            // A non-null reason ends this tick: it becomes the station's problem status and any
            // walk in progress is forgotten.
            string gone = Issue(worker, prop, who);
            if (gone != null) { Say(st, gone, true); job.WalkFrom = -1; return; }

            var shelves = Shelves(st);
            var supply = Find(shelves, job.Supply);
            if (supply == null) { Say(st, "Pick the shelf " + who + " takes the supplies from.", true); return; }
            // An output shelf that is unset or no longer found falls back to the supply shelf.
            var output = Find(shelves, job.Output) ?? supply;

            // The recipe index the worker loads; clamped the same way as RecipeOf so the two
            // agree.
            int want = UnityEngine.Mathf.Clamp(job.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            var recipe = RecipeOf(st);
            if (recipe == null) return;
            // Restocking happens before the can-make count below, so stock bought this tick can be
            // loaded in the same tick.
            if (job.Restock) Restock(st, recipe, supply, prop);

            // Finished batches waiting on the station's tray.
            bool unload = st.Tray.Count > 0;
            // The station still holds batches of a different recipe than the one chosen; nothing
            // new is loaded until they are done.
            bool switching = st.Queue.Count > 0 && st.Recipe != want;
            // The queue holds at most three batches; for example, with one queued, two more are
            // wanted.
            int need = !switching ? 3 - st.Queue.Count : 0;
            // CanMake is only counted when there is room, since it scans the whole shelf.
            int can = need > 0 ? CanMake(recipe, supply.S) : 0;
            bool more = need > 0 && can > 0;

            // Nothing to move either way: the worker stands down, and both timers are cleared so
            // Heal and the walk start fresh next time.
            if (!unload && !more)
            {
                job.ActedAt = -1;
                job.WalkFrom = -1;
                if (st.Queue.Count > 0)
                {
                    // Still cooking the batches selected here. Switching the mix takes them last:
                    // "let it finish, then <new>".
                    string what = st.Current?.Name;
                    Say(st, !switching
                        ? who + " keeps the " + st.Spec.Name + " going: " + recipe.Name + ", supplies from the " + supply.Name + "."
                        : who + " lets the " + what + " finish, then switches to " + recipe.Name + ".", false);
                    return;
                }
                Say(st, who + " is waiting for supplies on the " + supply.Name + ": " + Missing(recipe, supply.S) + ".", true);
                return;
            }

            // Heal runs only when there is work to do, so an idle station is never treated as
            // stalled.
            Heal(st, job, worker, who);
            // While walking nothing is moved; the same check runs again on the next tick.
            if (!AtStation(worker, st, job)) { Say(st, who + " is on the way to the " + st.Spec.Name + ".", false); return; }
            job.WalkFrom = -1;
            // Marks the worker as busy on the game's side; a failure here doesn't stop the work.
            try { worker.MarkIsWorking(); } catch { }

            if (unload)
            {
                // Unload returns the units placed; only a move that placed something counts as
                // activity for Heal.
                int got = Unload(st, output.S);
                if (got > 0)
                {
                    job.ActedAt = Time.unscaledTime;
                    Kit.Log?.Msg(LabHost.Def.Title + ": " + who + " put " + got + " on the " + output.Name + " from the " + st.Spec.Name + ".");
                }
                // Whatever didn't fit stays on the tray, and the " is full:" wording here is what
                // Heal looks for to leave the job alone.
                if (st.Tray.Count > 0)
                {
                    Say(st, "The " + output.Name + " is full: " + st.ReadyCount + " waiting at the station.", true);
                }
            }

            if (more)
            {
                // Loads no more than the free queue places and no more than the shelf supports,
                // for example min(2, 5) gives 2 batches.
                int did = LoadFrom(st, want, Math.Min(need, can), supply.S);
                if (did > 0)
                {
                    job.ActedAt = Time.unscaledTime;
                    Say(st, who + " loaded " + did + " batch" + (did == 1 ? "" : "es") + " of " + recipe.Name + " from the " + supply.Name + ".", false);
                    Kit.Log?.Msg(LabHost.Def.Title + ": " + who + " loaded " + did + " batch(es) of " + recipe.Name + " into the " + st.Spec.Name + " from the " + supply.Name + ".");
                }
            }
        }

        // A job that hasn't done anything for two minutes has lost its way (a shelf removed, a
        // worker stuck somewhere). It is put right rather than left asking forever: a missing
        // supply shelf is picked again, a missing output shelf falls back to the supply one, and
        // the worker is sent back to the station.
        private static void Heal(LabStations.Station st, Job job, Employee e, string who)
        {
            float now = Time.unscaledTime;
            // The first time a job has work after idling, the clock starts now.
            if (job.ActedAt < 0) { job.ActedAt = now; return; } // a job nobody has looked at yet is fine
            if (job.Status != null && job.Status.Contains(" is full:")) { job.ActedAt = now; return; } // a full output shelf is waiting on the player, not hung
            // Heals only after two minutes without activity and at most once every two minutes.
            if (now - job.ActedAt < HealAfter || now - job.HealedAt < HealAfter) return;
            job.HealedAt = now;
            Kit.Log?.Msg(LabHost.Def.Title + ": " + who +
                " hadn't touched the " + st.Spec.Name + " for " + (now - job.ActedAt).ToString("0") + " s (status: " + job.Status + "); restarting their job.");
            job.WalkFrom = -1;
            job.OrderAt = -100;
            job.Told = null;
            try
            {
                var shelves = Shelves(st);
                // A supply shelf that has gone is replaced by the first shelf-like name, else by
                // the nearest storage, else the old key is kept.
                if (Find(shelves, job.Supply) == null)
                {
                    var shelf = shelves.Find(x => IsShelf(x.Name));
                    job.Supply = shelf != null ? shelf.Key : shelves.Count > 0 ? shelves[0].Key : job.Supply;
                }
                // A chosen output shelf that has gone is cleared, so output falls back to the
                // supply shelf.
                if (!string.IsNullOrEmpty(job.Output) && Find(shelves, job.Output) == null) job.Output = "";
            }
            catch { }
            // Sends the worker to the stand point with the second argument set to true, unlike the
            // regular walk orders in AtStation.
            try { if (e != null) e.SetDestination(Front(st, e.transform.position), true); } catch { }
            job.ActedAt = now;
            // The changed shelf choices are saved with the station.
            LabStations.Store(st);
        }

        // Say what's happening on the station, and tell the player when a worker can't (Problem).
        private static void Say(LabStations.Station st, string text, bool problem)
        {
            var job = st.Job;
            job.Status = text;
            job.Problem = problem;
            // Only problems are passed on to the player, only when worker messages are on, and
            // never the setup prompts starting "Pick" or "Workers only".
            if (!problem || !LabHost.WorkerMessages ||
                text.StartsWith("Pick", StringComparison.Ordinal) ||
                text.StartsWith("Workers only", StringComparison.Ordinal)) return;
            // Group by the part before the colon, so a repeating shortfall isn't said again every
            // tick. The message names the worker and the station, so one note makes sense on its own.
            int colon = text.IndexOf(':');
            // For example, "Ann is waiting for supplies on the Rack: 2 more Leaf" groups as "Ann
            // is waiting for supplies on the Rack", so a changing shortfall count doesn't make it
            // a new message.
            string group = colon > 0 ? text.Substring(0, colon) : text;
            float now = Time.unscaledTime;
            // A different group is told at once; the same group is told again only after TellAgain
            // seconds.
            if (job.Told == group && now - job.ToldAt < TellAgain) return; // already said; not again yet
            job.Told = group; job.ToldAt = now;
            try { FortifyApi.Notify(LabHost.Def.Title, st.Spec.Name + ": " + text); } catch { }
        }

        // ----- walking over to the station ----------------------------------------------------

        // True when the worker is at their station. Otherwise it sends them there once (and again
        // if they've drifted off), and says nothing was done this tick.
        private static bool AtStation(Employee e, LabStations.Station st, Job j)
        {
            // With walking turned off the worker always acts from wherever they are.
            if (!LabHost.WorkersWalk) return true;             // switched off: do the work where it stands
            // A worker already busy with some work counts as present, and the walk order is left
            // alone.
            try { if (e.IsAnyWorkInProgress()) return true; } catch { }
            Vector3 at;
            try { at = e.transform.position; } catch { return true; }
            var stand = Front(st, at);
            float dx = at.x - stand.x, dz = at.z - stand.z;
            // Present means within 2.2 m on the ground plane of the nearest stand point and within
            // 2.5 m in height, so a floor above or below doesn't count.
            if (Mathf.Sqrt(dx * dx + dz * dz) < 2.2f && Mathf.Abs(at.y - stand.y) < 2.5f) return true;

            // Time.time scales with the game's time scale, so the give-up doesn't advance while
            // game time is stopped, unlike the unscaled timers elsewhere.
            float now = Time.time;                            // the game's clock, for the give-up
            if (j.WalkFrom < 0) { j.WalkFrom = now; j.OrderAt = -100; } // a new trip
            // After 40 s of walking the worker acts where they stand; WalkFrom is cleared by Run
            // once they act.
            if (now - j.WalkFrom > WalkGiveUp)
            {
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg("Dev: " + First(e) + " didn't reach the " + st.Spec.Name + " in " + WalkGiveUp.ToString("0") + " s ("
                        + Vector3.Distance(at, stand).ToString("0.0") + " m away); working it anyway.");
                return true;                                  // can't get there; do the job next to them
            }
            // The destination is sent again every 6 s rather than every tick, which also catches a
            // worker who wandered off mid-trip.
            if (now - j.OrderAt > 6f)                         // every 6 seconds (comes round every tick)
            {
                j.OrderAt = now;
                try { e.SetDestination(stand, false); }
                catch (Exception ex) { Kit.Log?.Msg(LabHost.Def.Title + ": a worker can't be sent over (" + ex.Message + ")."); return true; }
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg("Dev: sent " + First(e) + " to the " + st.Spec.Name + " (" + Vector3.Distance(at, stand).ToString("0.0") + " m away).");
            }
            return false;
        }

        // The spot just off the station side nearest to where the worker is standing.
        private static Vector3 Front(LabStations.Station st, Vector3 from)
        {
            var cc = st.P.Go.transform;
            var b = st.Spec.Box;
            // The four stand points are the middles of the station's four sides, pushed out by
            // StandOff; with a box depth of 2, the front point is 1 + 0.65 = 1.65 m ahead of the
            // centre.
            var corners = new[]
            {
                cc.position + cc.forward * (b.z * 0.5f + StandOff), cc.position - cc.forward * (b.z * 0.5f + StandOff),
                cc.position + cc.right   * (b.x * 0.5f + StandOff), cc.position - cc.right   * (b.x * 0.5f + StandOff),
            };
            // Squared distances compare the same as distances, so no root is taken.
            var best = corners[0]; float bd = float.MaxValue;
            foreach (var c in corners)
            {
                float d = (c - from).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        // ----- taking inputs from the supply shelf --------------------------------------------

        private static List<ItemSlot> SlotsOf(StorageEntity s)
        {
            var list = new List<ItemSlot>();
            try
            {
                var all = s?.ItemSlots;
                // Null slots are dropped, and a storage that can't be read gives an empty list.
                for (int i = 0; all != null && i < all.Count; i++) if (all[i] != null) list.Add(all[i]);
            }
            catch { }
            return list;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // How many of one input are on the shelf. An item counts by its id; a product counts its
        // units, so a packed one counts what is in the packs.
        public static int HaveIn(InputSpec i, List<ItemSlot> slots)
        {
            int have = 0;
            foreach (var slot in slots)
            {
                var inst = slot.ItemInstance;
                if (inst == null) continue;
                if (i.Item != null)
                {
                    // Item inputs count the slot's quantity, matched by ID without regard to case.
                    if (Same(inst.ID, i.Item)) have += slot.Quantity;
                }
                else
                {
                    var p = inst.TryCast<ProductItemInstance>();
                    // Product inputs count units: three packs of five give 15. Matching and units
                    // per item come from LabInv.
                    if (LabInv.Matches(i, p)) have += p.Quantity * LabInv.Per(p);
                }
            }
            return have;
        }

        public static int CanMake(RecipeSpec r, StorageEntity s)
        {
            if (r == null || r.Inputs.Length == 0) return 0;
            var slots = SlotsOf(s);
            // Starts at 99, so a recipe with plentiful stock still reports at most 99 batches.
            int can = 99;
            // The scarcest input decides; for example, 7 of an input needing 2 gives 3, and 10 of
            // one needing 1 gives 10, so 3 batches. A quantity of 0 is treated as 1.
            foreach (var i in r.Inputs) can = Math.Min(can, HaveIn(i, slots) / Math.Max(1, i.Qty));
            return can;
        }

        private static string Missing(RecipeSpec r, StorageEntity s)
        {
            var slots = SlotsOf(s);
            var miss = new List<string>();
            foreach (var i in r.Inputs)
            {
                int have = HaveIn(i, slots);
                // Reports the shortfall against one batch only, such as "2 more" of each input
                // that is short.
                if (have < i.Qty) miss.Add((i.Qty - have) + " more " + LabInv.NameOf(i));
            }
            return miss.Count > 0 ? string.Join(", ", miss) : "nothing";
        }

        // Takes one input for a batch off the shelf: an item by its id, a product by opening its
        // packs as needed. A product is planned first and taken all or nothing, so a batch never
        // leaves with half its ingredients.
        private static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
        {
            var slots = SlotsOf(s);
            // A count check first, so an item input is only taken when the shelf holds enough of
            // it.
            if (HaveIn(i, slots) < n) return false;

            if (i.Item != null)
            {
                int left = n;
                foreach (var slot in slots)
                {
                    if (left <= 0) break;
                    var inst = slot.ItemInstance;
                    if (inst == null || !Same(inst.ID, i.Item)) continue;
                    // Item inputs are taken slot by slot in shelf order, emptying earlier slots
                    // first.
                    int take = Math.Min(slot.Quantity, left);
                    slot.ChangeQuantity(-take, false);
                    left -= take;
                }
                return left <= 0;
            }

            // Plan before taking out, so a batch can't leave the shelf short with nothing to show
            // for it. Opening a pack for part of it puts the units left over back loose.
            var parts = new List<(ItemSlot slot, ProductItemInstance p, int per)>();
            foreach (var slot in slots)
            {
                var p = slot.ItemInstance?.TryCast<ProductItemInstance>();
                if (!LabInv.Matches(i, p)) continue;
                parts.Add((slot, p, LabInv.Per(p)));
            }
            // Loose units are used before packs, so packs are only opened when singles run out.
            parts.Sort((a, b) => a.per.CompareTo(b.per));              // singles before packed, when the count allows it
            var cut = new List<Cut>();
            int rem = n;
            foreach (var part in parts)
            {
                if (rem <= 0) break;
                // Whole items needed from this slot, rounded up; for example, 4 units still wanted
                // from packs of 5 gives 1 pack.
                int items = Math.Min(part.p.Quantity, (rem + part.per - 1) / part.per);
                if (items <= 0) continue;
                // Only what is still wanted counts as used: 1 pack of 5 for 4 wanted uses 4.
                int used = Math.Min(items * part.per, rem);
                // The remainder of the opened pack, 1 in the example above.
                int left = items * part.per - used;
                var def = part.p.Definition?.TryCast<ProductDefinition>();
                if (left > 0)
                {
                    if (def == null) continue;                          // can't put a leftover back: skip it
                    // When the plan takes every item in the slot, the slot's own space frees up,
                    // so the fit check below is skipped.
                    bool whole = part.slot.Quantity == items;
                    // The leftover has to fit back on the shelf, unless the whole slot is taken
                    // out and frees its own room.
                    int fits = 0;
                    try { fits = s.HowManyCanFit(new ProductItemInstance(def, left, (EQuality)part.p.Quality, null)); } catch { }
                    // A slot whose leftover wouldn't fit back is skipped, and later slots in the
                    // list are tried instead.
                    if (!whole && fits < left) continue;
                }
                cut.Add(new Cut { Slot = part.slot, Items = items, Used = used, Left = left, Def = def, Q = (int)part.p.Quality, Pack = part.p.AppliedPackaging });
                rem -= used;
            }
            // Nothing has been removed yet, so an incomplete plan leaves the shelf untouched.
            if (rem > 0) return false;

            foreach (var c in cut)
            {
                // From here on the plan is applied; each slot loses its whole items.
                c.Slot.ChangeQuantity(-c.Items, false);
                // Quality is weighted by units used, so a pack that gives 4 units counts four
                // times as much as one loose unit.
                qsum += c.Q * c.Used; qn += c.Used;
                // The units left over from an opened pack go back on the shelf loose.
                if (c.Left > 0 && c.Def != null)
                {
                    try { StoragePut.Put(s, new ProductItemInstance(c.Def, c.Left, (EQuality)c.Q, null)); } catch { }
                }
                if (c.Pack != null)
                {
                    // The emptied packaging goes back on the shelf too, if it fits.
                    try
                    {
                        // One empty packaging item per opened or taken pack, put back only when it
                        // fits.
                        var pack = c.Pack.GetDefaultInstance(c.Items);
                        if (pack != null && s.CanItemFit(pack, c.Items)) StoragePut.Put(s, pack);
                    }
                    catch { }
                }
            }
            return true;
        }

        private static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
        {
            // An out-of-range recipe index loads nothing.
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0; // only ever add to the batch in hand
            var r = st.Spec.Recipes[recipe];
            int made = 0;
            for (int k = 0; k < n; k++)
            {
                // The shelf is checked again before each batch, since the previous batch took
                // stock.
                if (CanMake(r, s) < 1) break;
                int qsum = 0, qn = 0;               // the ingredients' qualities, to set the output's
                bool ok = true;
                var snap = Snap(s);
                // Each input is taken in turn and the quality sum builds up. For example, 2 units
                // at quality 3 and 1 at quality 1 give 7 over 3, rounding to 2; with a boost of 1
                // the batch gets 3, clamped to 0..4. Without product inputs the recipe's quality
                // is used instead.
                foreach (var i in r.Inputs) if (!TakeFrom(i, i.Qty, ref qsum, ref qn, s)) { ok = false; break; }
                if (!ok) { Restore(snap); Warn("take" + st.Spec.Id, "a worker couldn't take everything for a batch of " + r.Name); break; }
                // Output stands by input quality (mean of the pieces you put in), plus the recipe's
                // boost, clamped. Without product inputs the recipe's own quality is used.
                int q = qn > 0 ? UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(qsum / (float)qn) + r.Boost, 0, 4) : r.Quality;
                st.Recipe = recipe;
                // The start time is set when the queue was empty, or when no start was set, so
                // adding to a running batch doesn't restart it.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
                st.Queue.Add(q);
                made++;
            }
            // Saving, the display update and the sound happen once after all batches, not per
            // batch.
            if (made > 0) { LabStations.Store(st); LabStations.Show(st); LabHost.Sound(st.P, true); }
            return made;
        }

        // What each slot of a shelf holds right now, so a batch that can't be completed leaves it as it was.
        private static List<(ItemSlot slot, ItemInstance copy)> Snap(StorageEntity s)
        {
            var list = new List<(ItemSlot slot, ItemInstance copy)>();
            foreach (var slot in SlotsOf(s))
            {
                ItemInstance copy = null;
                try { copy = slot.ItemInstance?.GetCopy(-1); } catch { }
                list.Add((slot, copy));
            }
            return list;
        }

        private static void Restore(List<(ItemSlot slot, ItemInstance copy)> snap)
        {
            foreach (var e in snap)
            {
                try { if (e.copy != null) e.slot.SetStoredItem(e.copy, false); else e.slot.ClearStoredInstance(false); } catch { }
            }
        }

        // Puts the finished batches on the shelf a stack at a time, as far as there is room.
        private static int Unload(LabStations.Station st, StorageEntity s)
        {
            int put = 0;
            foreach (var b in st.Tray)
            {
                ItemDefinition def = null;
                // Tray entries whose item ID the registry doesn't know are skipped and stay on the
                // tray.
                try { def = Il2CppScheduleOne.Registry.GetItem(b.Id); } catch { }
                if (def == null) continue;                 // the item is unknown; it stays on the tray
                var pd = def.TryCast<ProductDefinition>();
                // Batches go on the shelf one stack at a time; for example, 45 with a stack limit
                // of 20 are put as 20, 20 and 5.
                int limit = Math.Max(1, def.StackLimit);
                int guard = 0;
                // The guard caps one tray entry at 64 stacks per call.
                while (b.N > 0 && guard++ < 64)
                {
                    int q = Math.Min(limit, b.N);
                    var prod = Make(def, pd, b.Q, q);
                    int room = 0; try { room = s.HowManyCanFit(prod); } catch { }
                    // Stops when the shelf takes none of this stack; the rest waits on the tray.
                    if (room <= 0) break;                 // no fit at all: wait for the player
                    // A partial fit is trimmed to what the shelf reports it can hold.
                    if (room < q) { q = room; prod = Make(def, pd, b.Q, q); }
                    if (prod == null) break;
                    // Put returns how many it placed; only those are taken off the tray.
                    int was = StoragePut.Put(s, prod);
                    b.N -= was; put += was;
                    // Placing fewer than asked means the shelf is full; this entry stops there.
                    if (was < q) break;
                }
            }
            // Entries that were emptied are dropped; the rest stay for the next tick.
            st.Tray.RemoveAll(x => x.N <= 0);
            if (put > 0) { LabStations.Store(st); LabStations.Show(st); }
            return put;
        }

        // An item of the given definition: a product at the given quality (unknown = 2), anything
        // else as it comes.
        private static ItemInstance Make(ItemDefinition def, ProductDefinition pd, int quality, int q)
        {
            try
            {
                // Products get the batch quality, with a negative value read as 2 and the result
                // clamped to 0..4. Other items ignore quality.
                if (pd != null)
                    return new ProductItemInstance(pd, q, (EQuality)UnityEngine.Mathf.Clamp(quality < 0 ? 2 : quality, 0, 4), null);
                return def.GetDefaultInstance(q);
            }
            catch { return null; }
        }

        // ----- restocking the supply shelf -----------------------------------------------------

        private static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Property prop)
        {
            foreach (var i in r.Inputs)
            {
                // Product inputs are never bought; only inputs with an item ID are restocked.
                if (i.Item == null) continue;              // product inputs: no item to order
                // The price comes from the add-on's own item table; items it doesn't list are not
                // bought.
                var item = LabHost.Def.Item(i.Item);
                if (item == null) continue;
                string rk = supply.Key + "|" + i.Item;     // restock a shelf+item at most once per wait
                // The same shelf and item are not restocked again within 30 seconds, so one
                // shortfall isn't ordered again every tick.
                if (RestockedAt.TryGetValue(rk, out var when) && Time.unscaledTime - when < ShelfRange) continue;
                var slots = SlotsOf(supply.S);
                int have = HaveIn(i, slots);
                // Restocking starts below three batches' worth of this input.
                if (have >= i.Qty * KeepLoaded) continue; // enough there: wait until it runs lower

                ItemDefinition def = null;
                try { def = Il2CppScheduleOne.Registry.GetItem(i.Item); } catch { }
                if (def == null) continue;
                // Tops up to six batches' worth; for example, Qty 2 with 4 on the shelf gives a
                // threshold of 6, so 12 − 4 = 8 are wanted.
                int need = i.Qty * KeepLoaded * 2 - have;
                // Room is measured for single items of this type, and the order is cut to that; 5
                // places turn 8 into 5.
                int fits = 0; try { fits = supply.S.HowManyCanFit(def.GetDefaultInstance(1)); } catch { }
                need = Math.Min(need, fits);
                if (need <= 0) { Warn("full" + supply.Key + i.Item, "no room on the " + supply.Name + " to restock " + def.Name, true); continue; }

                float unit = Mathf.Max(0f, item.Price * (Kit.PriceMultiplier?.Invoke() ?? 1f));
                float before = 0f; try { before = S1API.Money.Money.GetOnlineBalance(); } catch { }
                // The order is cut to what the bank balance pays for: a unit price of 10 with 30
                // in the bank turns 5 into 3. Free items are never cut here.
                if (unit > 0f && before < unit * need) need = (int)(before / unit); // only what the bank covers
                if (need <= 0)
                { Warn("bank" + i.Item, "not enough in the bank to restock " + def.Name + " for the " + st.Spec.Name, true); continue; }

                // Put a whole stack at a time.
                int limit = Math.Max(1, def.StackLimit);
                int left = need, put = 0;
                while (left > 0)
                {
                    // Each stack is up to the item's stack limit; the count added to put is what
                    // was asked, not what Put reports placing.
                    int q = Math.Min(limit, left);
                    var inst = def.GetDefaultInstance(q);
                    if (inst == null) break;
                    StoragePut.Put(supply.S, inst);
                    left -= q; put += q;
                }
                if (put <= 0) continue;
                // The cool-off is stamped only after something was put.
                RestockedAt[rk] = Time.unscaledTime;
                if (unit > 0f)
                {
                    // One transaction for the whole order, passing the negative unit price and the
                    // quantity.
                    try { S1API.Money.Money.CreateOnlineTransaction("Restock: " + def.Name, -unit, put, LabHost.Def.Title + " at " + prop?.PropertyName); }
                    catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": restock payment (" + e.Message + ")."); }
                }
                int was;
                Bought.TryGetValue(def.Name, out was);
                Bought[def.Name] = was + put;
                _boughtCost += unit * put;
                // A report is scheduled 20 s out only if none is pending, so later purchases join
                // the same report.
                if (_reportAt < Time.unscaledTime) _reportAt = Time.unscaledTime + 20f;
                Kit.Log?.Msg(LabHost.Def.Title + ": restocked " + put + "x " + def.Name + " on the " + supply.Name +
                    " ($" + (unit * put).ToString("N0") + ").");
            }
        }

        private static void Report()
        {
            // Say what was bought in one message, then hold the next report for a minute.
            var parts = new List<string>();
            // One "Nx item" entry per item name bought since the last report.
            foreach (var kv in Bought) parts.Add(kv.Value + "x " + kv.Key);
            if (LabHost.WorkerMessages) try { FortifyApi.Notify("Workers restocked", string.Join(", ", parts) + ": $" + _boughtCost.ToString("N0") + " from the bank."); } catch { }
            // The pool is cleared even when messages are off, so nothing builds up.
            Bought.Clear(); _boughtCost = 0f;
            _reportAt = Time.unscaledTime + 60f;         // hold until things have settled again
        }

        /// <summary>
        /// Heal waits this long without activity before resetting a job, and at least this long
        /// between two resets.
        /// </summary>
        private const float HealAfter = 120f;     // no job goes this long without doing something
        private const float StandOff = 0.65f;     // how clear of a station's side a worker comes to a halt
        private const float TellAgain = 1800f;    // how long before the same complaint is told again

        private static void Warn(string key, string text, bool tell = false)
        {
            // Each key has its own half-hour cool-off; a different key is logged at once.
            if (Warned.TryGetValue(key, out var next) && Time.unscaledTime < next) return;
            Warned[key] = Time.unscaledTime + 1800f;     // say it once every half hour at most
            Kit.Log?.Msg(LabHost.Def.Title + ": " + text + ".");
            // With tell, the player gets a notification too.
            if (tell) try { FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text.Substring(1) + "."); } catch { }
        }

        /// <summary>
        /// Position key at one decimal place; used for a shelf key when a buildable's GUID can't be
        /// read.
        /// </summary>
        private static string Pos(Vector3 p) => "p" + p.x.ToString("0.0") + "_" + p.y.ToString("0.0") + "_" + p.z.ToString("0.0");

        // ----- dev helpers --------------------------------------------------------------------

        // Put stock on the selected worker's supply shelf for a few batches of their recipe.
        public static void DevStock(LabStations.Station st)
        {
            var shelf = Find(Shelves(st), st?.Job?.Supply);
            if (shelf == null) { Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first."); return; }
            var r = RecipeOf(st);
            if (r == null) return;
            foreach (var i in r.Inputs)
            {
                // Puts six batches' worth per input, the same target as a restock.
                int want = i.Qty * KeepLoaded * 2;
                // Item inputs use their ID; product inputs use the named product's ID, else any
                // product of the input's type or the default input type.
                string id = i.Item ?? (i.Product != null ? LabHost.Def.Product(i.Product)?.Id : LabInv.AnyOfTypeId(i.Type ?? LabHost.Def.InputType));
                ItemDefinition def = null; try { def = Il2CppScheduleOne.Registry.GetItem(id); } catch { }
                if (def == null) continue;
                var pd = def.TryCast<ProductDefinition>();
                int limit = Math.Max(1, def.StackLimit);
                int left = want;
                while (left > 0)
                {
                    int q = Math.Min(limit, left);
                    var inst = Make(def, pd, 3, q);
                    // Stocking stops at the first stack that doesn't fit whole; products are made
                    // at quality 3.
                    if (inst == null || !shelf.S.CanItemFit(inst, q)) break;
                    StoragePut.Put(shelf.S, inst);
                    left -= q;
                }
                Kit.Log?.Msg("Dev stock: " + (want - left) + "x " + def.Name + " on the " + shelf.Name + ".");
            }
            // Forces the next Update to run the jobs at once, so the new stock is used straight
            // away.
            _next = 0;
        }

        // ----- UI calls these (step through what the property already has) --------------------

        // "" on success, else something to tell the player (the message line).
        public static string NextWorker(LabStations.Station st, int selectedRecipe)
        {
            var prop = PropertyOf(st);
            if (prop == null) return "Workers only work at places you own. Put the station down at one of yours.";
            var staff = Staff(prop);
            if (staff.Count == 0) return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";
            // A station without a job gets one on first use, with the recipe selected in the UI.
            var j = st.Job ?? (st.Job = new Job { Recipe = selectedRecipe });
            int at = -1;
            // The current worker's position in the staff list; a worker no longer listed counts as
            // -1, so the first person is picked.
            for (int i = 0; i < staff.Count; i++) if (Id(staff[i]) == j.Worker) at = i;
            int nxt = at + 1;
            // Stepping past the last person goes back to no worker; the shelf choices are kept.
            if (nxt >= staff.Count) { j.Worker = ""; j.Status = ""; j.Told = null; LabStations.Store(st); return "No worker: the station only runs when you load it."; }
            var pick = staff[nxt];
            j.Worker = Id(pick); j.Recipe = selectedRecipe; j.Told = null;
            // A supply shelf is picked only when none is set or the set one has gone, preferring a
            // shelf-like name, then the nearest storage.
            if (string.IsNullOrEmpty(j.Supply) || Find(Shelves(st), j.Supply) == null)
            {
                var all = Shelves(st);
                var best = all.Find(x => IsShelf(x.Name));
                j.Supply = best != null ? best.Key : (all.Count > 0 ? all[0].Key : "");
            }
            j.Status = "";
            // Zeroing the tick timer makes the new worker start on the next Update.
            _next = 0;
            LabStations.Store(st);
            return NameOf(pick) + " (" + RoleOf(pick) + ") runs the " + st.Spec.Name + " now.";
        }

        public static string NextShelf(LabStations.Station st, bool output)
        {
            var shelves = Shelves(st);
            if (shelves.Count == 0) return "No shelves near this station. Put a storage rack within 30 m of it.";
            // A job created here takes the station's current recipe, with a negative value read as
            // 0.
            var j = st.Job ?? (st.Job = new Job { Recipe = Math.Max(0, st.Recipe) });
            string cur = output ? j.Output : j.Supply;
            // The current shelf's place in the nearest-first list; a missing or unset shelf counts
            // as -1, so stepping starts at the nearest.
            int at = -1; for (int i = 0; i < shelves.Count; i++) if (shelves[i].Key == cur) at = i;
            int nxt = at + 1;
            if (output)
            {
                // The output choice steps through every shelf and then back to "", meaning the
                // supply shelf.
                if (nxt >= shelves.Count) { j.Output = ""; LabStations.Store(st); return "What's made goes on the supply shelf."; }
                j.Output = shelves[nxt].Key;
            }
            else
            {
                // The supply choice always wraps to the nearest shelf, since a job needs one to
                // run.
                if (nxt >= shelves.Count) nxt = 0;
                j.Supply = shelves[nxt].Key;
            }
            _next = 0;
            LabStations.Store(st);
            var s = shelves[nxt];
            // The distance shown is rounded to whole metres.
            return (output ? "What's made goes on the " : "Supplies come from the ") + s.Name + " (" + s.Dist.ToString("0") + " m away).";
        }

        public static string WorkerLabel(LabStations.Station st)
        {
            var j = st.Job;
            // An empty Worker field means nobody is assigned.
            if (j == null || string.IsNullOrEmpty(j.Worker)) return "Worker: none";
            var e = FindWorker(j.Worker);
            // "gone" means the saved ID matches nobody on any owned property.
            return e == null ? "Worker: gone (pick another)" : "Worker: " + NameOf(e) + " (" + RoleOf(e) + ")";
        }

        public static string ShelfLabel(LabStations.Station st, bool output)
        {
            var j = st.Job;
            string k = j == null ? "" : (output ? j.Output : j.Supply);
            // An empty output key shows as the supply shelf, matching the fallback in Run.
            if (output && string.IsNullOrEmpty(k)) return "Goes to: the supply shelf";
            if (string.IsNullOrEmpty(k)) return "Supplies from: pick a shelf";
            var s = Find(Shelves(st), k);
            var nm = s != null ? s.Name + " (" + s.Dist.ToString("0") + " m)" : "a shelf that's gone";
            return (output ? "Goes to: " : "Supplies from: ") + nm;
        }
    }
}
