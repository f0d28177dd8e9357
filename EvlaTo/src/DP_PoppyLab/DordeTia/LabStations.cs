using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DP_PoppyLab.ElleFen;
using DP_PoppyLab.ZenroLix;
using DrugPack;
using S1API.GameTime;
using UnityEngine;
using Placed = DP_PoppyLab.ZenroLix.Placement.Placed;

namespace DP_PoppyLab.DordeTia
{
    /// <summary>The pack's machines. Each running station writes {recipe, start, queue, tray}
    /// into <c>Placed.Text</c>, and Update judges the clock from those numbers once a second.
    /// That leaves no per-object state to save and no listener to forget.</summary>
    internal static class LabStations
    {
        /// <summary>One placed machine: its recipe, its queued batches, what is ready, and
        /// the parts that show it working.</summary>
        internal sealed class Station
        {
            public Placed P;
            public StationSpec Spec;
            public int Recipe;
            public readonly List<int> Queue = new List<int>();
            public double Start = -1;
            public readonly List<Ready> Tray = new List<Ready>();
            public readonly List<Anim> Anims = new List<Anim>();
            public Renderer Lamp;
            public Material LampOn;
            public List<Light> Grow = new List<Light>();
            public GameObject Busy;
            public Transform[] TrayParts;
            public bool ShownOn;
            public int ShownTray = -1;
            public LabWorkers.Job Job;
            public RecipeSpec Current => Recipe >= 0 && Recipe < Spec.Recipes.Length ? Spec.Recipes[Recipe] : null;
            /// <summary>Running = there is something queued and a <see cref="Start"/> it started at.
            /// A freshly-loaded world has Start == -1 until the first clock check, which turns
            /// it into "now".</summary>
            public bool Working => Queue.Count > 0 && Start >= 0;
            public int ReadyCount { get { int n = 0; foreach (Ready r in Tray) n += r.N; return n; } }
        }

        internal sealed class Ready { public string Id; public int Q; public int N; }

        /// <summary>One spinning/bobbing part, found by name at build. Kind: 0 spin a local
        /// axis (deg/s), 1 bob along local down by <see cref="A"/> every <see cref="B"/>
        /// seconds, 2 slide along local right the same way.</summary>
        internal sealed class Anim
        {
            public Transform T;
            public Vector3 Home;
            public int Kind;
            public char Axis = 'y';
            public float A = 90f, B = 2f;
        }

        public static readonly List<Station> All = new List<Station>();

        internal static float TimeScale = 1f;

        static float _next;

        /// <summary>Game time in minutes since day zero; -1 when there is no world yet.</summary>
        public static double Now
        {
            get
            {
                // Example: day 2, 390 minutes into the day, gives 2*1440 + 390 = 3270.
                try { return TimeManager.ElapsedDays * 1440d + TimeManager.GetMinutesFrom24HourTime(TimeManager.CurrentTime); }
                catch { return -1d; }
            }
        }

        private static Material LampOff
            => FortifyApi.Mat(Kit.Prefix + "lamp_off", new Color(0.34f, 0.36f, 0.38f), 0f, 0.5f);

        public static void Reset() { All.Clear(); }

        /// <summary>One batch's game minutes: the recipe's own length scaled by
        /// <see cref="LabHost.TimeMult"/>, never under one. The progress bar,
        /// <see cref="Update"/> and the screen all read it from here.</summary>
        public static float Minutes(RecipeSpec r)
            => Mathf.Max(1, (r?.Minutes ?? 60) * Mathf.Max(0.05f, LabHost.TimeMult));

        /// <summary>Minutes for one batch at this station. A Growing station is sped up by
        /// the boost where it stands.</summary>
        public static float StMinutes(Station st, RecipeSpec r)
        {
            float mins = Minutes(r);
            try
            {
                if (st?.Spec?.Verb == "Growing" && st.P?.Go != null)
                {
                    float m = GreenBoost.At(st.P.Go.transform.position);
                    // Only a boost above 1 counts, so a weak spot never slows growth. 120 minutes
                    // at a 1.5 boost takes 80.
                    if (m > 1.001f) mins /= m;
                }
            }
            catch { }
            return Mathf.Max(1f, mins);
        }

        /// <summary>Progress of the current batch: 0 with nothing running, 1 at the instant it
        /// finishes.</summary>
        public static float Progress(Station st)
        {
            RecipeSpec r = st.Current;
            if (!st.Working || r == null) return 0;
            double now = Now;
            if (now < 0) return 0;
            // Start 100, now 130 and a 60-minute batch gives 0.5.
            return Mathf.Clamp01((float)((now - st.Start) / StMinutes(st, r)));
        }

