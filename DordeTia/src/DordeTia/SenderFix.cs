/*
 * Hooks a postfix onto S1API's NPC messaging-icon refresh and, after each refresh, reads the game
 * conversation's sender contact through raw IL2CPP field handles. Init resolves the refresh
 * method, the S1NPC reflection field and four native field handles, and installs the patch only
 * once all of them are found. Postfix and Guard rely on those static handles having been set by
 * Init. Guard puts back any of name, id or icon that the refresh left as a zero pointer, using the
 * values last stored for that conversation pointer, and then records the current values.
 */
using System;
using System.Reflection;
using ZenroLix;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;

namespace DordeTia
{
    // After S1API refreshes a character's messaging icons (NPC.RefreshMessagingIcons),
    // the character's conversation is handed to Guard so its contact card stays intact.
    // The conversation and contact fields are looked up once when the hook is set up.
    internal static partial class SenderFix
    {
        private const string HarmonyId = "EldeLio.SenderFix";
        private static IntPtr _fSender, _fName, _fId, _fIcon;
        private static FieldInfo _s1npc;
        private static bool _checked, _ok, _warned;
        public static void Init(string by)
        {
            try
            {
                // Returns early when this Harmony id already owns patches, so a second Init call
                // doesn't add a duplicate postfix.
                if (Harmony.HasAnyPatches(HarmonyId)) return;
                var refresh = AccessTools.Method(typeof(S1API.Entities.NPC), "RefreshMessagingIcons");
                _s1npc = AccessTools.Field(typeof(S1API.Entities.NPC), "S1NPC");
                var convoT = Il2CppClassPointerStore<MSGConversation>.NativeClassPtr;
                var contactT = Il2CppClassPointerStore<MessageContactInfo>.NativeClassPtr;
                // A missing method, field or class pointer stops setup before any patch exists, so
                // Postfix never runs with unresolved handles.
                if (refresh == null || _s1npc == null || convoT == IntPtr.Zero || contactT == IntPtr.Zero) return;
                _fSender = IL2CPP.GetIl2CppField(convoT, "_sender");
                _fName = IL2CPP.GetIl2CppField(contactT, "_name");
                _fId = IL2CPP.GetIl2CppField(contactT, "_npcId");
                _fIcon = IL2CPP.GetIl2CppField(contactT, "_icon");
                // A zero handle means the field name wasn't found on the IL2CPP class; no patch is
                // installed then.
                if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) return;
                new Harmony(HarmonyId).Patch(refresh, postfix: new HarmonyMethod(typeof(SenderFix), nameof(Postfix)));
                Kit.Log?.Msg("Message contact cards are kept safe for every S1API character (set up by " + by + ").");
            }
            catch (Exception e) { Kit.Log?.Warning("Message contact card guard couldn't start: " + e.Message); }
        }
        /// <summary>
        /// The contact card last seen whole for each conversation. A refresh that leaves the
        /// card's name, id or icon empty gets them back from it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<IntPtr, (IntPtr name, IntPtr id, IntPtr icon)> Cards = new();

        private static unsafe void Guard(MSGConversation convo)
        {
            IntPtr contact = IntPtr.Zero;
            // Copies the _sender field's raw object pointer into contact; a conversation with no
            // sender is left untouched.
            IL2CPP.il2cpp_field_get_value(convo.Pointer, _fSender, &contact);
            if (contact == IntPtr.Zero) return;
            IntPtr name = IntPtr.Zero, id = IntPtr.Zero, icon = IntPtr.Zero;
            IL2CPP.il2cpp_field_get_value(contact, _fName, &name);
            IL2CPP.il2cpp_field_get_value(contact, _fId, &id);
            IL2CPP.il2cpp_field_get_value(contact, _fIcon, &icon);
            // The first time a conversation is seen nothing is stored, so its values are only
            // recorded.
            if (Cards.TryGetValue(convo.Pointer, out var kept))
            {
                // A field is written back only when it is zero now and was non-zero before. For
                // example, name 0 and kept.name p gives name p, written into the contact.
                if (name == IntPtr.Zero && kept.name != IntPtr.Zero) { name = kept.name; IL2CPP.il2cpp_field_set_value(contact, _fName, (void*)name); }
                if (id == IntPtr.Zero && kept.id != IntPtr.Zero) { id = kept.id; IL2CPP.il2cpp_field_set_value(contact, _fId, (void*)id); }
                if (icon == IntPtr.Zero && kept.icon != IntPtr.Zero) { icon = kept.icon; IL2CPP.il2cpp_field_set_value(contact, _fIcon, (void*)icon); }
            }
            // Stored after restoring, keyed by the native conversation pointer, so a later refresh
            // falls back on these values.
            Cards[convo.Pointer] = (name, id, icon);
        }

        private static void Postfix(S1API.Entities.NPC __instance)
        {
            // Exceptions are swallowed so the game's own refresh carries on; only the first one is
            // logged, through _warned.
            try
            {
                if (__instance == null || _s1npc == null) return;
                // Reflection reads the game NPC behind the S1API wrapper; `as` yields null when
                // the value isn't an NPC.
                var npc = _s1npc.GetValue(__instance) as NPC;
                var convo = npc != null ? npc.MSGConversation : null;
                if (convo != null) Guard(convo);
            }
            catch (Exception e) { if (!_warned) { _warned = true; Kit.Log?.Warning("Message contact card guard: " + e.Message); } }
        }
    }
}
