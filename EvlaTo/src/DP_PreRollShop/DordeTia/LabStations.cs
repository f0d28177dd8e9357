/*
 * Simulates each placed lab station: OnCreated builds a Station from the placement, Parse fills
 * its recipe, batch queue and tray from the stored text, and Store writes them back after every
 * change. Load takes inputs from the inventory and queues batches, and Update finishes them
 * against elapsed in-game minutes and moves outputs into the tray. Take hands the tray to the
 * player. Show syncs lamps, grow lights, busy parts, animations and the tray stack with the
 * Working flag and ReadyCount, and Update calls it again whenever those drift from the ShownOn and
 * ShownTray values it last applied. On a guest, Load and Take go to LabNet, and Update only
 * refreshes visuals.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DP_PreRollShop.ElleFen;
using HoldTheFort;
using S1API.Entities;
using S1API.Products.Properties;
using S1API.Quests;
using S1API.Regions;
using S1API.Storage;
using UnityEngine;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.DevUtilities;
using DP_PreRollShop.ZenroLix;
using S1API.GameTime;
using Placed = DP_PreRollShop.ZenroLix.Placement.Placed;

namespace DP_PreRollShop.DordeTia;

/// <summary>
/// DORDETIA — the per-station state and simulation. Each placed station carries a Station
/// instance created in OnCreated: its current recipe, its queue of batches (one quality per
/// batch), and its tray of finished batches, all stored in the placement's text. Progress is
/// computed against elapsed in-game minutes; when a batch completes the station makes the
/// recipe's output — a named product at the batch's quality or plain goods — into the tray.
/// Lamps, grow lights and moving parts run while a batch is working.
/// </summary>
internal static class LabStations
{
    /// <summary>
    /// Unscaled-time gate so the batch-completion pass in Update runs at most once a second; the
    /// dev helpers zero it to force an immediate pass.
    /// </summary>
    private static float _next;
    public static readonly List<Station> All = new();
    internal static float TimeScale = 1f;
    public static double Now
    {
        // Absolute in-game minutes (day count times 1440 plus minutes into the current day), or -1
        // if the time manager can't be read; callers treat a negative value as "don't advance".
        get { try { return TimeManager.ElapsedDays * 1440.0 + TimeManager.GetMinutesFrom24HourTime(TimeManager.CurrentTime); } catch { return -1; } }
    }

    // shared off-state lamp material
    private static Material LampOff => FortifyApi.Mat(Kit.Prefix + "lamp_off", new Color(0.34f, 0.36f, 0.38f), 0f, 0.5f);

    /// <summary>
    /// A stack of finished output waiting in the tray: item or product Id, quality Q (-1 for plain
    /// goods), and count N.
    /// </summary>
    internal sealed class Ready { public string Id; public int Q; public int N; }

    /// <summary>
    /// One animated part: Home is its rest rotation (spin) or rest position (bob, slide), restored
    /// when the station stops.
    /// </summary>
    internal sealed class Anim
    {
        public Transform T; public Vector3 Home;
        public int Kind; // 0 spin, 1 bob, 2 slide
        /// <summary>
        /// For spin, A is degrees per second about Axis; for bob and slide, A is the travel
        /// distance and B the period in seconds.
        /// </summary>
        public char Axis; public float A, B;
    }

    /// <summary>
    /// Runtime state for one placement, linked both ways through Placed.State and kept in All.
    /// </summary>
    internal sealed class Station
    {
        public Placed P;
        public StationSpec Spec;
        public int Recipe;
        public readonly List<int> Queue = new();   // quality per batch
        /// <summary>
        /// In-game minute the head batch started, or -1 when no batch clock is running; Working
        /// needs both a queue and Start &gt;= 0.
        /// </summary>
        public double Start = -1;
        public readonly List<Ready> Tray = new();
        public readonly List<Anim> Anims = new();
        public Renderer Lamp;
        public Material LampOn;
        public GameObject Busy;
        public Transform[] TrayParts;
        public List<Light> Grow = new();
        public bool ShownOn;
        /// <summary>
        /// ShownOn and ShownTray hold what Show last applied, so Update can redraw only when the
        /// working state or tray count has moved.
        /// </summary>
        public int ShownTray = -1;
        public LabWorkers.Job Job;
        /// <summary>
        /// Null when Recipe is out of range, which makes the station count as idle in Progress and
        /// stalls completion.
        /// </summary>
        public RecipeSpec Current => Recipe >= 0 && Recipe < Spec.Recipes.Length ? Spec.Recipes[Recipe] : null;
        public bool Working => Queue.Count > 0 && Start >= 0;
        public int ReadyCount { get { int n = 0; foreach (var r in Tray) n += r.N; return n; } }
    }

    public static void Reset() => All.Clear();

    /// <summary>
    /// Batch length in game minutes, with TimeMult floored at 0.05 and the result at 1; e.g. a
    /// 60-minute recipe at TimeMult 0.5 takes 30, and at 0.01 it still takes 3.
    /// </summary>
    public static float Minutes(RecipeSpec r) => Mathf.Max(1f, (r?.Minutes ?? 60f) * Mathf.Max(0.05f, LabHost.TimeMult));
    public static float Progress(Station st)
    {
        var r = st.Current;
        if (!st.Working || r == null) return 0f;
        double now = Now;
        // E.g. Start 100, now 115, 30-minute batch gives 0.5.
        return now < 0 ? 0f : Mathf.Clamp01((float)((now - st.Start) / Minutes(r)));
    }

    public static void OnCreated(Placed p)
    {
        // Stations whose spec id isn't in the running lab definition, or which have no GameObject
        // yet, get no state and stay inert.
        var spec = LabHost.Def.Station(p?.Spec?.Id);
        if (spec == null || p.Go == null) return;
        var st = new Station { P = p, Spec = spec };
        Parse(st, p.Text);
        var t = p.Go.transform;
        Collect(st, t, spec.Spin, 0);
        Collect(st, t, spec.Bob, 1);
        Collect(st, t, spec.Slide, 2);
        var lamp = LabModels.Find(t, spec.Lamp);
        // The lamp's own material is kept as the on look; LampOff replaces it whenever the station
        // is idle.
        if (lamp != null) { st.Lamp = lamp.GetComponentInChildren<Renderer>(); if (st.Lamp != null) st.LampOn = st.Lamp.sharedMaterial; }
        // a grow lamp lights a patch of floor for as long as its station works
        if (lamp != null && spec.Lamp != null && spec.Lamp.StartsWith("GrowLight", StringComparison.Ordinal))
        {
            try
            {
                foreach (var mf in lamp.GetComponentsInChildren<MeshFilter>(true))
                {
                    var m = mf.sharedMesh; if (m == null) continue;
                    var b = m.bounds; var tr = mf.transform;
                    var center = tr.TransformPoint(b.center);
                    // Lights are spread along the mesh's longer horizontal side, converted to
                    // world space so scaling and rotation are included.
                    var along = b.size.x >= b.size.z ? tr.TransformVector(new Vector3(b.size.x, 0, 0)) : tr.TransformVector(new Vector3(0, 0, b.size.z));
                    float span = along.magnitude;
                    float toFloor = Mathf.Max(0.6f, center.y - t.position.y);
                    // Meshes longer than 0.8 world units get two spots, placed at -27% and +27% of
                    // the side vector from the centre.
                    int spots = span > 0.8f ? 2 : 1;
                    for (int s = 0; s < spots; s++)
                    {
                        float f = spots == 1 ? 0f : (s == 0 ? -0.27f : 0.27f);
                        var go = new GameObject("GrowSpot"); go.transform.SetParent(t, true);
                        go.transform.position = center + along * f - Vector3.up * 0.03f;
                        go.transform.rotation = Quaternion.LookRotation(Vector3.down, t.forward);
                        var l = go.AddComponent<Light>();
                        // Range reaches the floor plus 2.5 so the pool lands on the ground; the
                        // light stays off until Show turns it on.
                        l.type = LightType.Spot; l.spotAngle = 140f; l.innerSpotAngle = 80f; l.range = toFloor + 2.5f;
                        l.intensity = spots == 1 ? 6f : 4.5f; l.color = new Color(1f, 0.88f, 0.96f);
                        l.shadows = LightShadows.None; l.enabled = false;
                        st.Grow.Add(l);
                    }
                }
            }
            catch { }
        }
        var busy = LabModels.Find(t, spec.Busy); if (busy != null) st.Busy = busy.gameObject;
        var tray = LabModels.Find(t, spec.Tray);
        if (tray != null)
        {
            var kids = new List<Transform>();
            for (int i = 0; i < tray.childCount; i++) kids.Add(tray.GetChild(i));
            // Each child of the tray object is one step of the stack; a tray with no children acts
            // as a single step.
            st.TrayParts = kids.Count > 0 ? kids.ToArray() : new[] { tray };
        }
        p.State = st;
        All.Add(st);
        // Applies the parsed state at once so a reloaded station comes back with its lamps and
        // tray correct.
        Show(st);
    }

    private static void Collect(Station st, Transform root, string[] parts, int kind)
    {
        if (parts == null) return;
        for (int i = 0; i < parts.Length; i++)
        {
            // Entries read "name:axis:speed" for spin and "name:amplitude:period" for bob and
            // slide; missing or unparsable fields fall back to axis y, 90 and 2.
            var seg = parts[i].Split(':');
            var tr = LabModels.Find(root, seg[0]); if (tr == null) continue;
            var a = new Anim { T = tr, Home = kind == 0 ? tr.localEulerAngles : tr.localPosition, Kind = kind, Axis = 'y', A = 90f, B = 2f };
            if (kind == 0) { if (seg.Length > 1 && seg[1].Length > 0) a.Axis = seg[1][0]; if (seg.Length > 2) float.TryParse(seg[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a.A); }
            else { if (seg.Length > 1) float.TryParse(seg[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a.A); if (seg.Length > 2) float.TryParse(seg[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a.B); }
            st.Anims.Add(a);
        }
    }

    public static void OnRemoved(Placed p) { if (p?.State is Station st) All.Remove(st); }

    // a station that still has work queued or a tray of unclaimed finished batches can't be picked up
    public static bool CanPickUp(Placed p) => !(p?.State is Station st) || (st.Queue.Count == 0 && st.Tray.Count == 0);

    /// <summary>
    /// Drops all in-memory state and rebuilds it from the placement text, so an updated record
    /// replaces the local queue and tray outright.
    /// </summary>
    public static void Reparse(Placed p) { if (p?.State is Station st) { st.Queue.Clear(); st.Tray.Clear(); st.Recipe = 0; st.Start = -1; st.Job = null; Parse(st, p.Text); Show(st); } }

    private static void Parse(Station st, string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        var pipe = text.Split('|');
        // Format is "2|recipe|start|q,q,...|id=q=n;...|job", e.g. "2|0|1500|3,3|bud=2=4" is recipe
        // 0 started at minute 1500 with two quality-3 batches queued and four quality-2 bud
        // waiting; the job field is optional.
        if (pipe.Length < 5 || pipe[0] != "2") return; // unknown text: a fresh lab
        int.TryParse(pipe[1], out st.Recipe);
        double.TryParse(pipe[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out st.Start);
        foreach (var q in pipe[3].Split(','))
            if (int.TryParse(q, out var qq)) st.Queue.Add(qq);
        foreach (var b in pipe[4].Split(';'))
        {
            var f = b.Split('=');
            // Tray entries that are malformed or have a count of zero or less are skipped.
            if (f.Length == 3 && int.TryParse(f[1], out var q2) && int.TryParse(f[2], out var n2) && n2 > 0) st.Tray.Add(new Ready { Id = f[0], Q = q2, N = n2 });
        }
        if (pipe.Length > 5) st.Job = LabWorkers.Read(pipe[5]);
    }

    public static void Store(Station st)
    {
        // Writes exactly what Parse reads, with the start in invariant culture; the job segment is
        // added only when LabWorkers returns text.
        var sb = new StringBuilder("2|");
        sb.Append(st.Recipe).Append('|').Append(st.Start.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
        sb.Append(string.Join(",", st.Queue)).Append('|');
        for (int i = 0; i < st.Tray.Count; i++) { if (i > 0) sb.Append(';'); sb.Append(st.Tray[i].Id).Append('=').Append(st.Tray[i].Q).Append('=').Append(st.Tray[i].N); }
        var job = LabWorkers.Write(st.Job); if (job.Length > 0) sb.Append('|').Append(job);
        st.P.Text = sb.ToString();
        Placement.UpdateRecord(st.P);
    }

    public static bool TryUse(Placed p, RaycastHit hit, out string hint)
    {
        hint = null;
        if (!(p.State is Station st)) return false;
        var r = st.Current;
        // Time left is the rest of the current batch plus every full batch behind it; e.g.
        // 30-minute batches, 50% done, three queued gives 15 + 60 = 75 minutes.
        string status = !st.Working || r == null ? "idle"
            : $"{st.Spec.Verb.ToLowerInvariant()} {r.Name} ({st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")}), {Progress(st) * 100f:0}%, " +
              LabScreen.Dur((1f - Progress(st)) * Minutes(r) + (st.Queue.Count - 1) * Minutes(r)) + " left";
        string ready = st.ReadyCount > 0 ? $", {st.ReadyCount} ready to take" : "";
        string carry = LabStations.CanPickUp(p) ? "    [Hold Right Click] Pick up" : "";
        string who = "";
        if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker))
        {
            var w = LabWorkers.FindWorker(st.Job.Worker);
            who = w != null ? ", run by " + LabWorkers.First(w) : "";
        }
        hint = $"{st.Spec.Name}: {status}{ready}{who}    [{FortifyApi.UseKey}] Open{carry}";
        // The key is checked here, so the hint and opening the screen share one call per frame.
        if (FortifyApi.KeyDown(FortifyApi.UseKey)) LabScreen.Show(st);
        return true;
    }

    /// <summary>
    /// Whole batches the inventory can cover: the smallest of Have divided by Qty over all inputs,
    /// capped at 99; a recipe with no inputs gives 0.
    /// </summary>
    public static int CanMake(RecipeSpec r) { int m = 99; foreach (var n in r.Inputs) m = Math.Min(m, LabInv.Have(n) / Math.Max(1, n.Qty)); return r.Inputs.Length == 0 ? 0 : m; }

    public static int Load(Station st, int recipe, int n)
    {
        if (FortifyApi.IsGuest) return LabNet.GuestLoad(st, recipe, n); // the host simulates
        if (recipe < 0 || recipe >= st.Spec.Recipes.Length) return 0;
        // A station holds one recipe at a time; a different recipe is refused until its queue is
        // empty.
        if (st.Queue.Count > 0 && st.Recipe != recipe) return 0;
        var r = st.Spec.Recipes[recipe];
        int made = 0;
        for (int b = 0; b < n && CanMake(r) >= 1; b++)
        {
            int avgQ = 0, qn = 0; bool took = true;
            // Inputs are taken one by one; if one fails, those already taken in this batch are not
            // given back and loading stops.
            foreach (var inp in r.Inputs) { if (!LabInv.Take(inp, inp.Qty, ref avgQ, ref qn)) { took = false; break; } }
            if (!took) { Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't take everything for a batch of {r.Name}."); break; }
            // Quality is the rounded avgQ/qn from the taken inputs plus the recipe Boost (or the
            // recipe's fixed Quality if no inputs reported one), then shifted by StepShift, each
            // clamped to 0..4; e.g. avgQ 7, qn 3, Boost 1, shift 0 gives 3.
            int q = Mathf.Clamp(((qn > 0 ? Mathf.Clamp(Mathf.RoundToInt(avgQ / (float)qn) + r.Boost, 0, 4) : r.Quality) + LabScreen.StepShift), 0, 4);
            st.Recipe = recipe;
            // Adding to a running queue keeps the existing clock, so new batches wait behind the
            // current one.
            if (st.Queue.Count == 0 || st.Start < 0) st.Start = Now; // first batch starts on its own clock
            st.Queue.Add(q);
            made++;
        }
        if (made > 0) { Store(st); Show(st); LabHost.Sound(st.P, true); }
        return made;
    }

    public static int Take(Station st)
    {
        if (FortifyApi.IsGuest) return LabNet.GuestTake(st);
        int given = 0;
        for (int i = 0; i < st.Tray.Count; i++)
        {
            var b = st.Tray[i];
            // Give can hand over part of a stack; what is left stays in the tray for the next
            // Take.
            int g = LabInv.Give(b.Id, b.Q, b.N);
            b.N -= g; given += g;
        }
        st.Tray.RemoveAll(b => b.N <= 0);
        if (given > 0) { Store(st); Show(st); }
        return given;
    }

    // one completed batch: a named product at the batch's quality or loose goods, merging with
    // an unclaimed tray entry of the same kind+quality
    private static void Finish(Station st, int q)
    {
        var r = st.Current; if (r == null) return;
        string id; int quality;
        if (r.OutProduct != null)
        {
            var ps = LabHost.Def.Product(r.OutProduct);
            if (ps == null) return;
            id = ps.Id; quality = q;
            LabProducts.Made(ps);
        }
        else if (r.OutItem != null) { id = r.OutItem; quality = -1; }
        else return;
        // Same id and quality merges into one tray stack; a product at another quality gets its
        // own stack.
        foreach (var b in st.Tray) { if (b.Id == id && b.Q == quality) { b.N += r.OutQty; return; } }
        st.Tray.Add(new Ready { Id = id, Q = quality, N = r.OutQty });
    }

    /// <summary>Animates working stations near the camera every frame; completes batches
    /// against in-game minutes once a second.</summary>
    public static void Update()
    {
        float dt = Time.deltaTime;
        Vector3 cam = Vector3.zero; bool haveCam = false;
        try { var c = Placement.GetCamera(); if (c != null) { cam = c.transform.position; haveCam = true; } } catch { }
        foreach (var st in All)
        {
            if (st.P?.Go == null || !st.Working) continue;
            // Stations more than 40 m from the camera skip animation but still complete batches
            // below.
            if (haveCam && (st.P.Go.transform.position - cam).sqrMagnitude > 40f * 40f) continue;
            float now = Time.time;
            foreach (var a in st.Anims)
            {
                if (a.T == null) continue;
                if (a.Kind == 0)
                {
                    var ax = a.Axis == 'x' ? Vector3.right : a.Axis == 'z' ? Vector3.forward : Vector3.up;
                    a.T.Rotate(ax, a.A * dt, Space.Self);
                }
                else
                {
                    // s runs 0 to 1 and back each B seconds, so the part moves between Home and A
                    // units down (bob) or right (slide).
                    float s = Mathf.Sin(now * Mathf.PI * 2f / Mathf.Max(0.1f, a.B)) * 0.5f + 0.5f;
                    a.T.localPosition = a.Home + (a.Kind == 1 ? Vector3.down : Vector3.right) * (a.A * s);
                }
            }
        }
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        if (FortifyApi.IsGuest)
        {
            foreach (var st in All) if (st.P?.Go != null && (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount)) Show(st);
            return;
        }
        double now2 = Now; if (now2 < 0) return;
        foreach (var st in All)
        {
            if (st.P?.Go == null) continue;
            bool changed = false;
            // A queue restored without a clock starts counting now.
            if (st.Queue.Count > 0 && st.Start < 0) { st.Start = now2; changed = true; }
            var r = st.Current;
            while (r != null && st.Queue.Count > 0 && st.Start >= 0 && now2 - st.Start >= Minutes(r))
            {
                Finish(st, st.Queue[0]);
                st.Queue.RemoveAt(0);
                // E.g. 30-minute batches, Start 100, now 170: two batches finish (Start becomes
                // 130, then 160) and the third keeps its 10 minutes of progress.
                st.Start += Minutes(r); // leftover time carries into the next batch
                changed = true;
                // Emptying the queue stops the clock and notifies the host once per run of
                // batches.
                if (st.Queue.Count == 0) { st.Start = -1; LabHost.Done(st); }
            }
            if (changed) { Store(st); Show(st); }
            else if (st.ShownOn != st.Working || st.ShownTray != st.ReadyCount) Show(st);
        }
    }

    internal static void Show(Station st)
    {
        bool on = st.ShownOn = st.Working;
        st.ShownTray = st.ReadyCount;
        // The lamp shows its own material only while working and the original was captured;
        // otherwise it gets the shared off material.
        if (st.Lamp != null) st.Lamp.sharedMaterial = on && st.LampOn != null ? st.LampOn : LampOff;
        foreach (var l in st.Grow) if (l != null) l.enabled = on;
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
        // the tray stack scales with what's waiting to be taken
        int waiting = st.ReadyCount;
        int per = 0; foreach (var x in st.Spec.Recipes) per = Math.Max(per, x.OutQty);
        // The stack fills relative to the largest single-batch output; e.g. three waiting, largest
        // output 4, four parts shows 3, and anything waiting shows at least one part.
        int show = waiting <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(waiting / (float)Math.Max(1, per) * st.TrayParts.Length), 1, st.TrayParts.Length);
        for (int i = 0; i < st.TrayParts.Length; i++) if (st.TrayParts[i] != null) st.TrayParts[i].gameObject.SetActive(i < show);
    }

    /// <summary>
    /// Moves every running clock back an hour and forces the next completion pass to run on the
    /// next Update.
    /// </summary>
    public static void DevHour() { foreach (var st in All) if (st.Start >= 0) st.Start -= 60; _next = 0; Kit.Log?.Msg("Dev: an hour on every station."); }
    /// <summary>
    /// Moves the clock back past all queued batches plus a minute, so the next pass finishes the
    /// whole queue.
    /// </summary>
    public static void DevFinish(Station st) { if (st?.Current != null && st.Start >= 0) { st.Start -= Minutes(st.Current) * st.Queue.Count + 1; _next = 0; } }
}
