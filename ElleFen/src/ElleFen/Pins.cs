/*
 * Keeps chosen NPCs in place by pinning their NPCMovement component in one shared set, which
 * Harmony patches installed by Patch consult. While an NPC is pinned, its warps are skipped,
 * Velocity reads as zero, its position always counts as valid and its animation is driven to idle.
 * Patch must have been called once for pins to have any effect. Every step swallows exceptions, so
 * a failure leaves the game's own behaviour running.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using HarmonyLib;
using UnityEngine;

namespace ElleFen;

/// <summary>
/// Hold an NPC still: suppress its warps, velocity, position checks and movement animation.
/// Each pinned NPC is tracked by its movement component; the patches act while it is held.
/// </summary>
internal static class Pins
{
    /// <summary>
    /// Keyed by the native pointer of the movement component rather than the managed wrapper, so
    /// any wrapper for the same component matches. Entries leave only through Set(false) or Reset.
    /// </summary>
    private static readonly HashSet<nint> Held = new HashSet<nint>();

    public static void Set(NPC nat, bool on)
    {
        try
        {
            var mv = nat != null ? nat.Movement : null;
            if (mv == null) return;
            // Pins do not nest: a repeated Set(true) is a no-op, and one Set(false) releases the
            // NPC.
            if (on) Held.Add(mv.Pointer); else Held.Remove(mv.Pointer);
        }
        catch { }
    }

    /// <summary>Is this exact NPC pinned?</summary>
    public static bool IsHeld(NPC nat)
    {
        try
        {
            var mv = nat != null ? nat.Movement : null;
            return mv != null && Held.Contains(mv.Pointer);
        }
        catch { return false; }
    }

    /// <summary>Session reset: drops every pin.</summary>
    public static void Reset() => Held.Clear();

    /// <summary>Patches NPCMovement's declared Warp/Warp_Client/IsNPCPositionValid, the Velocity getter,
    /// and NPCAnimation.UpdateMovementAnimation.</summary>
    public static void Patch(Harmony h)
    {
        if (h == null) return;
        var t = typeof(NPCMovement);
        // Walks every declared method, so each overload named Warp or Warp_Client gets the prefix.
        // The try inside the loop lets one failed patch not stop the rest.
        foreach (var m in AccessTools.GetDeclaredMethods(t))
        {
            try
            {
                if (m.Name == "Warp" || m.Name == "Warp_Client")
                    h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), nameof(WarpPrefix)));
                else if (m.Name == "IsNPCPositionValid" && m.ReturnType == typeof(bool))
                    h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), nameof(ValidPrefix)));
            }
            catch { }
        }
        try
        {
            var vg = AccessTools.DeclaredPropertyGetter(t, "Velocity");
            if (vg != null) h.Patch(vg, postfix: new HarmonyMethod(typeof(Pins), nameof(VelocityPostfix)));
        }
        catch { }
        try
        {
            var am = AccessTools.DeclaredMethod(typeof(NPCAnimation), nameof(NPCAnimation.UpdateMovementAnimation));
            if (am != null) h.Patch(am, prefix: new HarmonyMethod(typeof(Pins), nameof(AnimPrefix)));
        }
        catch { }
    }

    /// <summary>
    /// Returning false skips the warp for a held NPC. A null instance, an unheld one or a failed
    /// lookup lets the warp run.
    /// </summary>
    private static bool WarpPrefix(NPCMovement __instance)
    {
        try { return __instance == null || !Held.Contains(__instance.Pointer); } catch { return true; }
    }
    private static void VelocityPostfix(NPCMovement __instance, ref Vector3 __result)
    {
        // Runs after the getter and overwrites whatever velocity it computed.
        try { if (__instance != null && Held.Contains(__instance.Pointer)) __result = Vector3.zero; } catch { }
    }
    // Replaces the movement animation with an idle one while the NPC is held.
    private static bool AnimPrefix(NPCAnimation __instance)
    {
        try
        {
            // NPCs that are not held keep the game's normal animation update.
            var nat = __instance != null ? __instance.npc : null; if (nat == null || !IsHeld(nat)) return true;
            var an = nat.Avatar != null ? nat.Avatar.Animation : null;
            // Zero motion, direction and strafe give a standing pose. Returning false skips the
            // game's update even when no Animation was found.
            if (an != null) { an.SetMotion(Vector3.zero, false); an.SetDirection(0f); an.SetStrafe(0f); }
            return false;
        }
        catch { return true; }
    }
    private static bool ValidPrefix(NPCMovement __instance, ref bool __result)
    {
        // For a held NPC, reports the position as valid without running the original check.
        try { if (__instance == null || !Held.Contains(__instance.Pointer)) return true; __result = true; return false; }
        catch { return true; }
    }
}