        // ------------------------------------------------------------ building

        /// <summary>Builds the runtime state of a placed station: its saved batch, its moving
        /// parts, its lamp, its busy marker and its tray.</summary>
        public static void OnCreated(Placed p)
        {
            StationSpec spec = LabHost.Def.Station(p?.Spec?.Id);
            if (spec == null || p.Go == null) return;

            var s = new Station { P = p, Spec = spec };
            Parse(s, p.Text);

            Transform root = p.Go.transform;
            Collect(s, root, spec.Spin, 0);
            Collect(s, root, spec.Bob, 1);
            Collect(s, root, spec.Slide, 2);
            Transform lamp = LabModels.Find(root, spec.Lamp);
            if (lamp != null)
            {
                s.Lamp = lamp.GetComponentInChildren<Renderer>();
                if (s.Lamp != null) s.LampOn = s.Lamp.sharedMaterial;

                // A grow light's mesh gets real spot lights under it, one or two by its
                // length, switched on and off with the machine.
                if (spec.Lamp != null && spec.Lamp.StartsWith("GrowLight", StringComparison.Ordinal))
                {
                    try
                    {
                        foreach (MeshFilter mf in lamp.GetComponentsInChildren<MeshFilter>(true))
                        {
                            Mesh me = mf.sharedMesh;
                            if (me == null) continue;

                            Bounds b = me.bounds;
                            Transform t = mf.transform;
                            Vector3 c = t.TransformPoint(b.center);
                            // h spans the mesh's longer horizontal side, in world space.
                            Vector3 h = b.size.x >= b.size.z
                                ? t.TransformVector(new Vector3(b.size.x, 0f, 0f))
                                : t.TransformVector(new Vector3(0f, 0f, b.size.z));
                            float run = h.magnitude;
                            float up = Mathf.Max(0.6f, c.y - root.position.y);
                            // A tube over 0.8m gets two spots at ±0.27 of its length. A 1.2m tube
                            // puts them 0.324m either side of centre.
                            int spots = run > 0.8f ? 2 : 1;
                            for (int k = 0; k < spots; k++)
                            {
                                float along = spots == 1 ? 0f : (k == 0 ? -0.27f : 0.27f);
                                Vector3 at = c + h * along - Vector3.up * 0.03f;

                                var go = new GameObject("GrowSpot");
                                // Parented to the station root, so the spots move and go away with
                                // it.
                                go.transform.SetParent(root, true);
                                go.transform.position = at;
                                // The cone points straight down, its up edge lined up with the
                                // station's forward.
                                go.transform.rotation = Quaternion.LookRotation(Vector3.down, root.forward);
                                var l = go.AddComponent<Light>();
                                l.type = LightType.Spot;
                                l.spotAngle = 140f;
                                l.innerSpotAngle = 80f;
                                // Reaches a little past the floor below the light.
                                l.range = up + 2.5f;
                                // Two spots share one long light, so each is dimmer.
                                l.intensity = spots == 1 ? 6f : 4.5f;
                                l.color = new Color(1f, 0.88f, 0.96f);
                                l.shadows = LightShadows.None;
                                // Starts off; Show below turns it on only while working.
                                l.enabled = false;
                                s.Grow.Add(l);
                            }
                        }
                    }
                    catch { }
                }
            }
            Transform busy = LabModels.Find(root, spec.Busy);
            if (busy != null) s.Busy = busy.gameObject;

            Transform tray = LabModels.Find(root, spec.Tray);
            if (tray != null)
            {
                // Each child of the tray is one step of its fill; with no children the tray
                // itself is the only step.
                var parts = new List<Transform>();
                for (int i = 0; i < tray.childCount; i++) parts.Add(tray.GetChild(i));
                s.TrayParts = parts.Count > 0 ? parts.ToArray() : new[] { tray };
            }

            // State is set before Show, because OnRemoved, CanPickUp and TryUse all find the
            // station through it.
            p.State = s;
            All.Add(s);
            Show(s);
        }

