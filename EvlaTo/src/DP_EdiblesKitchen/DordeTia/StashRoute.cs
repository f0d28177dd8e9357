using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using DP_EdiblesKitchen.ZenroLix;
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

namespace DP_EdiblesKitchen.DordeTia
{
    // ---- reroute the supplier's stash around a conflicting second mod ---------
    // When another mod's supplier keeps its stash at the same dead drop as ours, our supplier's
    // configuration is pointed at a free dead drop instead. ---

    static class StashRoute
    {
        /// <summary>
        /// _hooked keeps Hook to a single run. _bound turns true once one of our own supplier
        /// configs has passed through EnsureReady, and every scene load clears it again.
        /// </summary>
        static bool _hooked, _bound;
        /// <summary>
        /// The last dead drop the stash was moved to. The move is logged only when this value
        /// changes.
        /// </summary>
        static string _moved;
        /// <summary>
        /// A _testAt of -1 means the dev test isn't scheduled yet. _tested limits it to one run per
        /// scene load.
        /// </summary>
        static bool _tested; static float _testAt = -1f;

        public static void Hook(HarmonyLib.Harmony h)
        {
            if (_hooked) return; _hooked = true;
            // Every scene load resets the binding and the dev-test schedule, but only the "Main"
            // scene resolves.
            try { MelonEvents.OnSceneWasLoaded.Subscribe((int idx, string name) => { _bound = false; _testAt = -1f; _tested = false; if (name == "Main") Resolve(); }); }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def?.Title}: the supplier's stash won't move if another mod uses it ({e.Message})."); }
            try
            {
                // Patching the static EnsureReady gives us the configuration as an argument,
                // before the supplier is set up with it.
                var ready = typeof(S1API.Entities.NPC).Assembly.GetType("S1API.Internal.Entities.SupplierRuntimeCoordinator")?.GetMethod("EnsureReady", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // If S1API lacks this type or method, nothing is patched and only the scene-load
                // Resolve runs.
                if (ready != null) h?.Patch(ready, prefix: new HarmonyLib.HarmonyMethod(typeof(StashRoute), nameof(BeforeReady)));
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def?.Title}: checking the supplier's stash as suppliers arrive ({e.Message})."); }
        }

        // A supplier can be created after the Resolve() at level load. Re-resolve right before
        // EnsureReady hands the config off, until one of our own suppliers' configs has passed through.
        static void BeforeReady(object config)
        {
            // Once bound, later suppliers' EnsureReady calls skip the reflection work.
            if (_bound) return;
            try
            {
                Resolve();
                var d = Configs();
                if (config == null || d == null) return;
                // Matched by reference against the stored defaults, and only for a key type from
                // this assembly. Another mod's supplier arriving first doesn't stop the
                // re-resolving.
                foreach (System.Collections.DictionaryEntry kv in d)
                    if (ReferenceEquals(kv.Value, config) && kv.Key is Type t && t.Assembly == typeof(StashRoute).Assembly) { _bound = true; break; }
            } catch { }
        }

