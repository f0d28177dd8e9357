/*
 * Adds a Harmony postfix to S1API's NPC.RefreshMessagingIcons; the postfix passes the game NPC's
 * conversation to Guard. Init patches at most once per Harmony id. It looks up the private S1NPC
 * field through reflection and the native IL2CPP fields for the conversation's sender and the
 * contact's name, NPC id and icon. It patches only when the method, the reflected field, both
 * class pointers and all four field handles are found, and otherwise returns quietly.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Messaging;
using DP_VapeLab.ZenroLix;

namespace DP_VapeLab.DordeTia
{
    // Hooks S1API's NPC.RefreshMessagingIcons so the conversation of every S1API character goes through
    // Guard afterwards; the native field handles it needs are looked up once here.
    internal static partial class SenderFix
    {
        /// <summary>
        /// Also serves as the once-only check, since HasAnyPatches reports whether anything is
        /// patched under this id.
        /// </summary>
        const string HarmonyId = "EldeLio.SenderFix";
        /// <summary>
        /// Raw IL2CPP field handles, held in static fields so they are looked up only once.
        /// </summary>
        static IntPtr _fSender;
        static IntPtr _fName;
        static IntPtr _fId;
        static IntPtr _fIcon;
        /// <summary>
        /// S1API's private field that holds the wrapped game NPC.
        /// </summary>
        static FieldInfo _s1npc;
        static bool _checked;
        static bool _ok;
        /// <summary>
        /// Only the first Postfix error is logged, since refreshes can repeat often.
        /// </summary>
        static bool _warned;

        public static void Init(string by)
        {
            try
            {
                if (Harmony.HasAnyPatches(HarmonyId)) return;
                var target = AccessTools.Method(typeof(S1API.Entities.NPC), "RefreshMessagingIcons");
                _s1npc = AccessTools.Field(typeof(S1API.Entities.NPC), "S1NPC");
                IntPtr conv = Il2CppClassPointerStore<MSGConversation>.NativeClassPtr;
                IntPtr contact = Il2CppClassPointerStore<MessageContactInfo>.NativeClassPtr;
                // A missing piece ends Init without patching or logging.
                if (target == null || _s1npc == null || conv == IntPtr.Zero || contact == IntPtr.Zero) return;
                _fSender = IL2CPP.GetIl2CppField(conv, "_sender");
                _fName = IL2CPP.GetIl2CppField(contact, "_name");
                _fId = IL2CPP.GetIl2CppField(contact, "_npcId");
                _fIcon = IL2CPP.GetIl2CppField(contact, "_icon");
                if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) return;
                new Harmony(HarmonyId).Patch(target, postfix: new HarmonyMethod(typeof(SenderFix), "Postfix"));
                Kit.Log?.Msg("Message contact cards are kept safe for every S1API character (set up by " + by + ").");
            }
            catch (Exception e) { Kit.Log?.Warning("Message contact card guard couldn't start: " + e.Message); }
        }

        static void Postfix(S1API.Entities.NPC __instance)
        {
            try
            {
                // Casting to object makes this a plain reference check that skips any overloaded
                // ==.
                if ((object)__instance == null || _s1npc == null) return;
                // "as" gives null if the field holds anything else, and then Guard is not called.
                var npc = _s1npc.GetValue(__instance) as Il2CppScheduleOne.NPCs.NPC;
                var conv = npc != null ? npc.MSGConversation : null;
                if (conv != null) Guard(conv);
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Kit.Log?.Warning("Message contact card guard: " + e.Message); }
            }
        }
    }
}
