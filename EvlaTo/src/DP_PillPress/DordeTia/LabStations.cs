/*
 * Keeps every placed lab station in All as a Station record. Store writes its queue, start time,
 * tray and helper job to the placement's text, and Parse reads them back. Load takes recipe inputs
 * from the lab stock and queues one quality value per batch. Once a second on the host, Update
 * compares the game-minute clock Now with Start and moves each finished batch into the tray
 * through Finish; every frame it also animates the moving parts of nearby working stations. Take
 * returns tray contents to the lab stock. Show repaints the lamp, the lights, the busy part, the
 * animations and the tray fill from the record, and guests pass Load and Take to LabNet and only
 * repaint.
 */
using S1API.GameTime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using DP_PillPress.ElleFen;
using DP_PillPress.ZenroLix;
using static DP_PillPress.ZenroLix.Placement;

namespace DP_PillPress.DordeTia
{
    /// <summary>
    /// One logic for every lab station, driven by StationSpec: put an input in, wait for game time to
    /// pass, find the finished product in the tray. The text "2|recipe|start|queue|tray" is the whole
    /// state of a station; it lives in the placement record.
    /// </summary>
    internal static class LabStations
    {
        /// <summary>
        /// Every live station: OnCreated fills it, OnRemoved and Reset empty it, and Update walks
        /// it each frame.
        /// </summary>
        public static readonly List<Station> All = new List<Station>();
        internal static float TimeScale = 1f;
        /// <summary>
        /// Unscaled time of the next once-a-second clock pass in Update; DevHour and DevFinish set
        /// it to 0 so a pass runs on the next frame.
        /// </summary>
        private static float _next;

        public static double Now
        {
            get
            {
                // Absolute game minutes: 1440 for each elapsed day plus the minutes into today,
                // e.g. day 2 and 390 minutes into the day give 3270. Any failure returns -1, which
                // callers treat as having no clock.
                try { return TimeManager.ElapsedDays * 1440.0 + TimeManager.GetMinutesFrom24HourTime(TimeManager.CurrentTime); }
                catch { return -1; }
            }
        }

        /// <summary>
        /// Grey material the lamp shows while idle, fetched through FortifyApi.Mat each time it is
        /// read.
        /// </summary>
        private static Material LampOff => FortifyApi.Mat(Kit.Prefix + "lamp_off", new Color(0.34f, 0.36f, 0.38f), 0, 0.5f);

        public static void Reset() { All.Clear(); }

        /// <summary>
        /// Real batch length in game minutes: the recipe's Minutes (60 with no recipe) times
        /// LabHost.TimeMult, with the multiplier floored at 0.05 and the result at 1; e.g. 90
        /// minutes at 0.5 gives 45, and at 0.01 gives 90 × 0.05 = 4.5.
        /// </summary>
        public static float Minutes(RecipeSpec r) => Mathf.Max(1f, (r?.Minutes ?? 60) * Mathf.Max(0.05f, LabHost.TimeMult));

        public static float Progress(Station st)
        {
            var r = st.Current;
            if (!st.Working || r == null) return 0;
            double now = Now;
            // Fraction of the head batch done, 0 to 1. Update advances Start by one batch length
            // as each batch finishes, so this measures the batch now at the head; with no clock it
            // shows 0.
            return now < 0 ? 0 : Mathf.Clamp01((float)((now - st.Start) / Minutes(r)));
        }

        /// <summary>
        /// Runtime record of one placed station, held both in Placed.State and in All.
        /// </summary>
        internal sealed class Station
        {
            public Placed P;
            public StationSpec Spec;
            /// <summary>
            /// Index into Spec.Recipes; an out-of-range value makes Current null.
            /// </summary>
            public int Recipe;
            public readonly List<int> Queue = new List<int>();   // batch qualities waiting to run, head first
            /// <summary>
            /// Game minute, on the Now scale, when the head batch began; -1 while idle.
            /// </summary>
            public double Start = -1;
            /// <summary>
            /// Finished output waiting for Take, merged into one Ready per id and quality.
            /// </summary>
            public readonly List<Ready> Tray = new List<Ready>();
            public readonly List<Anim> Anims = new List<Anim>();      // moving parts, animated while working
            public List<Light> Grow = new List<Light>();              // one per fixture while running; off at idle
            public Renderer Lamp;
            public Material LampOn;
            /// <summary>
            /// Tray count at the last Show, compared in Update to decide whether to repaint.
            /// </summary>
            public int ShownTray = -1;
            public GameObject Busy;
            public Transform[] TrayParts;
            public bool ShownOn;      // state last pushed to the lamp/Busy/moving parts — repaint only on change or placement
            public LabWorkers.Job Job; // the attached helper's job

