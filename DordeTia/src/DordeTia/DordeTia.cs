/*
 * Runs the lab stations placed in the world, plus the supplier NPC who sells their gear. OnCreated
 * builds a Station from the placed object's saved text and finds its moving parts, lamp, grow
 * lights, busy object and tray parts. Load takes inputs from the inventory and queues batches of
 * one recipe, each with its own quality. Update animates working stations near the camera every
 * frame. Once per second it also finishes batches whose time has passed on the game clock, puts
 * them in the tray, writes the text back through Store and redraws through Show. Take moves the
 * tray into the inventory, and a guest hands Load and Take to LabNet instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ElleFen;
using ZenroLix;
using S1API.Entities;
using S1API.Entities.Supplier;
using S1API.GameTime;
using UnityEngine;

// Lab runtime: recipe queue + progress + tray stations, supplier NPC.

namespace DordeTia
{
    /// <summary>Placed lab stations: a queue of batches for one recipe, timed on the game
    /// clock, finishing into a tray. State lives in the placed object's text.</summary>
    internal static class LabStations
    {
        /// <summary>
        /// Unscaled time at which the once-per-second queue tick next runs; DevHour and DevFinish
        /// set it to 0 so the next Update ticks at once.
        /// </summary>
        private static float _next;

        /// <summary>
        /// Every live station: OnCreated adds, OnRemoved removes and Reset clears; Update walks it
        /// each frame.
        /// </summary>
        public static readonly List<Station> All = new List<Station>();
        internal static float TimeScale = 1f;

        /// <summary>
        /// One tray stack: output id, quality Q (-1 for plain item outputs) and count N. Finish
        /// merges batches with the same id and quality into one stack.
        /// </summary>
        internal sealed class Ready
        {
            public string Id;
            public int Q;
            public int N;
        }

        /// <summary>
        /// For spins A is degrees per second around Axis; for bob and slide A is the travel
        /// distance and B the period in seconds. Home is the rest pose that Show restores when the
        /// station goes idle.
        /// </summary>
        internal sealed class Anim
        {
            public Transform T;
            public Vector3 Home;
            public int Kind;   // 0 spin, 1 bob, 2 slide
            public char Axis;
            public float A;
            public float B;
        }

        /// <summary>
        /// Queue holds one quality per batch, all of the same Recipe; the front batch has been
        /// running since Start in game minutes, and Start is -1 while no batch is timed. ShownOn
        /// and ShownTray remember what Show last drew, so ticks redraw only on a change.
        /// </summary>
        internal sealed class Station
        {
            public Placement.Placed P;
            public StationSpec Spec;
            public int Recipe;
            public readonly List<int> Queue = new List<int>();
            public double Start = -1d;
            public readonly List<Ready> Tray = new List<Ready>();
            public readonly List<Anim> Anims = new List<Anim>();
            public List<Light> Grow = new List<Light>();
            public Renderer Lamp;
            public Material LampOn;
            public GameObject Busy;
            public Transform[] TrayParts;
            public bool ShownOn;
            public int ShownTray = -1;
            public LabWorkers.Job Job;

            /// <summary>
            /// Null when the saved recipe index falls outside the spec's recipe list.
            /// </summary>
            public RecipeSpec Current => Recipe < 0 || Recipe >= Spec.Recipes.Length ? null : Spec.Recipes[Recipe];

            /// <summary>
            /// Needs both a queued batch and a start time; a queue read with Start -1 is not
            /// working until Update stamps it.
            /// </summary>
            public bool Working => Queue.Count > 0 && Start >= 0d;

            public int ReadyCount
            {
                get
                {
                    int n = 0;
                    foreach (var r in Tray) n += r.N;
                    return n;
                }
            }
        }

        /// <summary>Game minutes since day 0, or -1 while the clock isn't available.</summary>
        public static double Now
        {
            get
            {
                // Each elapsed day counts 1440 minutes; any exception gives -1, which Progress and
                // Update treat as no clock.
                try { return TimeManager.ElapsedDays * 1440d + TimeManager.GetMinutesFrom24HourTime(TimeManager.CurrentTime); }
                catch { return -1d; }
            }
        }

        private static Material LampOff => FortifyApi.Mat(Kit.Prefix + "lamp_off", new Color(0.34f, 0.36f, 0.38f), 0f, 0.5f);

        public static void Reset() => All.Clear();

        /// <summary>
        /// Recipe minutes (60 when null) times TimeMult, which is floored at 0.05, with a 1-minute
        /// minimum. Example: 60 at TimeMult 0.5 gives 30.
        /// </summary>
        public static float Minutes(RecipeSpec r)
        {
            return Mathf.Max(1f, (r != null ? r.Minutes : 60f) * Mathf.Max(0.05f, LabHost.TimeMult));
        }

        /// <summary>Batch minutes at this station, shortened by nearby growing / curing boosts.</summary>
        public static float StMinutes(Station st, RecipeSpec r)
        {
            // A boost only divides when it is above 1.001, so a boost of 1 or less never lengthens
            // a batch. Example: 30 minutes under a 1.5 growing boost gives 20. An exception from a
            // boost lookup leaves the unboosted time.
            float minutes = Minutes(r);
            try
            {
                if (st?.Spec != null && st.Spec.Verb == "Growing" && st.P?.Go != null)
                {
                    float boost = DrugPack.GreenBoost.At(st.P.Go.transform.position);
                    if (boost > 1.001f) minutes /= boost;
                }
                if (st?.Spec != null && st.Spec.Verb == "Curing" && st.P?.Go != null)
                {
                    float boost = AcBoost.At(st.P.Go.transform.position);
                    if (boost > 1.001f) minutes /= boost;
                }
            }
            catch { }
            return Mathf.Max(1f, minutes);
        }

        /// <summary>
        /// Covers only the front batch. Example: Start 100, now 110, 20-minute batches gives 0.5.
        /// </summary>
        public static float Progress(Station st)
        {
            var r = st.Current;
            if (!st.Working || r == null) return 0f;
            double now = Now;
            if (now < 0d) return 0f;
            return Mathf.Clamp01((float)((now - st.Start) / StMinutes(st, r)));
        }

        /// <summary>
        /// Placements without a matching station spec or without an object get no state and are
        /// ignored by everything else here.
        /// </summary>
        public static void OnCreated(Placement.Placed p)
        {
            var spec = LabHost.Def.Station(p?.Spec?.Id);
            if (spec == null || p.Go == null) return;
            var st = new Station { P = p, Spec = spec };
            Parse(st, p.Text);
            var root = p.Go.transform;
            Collect(st, root, spec.Spin, 0);
            Collect(st, root, spec.Bob, 1);
            Collect(st, root, spec.Slide, 2);

            var lamp = LabModels.Find(root, spec.Lamp);
            if (lamp != null)
            {
                st.Lamp = lamp.GetComponentInChildren<Renderer>();
                // The lamp's own material is kept as its "on" look; Show swaps LampOff in while
                // idle.
                if (st.Lamp != null) st.LampOn = st.Lamp.sharedMaterial;
                if (spec.Lamp != null && spec.Lamp.StartsWith("GrowLight", StringComparison.Ordinal))
                {
                    try
                    {
                        foreach (var mf in lamp.GetComponentsInChildren<MeshFilter>(true))
                        {
                            var mesh = mf.sharedMesh;
                            if (mesh == null) continue;
                            var bounds = mesh.bounds;
                            var tr = mf.transform;
                            var centre = tr.TransformPoint(bounds.center);
                            // Along is the mesh's longer local extent (x or z) as a world vector;
                            // meshes longer than 0.8 get two spots at ±0.27 of that vector from
                            // the centre, with lower intensity each.
                            var along = bounds.size.x >= bounds.size.z
                                ? tr.TransformVector(new Vector3(bounds.size.x, 0f, 0f))
                                : tr.TransformVector(new Vector3(0f, 0f, bounds.size.z));
                            float length = along.magnitude;
                            // Height above the station root is at least 0.6, and the light's range
                            // reaches 2.5 past it.
                            float height = Mathf.Max(0.6f, centre.y - root.position.y);
                            int spots = length > 0.8f ? 2 : 1;
                            for (int k = 0; k < spots; k++)
                            {
                                float offset = spots == 1 ? 0f : k == 0 ? -0.27f : 0.27f;
                                var go = new GameObject("GrowSpot");
                                go.transform.SetParent(root, true);
                                go.transform.position = centre + along * offset - Vector3.up * 0.03f;
                                go.transform.rotation = Quaternion.LookRotation(Vector3.down, root.forward);
                                var light = go.AddComponent<Light>();
                                light.type = LightType.Spot;
                                light.spotAngle = 140f;
                                light.innerSpotAngle = 80f;
                                light.range = height + 2.5f;
                                light.intensity = spots == 1 ? 6f : 4.5f;
                                light.color = new Color(1f, 0.88f, 0.96f);
                                light.shadows = LightShadows.None;
                                // Starts dark; Show switches these on only while the station
                                // works.
                                light.enabled = false;
                                st.Grow.Add(light);
                            }
                        }
                    }
                    catch { }
                }
            }

            var busy = LabModels.Find(root, spec.Busy);
            if (busy != null) st.Busy = busy.gameObject;

            var tray = LabModels.Find(root, spec.Tray);
            if (tray != null)
            {
                var parts = new List<Transform>();
                for (int i = 0; i < tray.childCount; i++) parts.Add(tray.GetChild(i));
                // Each child is one fill step of the tray display; a tray without children acts as
                // a single step.
                st.TrayParts = parts.Count > 0 ? parts.ToArray() : new[] { tray };
            }

            // Show runs after the state is attached so the visuals match the loaded save.
            p.State = st;
            All.Add(st);
            Show(st);
        }

        /// <summary>Moving parts: "name:axis:speed" for spins, "name:distance:period" otherwise.</summary>
        private static void Collect(Station st, Transform root, string[] parts, int kind)
        {
            if (parts == null) return;
            foreach (var part in parts)
            {
                var bits = part.Split(':');
                var t = LabModels.Find(root, bits[0]);
                if (t == null) continue;
                var anim = new Anim { T = t, Home = kind == 0 ? t.localEulerAngles : t.localPosition, Kind = kind, Axis = 'y', A = 90f, B = 2f };
                if (kind == 0)
                {
                    if (bits.Length > 1 && bits[1].Length > 0) anim.Axis = bits[1][0];
                    if (bits.Length > 2) float.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out anim.A);
                }
                else
                {
                    if (bits.Length > 1) float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out anim.A);
                    if (bits.Length > 2) float.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out anim.B);
                }
                st.Anims.Add(anim);
            }
        }

        public static void OnRemoved(Placement.Placed p)
        {
            if (p?.State is Station st) All.Remove(st);
        }

        public static bool CanPickUp(Placement.Placed p)
        {
            var st = p?.State as Station;
            // Objects without station state can always be picked up; stations only once their
            // queue and tray are both empty.
            return st == null || (st.Queue.Count == 0 && st.Tray.Count == 0);
        }

        public static void Reparse(Placement.Placed p)
        {
            // Parse only appends, so the lists are cleared and the fields reset first; those
            // defaults stay if the text fails Parse's checks.
            if (!(p?.State is Station st)) return;
            st.Queue.Clear();
            st.Tray.Clear();
            st.Recipe = 0;
            st.Start = -1d;
            st.Job = null;
            Parse(st, p.Text);
            Show(st);
        }

        /// <summary>"2|recipe|start|q,q,..|id=q=n;..[|job]"</summary>
        private static void Parse(Station st, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var fields = text.Split('|');
            if (fields.Length < 5 || fields[0] != "2") return;
            int.TryParse(fields[1], out st.Recipe);
            double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out st.Start);
            foreach (var q in fields[3].Split(','))
                if (int.TryParse(q, out var quality)) st.Queue.Add(quality);
            foreach (var entry in fields[4].Split(';'))
            {
                var bits = entry.Split('=');
                if (bits.Length == 3 && int.TryParse(bits[1], out var q) && int.TryParse(bits[2], out var n) && n > 0)
                    st.Tray.Add(new Ready { Id = bits[0], Q = q, N = n });
            }
            if (fields.Length > 5) st.Job = LabWorkers.Read(fields[5]);
        }

        /// <summary>
        /// Writes the same layout Parse reads, with Start in invariant culture so it parses back.
        /// The job field is added only when LabWorkers.Write returns text, and UpdateRecord pushes
        /// the new text to the placement record.
        /// </summary>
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
            var job = LabWorkers.Write(st.Job);
            if (job.Length > 0) sb.Append('|').Append(job);
            st.P.Text = sb.ToString();
            Placement.UpdateRecord(st.P);
        }

        public static bool TryUse(Placement.Placed p, RaycastHit hit, out string hint)
        {
            hint = null;
            if (!(p.State is Station st)) return false;
            var r = st.Current;
            // Time left is the rest of the front batch plus every later batch. Example: 3 batches
            // of 30 minutes at 50% gives 15 + 60 = 75 minutes.
            string state = !st.Working || r == null
                ? "idle"
                : $"{st.Spec.Verb.ToLowerInvariant()} {r.Name} ({st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")}), {Progress(st) * 100f:0}%, "
                  + LabScreen.Dur((1f - Progress(st)) * StMinutes(st, r) + (st.Queue.Count - 1) * StMinutes(st, r)) + " left";
            string ready = st.ReadyCount <= 0 ? "" : $", {st.ReadyCount} ready to take";
            string pickUp = CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
            string runBy = "";
            if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
            {
                var wk = LabWorkers.FindWorker(st.Job.Worker);
                runBy = wk != null ? ", run by " + LabWorkers.First(wk) : "";
            }
            hint = $"{st.Spec.Name}: {state}{ready}{runBy}    [{FortifyApi.UseKey}] Open{pickUp}";
            // The screen opens on the frame the use key goes down while this hint is shown.
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) LabScreen.Show(st);
            return true;
        }

        /// <summary>How many batches the inventory covers (0 for a recipe without inputs).</summary>
        public static int CanMake(RecipeSpec r)
        {
            // The minimum over inputs of owned amount divided by the amount needed, capped at 99.
            // Example: 7 of an input needing 2 and 10 of one needing 1 gives 3. Because a recipe
            // without inputs returns 0, Load never queues it.
            int n = 99;
            foreach (var input in r.Inputs) n = Math.Min(n, LabInv.Have(input) / Math.Max(1, input.Qty));
            return r.Inputs.Length != 0 ? n : 0;
        }

        public static int Load(Station st, int recipe, int n)
        {
            // While batches are queued, a different recipe is refused. Each batch checks CanMake
            // again and takes its inputs. Saving, redrawing and sound happen only if at least one
            // batch was loaded.
            if (FortifyApi.IsGuest) return LabNet.GuestLoad(st, recipe, n);
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
            var r = st.Spec.Recipes[recipe];
            int loaded = 0;
            for (int i = 0; i < n; i++)
            {
                if (CanMake(r) < 1) break;
                int qualitySum = 0, counted = 0;
                bool took = true;
                foreach (var input in r.Inputs)
                {
                    if (!LabInv.Take(input, input.Qty, ref qualitySum, ref counted)) { took = false; break; }
                }
                if (!took)
                {
                    Kit.Log?.Warning(LabHost.Def.Title + ": couldn't take everything for a batch of " + r.Name + ".");
                    break;
                }
                // Averages the quality of the taken inputs, adds the recipe boost and clamps to
                // 0..4, then applies the screen's step shift. Without counted qualities, the
                // recipe's own quality is used. Example: a sum of 7 over 3 rounds to 2, boost 1
                // gives 3, StepShift 1 gives 4.
                int baseQ = counted > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)qualitySum / counted) + r.Boost, 0, 4) : r.Quality;
                int quality = Mathf.Clamp(baseQ + LabScreen.StepShift, 0, 4);
                st.Recipe = recipe;
                // The start is stamped only when nothing is timed, so adding batches to a running
                // queue keeps the front batch's clock.
                if (st.Queue.Count == 0 || st.Start < 0d) st.Start = Now;
                st.Queue.Add(quality);
                loaded++;
            }
            if (loaded > 0)
            {
                Store(st);
                Show(st);
                LabHost.Sound(st.P, true);
            }
            return loaded;
        }

        /// <summary>
        /// Each stack gives what the inventory accepts, and the rest stays in the tray; emptied
        /// stacks are removed and the station saves only if something moved.
        /// </summary>
        public static int Take(Station st)
        {
            if (FortifyApi.IsGuest) return LabNet.GuestTake(st);
            int taken = 0;
            foreach (var r in st.Tray)
            {
                int given = LabInv.Give(r.Id, r.Q, r.N);
                r.N -= given;
                taken += given;
            }
            st.Tray.RemoveAll(r => r.N <= 0);
            if (taken > 0)
            {
                Store(st);
                Show(st);
            }
            return taken;
        }

        /// <summary>
        /// Product outputs are counted through LabProducts.Made and take their quality from the
        /// FinishQuality hook, or else from the batch. Item outputs use quality -1. An unknown
        /// product or a null id drops the output.
        /// </summary>
        private static void Finish(Station st, int q)
        {
            var r = st.Current;
            if (r == null) return;
            string id;
            int quality = -1;
            if (r.OutProduct != null)
            {
                var product = LabHost.Def.Product(r.OutProduct);
                if (product == null) return;
                id = product.Id;
                quality = LabHost.Def.FinishQuality?.Invoke(st, q) ?? q;
                LabProducts.Made(product);
            }
            else id = r.OutItem;
            if (id == null) return;
            foreach (var ready in st.Tray)
            {
                if (ready.Id == id && ready.Q == quality) { ready.N += r.OutQty; return; }
            }
            st.Tray.Add(new Ready { Id = id, Q = quality, N = r.OutQty });
        }

        /// <summary>
        /// The per-frame half animates working stations. The once-per-second half advances queues
        /// on the game clock and saves any change.
        /// </summary>
        public static void Update()
        {
            float dt = Time.deltaTime;
            var cam = Vector3.zero;
            bool haveCam = false;
            try
            {
                var c = Placement.GetCamera();
                if (c != null) { cam = c.transform.position; haveCam = true; }
            }
            catch { }

            foreach (var st in All)
            {
                if (st.P?.Go == null || !st.Working) continue;
                // Stations more than 40 units from the camera (1600 squared) don't animate.
                if (haveCam && (st.P.Go.transform.position - cam).sqrMagnitude > 1600f) continue;
                float t = Time.time;
                foreach (var a in st.Anims)
                {
                    if (a.T == null) continue;
                    if (a.Kind == 0)
                    {
                        var axis = a.Axis == 'x' ? Vector3.right : a.Axis == 'z' ? Vector3.forward : Vector3.up;
                        a.T.Rotate(axis, a.A * dt, Space.Self);
                    }
                    else
                    {
                        // s swings between 0 and 1 over period B (at least 0.1 s); bob moves down
                        // and slide moves right, by up to A from Home.
                        float s = Mathf.Sin(t * Mathf.PI * 2f / Mathf.Max(0.1f, a.B)) * 0.5f + 0.5f;
                        a.T.localPosition = a.Home + (a.Kind == 1 ? Vector3.down : Vector3.right) * (a.A * s);
                    }
                }
            }

            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;

            // Guests never advance the clock here; they only redraw when the working or ready
            // state changed.
            if (FortifyApi.IsGuest)
            {
                foreach (var st in All)
                    if (st.P?.Go != null && (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount)) Show(st);
                return;
            }

            double now = Now;
            if (now < 0d) return;
            foreach (var st in All)
            {
                if (st.P?.Go == null) continue;
                bool changed = false;
                // A queue read from a save without a start time begins now.
                if (st.Queue.Count > 0 && st.Start < 0d) { st.Start = now; changed = true; }
                var r = st.Current;
                // Loops to catch up several batches after a gap. Start advances by one batch
                // length each time, so leftover time carries over. Example: Start 0, 20-minute
                // batches, now 45: two finish, Start becomes 40 and the third is at 25%.
                while (r != null && st.Queue.Count > 0 && st.Start >= 0d && now - st.Start >= StMinutes(st, r))
                {
                    Finish(st, st.Queue[0]);
                    st.Queue.RemoveAt(0);
                    st.Start += StMinutes(st, r);
                    changed = true;
                    if (st.Queue.Count == 0)
                    {
                        // An empty queue clears the start time before LabHost.Done is told the run
                        // is over.
                        st.Start = -1d;
                        LabHost.Done(st);
                    }
                }
                if (changed) { Store(st); Show(st); }
                else if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount) Show(st);
            }
        }

        /// <summary>
        /// Lamp, grow lights, busy object and animation rest poses follow the working state. The
        /// tray fill follows the ready count against the largest OutQty among the spec's recipes.
        /// </summary>
        internal static void Show(Station st)
        {
            bool on = st.ShownOn = st.Working;
            st.ShownTray = st.ReadyCount;
            if (st.Lamp != null) st.Lamp.sharedMaterial = on && st.LampOn != null ? st.LampOn : LampOff;
            foreach (var light in st.Grow)
                if (light != null) light.enabled = on;
            if (st.Busy != null) st.Busy.SetActive(on);
            if (!on)
            {
                foreach (var a in st.Anims)
                {
                    if (a.T == null) continue;
                    if (a.Kind == 0) a.T.localEulerAngles = a.Home;
                    else a.T.localPosition = a.Home;
                }
            }
            if (st.TrayParts == null) return;
            int ready = st.ReadyCount;
            int most = 0;
            foreach (var r in st.Spec.Recipes) most = Math.Max(most, r.OutQty);
            // Example: 3 ready, largest output 10 and 4 tray parts gives ceil(1.2) = 2 parts
            // shown; any nonzero count shows at least one.
            int shown = ready > 0 ? Mathf.Clamp(Mathf.CeilToInt((float)ready / Math.Max(1, most) * st.TrayParts.Length), 1, st.TrayParts.Length) : 0;
            for (int i = 0; i < st.TrayParts.Length; i++)
                if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < shown);
        }

        public static void DevHour()
        {
            foreach (var st in All)
                if (st.Start >= 0d) st.Start -= 60d;
            _next = 0f;
            Kit.Log?.Msg("Dev: an hour on every station.");
        }

        public static void DevFinish(Station st)
        {
            if (st?.Current == null || st.Start < 0d) return;
            // Pushes the start back by all queued batches plus a minute so the next tick finishes
            // the whole queue.
            st.Start -= StMinutes(st, st.Current) * st.Queue.Count + 1f;
            _next = 0f;
        }
    }

    /// <summary>The supplier who delivers the lab's gear.</summary>
    public abstract class LabSupplierNpc : NPC
    {
        public override bool IsPhysical => true;
        public override bool IsSupplier => true;

        /// <summary>
        /// The spawn point is the first of seven spots LabNpcs gives for the lab's region.
        /// </summary>
        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var def = LabHost.Def;
            var person = def.Supplier;
            b.WithIdentity(person.Id, person.First, person.Last)
                .WithAppearanceDefaults(av => LabNpcs.Dress(av, person))
                .WithSpawnPosition(LabNpcs.Spots(def.Region, 7)[0])
                .WithSupplierDefaults(s => SupplierDefaults(s, def, person));
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // Appearance errors are swallowed so that registering the NPC as SupplierNpc still
            // happens.
            try { Appearance.Build(); } catch { }
            LabNpcs.SupplierNpc = this;
        }

        private static void SupplierDefaults(SupplierDataBuilder s, LabDef def, PersonSpec person)
        {
            float top = 0f;
            foreach (var station in def.Stations) top = Mathf.Max(top, station.Price);
            float mult = 1f;
            try { mult = Mathf.Max(0f, Kit.PriceMultiplier?.Invoke() ?? 1f); } catch { }
            // The dearest station price, times the price multiplier and 1.2, rounded up to a
            // multiple of 500. Example: 3000 at multiplier 1 gives 3600 and then 4000. A master
            // supplier raises the first limit to at least 25000, and the second limit has a floor
            // of 80000 for a master and 8000 otherwise.
            float limit = Mathf.Ceil(top * mult * 1.2f / 500f) * 500f;
            bool master = LabNpcs.IsMasterSupplier();
            s.WithOrderLimits(master ? Mathf.Max(limit, 25000f) : limit,
                master ? Mathf.Max(80000f, limit + 4000f) : Mathf.Max(8000f, limit + 4000f));
            var items = LabNpcs.AllLabItems();
            foreach (var id in items) s.WithDeliveryItem(id);
            if (master)
                Kit.Log?.Msg(def.Title + ": " + person.First + " stocks " + items.Count + " item(s) for every running lab: " + string.Join(", ", items) + ".");
            var drop = LabHost.StashDrop;
            if (!string.IsNullOrEmpty(drop)) s.WithStashDeadDrop(drop);
            s.WithRecommendationMessage(master
                ? "My friend <NAME> supplies every lab in town. I've passed your number on."
                : "My friend <NAME> sorts out everything for " + def.KindName.ToLowerInvariant() + ". I've passed your number on.");
            s.WithUnlockHint("You can now order lab gear from <NAME>.");
        }
    }
}
