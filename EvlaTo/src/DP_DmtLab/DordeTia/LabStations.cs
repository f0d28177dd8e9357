/*
 * Runs the lab stations that the player places, from the moment one is placed until it is removed.
 * Each Station holds a queue of batch grades, a start time in game minutes and a tray of finished
 * output, and Store writes that state into the placed object's text in the same format Parse reads
 * back. Update advances animations every frame and, once a second on the host, finishes every
 * batch whose time is up, moving its output to the tray. Show syncs the lamp, grow lights, busy
 * marker, rest poses and tray parts with that state. Guests send loads and takes to the host
 * through LabNet and only refresh visuals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MelonLoader;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using S1GameTime = S1API.GameTime.TimeManager;
using UnityEngine;
using DP_DmtLab.ElleFen;
using DP_DmtLab.ZenroLix;
using static DP_DmtLab.ZenroLix.Placement;

namespace DP_DmtLab.DordeTia
{
    // Placed lab stations. Each works through its queued batches against the game clock, with all of its
    // state kept on the Station object.
    internal static class LabStations
    {
        /// <summary>
        /// Every live station, added by OnCreated and dropped by OnRemoved; Update and DevHour walk
        /// this list.
        /// </summary>
        public static readonly List<Station> All = new List<Station>();

        /// <summary>
        /// One tray line: an output id, its grade Q (0..4 for products, -1 for plain items) and a
        /// count N above zero.
        /// </summary>
        internal sealed class Ready
        {
            public string Id;
            public int Q;
            public int N;
        }

        // The station's animations (spins, bobs, slides), parsed off its spec's Spin/Bob/Slide entries.
        internal sealed class Anim
        {
            /// <summary>
            /// For a spin, A is degrees per second about Axis; for a bob or slide, A is the travel
            /// distance and B the period in seconds.
            /// </summary>
            public Transform T;
            public Vector3 Home;
            public int Kind;             // 0 spin, 1 bob, 2 slide
            public char Axis;
            public float A;
            public float B;
        }

        internal sealed class Station
        {
            public Placed P;
            public StationSpec Spec;
            public readonly List<int> Queue = new List<int>();   // quality per batch, one entry per queued batch
            public int Recipe;                          // index into Spec.Recipes
            /// <summary>
            /// Game minute at which the front batch of the queue began; -1 while nothing is
            /// cooking.
            /// </summary>
            public double Start = -1d;
            public readonly List<Ready> Tray = new List<Ready>();
            public readonly List<Anim> Anims = new List<Anim>();
            public List<Light> Grow = new List<Light>();   // grow lamp spots, on only while something's cooking
            public LabWorkers.Job Job;

            public RecipeSpec Current
            {
                // Null when the stored recipe index is out of range, so callers check it before
                // using the recipe.
                get { return Recipe >= 0 && Recipe < Spec.Recipes.Length ? Spec.Recipes[Recipe] : null; }
            }

            public bool Working
            {
                get { return Queue.Count > 0 && Start >= 0d; }
            }

            public int ReadyCount
            {
                get
                {
                    int n = 0;
                    foreach (Ready r in Tray) n += r.N;
                    return n;
                }
            }

            /// <summary>
            /// Lamp, LampOn, Busy and TrayParts come from the model in OnCreated; ShownOn and
            /// ShownTray record what Show last displayed, so Update can skip redrawing an unchanged
            /// station.
            /// </summary>
            public Renderer Lamp;
            public Material LampOn;
            public GameObject Busy;
            public Transform[] TrayParts;
            public bool ShownOn;
            public int ShownTray = -1;
        }

        public static void Reset()
        {
            All.Clear();
        }

        internal static float TimeScale = 1f;

        // Recipe minutes scaled by the lab's time multiplier, never under one minute.
        public static float Minutes(RecipeSpec r)
        {
            // A null recipe counts as 60 minutes. Example: 30 minutes at TimeMult 0.5 gives 15; 10
            // minutes at TimeMult 0.01 is clamped to 0.05, giving 0.5, which is then lifted to 1.
            return UnityEngine.Mathf.Max(1f, (r != null ? r.Minutes : 60f) * UnityEngine.Mathf.Max(0.05f, LabHost.TimeMult));
        }

        // Share of the current batch that is done, 0..1.
        public static float Progress(Station st)
        {
            RecipeSpec r = st.Current;
            if (!st.Working || r == null) return 0f;
            double now = Now;
            if (now < 0d) return 0f;
            // Example: Start 600, now 615 and a 30 minute batch give 0.5; a clock that has run
            // past the batch is held at 1.
            return UnityEngine.Mathf.Clamp01((float)((now - st.Start) / Minutes(r)));
        }

        // Game minutes since day one, -1 while the game clock isn't available.
        public static double Now
        {
            get
            {
                // Whole days times 1440 plus the minutes into the current day; day 2 with 390
                // minutes gone gives 3270. Any exception from the clock reads as -1.
                try { return S1GameTime.ElapsedDays * 1440.0 + S1GameTime.GetMinutesFrom24HourTime(S1GameTime.CurrentTime); }
                catch { return -1d; }
            }
        }

        // --- placement callbacks ---

        public static void OnCreated(Placed p)
        {
            // Placed objects whose spec id matches no station in the lab definition get no Station
            // and never enter All.
            StationSpec spec = LabHost.Def.Station(p?.Spec?.Id);
            if (spec == null || p.Go == null) return;
            Station st = new Station { P = p, Spec = spec };
            // Saved state is restored before the model parts are looked up, so the Show at the end
            // already reflects it.
            Parse(st, p.Text);

            // Animations, lamp, busy marker and tray out of the named parts of the model.
            Transform root = p.Go.transform;
            Collect(st, root, spec.Spin, 0);
            Collect(st, root, spec.Bob, 1);
            Collect(st, root, spec.Slide, 2);
            Transform lamp = LabModels.Find(root, spec.Lamp);
            if (lamp != null)
            {
                st.Lamp = lamp.GetComponentInChildren<Renderer>();
                if (st.Lamp != null) st.LampOn = st.Lamp.sharedMaterial;
                // Grow lamps get real spot lights under their bars, switched on only while a batch runs.
                if (spec.Lamp != null && spec.Lamp.StartsWith("GrowLight", StringComparison.Ordinal))
                {
                    try
                    {
                        foreach (MeshFilter mf in lamp.GetComponentsInChildren<MeshFilter>(true))
                        {
                            Mesh m = mf.sharedMesh;
                            if (m == null) continue;
                            Bounds b = m.bounds;
                            Transform mt = mf.transform;
                            Vector3 c = mt.TransformPoint(b.center);
                            // The mesh's longer horizontal extent is taken as the bar's direction,
                            // turned into a world-space vector of the bar's full length.
                            Vector3 across = b.size.x >= b.size.z
                                ? mt.TransformVector(new Vector3(b.size.x, 0f, 0f))
                                : mt.TransformVector(new Vector3(0f, 0f, b.size.z));
                            float along = across.magnitude;          // bar length in world space
                            // Height of the bar's centre above the station's root, at least 0.6,
                            // so the light's range reaches the surface below it.
                            float dropTo = Mathf.Max(0.6f, c.y - root.position.y);
                            // A long enough bar gets one spot at each end.
                            int spots = along > 0.8f ? 2 : 1;
                            for (int s = 0; s < spots; s++)
                            {
                                // Each end spot sits 27% of the bar length from its centre; on a
                                // 1.2 unit bar that is about 0.32 units either side.
                                float across2 = spots == 1 ? 0f : (s == 0 ? -0.27f : 0.27f);
                                GameObject lg = new GameObject("GrowSpot");
                                lg.transform.SetParent(root, true);      // static cone - only lit while a batch is cooking
                                lg.transform.position = c + across * across2 - Vector3.up * 0.03f;
                                // The cone points straight down, with the station's forward
                                // direction as its up vector so the two spots stay in line with
                                // the bar.
                                lg.transform.rotation = Quaternion.LookRotation(Vector3.down, root.forward);
                                Light lt = lg.AddComponent<Light>();
                                lt.type = LightType.Spot;
                                lt.spotAngle = 140f;
                                lt.innerSpotAngle = 80f;
                                lt.range = dropTo + 2.5f;
                                lt.intensity = spots == 1 ? 6f : 4.5f;
                                lt.color = new Color(1f, 0.88f, 0.96f);
                                lt.shadows = LightShadows.None;
                                lt.enabled = false;
                                st.Grow.Add(lt);
                            }
                        }
                    }
                    catch { }
                }
            }
            Transform bz = LabModels.Find(root, spec.Busy);
            if (bz != null) st.Busy = bz.gameObject;
            Transform tr = LabModels.Find(root, spec.Tray);
            if (tr != null)
            {
                // The tray's children fill up one by one; a tray without children shows as a whole.
                var kids = new List<Transform>();
                for (int i = 0; i < tr.childCount; i++) kids.Add(tr.GetChild(i));
                st.TrayParts = kids.Count > 0 ? kids.ToArray() : new[] { tr };
            }

            // Linking the station to the placed object is how the later callbacks find it, through
            // p.State as Station.
            p.State = st;
            All.Add(st);
            Show(st);
        }

        private static void Collect(Station st, Transform root, string[] parts, int kind)
        {
            if (parts == null) return;
            for (int i = 0; i < parts.Length; i++)
            {
                // A missing axis, speed, distance or period keeps the default; "Drum:x:180" spins
                // about local x at 180 degrees a second.
                string[] kv = parts[i].Split(':');                       // "Name", "Name:y", "Name:y:4", "Name:0.9:1"
                Transform t = LabModels.Find(root, kv[0]);
                if (t == null) continue;
                // Home stores the rest rotation for spins and the rest position for bobs and
                // slides; Show puts the part back there when the station goes idle.
                Anim a = new Anim { T = t, Home = kind == 0 ? t.localEulerAngles : t.localPosition, Kind = kind, Axis = 'y', A = 90f, B = 2f };
                if (kind == 0)
                {
                    if (kv.Length > 1 && kv[1].Length > 0) a.Axis = kv[1][0];
                    if (kv.Length > 2) float.TryParse(kv[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a.A);
                }
                else
                {
                    if (kv.Length > 1)
                        float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a.A);
                    if (kv.Length > 2)
                        float.TryParse(kv[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a.B);
                }
                st.Anims.Add(a);
            }
        }

        public static void OnRemoved(Placed p)
        {
            var st = p?.State as Station;
            // Once out of All, the station is no longer animated or advanced by Update.
            if (st != null) All.Remove(st);
        }

        // A station can only be picked up once its queue and tray are empty.
        public static bool CanPickUp(Placed p)
        {
            var st = p?.State as Station;
            // A placed object with no station state can always be picked up.
            return st == null || (st.Queue.Count == 0 && st.Tray.Count == 0);
        }

        public static void Reparse(Placed p)
        {
            var st = p?.State as Station;
            if (st == null) return;
            // Everything is reset first because Parse only appends to Queue and Tray; text that
            // Parse rejects leaves an idle, empty station.
            st.Queue.Clear();
            st.Tray.Clear();
            st.Recipe = 0;
            st.Start = -1d;
            st.Job = null;
            Parse(st, p.Text);
            Show(st);
        }

        // "2|<recipe>|<start>|<q,q,q>|<id=q=n;...>[|<worker state>]" - anything else is ignored.
        private static void Parse(Station st, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string[] bits = text.Split('|');
            // Text with fewer than five fields, or a leading field other than "2", leaves the
            // station exactly as it was.
            if (bits.Length < 5 || bits[0] != "2") return;
            int.TryParse(bits[1], out st.Recipe);
            double.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out st.Start);
            foreach (string tok in bits[3].Split(','))
            {
                int q;
                // Tokens that aren't integers are skipped, including the empty token an empty
                // queue writes. Example: "2|1|3270|2,3|bud=2=5" restores recipe 1, start 3270,
                // queue [2, 3] and five of bud at grade 2.
                if (int.TryParse(tok, out q)) st.Queue.Add(q);
            }
            foreach (string unit in bits[4].Split(';'))
            {
                string[] kv = unit.Split('=');
                int q, n;
                // Entries with a count of zero or less, or without exactly three parts, are
                // dropped.
                if (kv.Length == 3 && int.TryParse(kv[1], out q) && int.TryParse(kv[2], out n) && n > 0)
                    st.Tray.Add(new Ready { Id = kv[0], Q = q, N = n });
            }
            if (bits.Length > 5) st.Job = LabWorkers.Read(bits[5]);
        }

        public static void Store(Station st)
        {
            // Start is written with the invariant culture, -1 included, so Parse reads it back the
            // same on any system locale.
            StringBuilder sb = new StringBuilder("2|");
            sb.Append(st.Recipe).Append('|').Append(st.Start.ToString(CultureInfo.InvariantCulture)).Append('|');
            sb.Append(string.Join(",", st.Queue)).Append('|');
            for (int i = 0; i < st.Tray.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(st.Tray[i].Id).Append('=').Append(st.Tray[i].Q).Append('=').Append(st.Tray[i].N);
            }
            string w = LabWorkers.Write(st.Job);
            // The worker field is only written when LabWorkers has something to save, so a station
            // without a job keeps five fields.
            if (w.Length > 0) sb.Append('|').Append(w);
            st.P.Text = sb.ToString();
            Placement.UpdateRecord(st.P);
        }

        // --- machine menu (opened with the use key) ---

        public static bool TryUse(Placed p, RaycastHit hit, out string hint)
        {
            hint = null;
            Station st = p.State as Station;
            if (st == null) return false;
            RecipeSpec r = st.Current;
            // Time left is the rest of the current batch plus every queued batch behind it: three
            // 30 minute batches at 40% give 18 + 60 = 78 minutes.
            string init = !st.Working || r == null
                ? "idle"
                : st.Spec.Verb.ToLowerInvariant() + " " + r.Name + " (" + st.Queue.Count + " batch" + (st.Queue.Count == 1 ? "" : "es") + "), " + (Progress(st) * 100f).ToString("0") + "%, " + LabScreen.Dur((1f - (float)Progress(st)) * Minutes(r) + (st.Queue.Count - 1) * Minutes(r)) + " left";
            string ready = st.ReadyCount <= 0 ? "" : ", " + st.ReadyCount + " ready to take";
            string held = CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
            // Worker badge - shows who runs the station when a worker is assigned.
            string worker = "";
            if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
            {
                Il2CppScheduleOne.Employees.Employee em = LabWorkers.FindWorker(st.Job.Worker);
                worker = em != null ? ", run by " + LabWorkers.First(em) : "";
            }
            hint = st.Spec.Name + ": " + init + ready + worker + "    [" + FortifyApi.UseKey + "] Open" + held;
            // The hint is built every call, but the menu opens only on the frame the use key goes
            // down; returning true tells the caller this object was handled.
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) LabScreen.Show(st);
            return true;
        }

        // How many batches of a recipe the player's inventory covers.
        public static int CanMake(RecipeSpec r)
        {
            // 99 caps the count. Example: two inputs needing 2 each, with 7 and 20 on hand, give
            // min(3, 10) = 3. A quantity of 0 counts as 1, and a recipe with no inputs gives 0.
            int n = 99;
            foreach (InputSpec i in r.Inputs) n = Math.Min(n, LabInv.Have(i) / Math.Max(1, i.Qty));
            return r.Inputs.Length > 0 ? n : 0;
        }

        // Takes the inputs for up to n batches and queues them; a running station only takes more of its own recipe.
        public static int Load(Station st, int recipe, int n)
        {
            // Guests don't take inputs here; the request goes to the host through LabNet and its
            // result is returned.
            if (FortifyApi.IsGuest) return LabNet.GuestLoad(st, recipe, n);
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // A queue that is still busy only takes more of its own recipe; asking for another one
            // queues nothing.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
            RecipeSpec r = st.Spec.Recipes[recipe];
            int done = 0;
            for (int i = 0; i < n; i++)
            {
                // The stock is checked again before each batch, so the loop ends early once the
                // inventory runs out.
                if (CanMake(r) < 1) break;
                int grade = 0;
                int weight = 0;
                bool ok = true;
                foreach (InputSpec inp in r.Inputs)
                    if (!LabInv.Take(inp, inp.Qty, ref grade, ref weight)) { ok = false; break; }
                if (!ok) { Kit.Log?.Warning(LabHost.Def.Title + ": couldn't take everything for a batch of " + r.Name + "."); break; }
                // Take adds up grade and weight over the inputs. Example: grade 10 over weight 4
                // averages 2.5, which Mathf.RoundToInt turns into 2; Boost 1 gives 3, StepShift 1
                // gives 4, and each step is clamped to 0..4. With no weight, the recipe's own
                // Quality is used.
                int q = Mathf.Clamp((weight > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)grade / weight) + r.Boost, 0, 4) : r.Quality) + LabScreen.StepShift, 0, 4);
                st.Recipe = recipe;
                // The clock only starts when the queue was empty or had no start, so adding
                // batches to a running queue doesn't reset progress.
                if (st.Queue.Count == 0 || st.Start < 0d) st.Start = Now;
                st.Queue.Add(q);
                done++;
            }
            // Saving, redrawing and the sound happen once per call, not once per batch.
            if (done > 0) { Store(st); Show(st); LabHost.Sound(st.P, true); }
            return done;
        }

        public static int Take(Station st)
        {
            // Client-side: ask the host to hand over the tray.
            if (FortifyApi.IsGuest) return LabNet.GuestTake(st);
            int total = 0;
            for (int i = 0; i < st.Tray.Count; i++)
            {
                Ready r = st.Tray[i];
                // Give's return value is taken as the number moved into the inventory, and that
                // many leave the tray line.
                int left = LabInv.Give(r.Id, r.Q, r.N);
                r.N -= left;
                total += left;
            }
            // Lines handed over in full are removed; lines the inventory couldn't fully take stay
            // with the rest.
            st.Tray.RemoveAll(delegate(Ready r) { return r.N <= 0; });
            if (total > 0) { Store(st); Show(st); }
            return total;
        }

        private static void Finish(Station st, int q)
        {
            RecipeSpec r = st.Current;
            if (r == null) return;
            string id = null;
            int qq = -1;
            // Products keep the batch grade in Q; plain items get -1, so all their batches stack
            // in one line.
            if (r.OutProduct != null)
            {
                ProductSpec ps = LabHost.Def.Product(r.OutProduct);
                // A product id the lab definition doesn't know yields nothing, and the batch is
                // still removed by the caller.
                if (ps == null) return;
                id = ps.Id;
                qq = q;                              // grade 0..4 - keeps the line in its own slot in the tray
                LabProducts.Made(ps);
            }
            else
            {
                id = r.OutItem;
            }
            if (id == null) return;
            foreach (Ready existing in st.Tray)      // stacks with what's already in the tray
                if (existing.Id == id && existing.Q == qq) { existing.N += r.OutQty; return; }
            st.Tray.Add(new Ready { Id = id, Q = qq, N = r.OutQty });
        }

        // Moves every running station an hour ahead.
        public static void DevHour()
        {
            // Pushing Start back an hour makes the next check count an extra 60 minutes; idle
            // stations are left as they are, and clearing _next makes that check happen on the
            // next Update.
            foreach (Station st in All) if (st.Start >= 0d) st.Start -= 60d;
            _next = 0f;
            Kit.Log?.Msg("Dev: an hour on every station.");
        }

        // Rush one station straight to completion - subtract the whole remaining job worth of minutes from
        // Start so the next Update() tick finishes every queued batch.
        public static void DevFinish(Station st)
        {
            if (st?.Current == null || st.Start < 0d) return;
            // Example: two 30 minute batches move Start back 61 minutes, so the loop in Update
            // finishes both on its next pass.
            st.Start -= Minutes(st.Current) * st.Queue.Count + 1f;
            _next = 0f;
        }

        // Animations run every frame for working stations within range of the camera; the clock, lamp and
        // tray are checked once a second.
        private static float _next;

        public static void Update()
        {
            float dt = Time.deltaTime;
            Vector3 camPos = Vector3.zero;
            bool haveCam = false;
            try { Camera c = Placement.GetCamera(); if (c != null) { camPos = c.transform.position; haveCam = true; } } catch { }
            foreach (Station st in All)
            {
                if (st.P?.Go == null || !st.Working) continue;
                // Stations more than 40 units from the camera (1600 squared) aren't animated; with
                // no camera found, every working station is.
                if (haveCam && (st.P.Go.transform.position - camPos).sqrMagnitude > 40f * 40f) continue;
                float t = Time.time;
                foreach (Anim a in st.Anims)
                {
                    if (a.T == null) continue;
                    if (a.Kind == 0)
                    {
                        Vector3 ax = a.Axis == 'x' ? Vector3.right : (a.Axis == 'z' ? Vector3.forward : Vector3.up);
                        // Spin is frame-rate independent: A degrees a second times the frame's
                        // delta.
                        a.T.Rotate(ax, a.A * dt, Space.Self);
                    }
                    else
                    {
                        // A sine wave mapped to 0..1 with a period of B seconds, at least 0.1.
                        // Example: A 0.2 and B 2 put the part 0.2 units from home at t = 0.5, back
                        // at home at t = 1.5.
                        float wave = Mathf.Sin(t * Mathf.PI * 2f / Mathf.Max(0.1f, a.B)) * 0.5f + 0.5f;
                        // Bobs move down from home and slides along the parent's x axis, always
                        // measured from Home so they never drift.
                        a.T.localPosition = a.Home + (a.Kind == 1 ? Vector3.down : Vector3.right) * (a.A * wave);
                    }
                }
            }

            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;

            // Guests never advance batches themselves; they only redraw stations whose working
            // state or tray count changed.
            if (FortifyApi.IsGuest)
            {
                foreach (Station st in All)
                    if (st.P?.Go != null && (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount)) Show(st);
                return;
            }
            double now = Now;
            if (now < 0d) return;
            foreach (Station st in All)
            {
                if (st.P?.Go == null) continue;
                bool dirty = false;
                // A queue with no start time, as after loading such a record, starts counting from
                // now.
                if (st.Queue.Count > 0 && st.Start < 0d) { st.Start = now; dirty = true; }
                RecipeSpec r = st.Current;
                // Several batches can finish in one check. Example: Start 3000, 30 minute batches,
                // now 3075: two batches finish, Start becomes 3060 and the third is 15 minutes in.
                while (r != null && st.Queue.Count > 0 && st.Start >= 0d && now - st.Start >= Minutes(r))
                {
                    Finish(st, st.Queue[0]);            // each batch keeps its own grade
                    st.Queue.RemoveAt(0);
                    // Start moves on by exactly one batch rather than jumping to now, so time
                    // beyond a finished batch counts toward the next.
                    st.Start += Minutes(r);
                    dirty = true;
                    // An emptied queue goes idle, and LabHost.Done is told about this station.
                    if (st.Queue.Count == 0) { st.Start = -1d; LabHost.Done(st); }
                }
                if (dirty) { Store(st); Show(st); }
                else if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount) Show(st);
            }
        }

        // Brings lamp, grow lights, busy marker, animations and tray in line with the station's state.
        internal static void Show(Station st)
        {
            // Both the working flag and the tray count are recorded first, so Update can compare
            // against them later.
            bool on = st.ShownOn = st.Working;
            st.ShownTray = st.ReadyCount;
            // The lamp shows its own material while working and the shared off material otherwise,
            // including when the model had no lamp material.
            if (st.Lamp != null) st.Lamp.sharedMaterial = on && st.LampOn != null ? st.LampOn : LampOff;
            foreach (Light lt in st.Grow) if (lt != null) lt.enabled = on;
            if (st.Busy != null) st.Busy.SetActive(on);
            // Animated parts go back to their rest pose the moment the batch runs out.
            if (!on)
                foreach (Anim a in st.Anims)
                    if (a.T != null)
                    {
                        if (a.Kind == 0) a.T.localEulerAngles = a.Home; else a.T.localPosition = a.Home;
                    }
            if (st.TrayParts == null) return;
            int cooks = st.ReadyCount, max = 0;
            foreach (RecipeSpec r in st.Spec.Recipes) max = Math.Max(max, r.OutQty);
            // The share of the tray filled is ready count over the largest OutQty of any recipe.
            // Example: 3 ready, largest OutQty 4, 6 parts: ceil(4.5) = 5 parts shown; anything
            // ready shows at least one, and overflow shows all.
            int show = cooks > 0 ? Mathf.Clamp(Mathf.CeilToInt((float)cooks / Math.Max(1, max) * st.TrayParts.Length), 1, st.TrayParts.Length) : 0;
            for (int i = 0; i < st.TrayParts.Length; i++) if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < show);
        }

        private static Material LampOff
        {
            // Fetched through FortifyApi.Mat under a key that carries the lab's prefix.
            get { return FortifyApi.Mat(Kit.Prefix + "lamp_off", new Color(0.34f, 0.36f, 0.38f), 0f, 0.5f); }
        }
    }
}