            public RecipeSpec Current => Recipe >= 0 && Recipe < Spec.Recipes.Length ? Spec.Recipes[Recipe] : null;
            /// <summary>
            /// A queue read back from text with Start -1 doesn't count as working until Update
            /// gives it a start time.
            /// </summary>
            public bool Working => Queue.Count > 0 && Start >= 0;
            public int ReadyCount { get { int n = 0; foreach (var r in Tray) n += r.N; return n; } }
        }

        internal sealed class Ready { public string Id; public int Q; public int N; }    // id + quality in one bucket

        internal sealed class Anim { public Transform T; public Vector3 Home; public int Kind; public char Axis; public float A, B; }
        // Kind 0 spin: rate (deg/s), Axis = x|y|z in the model's own frame. Kind 1 bob (down) and 2 slide (right): amplitude (metres), period (seconds).

        // ---- spots ----------------------------------------------------------

        public static void OnCreated(Placed p)
        {
            // Only placements whose spec id names a station in the lab definition become stations.
            StationSpec spec = LabHost.Def.Station(p?.Spec?.Id);
            if (spec == null || p.Go == null) return;
            var st = new Station { P = p, Spec = spec };
            // The saved text is read before the parts are collected, so the Show call at the end
            // paints the restored state.
            Parse(st, p.Text);
            Transform root = p.Go.transform;
            Collect(st, root, spec.Spin, 0);
            Collect(st, root, spec.Bob, 1);
            Collect(st, root, spec.Slide, 2);
            var lamp = LabModels.Find(root, spec.Lamp);
            if (lamp != null)
            {
                st.Lamp = lamp.GetComponentInChildren<Renderer>();
                // The model's own lamp material serves as the lit look, and Show swaps it with
                // LampOff.
                if (st.Lamp != null) st.LampOn = st.Lamp.sharedMaterial;
                // A grow light gets real spot lights under its panel: one for a short fixture, two along a long one.
                if (spec.Lamp != null && spec.Lamp.StartsWith("GrowLight", StringComparison.Ordinal))
                    try
                    {
                        // Each mesh under the lamp part gets its own lights; if a step throws, the
                        // catch ends the loop and the lights already made are kept.
                        foreach (var mf in lamp.GetComponentsInChildren<MeshFilter>(true))
                        {
                            Mesh mesh = mf.sharedMesh;
                            if (mesh == null) continue;
                            Bounds c = mesh.bounds;
                            Transform t = mf.transform;
                            Vector3 wc = t.TransformPoint(c.center);
                            // The row of lights runs along the mesh's longer horizontal side, x or
                            // z.
                            bool side = c.size.x >= c.size.z;
                            // World-space vector spanning the full mesh length along that side.
                            Vector3 along = side ? t.TransformVector(new Vector3(c.size.x, 0, 0)) : t.TransformVector(new Vector3(0, 0, c.size.z));
                            // Height of the fixture's centre above the station root, at least 0.6
                            // m, which sets the light range below.
                            float len = along.magnitude, height = Mathf.Max(0.6f, wc.y - root.position.y);
                            // Fixtures longer than 0.8 m get two lights.
                            int n = len > 0.8f ? 2 : 1;
                            for (int i = 0; i < n; i++)
                            {
                                // Offset along the fixture: centre for one light, and for two
                                // lights 27% of the length either side of centre, e.g. about 0.32
                                // m each way on a 1.2 m panel.
                                float f = n == 1 ? 0 : i == 0 ? -0.27f : 0.27f;
                                var go = new GameObject("GrowSpot"); go.transform.SetParent(root, true);
                                // 3 cm below the panel's centre.
                                go.transform.position = wc + along * f - Vector3.up * 0.03f;
                                // Aimed straight down, with the station's forward used as the up
                                // vector for the spot's roll.
                                go.transform.rotation = Quaternion.LookRotation(Vector3.down, root.forward);
                                var lt = go.AddComponent<Light>();
                                lt.type = LightType.Spot; lt.spotAngle = 140; lt.innerSpotAngle = 80;
                                // Range reaches 2.5 m past the fixture height; a lone light gets
                                // intensity 6 and each light of a pair gets 4.5.
                                lt.range = height + 2.5f; lt.intensity = n == 1 ? 6f : 4.5f;
                                lt.color = new Color(1f, 0.88f, 0.96f); lt.shadows = LightShadows.None;
                                // Created switched off; Show turns them on only while the station
                                // is working.
                                lt.enabled = false; st.Grow.Add(lt);
                            }
                        }
                    }
                    catch { }
            }
            var busy = LabModels.Find(root, spec.Busy);
            if (busy != null) st.Busy = busy.gameObject;
            var tray = LabModels.Find(root, spec.Tray);
            if (tray != null)
            {
                var parts = new List<Transform>();
                for (int i = 0; i < tray.childCount; i++) parts.Add(tray.GetChild(i));
                // Each child of the tray part is one fill step; a tray with no children counts
                // whole as a single step.
                st.TrayParts = parts.Count > 0 ? parts.ToArray() : new[] { tray };
            }
            // Stored on the placement so OnRemoved, Reparse, CanPickUp and TryUse can reach the
            // record.
            p.State = st;
            All.Add(st);
            Show(st);
        }

