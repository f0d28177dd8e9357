/*
 * Installs, at most once, a postfix on the S1API NPC's RefreshMessagingIcons. Before patching,
 * Init resolves the S1NPC field and the native field handles for the conversation's "_sender" and
 * the contact info's "_name", "_npcId" and "_icon". If any of these is missing, it returns without
 * patching. After each refresh, the postfix reads the game NPC through S1NPC and hands its
 * conversation to Guard.
 */
using System;
using System.Reflection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Messaging;
using MelonLoader;
using HarmonyLib;
using Il2CppInterop.Runtime;
using S1API.Entities;
using DP_PillPress.ZenroLix;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    internal static partial class SenderFix
    {
        private const string HarmonyId = "EldeLio.SenderFix";

        /// <summary>
        /// Native field handles, resolved once by Init.
        /// </summary>
        private static IntPtr _fSender, _fName, _fId, _fIcon;
        private static FieldInfo _s1npc;
        private static bool _checked, _ok, _warned;

        public static void Init(string by)
        {
            try
            {
                // Patches already registered under this id mean some earlier call installed the
                // hook, so a later caller adds nothing.
                if (HarmonyLib.Harmony.HasAnyPatches(HarmonyId)) return;

                var refresh = AccessTools.Method(typeof(NPC), "RefreshMessagingIcons");
                _s1npc = AccessTools.Field(typeof(NPC), "S1NPC");
                IntPtr conv = Il2CppClassPointerStore<MSGConversation>.NativeClassPtr;
                IntPtr msg = Il2CppClassPointerStore<MessageContactInfo>.NativeClassPtr;
                if (refresh == null || _s1npc == null || conv == IntPtr.Zero || msg == IntPtr.Zero) return;

                _fSender = IL2CPP.GetIl2CppField(conv, "_sender");
                _fName = IL2CPP.GetIl2CppField(msg, "_name");
                _fId = IL2CPP.GetIl2CppField(msg, "_npcId");
                _fIcon = IL2CPP.GetIl2CppField(msg, "_icon");
                // A missing field leaves the method unpatched and logs nothing.
                if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) return;

                new HarmonyLib.Harmony(HarmonyId).Patch(refresh,
                    postfix: new HarmonyMethod(typeof(SenderFix), nameof(Postfix)));
                Kit.Log?.Msg("Message contact cards are kept safe for every S1API character (set up by " + by + ").");
            }
            catch (Exception e)
            {
                Kit.Log?.Warning("Message contact card guard couldn't start: " + e.Message);
            }
        }

        private static void Postfix(NPC __instance)
        {
            try
            {
                if (__instance == null || _s1npc == null) return;
                var npc = _s1npc.GetValue(__instance) as Il2CppScheduleOne.NPCs.NPC;
                MSGConversation conv = npc != null ? npc.MSGConversation : null;
                if (conv != null) Guard(conv);
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later ones are swallowed.
                if (!_warned) { _warned = true; Kit.Log?.Warning("Message contact card guard: " + e.Message); }
            }
        }
    }
}
