using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using DP_DmtLab.ElleFen;
using DP_DmtLab.ZenroLix;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using S1API.Entities;
using UnityEngine;

namespace DP_DmtLab.DordeTia;

/// <summary>
/// Message contact cards are keyed by NPC id. After S1API refreshes a character's messaging icons, the
/// contact card of that character's conversation is checked, so it keeps the character's own sender, name,
/// id and icon.
/// </summary>
internal static partial class SenderFix
{
    /// <summary>
    /// This id doubles as the ownership mark, since HasAnyPatches on it shows whether any pack has
    /// already patched.
    /// </summary>
    private const string HarmonyId = "EldeLio.SenderFix";

    // native field handles on the conversation and the contact info
    private static IntPtr _fSender, _fName, _fId, _fIcon;
    private static FieldInfo _s1npc;
    private static bool _checked, _ok, _warned;

    public static void Init(string by)
    {
        // One owner per process: whichever pack gets here first patches, the rest stay out.
        try
        {
            if (Harmony.HasAnyPatches(HarmonyId)) return;
            var m = AccessTools.Method(typeof(S1API.Entities.NPC), "RefreshMessagingIcons");
            _s1npc = AccessTools.Field(typeof(S1API.Entities.NPC), "S1NPC");
            // the native fields are resolved directly on the il2cpp classes
            var convo = Il2CppClassPointerStore<MSGConversation>.NativeClassPtr;
            var contact  = Il2CppClassPointerStore<MessageContactInfo>.NativeClassPtr;
            // Every lookup must succeed before patching. If any is missing, the guard stays off
            // and nothing is logged.
            if (m == null || _s1npc == null || convo == IntPtr.Zero || contact == IntPtr.Zero) return;
            _fSender = IL2CPP.GetIl2CppField(convo,   "_sender");
            _fName   = IL2CPP.GetIl2CppField(contact, "_name");
            _fId     = IL2CPP.GetIl2CppField(contact, "_npcId");
            _fIcon   = IL2CPP.GetIl2CppField(contact, "_icon");
            if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) return;
            // Patching happens last, so Postfix never runs with a field handle still zero.
            new Harmony(HarmonyId).Patch(m, postfix: new HarmonyMethod(typeof(SenderFix), nameof(Postfix)));
            ZenroLix.Kit.Log?.Msg("Message contact cards are kept safe for every S1API character (set up by " + by + ").");
        }
        catch (Exception e) { ZenroLix.Kit.Log?.Warning("Message contact card guard couldn't start: " + e.Message); }
    }

    private static void Postfix(S1API.Entities.NPC __instance)
    {
        try
        {
            if (__instance == null || _s1npc == null) return;
            // The as-cast gives null for any other type, and that case is skipped.
            var npc = _s1npc.GetValue(__instance) as Il2CppScheduleOne.NPCs.NPC;
            var conversation = npc != null ? npc.MSGConversation : null;
            if (conversation != null) Guard(conversation);
        }
        catch (Exception e) { if (!_warned) { _warned = true; ZenroLix.Kit.Log?.Warning("Message contact card guard: " + e.Message); } }
    }
}
