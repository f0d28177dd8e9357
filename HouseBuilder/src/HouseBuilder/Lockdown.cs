/*
 * Polls another loaded assembly named "HoldTheFort" by reflection, at most once per second of
 * unscaled time, and records the world position of each placed "htf_lockdown" piece whose property
 * reports a lockdown. Look runs once, on the first Tick, to bind the members it needs; if any is
 * missing it leaves _all null and Tick keeps Active empty. Near reads only Active, so its answer
 * is as fresh as the last poll and depends on Tick being called regularly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Tiles;

namespace HouseBuilder
{
    /// <summary>
    /// Links up with Fortify Your Base: HB watches for a lockdown panel working any of
    /// its lots, so the floor-to-ceiling shutters there close while the lockdown holds.
    /// </summary>
    internal static class Lockdown
    {
        /// <summary>
        /// Positions found on the last poll; cleared on every poll that gets past the throttle, so
        /// it stays empty whenever linking failed.
        /// </summary>
        internal static readonly List<Vector3> Active = new List<Vector3>();
        /// <summary>
        /// Set before the lookup starts, so a lookup that fails or throws is never retried.
        /// </summary>
        private static bool _looked;
        /// <summary>
        /// Also serves as the link flag: Tick treats a null _all as "not linked".
        /// </summary>
        private static PropertyInfo _all;
        private static MethodInfo _propertyOf;
        private static MethodInfo _isLockdown;
        private static FieldInfo _go, _spec, _specId;
        /// <summary>
        /// Unscaled time at which the next poll may run; starting at 0 lets the first Tick poll.
        /// </summary>
        private static float _next;

        private static void Look()
        {
            _looked = true;
            try
            {
                Assembly fyb = null;
                // Matches the assembly's simple name; the first match wins.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "HoldTheFort") { fyb = a; break; }
                if (fyb == null) return;
                var placement = fyb.GetType("HoldTheFort.Placement");
                var security = fyb.GetType("HoldTheFort.Security");
                // "+" is how reflection names a nested type.
                var placed = fyb.GetType("HoldTheFort.Placement+Placed");
                var spec = fyb.GetType("HoldTheFort.ItemSpec");
                if (placement == null || security == null || placed == null || spec == null) return;
                // Static and instance, public and non-public, so each member binds whatever its
                // access.
                const BindingFlags fb = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                _all = placement.GetProperty("All", fb);
                _propertyOf = security.GetMethod("PropertyOf", fb);
                _isLockdown = security.GetMethod("IsLockdown", fb);
                _go = placed.GetField("Go", fb);
                _spec = placed.GetField("Spec", fb);
                _specId = spec.GetField("Id", fb);
                // Clearing _all alone is enough to disable Tick; the other fields are never used
                // without it.
                if (_all == null || _propertyOf == null || _isLockdown == null || _go == null || _spec == null || _specId == null)
                {
                    _all = null;
                    return;
                }
                HouseCore.Log.Msg("Linked up with Fortify Your Base's lockdowns: floor-to-ceiling shutters close on lockdown.");
            }
            catch { _all = null; }
        }

        internal static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            // For example, a call at 10.3s polls, and the next poll runs on the first call at or
            // after 11.3s.
            _next = Time.unscaledTime + 1f;   // a slow poll
            if (!_looked) Look();
            // Cleared before the link check, so positions from an earlier poll never outlive it.
            Active.Clear();
            if (_all == null) return;
            try
            {
                // Any reflection error ends the poll with whatever positions were added before it.
                var list = _all.GetValue(null) as IEnumerable;
                if (list == null) return;
                foreach (var p in list)
                {
                    if (p == null) continue;
                    var spec = _spec.GetValue(p);
                    // Only a spec whose Id is exactly "htf_lockdown" counts.
                    if (spec == null || _specId.GetValue(spec) as string != "htf_lockdown") continue;
                    var go = _go.GetValue(p) as GameObject;
                    if (go == null) continue;
                    // A null or empty property name skips the panel.
                    var prop = _propertyOf.Invoke(null, new object[] { p }) as string;
                    if (string.IsNullOrEmpty(prop)) continue;
                    // Only a returned boxed true counts; any other result reads as off.
                    if (_isLockdown.Invoke(null, new object[] { prop }) is bool on && on)
                        Active.Add(go.transform.position);
                }
            }
            catch { }
        }

        /// <summary>True when an active lockdown panel stands within 45m (across the ground) of this point.</summary>
        internal static bool Near(Vector3 at)
        {
            foreach (var p in Active)
            {
                // Height is flattened out so only distance across the ground counts.
                var d = p - at;
                d.y = 0f;
                // Squared lengths are compared with 2025, which avoids a square root. Example: a
                // panel 30m east and 40m north is 50m off, 2500 is not under 2025, so it is not
                // near at any height.
                if (d.sqrMagnitude < 45f * 45f) return true;
            }
            // Also false when Active is empty.
            return false;
        }
    }
}
