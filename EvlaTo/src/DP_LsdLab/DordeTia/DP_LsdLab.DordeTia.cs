/*
 * Runs a lab's timed production stations, adds the lab's drug type to special customer
 * preferences, and sets up the supplier NPC who sells lab gear. LabStations keeps one Station per
 * placed object in All. OnCreated builds it from its spec and saved text, Load queues batches,
 * Update finishes them against the game clock, and Take empties the tray into the inventory. Every
 * state change goes through Store, which writes the station back to its placed record's Text, and
 * Parse reads it back. Show brings lamps, lights, busy parts, animations and tray models in line
 * with the station's state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DP_LsdLab.ZenroLix;
using static DP_LsdLab.ZenroLix.Placement;
using MelonLoader;
using S1API.Entities;
using S1API.GameTime;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Employees;
using DP_LsdLab.ElleFen;

namespace DP_LsdLab.DordeTia
{
    /// <summary>
    /// Adds the lab's compatible drug type to the preferences of every special customer group,
    /// once for each special customer manager the world has.
    /// </summary>
    internal static class LabSpecials
    {
        /// <summary>
        /// Unscaled time before which Tick does nothing; it is pushed 5 seconds ahead per check, or
        /// 60 after an exception.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Instance ID of the manager already handled, or -1 so the next Tick with a loaded manager
        /// handles it.
        /// </summary>
        private static int _doneFor = -1;
        /// <summary>
        /// Last list of each group's drug preferences, written as "Name: a b; " per group.
        /// </summary>
        public static string Report = "";

        /// <summary>
        /// Once for the manager instance the world has: the groups list is empty until it has
        /// loaded, so this looks again every few seconds until it is.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            // Set before the work, so an early return still waits 5 seconds before the next try.
            _next = Time.unscaledTime + 5f;
            try
            {
                LabDef d = LabHost.Def;
                if (d == null) return;
                EDrugType now = d.Compat;
                // With no manager the marker resets, so a manager that appears later is handled
                // again even if it has the same ID.
                if (!NetworkSingleton<SpecialCustomerManager>.InstanceExists) { _doneFor = -1; return; }
                SpecialCustomerManager m = NetworkSingleton<SpecialCustomerManager>.Instance;
                Il2CppSystem.Collections.Generic.List<SpecialCustomerData> groups = m._specialCustomerGroups;
                if (groups == null || groups.Count == 0) return; // not up yet, look again soon
                int inst = m.GetInstanceID();
                // The preferences are added once per manager instance; later ticks stop here.
                if (_doneFor == inst) return;
                var sb = new StringBuilder();
                int changed = 0;
                for (int i = 0; i < groups.Count; i++)
                {
                    SpecialCustomerData g = groups[i];
                    if (g == null) continue;
                    if (g.DrugPreference == null) g.DrugPreference = new Il2CppSystem.Collections.Generic.List<EDrugType>();
                    // Contains stops the drug from being added twice, and changed counts only the
                    // groups that actually gained it.
                    if (!g.DrugPreference.Contains(now)) { g.DrugPreference.Add(now); changed++; }
                    sb.Append(g.GroupName).Append(':');
                    for (int k = 0; k < g.DrugPreference.Count; k++) sb.Append(' ').Append(g.DrugPreference[k]);
                    sb.Append("; ");
                }
                Report = sb.ToString();
                _doneFor = inst;
                // Logs only when some group was changed; the Report is kept either way.
                if (changed > 0) Kit.Log?.Msg($"{d.Title}: special customers who buy {now} now: {Report}");
            }
            catch (Exception e)
            {
                Kit.Log?.Warning($"{LabHost.Def?.Title}: special customers ({e.Message}).");
                // After a failure the next try waits a minute instead of five seconds.
                _next = Time.unscaledTime + 60f;
            }
        }

        /// <summary>Force it again, even if this world already had it.</summary>
        public static string DevInfo() { _doneFor = -1; _next = 0; Tick(); return Report; }
    }

    /// <summary>
    /// A lab station: a timed queue with a tray of finished batches. One class, every kind:
    /// what it makes and what it takes come from its spec.
    /// </summary>
    internal static class LabStations
    {
        /// <summary>
        /// Every live station, added in OnCreated and removed in OnRemoved; Update walks this list
        /// each frame.
        /// </summary>
        public static readonly List<Station> All = new List<Station>();
        /// <summary>
        /// Unscaled time of the next one-second production tick in Update; the dev helpers set it
        /// to 0 to force a tick.
        /// </summary>
        private static float _next;
        internal static float TimeScale = 1f;

        // recipe time is declared in game minutes.
        public static double Now
        {
            // Day 2 at a time worth 90 gives 2 × 1440 + 90 = 2970. Start and the recipe durations
            // are compared on this scale.
            get
            {
                try
                {
                    // game minutes since the world's first day
                    return TimeManager.ElapsedDays * 1440.0 + TimeManager.GetMinutesFrom24HourTime(TimeManager.CurrentTime);
                }
                catch { return -1; }
            }
        }

        /// <summary>
        /// One tray stack: item or product Id, quality Q (-1 for ingredient items) and count N.
        /// </summary>
        internal sealed class Ready { public string Id; public int Q; public int N; }

        /// <summary>
        /// One animated part. Kind 0 spins at A degrees per second around Axis, with Home as its
        /// rest rotation. Kinds 1 and 2 swing A units down or sideways from Home over a period of B
        /// seconds.
        /// </summary>
        internal sealed class Anim { public Transform T; public Vector3 Home; public int Kind; public char Axis; public float A, B; }

        /// <summary>
        /// Runtime state of one placed station: its queue, timing and tray, plus the scene parts
        /// Show switches.
        /// </summary>
        internal sealed class Station
        {
            public Placed P;
            public StationSpec Spec;
            /// <summary>
            /// Index into Spec.Recipes; it can only change while the queue is empty.
            /// </summary>
            public int Recipe;
            public readonly List<int> Queue = new List<int>(); // qualities, in making order
            /// <summary>
            /// Game minute at which the batch at the head of the queue started, or -1 when nothing
            /// is timed.
            /// </summary>
            public double Start = -1;
            public readonly List<Ready> Tray = new List<Ready>();
            /// <summary>
            /// Null when Recipe falls outside the spec's recipe list.
            /// </summary>
            public RecipeSpec Current => Recipe >= 0 && Recipe < Spec.Recipes.Length ? Spec.Recipes[Recipe] : null;
            /// <summary>
            /// Both are needed: queued batches whose start hasn't been set yet count as idle until
            /// Update sets Start.
            /// </summary>
            public bool Working => Queue.Count > 0 && Start >= 0;
            public int ReadyCount { get { int n = 0; foreach (Ready r in Tray) n += r.N; return n; } }

            public Renderer Lamp;
            public Material LampOn;
            public GameObject Busy;
            public Transform[] TrayParts;
            public readonly List<Anim> Anims = new List<Anim>();
            public List<Light> Grow = new List<Light>(); // grow lights: shining at the trays while the station runs
            /// <summary>
            /// What Show last applied, so Update can tell whether the visuals are out of date
            /// without redoing them each tick.
            /// </summary>
            public bool ShownOn;
            public int ShownTray = -1;
            public LabWorkers.Job Job; // the worker doing this, if any
        }

        private static Material LampOff
        {
            get { return FortifyApi.Mat(Kit.Prefix + "lamp_off", new Color(0.34f, 0.36f, 0.38f), 0f, 0.5f); }
        }

        public static void Reset() { All.Clear(); }

        /// <summary>Game minutes one batch of this recipe takes, scaled by the lab's time multiplier.</summary>
        public static float Minutes(RecipeSpec r)
        {
            // The multiplier is floored at 0.05 and the result at 1 minute: 10 minutes × 0.01
            // becomes 10 × 0.05 = 0.5, then 1. A null recipe counts as 60 minutes.
            return Mathf.Max(1f, (r != null ? r.Minutes : 60f) * Mathf.Max(0.05f, LabHost.TimeMult));
        }

        public static float Progress(Station st)
        {
            RecipeSpec r = st.Current;
            if (!st.Working || r == null) return 0f;
            double now = Now;
            if (now < 0) return 0f;
            // Fraction of the head batch done: started at 100, now 130, 60 minutes long gives 0.5.
            return Mathf.Clamp01((float)((now - st.Start) / Minutes(r)));
        }

        public static void OnCreated(Placed p)
        {
            // The spec is looked up by the placed object's spec Id; with no match, or no scene
            // object, no station is made.
            StationSpec spec = LabHost.Def.Station(p != null ? p.Spec?.Id : null);
            if (spec == null || p.Go == null) return;
            var st = new Station { P = p, Spec = spec };
            // Parse runs before the parts are collected, so saved queue and tray state shape the
            // first Show.
            Parse(st, p.Text);
            Transform root = p.Go.transform;
            Collect(st, root, spec.Spin, 0);
            Collect(st, root, spec.Bob, 1);
            Collect(st, root, spec.Slide, 2);
            Transform lamp = LabModels.Find(root, spec.Lamp);
            if (lamp != null)
            {
                st.Lamp = lamp.GetComponentInChildren<Renderer>();
                if (st.Lamp != null) st.LampOn = st.Lamp.sharedMaterial;
                // grow lights: if the lamp part is a grow light, light the trays under it, two spots on a long rail, one on a short one
                if (spec.Lamp != null && spec.Lamp.StartsWith("GrowLight", StringComparison.Ordinal))
                    try
                    {
                        // Each mesh gets spot lights pointing down from its centre along its
                        // longer horizontal side. A side longer than 0.8 gets two lights at ±0.27
                        // of that length, otherwise one. They start disabled; Show turns them on
                        // while working.
                        foreach (MeshFilter mf in lamp.GetComponentsInChildren<MeshFilter>(true))
                        {
                            Mesh me = mf.sharedMesh;
                            if (me == null) continue;
                            Bounds b = me.bounds;
                            Transform t = mf.transform;
                            Vector3 c = t.TransformPoint(b.center);
                            Vector3 le = b.size.x >= b.size.z ? t.TransformVector(new Vector3(b.size.x, 0, 0)) : t.TransformVector(new Vector3(0, 0, b.size.z));
                            float len = le.magnitude;
                            // Range grows with the lamp's height above the station root, counted
                            // as at least 0.6.
                            float dist = Mathf.Max(0.6f, c.y - root.position.y);
                            int lights = len > 0.8f ? 2 : 1;
                            for (int g = 0; g < lights; g++)
                            {
                                float off = lights == 1 ? 0f : (g == 0 ? -0.27f : 0.27f);
                                var gl = new GameObject("GrowSpot"); gl.transform.SetParent(root, true);
                                gl.transform.position = c + le * off - Vector3.up * 0.03f;
                                gl.transform.rotation = Quaternion.LookRotation(Vector3.down, root.forward);
                                Light L = gl.AddComponent<Light>(); L.type = LightType.Spot; L.spotAngle = 140f; L.innerSpotAngle = 80f;
                                L.range = dist + 2.5f; L.intensity = lights == 1 ? 6f : 4.5f;
                                L.color = new Color(1.0f, 0.88f, 0.96f, 1f); L.shadows = LightShadows.None; L.enabled = false;
                                st.Grow.Add(L);
                            }
                        }
                    }
                    catch { }
            }
            Transform busy = LabModels.Find(root, spec.Busy);
            if (busy != null) st.Busy = busy.gameObject;
            Transform tray = LabModels.Find(root, spec.Tray);
            if (tray != null)
            {
                var parts = new List<Transform>();
                for (int i = 0; i < tray.childCount; i++) parts.Add(tray.GetChild(i));
                // The tray's children are the fill steps; a tray with no children is its own
                // single step.
                st.TrayParts = parts.Count > 0 ? parts.ToArray() : new[] { tray };
            }
            // Linking the station back onto the placed object is what OnRemoved, CanPickUp,
            // Reparse and TryUse read.
            p.State = st;
            All.Add(st);
            Show(st);
        }

        private static void Collect(Station st, Transform root, string[] parts, int kind)
        {
            if (parts == null) return;
            for (int i = 0; i < parts.Length; i++)
            {
                // Entries are "Part:axis:speed" for spin and "Part:distance:period" for bob and
                // slide; missing fields keep the defaults y, 90 and 2.
                string[] f = parts[i].Split(':');
                Transform t = LabModels.Find(root, f[0]);
                if (t == null) continue;
                // Home is the rest rotation for spin and the rest position otherwise; Show
                // restores it when the station stops.
                var a = new Anim { T = t, Home = kind == 0 ? t.localEulerAngles : t.localPosition, Kind = kind, Axis = 'y', A = 90f, B = 2f };
                if (kind == 0)
                {
                    if (f.Length > 1 && f[1].Length > 0) a.Axis = f[1][0];
                    // A field that fails to parse is left at its default, so "Arm:x" spins at 90
                    // around x.
                    if (f.Length > 2) float.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a.A);
                }
                else
                {
                    if (f.Length > 1) float.TryParse(f[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a.A);
                    if (f.Length > 2) float.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a.B);
                }
                st.Anims.Add(a);
            }
        }

        public static void OnRemoved(Placed p)
        {
            if (p?.State is Station st) All.Remove(st);
        }

        // a station still making, or holding finished batches, cannot be picked up.
        public static bool CanPickUp(Placed p)
        {
            // Objects that aren't stations can always be picked up.
            return !(p?.State is Station st) || (st.Queue.Count == 0 && st.Tray.Count == 0);
        }

        /// <summary>Read state back off p.Text.</summary>
        public static void Reparse(Placed p)
        {
            if (p?.State is Station st)
            {
                st.Queue.Clear();
                st.Tray.Clear();
                // Parse only fills the fields it finds, so everything is reset first; a text that
                // fails Parse's checks leaves the station empty at recipe 0.
                st.Recipe = 0;
                st.Start = -1;
                st.Job = null;
                Parse(st, p.Text);
                Show(st);
            }
        }

        private static void Parse(Station st, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string[] f = text.Split('|');
            // The text must have at least five '|' fields and start with "2", as Store writes it;
            // anything else is ignored.
            if (f.Length < 5 || f[0] != "2") return;
            int.TryParse(f[1], out st.Recipe);
            double.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out st.Start);
            // For example "2|1|2970|3,2|X=2=4|…" gives recipe 1, start 2970, queue [3, 2] and four
            // of X at quality 2. Unparsable queue entries are dropped.
            foreach (string q in f[3].Split(',')) { int v; if (int.TryParse(q, out v)) st.Queue.Add(v); }
            foreach (string part in f[4].Split(';'))
            {
                string[] t = part.Split('=');
                int q, n;
                // Tray entries without exactly three '=' parts, with unparsable numbers or with a
                // count of zero or less are skipped.
                if (t.Length == 3 && int.TryParse(t[1], out q) && int.TryParse(t[2], out n) && n > 0)
                    st.Tray.Add(new Ready { Id = t[0], Q = q, N = n });
            }
            // The sixth field holds the worker job and is only present when Store wrote one.
            if (f.Length > 5) st.Job = LabWorkers.Read(f[5]);
        }

        public static void Store(Station st)
        {
            var sb = new StringBuilder("2|");
            sb.Append(st.Recipe).Append('|').Append(st.Start.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
            sb.Append(string.Join(",", st.Queue)).Append('|');
            for (int i = 0; i < st.Tray.Count; i++) { if (i > 0) sb.Append(';'); sb.Append(st.Tray[i].Id).Append('=').Append(st.Tray[i].Q).Append('=').Append(st.Tray[i].N); }
            string js = LabWorkers.Write(st.Job);
            // The job field is appended only when non-empty, and Parse reads it only if a sixth
            // field exists.
            if (js.Length > 0) sb.Append('|').Append(js);
            st.P.Text = sb.ToString();
            // The record is updated after Text changes so the new state is kept along with the
            // placement.
            Placement.UpdateRecord(st.P);
        }

        public static bool TryUse(Placed p, RaycastHit hit, out string hint)
        {
            hint = null;
            // Returns false for non-stations so the caller can handle the object another way.
            if (!(p.State is Station st)) return false;
            RecipeSpec cur = st.Current;
            // Time left is the rest of the head batch plus every batch behind it. At 25% of 60
            // minutes with 3 queued: 0.75 × 60 + 2 × 60 = 165 minutes.
            string s = st.Working && cur != null
                ? $"{st.Spec.Verb.ToLowerInvariant()} {cur.Name} ({st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")}), {Progress(st) * 100f:0}%, " + LabScreen.Dur((1f - Progress(st)) * Minutes(cur) + (st.Queue.Count - 1) * Minutes(cur)) + " left"
                : "idle";
            string tray = st.ReadyCount > 0 ? $", {st.ReadyCount} ready to take" : "";
            string carry = CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
            string by = "";
            if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
            {
                Employee e = LabWorkers.FindWorker(st.Job.Worker);
                by = e != null ? ", run by " + LabWorkers.First(e) : "";
            }
            hint = $"{st.Spec.Name}: {s}{tray}{by}    [{FortifyApi.UseKey}] Open{carry}";
            // The hint is built every call, and the screen opens only on the frame the use key
            // goes down.
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) LabScreen.Show(st);
            return true;
        }

        /// <summary>How many batches of this recipe the pooled stock covers.</summary>
        public static int CanMake(RecipeSpec r)
        {
            int fit = 99;
            // Batches are limited by the scarcest input: 7 of an input needing 2 allows 3. Qty is
            // read as at least 1 so it never divides by zero.
            foreach (InputSpec i in r.Inputs) fit = Math.Min(fit, LabInv.Have(i) / Math.Max(1, i.Qty));
            // A recipe with no inputs counts as making nothing, not 99.
            return r.Inputs.Length == 0 ? 0 : fit;
        }

        /// <summary>Start this many batches: inputs are taken now, outputs appear in the tray as
        /// the time runs out. The recipe is fixed while anything is queued.</summary>
        public static int Load(Station st, int recipe, int n)
        {
            // Guests hand the request to LabNet and change no local state here.
            if (FortifyApi.IsGuest) return LabNet.GuestLoad(st, recipe, n);
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // While batches are queued, only more of the same recipe can be added.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
            RecipeSpec r = st.Spec.Recipes[recipe];
            int loaded = 0;
            for (int i = 0; i < n; i++)
            {
                if (CanMake(r) < 1) break;
                int q = 0, w = 0;
                bool ok = true;
                // Take gathers q and w over all inputs of the batch; on a failed take this batch
                // and any further ones are not queued.
                foreach (InputSpec s in r.Inputs) if (!LabInv.Take(s, s.Qty, ref q, ref w)) { ok = false; break; }
                if (!ok) { Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't take everything for a batch of {r.Name}."); break; }
                // With weight, quality is the rounded q/w plus the recipe's Boost, clamped to 0–4;
                // otherwise it is the recipe's fixed Quality. StepShift is added and clamped
                // again. For example q 7, w 3, Boost 1: round(2.33) + 1 = 3.
                int outQ = Mathf.Clamp((w > 0 ? Mathf.Clamp(Mathf.RoundToInt(q / (float)w) + r.Boost, 0, 4) : r.Quality) + LabScreen.StepShift, 0, 4);
                st.Recipe = recipe;
                // The clock starts only for a new or untimed queue; batches added to a running
                // queue wait their turn.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = Now;
                st.Queue.Add(outQ);
                loaded++;
            }
            // Saved, redrawn and sounded once per call, not per batch.
            if (loaded > 0) { Store(st); Show(st); LabHost.Sound(st.P, true); }
            return loaded;
        }

        /// <summary>Everything in the tray, straight to the inventory.</summary>
        public static int Take(Station st)
        {
            if (FortifyApi.IsGuest) return LabNet.GuestTake(st);
            int put = 0;
            for (int i = 0; i < st.Tray.Count; i++)
            {
                Ready r = st.Tray[i];
                // Give returns how many it placed, so a stack that doesn't fully fit keeps the
                // rest in the tray.
                int n = LabInv.Give(r.Id, r.Q, r.N);
                r.N -= n;
                put += n;
            }
            // Only stacks emptied by Give leave the tray.
            st.Tray.RemoveAll(r => r.N <= 0);
            if (put > 0) { Store(st); Show(st); }
            return put;
        }

        private static void Finish(Station st, int q)
        {
            RecipeSpec r = st.Current;
            if (r == null) return;
            string id; int oq;
            // A product output keeps the batch quality and is recorded with LabProducts; a product
            // missing from the def makes nothing.
            if (r.OutProduct != null) { ProductSpec p = LabHost.Def.Product(r.OutProduct); if (p == null) return; id = p.Id; oq = q; LabProducts.Made(p); }
            else { id = r.OutItem; oq = -1; } // ingredient: quality doesn't ride out on material
            if (id == null) return;
            // The output joins a stack with the same Id and quality, or starts a new one.
            foreach (Ready t in st.Tray)
                if (t.Id == id && t.Q == oq) { t.N += r.OutQty; return; }
            st.Tray.Add(new Ready { Id = id, Q = oq, N = r.OutQty });
        }

        public static void Update()
        {
            float dt = Time.deltaTime;
            // the player's eye once a frame: an arm turning where nobody's looking is animation nobody sees
            Vector3 eye = Vector3.zero; bool seen = false;
            try { Camera c = Placement.GetCamera(); if (c != null) { eye = c.transform.position; seen = true; } } catch { }
            for (int s = 0; s < All.Count; s++)
            {
                Station st = All[s];
                if (st.P?.Go == null || !st.Working) continue;
                // Animations run per frame only for working stations, and only within 40 units of
                // the camera when it is found.
                if (seen && (st.P.Go.transform.position - eye).sqrMagnitude > 40f * 40f) continue; // far-off stations aren't animated
                float now = Time.time;
                for (int i = 0; i < st.Anims.Count; i++)
                {
                    Anim a = st.Anims[i];
                    if (a.T == null) continue;
                    if (a.Kind == 0)
                    {
                        Vector3 ax = a.Axis == 'x' ? Vector3.right : (a.Axis == 'z' ? Vector3.forward : Vector3.up);
                        a.T.Rotate(ax, a.A * dt, Space.Self);
                    }
                    else
                    {
                        // Sine eased to 0–1, so the part swings from Home out to A and back every
                        // B seconds (B at least 0.1).
                        float k = Mathf.Sin(now * Mathf.PI * 2f / Mathf.Max(0.1f, a.B)) * 0.5f + 0.5f;
                        a.T.localPosition = a.Home + (a.Kind == 1 ? -Vector3.up : Vector3.right) * (a.A * k);
                    }
                }
            }
            // Everything below runs once per unscaled second.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            // Guests don't advance production; they only redraw when Working or the ready count
            // changes.
            if (FortifyApi.IsGuest)
            {
                for (int s = 0; s < All.Count; s++)
                {
                    Station st = All[s];
                    if (st.P?.Go == null) continue;
                    if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount) Show(st);
                }
                return;
            }
            double now2 = Now;
            if (now2 < 0) return;
            // batches finish on the world clock, whether anybody's near the station or not.
            for (int s = 0; s < All.Count; s++)
            {
                Station st = All[s];
                if (st.P?.Go == null) continue;
                bool changed = false;
                // A queue loaded without a start, such as one read back from text, starts timing
                // now.
                if (st.Queue.Count > 0 && st.Start < 0) { st.Start = now2; changed = true; }
                RecipeSpec r = st.Current;
                // Several batches can finish in one tick. Start 100, 60-minute batches, now 230:
                // two finish and Start becomes 220.
                while (r != null && st.Queue.Count > 0 && st.Start >= 0 && now2 - st.Start >= Minutes(r))
                {
                    Finish(st, st.Queue[0]);
                    st.Queue.RemoveAt(0);
                    // Start moves by exactly one batch length, so time spent past a finish counts
                    // toward the next batch.
                    st.Start += Minutes(r); // the next batch was already under way
                    changed = true;
                    // An emptied queue untimes the station and tells LabHost it is done.
                    if (st.Queue.Count == 0) { st.Start = -1; LabHost.Done(st); }
                }
                if (changed) { Store(st); Show(st); }
                else if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount) Show(st);
            }
        }

        internal static void Show(Station st)
        {
            // The shown values are recorded first, so Update's change check matches what was
            // drawn.
            bool on = st.ShownOn = st.Working;
            st.ShownTray = st.ReadyCount;
            if (st.Lamp != null) st.Lamp.sharedMaterial = on && st.LampOn != null ? st.LampOn : LampOff;
            if (st.Grow != null) foreach (Light l in st.Grow) if (l != null) l.enabled = on;
            if (st.Busy != null) st.Busy.SetActive(on);
            // Stopping returns every animated part to its rest rotation or position.
            if (!on)
                for (int i = 0; i < st.Anims.Count; i++)
                {
                    Anim a = st.Anims[i];
                    if (a.T == null) continue;
                    if (a.Kind == 0) a.T.localEulerAngles = a.Home; else a.T.localPosition = a.Home;
                }
            if (st.TrayParts == null) return;
            int n = st.ReadyCount, batch = 0;
            foreach (RecipeSpec rr in st.Spec.Recipes) batch = Math.Max(batch, rr.OutQty);
            // Tray steps fill in proportion to the largest output of any recipe. 5 ready, batch 4,
            // 3 steps: ceil(3.75) clamps to 3; 1 ready shows 1 step.
            int shown = n > 0 ? Mathf.Clamp(Mathf.CeilToInt((float)n / Math.Max(1, batch) * st.TrayParts.Length), 1, st.TrayParts.Length) : 0;
            for (int i = 0; i < st.TrayParts.Length; i++)
                if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < shown);
        }

        public static void DevHour()
        {
            // Moving Start back 60 game minutes makes each running station an hour further along.
            foreach (Station st in All) if (st.Start >= 0) st.Start -= 60; // an hour won on every station
            _next = 0;
            Kit.Log?.Msg("Dev: an hour on every station.");
        }

        public static void DevFinish(Station st)
        {
            if (st?.Current != null && st.Start >= 0)
            {
                // Moving Start back by the whole queue's time plus a minute makes the next tick
                // finish every queued batch.
                st.Start -= Minutes(st.Current) * st.Queue.Count + 1; // this and every batch behind it finish now
                _next = 0;
            }
        }
    }

    /// <summary>The supplier who sells the lab gear and the ingredients that run it.</summary>
    public abstract class LabSupplierNpc : NPC
    {
        public override bool IsPhysical => true;
        public override bool IsSupplier => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            // The supplier is configured from the lab def's Supplier person and spawns at the
            // first of seven spots in the def's region.
            PersonSpec p = LabHost.Def.Supplier;
            LabDef d = LabHost.Def;
            b.WithIdentity(p.Id, p.First, p.Last)
             .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
             .WithSpawnPosition(LabNpcs.Spots(d.Region, 7)[0])
             .WithSupplierDefaults(s =>
             {
                 float custom = 0f;
                 foreach (StationSpec st in d.Stations) custom = Mathf.Max(custom, st.Price);
                 float m = 1f;
                 // A missing or throwing price multiplier counts as 1, and a negative one as 0.
                 try { m = Mathf.Max(0f, Kit.PriceMultiplier?.Invoke() ?? 1f); } catch { }
                 // For a priciest station of 12000 with multiplier 1: 12000 × 1.2 = 14400, rounded
                 // up to 14500.
                 float pool = Mathf.Ceil(custom * m * 1.2f / 500f) * 500f; // a fifth above the priciest station, rounded up to 500
                 bool master = LabNpcs.IsMasterSupplier();
                 // Non-master limits are pool and max(8000, pool + 4000), so 14500 and 18500. The
                 // master supplier gets at least 25000 and at least 80000.
                 s.WithOrderLimits(master ? Mathf.Max(pool, 25000f) : pool, master ? Mathf.Max(80000f, pool + 4000f) : Mathf.Max(8000f, pool + 4000f));
                 // everything any running lab uses, not just this one's.
                 var labItems = LabNpcs.AllLabItems();
                 foreach (string li in labItems) s.WithDeliveryItem(li);
                 if (master)
                     Kit.Log?.Msg($"{d.Title}: {p.First} stocks {labItems.Count} item(s) for every running lab: {string.Join(", ", labItems)}.");
                 string drop = LabHost.StashDrop;
                 // A dead drop is set only when LabHost provides a name.
                 if (!string.IsNullOrEmpty(drop)) s.WithStashDeadDrop(drop);
                 s.WithRecommendationMessage(master ? "My friend <NAME> supplies every lab in town. I've passed your number on." : $"My friend <NAME> sorts out everything for {d.KindName.ToLowerInvariant()}. I've passed your number on.");
                 s.WithUnlockHint("You can now order lab gear from <NAME>.");
             });
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // An Appearance.Build failure is ignored so the supplier is still registered below.
            try { Appearance.Build(); } catch { }
            // LabNpcs keeps this instance as the lab's supplier.
            LabNpcs.SupplierNpc = this;
        }
    }

}
