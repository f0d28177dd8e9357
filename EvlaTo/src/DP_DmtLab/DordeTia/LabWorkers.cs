using MelonLoader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Schedule2;
using DP_DmtLab.ElleFen;
using DP_DmtLab.ZenroLix;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DP_DmtLab.DordeTia
{
    internal static partial class LabWorkers
    {
        internal sealed class Job
        {
            // Who runs it and where: storage racks sitting in the same property.
            public string Worker = "";
            public string Supply = "";
            public string Output = "";
            public bool Restock = true;
            public int Recipe;

            public string Status = "";      // shown on the station's card
            public bool Problem;            // amber when the player should look
            public string Told;             // so the same thing isn't said twice
            public float WalkFrom = -1f;    // when heading to the station began
            public float OrderAt = -100f;   // when the SetDestination was last issued
            public float ToldAt = -10000f;
            // Self-heal: the last time this worker actually did something with
            // the station, and when they were last restarted. A worker who
            // wouldn't feed or empty the station is back to doing it.
            public float ActedAt = -1f;
            public float HealedAt = -1000f;
        }

        internal sealed class Shelf
        {
            public string Key;
            public string Name;
            public StorageEntity S;
            public float Dist;
        }

        private sealed class Cut
        {
            public ItemSlot Slot;
            public int Items;
            public int Used;
            public int Left;
            public ProductDefinition Def;
            public int Q;
            public PackagingDefinition Pack;
        }

        private static readonly Dictionary<string, int> Bought = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> Warned = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> RestockedAt = new Dictionary<string, float>();
        private static float _next, _reportAt;
        private static float _boughtCost;

        public const int KeepLoaded = 3;   // batches kept in the pot at a time
        /// <summary>
        /// Read elsewhere. Nothing in this file sets or checks it.
        /// </summary>
        internal static bool DevOnShift;    // dev cheat: a worker is always on shift
        private const float ShelfRange = 30f;  // shelves a worker reaches: the same property
        private const float Tick = 2f;
        private const float WalkGiveUp = 40f;  // after this long walking, work the station anyway

        // A new save must not keep the last one's books.
        public static void Reset()
        {
            // Purchase totals, warning throttles and restock times are all per session.
            Bought.Clear(); _boughtCost = 0f;
            Warned.Clear(); RestockedAt.Clear();
            _next = 0f;
        }

        // --- the note kept on the station ---------------------------------
        public static string Write(Job j)
        {
            // A job with neither worker nor supply writes no note at all.
            if (j == null || (string.IsNullOrEmpty(j.Worker) && string.IsNullOrEmpty(j.Supply))) return "";
            // ';' separates the fields, so it is stripped from each value by Clean, along with
            // '|'. Field order here must match Read().
            return $"w;{Clean(j.Worker)};{Clean(j.Supply)};{Clean(j.Output)};{(j.Restock ? 1 : 0)};{j.Recipe}";
        }
        public static Job Read(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.StartsWith("w;", StringComparison.Ordinal)) return null;
            var a = s.Split(';');
            if (a.Length < 5) return null;
            var j = new Job { Worker = a[1], Supply = a[2], Output = a[3],
                              Restock = a[4] != "0" && !string.Equals(a[4], "False", StringComparison.OrdinalIgnoreCase) };
            // A note with only five fields keeps recipe 0, as does an unparseable sixth field.
            if (a.Length > 5) int.TryParse(a[5], out j.Recipe);
            return j;
        }
        private static string Clean(string s) => (s ?? "").Replace(";", "").Replace("|", "");

        // --- who's around --------------------------------------------------
        public static Property PropertyOf(LabStations.Station st)
        {
            if (st?.P?.Go == null) return null;
            return Placement.PropertyAt(st.P.Go.transform.position, 12f);
        }

        public static List<Shelf> Shelves(LabStations.Station st)
        {
            var list = new List<Shelf>();
            var prop = PropertyOf(st);
            if (prop == null) return list;
            var at = st.P.Go.transform.position;
            try
            {
                var built = prop.BuildableItems;
                for (int i = 0; built != null && i < built.Count; i++)
                {
                    var item = built[i];
                    if (item == null) continue;
                    try { if (item.IsDestroyed) continue; } catch { }
                    var entities = item.GetComponentsInChildren<StorageEntity>(includeInactive: true);
                    if (entities == null || entities.Length == 0) continue;
                    string id;
                    try { id = item.GUID.ToString(); } catch { id = Pos(item.transform.position); }
                    for (int e = 0; e < entities.Length; e++)
                    {
                        var s = entities[e];
                        if (s == null) continue;
                        float d = Vector3.Distance(s.transform.position, at);
                        if (d > ShelfRange) continue;
                        string name = null;
                        try { name = s.StorageEntityName; } catch { }
                        if (string.IsNullOrEmpty(name))
                            try { name = item.ItemInstance?.Name; } catch { }
                        list.Add(new Shelf
                        {
                            Key = entities.Length > 1 ? id + "#" + e : id,
                            Name = string.IsNullOrEmpty(name) ? "Storage" : name,
                            S = s, Dist = d,
                        });
                    }
                }
            }
            catch (Exception ex) { Warn("shelves", "listing the shelves (" + ex.Message + ")"); }
            // Nearest first, so index 0 is the fallback supply wherever one is picked.
            list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            return list;
        }

        // A container named as a shelf, rack, safe, pantry, cabinet, locker or
        // crate is preferred as the supply; anything else is only picked when
        // nothing near here qualifies.
        private static bool IsShelf(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var hint in new[] { "rack", "shelf", "shelves", "storage", "safe", "pantry", "cabinet", "locker", "crate" })
                if (name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        public static Shelf Find(List<Shelf> list, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (var s in list) if (s.Key == key) return s;
            return null;
        }

        // --- the workers themselves ----------------------------------------
        public static List<Employee> Staff(Property prop)
        {
            var list = new List<Employee>();
            try
            {
                var emps = prop?.Employees;
                for (int i = 0; emps != null && i < emps.Count; i++) if (emps[i] != null) list.Add(emps[i]);
            }
            catch { }
            return list;
        }
        public static Employee FindWorker(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                var props = Property.OwnedProperties;
                for (int p = 0; props != null && p < props.Count; p++)
                    foreach (var e in Staff(props[p]))
                        if (Id(e) == id) return e;
            }
            catch { }
            return null;
        }

        public static string Id(Employee e)
        {
            if (e == null) return "";
            // GUID first, then ID. Empty when neither can be read, and FindWorker never matches an
            // empty id.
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
            try { var n = e.FirstName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            return NameOf(e);
        }
        public static string RoleOf(Employee e)
        {
            // The employee type.
            try { return e.EmployeeType.ToString(); } catch { return "worker"; }
        }

        // --- the loop ------------------------------------------------------
        public static void Update()
        {
            // The report runs on its own timer, outside the 2 s throttle.
            if (Bought.Count > 0 && Time.unscaledTime >= _reportAt) Report();
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Tick;
            // Only the host runs the jobs. A guest would otherwise move the same items a second
            // time.
            if (FortifyApi.IsGuest) return;  // the host's stations get worked on

            foreach (var st in LabStations.All)
            {
                if (st?.Job == null || st.P?.Go == null || string.IsNullOrEmpty(st.Job.Worker)) continue;
                try { Run(st); }
                catch (Exception ex) { Warn("run" + st.Spec.Id, $"a worker at the {st.Spec.Name} ({ex.Message})"); }
            }
        }

        // The job's recipe when a worker is set, else the station's.
        public static RecipeSpec RecipeOf(LabStations.Station st)
        {
            var recs = st.Spec.Recipes;
            if (recs.Length == 0) return null;
            return recs[Mathf.Clamp(st.Job?.Recipe ?? st.Recipe, 0, recs.Length - 1)];
        }

        private static void Run(LabStations.Station st)
        {
            var job = st.Job;
            var prop = PropertyOf(st);
            if (prop == null) { Say(st, "Workers only work at places you own.", true); return; }

            var emp = FindWorker(job.Worker);
            var who = emp != null ? First(emp) : "Your worker";
            var issue = Issue(emp, prop, who);
            // A blocked worker isn't walking, so the walk clock restarts when they are free again.
            if (issue != null) { Say(st, issue, true); job.WalkFrom = -1f; return; }

            var shelves = Shelves(st);
            var supply = Find(shelves, job.Supply);
            if (supply == null) { Say(st, $"Pick the shelf {who} takes the supplies from.", true); return; }
            // What's made goes on the supply shelf when none is chosen.
            var output = Find(shelves, job.Output) ?? supply;

            // Max(0, …) keeps the upper bound from going negative when the station has no recipes.
            // RecipeOf then returns null and the run stops.
            int recipe = Mathf.Clamp(job.Recipe, 0, System.Math.Max(0, st.Spec.Recipes.Length - 1));
            var want = RecipeOf(st);
            if (want == null) return;

            // Stock in first. When the station has another recipe queued it
            // has to run empty before the new one is loaded.
            if (job.Restock) Restock(st, want, supply, prop);

            bool pickUp = st.Tray.Count > 0;
            bool switching = st.Queue.Count > 0 && st.Recipe != recipe;
            // A different recipe queued means nothing is loaded until the pot runs empty.
            // Otherwise the pot is topped up to KeepLoaded batches.
            int load = switching ? 0 : KeepLoaded - st.Queue.Count;
            int made = load > 0 ? CanMake(want, supply.S) : 0;
            bool feed = load > 0 && made > 0;

            if (!pickUp && !feed)
            {
                // Idle with nothing to do resets the heal clock, so time spent waiting never
                // counts as a stall.
                job.ActedAt = -1f;  // waiting is fine; the self-heal mustn't fire
                job.WalkFrom = -1f;
                if (st.Queue.Count > 0)
                    Say(st, switching
                        ? $"{who} lets the {st.Current?.Name} finish, then switches to {want.Name}."
                        : $"{who} keeps the {st.Spec.Name} going: {want.Name}, supplies from the {supply.Name}.", false);
                else
                    Say(st, $"{who} is waiting for supplies on the {supply.Name}: {Missing(want, supply.S)}.", true);
                return;
            }

            Heal(st, job, emp, who);

            // Walk across the floor to the station before it's worked. The
            // tray and the stack don't move until they've physically got here.
            if (!AtStation(emp, st, job))
            {
                Say(st, $"{who} is on the way to the {st.Spec.Name}.", false);
                return;
            }
            job.WalkFrom = -1f;

            // Visibly at work now.
            try { emp.MarkIsWorking(); } catch { }

            if (pickUp)
            {
                int n = Unload(st, output.S);
                if (n > 0)
                {
                    job.ActedAt = Time.unscaledTime;
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} put {n} on the {output.Name} from the {st.Spec.Name}.");
                }
                // A tray that is still partly full after unloading means the output shelf ran out
                // of room.
                if (st.Tray.Count > 0)
                    Say(st, $"The {output.Name} is full: {st.ReadyCount} waiting at the station.", true);
            }

            if (feed)
            {
                int n = LoadFrom(st, recipe, System.Math.Min(load, made), supply.S);
                if (n > 0)
                {
                    job.ActedAt = Time.unscaledTime;
                    Say(st, $"{who} loaded {n} batch{(n == 1 ? "" : "es")} of {want.Name} from the {supply.Name}.", false);
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {who} loaded {n} batch(es) of {want.Name} into the {st.Spec.Name} from the {supply.Name}.");
                }
            }
        }

        // --- self-heal -----------------------------------------------------
        // A worker who has had work to do at the station for two minutes
        // without touching it gets their job restarted: walked over again,
        // and re-aimed at shelves that still exist.
        private static void Heal(LabStations.Station st, Job job, Employee e, string who)
        {
            float now = Time.unscaledTime;
            // The first pass only starts the clock.
            if (job.ActedAt < 0f) { job.ActedAt = now; return; }

            // A worker who can't act isn't a worker who won't: a full shelf
            // notice keeps coming back for as long as the batch waits, and no
            // re-targeting will help.
            if (job.Status != null && job.Status.Contains(" is full:")) { job.ActedAt = now; return; }

            // Both the stall and the restart itself are limited to once per 120 s. A restart that
            // doesn't help isn't repeated every tick.
            if (now - job.ActedAt < 120f || now - job.HealedAt < 120f) return;
            job.HealedAt = now;

            Kit.Log?.Msg($"{LabHost.Def.Title}: {who} hadn't touched the {st.Spec.Name} for {now - job.ActedAt:0} s (status: {job.Status}); restarting their job.");

            // Fresh start on the lines a stuck worker gets: walk again, don't
            // hold a disagreement about where the target is, and say it again
            // if the problem turns out to be real.
            job.WalkFrom = -1f;
            job.OrderAt = -100f;
            job.Told = null;

            // A supply or output that's gone (a storage unit demolished or
            // moved) is the other way a worker comes to a standstill. Re-aim
            // them at a shelf that's still there; if there's none, Run() says
            // so.
            try
            {
                var shelves = Shelves(st);
                if (Find(shelves, job.Supply) == null)
                {
                    var pick = shelves.Find(x => IsShelf(x.Name));
                    // A missing supply prefers a shelf-named container, then the nearest one (the
                    // list is sorted by distance). With no shelves at all the old key is kept and
                    // Run() reports it.
                    job.Supply = pick != null ? pick.Key : shelves.Count > 0 ? shelves[0].Key : job.Supply;
                }
                if (!string.IsNullOrEmpty(job.Output) && Find(shelves, job.Output) == null)
                    job.Output = "";
            }
            catch { }

            // The worker is sent straight at the station as part of the restart, with a fresh
            // order clock.
            try { if (e != null) e.SetDestination(Front(st, e.transform.position), true); }
            catch { }

            job.ActedAt = now;
            // The re-aimed shelves are saved to the station's note.
            LabStations.Store(st);
        }

        private static void Say(LabStations.Station st, string text, bool problem)
        {
            var job = st.Job;
            job.Status = text;
            job.Problem = problem;
            if (!problem) { job.Told = null; return; }
            // Told only dedups problems. A non-problem status clears it, so a problem that comes
            // back is told again.
            if (job.Told == text) return;   // the 2 s tick would spam the chat
            job.Told = text;
            job.ToldAt = Time.unscaledTime;
            // These two messages are shown on the card only. They ask the player to act there, so
            // no notification is sent for them.
            if (!text.StartsWith("Pick", StringComparison.Ordinal) && !text.StartsWith("Workers only", StringComparison.Ordinal))
                try { FortifyApi.Notify(LabHost.Def.Title, $"{st.Spec.Name}: {text}"); }
                catch { }
        }

        // True once the worker has physically reached the work point. The same
        // order is re-issued every few seconds: the game AI stops just short
        // when it isn't pressed on.
        private static bool AtStation(Employee e, LabStations.Station st, Job j)
        {
            // With walking off, every call counts as arrived and the station is fed at once.
            if (!LabHost.WorkersWalk) return true;   // the dev toggle: feed everything at once
            // A worker already busy with a task is taken as present.
            try { if (e.IsAnyWorkInProgress()) return true; } catch { }  // already at work
            Vector3 at;
            try { at = e.transform.position; } catch { return true; }
            var target = Front(st, at);
            // Distance is measured on the horizontal plane, with height checked separately, so a
            // worker within 2.2 m across and 2.5 m up or down counts as arrived.
            if (Vector3.Distance(new Vector3(at.x, target.y, at.z), target) < 2.2f && Mathf.Abs(at.y - target.y) < 2.5f)
                return true;

            float now = Time.time;
            // The walk clock is started on the first call and the order is sent at once (OrderAt
            // reset).
            if (j.WalkFrom < 0f) { j.WalkFrom = now; j.OrderAt = -100f; }
            if (now - j.WalkFrom > WalkGiveUp)
            {
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg($"Dev: {First(e)} didn't reach the {st.Spec.Name} in {WalkGiveUp:0} s ({Vector3.Distance(at, target):0.0} m away); working it anyway.");
                return true;  // it's there, somewhere - don't strand the worker
            }

            // The destination is re-sent at most every 6 s while walking.
            if (now - j.OrderAt > 6f)
            {
                j.OrderAt = now;
                try { e.SetDestination(target, false); }
                catch (Exception ex) { Kit.Log?.Msg(LabHost.Def.Title + ": a worker can't be sent over (" + ex.Message + ")."); return true; }
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg($"Dev: sent {First(e)} to the {st.Spec.Name} ({Vector3.Distance(at, target):0.0} m away).");
            }
            return false;
        }

        // The side of the station nearest the worker, just off its footprint.
        private static Vector3 Front(LabStations.Station st, Vector3 from)
        {
            var t = st.P.Go.transform;
            var b = st.Spec.Box;
            Vector3[] sides =
            {
                t.position + t.forward * (b.z * 0.5f + 0.65f),
                t.position - t.forward * (b.z * 0.5f + 0.65f),
                t.position + t.right * (b.x * 0.5f + 0.65f),
                t.position - t.right * (b.x * 0.5f + 0.65f),
            };
            var best = sides[0];
            float bestD = float.MaxValue;
            foreach (var p in sides)
            {
                float d = (p - from).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        // --- reading and writing storage -----------------------------------
        private static List<ItemSlot> SlotsOf(StorageEntity s)
        {
            var slots = new List<ItemSlot>();
            try
            {
                var all = s?.ItemSlots;
                for (int i = 0; all != null && i < all.Count; i++) if (all[i] != null) slots.Add(all[i]);
            }
            catch { }
            return slots;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static int HaveIn(InputSpec i, List<ItemSlot> slots)
        {
            int n = 0;
            foreach (var slot in slots)
            {
                var item = slot.ItemInstance;
                if (item == null) continue;
                if (i.Item != null) { if (Same(item.ID, i.Item)) n += slot.Quantity; continue; }
                var p = item.TryCast<ProductItemInstance>();
                if (LabInv.Matches(i, p)) n += p.Quantity * LabInv.Per(p);
            }
            return n;
        }

        // How many batches the ingredients on a shelf are enough for.
        public static int CanMake(RecipeSpec r, StorageEntity s)
        {
            // Zero for a recipe with no inputs. Otherwise batches are capped at 99 and floored per
            // input. For example, 7 on hand at Qty 3 gives 2.
            if (r == null || r.Inputs.Length == 0) return 0;
            var slots = SlotsOf(s);
            int most = 99;
            foreach (var i in r.Inputs) most = System.Math.Min(most, HaveIn(i, slots) / System.Math.Max(1, i.Qty));
            return most;
        }

        private static string Missing(RecipeSpec r, StorageEntity s)
        {
            var slots = SlotsOf(s);
            var lacking = new List<string>();
            foreach (var i in r.Inputs)
            {
                int have = HaveIn(i, slots);
                if (have < i.Qty) lacking.Add($"{i.Qty - have} more {LabInv.NameOf(i)}");
            }
            return lacking.Count > 0 ? string.Join(", ", lacking) : "nothing";
        }

        // Take "n" of one ingredient off the shelf. Lightest packs first, so
        // the good jars are still there when a recipe asks for them. A pack
        // that's only part used is split: what's left of it goes back on the
        // shelf. The whole lot is checked before anything moves, so a
        // half-packed recipe never starts. qsum/qn come back as the quality of
        // what was actually used.
        private static bool TakeFrom(InputSpec i, int n, ref int qsum, ref int qn, StorageEntity s)
        {
            var slots = SlotsOf(s);
            // The total is checked before any slot changes, so the plain-item loop below always
            // covers n.
            if (HaveIn(i, slots) < n) return false;

            if (i.Item != null)
            {
                int want = n;
                foreach (var slot in slots)
                {
                    if (want <= 0) break;
                    var item = slot.ItemInstance;
                    if (item == null || !Same(item.ID, i.Item)) continue;
                    int q = System.Math.Min(slot.Quantity, want);
                    slot.ChangeQuantity(-q);
                    want -= q;
                }
                return want <= 0;
            }

            var packs = new List<(ItemSlot slot, ProductItemInstance p, int per)>();
            foreach (var slot in slots)
            {
                var p = slot.ItemInstance?.TryCast<ProductItemInstance>();
                if (LabInv.Matches(i, p)) packs.Add((slot, p, LabInv.Per(p)));
            }
            // Packs holding fewer units per item are used first.
            packs.Sort((a, b) => a.per.CompareTo(b.per));

            var cuts = new List<Cut>();
            int left = n;
            foreach (var (slot, p, per) in packs)
            {
                if (left <= 0) break;
                // Whole packs needed, rounded up. For example, with n = 5 and 2 per pack, (5 + 1)
                // / 2 = 3 packs are taken, so had = 6, used = 5 and 1 unit goes back on the shelf
                // as a loose product.
                int items = System.Math.Min(p.Quantity, (left + per - 1) / per);
                if (items <= 0) continue;
                int had = items * per;
                int used = System.Math.Min(had, left);
                int remain = had - used;
                var def = p.Definition?.TryCast<ProductDefinition>();
                if (remain > 0)
                {
                    if (def == null) continue;
                    // Only split a pack when what's left of it will fit back,
                    // or when the whole slot is taken and so frees its room.
                    bool splits = slot.Quantity == items;
                    int fits = 0;
                    try { fits = s.HowManyCanFit(new ProductItemInstance(def, remain, p.Quality, null)); }
                    catch { }
                    if (!splits && fits < remain) continue;
                }
                cuts.Add(new Cut { Slot = slot, Items = items, Used = used, Left = remain,
                                   Def = def, Q = (int)p.Quality, Pack = p.AppliedPackaging });
                left -= used;
            }
            // Nothing has moved yet. Cuts are only applied once they cover all n, so a shelf that
            // can't cover this ingredient is left untouched.
            if (left > 0) return false;

            foreach (var c in cuts)
            {
                c.Slot.ChangeQuantity(-c.Items);
                // Quality is weighted by units actually used, not by packs taken. A split pack
                // only counts for its used part.
                qsum += c.Q * c.Used;
                qn += c.Used;
                if (c.Left > 0 && c.Def != null)
                {
                    // The unused part of a split pack goes back as a loose product at that pack's
                    // quality.
                    try { StoragePut.Put(s, new ProductItemInstance(c.Def, c.Left, (EQuality)c.Q, null)); }
                    catch { }
                }
                // The emptied packaging goes back on the shelf when it fits.
                if (c.Pack != null)
                {
                    try
                    {
                        var jar = c.Pack.GetDefaultInstance(c.Items);
                        // The emptied packaging goes back only when the shelf has room for it;
                        // otherwise it is dropped.
                        if (jar != null && s.CanItemFit(jar, c.Items)) StoragePut.Put(s, jar);
                    }
                    catch { }
                }
            }
            return true;
        }

        // Load "n" batches into this station from the shelf, stopping at the
        // first batch the shelf can't cover.
        private static int LoadFrom(LabStations.Station st, int recipe, int n, StorageEntity s)
        {
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // The same rule as the switching check in Run(). A different recipe isn't mixed into a
            // non-empty pot.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;   // finish what's in the pot
            var r = st.Spec.Recipes[recipe];
            int loaded = 0;
            for (int b = 0; b < n; b++)
            {
                // The shelf is re-checked every batch, because each earlier batch has already
                // taken its ingredients off it.
                if (CanMake(r, s) < 1) break;
                int qsum = 0, qn = 0;
                bool took = true;
                var before = new List<(ItemSlot slot, ItemInstance item)>();
                foreach (var slot in SlotsOf(s)) before.Add((slot, slot.ItemInstance?.GetCopy(-1)));
                foreach (var i in r.Inputs)
                {
                    if (!TakeFrom(i, i.Qty, ref qsum, ref qn, s)) { took = false; break; }
                }
                if (!took)
                {
                    // Put the shelf back as it was, so the ingredients already taken aren't lost.
                    foreach (var (slot, item) in before)
                    {
                        try { if (item != null) slot.SetStoredItem(item, false); else slot.ClearStoredInstance(false); }
                        catch { }
                    }
                    Warn("take" + st.Spec.Id, "a worker couldn't take everything for a batch of " + r.Name);
                    break;
                }
                // The rounded mean of the ingredient quality plus the recipe's boost, kept in
                // 0..4. For example, qsum 7 over qn 3 gives 2.33, which rounds to 2, and a boost
                // of 1 makes 3. With only plain items (qn 0) the recipe's own quality is used.
                int quality = qn > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)qsum / qn) + r.Boost, 0, 4) : r.Quality;
                st.Recipe = recipe;
                // The timer only restarts for an empty pot, so adding to a running queue doesn't
                // reset the batch in progress.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = LabStations.Now;
                st.Queue.Add(quality);
                loaded++;
            }
            if (loaded > 0) { LabStations.Store(st); LabStations.Show(st); LabHost.Sound(st.P, true); }
            return loaded;
        }

        // Empty the tray onto the output shelf. HowManyCanFit is asked first;
        // whatever doesn't fit stays on the station and the note says the
        // shelf is full, rather than the goods vanishing.
        private static int Unload(LabStations.Station st, StorageEntity s)
        {
            int n = 0;
            foreach (var r in st.Tray)
            {
                ItemDefinition def = null;
                try { def = Registry.GetItem(r.Id); } catch { }
                if (def == null) continue;
                var pd = def.TryCast<ProductDefinition>();
                int stack = System.Math.Max(1, def.StackLimit);
                int guard = 0;
                // The guard caps one tray entry at 64 puts per tick, even if StoragePut.Put keeps
                // accepting.
                while (r.N > 0 && guard++ < 64)
                {
                    int q = System.Math.Min(stack, r.N);
                    var item = Make(def, pd, r.Q, q);
                    int fit = 0;
                    try { fit = s.HowManyCanFit(item); } catch { }
                    if (fit <= 0) break;
                    // A partial fit is rebuilt at the size that fits, so nothing is put that the
                    // shelf would refuse.
                    if (fit < q) { q = fit; item = Make(def, pd, r.Q, q); }
                    if (item == null) break;
                    int net = StoragePut.Put(s, item);
                    r.N -= net; n += net;
                    // Whatever wasn't put stays in r.N on the tray. Only fully emptied entries are
                    // removed below.
                    if (net < q) break;   // the shelf is full
                }
            }
            st.Tray.RemoveAll(x => x.N <= 0);
            if (n > 0) { LabStations.Store(st); LabStations.Show(st); }
            return n;
        }

        private static ItemInstance Make(ItemDefinition def, ProductDefinition pd, int quality, int q)
        {
            try
            {
                // Products come out unpackaged at their quality; anything else
                // as the item's default instance.
                if (pd != null)
                    return new ProductItemInstance(pd, q, (EQuality)Mathf.Clamp(quality < 0 ? 2 : quality, 0, 4), null);
                return def.GetDefaultInstance(q);
            }
            catch { return null; }
        }

        // --- restocking ----------------------------------------------------
        // When the supply shelf holds less than three batches' worth of a
        // bought ingredient, buy more onto it, paying from the bank, and say
        // what was bought. No bank balance, no order.
        private static void Restock(LabStations.Station st, RecipeSpec r, Shelf supply, Property prop)
        {
            foreach (var i in r.Inputs)
            {
                if (i.Item == null) continue;                  // only real products can be bought
                var def = LabHost.Def.Item(i.Item);
                if (def == null) continue;
                string key = supply.Key + "|" + i.Item;
                // One restock per shelf and item within this many seconds, so the shelf can fill
                // before it is checked again.
                if (RestockedAt.TryGetValue(key, out var last) && Time.unscaledTime - last < ShelfRange) continue;

                var slots = SlotsOf(supply.S);
                int have = HaveIn(i, slots);
                int want = i.Qty * 3;                          // three batches' worth
                if (have >= want) continue;

                ItemDefinition idef = null;
                try { idef = Registry.GetItem(i.Item); } catch { }
                if (idef == null) continue;
                // One order covers two refills.
                int order = want * 2 - have;
                int room = 0;
                try { room = supply.S.HowManyCanFit(idef.GetDefaultInstance(1)); } catch { }
                order = System.Math.Min(order, room);
                if (order <= 0)
                {
                    // With no room the order is skipped and the warning keyed per shelf and item.
                    // The same holds for the bank warning, keyed per item.
                    Warn("full" + supply.Key + i.Item, "no room on the " + supply.Name + " to restock " + idef.Name, true);
                    continue;
                }

                float price = Mathf.Max(0f, def.Price * (Kit.PriceMultiplier?.Invoke() ?? 1f));
                float balance = 0f;
                try { balance = S1API.Money.Money.GetOnlineBalance(); } catch { }
                // Buy only what the balance covers, rounded down. For example, a balance of 50 at
                // a price of 10 allows 5.
                if (price > 0f && balance < price * order) order = (int)(balance / price);
                if (order <= 0)
                {
                    Warn("bank" + i.Item, "not enough in the bank to restock " + idef.Name + " for the " + st.Spec.Name, true);
                    continue;
                }

                int left = order, got = 0, stack = System.Math.Max(1, idef.StackLimit);
                while (left > 0)
                {
                    int q = System.Math.Min(stack, left);
                    var item = idef.GetDefaultInstance(q);
                    if (item == null) break;
                    StoragePut.Put(supply.S, item);
                    left -= q; got += q;
                }
                if (got > 0)
                {
                    RestockedAt[key] = Time.unscaledTime;
                    if (price > 0f)
                    {
                        // Charged as one transaction for the units actually put on the shelf
                        // (got), at the per-unit price.
                        try { S1API.Money.Money.CreateOnlineTransaction("Restock: " + idef.Name, -price, got, LabHost.Def.Title + " at " + prop?.PropertyName); }
                        catch (Exception ex) { Kit.Log?.Warning(LabHost.Def.Title + ": restock payment (" + ex.Message + ")."); }
                    }
                    Bought.TryGetValue(idef.Name, out var run);
                    Bought[idef.Name] = run + got;
                    _boughtCost += price * got;
                    // The summary goes out 20 s after the first purchase. A purchase made while a
                    // report time is already pending doesn't push it back.
                    if (_reportAt < Time.unscaledTime) _reportAt = Time.unscaledTime + 20f;
                    Kit.Log?.Msg($"{LabHost.Def.Title}: restocked {got}x {idef.Name} on the {supply.Name} (${price * got:N0}).");
                }
            }
        }

        // A shift's buying in one or two lines rather than a note apiece.
        private static void Report()
        {
            var parts = new List<string>();
            foreach (var kv in Bought) parts.Add($"{kv.Value}x {kv.Key}");
            try { FortifyApi.Notify("Workers restocked", $"{string.Join(", ", parts)}: ${_boughtCost:N0} from the bank."); }
            catch { }
            // After a report, the next one is at least 60 s away.
            Bought.Clear(); _boughtCost = 0f; _reportAt = Time.unscaledTime + 60f;
        }

        private static void Warn(string key, string text, bool tell = false)
        {
            // Each key is logged at most once every 1800 s (30 minutes).
            if (Warned.TryGetValue(key, out var last) && Time.unscaledTime < last) return;
            Warned[key] = Time.unscaledTime + 1800f;
            Kit.Log?.Msg(LabHost.Def.Title + ": " + text + ".");
            if (tell)
                try { FortifyApi.Notify(LabHost.Def.Title, char.ToUpperInvariant(text[0]) + text.Substring(1) + "."); }
                catch { }
        }

        private static string Pos(Vector3 p) => $"p{p.x:0.0}_{p.y:0.0}_{p.z:0.0}";

        // --- dev tools -----------------------------------------------------
        // Stock the selected worker's supply shelf with six batches' worth
        // of each ingredient, right now, for is-there-a-bug-here testing.
        public static void DevStock(LabStations.Station st)
        {
            var job = st?.Job;
            var supply = job == null ? null : Find(Shelves(st), job.Supply);
            if (supply == null) { Kit.Log?.Msg("Dev stock: pick a worker and a supply shelf first."); return; }
            var r = RecipeOf(st);
            if (r == null) return;
            foreach (var i in r.Inputs)
            {
                // Six batches' worth, the same level a restock aims for, at quality 3.
                int want = i.Qty * 3 * 2;
                string id = i.Item;
                if (id == null)
                {
                    if (i.Product != null) id = LabHost.Def.Product(i.Product)?.Id;
                    else id = LabInv.AnyOfTypeId(i.Type ?? LabHost.Def.InputType);
                }
                ItemDefinition def = null;
                try { def = Registry.GetItem(id); } catch { }
                if (def == null) continue;
                var pd = def.TryCast<ProductDefinition>();
                var stack = System.Math.Max(1, def.StackLimit);
                int left = want;
                while (left > 0)
                {
                    int q = System.Math.Min(stack, left);
                    var item = Make(def, pd, 3, q);
                    if (item == null || !supply.S.CanItemFit(item, q)) break;
                    StoragePut.Put(supply.S, item);
                    left -= q;
                }
                Kit.Log?.Msg($"Dev stock: {want - left}x {def.Name} on the {supply.Name}.");
            }
            // _next = 0 makes the next Update tick at once, so the change is worked without
            // waiting out the 2 s.
            _next = 0f;
        }

        // --- the station card ----------------------------------------------
        // Step to the next worker at this place; past the last one, none.
        public static string NextWorker(LabStations.Station st, int selectedRecipe)
        {
            var prop = PropertyOf(st);
            if (prop == null) return "Workers only work at places you own. Put the station down at one of yours.";
            var staff = Staff(prop);
            if (staff.Count == 0) return "Nobody works at this place yet. Hire a worker, give them a bed here, then pick them.";
            var job = st.Job ?? (st.Job = new Job { Recipe = selectedRecipe });

            int at = -1;
            for (int i = 0; i < staff.Count; i++) if (Id(staff[i]) == job.Worker) at = i;
            int next = at + 1;
            // Stepping past the last staff member clears the worker, which stops the station being
            // worked.
            if (next >= staff.Count)
            {
                job.Worker = "";
                job.Status = "";
                job.Told = null;
                LabStations.Store(st);
                return "No worker: the station only runs when you load it.";
            }

            var emp = staff[next];
            job.Worker = Id(emp);
            job.Recipe = selectedRecipe;
            job.Told = null;
            // A new worker keeps a valid supply shelf. Otherwise one is picked by the same rule
            // the self-heal uses.
            if (string.IsNullOrEmpty(job.Supply) || Find(Shelves(st), job.Supply) == null)
            {
                var shelves = Shelves(st);
                var pick = shelves.Find(x => IsShelf(x.Name));
                job.Supply = pick != null ? pick.Key : shelves.Count > 0 ? shelves[0].Key : "";
            }
            job.Status = "";
            _next = 0f;
            LabStations.Store(st);
            return $"{NameOf(emp)} ({RoleOf(emp)}) runs the {st.Spec.Name} now.";
        }

        // Step to the next shelf near the station. The supply wraps round;
        // the output steps back to "the supply shelf" after the last one.
        public static string NextShelf(LabStations.Station st, bool output)
        {
            var shelves = Shelves(st);
            if (shelves.Count == 0) return "No shelves near this station. Put a storage rack within 30 m of it.";
            var job = st.Job ?? (st.Job = new Job { Recipe = System.Math.Max(0, st.Recipe) });

            var current = output ? job.Output : job.Supply;
            int at = -1;
            for (int i = 0; i < shelves.Count; i++) if (shelves[i].Key == current) at = i;
            int next = at + 1;
            if (output)
            {
                if (next >= shelves.Count)
                {
                    job.Output = "";
                    LabStations.Store(st);
                    return "What's made goes on the supply shelf.";
                }
                job.Output = shelves[next].Key;
            }
            else
            {
                // The supply wraps back to the nearest shelf; the output instead steps to "none"
                // (the supply shelf).
                if (next >= shelves.Count) next = 0;
                job.Supply = shelves[next].Key;
            }
            _next = 0f;
            LabStations.Store(st);
            var s = shelves[next];
            return output
                ? $"What's made goes on the {s.Name} ({s.Dist:0} m away)."
                : $"Supplies come from the {s.Name} ({s.Dist:0} m away).";
        }

        public static string WorkerLabel(LabStations.Station st)
        {
            var job = st.Job;
            if (job == null || string.IsNullOrEmpty(job.Worker)) return "Worker: none";
            var emp = FindWorker(job.Worker);
            // A saved worker id that no longer matches anyone at an owned property.
            if (emp == null) return "Worker: gone (pick another)";
            return $"Worker: {NameOf(emp)} ({RoleOf(emp)})";
        }

        public static string ShelfLabel(LabStations.Station st, bool output)
        {
            var job = st.Job;
            string key = job == null ? "" : output ? job.Output : job.Supply;
            if (output && string.IsNullOrEmpty(key)) return "Goes to: the supply shelf";
            if (string.IsNullOrEmpty(key)) return "Supplies from: pick a shelf";
            var s = Find(Shelves(st), key);
            string where = s != null ? $"{s.Name} ({s.Dist:0} m)" : "a shelf that's gone";
            return output ? "Goes to: " + where : "Supplies from: " + where;
        }
    }
}
