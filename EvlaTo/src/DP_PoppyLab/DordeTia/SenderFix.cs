/*
 * Adds one Harmony postfix to S1API's NPC.RefreshMessagingIcons. It takes the game NPC wrapped by
 * the S1API character, gets its message conversation and passes it to Guard. Init resolves the
 * patch target, the private S1NPC field and native IL2CPP handles for the conversation's _sender
 * and the contact info's _name, _npcId and _icon. If any is missing it returns without patching.
 */
using System;
using System.Reflection;
using Il2CppInterop.Runtime;
using UnityEngine;
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Messaging;
using S1NPC = Il2CppScheduleOne.NPCs.NPC;
using Entities = S1API.Entities;
using DP_PoppyLab.ZenroLix;

namespace DP_PoppyLab.DordeTia;

// Whenever S1API refreshes a character's messaging icons, the contact card of
// that character's conversation is checked so the message thread doesn't
// open onto an empty screen. Only S1API characters are touched.
internal static partial class SenderFix
{
    const string HarmonyId = "EldeLio.SenderFix";
    /// <summary>
    /// Native field handles filled in by Init; the postfix is installed only when all four are
    /// non-zero.
    /// </summary>
    static IntPtr _fSender, _fName, _fId, _fIcon;
    static FieldInfo _s1npc;
    static bool _checked, _ok, _warned;

    public static void Init(string by)
    {
        try
        {
            // Any existing patch under this id means a copy has already installed it, so Init
            // stops here.
            if (Harmony.HasAnyPatches(HarmonyId)) return;
            var target = AccessTools.Method(typeof(Entities.NPC), "RefreshMessagingIcons");
            _s1npc = AccessTools.Field(typeof(Entities.NPC), "S1NPC");
            var conv = Il2CppClassPointerStore<MSGConversation>.NativeClassPtr;
            var ci = Il2CppClassPointerStore<MessageContactInfo>.NativeClassPtr;
            if (target == null || _s1npc == null || conv == IntPtr.Zero || ci == IntPtr.Zero) return;
            _fSender = IL2CPP.GetIl2CppField(conv, "_sender");
            _fName = IL2CPP.GetIl2CppField(ci, "_name");
            _fId = IL2CPP.GetIl2CppField(ci, "_npcId");
            _fIcon = IL2CPP.GetIl2CppField(ci, "_icon");
            if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) return;
            new Harmony(HarmonyId).Patch(target, postfix: new HarmonyMethod(typeof(SenderFix), "Postfix"));
            Kit.Log?.Msg("Message contact cards are kept safe for every S1API character (set up by " + by + ").");
        }
        catch (Exception e) { Kit.Log?.Warning("Message contact card guard couldn't start: " + e.Message); }
    }

    static void Postfix(Entities.NPC __instance)
    {
        try
        {
            if (__instance != null && _s1npc != null)
            {
                // The cast yields null when the field doesn't hold a game NPC, and then nothing is
                // done.
                var s = _s1npc.GetValue(__instance) as S1NPC;
                var conv = s != null ? s.MSGConversation : null;
                if (conv != null) Guard(conv);
            }
        }
        catch (Exception e)
        {
            // Only the first failure is logged, since this postfix runs on every icon refresh.
            if (!_warned) { _warned = true; Kit.Log?.Warning("Message contact card guard: " + e.Message); }
        }
    }
}
