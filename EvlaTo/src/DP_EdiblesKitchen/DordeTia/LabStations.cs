using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using MelonLoader;
using S1API.GameTime;
using DP_EdiblesKitchen.ZenroLix;
using static DP_EdiblesKitchen.ZenroLix.Placement;
using Il2CppScheduleOne.Employees;

namespace DP_EdiblesKitchen.DordeTia
{
    // what the lab's stations actually do.
    //
    // A station holds a queue: LOAD puts a batch in behind whatever is already running, so a second one waits its turn. The queue
    // keeps its order and each batch works out its own quality when it goes in. Only the batch at the front counts its time, and
    // a finished batch starts the next one's count from where it ended, so a long gap may finish several. TAKE moves whatever is
    // done into stock; finished batches of the same product and quality share one tray entry.
    // A guest, in multiplayer, hands its LOAD and TAKE to the host.
    internal static class LabStations
    {
        static float _next;

        public static double Now
        {
            // Absolute in-game minutes: for example, ElapsedDays 2 and 810 minutes into the day
            // give 2 * 1440 + 810 = 3690. It is -1 when the time cannot be read, and callers treat
            // any negative value as unknown.
            get { try { return TimeManager.ElapsedDays * 1440.0 + TimeManager.GetMinutesFrom24HourTime(TimeManager.CurrentTime); } catch { return -1.0; } }
        }
        static Material LampOff { get { return ElleFen.FortifyApi.Mat(ZenroLix.Kit.Prefix + "lamp_off", new Color(0.34f, 0.36f, 0.38f), 0f, 0.5f); } }// dull when the light is out

        /// <summary>
        /// Q is -1 for a plain item, so such items always merge whatever the batch's quality.
        /// </summary>
        internal sealed class Ready { public string Id; public int Q; public int N; }
        internal sealed class Anim { public Transform T; public Vector3 Home; public int Kind; public char Axis; public float A, B; } // kind 0 spin, 1 bob, 2 slide; B is bob's period

        // All of this world's stations; each entry knows its placement.
        public static readonly List<Station> All = new List<Station>();
        internal static float TimeScale = 1f;

        internal sealed class Station
        {
            public Placed P;
            public StationSpec Spec;
            public int Recipe;                                          // the recipe the batches in the queue are the same recipe of
            public readonly List<int> Queue = new List<int>();          // batches to run, in order: each one's quality, worked out when it was put in
            public double Start = -1;                                   // when the front batch started
            public readonly List<Ready> Tray = new List<Ready>();       // finished, taken into sellable stock with take
            public readonly List<Anim> Anims = new List<Anim>();        // what spins or bobs while working
            public Renderer Lamp; public Material LampOn; public GameObject Busy;
            public Transform[] TrayParts;                               // the output laid out part by part, so taking some shows some left
            public bool ShownOn; public List<Light> Grow = new List<Light>(); // the grow lights, one or two per light row
            public LabWorkers.Job Job;                                  // the worker's run at it, when one works here

            /// <summary>
            /// This is null when the recipe index is out of range for the spec, and everything that
            /// uses it then does nothing.
            /// </summary>
            public RecipeSpec Current { get { return Recipe >= 0 && Recipe < Spec.Recipes.Length ? Spec.Recipes[Recipe] : null; } }
            /// <summary>
            /// A queue with Start below zero is waiting; the next once-a-second pass starts its
            /// count.
            /// </summary>
            public bool Working { get { return Queue.Count > 0 && Start >= 0; } }
            public int ReadyCount { get { int n = 0; foreach (var y in Tray) n += y.N; return n; } }
            public int ShownTray = -1; // the tray as it was drawn, so a change is noticed and drawn again
        }

        public static void Reset() { All.Clear(); }

        /// <summary>
        /// For example, a 120-minute recipe with a multiplier of 0.5 takes 60 minutes. The
        /// multiplier is floored at 0.05, the result is never under one minute, and a null recipe
        /// counts as 60 minutes.
        /// </summary>
        public static float Minutes(RecipeSpec r) { return Mathf.Max(1f, (r != null ? r.Minutes : 60f) * Mathf.Max(0.05f, LabHost.TimeMult)); } // the lab's time multiplier on how long a batch takes

        public static float Progress(Station st)
        {
            var r = st.Current;
            if (!st.Working || r == null) return 0f;
            double n = Now;
            return n < 0 ? 0f : Mathf.Clamp01((float)((n - st.Start) / Minutes(r)));
        }