        /// <summary>
        /// Spin entries read name:axis:degrees-per-second; bob and slide entries read
        /// name:distance:seconds. An absent field keeps the default, but a present one that fails
        /// to parse sets the value to 0.
        /// </summary>
        private static void Collect(Station st, Transform root, string[] parts, int kind)
        {
            if (parts == null) return;
            for (int i = 0; i < parts.Length; i++)
            {
                string[] f = parts[i].Split(':');
                Transform t = LabModels.Find(root, f[0]);
                if (t == null) continue;
                // Home holds Euler angles for a spin and a position otherwise, matching what Show
                // restores when idle.
                var an = new Anim { T = t, Home = kind == 0 ? t.localEulerAngles : t.localPosition, Kind = kind };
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

        /// <summary>A machine with anything queued or ready doesn't pack up.</summary>
        public static bool CanPickUp(Placed p)
            => !(p?.State is Station st) || (st.Queue.Count == 0 && st.Tray.Count == 0);

        /// <summary>Reads the station again from <see cref="Placed.Text"/>, dropping what it
        /// held before.</summary>
        public static void Reparse(Placed p)
        {
            if (!(p?.State is Station st)) return;
            // Parse appends to the lists, so they are cleared first or their contents would
            // double.
            st.Queue.Clear(); st.Tray.Clear(); st.Recipe = 0; st.Start = -1; st.Job = null;
            Parse(st, p.Text);
            Show(st);
        }

        private static void Parse(Station st, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string[] f = text.Split('|');
            // Only format "2" with at least five fields is read; anything else leaves the station
            // empty.
            if (f.Length < 5 || f[0] != "2") return;
            int.TryParse(f[1], out st.Recipe);
            double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out st.Start);
            // An empty queue field splits to one empty string, which fails to parse and is
            // skipped. The same goes for an empty tray below.
            foreach (string q in f[3].Split(','))
                if (int.TryParse(q, out int val)) st.Queue.Add(val);
            foreach (string r in f[4].Split(';'))
            {
                string[] k = r.Split('=');
                // A tray entry must be exactly id=q=n with n above 0.
                if (k.Length == 3 && int.TryParse(k[1], out int q) && int.TryParse(k[2], out int n) && n > 0)
                    st.Tray.Add(new Ready { Id = k[0], Q = q, N = n });
            }
            if (f.Length > 5) st.Job = LabWorkers.Read(f[5]);
        }

        /// <summary>Write the batch back: 2|recipe|start|q1,q2,..|id=q=n;..|job, the job
        /// part only when there is one.</summary>
        public static void Store(Station st)
        {
            var sb = new StringBuilder("2|");
            sb.Append(st.Recipe).Append('|').Append(st.Start.ToString(CultureInfo.InvariantCulture)).Append('|');
            sb.Append(string.Join(",", st.Queue)).Append('|');
            for (int i = 0; i < st.Tray.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(st.Tray[i].Id).Append('=').Append(st.Tray[i].Q).Append('=').Append(st.Tray[i].N);
            }
            string jj = LabWorkers.Write(st.Job);
            if (jj.Length > 0) sb.Append('|').Append(jj);
            st.P.Text = sb.ToString();
            // Text is set first, so the record picks up the new string.
            Placement.UpdateRecord(st.P);
        }

        public static bool TryUse(Placed p, RaycastHit hit, out string hint)
        {
            hint = null;
            if (!(p.State is Station st)) return false;
            RecipeSpec r = st.Current;
            string what = !st.Working || r == null
                ? "idle"
                : $"{st.Spec.Verb.ToLowerInvariant()} {r.Name} ({st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")}), " +
                  $"{Progress(st) * 100f:0}%, {LabScreen.Dur((1f - Progress(st)) * StMinutes(st, r) + (st.Queue.Count - 1) * StMinutes(st, r))} left";
            string done = st.ReadyCount > 0 ? $", {st.ReadyCount} ready to take" : "";
            string pickup = CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
            // Naming the worker here too tells the player who runs this machine.
            string hand = "";
            if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
            {
                Il2CppScheduleOne.Employees.Employee e = LabWorkers.FindWorker(st.Job.Worker);
                hand = e != null ? ", run by " + LabWorkers.First(e) : "";
            }
            hint = $"{st.Spec.Name}: {what}{done}{hand}    [{FortifyApi.UseKey}] Open{pickup}";