        private static void Collect(Station st, Transform root, string[] parts, int kind)
        {
            if (parts == null) return;
            foreach (var raw in parts)
            {
                // Entries read name:axis:rate for spins and name:amplitude:period for bob and
                // slide. Missing fields keep the defaults y, 90 and 2, e.g. "Rotor:z:45" spins
                // Rotor about z at 45 deg/s.
                string[] q = raw.Split(':');
                var t = LabModels.Find(root, q[0]); if (t == null) continue;
                // Home is the rest rotation for a spin and the rest position otherwise; bob and
                // slide move away from it, and Show returns parts to it at idle.
                var a = new Anim { T = t, Home = kind == 0 ? t.localEulerAngles : t.localPosition, Kind = kind, Axis = 'y', A = 90, B = 2 };
                // A number that fails to parse sets the value to 0, not the default, because
                // TryParse always writes its out argument.
                if (kind == 0) { if (q.Length > 1 && q[1].Length > 0) a.Axis = q[1][0]; if (q.Length > 2) float.TryParse(q[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a.A); }
                else { if (q.Length > 1) float.TryParse(q[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a.A); if (q.Length > 2) float.TryParse(q[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a.B); }
                st.Anims.Add(a);
            }
        }

        public static void OnRemoved(Placed p)
        {
            // Only removes the record from All; the placement's text stays as it was.
            if (p?.State is Station st) All.Remove(st);
        }

        /// <summary>
        /// A placement that isn't a station can always be picked up; a station only when its queue
        /// and tray are both empty.
        /// </summary>
        public static bool CanPickUp(Placed p) => !(p?.State is Station st) || (st.Queue.Count == 0 && st.Tray.Count == 0);

        /// <summary>Re-read the station's text, for when it arrives after OnCreated has already read it.</summary>
        public static void Reparse(Placed p)
        {
            if (!(p?.State is Station st)) return;
            // Everything is reset first, because Parse only appends to the lists and returns early
            // on bad text, so empty or unreadable text leaves the station idle and empty.
            st.Queue.Clear(); st.Tray.Clear(); st.Recipe = 0; st.Start = -1; st.Job = null;
            Parse(st, p.Text);
            Show(st);
        }

        // ---- state text -----------------------------------------------------

        private static void Parse(Station st, string text)
        {
            // Format: 2|recipe|start|queue|tray, with an optional sixth job field. The queue is
            // comma-separated qualities and tray entries are id=quality=count joined by ';'. E.g.
            // "2|1|3270|3,2|Pill=2=5" is recipe 1 started at minute 3270, two batches queued and
            // five quality-2 Pill in the tray.
            if (string.IsNullOrEmpty(text)) return;
            var s = text.Split('|');
            // Text without the version tag 2 or with fewer than five fields is ignored.
            if (s.Length < 5 || s[0] != "2") return;
            int.TryParse(s[1], out st.Recipe);
            double.TryParse(s[2], NumberStyles.Float, CultureInfo.InvariantCulture, out st.Start);
            foreach (var q in s[3].Split(',')) if (int.TryParse(q, out int v)) st.Queue.Add(v);
            foreach (var e in s[4].Split(';'))
            {
                var c = e.Split('=');
                // Entries with the wrong shape, or with a count of zero or less, are dropped.
                if (c.Length == 3 && int.TryParse(c[1], out int q) && int.TryParse(c[2], out int n) && n > 0) st.Tray.Add(new Ready { Id = c[0], Q = q, N = n });
            }
            if (s.Length > 5) st.Job = LabWorkers.Read(s[5]);
        }

        public static void Store(Station st)
        {
            var sb = new StringBuilder("2|");
            // Invariant culture keeps the number readable by Parse whatever the locale.
            sb.Append(st.Recipe).Append('|').Append(st.Start.ToString(CultureInfo.InvariantCulture)).Append('|');
            sb.Append(string.Join(",", st.Queue)).Append('|');
            for (int i = 0; i < st.Tray.Count; i++) sb.Append(i > 0 ? ";" : "").Append(st.Tray[i].Id).Append('=').Append(st.Tray[i].Q).Append('=').Append(st.Tray[i].N);
            string job = LabWorkers.Write(st.Job);
            // The job field is added only when LabWorkers returns text, so a station without a
            // helper keeps five fields.
            if (job.Length > 0) sb.Append('|').Append(job);
            st.P.Text = sb.ToString();
            Placement.UpdateRecord(st.P);
        }

        // ---- use ------------------------------------------------------------

        public static bool TryUse(Placed p, RaycastHit hit, out string hint)
        {
            hint = null;
            if (!(p.State is Station st)) return false;
            RecipeSpec r = st.Current;
            // Time left is what remains of the head batch plus one full length for each batch
            // behind it; e.g. three 60-minute batches at 25% give 45 + 120 = 165 minutes.
            string verb = !st.Working || r == null ? "idle"
                : $"{st.Spec.Verb.ToLowerInvariant()} {r.Name} ({st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")}), {Progress(st) * 100:0}%, {LabScreen.Dur((1 - Progress(st)) * Minutes(r) + (st.Queue.Count - 1) * Minutes(r))} left";
            string done = st.ReadyCount > 0 ? $", {st.ReadyCount} ready to take" : "";
            string carry = CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
            string help = "";
            if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
            { Il2CppScheduleOne.Employees.Employee e = LabWorkers.FindWorker(st.Job.Worker); help = e != null ? ", run by " + LabWorkers.First(e) : ""; }
            hint = $"{st.Spec.Name}: {verb}{done}{help}    [{FortifyApi.UseKey}] Open{carry}";
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) LabScreen.Show(st);
            return true;
        }

