/*
 * Plain data describing one placeable item: its id, name, price and kind, factories for its model
 * and icon, the stores it goes to, and how it rotates and fits. It has no behavior of its own.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Property.Utilities.Power;
using Il2CppScheduleOne.Quests;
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
    internal sealed class ItemSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public float Price;
        /// <summary>
        /// The PlaceKind value stored for this item.
        /// </summary>
        public PlaceKind Kind;

        /// <summary>The model a placed copy is built from.</summary>
        public Func<GameObject> BuildModel;
        /// <summary>
        /// A factory separate from BuildModel; each is a delegate called elsewhere, not a stored
        /// object.
        /// </summary>
        public Func<GameObject> IconModel;
        /// <summary>
        /// Defaults to 10; RotateStep defaults to 90 and IconColor to gray.
        /// </summary>
        public int StackLimit = 10;

        /// <summary>The stores the item is added to. If one is missing the item is
        /// simply not sold there; nothing breaks.</summary>
        public string[] Stores;
        public bool NotSold;
        public bool SoldWithFyb;

        /// <summary>How far things of this kind turn on each key press.</summary>
        public float RotateStep = 90;

        public float FitLift;
        /// <summary>
        /// Nullable; null means no bounds were given.
        /// </summary>
        public Bounds? FitBounds;

        public Color IconColor = Color.gray;

        /// <summary>
        /// Has no initializer, so it starts null.
        /// </summary>
        public GameObject Template;
    }
}
