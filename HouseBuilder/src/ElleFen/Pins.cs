using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ElleFen;

/// <summary>
/// A pinned NPC stays where it is: warps, position checks, velocity and movement
/// animation of held bodies are overridden through Harmony patches.
/// </summary>
internal static class Pins
{
    /// <summary>
    /// Keyed by the movement component's native Pointer; the patches compare __instance.Pointer, so
    /// any wrapper of the same native object matches.
    /// </summary>
    private static readonly HashSet<IntPtr> Held = new HashSet<IntPtr>();

    /// <summary>Pins or releases the NPC's movement component.</summary>
    public static void Set(Il2CppScheduleOne.NPCs.NPC nat, bool on)
    {
        try
        {
            var mv = nat != null ? nat.Movement : null;
            if (mv == null) return;
            // HashSet semantics: pinning twice then releasing once leaves the body free. Entries
            // for destroyed NPCs stay until Set(false) or Reset.
            if (on) Held.Add(mv.Pointer);
            else Held.Remove(mv.Pointer);
        }
        catch { }
    }

    /// <summary>Is this exact body currently pinned?</summary>
    public static bool IsHeld(Il2CppScheduleOne.NPCs.NPC nat)
    {
        try
        {
            var mv = nat != null ? nat.Movement : null;
            return mv != null && Held.Contains(mv.Pointer);
        }
        catch { return false; }
    }

    public static void Reset() { Held.Clear(); }

    /// <summary>Patches the movement and animation methods that would move a held body.</summary>
    public static void Patch(HarmonyLib.Harmony h)
    {
        if (h == null) return;
        Type movement = typeof(Il2CppScheduleOne.NPCs.NPCMovement);
        // Every declared overload named Warp or Warp_Client is patched whatever its parameters.
        // Each patch failure is skipped on its own so the rest still go in.
        foreach (var m in AccessTools.GetDeclaredMethods(movement))
        {
            try
            {
                if (m.Name == "Warp" || m.Name == "Warp_Client")
                    // Held bodies refuse warps.
                    h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), nameof(WarpPrefix)));
                else if (m.Name == "IsNPCPositionValid" && m.ReturnType == typeof(bool))
                    // Held bodies always answer that their position is valid.
                    h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), nameof(ValidPrefix)));
            }
            catch { }
        }
        // Held bodies report no velocity and skip their movement animation update.
        try
        {
            var velocity = AccessTools.DeclaredPropertyGetter(typeof(Il2CppScheduleOne.NPCs.NPCMovement), "Velocity");
            if (velocity != null)
                h.Patch(velocity, postfix: new HarmonyMethod(typeof(Pins), nameof(VelocityPostfix)));
        }
        catch { }
        try
        {
            var anim = AccessTools.DeclaredMethod(typeof(Il2CppScheduleOne.NPCs.NPCAnimation), "UpdateMovementAnimation");
            if (anim != null)
                h.Patch(anim, prefix: new HarmonyMethod(typeof(Pins), nameof(AnimPrefix)));
        }
        catch { }
    }

    /// <summary>
    /// False skips the original warp. A null instance or any error lets the warp run.
    /// </summary>
    private static bool WarpPrefix(Il2CppScheduleOne.NPCs.NPCMovement __instance)
    {
        try { return __instance == null || !Held.Contains(__instance.Pointer); }
        catch { return true; }
    }

    private static void VelocityPostfix(Il2CppScheduleOne.NPCs.NPCMovement __instance,
        ref Vector3 __result)
    {
        try
        {
            if (__instance != null && Held.Contains(__instance.Pointer))
                __result = Vector3.zero;
        }
        catch { }
    }

    /// <summary>For a held body, sets the animator to no motion, direction or strafe and
    /// skips the original update.</summary>
    private static bool AnimPrefix(Il2CppScheduleOne.NPCs.NPCAnimation __instance)
    {
        try
        {
            var npc = __instance != null ? __instance.npc : null;
            // IsHeld looks up npc.Movement, so the animation freeze follows the pin on that NPC's
            // movement component.
            if (npc == null || !IsHeld(npc)) return true;
            var anim = npc.Avatar != null ? npc.Avatar.Animation : null;
            if (anim != null) { anim.SetMotion(Vector3.zero, false); anim.SetDirection(0f); anim.SetStrafe(0f); }
            return false;
        }
        catch { return true; }
    }

    /// <summary>Held bodies report a valid position; all others run the original check.</summary>
    private static bool ValidPrefix(Il2CppScheduleOne.NPCs.NPCMovement __instance,
        ref bool __result)
    {
        try
        {
            if (__instance == null || !Held.Contains(__instance.Pointer)) return true;
            __result = true;
            return false;   // pinned bodies are always in their valid place
        }
        catch { return true; }
    }
}