        /// <summary>How many of this recipe's batches the lab can make from what it holds now.</summary>
        public static int CanMake(RecipeSpec r)
        {
            // Starts from a cap of 99, and each input lowers it to stock divided by the amount per
            // batch (amount floored at 1); e.g. holding 7 at 2 per batch allows 3. A recipe with
            // no inputs gives 0.
            int more = 99;
            foreach (var x in r.Inputs) more = Math.Min(more, LabInv.Have(x) / Math.Max(1, x.Qty));
            return r.Inputs.Length == 0 ? 0 : more;
        }

        /// <summary>Queues up to n batches of a recipe, taking the inputs from the lab's stock; returns how many were queued.</summary>
        public static int Load(Station st, int recipe, int n)
        {
            if (FortifyApi.IsGuest) return LabNet.GuestLoad(st, recipe, n);
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // Batches can only join a queue that runs the same recipe; an empty queue may switch
            // recipe.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;            // one recipe at a time
            RecipeSpec r = st.Spec.Recipes[recipe];
            int made = 0;
            for (int k = 0; k < n; k++)
            {
                // Checked again for every batch, since the previous batch has already taken its
                // share of the stock.
                if (CanMake(r) < 1) break;
                int cur = 0, baseAmt = 0; bool ok = true;
                // Take fills cur and baseAmt as inputs are drawn, and the quality formula below
                // reads them.
                foreach (var i in r.Inputs) if (!LabInv.Take(i, i.Qty, ref cur, ref baseAmt)) { ok = false; break; }
                // A failed take stops loading with a warning; batches queued earlier in this call
                // stay queued.
                if (!ok) { Kit.Log?.Warning(LabHost.Def.Title + ": couldn't take everything for a batch of " + r.Name + "."); break; }
                // Quality is 0 to 4. When the inputs report a base amount it is round(cur/baseAmt)
                // plus the recipe's Boost, clamped; otherwise it is the recipe's fixed Quality.
                // LabScreen.StepShift is then added and the result clamped again, e.g. cur 9 and
                // baseAmt 4 give round(2.25) = 2, Boost 1 makes 3, and a shift of 2 clamps to 4.
                int q = Mathf.Clamp((baseAmt > 0 ? Mathf.Clamp(Mathf.RoundToInt(cur / (float)baseAmt) + r.Boost, 0, 4) : r.Quality) + LabScreen.StepShift, 0, 4);
                st.Recipe = recipe;
                // Only a batch entering an empty or unstarted queue starts the clock; later
                // batches wait behind it.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = Now;
                st.Queue.Add(q);
                made++;
            }
            // Saved, repainted and sounded once after all batches are queued.
            if (made > 0) { Store(st); Show(st); LabHost.Sound(st.P, true); }
            return made;
        }

