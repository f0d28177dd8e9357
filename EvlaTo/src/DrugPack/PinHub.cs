using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace DrugPack;

// Keeps a switched-on NPC still. Its body is left alone; the brain's own methods are held
// instead, for as long as its movement is in the set:
//   - Warp / Warp_Client: skipped, so it isn't moved anywhere;
//   - IsNPCPositionValid: always a yes;
//   - Velocity: always zero;
//   - the movement animation: skipped, with the avatar's motion, direction and strafe set to zero.
// Off for everyone else, so a normal NPC is unchanged.
internal static class PinHub
{
    private static bool _patched;
    private static Harmony _h;

    /// <summary>
    /// Keyed by the movement component's native pointer, so whichever managed wrapper a patch
    /// receives for the same object still matches.
    /// </summary>
    internal static readonly HashSet<nint> Held = new HashSet<nint>();

    /// <summary>
    /// A null NPC or one without Movement is ignored, and any exception is swallowed. Holding the
    /// same NPC twice is harmless.
    /// </summary>
    public static void Set(NPC nat, bool on)
    {
        try
        {
            NPCMovement m = nat != null ? nat.Movement : null;
            if (m == null) return;
            if (on)
            {
                EnsurePatched();
                Held.Add(m.Pointer);
            }
            else Held.Remove(m.Pointer);
        }
        catch { }
    }

    public static bool IsHeld(NPC nat)
    {
        // An empty set answers without touching the NPC. Every patch starts with the same check,
        // so the hooks cost little when nobody is held.
        if (Held.Count == 0) return false;
        try
        {
            NPCMovement m = nat != null ? nat.Movement : null;
            return m != null && Held.Contains(m.Pointer);
        }
        catch { return false; }
    }

    /// <summary>
    /// Only the set is cleared. The patches stay on and pass every call through while it is empty.
    /// </summary>
    public static void Reset() => Held.Clear();

    // Keeps the mod's Harmony instance; the patches are added to it the first time an NPC is held.
    public static void Patch(Harmony h) { if (_h == null) _h = h; }

    private static void EnsurePatched()
    {
        Harmony h = _h;
        // With no Harmony instance yet, _patched stays false, so a later Set tries again. Once
        // set, patching is never retried, even if some patches failed.
        if (_patched || h == null) return;
        _patched = true;
        Type t = typeof(NPCMovement);
        // Every Warp overload and the position check.
        foreach (MethodInfo mi in AccessTools.GetDeclaredMethods(t))
        {
            try
            {
                if (mi.Name == "Warp" || mi.Name == "Warp_Client")
                    h.Patch(mi, new HarmonyMethod(typeof(PinHub), "WarpPrefix"));
                else if (mi.Name == "IsNPCPositionValid" && mi.ReturnType == typeof(bool))
                    h.Patch(mi, new HarmonyMethod(typeof(PinHub), "ValidPrefix"));
            }
            catch { }
        }
        // The Velocity getter reports zero for a held NPC.
        try
        {
            MethodInfo vel = AccessTools.DeclaredPropertyGetter(t, "Velocity");
            if (vel != null) h.Patch(vel, postfix: new HarmonyMethod(typeof(PinHub), "VelocityPostfix"));
        }
        catch { }
        // The NPC's movement animation is skipped for a held NPC.
        try
        {
            MethodInfo anim = AccessTools.DeclaredMethod(typeof(NPCAnimation), "UpdateMovementAnimation");
            if (anim != null) h.Patch(anim, new HarmonyMethod(typeof(PinHub), "AnimPrefix"));
        }
        catch { }
    }

    /// <summary>
    /// Returning false skips the original warp. A null instance or an exception lets it run.
    /// </summary>
    private static bool WarpPrefix(NPCMovement __instance)
    {
        if (Held.Count == 0) return true;
        try { return __instance == null || !Held.Contains(__instance.Pointer); }
        catch { return true; }
    }

    private static void VelocityPostfix(NPCMovement __instance, ref Vector3 __result)
    {
        if (Held.Count == 0) return;
        try { if (__instance != null && Held.Contains(__instance.Pointer)) __result = Vector3.zero; }
        catch { }
    }

    // Skip the held NPC's movement animation and clear its motion, direction and strafe so it
    // stands still.
    private static bool AnimPrefix(NPCAnimation __instance)
    {
        if (Held.Count == 0) return true;
        try
        {
            NPC n = __instance != null ? __instance.npc : null;
            // IsHeld goes through npc.Movement, because the set holds movement pointers, not NPC
            // ones.
            if (n == null || !IsHeld(n)) return true;
            AvatarAnimation a = n.Avatar != null ? n.Avatar.Animation : null;
            if (a != null)
            {
                a.SetMotion(Vector3.zero);
                a.SetDirection(0f);
                a.SetStrafe(0f);
            }
            return false;
        }
        catch { return true; }
    }

    // A held NPC's position always counts as valid.
    private static bool ValidPrefix(NPCMovement __instance, ref bool __result)
    {
        if (Held.Count == 0) return true;
        try
        {
            if (__instance == null || !Held.Contains(__instance.Pointer)) return true;
            __result = true;
            return false;
        }
        catch { return true; }
    }
}