        /// <summary>
        /// Null when the field is absent or isn't a dictionary; every caller then does nothing.
        /// </summary>
        static System.Collections.IDictionary Configs()
            => typeof(S1API.Entities.NPC).GetField("TypeToBuiltSupplierDefaults", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as System.Collections.IDictionary;

        // The defaults are type-erased (S1API NPC.TypeToBuiltSupplierDefaults), so StashDeadDropGuid is
        // looked up on each configuration's runtime type.
        static System.Reflection.PropertyInfo StashProp(object config)
            => config?.GetType().GetProperty("StashDeadDropGuid",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// The stash guid each of our supplier types had before any reroute. Resolve always
        /// restarts from it, so repeated calls test the original spot, not a previously moved one.
        /// </summary>
        static readonly Dictionary<Type, string> Original = new Dictionary<Type, string>();

        /// <summary>With FORTIFY_DEV_KEYS, ~30 seconds in, run the moving path once, report the
        /// result in the log, and put everything back. No-op when the keys are off.</summary>
        public static void DevTestOnce()
        {
            if (_tested || !DP_EdiblesKitchen.ElleFen.FortifyApi.DevKeys) return;
            // The first call only schedules the test 30 seconds ahead on unscaled time, so pausing
            // or time scale don't shift it.
            if (_testAt < 0f) { _testAt = Time.unscaledTime + 30f; return; }
            if (Time.unscaledTime < _testAt) return;
            _tested = true;

            string title = LabHost.Def?.Title;
            var b = Configs();
            var ours = typeof(StashRoute).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t));
            var cfgValue = b != null && ours != null && b.Contains(ours) ? b[ours] : null;
            var prop = StashProp(cfgValue);
            if (cfgValue == null || prop == null) { Kit.Log?.Msg($"Dev stash test ({title}): no supplier setup to test."); return; }

            string realGuid = prop.GetValue(cfgValue) as string;
            string holder = LabHost.Rerouted, moved = _moved;
            // The route may already have rewritten the config before this runs, so the
            // "conflicting" guid has to come from the saved original, not the dictionary.
            if (!Original.TryGetValue(ours, out var conflict) || string.IsNullOrEmpty(conflict))
                conflict = realGuid;

            // A stand-in for a second mod's supplier config, registered under a probe type and
            // holding the conflicting guid.
            var masked = typeof(StashRouteProbe);
            try
            {
                object proxy;
                // A configuration type without a parameterless constructor falls back to an
                // uninitialized instance. Only its stash guid is ever used.
                try { proxy = Activator.CreateInstance(cfgValue.GetType(), nonPublic: true); }
                catch { proxy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(cfgValue.GetType()); }
                StashProp(proxy).SetValue(proxy, conflict);
                // The probe key is a private type, so it can't overwrite a real supplier's entry.
                b[masked] = proxy;
                Resolve();

                string now = prop.GetValue(cfgValue) as string;
                if (!string.Equals(now, conflict, StringComparison.OrdinalIgnoreCase))
                    Kit.Log?.Msg($"Dev stash test ({title}): passed. With another mod's supplier at {DeadDrops.NameOf(conflict)}, {LabHost.Def.Supplier.First}'s stash would move to {DeadDrops.NameOf(now)}.");
                else
                    Kit.Log?.Msg($"Dev stash test ({title}): FAILED, with another supplier at {DeadDrops.NameOf(conflict)} the stash didn't move.");
            }
            catch (Exception e) { Kit.Log?.Warning($"Dev stash test ({title}): {e.Message}"); }
            finally
            {
                // Each restore step is guarded separately, so one failure doesn't skip the rest.
                // Rerouted and _moved return to the values saved before the test.
                try { b.Remove(masked); } catch { }
                try { prop.SetValue(cfgValue, realGuid); } catch { }
                LabHost.Rerouted = holder; _moved = moved;
                // Report where the stash is once everything has been put back.
                Kit.Log?.Msg($"Dev stash test ({title}): put back; the stash stays {LabNpcs.StashWhere() ?? DeadDrops.NameOf(realGuid)}.");
            }
        }

        sealed class StashRouteProbe { }

        /// <summary>Re-check where this supplier's stash is. Idempotent; safe to call again later
        /// (e.g. after another supplier is added).</summary>
        public static void Resolve()
        {
            try
            {
                var b = Configs();
                if (b == null) return;
                // Every concrete supplier type in this assembly.
                var ours = typeof(StashRoute).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t)).ToList();
                if (ours.Count == 0) return;

                foreach (var type in ours)
                {
                    var cfgValue = b.Contains(type) ? b[type] : null;
                    var prop = StashProp(cfgValue);
                    if (cfgValue == null || prop == null) continue;

                    // Recorded on first sight only. An empty guid means this type has no stash,
                    // and it is left alone.
                    if (!Original.TryGetValue(type, out var guid)) guid = Original[type] = prop.GetValue(cfgValue) as string;   // the base value
                    if (string.IsNullOrEmpty(guid)) continue;

                    // Start again from the original spot.
                    prop.SetValue(cfgValue, guid);
                    // Rerouted stays null unless this pass moves the stash.
                    LabHost.Rerouted = null;

                    // The stash only needs a move if another supplier has the same spot.
                    var other = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Other suppliers' stash guids, compared case-insensitively. When two share a
                    // guid, the first one's type name is reported.
                    foreach (System.Collections.DictionaryEntry kv in b)
                        if (!ReferenceEquals(kv.Key, type) && kv.Value != null)
                        {
                            var g = StashProp(kv.Value)?.GetValue(kv.Value) as string;
                            if (!string.IsNullOrEmpty(g) && !other.ContainsKey(g)) other[g] = (kv.Key as Type)?.Name ?? "another supplier";
                        }
                    if (!other.TryGetValue(guid, out var holder)) continue;

                    // With no free dead drop, the config stays at the conflicting spot and only a
                    // warning is logged.
                    var free = DeadDrops.FirstFree(other.Keys, guid);
                    if (free == null) Kit.Log?.Warning($"{LabHost.Def.Title}: {DeadDrops.NameOf(guid)} is used by another mod's supplier ({holder}) and there's no free dead drop to move to.");
                    else
                    {
                        prop.SetValue(cfgValue, free);
                        LabHost.Rerouted = free;
                        // Resolve runs on each scene load and each supplier arrival; the message
                        // appears only when the destination changes.
                        if (_moved != free) { _moved = free; Kit.Log?.Msg($"{LabHost.Def.Title}: another mod's supplier ({holder}) keeps its stash at {DeadDrops.NameOf(guid)}, so {LabHost.Def.Supplier.First}'s stash is at {DeadDrops.NameOf(free)} instead."); }
                    }
                }
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def?.Title}: checking the supplier's stash ({e.Message})."); }
        }
    }
}
