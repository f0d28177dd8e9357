/*
 * Hooks RefreshMessagingIcons on the S1API NPC type so that, after it runs, the wrapped game NPC's
 * conversation is handed to Guard. Init does nothing once a patch under its Harmony id exists. It
 * patches only when the S1NPC field and all four native field handles of MSGConversation and
 * MessageContactInfo resolve.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using S1API.Entities;

namespace DP_LsdLab.DordeTia
{
    // Message contact cards of S1API characters: after the game refreshes an S1API
    // character's messaging icons, that character's conversation is checked by Guard,
    // which works on the conversation's sender and contact info fields.
    internal static partial class SenderFix
    {
        /// <summary>
        /// Native IL2CPP field handles for the sender and for the contact's name, id and icon. A
        /// zero handle means the lookup failed, and Init then leaves the hook off.
        /// </summary>
        private static IntPtr _fSender, _fName, _fId, _fIcon;
        private static FieldInfo _s1npc;
        private static bool _checked, _ok, _warned;
        private const string HarmonyId = "EldeLio.SenderFix";

        public static void Init(string by)
        {
            try
            {
                if (Harmony.HasAnyPatches(HarmonyId)) return;
                var t = typeof(NPC);
                var m = AccessTools.Method(t, "RefreshMessagingIcons");
                _s1npc = AccessTools.Field(t, "S1NPC");
                var cls = Il2CppClassPointerStore<Il2CppScheduleOne.Messaging.MSGConversation>.NativeClassPtr;
                var cOne = Il2CppClassPointerStore<Il2CppScheduleOne.Messaging.MessageContactInfo>.NativeClassPtr;
                // Any missing method, field or class pointer makes Init return quietly, without a
                // log line.
                if (m == null || _s1npc == null || cls == IntPtr.Zero || cOne == IntPtr.Zero) return;
                _fSender = Il2CppInterop.Runtime.IL2CPP.GetIl2CppField(cls, "_sender");
                _fName = Il2CppInterop.Runtime.IL2CPP.GetIl2CppField(cOne, "_name");
                _fId = Il2CppInterop.Runtime.IL2CPP.GetIl2CppField(cOne, "_npcId");
                _fIcon = Il2CppInterop.Runtime.IL2CPP.GetIl2CppField(cOne, "_icon");
                if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) return;
                new Harmony(HarmonyId).Patch(m,
                    postfix: new HarmonyMethod(typeof(SenderFix), nameof(Postfix)));
                ZenroLix.Kit.Log?.Msg("Message contact cards are kept safe for every S1API character (set up by " + by + ").");
            }
            catch (Exception ex)
            {
                ZenroLix.Kit.Log?.Warning("Message contact card guard couldn't start: " + ex.Message);
            }
        }

        private static void Postfix(NPC __instance)
        {
            try
            {
                if (__instance == null || _s1npc == null) return;
                // S1NPC holds the game-side NPC. A value of another type becomes null through the
                // as cast and is skipped.
                var npc = _s1npc.GetValue(__instance) as Il2CppScheduleOne.NPCs.NPC;
                var conv = npc != null ? npc.MSGConversation : null;
                if (conv != null) Guard(conv);
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, since this runs on every icon refresh.
                if (!_warned) { _warned = true; ZenroLix.Kit.Log?.Warning("Message contact card guard: " + ex.Message); }
            }
        }
    }
}