        public static void OnCreated(Placed p)
        {
            var s = LabHost.Def.Station(p != null ? p.Spec?.Id : null);
            if (s == null || p.Go == null) return;
            var st = new Station { P = p, Spec = s };
            Parse(st, p.Text);

            var root = p.Go.transform;
            Collect(st, root, s.Spin, 0);
            Collect(st, root, s.Bob, 1);
            Collect(st, root, s.Slide, 2);

            var lampGo = LabModels.Find(root, s.Lamp);
            if (lampGo != null)
            {
                st.Lamp = lampGo.GetComponentInChildren<Renderer>();
                if (st.Lamp != null) st.LampOn = st.Lamp.sharedMaterial;

                // A grow light gets real spot lights along each of its rows, pointing down onto what lies below.
                if (s.Lamp != null && s.Lamp.StartsWith("GrowLight", StringComparison.Ordinal))
                {
                    try
                    {
                        foreach (var mf in lampGo.GetComponentsInChildren<MeshFilter>(true))
                        {
                            var mesh = mf.sharedMesh;
                            if (mesh == null) continue;
                            var b = mesh.bounds;
                            var tr = mf.transform;
                            var centre = tr.TransformPoint(b.center);
                            // The longer horizontal side of the mesh bounds is taken as the row's
                            // direction.
                            var along = b.size.x >= b.size.z ? tr.TransformVector(new Vector3(b.size.x, 0, 0)) : tr.TransformVector(new Vector3(0, 0, b.size.z));
                            float len = along.magnitude;
                            float drop = Mathf.Max(0.6f, centre.y - root.position.y);
                            // A row longer than 0.8 gets two spots at ±0.27 of its length. For
                            // example, a row 1.5 long puts them 0.405 either side of its centre.
                            int spots = len > 0.8f ? 2 : 1;
                            for (int k = 0; k < spots; k++)
                            {
                                float t = spots == 1 ? 0f : (k == 0 ? -0.27f : 0.27f);
                                var g = new GameObject("GrowSpot");
                                // World position is kept on parenting, so the position set below
                                // is in world space.
                                g.transform.SetParent(root, true);
                                g.transform.position = centre + along * t - Vector3.up * 0.03f;
                                g.transform.rotation = Quaternion.LookRotation(Vector3.down, root.forward);
                                var sl = g.AddComponent<Light>();
                                sl.type = LightType.Spot;
                                sl.spotAngle = 140f;
                                sl.innerSpotAngle = 80f;
                                // The range covers the drop to the floor plus 2.5, and the drop is
                                // at least 0.6.
                                sl.range = drop + 2.5f;
                                sl.intensity = spots == 1 ? 6f : 4.5f;
                                sl.color = new Color(1f, 0.88f, 0.96f);
                                sl.shadows = LightShadows.None;
                                sl.enabled = false;
                                // off until the machine runs
                                st.Grow.Add(sl);
                            }
                        }
                    }
                    catch { /* the lamp itself still works */ }
                }
            }
            var busyGo = LabModels.Find(root, s.Busy);
            if (busyGo != null) st.Busy = busyGo.gameObject;
            var trayGo = LabModels.Find(root, s.Tray);
            // Each child of the tray is one part. A tray with no children is shown whole as a
            // single part.
            if (trayGo != null) { var parts = new List<Transform>(); for (int i = 0; i < trayGo.childCount; i++) parts.Add(trayGo.GetChild(i)); st.TrayParts = parts.Count > 0 ? parts.ToArray() : new[] { trayGo }; }

            p.State = st;
            All.Add(st);
            Show(st);
        }

