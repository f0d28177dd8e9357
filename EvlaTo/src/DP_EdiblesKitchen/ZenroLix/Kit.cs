/*
 * Static settings and hook tables shared by this mod's copy of the placement code. Host.Init
 * overwrites Log, Prefix, Title and ModelResourcePrefix, so the defaults here apply only before
 * Init runs. Other code registers per-item behavior in the Use and CustomPlace tables, and both
 * look up their string keys without regard to case. Created and Removed events go out through
 * RaiseCreated and RaiseRemoved, which log handler errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Property.Utilities.Power;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.PlayerScripts.Map;
using Il2CppScheduleOne.PlayerScripts.Movement;
using Il2CppScheduleOne.PlayerTasks.Approaches;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.OverheadQuestIndicator;
using Object = UnityEngine.Object;
using UnityEngine;

namespace DP_EdiblesKitchen.ZenroLix
{
    /// <summary>
    /// Placeable-item kit, set up per mod through its Prefix, Stores and hooks.
    /// </summary>
    internal static class Kit
    {
        public static MelonLoader.MelonLogger.Instance Log;
        /// <summary>
        /// Replaced by the prefix passed to Host.Init.
        /// </summary>
        public static string Prefix = "wk_";
        public static string ModelResourcePrefix = "ZenroLix.models.";
        public static string Title = "EldeLio";
        public static string SaveKey = "Items";
        public static string[] Stores = { "Dan's Hardware", "Handy Hank's Hardware" };
        /// <summary>
        /// Returns 1 by default, which leaves prices unchanged.
        /// </summary>
        public static Func<float> PriceMultiplier = () => 1f;
        public static KeyCode RotateKey  = KeyCode.R;
        public static KeyCode DevGiveKey = KeyCode.U;
        /// <summary>
        /// Returns false by default.
        /// </summary>
        public static Func<bool> Busy = () => false;
        /// <summary>
        /// Keys match without regard to case, so "Stove" and "stove" are the same entry.
        /// </summary>
        public static readonly Dictionary<string, UseHandler> Use =
            new Dictionary<string, UseHandler>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Returns a bool and hands back a hint string through an out parameter.
        /// </summary>
        public delegate bool Placer(ItemSpec spec, Camera cam, Player player, out string hint);
        public static readonly Dictionary<string, Placer> CustomPlace =
            new Dictionary<string, Placer>(StringComparer.OrdinalIgnoreCase);
        public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

        /// <summary>A placed item was created.</summary>
        public static event Action<Placement.Placed> Created;

        /// <summary>A placed item was taken away.</summary>
        public static event Action<Placement.Placed> Removed;

        internal static void RaiseCreated(Placement.Placed p)
        {
            // If one handler throws, any handlers after it do not run; the error is logged with
            // the item's name, which is empty when p or its Spec is null.
            try { Created?.Invoke(p); }
            catch (Exception e) { Log?.Warning((p != null ? p.Spec?.Name : null) + ": " + e.Message); }
        }

        internal static void RaiseRemoved(Placement.Placed p)
        {
            try { Removed?.Invoke(p); }
            catch (Exception e) { Log?.Warning((p != null ? p.Spec?.Name : null) + ": " + e.Message); }
        }

        /// <summary>
        /// Null by default.
        /// </summary>
        public static Func<Placement.Placed, bool> CanPickUp;

        public static Action<Placement.Placed> Reparse;
    }
}