        public static int Take(Station st)
        {
            if (FortifyApi.IsGuest) return LabNet.GuestTake(st);
            int all = 0;
            for (int i = 0; i < st.Tray.Count; i++)
            {
                // Give may accept only part of a bucket; the rest stays in the tray for a later
                // Take.
                Ready rd = st.Tray[i]; int gave = LabInv.Give(rd.Id, rd.Q, rd.N); rd.N -= gave; all += gave;
            }
            st.Tray.RemoveAll(r => r.N <= 0);
            if (all > 0) { Store(st); Show(st); }
            return all;
        }

        // ---- clock ----------------------------------------------------------

        private static void Finish(Station st, int q)
        {
            // Called by Update for the head batch, with q being that batch's queued quality.
            RecipeSpec r = st.Current; if (r == null) return;
            string id;
            int qual;
            if (r.OutProduct != null)
            {
                // a product with a quality
                ProductSpec m = LabHost.Def.Product(r.OutProduct); if (m == null) return;
                // Product output keeps the batch quality, and LabProducts.Made is told about the
                // product.
                id = m.Id; qual = q; LabProducts.Made(m);
            }
            else { id = r.OutItem; qual = -1; }
            if (id == null) return;
            // Output joins an existing bucket with the same id and quality before a new one is
            // made.
            foreach (var rd in st.Tray) if (rd.Id == id && rd.Q == qual) { rd.N += r.OutQty; return; }
            st.Tray.Add(new Ready { Id = id, Q = qual, N = r.OutQty });
        }

