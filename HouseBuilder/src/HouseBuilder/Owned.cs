/*
 * Decides whether a world point lies on the player's ground. Refresh, throttled to once per second
 * of unscaled time, rebuilds a list of oriented boxes: each bounds collider and each grid of every
 * owned property, plus each lot that a "Schedule2.Game.PropKit" spec, found by reflection in any
 * loaded assembly, reports as owned. At tests a point against those boxes in each box's own frame
 * with a 1.5m margin on each side; Info forces a refresh and lists them. DevAt and DevTp are test
 * hooks that parse coordinates from text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;

namespace HouseBuilder
{
    /// <summary>
    /// Where the player may build: the properties they own, and any lot a Prop Kit
    /// bought for them.
    /// </summary>
    internal static class Owned
    {
        /// <summary>
        /// T is the frame the box moves with, C its centre in T's local space, and Half its
        /// half-size in world metres along T's axes.
        /// </summary>
        private struct Area { public Transform T; public Vector3 C, Half; public float Top; public string Name; }
        private static readonly List<Area> Areas = new List<Area>();
        /// <summary>
        /// Unscaled time at which the next rebuild may run.
        /// </summary>
        private static float _next;

        private static void Refresh()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            // Rebuilt from scratch each time, so a property no longer in OwnedProperties drops out
            // on the next rebuild.
            Areas.Clear();
            try
            {
                var owned = Il2CppScheduleOne.Property.Property.OwnedProperties;
                for (int i = 0; owned != null && i < owned.Count; i++)
                {
                    var prop = owned[i];
                    if (prop == null) continue;
                    // The name stays empty when reading it throws.
                    string name = ""; try { name = prop.PropertyName; } catch { }
                    // The lot's bounds colliders.
                    try
                    {
                        var cols = prop.propertyBoundsColliders;
                        if (cols != null) foreach (var c in cols)
                        {
                            if (c == null) continue;
                            // The centre stays local, while the size is scaled by the lossy scale
                            // so Half is in world metres; Abs keeps a mirrored scale from giving a
                            // negative extent. Example: size (10,4,6) with scale (2,1,-1) gives
                            // Half (10,2,3).
                            Areas.Add(new Area { T = c.transform, C = c.center, Half = Vector3.Scale(c.size * 0.5f, Abs(c.transform.lossyScale)), Name = name });
                        }
                    }
                    catch { }
                    // Every grid the lot owns, on an 0.5m pitch.
                    // The grid's corner is its (0,0), so its areas measure from there.
                    try
                    {
                        for (int j = 0; prop.Grids != null && j < prop.Grids.Count; j++)
                        {
                            var g = prop.Grids[j];
                            if (g == null) continue;
                            // Width and Height count 0.5m tiles, so a Width of 20 is 10m.
                            float w = g.Width * 0.5f, d = g.Height * 0.5f;
                            // Example: Width 20 and Height 10 give w 10 and d 5, so C is
                            // (4.75,0,2.25) and Half (5,50,2.5).
                            Areas.Add(new Area { T = g.transform, C = new Vector3(w * 0.5f - 0.25f, 0f, d * 0.5f - 0.25f), Half = new Vector3(w * 0.5f, 50f, d * 0.5f), Name = name });
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // A Prop Kit bag bought a lot from the seller without making it one of
            // your properties— so it is none of the above, but it is still your ground.
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type kit = null;
                    // With false, GetType returns null for an absent type; the try covers
                    // assemblies that throw anyway.
                    try { kit = asm.GetType("Schedule2.Game.PropKit", false); } catch { }
                    if (kit == null) continue;
                    // Specs may be public or non-public but must be static and an IDictionary;
                    // only its values are used.
                    var specs = kit.GetField("Specs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as System.Collections.IDictionary;
                    if (specs == null) continue;
                    foreach (var spec in specs.Values)
                    {
                        try
                        {
                            var type = spec.GetType();
                            // A spec with no Owned delegate, or whose Owned returns false, is
                            // skipped.
                            var owned = type.GetField("Owned")?.GetValue(spec) as Func<bool>;
                            if (owned == null || !owned()) continue;
                            var frame = (type.GetField("Frame")?.GetValue(spec) as Func<Transform>)?.Invoke();
                            if (frame == null) continue;
                            // Centre, W and D have no null check; a missing field or a different
                            // type throws, and the catch skips only this spec.
                            var centre = (Vector3)type.GetField("Centre").GetValue(spec);
                            float w = (float)type.GetField("W").GetValue(spec), d = (float)type.GetField("D").GetValue(spec);
                            string name = (type.GetField("Name")?.GetValue(spec) as string) ?? "lot";
                            // Centre is taken as local to Frame, like the other areas; Name falls
                            // back to "lot".
                            Areas.Add(new Area { T = frame, C = centre, Half = new Vector3(w * 0.5f, 50f, d * 0.5f), Name = name });
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }

        /// <summary>
        /// Called often, it triggers Refresh itself, so callers need no setup.
        /// </summary>
        internal static bool At(Vector3 pos)
        {
            Refresh();
            foreach (var a0 in Areas)
            {
                var a = a0;
                // Skips areas whose frame was destroyed after the last rebuild.
                if (a.T == null) continue;
                var d = pos - a.T.TransformPoint(a.C);
                var r = a.T.right; var f = a.T.forward;
                // The offset is projected on the frame's unit right and forward axes, so a rotated
                // lot is tested along its own sides.
                float lx = Mathf.Abs(Vector3.Dot(d, r)), lz = Mathf.Abs(Vector3.Dot(d, f));
                // Horizontally a point may stand 1.5m outside the box; vertically only a floor
                // applies, Half.y plus 6m below the centre, with no ceiling. Example: a grid area
                // with Half.y 50 accepts any point from 56m below its centre upward.
                if (lx <= a.Half.x + 1.5f && lz <= a.Half.z + 1.5f && d.y > -a.Half.y - 6f) return true;
            }
            return false;
        }

        internal static string Info()
        {
            // Zeroing _next forces a rebuild whatever the throttle.
            _next = 0; Refresh();
            var sb = new System.Text.StringBuilder();
            // Each entry gives name, world centre in whole metres or "-" for a lost frame, then
            // full size, ending with " | ".
            foreach (var a in Areas) sb.Append(a.Name).Append(' ').Append(a.T != null ? a.T.TransformPoint(a.C).ToString("F0") : "-").Append(' ').Append((a.Half * 2f).ToString("F0")).Append(" | ");
            return sb.ToString();
        }

        public static string DevAt(string x, string y, string z)
        {
            // float.Parse follows the current culture and throws on bad text, which reaches the
            // caller.
            return At(new Vector3(float.Parse(x), float.Parse(y), float.Parse(z))) + " | " + Info();
        }

        /// <summary>Move the player for testing only— uses the game's own teleport.</summary>
        public static string DevTp(string x, string y, string z, string yaw)
        {
            var p = Player.Local;
            if (p == null) return "no player";
            var pm = p.GetComponent<Il2CppScheduleOne.PlayerScripts.PlayerMovement>();
            var at = new Vector3(float.Parse(x), float.Parse(y), float.Parse(z));
            // Uses PlayerMovement.Teleport when that component exists, and sets the position
            // directly if it does not or the call throws.
            try { if (pm != null) pm.Teleport(at, false); else p.transform.position = at; } catch { p.transform.position = at; }
            // Only yaw is set; bad yaw text leaves the rotation unchanged, unlike bad coordinates,
            // which throw above.
            try { p.transform.rotation = Quaternion.Euler(0, float.Parse(yaw), 0); } catch { }
            return "at " + at.ToString("F1");
        }
    }
}
