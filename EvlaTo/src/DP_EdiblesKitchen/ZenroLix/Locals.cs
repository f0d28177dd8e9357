/*
 * Links the mod's customers to local NPCs so each one has enough connections among them. Keep runs
 * at most every 5 seconds. It refreshes the list of locals from LocalsCache at most once a minute,
 * or sooner when the list is empty or its first entry is null, and then calls Link for each
 * customer. Link counts the customer's existing links to locals and adds the nearest ones until
 * there are two. It also makes sure one of them is already unlocked, and writes each connection on
 * both sides. With dev keys on, new links are logged.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using DP_EdiblesKitchen.ElleFen;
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
using Schedule2;
using UnityEngine;

namespace DP_EdiblesKitchen.ZenroLix
{
    /// <summary>
    /// Connects the mod's own customers to local people, preferring those in the same
    /// region and closest to them, so that each has enough connections and at least one
    /// of them is already known to the player.
    /// </summary>
    internal static class Locals
    {
        /// <summary>
        /// Target number of connections to locals for each customer.
        /// </summary>
        const int Nearest = 2;

        /// <summary>
        /// Starts far in the past, so the first Keep call always refreshes the list.
        /// </summary>
        static float _localsAt = -100f;
        static float _next;
        static bool _warned;
        static readonly List<NPC> _locals = new List<NPC>();
        /// <summary>
        /// Keyed by native pointer, for fast membership checks in Link.
        /// </summary>
        static readonly HashSet<IntPtr> _localSet = new HashSet<IntPtr>();
        static readonly HashSet<IntPtr> _reported = new HashSet<IntPtr>();

        /// <summary>
        /// Clears the lists and zeroes _next, so the next Keep call rebuilds the locals at once.
        /// </summary>
        public static void Reset()
        {
            _locals.Clear();
            _localSet.Clear();
            _reported.Clear();
            _localsAt = -100f;
            _next = 0f;
        }

        /// <param name="ours">The mod's own customers.</param>
        public static void Keep(IList<NPC> ours, string title)
        {
            // For example, a run at t=12.3 blocks further runs until t=17.3. _next is set before
            // the work, so a run that throws still waits 5 seconds.
            if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f;
            try
            {
                // The first entry being null also triggers a rebuild.
                if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f)
                    FindLocals();
                if (_locals.Count == 0) return;
                foreach (NPC n in ours) if (n != null) Link(n, title);
            }
            catch (Exception e) { if (!_warned) { _warned = true; Kit.Log?.Warning(title + ": linking customers to the locals (" + e.Message + ")."); } }
        }

        // The list of locals is built once and reused for a minute.
        static void FindLocals()
        {
            _localsAt = Time.unscaledTime;
            _locals.Clear();
            _localSet.Clear();
            LocalsCache.Fill(_locals, _localSet);
        }

        /// <summary>
        /// Matches by native pointer, so two wrappers for the same object count as one. n must not
        /// be null.
        /// </summary>
        static bool Has(Il2CppSystem.Collections.Generic.List<NPC> list, NPC n)
        {
            for (int i = 0; i < list.Count; i++)
            {
                NPC x = list[i];
                if (x != null && x.Pointer == n.Pointer) return true;
            }
            return false;
        }

        // Both halves, so the connection holds from either side.
        static void Join(NPC me, NPC local)
        {
            // Assumes me.RelationData is not null; a local with no RelationData gets only the
            // one-sided link.
            Il2CppSystem.Collections.Generic.List<NPC> mine = me.RelationData.Connections;
            if (!Has(mine, local)) mine.Add(local);
            var his = local.RelationData?.Connections;
            if (his != null && !Has(his, me)) his.Add(me);
        }

        static void Link(NPC me, string title)
        {
            NPCRelationData rel = me.RelationData;
            Il2CppSystem.Collections.Generic.List<NPC> have = rel?.Connections;
            if (have == null) return;

            // Only connections that are in _localSet count; friend is set when any of them is
            // unlocked.
            int n = 0; bool friend = false;
            for (int i = 0; i < have.Count; i++)
            {
                NPC x = have[i];
                if (x == null || !_localSet.Contains(x.Pointer)) continue;
                n++;
                if (x.RelationData != null && x.RelationData.Unlocked) friend = true;
            }
            // For example, one unlocked local gives n=1, which is below 2, so linking goes on.
            if (n >= Nearest && (friend || rel.Unlocked)) return;

            Vector3 at = me.transform.position;
            EMapRegion region = me.Region;
            var near = new List<NPC>();
            // Locals in the same region come first; if there are none, every local is a candidate.
            // The candidates are sorted nearest first by squared distance.
            foreach (NPC x in _locals) if (x != null && x.Region == region) near.Add(x);
            if (near.Count == 0) near.AddRange(_locals);
            near.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));

            var added = new List<string>();
            foreach (NPC p in near)
            {
                // Stops once n reaches Nearest; for example, starting at n=0, the two nearest new
                // locals are joined.
                if (n >= Nearest) break;
                if (Has(have, p)) continue;
                Join(me, p); n++;
                if (p.RelationData.Unlocked) friend = true;
                added.Add(p.FirstName);
            }
            // If none of the connections is known to the player yet, add one who is.
            if (!friend && !rel.Unlocked)
                foreach (NPC p in near)
                    if (p.RelationData.Unlocked && !Has(have, p)) { Join(me, p); added.Add(p.FirstName + " (you know them)"); break; }

            if (added.Count > 0 && FortifyApi.DevKeys)
            {
                // The sample state is reported once per customer.
                string s = "";
                // HashSet.Add returns false for a customer already reported, so later log lines
                // carry only the names.
                if (_reported.Add(me.Pointer))
                {
                    try
                    {
                        Customer c = me.GetComponent<Customer>();
                        string why = null;
                        bool offerable = c != null && c.SampleOptionValid(ref why);
                        // Already unlocked takes precedence; otherwise the sample check decides,
                        // and its reason is included in the message.
                        s = rel.Unlocked ? " Already a customer."
                          : offerable   ? " A sample can be offered now."
                          :               " No sample yet: " + why + ".";
                    }
                    catch (Exception e) { s = " (sample check: " + e.Message + ")"; }
                }
                Kit.Log?.Msg($"{title}: {me.FirstName} knows {string.Join(", ", added)}.{s}");
            }
        }
    }
}
