/*
 * Adds the current lab's drug type to every special customer group's preferences, and runs each
 * placed lab station: restoring and saving its batch state, loading batches from inventory,
 * finishing them on the game clock, and driving the station's visuals. The special-customer pass
 * is gated by its own timer and done once per customer manager instance. Stations live in the
 * static All list; OnCreated parses the placement's saved text into a Station, and Store writes it
 * back after every change. Update animates working stations every frame and, at most once a real
 * second, advances the queue on the host while guests only refresh visuals. LabSupplierNpc builds
 * the supplier NPC whose order limits and stock come from the lab definitions.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using S1API.Menus;
using S1API.Map;
using S1API.Entities;
using S1API.GameTime;
using S1API.Vehicles;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Managing;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppFishNet.Transporting;
using Il2CppTMPro;
using DP_AngelDustLab.ZenroLix;

namespace DP_AngelDustLab.DordeTia
{
    internal static class LabSpecials
    {
        /// <summary>
        /// Instance ID of the special customer manager whose groups were last processed; -1 means
        /// none, so the next Tick that reaches the groups does a full pass.
        /// </summary>
        static int _doneFor = -1;
        /// <summary>
        /// Real-time gate for Tick: it does nothing until Time.unscaledTime passes this, normally 5
        /// seconds after the last run and 60 after an exception.
        /// </summary>
        static float _next;
        /// <summary>
        /// One "GroupName: pref pref; " entry per non-null group from the last completed pass,
        /// listing each group's whole preference list, not just what was added.
        /// </summary>
        public static string Report = "";

        // Customers only buy things they like: every special customer
        // group gets the lab's drug (its visual type) added to what it
        // likes, so each lab keeps some real regulars. Nothing added is
        // ever removed; the set is redone once for a new customer manager.
        public static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            // The next gate is set before the work, so a pass that returns early is still retried
            // only every 5 seconds.
            _next = Time.unscaledTime + 5f;
            try
            {
                LabDef def = LabHost.Def;
                if (def == null) return;
                // The lab's Compat value is the EDrugType that gets added to each group's
                // preferences.
                var want = def.Compat;
                if (!NetworkSingleton<Il2CppScheduleOne.SpecialCustomers.SpecialCustomerManager>.InstanceExists)
                {
                    // Forgetting the key means a new manager, or the same one after it returns,
                    // gets its groups checked again.
                    _doneFor = -1;
                    return;
                }
                var mgr = NetworkSingleton<Il2CppScheduleOne.SpecialCustomers.SpecialCustomerManager>.Instance;
                var groups = mgr._specialCustomerGroups;
                // An empty or missing group list returns without setting _doneFor, so the pass is
                // retried on later ticks until groups exist.
                if (groups == null || groups.Count == 0) return;
                // The manager's instance ID tells one manager object from another; once its groups
                // are done, later ticks stop here.
                int key = mgr.GetInstanceID();
                if (_doneFor == key) return;

                // Who ended up with this lab's drug.
                var sb = new System.Text.StringBuilder();
                int added = 0;
                for (int i = 0; i < groups.Count; i++)
                {
                    var data = groups[i];
                    if (data == null) continue;
                    // A group without a preference list gets an empty one so the drug type can be
                    // added to it.
                    if (data.DrugPreference == null)
                        data.DrugPreference = new Il2CppSystem.Collections.Generic.List<EDrugType>();
                    // The Contains check keeps duplicates out, and added counts only new entries,
                    // so a repeat pass adds and logs nothing.
                    if (!data.DrugPreference.Contains(want))
                    {
                        data.DrugPreference.Add(want);
                        added++;
                    }
                    sb.Append(data.GroupName).Append(':');
                    for (int k = 0; k < data.DrugPreference.Count; k++)
                        sb.Append(' ').Append(data.DrugPreference[k]);
                    sb.Append("; ");
                }
                Report = sb.ToString();
                // The key is set only after every group was handled; an exception leaves it as it
                // was, so the whole pass reruns after the 60-second back-off.
                _doneFor = key;
                if (added > 0)
                    Kit.Log?.Msg(def.Title + ": special customers who buy " + want
                        + " now: " + Report);
            }
            catch (Exception ex)
            {
                Kit.Log?.Warning((LabHost.Def?.Title)
                    + ": special customers (" + ex.Message + ").");
                _next = Time.unscaledTime + 60f;
            }
        }

        /// <summary>
        /// Clears both gates to force an immediate full pass and returns the new report; entries
        /// already present are skipped, so this only adds what is missing.
        /// </summary>
        public static string DevInfo() { _doneFor = -1; _next = 0f; Tick(); return Report; }
    }

    // The lab bench equipment itself: a saved (v2) state per placed lab,
    // which batches are running, what's done, progress for the world
    // label, and the same screen opens whether you own the lab or not.
    internal static class LabStations
    {
        /// <summary>
        /// One moving part of a station. Kind 0 spins about Axis at A degrees a second; kind 1 bobs
        /// down and kind 2 slides right by up to A units over a B-second cycle. Home holds the
        /// local Euler angles for a spinner or the local position otherwise, restored when the
        /// station stops.
        /// </summary>
        internal sealed class Anim
        {
            public Transform T;
            public Vector3 Home;
            public int Kind;
            public char Axis;
            public float A;
            public float B;
        }

        /// <summary>
        /// Runtime state of one placed station: Queue holds one quality value per pending batch,
        /// Start is the game minute the head batch began (-1 when not running), and Tray holds
        /// finished output waiting to be taken.
        /// </summary>
        internal sealed class Station
        {
            public Placement.Placed P;
            public StationSpec Spec;
            public int Recipe;
            public readonly List<int> Queue = new();
            public double Start = -1;
            public readonly List<Ready> Tray = new();
            public readonly List<Anim> Anims = new();
            public Renderer Lamp;
            public Material LampOn;
            public GameObject Busy;
            public Transform[] TrayParts;
            public List<Light> Grow = new List<Light>();
            public bool ShownOn;
            /// <summary>
            /// ShownOn and ShownTray record what Show last applied, letting Update skip redraws;
            /// ShownTray starts at -1 so the first comparison differs.
            /// </summary>
            public int ShownTray = -1;
            public LabWorkers.Job Job;

            /// <summary>
            /// Current is null when Recipe is out of range, which every caller checks before using
            /// it.
            /// </summary>
            public RecipeSpec Current => Recipe >= 0 && Recipe < Spec.Recipes.Length
                ? Spec.Recipes[Recipe] : null;
            /// <summary>
            /// A queue with Start -1, as after loading before the clock was up, doesn't count as
            /// working until Update gives it a start time.
            /// </summary>
            public bool Working => Queue.Count > 0 && Start >= 0;
            public int ReadyCount { get { int n = 0; foreach (var r in Tray) n += r.N; return n; } }
        }
        /// <summary>
        /// A tray line: Id is the item or product ID, Q the quality (-1 for plain items), N how
        /// many.
        /// </summary>
        internal sealed class Ready
        {
            public string Id; public int Q; public int N;
        }
        public static readonly List<Station> All = new();

        internal static float TimeScale = 1f;
        /// <summary>
        /// Game minutes since day zero: elapsed days times 1440 plus the minutes into the current
        /// day, e.g. day 2 at 810 minutes in gives 2*1440+810 = 3690. Returns -1 when the time
        /// manager throws; callers treat a negative value as no clock.
        /// </summary>
        public static double Now
        {
            get
            {
                try
                {
                    return TimeManager.ElapsedDays * 1440.0
                        + TimeManager.GetMinutesFrom24HourTime(TimeManager.CurrentTime);
                }
                catch { return -1; }
            }
        }

        static Material LampOff => ElleFen.FortifyApi.Mat(Kit.Prefix + "lamp_off",
            new Color(0.34f, 0.36f, 0.38f), 0f, 0.5f);

        /// <summary>
        /// Only forgets the tracked stations; their placed objects are left alone.
        /// </summary>
        public static void Reset() => All.Clear();

        /// <summary>
        /// A recipe's batch length in game minutes: its Minutes (60 when the recipe is null) times
        /// the lab's time multiplier, the multiplier floored at 0.05 and the result at 1. E.g. 120
        /// minutes at 0.5 gives 60; at 0.01 the multiplier counts as 0.05, giving 6.
        /// </summary>
        public static float Minutes(RecipeSpec r)
            => Mathf.Max(1f, (r?.Minutes ?? 60f) * Mathf.Max(0.05f, LabHost.TimeMult));

        /// <summary>
        /// Fraction of the head batch done, clamped to 0..1; 0 when idle or when the clock is
        /// unavailable. E.g. Start 3600, now 3630, 60-minute batches gives 0.5.
        /// </summary>
        public static float Progress(Station st)
        {
            var r = st.Current;
            if (!st.Working || r == null) return 0;
            double now = Now;
            return now < 0 ? 0 : Mathf.Clamp01((float)((now - st.Start) / Minutes(r)));
        }

        /// <summary>
        /// Placements whose spec ID isn't a station of the current lab, or that have no object, get
        /// no Station at all.
        /// </summary>
        public static void OnCreated(Placement.Placed p)
        {
            var ss = LabHost.Def.Station(p?.Spec?.Id);
            if (ss == null || p.Go == null) return;
            var st = new Station { P = p, Spec = ss };
            // Saved state is parsed before the visuals are gathered so the first Show already
            // reflects a loaded queue and tray.
            Parse(st, p.Text);

            var root = p.Go.transform;
            // The last argument is the Anim kind: 0 spin, 1 bob, 2 slide.
            Collect(st, root, ss.Spin, 0);
            Collect(st, root, ss.Bob, 1);
            Collect(st, root, ss.Slide, 2);
            var lamp = LabModels.Find(root, ss.Lamp);
            if (lamp != null)
            {
                st.Lamp = lamp.GetComponentInChildren<Renderer>();
                // The model's own lamp material is kept as the "on" look; Show swaps in LampOff
                // while the station is idle.
                if (st.Lamp != null) st.LampOn = st.Lamp.sharedMaterial;
                if (ss.Lamp != null && ss.Lamp.StartsWith("GrowLight",
                    StringComparison.Ordinal))
                {
                    // Up and down its pole: one spot by default; a tiered
                    // (XL) grow light gets one down over each bulb, read
                    // straight off the bars' own meshes.
                    try
                    {
                        // For each mesh, its world centre and its longer horizontal side (x or z)
                        // set where spots go; a side longer than 0.8 units gets two spots at 0.27
                        // of its length either side of centre, e.g. a 1.2-unit bar puts them 0.324
                        // units from centre.
                        foreach (var mf in lamp.GetComponentsInChildren<MeshFilter>(true))
                        {
                            var mesh = mf.sharedMesh;
                            if (mesh == null) continue;
                            var b = mesh.bounds;
                            var tr = mf.transform;
                            Vector3 wc = tr.TransformPoint(b.center);
                            Vector3 axis = b.size.x >= b.size.z
                                ? tr.TransformVector(new Vector3(b.size.x, 0, 0))
                                : tr.TransformVector(new Vector3(0, 0, b.size.z));
                            float free = axis.magnitude;
                            // Range reaches the floor below the lamp plus 2.5 units, with the
                            // height taken as at least 0.6.
                            float height = Mathf.Max(0.6f, wc.y - root.position.y);
                            int bars = free > 0.8f ? 2 : 1;
                            for (int k = 0; k < bars; k++)
                            {
                                float off = bars == 1 ? 0 : (k == 0 ? -0.27f : 0.27f);
                                var go = new GameObject("GrowSpot");
                                // Parented to the station root so the spots move with it;
                                // positions are set afterwards in world space.
                                go.transform.SetParent(root, true);
                                go.transform.position = wc + axis * off
                                    - Vector3.up * 0.03f;
                                // Points the spot straight down, using the station's forward as
                                // its up so the rotation is well defined.
                                go.transform.rotation =
                                    Quaternion.LookRotation(Vector3.down, root.forward);
                                var lt = go.AddComponent<Light>();
                                lt.type = LightType.Spot;
                                lt.spotAngle = 140;
                                lt.innerSpotAngle = 80;
                                lt.range = height + 2.5f;
                                lt.intensity = bars == 1 ? 6f : 4.5f;
                                lt.color = new Color(1f, 0.88f, 0.96f);
                                lt.shadows = LightShadows.None;
                                // Spots start off; Show turns them on only while the station is
                                // working.
                                lt.enabled = false;
                                st.Grow.Add(lt);
                            }
                        }
                    }
                    catch { }
                }
            }
            // The busy object and tray are optional; a station without them simply skips those
            // visuals.
            var busy = LabModels.Find(root, ss.Busy);
            if (busy != null) st.Busy = busy.gameObject;
            var tray = LabModels.Find(root, ss.Tray);
            if (tray != null)
            {
                var parts = new List<Transform>();
                for (int i = 0; i < tray.childCount; i++) parts.Add(tray.GetChild(i));
                // Each child of the tray is one fill step; a tray with no children acts as a
                // single step.
                st.TrayParts = parts.Count > 0 ? parts.ToArray() : new[] { tray };
            }
            // Storing the Station on the placement is how OnRemoved, CanPickUp, Reparse and TryUse
            // find it again.
            p.State = st;
            All.Add(st);
            Show(st);
        }

        /// <summary>
        /// Each entry is "name:..." with a spinner's "name:axis:degreesPerSecond", or a bob or
        /// slide's "name:distance:periodSeconds"; defaults are axis y, A 90 and B 2. A number that
        /// fails to parse sets that value to 0 rather than keeping the default, and names not found
        /// under the root are skipped.
        /// </summary>
        static void Collect(Station st, Transform root, string[] parts, int kind)
        {
            if (parts == null) return;
            for (int i = 0; i < parts.Length; i++)
            {
                var bits = parts[i].Split(':');
                var t = LabModels.Find(root, bits[0]);
                if (t == null) continue;
                var a = new Anim { T = t, Home = kind == 0 ? t.localEulerAngles : t.localPosition,
                    Kind = kind, Axis = 'y', A = 90f, B = 2f };
                if (kind == 0)
                {
                    if (bits.Length > 1 && bits[1].Length > 0) a.Axis = bits[1][0];
                    if (bits.Length > 2) float.TryParse(bits[2],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out a.A);
                }
                else
                {
                    if (bits.Length > 1) float.TryParse(bits[1],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out a.A);
                    if (bits.Length > 2) float.TryParse(bits[2],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out a.B);
                }
                st.Anims.Add(a);
            }
        }

        public static void OnRemoved(Placement.Placed p)
        {
            if (p?.State is Station st) All.Remove(st);
        }

        // The lab banks for its crew, so it can only be packed up and
        // carried off once the job is done and every batch collected.
        public static bool CanPickUp(Placement.Placed p)
            => !(p?.State is Station st) || (st.Queue.Count == 0 && st.Tray.Count == 0);

        /// <summary>
        /// Reloads the station from the placement's text after that text has been replaced.
        /// </summary>
        public static void Reparse(Placement.Placed p)
        {
            if (p?.State is Station st)
            {
                // Everything is cleared first because Parse returns early on empty or malformed
                // text, which then leaves the station idle and empty.
                st.Queue.Clear();
                st.Tray.Clear();
                st.Recipe = 0;
                st.Start = -1;
                st.Job = null;
                Parse(st, p.Text);
                Show(st);
            }
        }

        /// <summary>
        /// Reads "2|recipe|start|q,q|id=q=n;id=q=n" with an optional sixth job field, e.g.
        /// "2|1|3600|3,2|X=3=4" gives recipe 1, a start at minute 3600, two batches of quality 3
        /// and 2, and four of X at quality 3 in the tray.
        /// </summary>
        static void Parse(Station st, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var f = text.Split('|');
            // Text with fewer than five fields or a first field other than "2" is ignored, leaving
            // the station's current values.
            if (f.Length < 5 || f[0] != "2") return;
            int.TryParse(f[1], out st.Recipe);
            double.TryParse(f[2], NumberStyles.Float,
                CultureInfo.InvariantCulture, out st.Start);
            foreach (var q in f[3].Split(','))
            {
                if (int.TryParse(q, out int qv)) st.Queue.Add(qv);
            }
            // Tray entries without exactly three parts, or with a count of zero or less, are
            // dropped.
            foreach (var e in f[4].Split(';'))
            {
                var v = e.Split('=');
                if (v.Length == 3 && int.TryParse(v[1], out int q2)
                    && int.TryParse(v[2], out int n) && n > 0)
                    st.Tray.Add(new Ready { Id = v[0], Q = q2, N = n });
            }
            if (f.Length > 5) st.Job = LabWorkers.Read(f[5]);
        }

        /// <summary>
        /// Writes the state in the format Parse reads, the start time in invariant culture so it
        /// reads back the same, then hands the text to Placement so the saved record changes.
        /// </summary>
        public static void Store(Station st)
        {
            var sb = new System.Text.StringBuilder("2|");
            sb.Append(st.Recipe).Append('|')
              .Append(st.Start.ToString(CultureInfo.InvariantCulture)).Append('|');
            sb.Append(string.Join(",", st.Queue)).Append('|');
            for (int i = 0; i < st.Tray.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(st.Tray[i].Id).Append('=').Append(st.Tray[i].Q)
                  .Append('=').Append(st.Tray[i].N);
            }
            string job = LabWorkers.Write(st.Job);
            // The job field is written only when LabWorkers returns something, so a station
            // without a job saves five fields.
            if (job.Length > 0) sb.Append('|').Append(job);
            st.P.Text = sb.ToString();
            Placement.UpdateRecord(st.P);
        }

        /// <summary>
        /// Returns false for non-stations so the caller can handle them another way; for a station
        /// it builds the hint and opens the screen on the use key, whoever owns the lab.
        /// </summary>
        public static bool TryUse(Placement.Placed p, RaycastHit hit, out string hint)
        {
            hint = null;
            if (!(p.State is Station st)) return false;
            var r = st.Current;
            // Time left is the rest of the head batch plus a full length for each batch behind it,
            // e.g. three 60-minute batches at 25% gives 45 + 120 = 165 minutes.
            string status = !st.Working || r == null
                ? "idle"
                : st.Spec.Verb.ToLowerInvariant() + " " + r.Name + " (" + st.Queue.Count
                    + " batch" + (st.Queue.Count == 1 ? "" : "es") + "), "
                    + (Progress(st) * 100f).ToString("0")
                    + "%, " + LabScreen.Dur((1 - Progress(st)) * Minutes(r)
                        + (st.Queue.Count - 1) * Minutes(r)) + " left";
            string ready = st.ReadyCount > 0 ? ", " + st.ReadyCount + " ready to take" : "";
            string pick = CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
            string boss = "";
            if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
            {
                var w = LabWorkers.FindWorker(st.Job.Worker);
                // A worker ID that no longer matches anyone shows no "run by" part.
                boss = w != null ? ", run by " + LabWorkers.First(w) : "";
            }
            hint = st.Spec.Name + ": " + status + ready + boss + "    [" + ElleFen.FortifyApi.UseKey
                + "] Open" + pick;
            if (ElleFen.FortifyApi.KeyDown(ElleFen.FortifyApi.UseKey)) LabScreen.Show(st);
            return true;
        }

        // How many full batches of a recipe the shown stock would cover in
        // one go, without taking a thing - for sizing the order button.
        public static int CanMake(RecipeSpec r)
        {
            // The count is capped at 99; e.g. inputs needing 2 of A with 7 held and 1 of B with 5
            // held give min(99, 3, 5) = 3, and a recipe with no inputs gives 0.
            int n = 99;
            foreach (var inp in r.Inputs)
                n = Math.Min(n, LabInv.Have(inp) / Math.Max(1, inp.Qty));
            return r.Inputs.Length > 0 ? n : 0;
        }

        // One or more batches in one go: every batch takes its own inputs
        // and joins the queue; quality comes off the batch mix, as Fortify.
        public static int Load(Station st, int recipe, int n)
        {
            // Guests hand the request to LabNet instead of changing state here.
            if (ElleFen.FortifyApi.IsGuest) return LabNet.GuestLoad(st, recipe, n);
            if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
            // A station runs one recipe at a time: a different recipe is refused while any batch
            // is queued.
            if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
            var r = st.Spec.Recipes[recipe];
            int made = 0;
            for (int i = 0; i < n; i++)
            {
                if (CanMake(r) < 1) break;
                // allQ and allN collect quality totals over everything taken for this one batch.
                int allQ = 0, allN = 0;
                bool ok = true;
                foreach (var inp in r.Inputs)
                {
                    if (!LabInv.Take(inp, inp.Qty, ref allQ, ref allN))
                    { ok = false; break; }
                }
                if (!ok)
                {
                    Kit.Log?.Warning(LabHost.Def.Title + ": couldn't take everything for a batch of "
                        + r.Name + ".");
                    break;
                }
                // Batch quality is the rounded mean quality of the inputs plus the recipe's Boost,
                // or the recipe's fixed Quality when no input carried quality, then shifted by
                // StepShift; both stages clamp to 0..4. E.g. allQ 7 over allN 3 rounds to 2, Boost
                // 1 gives 3, StepShift -1 gives 2.
                int q = Mathf.Clamp((allN > 0 ? Mathf.Clamp(Mathf.RoundToInt((float)allQ / allN) + r.Boost,
                    0, 4) : r.Quality) + LabScreen.StepShift, 0, 4);
                st.Recipe = recipe;
                // Start is set only for an empty queue, so extra batches wait behind the one
                // already running.
                if (st.Queue.Count == 0 || st.Start < 0) st.Start = Now;
                st.Queue.Add(q);
                made++;
            }
            if (made > 0)
            {
                Store(st);
                Show(st);
                LabHost.Sound(st.P, true);  // chem hiss / grow lamps up
            }
            return made;
        }

        /// <summary>
        /// Each tray line gives what inventory accepts; the rest stays, e.g. 10 ready with room for
        /// 6 leaves 4 on the line. Emptied lines are removed and state saved only if something
        /// moved.
        /// </summary>
        public static int Take(Station st)
        {
            if (ElleFen.FortifyApi.IsGuest) return LabNet.GuestTake(st);
            int got = 0;
            for (int i = 0; i < st.Tray.Count; i++)
            {
                var r = st.Tray[i];
                int g = LabInv.Give(r.Id, r.Q, r.N);
                r.N -= g;
                got += g;
            }
            st.Tray.RemoveAll(r => r.N <= 0);
            if (got > 0) { Store(st); Show(st); }
            return got;
        }

        /// <summary>
        /// A product output carries the batch quality and is counted with LabProducts; an item
        /// output uses quality -1. An unknown product or missing output adds nothing.
        /// </summary>
        static void Finish(Station st, int q)
        {
            var r = st.Current;
            if (r == null) return;
            string id = null;
            int qv = -1;
            if (r.OutProduct != null)
            {
                var prod = LabHost.Def.Product(r.OutProduct);
                if (prod == null) return;
                id = prod.Id;
                qv = q;
                LabProducts.Made(prod);
            }
            else id = r.OutItem;
            if (id == null) return;
            // Same stuff off consecutive batches piles into one tray line.
            foreach (var e in st.Tray)
                if (e.Id == id && e.Q == qv) { e.N += r.OutQty; return; }
            st.Tray.Add(new Ready { Id = id, Q = qv, N = r.OutQty });
        }

        /// <summary>
        /// Every frame it animates working stations; at most once a real second it finishes due
        /// batches on the host, or only refreshes visuals on a guest.
        /// </summary>
        public static void Update()
        {
            float dt = Time.deltaTime;
            Vector3 cam = Vector3.zero;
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
                // Stations more than 40 units from the camera (squared distance over 1600) aren't
                // animated; if no camera is found, all are.
                if (haveCam && (st.P.Go.transform.position - cam).sqrMagnitude > 40f * 40f) continue;
                float t = Time.time;
                foreach (var a in st.Anims)
                {
                    if (a.T == null) continue;
                    if (a.Kind == 0)
                    {
                        var ax = a.Axis == 'x' ? Vector3.right
                            : a.Axis == 'z' ? Vector3.forward : Vector3.up;
                        a.T.Rotate(ax, a.A * dt, Space.Self);
                    }
                    else
                    {
                        // k swings between 0 and 1 over B seconds, so the part moves up to A from
                        // home, e.g. A 0.05 and B 2 puts it the full 0.05 away at half a second.
                        float k = Mathf.Sin(t * Mathf.PI * 2 / Mathf.Max(0.1f, a.B)) * 0.5f + 0.5f;
                        var dir = a.Kind == 1 ? Vector3.down : Vector3.right;
                        a.T.localPosition = a.Home + dir * (a.A * k);
                    }
                }
            }
            // Batch progress uses game minutes from Now, so checking once a real second is enough.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            if (ElleFen.FortifyApi.IsGuest)
            {
                // Visuals follow the host, mirrored in state by LabNet.
                foreach (var g in All)
                    if (g.P?.Go != null && (g.ShownOn != g.Working || g.ShownTray != g.ReadyCount))
                        Show(g);
                return;
            }
            double now = Now;
            if (now < 0) return;  // the game's clock isn't up yet
            foreach (var st in All)
            {
                if (st.P?.Go == null) continue;
                bool dirty = false;
                // A queue loaded before the clock ran has no start; it begins counting now.
                if (st.Queue.Count > 0 && st.Start < 0)
                {
                    st.Start = now;  // loaded while the game clock wasn't up
                    dirty = true;
                }
                var r = st.Current;
                // The loop catches up every batch that came due, e.g. Start 1000, 60-minute
                // batches, now 1130: two finish and Start becomes 1120, so the third is already 10
                // minutes in.
                while (r != null && st.Queue.Count > 0 && st.Start >= 0
                    && now - st.Start >= Minutes(r))
                {
                    Finish(st, st.Queue[0]);
                    st.Queue.RemoveAt(0);
                    // Start moves on by one batch length rather than to now, so time past a finish
                    // counts toward the next batch.
                    st.Start += Minutes(r);
                    dirty = true;
                    if (st.Queue.Count == 0)
                    {
                        st.Start = -1;
                        LabHost.Done(st);
                    }
                }
                // State is saved only when a batch finished or a start was set; otherwise visuals
                // are redrawn only if the working flag or tray count changed.
                if (dirty) { Store(st); Show(st); }
                else if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount) Show(st);
            }
        }

        internal static void Show(Station st)
        {
            // Recording what is shown here is what lets Update skip unchanged stations.
            bool working = st.ShownOn = st.Working;
            st.ShownTray = st.ReadyCount;
            if (st.Lamp != null)
                st.Lamp.sharedMaterial = working && st.LampOn != null
                    ? st.LampOn : LampOff;
            foreach (var gl in st.Grow)
                if (gl != null) gl.enabled = working;
            if (st.Busy != null) st.Busy.SetActive(working);
            if (!working)
            {
                // Stop it turning: put its moving parts back where they sit.
                foreach (var a in st.Anims)
                {
                    if (a.T == null) continue;
                    if (a.Kind == 0) a.T.localEulerAngles = a.Home;
                    else a.T.localPosition = a.Home;
                }
            }
            if (st.TrayParts == null) return;
            int ready = st.ReadyCount, max = 0;
            foreach (var r in st.Spec.Recipes) max = Math.Max(max, r.OutQty);
            // Filled tray steps scale with ready output against the largest OutQty of any recipe,
            // at least one when anything is ready, e.g. 4 steps, largest OutQty 10 and 3 ready
            // gives ceil(1.2) = 2 steps.
            int on = ready > 0 ? Mathf.Clamp(Mathf.CeilToInt(
                (float)ready / Math.Max(1, max) * st.TrayParts.Length), 1, st.TrayParts.Length) : 0;
            for (int i = 0; i < st.TrayParts.Length; i++)
                if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < on);
        }

        /// <summary>
        /// Moves every running station's start back 60 game minutes and opens the gate so the next
        /// Update finishes what is now due.
        /// </summary>
        public static void DevHour()
        {
            foreach (var st in All)
                if (st.Start >= 0) st.Start -= 60;
            _next = 0;
            Kit.Log?.Msg("Dev: an hour on every station.");
        }

        public static void DevFinish(Station st)
        {
            // All of the job: backdate the first batch, then 'Finish' clocks
            // the rest on from there at the recipe's own pace.
            if (st?.Current != null && st.Start >= 0)
            {
                // E.g. three queued 60-minute batches move Start back 181 minutes, so all three
                // are due on the next Update.
                st.Start -= Minutes(st.Current) * st.Queue.Count + 1f;
                _next = 0;
            }
        }
    }

    // The guy you call for the kit - no stall, nothing fixed to wait on:
    // phone order, spot on your map, gone again when you're done with him.
    public abstract class LabSupplierNpc : NPC
    {
        /// <summary>
        /// The supplier is a physical NPC placed in the world.
        /// </summary>
        public override bool IsPhysical => true;
        public override bool IsSupplier => true;

        /// <summary>
        /// Identity and look come from the lab definition's supplier entry, and the NPC spawns at
        /// the first of seven spots in the lab's region.
        /// </summary>
        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var d = LabHost.Def;
            var p = d.Supplier;
            b.WithIdentity(p.Id, p.First, p.Last)
             .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
             .WithSpawnPosition(LabNpcs.Spots(d.Region, 7)[0])
             .WithSupplierDefaults(s =>
             {
                 // maxUse is the highest station price across the lab's stations.
                 float maxUse = 0f;
                 foreach (StationSpec ss in d.Stations)
                     maxUse = Mathf.Max(maxUse, ss.Price);
                 float priceMul = 1f;
                 try
                 {
                     // A missing multiplier counts as 1 and a negative one as 0; if the call
                     // throws, 1 is kept.
                     priceMul = Mathf.Max(0f, Kit.PriceMultiplier?.Invoke() ?? 1f);
                 }
                 catch
                 {
                 }
                 // Enough to cover the dearest station at the current
                 // price multiplier, rounded up to the next 500; the master
                 // supplier, who carries every lab's kit, gets higher floors.
                 float minOrder = Mathf.Ceil(maxUse * priceMul * 1.2f / 500f) * 500f;
                 // E.g. dearest station 3000 at multiplier 1: 3600/500 = 7.2 rounds up to 8, so
                 // minOrder is 4000; a plain supplier gets order 4000 and limit 8000, the master
                 // 25000 and 80000.
                 bool master = LabNpcs.IsMasterSupplier();
                 float order = master
                     ? Mathf.Max(minOrder, 25000f)
                     : minOrder;
                 float limit = master
                     ? Mathf.Max(80000f, minOrder + 4000f)
                     : Mathf.Max(8000f, minOrder + 4000f);
                 s.WithOrderLimits(order, limit);
                 // Every lab's gear stays orderable through whichever
                 // supplier fronts it.
                 List<string> itemIds = LabNpcs.AllLabItems();
                 // Delivery items come from LabNpcs.AllLabItems rather than only this lab's
                 // stations.
                 foreach (string id in itemIds)
                     s.WithDeliveryItem(id);
                 if (master)
                     Kit.Log?.Msg(d.Title + ": " + p.First + " stocks " + itemIds.Count
                         + " item(s) for every running lab: " + string.Join(", ", itemIds)
                         + ".");
                 // A stash dead drop is set only when the host names one.
                 var drop = LabHost.StashDrop;
                 if (!string.IsNullOrEmpty(drop))
                     s.WithStashDeadDrop(drop);
                 s.WithRecommendationMessage(master
                     ? "My friend <NAME> supplies every lab in town. I've passed your number on."
                     : "My friend <NAME> sorts out everything for " + d.KindName.ToLowerInvariant() + ". I've passed your number on.")
                  .WithUnlockHint("You can now order lab gear from <NAME>.");
             });
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            try { Appearance.Build(); } catch { }
            // The last supplier created is the one LabNpcs keeps; a failed appearance build is
            // ignored and doesn't stop this.
            LabNpcs.SupplierNpc = this;
        }
    }
}