        static void Collect(Station st, Transform root, string[] parts, int kind)
        {
            if (parts == null) return;
            for (int i = 0; i < parts.Length; i++)
            {
                // Entries read "name:axis:degrees per second" for spin and "name:distance:period"
                // for bob and slide. Defaults are axis y, 90 and 2. A number that fails to parse
                // becomes 0, because TryParse writes 0 on failure.
                var f = parts[i].Split(':');
                var t = LabModels.Find(root, f[0]);
                if (t == null) continue;
                // Home is the rotation for a spin and the position otherwise; Show puts the part
                // back there when work stops.
                var a = new Anim { T = t, Home = kind == 0 ? t.localEulerAngles : t.localPosition, Kind = kind, Axis = 'y', A = 90f, B = 2f };
                if (kind == 0) { if (f.Length > 1 && f[1].Length > 0) a.Axis = f[1][0]; if (f.Length > 2) float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a.A); }
                else
                {
                    if (f.Length > 1) float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a.A);
                    if (f.Length > 2) float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a.B);
                }
                st.Anims.Add(a);
            }
        }

        public static void OnRemoved(Placed p) { var st = p?.State as Station; if (st != null) All.Remove(st); }

        // Picked up only once every batch is done and everything has been taken.
        public static bool CanPickUp(Placed p) { var st = p?.State as Station; return st == null || (st.Queue.Count == 0 && st.Tray.Count == 0); }

        // Drops the station's state and reads it again from its saved text.
        public static void Reparse(Placed p)
        {
            if (p?.State is Station st)
            {
                // Parse only adds to what it finds, so everything is cleared first; a save it
                // rejects leaves an empty, idle station.
                st.Queue.Clear(); st.Tray.Clear(); st.Recipe = 0; st.Start = -1; st.Job = null;
                Parse(st, p.Text); Show(st);
            }
        }

        // 2|recipe|start|q,q,...|tray(id=q=n;...)[|the worker's line]
        static void Parse(Station st, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var f = text.Split('|');
            // Text with a different version or fewer than five fields is ignored entirely.
            if (f.Length < 5 || f[0] != "2") return;
            int.TryParse(f[1], out st.Recipe);
            double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out st.Start);
            // Entries that are not numbers are skipped, so an empty field gives an empty queue.
            foreach (var c in f[3].Split(',')) { int q; if (int.TryParse(c, out q)) st.Queue.Add(q); }
            foreach (var y in f[4].Split(';'))
            {
                var fy = y.Split('=');
                int q, n;
                // Entries that are malformed or have a count of zero or less are dropped.
                if (fy.Length == 3 && int.TryParse(fy[1], out q) && int.TryParse(fy[2], out n) && n > 0) st.Tray.Add(new Ready { Id = fy[0], Q = q, N = n });
            }
            if (f.Length > 5) st.Job = LabWorkers.Read(f[5]); // an older save carries no line, and gets none
        }
        // The line rides at the end and is written out only while there is one to keep, so a lab nobody works writes nothing more.
        public static void Store(Station st)
        {
            var sb = new StringBuilder("2|");
            // Invariant culture keeps the decimal separator the same whether the text is written
            // or read.
            sb.Append(st.Recipe).Append('|').Append(st.Start.ToString(CultureInfo.InvariantCulture)).Append('|');
            sb.Append(string.Join(",", st.Queue)).Append('|');
            for (int i = 0; i < st.Tray.Count; i++) { if (i > 0) sb.Append(';'); sb.Append(st.Tray[i].Id).Append('=').Append(st.Tray[i].Q).Append('=').Append(st.Tray[i].N); }
            var job = LabWorkers.Write(st.Job);
            if (job.Length > 0) sb.Append('|').Append(job); // a lab nobody works writes only the five fields
            st.P.Text = sb.ToString();
            UpdateRecord(st.P);
        }

        // The hint says what the station is doing, how far along and how long is left; USE opens its screen.
        public static bool TryUse(Placed p, RaycastHit hit, out string hint)
        {
            hint = null;
            var st = p.State as Station;
            if (st == null) return false;
            var r = st.Current;
            string head = !st.Working || r == null
                    ? "idle"
                    : (st.Spec.Verb.ToLowerInvariant() + " " + r.Name + " (" + st.Queue.Count + " batch" + (st.Queue.Count == 1 ? "" : "es") + "), " + (Progress(st) * 100f).ToString("0") + "%, " + LabScreen.Dur(((1f - Progress(st)) * Minutes(r)) + ((st.Queue.Count - 1) * Minutes(r))) + " left");
            string more = st.ReadyCount <= 0 ? "" : ", " + st.ReadyCount + " ready to take";
            string pick = CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
            string staff = "";
            if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
            {
                Employee e = LabWorkers.FindWorker(st.Job.Worker);
                staff = e != null ? ", run by " + LabWorkers.First(e) : "";
            }
            hint = st.Spec.Name + ": " + head + more + staff + "    [" + ElleFen.FortifyApi.UseKey + "] Open" + pick;
            // The screen opens from inside the hint poll, on the frame the use key goes down.
            if (ElleFen.FortifyApi.KeyDown(ElleFen.FortifyApi.UseKey)) LabScreen.Show(st);
            return true;
        }

        // How many batches the raw stock on hand would let the station run.
        public static int CanMake(RecipeSpec r)
        {
            // At most 99. Each input allows stock divided by quantity, rounded down; for example,
            // 7 on hand at 3 each allows 2. A quantity below 1 counts as 1.
            int n = 99;
            foreach (var f in r.Inputs) n = Math.Min(n, LabInv.Have(f) / Math.Max(1, f.Qty));
            // A recipe with no inputs can never be loaded.
            return r.Inputs.Length == 0 ? 0 : n;
        }

        // Put up to n more batches of a recipe on, while stock lasts. One that cannot be made from what is on hand stops the run,
        // with whatever was put in before it already on. A batch's quality is the average quality of what went in, plus the recipe's boost.
        public static int Load(Station st, int recipe, int n)
        {
            if (ElleFen.FortifyApi.IsGuest) return LabNet.GuestLoad(st, recipe, n);
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0; // the queue holds one recipe at a time
            var r = st.Spec.Recipes[recipe];
            int put = 0;
            for (int i = 0; i < n; i++)
            {
                // Checked again for every batch, because each batch taken lowers the stock.
                if (CanMake(r) < 1) break;
                int q0 = 0, tot = 0;
                bool ok = true;
                foreach (var f in r.Inputs) { if (!LabInv.Take(f, f.Qty, ref q0, ref tot)) { ok = false; break; } }
                if (!ok) { ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": couldn't take everything for a batch of " + r.Name + "."); break; }
                // The average input quality is rounded, the boost is added and the result clamped
                // to 0–4. Then StepShift is added and it is clamped again. For example, q0 11 over
                // tot 4 is 2.75, which rounds to 3; a boost of 1 makes 4 and a StepShift of -1
                // makes 3. With no quality-bearing input, the recipe's own Quality is used
                // instead.
                int q = Mathf.Clamp((tot > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)q0 / tot) + r.Boost, 0, 4) : r.Quality) + LabScreen.StepShift, 0, 4);
                st.Recipe = recipe;
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = Now; // the front batch starts its count now; the rest wait their turn
                st.Queue.Add(q);
                put++;
            }
            // Saved and redrawn once for the whole run, not once per batch.
            if (put > 0) { Store(st); Show(st); LabHost.Sound(st.P, true); }
            return put;
        }

        public static int Take(Station st)
        {
            if (ElleFen.FortifyApi.IsGuest) return LabNet.GuestTake(st);
            int moved = 0;
            foreach (var y in st.Tray)
            {
                // Give may move fewer than asked, and the rest stays in the tray.
                int did = LabInv.Give(y.Id, y.Q, y.N);
                y.N -= did;
                moved += did;
            }
            // Empty entries are removed only after the loop, since removing inside a foreach would
            // throw.
            st.Tray.RemoveAll(y => y.N <= 0);
            if (moved > 0) { Store(st); Show(st); }
            return moved;
        }

        static void Finish(Station st, int q)
        {
            var r = st.Current;
            if (r == null) return;
            string id; int quality;
            if (r.OutProduct != null)
            {
                var p = LabHost.Def.Product(r.OutProduct);
                if (p == null) return;
                id = p.Id; quality = q;
                LabProducts.Made(p); // a fresh variant becomes a sellable product the moment the first batch comes off
            }
            else { id = r.OutItem; quality = -1; }
            if (id == null) return;
            // Batches of the same product and quality add to one entry.
            foreach (var y in st.Tray)
                if (y.Id == id && y.Q == quality) { y.N += r.OutQty; return; }
            st.Tray.Add(new Ready { Id = id, Q = quality, N = r.OutQty });
        }

        public static void Update()
        {
            // Animation runs every frame; the bookkeeping below only once a second.
            float dt = Time.deltaTime;
            Vector3 cam = Vector3.zero; bool camOk = false;
            try { var c = Placement.GetCamera(); if (c != null) { cam = c.transform.position; camOk = true; } } catch { }
            foreach (var st in All)
            {
                if (st.P?.Go == null || !st.Working) continue;
                // 1600 is 40 units squared.
                if (camOk && (st.P.Go.transform.position - cam).sqrMagnitude > 1600f) continue; // not worth it out of sight
                float now = Time.time;
                foreach (var a in st.Anims)
                {
                    if (a.T == null) continue;
                    // A spin turns A degrees per second about its chosen local axis; any axis
                    // other than x or z means y.
                    if (a.Kind == 0) a.T.Rotate(a.Axis == 'x' ? Vector3.right : a.Axis == 'z' ? Vector3.forward : Vector3.up, a.A * dt, Space.Self);
                    else
                    {
                        // The wave runs from 0 to 1 once every B seconds, with B floored at 0.1. A
                        // part is moved from Home by up to A, downward for bob and to the right
                        // for slide.
                        float wave = Mathf.Sin(now * Mathf.PI * 2f / Mathf.Max(0.1f, a.B)) * 0.5f + 0.5f;
                        a.T.localPosition = a.Home + (a.Kind == 1 ? Vector3.down : Vector3.right) * (a.A * wave);
                    }
                }
            }

            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            if (ElleFen.FortifyApi.IsGuest)
            {
                // A guest runs no batches; it only redraws what changed.
                foreach (var st in All) if (st.P?.Go != null && (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount)) Show(st);
                return;
            }
            double n = Now;
            if (n < 0) return;
            foreach (var st in All)
            {
                if (st.P?.Go == null) continue;
                bool dirty = false;
                if (st.Queue.Count > 0 && st.Start < 0) { st.Start = n; dirty = true; } // a queue that was not running starts now
                // The queue holds one recipe, so one batch length serves every batch finished
                // below.
                var r = st.Current;
                // For example, with Start at 100, 60-minute batches and now at 250, batches finish
                // at 160 and 220, and the third is 30 minutes in.
                while (r != null && st.Queue.Count > 0 && st.Start >= 0 && n - st.Start >= Minutes(r)) // a long gap may finish more than one
                {
                    Finish(st, st.Queue[0]);
                    st.Queue.RemoveAt(0);
                    // Start moves on by exactly one batch, not to now, so leftover time carries
                    // into the next batch.
                    st.Start += Minutes(r);
                    dirty = true;
                    if (st.Queue.Count == 0) { st.Start = -1; LabHost.Done(st); }
                }
                if (dirty) { Store(st); Show(st); }
                else if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount)
                    Show(st); // changed elsewhere since it was last drawn
            }
        }

        internal static void Show(Station st)
        {
            // What was drawn is recorded so Update can tell when the state has changed since.
            bool on = st.ShownOn = st.Working;
            st.ShownTray = st.ReadyCount;
            // LampOn is the model's own material, taken when the station was created.
            if (st.Lamp != null) st.Lamp.sharedMaterial = on && st.LampOn != null ? st.LampOn : LampOff;
            foreach (var l in st.Grow) if (l != null) l.enabled = on; // only the machine that runs lights the plants
            if (st.Busy != null) st.Busy.SetActive(on);
            if (!on)
                foreach (var a in st.Anims)
                {
                    if (a.T == null) continue;
                    if (a.Kind == 0) a.T.localEulerAngles = a.Home; else a.T.localPosition = a.Home;
                }
            if (st.TrayParts == null) return;
            int n = st.ReadyCount, m = 0;
            foreach (var r in st.Spec.Recipes) m = Math.Max(m, r.OutQty);
            // Tray parts are shown in proportion to the largest output of any recipe, with at
            // least one whenever anything is ready. For example, 4 parts, a largest output of 10
            // and 3 ready give ceil(1.2) = 2 parts.
            int shown = n <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt((float)n / Math.Max(1, m) * st.TrayParts.Length), 1, st.TrayParts.Length);
            for (int i = 0; i < st.TrayParts.Length; i++) if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < shown);
        }

        public static void DevHour() // for testing without waiting a real batch out: an hour off every station's count
        {
            // Moving Start back counts as elapsed time, and clearing _next makes the next Update
            // settle it at once.
            foreach (var st in All) if (st.Start >= 0) st.Start -= 60;
            _next = 0;
            ZenroLix.Kit.Log?.Msg("Dev: an hour on every station.");
        }

        public static void DevFinish(Station st) // dev: this station's batches are all done, so the tray shows them now
        {
            if (st == null || st.Current == null || st.Start < 0) return;
            st.Start -= Minutes(st.Current) * st.Queue.Count + 1; // enough to cover every batch in the queue
            _next = 0;
        }
    }
}