        public static void Update()
        {
            // Moving parts run every frame but skip stations more than 40 m from the camera.
            float dt = Time.deltaTime; Vector3 cam = Vector3.zero; bool haveCam = false;
            try { Camera c = ZenroLix.Placement.GetCamera(); if (c != null) { cam = c.transform.position; haveCam = true; } } catch { }
            foreach (var st in All)
            {
                if (st.P?.Go == null || !st.Working) continue;
                // Compares squared distance with 40², so no square root is needed.
                if (haveCam && (st.P.Go.transform.position - cam).sqrMagnitude > 40f * 40f) continue;
                float t = Time.time;
                foreach (var a in st.Anims)
                {
                    if (a.T == null) continue;
                    // Spins turn by rate × frame time about the local axis (any axis but x or z
                    // means y). Bob and slide use absolute time: u = 0.5 + 0.5·sin(2πt/B) sweeps 0
                    // to 1 once per B seconds (B at least 0.1), moving the part between Home and A
                    // metres down or right.
                    if (a.Kind == 0) a.T.Rotate(a.Axis == 'x' ? Vector3.right : a.Axis == 'z' ? Vector3.forward : Vector3.up, a.A * dt, Space.Self);
                    else { float u = Mathf.Sin(t * Mathf.PI * 2f / Mathf.Max(0.1f, a.B)) * 0.5f + 0.5f; a.T.localPosition = a.Home + (a.Kind == 1 ? Vector3.down : Vector3.right) * (a.A * u); }
                }
            }
            // Everything below runs once a second.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            if (FortifyApi.IsGuest)
            {
                // The host owns every timer; a guest only repaints what the state text says.
                foreach (var st in All)
                    if (st.P?.Go != null && (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount)) Show(st);
                return;
            }
            // With no game clock, no batch can finish.
            double now = Now; if (now < 0) return;
            foreach (var st in All)
            {
                if (st.P?.Go == null) continue;
                bool changed = false;
                if (st.Queue.Count > 0 && st.Start < 0) { st.Start = now; changed = true; }            // saved mid-queue
                RecipeSpec r = st.Current;
                // Catches up several batches after a long gap. Each finished batch moves Start on
                // by exactly one length rather than to now, so spare time carries into the next,
                // e.g. Start 1000, 60-minute batches and now 1130: two finish, Start becomes 1120,
                // and the third is 10 minutes in.
                while (r != null && st.Queue.Count > 0 && st.Start >= 0 && now - st.Start >= Minutes(r))
                {
                    Finish(st, st.Queue[0]);
                    st.Queue.RemoveAt(0);
                    st.Start += Minutes(r);
                    changed = true;
                    // An emptied queue goes back to idle, and LabHost.Done is told.
                    if (st.Queue.Count == 0) { st.Start = -1; LabHost.Done(st); }
                }
                if (changed) { Store(st); Show(st); }
                // the state can also change without the clock moving; repaint when it does
                else if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount) Show(st);
            }
        }

        /// <summary>The lamp, the Busy part and the moving parts, from our own records — so a station you don't own agrees with one you do.</summary>
        internal static void Show(Station st)
        {
            // Records what is being painted, so the change checks in Update compare against it.
            bool on = st.ShownOn = st.Working; st.ShownTray = st.ReadyCount;
            if (st.Lamp != null) st.Lamp.sharedMaterial = on && st.LampOn != null ? st.LampOn : LampOff;
            foreach (var lt in st.Grow) if (lt != null) lt.enabled = on;
            if (st.Busy != null) st.Busy.SetActive(on);
            // At idle every moving part goes back to its Home rotation or position.
            if (!on) foreach (var a in st.Anims) { if (a.T == null) continue; if (a.Kind == 0) a.T.localEulerAngles = a.Home; else a.T.localPosition = a.Home; }
            // the tray parts fill with the stack, not a binary
            if (st.TrayParts == null) return;
            int n = st.ReadyCount, per = 0;
            // One batch of the largest-output recipe counts as a full tray.
            foreach (var r in st.Spec.Recipes) per = Math.Max(per, r.OutQty);
            // Visible parts scale with the ready count against that full tray, with at least one
            // shown once anything is ready; e.g. 4 parts, per 10 and 3 ready give ceil(1.2) = 2,
            // and 25 ready clamps to 4.
            int show = n <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(n / (float)Math.Max(1, per) * st.TrayParts.Length), 1, st.TrayParts.Length);
            for (int i = 0; i < st.TrayParts.Length; i++) if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < show);
        }

        // ---- developer ------------------------------------------------------

        public static void DevHour()
        {
            // Moving Start back 60 minutes makes the next clock pass see an extra hour; idle
            // stations are skipped.
            foreach (var st in All) if (st.Start >= 0) st.Start -= 60;
            _next = 0;
            Kit.Log?.Msg("Dev: an hour on every station.");
        }

        public static void DevFinish(Station st)
        {
            if (st?.Current != null && st.Start >= 0)
            {
                // Moves back by the whole queue's length plus one minute, e.g. three 45-minute
                // batches move Start back 136 minutes, so the next clock pass finishes all of
                // them.
                st.Start -= Minutes(st.Current) * st.Queue.Count + 1;     // push past every batch
                _next = 0;
            }
        }
    }

}
