/*
 * Tracks each placed lab station's run: a queue holding one quality per batch, the game minute the
 * front batch started, and a tray of finished output, all kept in the placed object's text in a
 * pipe-separated "2|..." format. OnCreated builds a Station from a placement, reads that text,
 * finds the model's moving parts, lamp, busy and tray parts, then shows the state. Load takes
 * inputs from inventory into the queue and Take hands tray contents back. Update animates working
 * stations every frame; once a second the host finishes every batch whose time has passed, then
 * stores and re-shows. Guests route Load and Take through LabNet and only refresh looks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MelonLoader;
using UnityEngine;
using S1API.GameTime;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Employees;
using DP_VapeLab.ElleFen;
using DP_VapeLab.ZenroLix;
using M = DP_VapeLab.ZenroLix.Kit;
using Placed = DP_VapeLab.ZenroLix.Placement.Placed;

namespace DP_VapeLab.DordeTia
{
    /// <summary>Idle stations, the work under way (a queue of batches, in state v2) and what has been finished and is waiting in the tray.</summary>
    internal static class LabStations
    {
        /// <summary>
        /// Every station built by OnCreated; OnRemoved drops one and Reset empties it, and Update
        /// walks it each frame.
        /// </summary>
        public static readonly List<Station> All = new List<Station>();
        /// <summary>
        /// Unscaled time of the next once-a-second pass; DevHour and DevFinish set it to zero to
        /// force a pass on the next Update.
        /// </summary>
        private static float _next;

        /// <summary>
        /// Finish stacks output into an existing entry only when both Id and Q match, so one
        /// product at two qualities takes two entries.
        /// </summary>
        internal sealed class Ready { public string Id; public int Q; public int N; } // q = -1: an item, not a product

        /// <summary>
        /// Home is the local euler angles for a spin and the local position for bob or slide; A is
        /// degrees per second for a spin and a distance for bob or slide, B the period in seconds.
        /// </summary>
        internal sealed class Anim { public Transform T; public Vector3 Home; public int Kind; public char Axis; public float A; public float B; } // 0 spin, 1 bob, 2 slide

        internal static float TimeScale = 1f;

        /// <summary>A station day, in minutes from day 1 00:00, or -1 before the game time is known.</summary>
        public static double Now
        {
            get
            {
                // Minutes since day 1 began, e.g. ElapsedDays 1 and 810 minutes into the day give
                // 1440 + 810 = 2250; any exception gives -1, which callers read as time not yet
                // known.
                try { return TimeManager.ElapsedDays * 1440.0 + TimeManager.GetMinutesFrom24HourTime(TimeManager.CurrentTime); }
                catch { return -1.0; }
            }
        }

        /// <summary>
        /// Live state of one placed station; Queue and Tray round-trip through Store and Parse, the
        /// rest is rebuilt from the model.
        /// </summary>
        internal sealed class Station
        {
            public Placed P;
            public StationSpec Spec;
            public int Recipe;
            public readonly List<int> Queue = new List<int>();
            /// <summary>
            /// Game minute the front batch began, or -1 when no run is going.
            /// </summary>
            public double Start = -1;
            public readonly List<Ready> Tray = new List<Ready>();
            public Renderer Lamp;
            public Material LampOn;
            public readonly List<Anim> Anims = new List<Anim>();
            public List<Light> Grow = new List<Light>();
            public GameObject Busy;
            public Transform[] TrayParts;
            public bool ShownOn;
            /// <summary>
            /// What Show last applied, so the per-second pass re-shows only when Working or
            /// ReadyCount has changed.
            /// </summary>
            public int ShownTray = -1;
            public LabWorkers.Job Job;

            /// <summary>
            /// Null when Recipe is out of range, which stops progress and finishing.
            /// </summary>
            public RecipeSpec Current => (Recipe >= 0 && Recipe < Spec.Recipes.Length) ? Spec.Recipes[Recipe] : null;
            /// <summary>
            /// A queue read in with Start -1 is not yet working; the next host pass sets Start and
            /// starts it.
            /// </summary>
            public bool Working => Queue.Count > 0 && Start >= 0;
            /// <summary>
            /// Total item count across all entries, not the number of entries.
            /// </summary>
            public int ReadyCount { get { var s = 0; foreach (var r in Tray) s += r.N; return s; } }
        }

        /// <summary>
        /// Grey material swapped onto the lamp while the station is idle.
        /// </summary>
        private static Material LampOff => FortifyApi.Mat(M.Prefix + "lamp_off", new Color(0.34f, 0.36f, 0.38f), 0f, 0.5f);

        public static void Reset() => All.Clear();

        /// <summary>In-game minutes a batch runs, scaled by the pack's time multiplier; at least one.</summary>
        public static float Minutes(RecipeSpec r)
            => Mathf.Max(1f, (r?.Minutes ?? 60f) * Mathf.Max(0.05f, LabHost.TimeMult));

        /// <summary>Share of the front batch done.</summary>
        public static float Progress(Station st)
        {
            var r = st.Current;
            if (!st.Working || r == null) return 0f;
            double now = Now;
            if (now < 0) return 0f;
            // E.g. Start 1000, now 1015 and a 30-minute batch give 0.5; the clamp keeps an overdue
            // batch at 1 until the next pass finishes it.
            return Mathf.Clamp01((float)((now - st.Start) / Minutes(r)));
        }

        // ---- places ----------------------------------------------------------

        public static void OnCreated(Placed p)
        {
            // An unknown spec id or a missing game object leaves the placement with no Station
            // state, so every other method treats it as a plain object.
            var spec = LabHost.Def.Station(p?.Spec?.Id);
            if (spec == null || p.Go == null) return;
            var st = new Station { P = p, Spec = spec };
            Parse(st, p.Text);
            var tr = p.Go.transform;
            // Kinds 0, 1 and 2 are spin, bob and slide, as Update reads them.
            Collect(st, tr, spec.Spin, 0);
            Collect(st, tr, spec.Bob, 1);
            Collect(st, tr, spec.Slide, 2);
            var lampT = LabModels.Find(tr, spec.Lamp);
            if (lampT != null)
            {
                st.Lamp = lampT.GetComponentInChildren<Renderer>();
                // Remembers the model's own lamp material so Show can put it back after LampOff.
                if (st.Lamp != null) st.LampOn = st.Lamp.sharedMaterial;
                // A GrowLight gets a spotlight from its own glow strip down onto the bench.
                if (spec.Lamp != null && spec.Lamp.StartsWith("GrowLight", StringComparison.Ordinal))
                    try
                    {
                        foreach (var mf in lampT.GetComponentsInChildren<MeshFilter>(true))
                        {
                            var me = mf.sharedMesh;
                            if (me == null) continue;
                            var bnd = me.bounds;
                            var t = mf.transform;
                            var wc = t.TransformPoint(bnd.center);
                            // The mesh's longer horizontal axis, x or z, in world space and at
                            // full length, so the spots can be spread along the strip.
                            var wax = bnd.size.x >= bnd.size.z ? t.TransformVector(new Vector3(bnd.size.x, 0, 0)) : t.TransformVector(new Vector3(0, 0, bnd.size.z));
                            float len = wax.magnitude;
                            // Height of the strip above the station's root, at least 0.6, used for
                            // the light range.
                            float drop = Mathf.Max(0.6f, wc.y - tr.position.y);
                            int spots = len > 0.8f ? 2 : 1;
                            for (int s = 0; s < spots; s++)
                            {
                                // A strip longer than 0.8 gets two spots at 0.27 of its length
                                // either side of the centre, e.g. 0.27 each side for a strip 1.0
                                // long; a shorter one gets one brighter spot at the centre.
                                float off = spots == 1 ? 0f : (s == 0 ? -0.27f : 0.27f);
                                var go = new GameObject("GrowSpot");
                                // Parented to the station while keeping world position, so the
                                // spots move and vanish with it.
                                go.transform.SetParent(tr, true);
                                go.transform.position = wc + wax * off - Vector3.up * 0.03f;
                                go.transform.rotation = Quaternion.LookRotation(Vector3.down, tr.forward);
                                var lt = go.AddComponent<Light>();
                                lt.type = LightType.Spot;
                                lt.spotAngle = 140f; lt.innerSpotAngle = 80f;
                                lt.range = drop + 2.5f; // reaches the bench below
                                lt.intensity = spots == 1 ? 6f : 4.5f;
                                lt.color = new Color(1.00f, 0.88f, 0.96f); // pinkish white
                                lt.shadows = LightShadows.None;
                                // Starts dark; Show turns the spots on only while the station is
                                // working.
                                lt.enabled = false;
                                st.Grow.Add(lt);
                            }
                        }
                    }
                    catch { }
            }
            var busyT = LabModels.Find(tr, spec.Busy);
            if (busyT != null) st.Busy = busyT.gameObject;
            var trayT = LabModels.Find(tr, spec.Tray);
            if (trayT != null)
            {
                var parts = new List<Transform>();
                for (int i = 0; i < trayT.childCount; i++) parts.Add(trayT.GetChild(i));
                // Each child of the tray is one stack to show or hide; a tray with no children is
                // shown or hidden as a whole.
                st.TrayParts = parts.Count > 0 ? parts.ToArray() : new[] { trayT };
            }
            // Setting State is what lets OnRemoved, CanPickUp, Reparse and TryUse recognise this
            // placement as a station.
            p.State = st;
            All.Add(st);
            Show(st);
        }

        private static void Collect(Station st, Transform root, string[] parts, int kind)
        {
            if (parts == null) return;
            for (int i = 0; i < parts.Length; i++)
            {
                // Entries are "part:axis:speed" for a spin and "part:distance:period" for bob or
                // slide; missing fields keep axis y, A 90 and B 2. An unreadable number sets the
                // value to zero, since TryParse writes its out value even when it fails.
                var f = parts[i].Split(':');
                var t = LabModels.Find(root, f[0]);
                if (t == null) continue;
                var an = new Anim { T = t, Home = kind == 0 ? t.localEulerAngles : t.localPosition, Kind = kind, Axis = 'y', A = 90f, B = 2f };
                if (kind == 0)
                {
                    if (f.Length > 1 && f[1].Length > 0) an.Axis = f[1][0];
                    if (f.Length > 2) float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out an.A);
                }
                else
                {
                    if (f.Length > 1) float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out an.A);
                    if (f.Length > 2) float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out an.B);
                }
                st.Anims.Add(an);
            }
        }

        public static void OnRemoved(Placed p)
        {
            if (p?.State is Station st) All.Remove(st);
        }

        /// <summary>
        /// A placement that isn't a station can always be picked up; a station only when nothing is
        /// queued and the tray is empty.
        /// </summary>
        public static bool CanPickUp(Placed p) => !(p?.State is Station st) || (st.Queue.Count == 0 && st.Tray.Count == 0);

        /// <summary>After a load/move or some other redo of the text: the run is rebuilt from it, and the labels and the moving parts follow.</summary>
        public static void Reparse(Placed p)
        {
            if (!(p?.State is Station st)) return;
            // Parse only adds to Queue and Tray and leaves fields as they are on empty or
            // malformed text, so everything is reset first; bad text then yields an idle station
            // on recipe 0.
            st.Queue.Clear(); st.Tray.Clear(); st.Recipe = 0; st.Start = -1; st.Job = null;
            Parse(st, p.Text);
            Show(st);
        }

        // ---- the save state: v2|recipe|start|q,q,...|id=q=n;... [|job] --------

        private static void Parse(Station st, string text)
        {
            // E.g. "2|1|2250|3,2|a=3=4" gives recipe 1, start 2250, a queue of qualities 3 and 2
            // and four of "a" at quality 3; text with fewer than five fields or another version
            // tag is ignored.
            if (string.IsNullOrEmpty(text)) return;
            var f = text.Split('|');
            if (f.Length < 5 || f[0] != "2") return;
            int.TryParse(f[1], out st.Recipe);
            double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out st.Start);
            foreach (var part in f[3].Split(','))
                if (int.TryParse(part, out int q)) st.Queue.Add(q);
            foreach (var row in f[4].Split(';'))
            {
                var b = row.Split('=');
                // Rows without three fields or with a count of zero or less are dropped, so an
                // empty tray field adds nothing.
                if (b.Length == 3 && int.TryParse(b[1], out int q) && int.TryParse(b[2], out int n) && n > 0)
                    st.Tray.Add(new Ready { Id = b[0], Q = q, N = n });
            }
            // An optional sixth field holds the worker job, read by LabWorkers.
            if (f.Length > 5) st.Job = LabWorkers.Read(f[5]);
        }

        public static void Store(Station st)
        {
            // Writes the fields in the same order Parse reads them; an empty queue gives an empty
            // field, which Parse skips.
            var sb = new StringBuilder("2|");
            sb.Append(st.Recipe).Append('|').Append(st.Start.ToString(CultureInfo.InvariantCulture)).Append('|');
            sb.Append(string.Join(",", st.Queue)).Append('|');
            for (int i = 0; i < st.Tray.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(st.Tray[i].Id).Append('=').Append(st.Tray[i].Q).Append('=').Append(st.Tray[i].N);
            }
            string job = LabWorkers.Write(st.Job);
            if (job.Length > 0) sb.Append('|').Append(job);
            st.P.Text = sb.ToString();
            // Keeps the placement's saved record in step with the new text.
            Placement.UpdateRecord(st.P);
        }

        // ---- use: status, loading ---------------------------------------------

        public static bool TryUse(Placed p, RaycastHit hit, out string hint)
        {
            hint = null;
            if (!(p.State is Station st)) return false;
            // Time left counts the rest of the front batch plus every later batch, e.g. three
            // 30-minute batches at 40% give 0.6 × 30 + 2 × 30 = 78 minutes.
            string status = st.Working && st.Current != null
                ? st.Spec.Verb.ToLowerInvariant() + " " + st.Current.Name + " (" + st.Queue.Count + " batch" + (st.Queue.Count == 1 ? "" : "es") + "), "
                  + (Progress(st) * 100f).ToString("0") + "%, " + LabScreen.Dur((1f - Progress(st)) * Minutes(st.Current) + (st.Queue.Count - 1) * Minutes(st.Current)) + " left"
                : "idle";
            string ready = st.ReadyCount > 0 ? ", " + st.ReadyCount + " ready to take" : "";
            string drop = CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
            string boss = "";
            if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
            {
                var w = LabWorkers.FindWorker(st.Job.Worker);
                boss = w != null ? ", run by " + LabWorkers.First(w) : "";
            }
            hint = st.Spec.Name + ": " + status + ready + boss + "    [" + FortifyApi.UseKey + "] Open" + drop;
            // Returning true shows the hint even when the key isn't pressed.
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) LabScreen.Show(st);
            return true;
        }

        public static int CanMake(RecipeSpec r)
        {
            // Batches the inventory covers, capped at 99, e.g. needing 2 of one input with 7 held
            // and 1 of another with 5 held gives min(3, 5) = 3; a recipe with no inputs gives 0.
            int max = 99;
            foreach (var input in r.Inputs) max = Math.Min(max, LabInv.Have(input) / Math.Max(1, input.Qty));
            return r.Inputs.Length == 0 ? 0 : max;
        }

        /// <summary>Takes the raw goods for up to n batches of the recipe and puts them in the queue; a guest asks the server instead.</summary>
        public static int Load(Station st, int recipe, int n)
        {
            if (FortifyApi.IsGuest) return LabNet.GuestLoad(st, recipe, n);
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // A queue holds one recipe only, since Finish and Progress read every batch through
            // Current.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
            var r = st.Spec.Recipes[recipe];
            int loaded = 0;
            for (int i = 0; i < n; i++)
            {
                if (CanMake(r) < 1) break;
                int qualitySum = 0, units = 0;
                bool ok = true;
                foreach (var input in r.Inputs)
                    if (!LabInv.Take(input, input.Qty, ref qualitySum, ref units)) { ok = false; break; }
                if (!ok) { M.Log?.Warning(LabHost.Def.Title + ": couldn't take everything for a batch of " + r.Name + "."); break; }
                // Average input quality plus the recipe's Boost, e.g. quality sum 7 over 3 units
                // rounds to 2, and Boost 1 makes 3; with no units counted the recipe's fixed
                // Quality is used. Both results are kept to 0..4.
                int q = units > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)qualitySum / units) + r.Boost, 0, 4) : r.Quality;
                q = Mathf.Clamp(q + LabScreen.StepShift, 0, 4);
                st.Recipe = recipe;
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = Now; // the run starts on this batch; later ones ride on its end
                st.Queue.Add(q);
                loaded++;
            }
            // Saved, shown and sounded once for the whole load rather than per batch.
            if (loaded > 0) { Store(st); Show(st); LabHost.Sound(st.P, true); }
            return loaded;
        }

        public static int Take(Station st)
        {
            if (FortifyApi.IsGuest) return LabNet.GuestTake(st);
            int moved = 0;
            for (int i = 0; i < st.Tray.Count; i++)
            {
                var e = st.Tray[i];
                int left = LabInv.Give(e.Id, e.Q, e.N);
                // Give's result is the amount moved, so a stack of 5 with 3 accepted keeps 2 in
                // the tray and entries at zero are removed after the loop.
                e.N -= left;
                moved += left;
            }
            st.Tray.RemoveAll(e => e.N <= 0);
            if (moved > 0) { Store(st); Show(st); }
            return moved;
        }

        /// <summary>One batch finished: the output goes to the tray, on its own or stacked with a matching entry.</summary>
        private static void Finish(Station st, int q)
        {
            var r = st.Current;
            if (r == null) return;
            string outId;
            int outQ;
            if (r.OutProduct != null)
            {
                var prod = LabHost.Def.Product(r.OutProduct);
                if (prod == null) return;
                outId = prod.Id;
                // Products keep the batch's quality; items use -1, so all items with one id stack
                // together.
                outQ = q;
                LabProducts.Made(prod);
            }
            else { outId = r.OutItem; outQ = -1; }
            if (outId == null) return;
            foreach (var e in st.Tray)
                if (e.Id == outId && e.Q == outQ) { e.N += r.OutQty; return; }
            st.Tray.Add(new Ready { Id = outId, Q = outQ, N = r.OutQty });
        }

        public static void Update()
        {
            float dt = Time.deltaTime;
            var cam = Vector3.zero;
            bool haveCam = false;
            try { var c = Placement.GetCamera(); if (c != null) { cam = c.transform.position; haveCam = true; } } catch { }
            foreach (var st in All)
            {
                if (st.P?.Go == null || !st.Working) continue;
                // Skips animating stations more than 40 units from the camera (1600 is 40
                // squared); with no camera found, every working station animates.
                if (haveCam && (st.P.Go.transform.position - cam).sqrMagnitude > 1600f) continue;
                float now = Time.time;
                foreach (var an in st.Anims)
                {
                    if (an.T == null) continue;
                    // Any axis letter other than x or z spins about y.
                    if (an.Kind == 0) an.T.Rotate(an.Axis == 'x' ? Vector3.right : an.Axis == 'z' ? Vector3.forward : Vector3.up, an.A * dt, Space.Self);
                    else
                    {
                        // k swings between 0 and 1 once every B seconds, so the part moves from
                        // Home down (bob) or along +x (slide) by up to A.
                        float k = Mathf.Sin(now * Mathf.PI * 2f / Mathf.Max(0.1f, an.B)) * 0.5f + 0.5f; // 0..1
                        an.T.localPosition = an.Home + (an.Kind == 1 ? Vector3.down : Vector3.right) * (an.A * k);
                    }
                }
            }
            // Batch completion and look refreshes run at most once per real second, apart from the
            // forced pass.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            if (FortifyApi.IsGuest)
            {
                // a guest doesn't run the lines: the server's verdict fills the trays, and the looks follow the runs as they are
                foreach (var s in All) if (s.P?.Go != null && (s.ShownOn != s.Working || s.ShownTray != s.ReadyCount)) Show(s);
                return;
            }
            double now2 = Now;
            if (now2 < 0) return;
            foreach (var st in All)
            {
                if (st.P?.Go == null) continue;
                bool dirty = false;
                if (st.Queue.Count > 0 && st.Start < 0) { st.Start = now2; dirty = true; } // a run read in with nothing going
                var r = st.Current;
                // Catches up on every batch due, e.g. Start 1000, 30-minute batches and now 1075
                // finish two, leave Start at 1060 and the third 15 minutes in.
                while (r != null && st.Queue.Count > 0 && st.Start >= 0 && now2 - st.Start >= Minutes(r))
                {
                    Finish(st, st.Queue[0]);
                    st.Queue.RemoveAt(0);
                    st.Start += Minutes(r); // the next batch is already under way
                    dirty = true;
                    // An emptied queue ends the run and LabHost is told the station is done.
                    if (st.Queue.Count == 0) { st.Start = -1; LabHost.Done(st); }
                }
                // The save text is rewritten only when a batch finished or a run was started.
                if (dirty) { Store(st); Show(st); }
                else if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount) Show(st);
            }
        }

        /// <summary>Lamp, busy parts and the shown part of the stacks: the tray shows only what is worth showing.</summary>
        internal static void Show(Station st)
        {
            bool on = st.Working;
            st.ShownOn = on;
            st.ShownTray = st.ReadyCount;
            if (st.Lamp != null) st.Lamp.sharedMaterial = on && st.LampOn != null ? st.LampOn : LampOff;
            if (st.Grow != null) foreach (var lt in st.Grow) if (lt != null) lt.enabled = on;
            if (st.Busy != null) st.Busy.SetActive(on);
            // An idle station's moving parts snap back to their home pose.
            if (!on)
                foreach (var an in st.Anims)
                {
                    if (an.T == null) continue;
                    if (an.Kind == 0) an.T.localEulerAngles = an.Home; else an.T.localPosition = an.Home;
                }
            if (st.TrayParts == null) return;
            int total = st.ReadyCount;
            int perBox = 0;
            foreach (var r in st.Spec.Recipes) perBox = Math.Max(perBox, r.OutQty);
            // Stacks shown grow with the tray against the largest batch size, e.g. 4 stacks,
            // largest OutQty 10 and 3 ready give ceil(1.2) = 2 stacks; 25 ready clamps to 4, and
            // any output shows at least one.
            int show = total > 0 ? Mathf.Clamp(Mathf.CeilToInt((float)total / Math.Max(1, perBox) * st.TrayParts.Length), 1, st.TrayParts.Length) : 0;
            for (int i = 0; i < st.TrayParts.Length; i++)
                if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < show);
        }

        public static void DevHour()
        {
            // Moves every running station's start an hour back and forces a pass, which finishes
            // any batch now due.
            foreach (var b in All) if (b.Start >= 0) b.Start -= 60;
            _next = 0;
            M.Log?.Msg("Dev: an hour on every station.");
        }

        /// <summary>Dev: move a running queue past its end, so the next tick finishes it.</summary>
        public static void DevFinish(Station st)
        {
            // Moves the start back by the whole queue's time plus one minute, e.g. 3 batches of 30
            // minutes by 91, so the next pass finishes all of them.
            if (st?.Current != null && st.Start >= 0) { st.Start -= Minutes(st.Current) * st.Queue.Count + 1; _next = 0; }
        }
    }
}
