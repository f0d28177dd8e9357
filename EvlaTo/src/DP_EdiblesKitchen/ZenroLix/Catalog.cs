/*
 * Keeps every registered item both in an ordered list and in a case-insensitive id index, which
 * Add fills together. Get reads only the index. BuildTemplates walks the list and builds each
 * missing template model, one item at a time, so one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Configuration;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.VoiceOver;
using MelonLoader;
using S1API.Entities;
using S1API.HarmonyPatches;
using S1API.Internal.SaveInfo;
using S1API.Lifecycle;
using S1API.Phone.NPCMessaging;
using S1API;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SlDelivery = Il2CppScheduleOne.Delivery;
using SlQuality = Il2CppScheduleOne.ItemFramework.EQuality;
using SlStorable = Il2CppScheduleOne.ObjectScripts.Storable;
using static DP_EdiblesKitchen.ZenroLix.Core;

namespace DP_EdiblesKitchen.ZenroLix
{
    /// <summary>
    /// The catalogue: one place to look an item up by its string id.
    /// </summary>
    internal static class Catalog
    {
        /// <summary>
        /// Registration order is kept, and an item added twice appears twice here.
        /// </summary>
        public static readonly List<ItemSpec> Items = new List<ItemSpec>();
        /// <summary>
        /// Ids are compared ignoring case, so "Cake" and "cake" are one key; a later Add with the
        /// same id replaces the earlier entry here but not in Items.
        /// </summary>
        static readonly Dictionary<string, ItemSpec> ById = new Dictionary<string, ItemSpec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The item goes into Items before it is indexed, so if indexing throws (for example on a
        /// null Id) the item stays in the list anyway.
        /// </summary>
        public static void Add(ItemSpec s) { Items.Add(s); ById[s.Id] = s; }

        /// <summary>
        /// Null or empty ids return null straight away instead of reaching the dictionary; unknown
        /// ids also return null.
        /// </summary>
        public static ItemSpec Get(string id)
            => string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out var s) ? null : s;

        /// <summary>Builds the template model of every item that has a model builder but no template yet.
        /// </summary>
        public static void BuildTemplates()
        {
            foreach (var i in Items)
            {
                // Items that already have a template are skipped, so calling this again only
                // builds ones added since, or ones that failed before.
                if (i.Template != null || i.BuildModel == null) continue;
                try
                {
                    // If BuildModel throws, Template stays null and the next call tries that item
                    // again.
                    i.Template = i.BuildModel();
                    // A template with no parent is parked under the shared model root.
                    if (i.Template != null && i.Template.transform.parent == null) i.Template.transform.SetParent(Models.Root, false);
                }
                catch (Exception e) { Kit.Log?.Error($"Couldn't build the {i.Name} model: {e.Message}"); }
            }
        }
    }
}
