using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace ElleFen;

/// <summary>
/// One look-through rule for the placement aim: helper geometry, placed pieces and
/// unrendered solids do not count; anything else that is solid wins.
/// </summary>
internal static class LookThrough
{
    /// <summary>Postfixes Fortify's Placement.Aim. A miss leaves plain Aim in place.</summary>
    public static void Patch(HarmonyLib.Harmony h)
    {
        try
        {
            Type pt = AccessTools.TypeByName("HoldTheFort.Placement");
            // Fortify not loaded: nothing to patch and nothing is logged.
            if (pt == null) return;
            // The parameter list must match exactly, including the by-ref RaycastHit. Otherwise
            // AccessTools returns null and Aim stays unpatched.
            System.Reflection.MethodInfo aim = AccessTools.Method(pt, "Aim",
                new Type[] { typeof(UnityEngine.Camera), typeof(float),
                             typeof(Il2CppScheduleOne.PlayerScripts.Player),
                             typeof(UnityEngine.RaycastHit).MakeByRefType() });
            if (aim != null)
                h.Patch(aim, postfix: new HarmonyMethod(typeof(LookThrough), nameof(AimPost)));
        }
        catch (Exception e) { MelonLogger.Msg($"House Builder: look-through skipped ({e.Message})."); }
    }

    private static void AimPost(UnityEngine.Camera cam, float reach,
        Il2CppScheduleOne.PlayerScripts.Player player, ref UnityEngine.RaycastHit best,
        ref bool __result)
    {
        try
        {
            // Only casts with a reach of about 3.5 m are corrected.
            if (!__result || reach > 3.6f || reach < 3.4f) return;
            // Only when Aim came back holding see-through geometry.
            if (best.collider == null || !SeeThrough(best.collider)) return;
            Fix(cam, reach, player, ref best);
        }
        catch { }
    }

    /// <summary>Re-reads the sight line by distance: the nearest non-trigger hit that is
    /// neither part of the player nor see-through geometry, up to a metre past Aim's best,
    /// replaces the best. When there is none, best stays put.</summary>
    internal static void Fix(UnityEngine.Camera cam, float reach,
        Il2CppScheduleOne.PlayerScripts.Player player, ref UnityEngine.RaycastHit best)
    {
        // Candidates stop one metre past Aim's hit: with best at 2.0 m, only hits up to 3.0 m
        // count, and never beyond reach.
        float inside = best.distance + 1f;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.RaycastHit> all =
            UnityEngine.Physics.RaycastAll(new UnityEngine.Ray(
                cam.transform.position, cam.transform.forward), reach, ~4, UnityEngine.QueryTriggerInteraction.Ignore);
        UnityEngine.RaycastHit marker = default;
        float mdist = float.MaxValue;
        // RaycastAll returns hits in no set order, so the loop keeps the nearest through mdist.
        for (int i = 0; i < all.Length; i++)
        {
            var h = all[i];
            if (h.collider == null || h.distance > inside || h.distance >= mdist
                || h.collider.isTrigger
                || (player != null && h.collider.transform.IsChildOf(player.transform))
                || SeeThrough(h.collider)) continue;
            marker = h;
            mdist = h.distance;
        }
        // marker.collider stays null only when no hit qualified.
        if (marker.collider != null) best = marker;
    }

    /// <summary>True for geometry that must not decide a sight line: this mod's floor layer
    /// plates and ramps, MB_ objects, pieces on layer 19, and solids with no enabled
    /// renderer on them, on their parent or among their children that overlaps them.</summary>
    internal static bool SeeThrough(UnityEngine.Collider c)
    {
        try
        {
            string nm = c.gameObject.name ?? "";
            if (nm.StartsWith("HB_FloorLayer", StringComparison.Ordinal)
                || nm == "HB_Ramp"
                || nm == "HTF_Ramp"
                || nm.StartsWith("MB_", StringComparison.Ordinal)) return true;
            // A placed piece's layer.
            if (c.gameObject.layer == 19) return true;
            UnityEngine.Renderer own = c.GetComponent<UnityEngine.Renderer>();
            if (own != null && own.enabled) return false;   // a visible solid: never see-through
            var parent = c.transform.parent;
            if (parent != null)
            {
                var pr = parent.GetComponent<UnityEngine.Renderer>();
                // A parent renderer makes the collider solid only if its bounds overlap the
                // collider's.
                if (pr != null && pr.enabled && pr.bounds.Intersects(c.bounds)) return false;
            }
            // A visible child renderer overlapping the collider also makes it solid.
            foreach (var r in c.GetComponentsInChildren<UnityEngine.Renderer>())
                if (r != null && r.enabled && r.bounds.Intersects(c.bounds)) return false;
            // No enabled renderer on, above or overlapping below: the collider is treated as
            // invisible.
            return true;
        }
        catch { return false; }
    }
}
