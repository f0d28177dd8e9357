/*
 * Hooks the S1API NPC's RefreshMessagingIcons with a Harmony postfix that hands the wrapped game
 * NPC's message conversation to Guard. Init resolves the target method, the S1NPC field, and
 * native IL2CPP field handles for the conversation sender and for the contact name, NPC ID and
 * icon. It patches only when every one of these resolves. The Harmony ID doubles as an install
 * flag, so later Init calls from any caller return early.
 */
using System;
using System.Reflection;
using HarmonyLib;
using S1API.Entities;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Messaging;
using DP_AngelDustLab.ZenroLix;

namespace DP_AngelDustLab.DordeTia
{
    internal static partial class SenderFix
    {
        private const string HarmonyId = "EldeLio.SenderFix";
        /// <summary>
        /// Native field handles, filled by Init before the patch is applied.
        /// </summary>
        private static IntPtr _fSender, _fName, _fId, _fIcon;
        private static FieldInfo _s1npc;
        private static bool _checked, _ok, _warned;

        public static void Init(string by)
        {
            try
            {
                if (Harmony.HasAnyPatches(HarmonyId)) { return; }
                var target = AccessTools.Method(typeof(NPC), "RefreshMessagingIcons");
                _s1npc = AccessTools.Field(typeof(NPC), "S1NPC");
                var convClass = Il2CppClassPointerStore<MSGConversation>.NativeClassPtr;
                var contactClass = Il2CppClassPointerStore<MessageContactInfo>.NativeClassPtr;
                if (target == null || _s1npc == null || convClass == IntPtr.Zero || contactClass == IntPtr.Zero) { return; }
                _fSender = IL2CPP.GetIl2CppField(convClass, "_sender");
                _fName = IL2CPP.GetIl2CppField(contactClass, "_name");
                _fId = IL2CPP.GetIl2CppField(contactClass, "_npcId");
                _fIcon = IL2CPP.GetIl2CppField(contactClass, "_icon");
                if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) { return; }
                var h = new Harmony(HarmonyId);
                h.Patch(target, postfix: new HarmonyMethod(typeof(SenderFix), nameof(Postfix)));
                Kit.Log?.Msg("Message contact cards are kept safe for every S1API character (set up by " + by + ").");
            }
            catch (Exception e) { Kit.Log?.Warning("Message contact card guard couldn't start: " + e.Message); }
        }

        private static void Postfix(NPC __instance)
        {
            // Exceptions are swallowed; only the first is logged, tracked by _warned.
            try
            {
                if (__instance == null || _s1npc == null) { return; }
                // S1NPC is read by reflection and cast to the game's NPC; any other type gives
                // null and nothing is guarded.
                var real = _s1npc.GetValue(__instance) as Il2CppScheduleOne.NPCs.NPC;
                var conv = real != null ? real.MSGConversation : null;
                if (conv != null) { Guard(conv); }
            }
            catch (Exception e) { if (!_warned) { _warned = true; Kit.Log?.Warning("Message contact card guard: " + e.Message); } }
        }
    }
}
