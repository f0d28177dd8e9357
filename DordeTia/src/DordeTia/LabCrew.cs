/*
 * Keeps hired workers standing at custom stations while their batch runs, and drives the clipboard
 * interaction for those stations. Update is the per-frame entry point. Every half second Keep
 * checks each hold and either drops it or steers the worker back in front of the station. Every
 * frame Interact reads the clipboard state, handles clicks that assign, unassign or cycle workers,
 * and runs destination picking. A hold is a marker child object under the worker plus an entry in
 * Holds keyed by worker id; the SetIdle prefix checks for that child to block idling. Interact
 * leaves its results in static fields that ClipHint and DrawAnchored read afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppEPOOutline;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Management.UI;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.UI.Management;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Registry = Il2CppScheduleOne.Registry;

namespace DordeTia;

// Keeps a lab worker at the station that runs their batch: while a hold marker sits on them their
// idle behaviour is blocked, and the hold is dropped as soon as the batch is over.
internal static partial class LabCrew
{
    /// <summary>
    /// Name of the child object that IdlePrefix looks for; Stand and Release keep it in step with
    /// Holds, and ReleaseOther also removes a marker that has no entry.
    /// </summary>
    private const string MarkName = "WS_LabHold";
    /// <summary>
    /// Unscaled time at which Keep next runs; Update moves it 0.5 s past the current time each time
    /// Keep runs.
    /// </summary>
    private static float _tick;
    /// <summary>
    /// Set before patching is attempted, so a patch that fails is logged once and not retried on
    /// every hold.
    /// </summary>
    private static bool _patched;
    private static IntPtr _panelPtr;

    /// <summary>
    /// One held worker: the station they are kept at, the worker, the marker, and two timers.
    /// OrderAt and FacedAt start at -100 so the first walk order and the first turn in Keep are not
    /// held back by the 4 s and 3 s gaps.
    /// </summary>
    private sealed class Hold
    {
        public LabStations.Station St;
        public Employee E;
        public GameObject Mark;
        /// <summary>
        /// Written by Keep on every pass and only read by HoldInfo for reporting.
        /// </summary>
        public bool Busy;
        public float OrderAt = -100f, FacedAt = -100f;
    }
    // Keyed by id, not by object: two references to the same worker should not hold two slots.
    private static readonly Dictionary<string, Hold> Holds = new Dictionary<string, Hold>();
    // When off, no new holds are taken.
    internal static bool Enabled = true;
    /// <summary>
    /// Text describing the conditions Keep saw when it last dropped a hold; HoldInfo appends it to
    /// its report.
    /// </summary>
    internal static string LastDrop = "";

    /// <summary>
    /// Harmony prefix on SetIdle. Returning false skips the game's method, so any call that would
    /// make a marked worker idle is swallowed. Calls with idle false always pass, and so does any
    /// call where the lookup throws. The parameter names __instance and idle are how Harmony binds
    /// the arguments, so they must stay as they are.
    /// </summary>
    private static bool IdlePrefix(Employee __instance, bool idle)
    {
        if (!idle) return true;
        try
        {
            if (__instance != null && __instance.transform.Find(MarkName) != null) return false;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Patches SetIdle on Employee and Cleaner, at most once per session. For each method it reads
    /// the existing patch info and skips the method if a prefix with this Harmony id is already
    /// present, so prefixes don't stack. A method not found by name is skipped. Any error is logged
    /// as a warning and, because _patched is already true, not retried.
    /// </summary>
    private static void PatchOnce()
    {
        if (_patched) return;
        _patched = true;
        try
        {
            Harmony h = new Harmony("EldeLio.LabCrew");
            // Looks up the private static IdlePrefix by name; renaming that method would make this
            // lookup fail.
            HarmonyMethod pre = new HarmonyMethod(typeof(LabCrew).GetMethod("IdlePrefix",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
            foreach (System.Reflection.MethodInfo mi in new[]
            {
                AccessTools.Method(typeof(Employee), "SetIdle"),
                AccessTools.Method(typeof(Cleaner), "SetIdle")
            })
            {
                if (mi == null) continue;
                bool done = false;
                Patches p = Harmony.GetPatchInfo(mi);
                if (p != null) foreach (Patch x in p.Prefixes) if (x.owner == "EldeLio.LabCrew") done = true;
                if (!done) h.Patch(mi, prefix: pre);
            }
        }
        catch (Exception e) { ZenroLix.Kit.Log?.Warning("Lab workers: " + e.Message); }
    }

    /// <summary>
    /// Starts holding a worker at a station. It does nothing when holds are off or when the station
    /// has no object. If the worker already holds at another station that is still working with a
    /// job naming them, the existing hold wins. Otherwise the old hold is released before the new
    /// one is taken. The Harmony patch is applied lazily here, the first time a hold is actually
    /// placed.
    /// </summary>
    internal static void Stand(Employee e, LabStations.Station st)
    {
        if (!Enabled || e == null || st?.P?.Go == null) return;
        string id = LabWorkers.Id(e);
        Hold cur;
        if (Holds.TryGetValue(id, out cur))
        {
            if (cur.St == st) return;
            // A worker keeps the hold they have while that station is still running their batch;
            // otherwise the old hold is let go and the new one taken.
            if (cur.St.P?.Go != null && cur.St.Working && cur.St.Job != null && cur.St.Job.Worker == id) return;
            Release(id);
        }
        try
        {
            // A marker already under the worker without a Holds entry also blocks a new hold; only
            // ReleaseOther removes such a marker.
            if (e.transform.Find(MarkName) != null) return;
        }
        catch { }
        PatchOnce();
        // Parented with worldPositionStays false. The marker has no components, and its presence
        // is the only thing IdlePrefix checks.
        GameObject mark = new GameObject(MarkName);
        mark.transform.SetParent(e.transform, false);
        Holds[id] = new Hold { St = st, E = e, Mark = mark };
        // Passes through the patched SetIdle, since the prefix lets idle false through.
        try { e.SetIdle(false); } catch { }
    }

    /// <summary>
    /// Removes the entry before destroying the marker, so a failing Destroy cannot leave a stale
    /// entry behind. A null, empty or unknown id does nothing. Unity destroys objects at the end of
    /// the frame, so the marker is detached first and neither Find nor IdlePrefix sees it after this.
    /// </summary>
    internal static void Release(string id)
    {
        Hold h;
        if (string.IsNullOrEmpty(id) || !Holds.TryGetValue(id, out h)) return;
        Holds.Remove(id);
        try { if (h.Mark != null) { h.Mark.transform.SetParent(null, false); UnityEngine.Object.Destroy(h.Mark); } } catch { }
    }

    /// <summary>
    /// Drops the hold only if it belongs to this station, so a station letting go of a worker never
    /// ends a hold another station has taken.
    /// </summary>
    internal static void ReleaseAt(Employee e, LabStations.Station st)
    {
        Hold h;
        if (e != null && Holds.TryGetValue(LabWorkers.Id(e), out h) && h.St == st) Release(LabWorkers.Id(e));
    }

    // Another station has taken this worker. Drop whatever hold they had from somewhere else.
    internal static void ReleaseOther(Employee e, LabStations.Station st)
    {
        if (e == null) return;
        string id = LabWorkers.Id(e);
        Hold h;
        if (Holds.TryGetValue(id, out h))
        {
            // The same station already holds them, so both the hold and the marker are kept.
            if (h.St == st) return;
            Release(id);
        }
        // Also clears a marker that has no Holds entry, which Release cannot reach because it
        // works from the dictionary.
        try
        {
            Transform mark = e.transform.Find(MarkName);
            if (mark != null) { mark.SetParent(null, false); Object.Destroy(mark.gameObject); }
        }
        catch { }
    }

    /// <summary>
    /// Uses the same LabWorkers.Id key that Stand stored the hold under.
    /// </summary>
    internal static void Release(Employee e)
    {
        if (e != null) Release(LabWorkers.Id(e));
    }

    /// <summary>
    /// Runs every half second from Update, but not for guests. A hold ends when the worker or
    /// marker is missing, the station object or job is gone, the job names someone else, the
    /// station has stopped working, or the worker is fired, waiting outside or unable to work.
    /// Ending ids are collected and released after the loop, because removing from Holds while
    /// enumerating it would throw. For a living hold, a busy worker is left alone and an idle one
    /// is walked back and faced.
    /// </summary>
    private static void Keep()
    {
        if (Holds.Count == 0) return;
        List<string> drop = null;
        foreach (KeyValuePair<string, Hold> kv in Holds)
        {
            Hold cur = kv.Value;
            Employee e = cur.E;
            LabStations.Station st = cur.St;
            // The job's Worker string is compared with the dictionary key, which is the
            // LabWorkers.Id value.
            bool gone = e == null || cur.Mark == null || st?.P?.Go == null ||
                        st.Job == null || st.Job.Worker != kv.Key || !st.Working;
            if (!gone)
            {
                // An exception from any of these game calls is treated as the hold being over.
                try { gone = e.Fired || e.IsWaitingOutside || !e.CanWork(); } catch { gone = true; }
            }
            if (gone)
            {
                try
                {
                    // Only a diagnostic string for HoldInfo; a throw while building it is ignored
                    // and the drop still happens.
                    LastDrop = "mark " + (cur.Mark != null) + " go " + (st?.P?.Go != null) +
                               " job " + (st?.Job?.Worker == kv.Key) + " working " + (st != null && st.Working) +
                               " fired " + e.Fired + " outside " + e.IsWaitingOutside + " canwork " + e.CanWork();
                }
                catch { }
                (drop ?? (drop = new List<string>())).Add(kv.Key);
                continue;
            }
            // A worker with work in progress, moving items, or not meant to idle is left to it.
            bool busy = false;
            try { busy = e.IsAnyWorkInProgress(); } catch { }
            try
            {
                if (!busy && e.MoveItemBehaviour != null && e.MoveItemBehaviour.Active) busy = true;
            }
            catch { }
            if (!busy)
            {
                // ShouldIdle returning false means the game has other duties for the worker, so
                // that also counts as busy.
                try { busy = !e.ShouldIdle(); } catch { }
            }
            if (busy) { cur.Busy = true; continue; }
            cur.Busy = false;
            // Otherwise: send them back in front of the station if they're away from it (at most
            // every four seconds), and once they stand there, face the station and count as working.
            try
            {
                // Distance is measured flat by lifting the worker's point to the target height,
                // and height is checked on its own with a wider 2.5 m allowance. Example: a worker
                // 1.0 m to the side and 0.3 m lower gives d = 1.0. That is within 1.8 m, so no
                // walk order is issued, and once they stop moving they are faced and marked as
                // working.
                Vector3 here = e.transform.position;
                Vector3 want = LabWorkers.FrontOf(st, here);
                float d = Vector3.Distance(new Vector3(here.x, want.y, here.z), want);
                if (d > 1.8f || Mathf.Abs(here.y - want.y) > 2.5f)
                {
                    // A new path is ordered at most every 4 s, so a worker already walking is not
                    // re-routed on every half-second pass.
                    if (Time.time - cur.OrderAt > 4f) { cur.OrderAt = Time.time; e.SetDestination(want, false); }
                }
                else if (!e.Movement.IsMoving)
                {
                    // The turn toward the station is repeated at most every 3 s, while
                    // MarkIsWorking is called on every pass in which they stand there still.
                    if (Time.time - cur.FacedAt > 3f)
                    {
                        cur.FacedAt = Time.time;
                        e.Movement.FacePoint(st.P.Go.transform.position, 0.4f);
                    }
                    e.MarkIsWorking();
                }
            }
            catch { }
        }
        if (drop == null) return;
        // Releases the collected ids now that the enumeration over Holds has finished.
        foreach (string id in drop) Release(id);
    }

    /// <summary>
    /// Builds one entry per hold: the worker's first name, the station name, the distance to the
    /// front point in metres with one decimal, whether they are moving, and the last Busy value. A
    /// hold that throws adds "?" with the message. The report always ends with LastDrop.
    /// </summary>
    internal static string HoldInfo()
    {
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, Hold> kv in Holds)
        {
            try
            {
                Vector3 pos = kv.Value.E.transform.position;
                Vector3 front = LabWorkers.FrontOf(kv.Value.St, pos);
                sb.Append(LabWorkers.First(kv.Value.E) + " at " + kv.Value.St.Spec.Name +
                          " " + Vector3.Distance(pos, front).ToString("0.0") + " m moving " +
                          kv.Value.E.Movement.IsMoving + " busy " + kv.Value.Busy + "; ");
            }
            catch (Exception e) { sb.Append("? " + e.Message + "; "); }
        }
        return (Holds.Count == 0 ? "nobody held" : sb.ToString()) + " | last drop: " + LastDrop;
    }

    /// <summary>
    /// Next unscaled time for the clipboard refresh in Update, 0.25 s apart.
    /// </summary>
    private static float _uiTick;
    /// <summary>
    /// Next unscaled time for the outline refresh in Interact, 0.1 s apart.
    /// </summary>
    private static float _outTick;
    /// <summary>
    /// Cleared to empty after a station click in Interact and by a row's Remove button.
    /// </summary>
    private static string _shownFor = "";

    // Racks whose outline we switched on, so it can be switched off again.
    private static readonly HashSet<IntPtr> Outlined = new HashSet<IntPtr>();
    /// <summary>
    /// The worker last returned by Picked and the frame it was seen on. The frame starts at -10 so
    /// nothing counts as recent before the first pick.
    /// </summary>
    private static Employee _lastPicked;
    private static int _pickedFrame = -10;
    /// <summary>
    /// Message from the last exception caught in Update's steps, DrawAnchored or a dev command,
    /// prefixed with the step's name.
    /// </summary>
    internal static string LastErr = "";
    /// <summary>
    /// Last frame on which the clipboard was aimed or its selector was open; ClipHint returns null
    /// once this is more than 2 frames old.
    /// </summary>
    private static int _aimFrame = -10;
    /// <summary>
    /// Matches a "(used/max)" count with both numbers captured; for example "(3/4)" gives group 1 =
    /// 3 and group 2 = 4.
    /// </summary>
    private static readonly Regex CountRx = new Regex(@"\((\d+)/(\d+)\)");
    /// <summary>
    /// Counts last written by FixCount and the worker pointer they were read for; they stay -1 and
    /// zero until a header is parsed. Act refuses only when the pointer matches and max is
    /// positive.
    /// </summary>
    private static int _slotsUsed = -1, _slotsMax = -1;
    private static IntPtr _slotsFor = IntPtr.Zero;

    // Help text hangs off the thing it's about, not the middle of the screen.
    private static int _anchFrame = -10;
    /// <summary>
    /// Written by Anchor and read by DrawAnchored.
    /// </summary>
    private static LabStations.Station _anchSt;
    private static string _anchMain, _anchSub;
    private static bool _anchClip;
    /// <summary>
    /// Height above the feet per GameObject pointer, filled by Top. It is never cleared, so the
    /// first measurement of each object is kept.
    /// </summary>
    private static readonly Dictionary<IntPtr, float> TopOf = new Dictionary<IntPtr, float>();

    /// <summary>
    /// Called every frame. Keep runs every 0.5 s of unscaled time and is skipped for guests,
    /// Interact runs every frame, and the clipboard refresh runs every 0.25 s. Each step has its
    /// own try, so one failing step does not stop the others and its error lands in LastErr.
    /// Unscaled time keeps these intervals going when the game's time scale changes.
    /// </summary>
    internal static void Update()
    {
        if (Time.unscaledTime >= _tick)
        {
            // Scheduling from the current time rather than from the old value avoids a burst of
            // catch-up runs after a long frame.
            _tick = Time.unscaledTime + 0.5f;
            if (!ElleFen.FortifyApi.IsGuest)
            {
                try { Keep(); }
                catch (Exception e) { LastErr = "keep: " + e.Message; }
            }
        }
        try { Interact(); }
        catch (Exception e) { LastErr = "interact: " + e.Message; }

        if (Time.unscaledTime >= _uiTick) { _uiTick = Time.unscaledTime + 0.25f; try { Clipboard(); } catch (Exception e) { LastErr = "clipboard: " + e.Message; } }
    }

    /// <summary>
    /// Reading the game object is wrapped so that a throw reads as not equipped.
    /// </summary>
    private static bool Equipped(ManagementInterface mi)
    {
        try { return mi.EquippedClipboard != null; } catch { return false; }
    }

    /// <summary>
    /// A throw while reading the selector reads as closed.
    /// </summary>
    private static bool SelectorOpen(ManagementInterface mi)
    {
        try { return mi.ObjectSelector != null && mi.ObjectSelector.IsOpen; } catch { return false; }
    }

    /// <summary>
    /// Reads the clipboard state once per frame. Aiming means the clipboard is equipped, the
    /// selector is closed and the cursor is locked. Destination picking gets the click first;
    /// otherwise a left click on a station while aiming runs Act with the picked worker. The
    /// results go into statics for ClipHint, and the outlines are refreshed every 0.1 s.
    /// </summary>
    private static void Interact()
    {
        ManagementInterface mi = LabClipboard.Mi();
        if (mi == null) return;
        bool equipped = Equipped(mi);
        bool selecting = equipped && SelectorOpen(mi);
        bool aiming = equipped && !selecting && Cursor.lockState == CursorLockMode.Locked;
        _aiming = aiming;
        if (aiming || selecting) _aimFrame = Time.frameCount;
        Employee picked = equipped ? Picked(mi) : null;

        LabStations.Station looked;
        // When destination picking handled a click or right-click, the current message stays up
        // for 3 s from now, overriding the 4 s that Say gives.
        if (DestPicking(equipped, aiming)) _msgUntil = Time.unscaledTime + 3f;
        else if (_destFor == null && aiming && ZenroLix.InputUtil.MouseDown(0))
        {
            LabStations.Station hit = LabClipboard.LookedAt();
            if (hit != null)
            {
                // A worker picked within the last couple of frames still counts for this click.
                Employee buyer = picked ?? (Time.frameCount - _pickedFrame <= 2 ? _lastPicked : null);
                _msg = Act(hit, buyer);
                _msgUntil = Time.unscaledTime + 3f;
                _shownFor = "";
            }
        }

        _selecting = selecting;
        _nowPicked = picked;
        if (picked != null) { _lastPicked = picked; _pickedFrame = Time.frameCount; }
        if (Time.unscaledTime >= _outTick)
        {
            _outTick = Time.unscaledTime + 0.1f;
            // While aiming or selecting, only the station under the crosshair gets the hover
            // outline; the picked worker's own stations are outlined only while the selector is
            // open.
            looked = aiming || selecting ? LabClipboard.LookedAt() : null;
            Outline(selecting ? picked : null, looked);
        }
    }

    // State from the last Interact pass, read by ClipHint.
    private static Employee _nowPicked;
    private static bool _selecting;
    private static string _msg;
    private static float _msgUntil;
    private static bool _aiming;

    // The prompt for a station while the clipboard is aimed at it, or the selector's text while
    // the selector is open for that station. Null otherwise.
    internal static string ClipHint(LabStations.Station st)
    {
        // Returns nothing once more than 2 frames have passed without aiming or selecting, so the
        // hint disappears as soon as the clipboard is lowered.
        if (st == null || Time.frameCount - _aimFrame > 2) return null;
        if (_selecting)
        {
            // Only the station whose panel the selector opened, so not every rack in view carries
            // the label at once.
            string p = LabClipboard.Probe(false);
            if (p == null || !p.Contains(st.Spec.Name)) return null;
            return p;
        }
        if (!_aiming) return null;
        // While a destination is being picked, every station shows the destination prompt instead
        // of its own.
        if (_destFor != null) return DestHint();
        // A message from a click or Say is shown until its time runs out; after that the prompt is
        // rebuilt from the station's current worker. The use key's name is appended either way.
        return (Time.unscaledTime < _msgUntil && _msg != null ? _msg : Prompt(st, _nowPicked)) +
               "    [" + ElleFen.FortifyApi.UseKey.ToString() + "] Manage";
    }

    /// <summary>
    /// Builds the click offer from the station's job worker and the picked worker, comparing the
    /// two by id. If the picked worker already runs the station, the offer is to take it off them;
    /// another picked worker is offered the station. With no worker picked, the offer is Next
    /// worker, or Pick a worker when the station has nobody.
    /// </summary>
    private static string Prompt(LabStations.Station st, Employee picked)
    {
        Employee who = st.Job != null && !string.IsNullOrEmpty(st.Job.Worker)
            ? LabWorkers.FindWorker(st.Job.Worker) : null;
        string name = who != null ? "run by " + LabWorkers.First(who) : "no worker";
        if (picked != null)
        {
            bool same = who != null && LabWorkers.Id(who) == LabWorkers.Id(picked);
            return st.Spec.Name + ": " + name + "    [Click] " + (same ? "Take it off " + LabWorkers.First(picked) : "Give it to " + LabWorkers.First(picked));
        }
        return st.Spec.Name + ": " + name + "    [Click] " + (who != null ? "Next worker" : "Pick a worker");
    }

    /// <summary>
    /// Checks in this order and returns the message to show. With no worker picked, it cycles to
    /// the next worker for the job's recipe, or the station's recipe when there is no job. If the
    /// picked worker already runs the station, they are unassigned. A station outside an owned
    /// property, or a worker whose slots are full, is refused. A worker on the property's staff
    /// gets the station; anyone else is refused.
    /// </summary>
    private static string Act(LabStations.Station st, Employee who)
    {
        if (who == null) return LabWorkers.NextWorker(st, st.Job?.Recipe ?? st.Recipe);
        if (st.Job != null && st.Job.Worker == LabWorkers.Id(who)) return LabWorkers.Unassign(st);
        Property pr = LabWorkers.PropertyOf(st);
        if (pr == null) return "Workers only work at places you own. Put the " + st.Spec.Name + " down at one of yours.";
        // The slot counts apply only when they were read for this same worker. Example: a header
        // parsed as "(4/4)" for this worker refuses them, but counts read for another worker skip
        // this check.
        if (who.Pointer == _slotsFor && _slotsMax > 0 && _slotsUsed >= _slotsMax)
            return st.Spec.Name + ": " + LabWorkers.First(who) + " has no free slots (" + _slotsUsed + "/" + _slotsMax + "). Take something off their list first.";
        List<Employee> staff = LabWorkers.Staff(pr);
        // Only staff of the station's property can be given it.
        foreach (Employee e in staff) if (LabWorkers.Id(e) == LabWorkers.Id(who)) return LabWorkers.Assign(st, who);
        return st.Spec.Name + ": " + LabWorkers.First(who) + " doesn't work at this place.";
    }

    /// <summary>
    /// Returns the first configurable in the interface that casts to Employee, or null if there is
    /// none or the lookup throws; with several selected, only the first worker counts.
    /// </summary>
    internal static Employee Picked(ManagementInterface mi)
    {
        try
        {
            Il2CppSystem.Collections.Generic.List<IConfigurable> configs = mi.Configurables;
            for (int i = 0; configs != null && i < configs.Count; i++)
            {
                Employee e = configs[i]?.TryCast<Employee>();
                if (e != null) return e;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns the "Contents" child of the first ObjectListFieldUI in the panel, searching inactive
    /// children too, or null.
    /// </summary>
    private static Transform Contents(ConfigPanel panel)
    {
        try
        {
            foreach (ObjectListFieldUI fld in panel.GetComponentsInChildren<ObjectListFieldUI>(true))
            {
                if (fld == null) continue;
                Transform c = fld.transform.Find("Contents");
                if (c != null) return c;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Name prefix for the rows this code adds. It includes the definition's title, so Entries
    /// removes only its own title's rows, while HideNone, AfterUsed and FixCount match the shorter
    /// shared prefix and count rows of any title.
    /// </summary>
    private static string Mine
    {
        get { return "WS_E|" + LabHost.Def.Title + "|"; }
    }

    /// <summary>
    /// Rebuilds this title's rows in a worker's list. It removes the old rows, copies the first
    /// game "Entry" row as a template, and inserts one row per station the worker runs, starting
    /// just after the last used entry. Without a template nothing is added, but the old rows are
    /// still removed.
    /// </summary>
    private static void Entries(Transform contents, Employee e)
    {
        for (int i = contents.childCount - 1; i >= 0; i--)
        {
            Transform t = contents.GetChild(i);
            if (t != null && t.name.StartsWith(Mine, StringComparison.Ordinal))
            {
                // Destroy frees it a frame late; these are recreated every time the list is built.
                t.gameObject.SetActive(false);
                Object.Destroy(t.gameObject);
            }
        }
        // The game's own "Entry" rows serve as the template for ours.
        Transform template = null;
        for (int i = 0; i < contents.childCount; i++)
        {
            Transform t = contents.GetChild(i);
            if (t != null && t.name.StartsWith("Entry", StringComparison.Ordinal)) { template = t; break; }
        }
        if (template == null) return;

        // The old rows were deactivated above, and AfterUsed skips inactive children, so they
        // don't move the insert point even though they stay children until the end of the frame.
        int at = AfterUsed(contents);
        foreach (LabStations.Station st in StationsOf(e))
        {
            GameObject row = Object.Instantiate(template.gameObject, contents, false);
            row.name = Mine + st.Spec.Id;
            // Each new row goes one place further down; the Math.Min clamp keeps the index within
            // the children.
            row.transform.SetSiblingIndex(Math.Min(at++, contents.childCount - 1));

            // The copied row may carry the "Mixed" or "None" marker; hide both and show the
            // station's icon and name.
            Transform icon = row.transform.Find("Icon"), title = row.transform.Find("Title");
            Transform mixed = row.transform.Find("Mixed"), none = row.transform.Find("None"),
                      remove = row.transform.Find("Remove");
            mixed?.gameObject.SetActive(false);
            none?.gameObject.SetActive(false);
            Sprite spr = null;
            // The icon comes from the registry by station id, and the Icon object is hidden when
            // there is no Image or no sprite.
            try { spr = Registry.GetItem(st.Spec.Id)?.Icon; } catch { }
            if (icon != null)
            {
                Image img = icon.GetComponent<Image>();
                if (img != null && spr != null) img.sprite = spr;
                icon.gameObject.SetActive(img != null && spr != null);
            }
            if (title != null)
            {
                TextMeshProUGUI tm = title.GetComponent<TextMeshProUGUI>();
                if (tm != null) tm.text = st.Spec.Name;
                title.gameObject.SetActive(true);
            }
            // "Remove" takes the station off the worker and has the list rebuilt.
            if (remove != null)
            {
                Button b = remove.GetComponent<Button>();
                if (b != null)
                {
                    // A local copy, so each button's lambda unassigns its own station rather than
                    // whatever the loop variable holds last.
                    LabStations.Station cap = st;
                    // A new event object replaces the listeners copied from the template row, so
                    // clicking Remove runs only this unassign.
                    b.onClick = new Button.ButtonClickedEvent();
                    b.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(() =>
                    {
                        LabWorkers.Unassign(cap);
                        _shownFor = "";
                    }));
                }
                remove.gameObject.SetActive(true);
            }
            row.SetActive(true);
        }
    }

    // Once our rows are in the list, the game's empty entries (no title showing) are hidden.
    private static void HideNone(Transform contents)
    {
        bool have = false;
        for (int i = 0; i < contents.childCount; i++)
        {
            Transform t = contents.GetChild(i);
            // Any active row with the shared prefix counts, whatever its title.
            if (t != null && t.name.StartsWith("WS_E|", StringComparison.Ordinal) && t.gameObject.activeSelf) { have = true; break; }
        }
        if (!have) return;
        for (int i = 0; i < contents.childCount; i++)
        {
            Transform t = contents.GetChild(i);
            if (t == null || !t.gameObject.activeSelf || !t.name.StartsWith("Entry", StringComparison.Ordinal)) continue;
            Transform title = t.Find("Title");
            // A game entry whose Title is missing or hidden counts as empty.
            if (title == null || !title.gameObject.activeSelf) t.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns the index just after the last active row that is either one of ours or a game entry
    /// with a visible Title, or 0 if there is none. Example: children "Entry" (titled), "Entry" (no
    /// title), "Entry" (no title) give 1.
    /// </summary>
    private static int AfterUsed(Transform contents)
    {
        int at = 0;
        for (int i = 0; i < contents.childCount; i++)
        {
            Transform t = contents.GetChild(i);
            if (t == null || !t.gameObject.activeSelf) continue;
            if (t.name.StartsWith("WS_E|", StringComparison.Ordinal)) at = i + 1;
            else if (t.name.StartsWith("Entry", StringComparison.Ordinal))
            {
                Transform title = t.Find("Title");
                if (title != null && title.gameObject.activeSelf) at = i + 1;
            }
        }
        return at;
    }

    // The header's "(used/max)" is recounted to include our rows, and the numbers are kept so a
    // worker with no free slots can be refused.
    private static void FixCount(Transform contents, Employee e)
    {
        int have = 0;
        for (int i = 0; i < contents.childCount; i++)
        {
            Transform t = contents.GetChild(i);
            if (t == null || !t.gameObject.activeSelf) continue;
            if (t.name.StartsWith("WS_E|", StringComparison.Ordinal)) have++;
            else if (t.name.StartsWith("Entry", StringComparison.Ordinal))
            {
                Transform z = t.Find("Title");
                if (z != null && z.gameObject.activeSelf) have++;
            }
        }
        Transform header = contents.parent;
        if (header == null) return;
        foreach (TextMeshProUGUI tm in header.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (tm == null || tm.transform.IsChildOf(contents)) continue;
            string txt = tm.text;
            if (string.IsNullOrEmpty(txt)) continue;
            Match m = CountRx.Match(txt);
            if (!m.Success) continue;
            // Group 2 is the maximum from the game's text; only the used count is replaced.
            int max = int.Parse(m.Groups[2].Value);
            string now = "(" + have + "/" + max + ")";
            if (m.Value != now) tm.text = txt.Substring(0, m.Index) + now + txt.Substring(m.Index + m.Length);
            _slotsUsed = have;
            _slotsMax = max;
            _slotsFor = e != null ? e.Pointer : IntPtr.Zero;
            return;
        }
    }

    // Which stations the worker runs, as a key that changes when that set changes.
    private static string Summary(Employee e)
    {
        string id = LabWorkers.Id(e);
        StringBuilder sb = new StringBuilder();
        foreach (LabStations.Station st in LabStations.All)
            if (st?.Job != null && st.Job.Worker == id && st.P?.Go != null)
                sb.Append(st.Spec.Id).Append(st.P.Go.GetInstanceID()).Append(',');
        return sb.ToString();
    }

    /// <summary>
    /// Uses the same filter as Summary: the job names this worker's id and the station has a live
    /// object.
    /// </summary>
    internal static List<LabStations.Station> StationsOf(Employee e)
    {
        List<LabStations.Station> list = new List<LabStations.Station>();
        string id = LabWorkers.Id(e);
        foreach (LabStations.Station st in LabStations.All)
            if (st?.Job != null && st.Job.Worker == id && st.P?.Go != null) list.Add(st);
        return list;
    }

    // The rack under the crosshair gets the selector's hover colour; the racks the picked worker
    // runs at their own property get its select colour.
    private static void Outline(Employee e, LabStations.Station looked)
    {
        ObjectSelector osel = null;
        try { osel = LabClipboard.Mi()?.ObjectSelector; } catch { }
        // Fallback colours, used when the selector is missing or reading its colours throws.
        Color select = new Color(0.30f, 0.9f, 0.40f, 1f), hover = Color.white;
        try { if (osel != null) { select = osel.SelectOutlineColor; hover = osel.HoverOutlineColor; } } catch { }

        string who = e != null ? LabWorkers.Id(e) : null;
        Property mine = null;
        try { mine = e?.AssignedProperty; } catch { }

        foreach (LabStations.Station st in LabStations.All)
        {
            if (st?.P?.Go == null) continue;
            bool hover1 = st == looked;
            // A worker with no assigned property gets all their stations selected; otherwise only
            // stations whose property has the same native pointer are selected.
            bool sel = who != null && st.Job != null && st.Job.Worker == who &&
                       (mine == null || (LabWorkers.PropertyOf(st) != null &&
                        LabWorkers.PropertyOf(st).Pointer == mine.Pointer));
            // The hover colour wins over the select colour when a station is both hovered and
            // selected.
            if (hover1 || sel) SetOutline(st, true, hover1 ? hover : select);
            else if (Outlined.Contains(st.P.Go.Pointer)) SetOutline(st, false, default);
        }
    }

    // An Outlinable is added the first time a rack needs one; after that only `enabled` is switched.
    private static void SetOutline(LabStations.Station st, bool on, Color c)
    {
        GameObject go = st?.P?.Go;
        if (go == null) return;
        try
        {
            Outlinable o = go.GetComponent<Outlinable>();
            if (o == null)
            {
                // With no component and a request to switch off, nothing is added.
                if (!on) return;
                o = go.AddComponent<Outlinable>();
                // The renderer list is filled once, when the component is added.
                o.AddAllChildRenderersToRenderingList(RenderersAddingMode.All);
                o.OutlineParameters.DilateShift = 0.5f;
                o.OutlineParameters.BlurShift = 0f;
            }
            if (on) { o.OutlineParameters.Color = c; Outlined.Add(go.Pointer); }
            else Outlined.Remove(go.Pointer);
            if (o.enabled != on) o.enabled = on;
        }
        catch { }
    }

    /// <summary>
    /// For each station at a property with staff, assigns the first staff member. The reply names
    /// the last worker assigned but counts every station in All, not only the assigned ones.
    /// DevOnShift is set either way.
    /// </summary>
    internal static string DevAssign()
    {
        Employee first = null;
        foreach (LabStations.Station st in LabStations.All)
        {
            Property pr = LabWorkers.PropertyOf(st);
            if (pr == null) continue;
            List<Employee> staff = LabWorkers.Staff(pr);
            if (staff.Count == 0) continue;
            first = staff[0];
            LabWorkers.Assign(st, first);
        }
        LabWorkers.DevOnShift = true;
        return first != null ? "assigned " + LabWorkers.NameOf(first) + " to " + LabStations.All.Count + " station(s)" : "no station with staff";
    }

    /// <summary>
    /// Takes the first staff member of the last station in All whose property has staff, since the
    /// loop doesn't stop early. It equips every hotbar slot whose item id contains "clipboard". It
    /// then opens the interface with that worker as the only configurable and shows its main
    /// screen. The reply says whether a management clipboard ended up equipped.
    /// </summary>
    internal static string DevClipboard()
    {
        ManagementInterface mi = LabClipboard.Mi();
        if (mi == null) return "no mi";
        // Use a real worker, or their panel isn't the one that opens.
        Employee e = null;
        foreach (LabStations.Station st in LabStations.All)
        {
            Property pr = LabWorkers.PropertyOf(st);
            if (pr != null && LabWorkers.Staff(pr).Count > 0) e = LabWorkers.Staff(pr)[0];
        }
        if (e == null) return "no worker";
        // Equip the clipboard first, then open the management panel for that worker with it.
        PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
        ManagementClipboard_Equippable eq = null;
        try
        {
            inv.SetManagementClipboardEnabled(true);
            var hand = inv.equippableSlots;
            for (int i = 0; i < hand.Count; i++)
                if (hand[i]?.ItemInstance != null && hand[i].ItemInstance.ID.ToLowerInvariant().Contains("clipboard"))
                    inv.Equip(hand[i]);
            eq = inv.Equippable?.TryCast<ManagementClipboard_Equippable>();
        }
        catch (Exception x) { return "equip: " + x.Message; }
        var cfgs = new Il2CppSystem.Collections.Generic.List<IConfigurable>();
        cfgs.Add(e.Cast<IConfigurable>());
        mi.Open(cfgs, eq);
        try { mi.MainScreen.Open(); }
        catch (Exception x) { LastErr = "main screen: " + x.Message; }
        return "opened for " + LabWorkers.NameOf(e) + " clip " + (eq != null);
    }

    internal static string DevRun()
    {
        // Give every station with an empty queue two batches of its recipe, then stand its
        // assigned worker at it.
        int started = 0;
        foreach (LabStations.Station st in LabStations.All)
        {
            if (st?.P?.Go == null || st.Spec.Recipes.Length == 0) continue;
            // The recipe index is clamped into range, so for example a Recipe of -1 queues index
            // 0; Start is set to now only when the queue was empty.
            if (st.Queue.Count == 0) { st.Queue.Add(Mathf.Clamp(st.Recipe, 0, st.Spec.Recipes.Length - 1)); st.Queue.Add(Mathf.Clamp(st.Recipe, 0, st.Spec.Recipes.Length - 1)); st.Start = LabStations.Now; }
            Employee e = st.Job != null ? LabWorkers.FindWorker(st.Job.Worker) : null;
            // Counts the Stand calls made, though Stand may decline a hold; HoldInfo shows which
            // holds exist.
            if (e != null) { Stand(e, st); started++; }
        }
        return "running, " + started + " worker hold(s): " + HoldInfo();
    }

    /// <summary>
    /// Clicks the first list field in the loaded panel. If the selector is still not open, it opens
    /// the selector directly with an empty selection, Employee as the type list, and the picked
    /// worker's property. The callback ignores whatever is selected. The reply includes LastErr.
    /// </summary>
    internal static string DevSelect()
    {
        ManagementInterface mi = LabClipboard.Mi();
        try
        {
            foreach (ObjectListFieldUI fld in mi.loadedPanel.GetComponentsInChildren<ObjectListFieldUI>(true))
            {
                fld.Clicked();
                break;
            }
        }
        catch (Exception e) { LastErr = "select: " + e.Message; }
        // With no interface or selector, the null-conditional chain gives null, which also counts
        // as not open.
        if (mi?.ObjectSelector?.IsOpen != true)
        {
            // Clicking the field didn't open the selector: open it directly for the picked
            // worker's property.
            try
            {
                Employee e = Picked(mi);
                var types = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Type>();
                types.Add(Il2CppType.Of<Employee>());
                var cb = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Il2CppSystem.Collections.Generic.List<BuildableItem>>>(
                    (Il2CppSystem.Collections.Generic.List<BuildableItem> s) => { });
                mi.ObjectSelector.Open("Assigned", "Pick stations", 4,
                    new Il2CppSystem.Collections.Generic.List<BuildableItem>(), types, e?.AssignedProperty, null, cb, null);
            }
            catch (Exception e) { LastErr = "select2: " + e.Message; }
        }
        return "selector open " + (mi?.ObjectSelector?.IsOpen == true) + " " + LastErr;
    }

    /// <summary>
    /// Closes the management interface, then equips clipboard slots the same way DevClipboard does,
    /// and reports whether the equipped item is a management clipboard.
    /// </summary>
    internal static string DevEquip() {
        try {
            ManagementInterface mi = LabClipboard.Mi();
            try { mi?.Close(false); } catch { }
            PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
            inv.SetManagementClipboardEnabled(true);
            var hand = inv.equippableSlots;
            for (int i = 0; i < hand.Count; i++)
                if (hand[i]?.ItemInstance != null && hand[i].ItemInstance.ID.ToLowerInvariant().Contains("clipboard"))
                    inv.Equip(hand[i]);
            return "equipped " + (inv.Equippable?.TryCast<ManagementClipboard_Equippable>() != null);
        } catch (Exception e) { return "equip: " + e.Message; }
    }

    /// <summary>
    /// Sets up a full-output test on the first station that has a job, a live object and recipes.
    /// It picks the job's output shelf, else its supply shelf, else the first shelf, and makes that
    /// the output. It then fills the shelf with full stacks of the item registered as "cuke", up to
    /// 200 stacks, and replaces the queue with a ready tray entry before saving. Only that one
    /// station is touched.
    /// </summary>
    internal static string DevFull()
    {
        foreach (LabStations.Station st in LabStations.All)
        {
            if (st?.Job == null || st.P?.Go == null || st.Spec.Recipes.Length == 0) continue;
            var shelves = LabWorkers.Shelves(st);
            var shelf = LabWorkers.Find(shelves, st.Job.Output) ?? LabWorkers.Find(shelves, st.Job.Supply);
            if (shelf == null && shelves.Count > 0) shelf = shelves[0];
            if (shelf?.S == null) return "no shelf";
            st.Job.Output = shelf.Key;
            ItemDefinition cuke = Registry.GetItem("cuke");
            int fed = 0;
            for (int i = 0; i < 200; i++)
            {
                ItemInstance c = cuke.GetDefaultInstance(1);
                c.SetQuantity(Math.Max(1, cuke.StackLimit));
                // Stops at the first stack the shelf reports no room for at all.
                if (shelf.S.HowManyCanFit(c) <= 0) break;
                shelf.S.InsertItem(c, true);
                fed += c.Quantity;
            }
            // Five of the recipe's product waiting in the tray, with nothing left queued.
            RecipeSpec r = LabWorkers.RecipeOf(st);
            // The product id falls back to OutItem when OutProduct is empty.
            string prod = string.IsNullOrEmpty(r.OutProduct) ? r.OutItem : r.OutProduct;
            st.Queue.Clear();
            st.Tray.Add(new LabStations.Ready { Id = prod, Q = 2, N = 5 });
            LabStations.Store(st);
            return "filled " + shelf.Name + " +" + fed + ", tray 5x " + prod + " at " + st.Spec.Name;
        }
        return "no station";
    }

    /// <summary>
    /// For each station with a job, reports the tray and queue counts, the job status, and the
    /// worker's distance to the station's origin (not its front point) with their moving flag. The
    /// distance part stays empty when the worker isn't found.
    /// </summary>
    internal static string DevFullCheck()
    {
        string s = "";
        foreach (LabStations.Station st in LabStations.All)
        {
            if (st?.Job == null) continue;
            Employee e = LabWorkers.FindWorker(st.Job.Worker);
            string where = "";
            try { where = $"{Vector3.Distance(e.transform.position, st.P.Go.transform.position):0.0} m moving {e.Movement.IsMoving}"; } catch { }
            s += st.Spec.Name + ": tray " + st.Tray.Count + " queue " + st.Queue.Count +
                " | " + st.Job.Status + " | " + where + "; ";
        }
        return s + " holds: " + HoldInfo();
    }

    /// <summary>
    /// Uses the first station with a live object. Manage toggles picking, so if picking was already
    /// on for that station this call cancels it. SetDestination then targets the first shelf's
    /// BuildableItem directly; with no shelves it passes null, which sends output to the supply
    /// shelf. SetDestination does not clear _destFor, so picking stays on afterwards.
    /// </summary>
    internal static string DevManage()
    {
        LabStations.Station st = null;
        foreach (LabStations.Station x in LabStations.All)
            if (x?.P?.Go != null) { st = x; break; }
        if (st == null) return "no station";
        Manage(st);
        bool picking = _destFor == st;
        var c = LabWorkers.Shelves(st);
        BuildableItem to = c.Count > 0 && c[0].S != null ? c[0].S.GetComponentInParent<BuildableItem>() : null;
        SetDestination(st, to);
        return "picking " + picking + " | hint " + DestHint() + " | shelves " + c.Count +
               " | output " + (st.Job?.Output ?? "none") + " | " + _msg + " | " + LastErr;
    }

    internal static string DevLook()
    {
        LabStations.Station st = null;
        foreach (LabStations.Station x in LabStations.All)
            if (x?.P?.Go != null) { st = x; break; }
        if (st == null) return "no station";
        Vector3 at = st.P.Go.transform.position;
        // Stand 2.6 m in front of the rack, facing it.
        Vector3 feet = at - st.P.Go.transform.forward * 2.6f + Vector3.up * 1.6f;
        PlayerSingleton<PlayerMovement>.Instance.Teleport(feet - Vector3.up * 1.6f,
            Quaternion.LookRotation(new Vector3(at.x - feet.x, 0f, at.z - feet.z)), true);
        // Then point the camera at the rack.
        try { PlayerSingleton<PlayerCamera>.Instance.LookAt(at + Vector3.up * 0.5f, 0.2f); } catch { }
        // LookedAt is read straight after the camera call, so the reply shows what the crosshair
        // reports at that moment.
        return "looking at " + st.Spec.Name + " looked=" + (LabClipboard.LookedAt()?.Spec.Name ?? "none");
    }

    // Puts the stations down in a row in front of the first worker found at an owned property,
    // and moves the player just behind that worker.
    internal static string DevPlaceNear()
    {
        Employee e = null;
        try
        {
            Il2CppSystem.Collections.Generic.List<Property> owned = Property.OwnedProperties;
            for (int i = 0; owned != null && i < owned.Count && e == null; i++)
            {
                var staff = LabWorkers.Staff(owned[i]);
                if (staff.Count > 0) e = staff[0];
            }
        }
        catch { }
        if (e == null) return "no worker anywhere";
        Vector3 at = e.transform.position, fwd = e.transform.forward;
        // Forward is flattened, and world forward is used when the worker faces almost straight up
        // or down.
        fwd.y = 0; fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
        Vector3 plane = Vector3.Cross(Vector3.up, fwd);
        int n = LabHost.Def.Stations.Length;
        for (int i = 0; i < n; i++)
        {
            ZenroLix.ItemSpec b = ZenroLix.Catalog.Get(LabHost.Def.Stations[i].Id);
            Vector3 p = at + fwd * 2.5f + plane * ((i - (n - 1) * 0.5f) * 2f);
            // Casts down 4 m from 1.5 m above the point against all layers, ignoring triggers, and
            // keeps the original point on a miss.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, ~0, QueryTriggerInteraction.Ignore))
                p = hit.point;
            // Each station is rotated to face back toward the worker; then the player is put 1.5 m
            // behind the worker, facing the same way.
            ZenroLix.Placement.PlaceFree(b, p, Quaternion.LookRotation(-fwd, Vector3.up));
        }
        PlayerSingleton<PlayerMovement>.Instance.Teleport(at - fwd * 1.5f, Quaternion.LookRotation(fwd), true);
        return "placed " + n + " near " + LabWorkers.NameOf(e) + " at " + at;
    }

    /// <summary>
    /// Appends one line per recipe, "title|station|verb|recipe|minutes", with minutes rounded to
    /// whole numbers. Because it appends, repeated runs add to the same file.
    /// </summary>
    internal static string DevTimes(string file)
    {
        StringBuilder sb = new StringBuilder();
        int n = 0;
        foreach (StationSpec st in LabHost.Def.Stations)
            foreach (RecipeSpec r in st.Recipes)
            {
                sb.AppendLine(LabHost.Def.Title + "|" + st.Name + "|" + st.Verb + "|" + r.Name + "|" + LabStations.Minutes(r).ToString("0"));
                n++;
            }
        File.AppendAllText(file, sb.ToString());
        return LabHost.Def.Title + " " + n + " recipes";
    }

    internal static string DevState()
    {
        ManagementInterface mi = LabClipboard.Mi();
        StringBuilder sb = new StringBuilder();
        sb.Append("mi " + (mi != null));
        if (mi != null)
        {
            Employee p = Picked(mi);
            sb.Append(" | equipped " + Equipped(mi) + " selector " + SelectorOpen(mi) + " picked " + (p != null ? LabWorkers.First(p) : "none"));
            // Whether the panel that is asked to draw itself is reachable from the root. A panel
            // cloned under one that is switched off stays off, however complete the panel is.
            try
            {
                ConfigPanel lp = mi.loadedPanel;
                sb.Append(" | panel " + (lp != null ? lp.name + " active " + lp.gameObject.activeInHierarchy : "none"));
                // Lists every inactive ancestor of the loaded panel, since any one of them keeps
                // it hidden.
                for (Transform t = lp != null ? lp.transform.parent : null; t != null; t = t.parent)
                    if (!t.gameObject.activeSelf) sb.Append(" [off: " + t.name + "]");
                Transform cnt = lp != null ? Contents(lp) : null;
                int lab = 0;
                for (int i = 0; cnt != null && i < cnt.childCount; i++)
                    if (cnt.GetChild(i).name.StartsWith("WS_E|", StringComparison.Ordinal)) lab++;
                sb.Append(" | contents " + (cnt != null) + " lab rows " + lab + " stations of worker " + (p != null ? StationsOf(p).Count : 0));
            }
            catch (Exception e) { sb.Append(" | err " + e.Message); }
        }
        sb.Append(" | looked " + (LabClipboard.LookedAt()?.Spec.Name ?? "none") +
                  " | outlined " + Outlined.Count + " | last err " + LastErr + " | " + HoldInfo());
        return sb.ToString();
    }

    internal static string DevRaise(float seconds)
    {
        // Switch on any inactive parent of the loaded panel, and hold the clipboard in its raised
        // position for the given number of seconds.
        ManagementInterface mi = LabClipboard.Mi();
        StringBuilder sb = new StringBuilder();
        try
        {
            // Walks from the panel itself up to the root and switches on every inactive object;
            // these stay on after the command.
            for (Transform t = mi.loadedPanel.transform; t != null; t = t.parent)
                if (!t.gameObject.activeSelf) { sb.Append(t.name + " on; "); t.gameObject.SetActive(true); }
            ManagementClipboard_Equippable clip = mi.EquippedClipboard;
            if (clip != null) { MelonCoroutines.Start(Raise(clip, seconds)); sb.Append("raising"); }
        }
        catch (Exception e) { sb.Append("err " + e.Message); }
        return sb.ToString();
    }

    /// <summary>
    /// Each frame, copies the raised pose onto the clipboard, until the time runs out or the
    /// clipboard is gone.
    /// </summary>
    private static System.Collections.IEnumerator Raise(ManagementClipboard_Equippable clip, float seconds)
    {
        float end = Time.unscaledTime + seconds;
        while (Time.unscaledTime < end && clip != null)
        {
            try { clip.Clipboard.position = clip.RaisedPosition.position; clip.Clipboard.rotation = clip.RaisedPosition.rotation; }
            catch { }
            yield return null;
        }
    }

    // Writes the live UI tree of the open manager panel to a file: every transform with its
    // RectTransform values and the text-bearing components on it. This is how the row is measured.
    internal static string DevDump(string file)
    {
        ManagementInterface mi = LabClipboard.Mi();
        StringBuilder sb = new StringBuilder();
        try
        {
            ConfigPanel panel = mi?.loadedPanel;
            if (panel != null)
            {
                sb.AppendLine("== loaded panel " + panel.GetIl2CppType().Name);
                Dump(panel.transform, 0, sb);
            }
            else
            {
                // With no panel loaded, dumps the prefabs whose type name contains one of these
                // four words.
                foreach (var pe in mi.ConfigPanelPrefabs)
                {
                    if (pe?.Panel == null) continue;
                    string t = pe.Type.ToString();
                    if (t.Contains("Chemist") || t.Contains("Botanist") || t.Contains("Packager") || t.Contains("Cleaner"))
                    {
                        sb.AppendLine("== prefab " + t);
                        Dump(pe.Panel.transform, 0, sb);
                    }
                }
            }
        }
        catch (Exception e) { sb.AppendLine("ERR " + e); }
        // Overwrites the file each time, and the reply gives the dump's character count.
        File.WriteAllText(file, sb.ToString());
        return "dumped " + sb.Length;
    }

    /// <summary>
    /// Recurses to depth 9, so at most ten levels are written, indented two spaces per level.
    /// Transform, RectTransform and CanvasRenderer are left out of the component list. Text is
    /// written with newlines escaped and with its font size.
    /// </summary>
    private static void Dump(Transform t, int depth, StringBuilder sb)
    {
        if (depth > 9) return;
        RectTransform rt = t.GetComponent<RectTransform>();
        sb.Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
        if (rt != null) sb.Append($" pos={rt.anchoredPosition} size={rt.sizeDelta} amin={rt.anchorMin} amax={rt.anchorMax} piv={rt.pivot}");
        foreach (var c in t.GetComponents<Component>())
        {
            if (c == null) continue;
            string tn = c.GetIl2CppType().Name;
            if (tn == "RectTransform" || tn == "Transform" || tn == "CanvasRenderer") continue;
            sb.Append(" [").Append(tn);
            var tmp = c.TryCast<TextMeshProUGUI>();
            if (tmp != null) sb.Append(" '").Append(tmp.text?.Replace("\n", "\\n")).Append("' fs=").Append(tmp.fontSize);
            sb.Append("]");
        }
        sb.AppendLine();
        for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1, sb);
    }

    // What to draw over a station this frame, for the help text that hangs off a rack.
    internal static void Anchor(LabStations.Station st, bool clip, string main, string sub)
    {
        // The last call in a frame wins; DrawAnchored uses the values only within 3 frames of it.
        _anchSt = st;
        _anchClip = clip;
        _anchMain = main;
        _anchSub = sub;
        _anchFrame = Time.frameCount;
    }

    // Top of what actually appears when it stands, in world units above where its feet are, found
    // from the renderers that are there and cached per GameObject.
    private static float Top(GameObject go)
    {
        float t;
        if (TopOf.TryGetValue(go.Pointer, out t)) return t;
        // Used when the object has no active renderer.
        float top = 1.2f;
        bool any = false;
        Bounds b = default;
        // Only active renderers are measured, and only on the first call for each object, since
        // the result is cached.
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(false))
        {
            if (r == null) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        // Example: combined bounds topping out at y 2.1 on an object at y 0.5 give 1.6; results
        // are clamped to the range 0.4 to 3.
        if (any) top = Mathf.Clamp(b.max.y - go.transform.position.y, 0.4f, 3f);
        TopOf[go.Pointer] = top;
        return top;
    }

    /// <summary>
    /// A rough width in pixels: characters times size times 0.56, plus 6. Example: 10 characters at
    /// size 17 give 101.2.
    /// </summary>
    private static float TextW(string t, int size) { return (string.IsNullOrEmpty(t) ? 0 : t.Length) * size * 0.56f + 6f; }

    /// <summary>
    /// Draws a 75% black copy 1.5 px down and to the right, then the text in its colour on top.
    /// </summary>
    private static void Shadowed(Rect r, string text, int size, Color c, TextAnchor a)
    {
        ZenroLix.Ui.Text(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, size,
            new Color(0f, 0f, 0f, 0.75f), a, true, false);
        ZenroLix.Ui.Text(r, text, size, c, a, true, false);
    }

    private static void KeyCap(Rect kr, string key, int size)
    {
        ZenroLix.Ui.Fill(kr, new Color(0.95f, 0.95f, 0.95f, 0.95f));
        ZenroLix.Ui.Text(kr, key, size, new Color(0.12f, 0.12f, 0.12f), TextAnchor.MiddleCenter, true, false);
    }

    // Help text over the last anchored station. With the clipboard: the station's name, its icon
    // and its worker ("No worker" if none), then the key prompt. Without: the key prompt and an
    // optional line under it.
    internal static void DrawAnchored()
    {
        try
        {
            LabStations.Station st = _anchSt;
            // The anchor counts only if it was set within the last 3 frames and the station still
            // has an object.
            bool here = st != null && Time.frameCount - _anchFrame <= 3 && st.P?.Go != null;
            if (_destFor != null && !here && !LabScreen.Open) // still picking a destination, with no station in view
                ElleFen.FortifyApi.Hint(DestHint());
            if (!here || LabScreen.Open) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // The label sits 0.55 m above the top in the taller clipboard layout and 0.15 m above
            // it otherwise.
            Vector3 at = st.P.Go.transform.position + Vector3.up * (Top(st.P.Go) + (_anchClip ? 0.55f : 0.15f));
            Vector3 sp = cam.WorldToScreenPoint(at);
            // Points at or behind the camera come out with z at or below zero and are not drawn.
            if (sp.z <= 0.1f) return;
            // Scales from a 1080-pixel-high screen, clamped to 0.8 to 2. Example: 1440 gives 1.33;
            // 720 gives 0.67, which is raised to 0.8.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2f);
            // GUI coordinates grow downward, so the screen y is flipped.
            float cx = sp.x, cy = Screen.height - sp.y;
            string key = ElleFen.FortifyApi.UseKey.ToString();
            // A number key reported as "Alpha" plus a digit is shown as just the digit.
            if (key.StartsWith("Alpha", StringComparison.Ordinal)) key = key.Substring(5);
            int big = Mathf.RoundToInt(17f * s), small = Mathf.RoundToInt(13f * s), cap = Mathf.RoundToInt(15f * s);
            float h = 24f * s;
            if (_anchClip)
            {
                // A slot the icon sits in: white, so a black glyph reads at any size.
                float bx = 72f * s;
                Shadowed(new Rect(cx - 160f * s, cy - bx * 0.5f - 30f * s, 320f * s, h), st.Spec.Name, big, Color.white, TextAnchor.MiddleCenter);
                Rect box = new Rect(cx - bx * 0.5f, cy - bx * 0.5f, bx, bx);
                ZenroLix.Ui.Fill(box, new Color(0.96f, 0.96f, 0.96f, 0.95f));
                Sprite ic = null;
                try { ic = Registry.GetItem(st.Spec.Id)?.Icon; } catch { }
                if (ic != null && ic.texture != null) ZenroLix.Ui.Image(new Rect(box.x + 6f * s, box.y + 6f * s, box.width - 12f * s, box.height - 12f * s), ic.texture);
                Shadowed(new Rect(cx - 160f * s, box.yMax + 2f * s, 320f * s, h - 4f * s), string.IsNullOrEmpty(_anchSub) ? "No worker" : _anchSub, small, new Color(0.9f, 0.9f, 0.9f), TextAnchor.MiddleCenter);
                float y = box.yMax + 26f * s;
                // The row is the key cap, an 8-unit gap and the text, centred on cx. Example at
                // scale 1: a 6-character prompt at size 17 gives 63.1 wide, so the row is 95.1 and
                // the cap starts 47.6 left of centre.
                float tw = TextW(_anchMain, big), row = h + 8f * s + tw;
                Rect kr = new Rect(cx - row * 0.5f, y, h, h);
                KeyCap(kr, key, cap);
                Shadowed(new Rect(kr.xMax + 8f * s, y, tw, h), _anchMain, big, Color.white, TextAnchor.MiddleLeft);
            }
            else
            {
                float mw = TextW(_anchMain, big), row = h + 8f * s + mw;
                Rect kr = new Rect(cx - row * 0.5f, cy - h * 0.5f, h, h);
                KeyCap(kr, key, cap);
                Shadowed(new Rect(kr.xMax + 8f * s, kr.y, mw, h), _anchMain, big, Color.white, TextAnchor.MiddleLeft);
                if (!string.IsNullOrEmpty(_anchSub))
                    Shadowed(new Rect(cx - 300f * s, kr.yMax + 4f * s, 600f * s, 20f * s), _anchSub, small, new Color(0.9f, 0.9f, 0.9f), TextAnchor.MiddleCenter);
            }
        }
        catch (Exception e) { LastErr = "anchor: " + e.Message; }
    }

    // Managing a station with the clipboard starts picking the storage its output goes to; doing
    // it again on the same station cancels. A station outside an owned property opens its own
    // screen instead.
    internal static void Manage(LabStations.Station st)
    {
        if (_destFor == st)
        {
            _destFor = null;
            Say(st.Spec.Name + ": destination unchanged.");
            return;
        }
        // Outside an owned property, the station's own screen opens and picking doesn't start.
        if (LabWorkers.PropertyOf(st) == null) { LabScreen.Show(st); return; }
        // Creates a job so SetDestination has somewhere to write the output; a negative Recipe
        // becomes 0.
        if (st.Job == null) st.Job = new LabWorkers.Job { Recipe = Math.Max(0, st.Recipe) };
        _destFor = st;
        _destHover = null;
        // A zero tick makes DestPicking recompute the hovered storage on its next run.
        _destTick = 0f;
    }

    // The station whose destination is being picked, and the storage under the crosshair.
    // A click sets it, a right-click gives up.
    private static LabStations.Station _destFor;
    private static Il2CppScheduleOne.EntityFramework.BuildableItem _destHover;
    /// <summary>
    /// Next time the hovered storage is recomputed, 0.1 s apart.
    /// </summary>
    private static float _destTick;

    // A storage the player is looking at within reach, or null. Only the station's own storages.
    private static Il2CppScheduleOne.EntityFramework.BuildableItem StorageLooked(LabStations.Station st)
    {
        Camera cam = Camera.main;
        RaycastHit hit;
        // Casts 6 m from the camera; a miss, or no camera, means nothing is looked at.
        if (cam == null || !Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 6f)) return null;
        Il2CppScheduleOne.EntityFramework.BuildableItem bi = hit.collider != null
            ? hit.collider.GetComponentInParent<Il2CppScheduleOne.EntityFramework.BuildableItem>() : null;
        if (bi == null) return null;
        foreach (LabWorkers.Shelf sh in LabWorkers.Shelves(st))
        {
            var mine = sh.S != null ? sh.S.GetComponentInParent<Il2CppScheduleOne.EntityFramework.BuildableItem>() : null;
            // Storages are matched by the native pointer of their parent BuildableItem, so only
            // storages listed by Shelves for this station can be chosen.
            if (mine != null && mine.Pointer == bi.Pointer) return bi;
        }
        return null;
    }

    // Runs every frame from Interact while a destination is being picked.
    private static bool DestPicking(bool equipped, bool aiming)
    {
        if (_destFor == null) return false;
        // Lowering the clipboard or losing the station ends picking silently.
        if (!equipped || _destFor.P?.Go == null) { _destFor = null; return false; }
        if (Time.unscaledTime >= _destTick)
        {
            _destTick = Time.unscaledTime + 0.1f;
            _destHover = StorageLooked(_destFor);
        }
        if (aiming && ZenroLix.InputUtil.MouseDown(1)) { Say(_destFor.Spec.Name + ": destination unchanged."); _destFor = null; return true; }
        // A left click with no storage hovered is still consumed so it never reaches Act, and
        // picking continues.
        if (aiming && ZenroLix.InputUtil.MouseDown(0))
        {
            if (_destHover != null)
            {
                LabStations.Station st = _destFor;
                // Picking is cleared before the destination is applied.
                _destFor = null;
                SetDestination(st, _destHover);
            }
            return true;
        }
        return false;
    }

    private static string DestHint()
    {
        if (_destFor == null) return null;
        string name = _destFor.Spec.Name;
        if (_destHover != null)
        {
            string to = "this storage";
            // Reading the item name is wrapped, so a throw keeps "this storage".
            try { to = "the " + (_destHover.ItemInstance?.Name ?? "storage"); } catch { }
            return "[Click] Send what the " + name + " makes to " + to + "    [Right Click] Cancel";
        }
        return "Destination for the " + name + ": look at a shelf or rack within 30 m and click it    [Right Click] Cancel";
    }

    /// <summary>
    /// A null storage clears Output, which sends what is made to the supply shelf. Otherwise the
    /// storage is matched by pointer against the station's shelves, and only a match sets Output to
    /// that shelf's key. Both of those save the station. With no match only the message changes,
    /// and Output keeps its old value.
    /// </summary>
    private static void SetDestination(LabStations.Station st, Il2CppScheduleOne.EntityFramework.BuildableItem bi)
    {
        if (st?.Job == null) return;
        if (bi == null) { st.Job.Output = ""; LabStations.Store(st); Say(st.Spec.Name + ": what's made goes on the supply shelf."); return; }
        foreach (LabWorkers.Shelf sh in LabWorkers.Shelves(st))
        {
            var mine = sh.S != null ? sh.S.GetComponentInParent<Il2CppScheduleOne.EntityFramework.BuildableItem>() : null;
            if (mine != null && mine.Pointer == bi.Pointer)
            {
                st.Job.Output = sh.Key;
                LabStations.Store(st);
                Say(st.Spec.Name + ": what's made goes to the " + sh.Name + ".");
                return;
            }
        }
        Say(st.Spec.Name + ": that storage is too far away (keep it within 30 m).");
    }

    /// <summary>
    /// The message appears through ClipHint while aiming, for 4 s unless Interact shortens it.
    /// </summary>
    private static void Say(string text)
    {
        _msg = text;
        _msgUntil = Time.unscaledTime + 4f;
    }

    // The key of the shelf a botanist has set as her supplies, if it is one of the given shelves.
    internal static string WorkerSupplyKey(Employee e, List<LabWorkers.Shelf> list)
    {
        if (e == null || list == null) return null;
        BuildableItem pick = null;
        try
        {
            // Workers who aren't botanists, or who have no supplies set, give null.
            Botanist b = e.TryCast<Botanist>();
            if (b != null) pick = b.Configuration?.TryCast<BotanistConfiguration>()?.Supplies?.SelectedObject;
        }
        catch { }
        if (pick == null) return null;
        foreach (LabWorkers.Shelf sh in list)
        {
            var m = sh.S != null ? sh.S.GetComponentInParent<Il2CppScheduleOne.EntityFramework.BuildableItem>() : null;
            // Returns the key of the listed shelf whose parent BuildableItem has the same pointer
            // as the chosen supplies.
            if (m != null && m.Pointer == pick.Pointer) return sh.Key;
        }
        return null;
    }
}
