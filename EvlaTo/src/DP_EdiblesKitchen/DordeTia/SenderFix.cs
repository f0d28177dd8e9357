/*
 * Init gets the S1NPC field through reflection and looks up four native IL2CPP field pointers by
 * name. If any lookup fails it returns without patching or logging; otherwise it adds one postfix.
 * The postfix reads the game NPC from the S1API wrapper and passes its conversation to Guard.
 */
using System;
using System.Reflection;
using DP_EdiblesKitchen.ZenroLix;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace DP_EdiblesKitchen.DordeTia
{
    // Guards the message contact card of every S1API character: a postfix on
    // S1API.Entities.NPC.RefreshMessagingIcons hands the game NPC's conversation to Guard, which works
    // on the conversation's _sender and the contact card's _name, _npcId and _icon fields.
    // Installed once across all mods that carry it.
    internal static partial class SenderFix
    {
        private const string HarmonyId = "EldeLio.SenderFix";
        /// <summary>
        /// Native field pointers resolved once in Init; IntPtr.Zero means the field was not found.
        /// </summary>
        private static IntPtr _fSender, _fName, _fId, _fIcon;
        private static FieldInfo _s1npc;
        private static bool _checked, _ok, _warned;

        public static void Init(string by)
        {
            try {
                // The Harmony id is a fixed string, so whichever copy patches first makes every
                // later Init return here.
                if (HarmonyLib.Harmony.HasAnyPatches(HarmonyId)) return;
                var refresh = AccessTools.Method(typeof(S1API.Entities.NPC), "RefreshMessagingIcons");
                _s1npc = AccessTools.Field(typeof(S1API.Entities.NPC), "S1NPC");
                var convoPtr = Il2CppClassPointerStore<MSGConversation>.NativeClassPtr;
                var contactPtr = Il2CppClassPointerStore<MessageContactInfo>.NativeClassPtr;
                // A missing method, field or class pointer ends setup quietly, with no patch and
                // no log.
                if (refresh == null || _s1npc == null || convoPtr == IntPtr.Zero || contactPtr == IntPtr.Zero) return;
                _fSender = IL2CPP.GetIl2CppField(convoPtr, "_sender");
                _fName = IL2CPP.GetIl2CppField(contactPtr, "_name");
                _fId = IL2CPP.GetIl2CppField(contactPtr, "_npcId");
                _fIcon = IL2CPP.GetIl2CppField(contactPtr, "_icon");
                if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) return;
                var h = new HarmonyLib.Harmony(HarmonyId);
                // Only a postfix is added, so RefreshMessagingIcons always runs in full before
                // Guard sees the conversation.
                h.Patch(refresh, postfix: new HarmonyMethod(typeof(SenderFix), nameof(Postfix)));
                Kit.Log?.Msg("Message contact cards are kept safe for every S1API character (set up by " + by + ").");
            } catch (Exception e) { Kit.Log?.Warning("Message contact card guard couldn't start: " + e.Message); }
        }

        private static void Postfix(S1API.Entities.NPC __instance)
        {
            try {
                if (__instance == null || _s1npc == null) return;
                // An NPC whose S1NPC value is not a game NPC, or has no conversation, is skipped.
                if (!(_s1npc.GetValue(__instance) is NPC n) || n.MSGConversation == null) return;
                Guard(n.MSGConversation);
            } catch (Exception e) {
                // Only the first failure is logged; later ones are swallowed so the frequent
                // refresh calls don't flood the log.
                if (!_warned) { _warned = true; Kit.Log?.Warning("Message contact card guard: " + e.Message); }
            }
        }
    }
}
