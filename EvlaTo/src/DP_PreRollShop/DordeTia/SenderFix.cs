/*
 * Hooks S1API's NPC.RefreshMessagingIcons with a postfix that reads the game NPC behind the S1API
 * character through its S1NPC field and hands that NPC's message conversation to Guard. Init
 * resolves the hooked method, that field and four native il2cpp field handles, and patches only
 * when all of them resolve. Init returns early when patches under its Harmony id already exist, so
 * calling it again adds no second postfix. The postfix skips characters without a game NPC or
 * conversation.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using DP_PreRollShop.ZenroLix;

namespace DP_PreRollShop.DordeTia
{
    // Hooks the S1API character's RefreshMessagingIcons and hands the game NPC's message conversation to Guard,
    // which keeps the conversation's contact card in order.
    internal static partial class SenderFix
    {
        const string HarmonyId = "EldeLio.SenderFix";

        static IntPtr _fSender, _fName, _fId, _fIcon; // il2cpp fields
        static FieldInfo _s1npc;                      // the game NPC behind an S1API character (S1API.Entities.NPC)
        static bool _checked, _ok, _warned;

        public static void Init(string by)
        {
            try
            {
                // Any patch under this id means the postfix is already in place.
                if (Harmony.HasAnyPatches(HarmonyId)) return;
                var eff = AccessTools.Method(typeof(S1API.Entities.NPC), "RefreshMessagingIcons");
                _s1npc = AccessTools.Field(typeof(S1API.Entities.NPC), "S1NPC");
                var pConvo = Il2CppClassPointerStore<MSGConversation>.NativeClassPtr;
                var pInfo = Il2CppClassPointerStore<MessageContactInfo>.NativeClassPtr;
                // A failed lookup here or below leaves _ok false and nothing patched.
                if (eff == null || _s1npc == null || pConvo == IntPtr.Zero || pInfo == IntPtr.Zero) return;
                _fSender = IL2CPP.GetIl2CppField(pConvo, "_sender");
                _fName = IL2CPP.GetIl2CppField(pInfo, "_name");
                _fId = IL2CPP.GetIl2CppField(pInfo, "_npcId");
                _fIcon = IL2CPP.GetIl2CppField(pInfo, "_icon");
                if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) return;
                _ok = true;

                new Harmony(HarmonyId).Patch(eff, postfix: new HarmonyMethod(typeof(SenderFix), nameof(Postfix)));
                Kit.Log?.Msg($"Message contact cards are kept safe for every S1API character (set up by {by}).");
            }
            catch (Exception e) { Kit.Log?.Warning("Message contact card guard couldn't start: " + e.Message); }
        }

        /// <summary>
        /// Only the first exception is logged; _warned then keeps later failures silent on every
        /// later refresh.
        /// </summary>
        static void Postfix(S1API.Entities.NPC __instance)
        {
            try
            {
                if (__instance == null || _s1npc == null) return;
                // The as cast yields null instead of throwing when the field holds no NPC.
                var player = _s1npc.GetValue(__instance) as NPC;
                var convo = player != null ? player.MSGConversation : null;
                if (convo == null) return;
                Guard(convo);
            }
            catch (Exception e) { if (!_warned) { _warned = true; Kit.Log?.Warning("Message contact card guard: " + e.Message); } }
        }
    }
}