            if (FortifyApi.KeyDown(FortifyApi.UseKey)) LabScreen.Show(st);
            return true;
        }

        /// <summary>How many more batches the inputs on hand cover, at most 99; 0 for a recipe
        /// with no inputs.</summary>
        public static int CanMake(RecipeSpec r)
        {
            int n = 99;
            // Whole batches per input; the scarcest input decides. Needing 2 and having 7 gives 3.
            foreach (InputSpec i in r.Inputs) n = Math.Min(n, LabInv.Have(i) / Math.Max(1, i.Qty));
            // With no inputs this returns 0, so Load never queues such a recipe.
            return r.Inputs.Length == 0 ? 0 : n;
        }

        /// <summary>Take inputs for up to <paramref name="n"/> more batches and queue them,
        /// quality worked out per batch from what went in. Safe to call mid-batch: the queue
        /// just grows behind whatever is running. Returns how many were actually queued,
        /// which can be less than asked.</summary>
        public static int Load(Station st, int recipe, int n)
        {
            // A guest hands this to LabNet and changes nothing here.
            if (FortifyApi.IsGuest) return LabNet.GuestLoad(st, recipe, n);
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // The recipe can change only once the queue is empty.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;   // one recipe per run

            RecipeSpec r = st.Spec.Recipes[recipe];
            int made = 0;
            for (int i = 0; i < n; i++)
            {
                // Checked again each time, because the batch before already used up inputs.
                if (CanMake(r) < 1) break;
                int got = 0, best = 0;
                bool ok = true;
                foreach (InputSpec inp in r.Inputs)
                {
                    if (!LabInv.Take(inp, inp.Qty, ref got, ref best)) { ok = false; break; }
                }
                if (!ok) { Kit.Log?.Warning(LabHost.Def.Title + ": couldn't take everything for a batch of " + r.Name + "."); break; }

                // Mean input quality plus the recipe's boost; with nothing to average, the
                // recipe's own quality.
                int q = best > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)got / best) + r.Boost, 0, 4) : r.Quality;
                // The step shift goes on after the boost and is clamped again.
                q = Mathf.Clamp(q + LabScreen.StepShift, 0, 4);

                st.Recipe = recipe;
                // The clock starts only when the queue was empty or not yet started. Adding
                // batches behind a running one leaves its timing alone.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = Now;
                st.Queue.Add(q);
                made++;
            }
            // One store and one redraw per call, however many batches went in.
            if (made > 0) { Store(st); Show(st); LabHost.Sound(st.P, true); }
            return made;
        }

        /// <summary>Everything in the tray back to the bag. Returns how many units moved;
        /// anything that didn't fit stays in the tray.</summary>
        public static int Take(Station st)
        {
            if (FortifyApi.IsGuest) return LabNet.GuestTake(st);
            int moved = 0;
            for (int i = 0; i < st.Tray.Count; i++)
            {
                Ready rd = st.Tray[i];
                // Give returns how many fit; the rest stays in the tray.
                int fit = LabInv.Give(rd.Id, rd.Q, rd.N);
                rd.N -= fit; moved += fit;
            }
            // Only entries emptied this way are dropped.
            st.Tray.RemoveAll(x => x.N <= 0);
            if (moved > 0) { Store(st); Show(st); }
            return moved;
        }

        private static void Finish(Station st, int q)
        {
            RecipeSpec r = st.Current;
            if (r == null) return;

            string id = null; int qq = -1;
            if (r.OutProduct != null)
            {
                // An unknown product awards nothing.
                ProductSpec ps = LabHost.Def.Product(r.OutProduct);
                if (ps == null) return;
                id = ps.Id; qq = q;
                LabProducts.Made(ps);
            }
            else
            {
                // A plain item carries no quality (-1).
                id = r.OutItem;
            }
            // An output with no id awards nothing, but Update still removes the batch from the
            // queue.
            if (id == null) return;

            // The same id and quality stack into one tray entry.
            foreach (Ready rd in st.Tray)
                if (rd.Id == id && rd.Q == qq) { rd.N += r.OutQty; return; }
            st.Tray.Add(new Ready { Id = id, Q = qq, N = r.OutQty });
        }

        public static void Update()
        {
            float dt = Time.deltaTime;

            // The animations first and always: a wheel doesn't stop because the clock is
            // only looked at once a second.
            Vector3 pcam = Vector3.zero; bool havePcam = false;
            try { Camera pc = Placement.GetCamera(); if (pc != null) { pcam = pc.transform.position; havePcam = true; } } catch { }
            foreach (Station s in All)
            {
                // Idle stations are skipped; Show has already put their parts back home.
                if (s.P?.Go == null || !s.Working) continue;
                // Only stations within 40m of the camera animate; the batch runs either way.
                if (havePcam && (s.P.Go.transform.position - pcam).sqrMagnitude > 40f * 40f) continue;
                float tnow = Time.time;
                foreach (Anim an in s.Anims)
                {
                    if (an.T == null) continue;
                    if (an.Kind == 0)
                    {
                        Vector3 axis = an.Axis == 'x' ? Vector3.right : an.Axis == 'z' ? Vector3.forward : Vector3.up;
                        // Rotate, not rotate-then-add-Home: the local axis through a wheel's own
                        // center never changes, so this is drift-free however long it runs.
                        an.T.Rotate(axis, an.A * dt, Space.Self);
                    }
                    else
                    {
                        // For example, A 0.05 and B 2 move a part 0.05 along its axis and back
                        // every two seconds. B is held to at least 0.1.
                        float t = Mathf.Sin(tnow * Mathf.PI * 2f / Mathf.Max(0.1f, an.B)) * 0.5f + 0.5f; // 0..1
                        an.T.localPosition = an.Home + (an.Kind == 1 ? Vector3.down : Vector3.right) * (an.A * t);
                    }
                }
            }

            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;

            // A guest has no clock of its own to judge a batch by: every batch is the
            // host's, and the host's numbers (Text) are what arrives (LabNet). A guest
            // only redraws when what a machine shows has changed.
            if (FortifyApi.IsGuest)
            {
                foreach (Station s in All)
                {
                    if (s.P?.Go == null) continue;
                    if (s.ShownOn != s.Working || s.ShownTray != s.ReadyCount)
                        Show(s);
                }
                return;
            }
            double now = Now;
            if (now < 0) return;   // the main menu / not in a save yet

            foreach (Station s in All)
            {
                if (s.P?.Go == null) continue;

                bool keeps = false;
                // The first clock check after a load starts the batch at now, and keeps makes sure
                // that start is stored.
                if (s.Queue.Count > 0 && s.Start < 0) { s.Start = now; keeps = true; }

                RecipeSpec r = s.Current;
                // The `while` lets a long absence grind a machine through queued
                // batches one after another, and carries any dead air forward exactly.
                while (r != null && s.Queue.Count > 0 && s.Start >= 0 && now - s.Start >= StMinutes(s, r))
                {
                    Finish(s, s.Queue[0]);
                    s.Queue.RemoveAt(0);
                    // Advancing Start by one batch, not to now, keeps the leftover time. With
                    // Start 100, 60-minute batches and now 250, batches finish at 160 and 220, and
                    // the third is already 30 minutes in.
                    s.Start += StMinutes(s, r);   // not now: no time is lost between batches
                    keeps = true;
                    if (s.Queue.Count == 0)
                    {
                        // Start -1 with an empty queue is the idle state that Working and
                        // CanPickUp read.
                        s.Start = -1;
                        LabHost.Done(s);
                    }
                }

                if (keeps) { Store(s); Show(s); }
                else if (s.ShownOn != s.Working || s.ShownTray != s.ReadyCount) Show(s);
            }
        }

        /// <summary>Light, the shelf, the wheels - decided once per state change, not
        /// per frame: a lamp switching off and on sixty times a second is a strobe.</summary>
        internal static void Show(Station st)
        {
            bool on = st.ShownOn = st.Working;
            st.ShownTray = st.ReadyCount;
            if (st.Lamp != null)
                // Off is a shared grey material.
                st.Lamp.sharedMaterial = on && st.LampOn != null ? st.LampOn : LampOff;
            foreach (Light l in st.Grow) if (l != null) l.enabled = on;
            if (st.Busy != null) st.Busy.SetActive(on);
            if (!on)
                foreach (Anim an in st.Anims)
                {
                    if (an.T == null) continue;
                    if (an.Kind == 0) an.T.localEulerAngles = an.Home;
                    else an.T.localPosition = an.Home;
                }
            if (st.TrayParts == null) return;

            int n = st.ReadyCount;
            int cap = 0;
            foreach (RecipeSpec rr in st.Spec.Recipes) cap = Math.Max(cap, rr.OutQty);
            // Shelf fill is the share of the largest OutQty. A cap of 10, four parts and 3 ready
            // gives ceil(1.2) = 2 parts. Anything ready shows at least one part, and more than the
            // cap shows all.
            int show = n > 0 ? Mathf.Clamp(Mathf.CeilToInt((float)n / Math.Max(1, cap) * st.TrayParts.Length), 1, st.TrayParts.Length) : 0;
            for (int i = 0; i < st.TrayParts.Length; i++)
                if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < show);
        }

        public static void DevHour()
        {
            foreach (Station s in All)
                if (s.Start >= 0) s.Start -= 60;   // an hour of game time on every machine
            _next = 0;
            Kit.Log?.Msg("Dev: an hour on every station.");
        }

        public static void DevFinish(Station st)
        {
            if (st?.Current is not { } rr || st.Start < 0) return;
            // The extra minute puts the last finish strictly past now. Clearing _next makes the
            // next Update judge it.
            st.Start -= StMinutes(st, rr) * st.Queue.Count + 1;  // every batch in it, now
            _next = 0;
        }
    }
}
