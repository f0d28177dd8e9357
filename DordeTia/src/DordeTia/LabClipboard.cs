/*
 * Lets a worker picked on the management clipboard be assigned to a lab station, or taken off it,
 * by looking at the station and clicking. Update runs the pass each frame with hints and the
 * mouse; Probe runs the same Core pass with no hints and a flag in place of the mouse. Core finds
 * the interface through Mi, takes the first picked employee, finds the station with Looked and
 * checks the worker is on that property's staff. It then calls the assign or unassign code,
 * keeping the result on screen for three seconds.
 */
using UnityEngine;
using ZenroLix;

namespace DordeTia
{
    /// <summary>
    /// Give a worker a station to mind, from the management clipboard.
    ///
    /// Open the clipboard and pick a worker, look at the station, click. Click it again
    /// to take the worker off. Only a worker of the station's own property can be given it.
    /// </summary>
    internal static class LabClipboard
    {
        /// <summary>
        /// Time until which the last click's result replaces the prompt; _msg holds that result.
        /// </summary>
        static float _msgUntil;
        static string _msg;

        public static void Update()
        {
            Core(false, false);
        }

        /// <summary>A dev probe: the panel's state as one line, without hints. With click, runs the same click the player's does.</summary>
        internal static string Probe(bool click)
        {
            return Core(true, click);
        }

        /// <summary>The game's management interface: the singleton, or else the scene's one instance.</summary>
        static Il2CppScheduleOne.Management.ManagementInterface _mi;
        static float _miNext;
        internal static Il2CppScheduleOne.Management.ManagementInterface Mi()
        {
            // Once found, the interface is cached for good; a null result is retried only after
            // the wait set below.
            if (_mi != null) return _mi;
            if (Time.unscaledTime < _miNext) return null;
            _miNext = Time.unscaledTime + 2f; // look again at most every two seconds.
            try
            {
                if (Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Management.ManagementInterface>.InstanceExists)
                    _mi = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Management.ManagementInterface>.Instance;
            }
            catch { }
            // Falls back to a scan of all loaded objects, inactive ones included, when the
            // singleton lookup gave nothing or threw.
            if (_mi == null)
            {
                try
                {
                    var all = UnityEngine.Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Management.ManagementInterface>();
                    if (all != null && all.Length > 0) _mi = all[0];
                }
                catch { }
            }
            return _mi;
        }

        static string Core(bool dev, bool devClick)
        {
            var mi = Mi();
            if (mi == null) return "no management interface";

            bool open = false;
            try { open = mi.ObjectSelector != null && mi.ObjectSelector.IsOpen; } catch { }
            if (!open) return "selector closed";

            // The first worker picked, and how many are.
            Il2CppScheduleOne.Employees.Employee emp = null;
            int staff = 0;
            try
            {
                var confs = mi.Configurables;
                // Configurables can hold more than employees; only those that cast to Employee are
                // counted, and the first one found is the one used.
                for (int i = 0; confs != null && i < confs.Count; i++)
                {
                    var e = confs[i]?.TryCast<Il2CppScheduleOne.Employees.Employee>();
                    if (e == null) continue;
                    if (emp == null) emp = e;
                    staff++;
                }
            }
            catch { }
            if (emp == null) return "no worker picked";

            var cam = Camera.main;
            if (cam == null) return "no camera";
            var st = Looked(cam);
            // The result of the last click stays on screen for a while.
            if (!dev && Time.unscaledTime < _msgUntil && _msg != null) ElleFen.FortifyApi.Hint(_msg);
            if (st == null) return $"worker {LabWorkers.First(emp)}, not looking at a station";
            string who = LabWorkers.First(emp);
            var prop = LabWorkers.PropertyOf(st);
            bool atPlace = false;
            if (prop != null)
            {
                // Workers are matched by Id, not by reference.
                foreach (var e in LabWorkers.Staff(prop)) if (LabWorkers.Id(e) == LabWorkers.Id(emp)) atPlace = true;
            }
            if (!atPlace)
            {
                string miss = $"{st.Spec.Name}: {who} doesn't work at this place.";
                if (!dev) ElleFen.FortifyApi.Hint(miss);
                return miss;
            }
            bool assigned = st.Job != null && st.Job.Worker == LabWorkers.Id(emp);
            string msg = assigned
                ? $"[Click] Take the {st.Spec.Name} off {who}"
                : $"[Click] Give the {st.Spec.Name} to {who}" + (staff > 1 ? " (the first worker picked)" : "");
            // The prompt is shown only once the last result's three seconds are up.
            if (!dev && Time.unscaledTime >= _msgUntil) ElleFen.FortifyApi.Hint(msg);
            // In dev mode devClick takes the place of InputUtil.MouseDown(0); with no click the
            // prompt is returned and nothing changes.
            if (!(dev ? devClick : InputUtil.MouseDown(0))) return msg;

            _msg = assigned ? LabWorkers.Unassign(st) : LabWorkers.Assign(st, emp);
            _msgUntil = Time.unscaledTime + 3f;
            return _msg;
        }

        /// <summary>The station the crosshair is on, if any.</summary>
        internal static LabStations.Station LookedAt()
        {
            var cam = Camera.main;
            return cam == null ? null : Looked(cam);
        }

        /// <summary>The labs' own stations, and only them.</summary>
        static LabStations.Station Looked(Camera cam)
        {
            try
            {
                // With the cursor locked or hidden the ray goes straight out from the camera; with
                // a visible cursor it goes through the mouse position.
                var ray = Cursor.lockState == CursorLockMode.Locked || !Cursor.visible
                    ? new Ray(cam.transform.position, cam.transform.forward)
                    : cam.ScreenPointToRay(Input.mousePosition);
                float best = float.MaxValue;
                LabStations.Station st = null;
                // The nearest hit along the ray decides: a station if it is one, else nothing.
                foreach (var h in Physics.RaycastAll(ray, 8f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // RaycastAll gives hits in no set order, so best tracks the nearest distance
                    // so far, and each nearer hit overwrites st, null included.
                    if (h.collider == null || h.distance >= best) continue;
                    var placed = Placement.FindPlaced(h.collider);
                    best = h.distance;
                    st = (placed?.State as LabStations.Station);
                }
                return st;
            }
            catch { return null; }
        }
    }
}
