/*
 * Finds the first placed "htf_lockdown" piece in the HoldTheFort assembly, placing one 2m in front
 * of the local player through its DevPlace method when none exists, then flips that panel's
 * lockdown and reports the new state, the property and the panel's position. The members are
 * looked up fresh on each call rather than taken from Lockdown's cached ones. Every failure comes
 * back as a short string rather than an exception, with a reflection wrapper exception unwrapped
 * to its inner message.
 */
using System;
using System.Reflection;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;

namespace HouseBuilder
{
    /// <summary>
    /// Dev hook: spawn + toggle a Fortify lockdown panel so the shutter link can be tested.
    /// </summary>
    internal static class LockdownDev
    {
        internal static string Toggle()
        {
            try
            {
                Assembly fyb = null;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "HoldTheFort") { fyb = a; break; }
                // Without the assembly the call ends here with a message.
                if (fyb == null) return "no Fortify";
                var placement = fyb.GetType("HoldTheFort.Placement");
                var security = fyb.GetType("HoldTheFort.Security");
                var placed = fyb.GetType("HoldTheFort.Placement+Placed");
                const BindingFlags fb = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                // All is a static property, so it is read with a null target.
                var all = placement.GetProperty("All", fb).GetValue(null) as System.Collections.IEnumerable;
                var p = Player.Local;
                // find a lockdown panel, else spawn one 2m ahead
                object pp = null;
                foreach (var x in all)
                {
                    var spec = placed.GetField("Spec", fb).GetValue(x);
                    // Id is looked up on the spec's runtime type; the first lockdown panel in the
                    // list is used.
                    if (spec.GetType().GetField("Id", fb).GetValue(spec) as string == "htf_lockdown") { pp = x; break; }
                }
                if (pp == null)
                {
                    var devPlace = placement.GetMethod("DevPlace", fb);
                    // DevPlace may be absent from the loaded assembly, which is reported rather
                    // than thrown.
                    if (devPlace == null) return "no DevPlace in this Fortify";
                    // Spawned 2m along the player's facing, unrotated.
                    devPlace.Invoke(null, new object[] { "htf_lockdown", p.transform.position + p.transform.forward * 2f, Quaternion.identity });
                    // All is read again after placing, so the new panel can be found in the
                    // refreshed list.
                    foreach (var x in placement.GetProperty("All", fb).GetValue(null) as System.Collections.IEnumerable)
                    {
                        var spec = placed.GetField("Spec", fb).GetValue(x);
                        if (spec.GetType().GetField("Id", fb).GetValue(spec) as string == "htf_lockdown") { pp = x; break; }
                    }
                    // Reached when the placement added no lockdown panel to the list.
                    if (pp == null) return "panel not placed";
                }
                // The toggle runs before the state is read, so the reply shows the state after the
                // flip.
                security.GetMethod("ToggleLockdown", fb).Invoke(null, new[] { pp });
                var prop = security.GetMethod("PropertyOf", fb).Invoke(null, new[] { pp }) as string;
                // The cast unboxes; a return that is not a bool throws and is reported through the
                // catch.
                var on = (bool)security.GetMethod("IsLockdown", fb).Invoke(null, new object[] { prop });
                var go = placed.GetField("Go", fb).GetValue(pp) as GameObject;
                // The position is given to one decimal, or "?" when the panel has no GameObject.
                return "lockdown " + on + " for " + prop + " panel at " + (go != null ? go.transform.position.ToString("F1") : "?");
            }
            catch (Exception x) { return "ERR " + (x.InnerException ?? x).Message; }
        }
    }
}
