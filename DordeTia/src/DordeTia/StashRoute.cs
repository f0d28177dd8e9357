/*
 * Keeps this mod's supplier stash off a dead drop that another mod's supplier already uses. Hook
 * runs once. It resets state and calls Resolve on each load of the Main scene, and it patches
 * S1API's supplier coordinator so Resolve also runs before each supplier is readied, until one of
 * our own setups comes through. Resolve works on the map S1API keeps from supplier type to built
 * setup. It remembers each of our types' first stash GUID in Original and moves the stash only
 * while another entry holds that GUID. DevTestOnce fakes such a clash to check the move, then puts
 * everything back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using ElleFen;
using ZenroLix;
using UnityEngine;

namespace DordeTia
{
    // S1API reads each supplier's stash dead drop from its setup. If another mod's supplier
    // already uses the same dead drop as ours, point our supplier's stash at a free one instead.
    internal static class StashRoute
    {
        /// <summary>
        /// _hooked makes Hook a one-time call; _bound stops BeforeReady from re-running Resolve
        /// once our own supplier has been readied in the current scene.
        /// </summary>
        private static bool _hooked, _bound;

        public static void Hook(HarmonyLib.Harmony h)
        {
            if (_hooked) return;
            _hooked = true;
            try
            {
                MelonEvents.OnSceneWasLoaded.Subscribe((LemonAction<int, string>)((idx, name) =>
                {
                    // A new scene starts unbound and re-arms the dev test, so both the patch and
                    // DevTestOnce act again in it.
                    _bound = false;
                    _testAt = -1f;
                    _tested = false;
                    if (name == "Main") Resolve();
                }));
            }
            catch (Exception e)
            {
                // Without the scene hook, the stash is only checked through the EnsureReady patch
                // below.
                Kit.Log?.Warning(LabHost.Def?.Title + ": the supplier's stash won't move if another mod uses it (" + e.Message + ").");
            }

            try
            {
                // Check the stash each time S1API readies a supplier, until ours has been readied.
                var coordinator = typeof(S1API.Entities.NPC).Assembly
                    .GetType("S1API.Internal.Entities.SupplierRuntimeCoordinator");
                // Found by name through reflection; if the type or method is missing, nothing is
                // patched and only the scene hook remains.
                var ensureReady = coordinator?.GetMethod("EnsureReady", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (ensureReady != null)
                    h?.Patch(ensureReady, prefix: new HarmonyLib.HarmonyMethod(typeof(StashRoute), nameof(BeforeReady)));
            }
            catch (Exception e)
            {
                Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash as suppliers arrive (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Harmony prefix on EnsureReady, which receives the patched method's argument of the same
        /// name as config. Resolve runs first. The map is then scanned for this very object under a
        /// key type from our assembly, which means our supplier is being readied and later calls
        /// can stop. The empty catch keeps any error here from stopping EnsureReady.
        /// </summary>
        static void BeforeReady(object config)
        {
            if (_bound) return;
            try
            {
                Resolve();
                var configs = Configs();
                if (config == null || configs == null) return;
                foreach (DictionaryEntry kvp in configs)
                    if (kvp.Value == config && kvp.Key is Type t && t.Assembly == typeof(StashRoute).Assembly) { _bound = true; break; }
            }
            catch { }
        }

        /// <summary>
        /// S1API's private static map from supplier type to its built setup; null when the field is
        /// missing or isn't an IDictionary, which every caller treats as nothing to do.
        /// </summary>
        static IDictionary Configs() =>
            typeof(S1API.Entities.NPC).GetField("TypeToBuiltSupplierDefaults", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as IDictionary;

        /// <summary>
        /// Looked up on the runtime type, since setups are only known as object; null for a null
        /// config or a type without the property.
        /// </summary>
        static PropertyInfo StashProp(object config) =>
            config?.GetType().GetProperty("StashDeadDropGuid", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

        static bool _tested;
        static float _testAt = -1f;

        /// <summary>
        /// Only with dev keys on. The first call sets a deadline 30 seconds of unscaled time ahead
        /// and later calls wait for it. The test then runs once per scene, since the scene hook
        /// resets _tested and _testAt.
        /// </summary>
        public static void DevTestOnce()
        {
            if (_tested || !FortifyApi.DevKeys) return;
            if (_testAt < 0) _testAt = Time.unscaledTime + 30f;
            if (Time.unscaledTime < _testAt) return;
            _tested = true;
            string tag = LabHost.Def?.Title;
            var configs = Configs();
            // Only the first concrete LabSupplierNpc type found is tested.
            var ownType = typeof(StashRoute).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t));
            var ownConfig = configs != null && ownType != null && configs.Contains(ownType) ? configs[ownType] : null;
            var stash = StashProp(ownConfig);
            if (ownConfig == null || stash == null) { Kit.Log?.Msg($"Dev stash test ({tag}): no supplier setup to test."); return; }

            string before = stash.GetValue(ownConfig) as string;
            // Saved so the finally block can undo what the test's Resolve writes to them.
            string label = LabHost.Rerouted, keepMoved = _moved;
            // The clash uses the remembered original GUID, falling back to the current one when
            // Resolve hasn't recorded it yet.
            if (!Original.TryGetValue(ownType, out var realGuid) || string.IsNullOrEmpty(realGuid)) realGuid = before;
            var probeType = typeof(StashRouteProbe);
            try
            {
                object probe;
                // The probe must be the same setup type so StashProp finds the same property; if
                // no constructor can run, an uninitialized instance still takes the property
                // value.
                try { probe = Activator.CreateInstance(ownConfig.GetType(), true); }
                catch { probe = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(ownConfig.GetType()); }
                StashProp(probe).SetValue(probe, realGuid);
                configs[probeType] = probe;            // pretend another mod already sits at our spot
                Resolve();
                // Passing means Resolve moved our stash away from the probe's GUID, compared
                // case-insensitively like Resolve's own lookup.
                string after = stash.GetValue(ownConfig) as string;
                Kit.Log?.Msg($"Dev stash test ({tag}): " + (!string.Equals(after, realGuid, StringComparison.OrdinalIgnoreCase)
                    ? $"passed. With another mod's supplier at {DeadDrops.NameOf(realGuid)}, {LabHost.Def.Supplier.First}'s stash would move to {DeadDrops.NameOf(after)}."
                    : $"FAILED, with another supplier at {DeadDrops.NameOf(realGuid)} the stash didn't move."));
            }
            catch (Exception e) { Kit.Log?.Warning($"Dev stash test ({tag}): " + e.Message); }
            finally
            {
                // Each restore step has its own catch so one failure can't skip the rest; the
                // stash goes back to its value from before the test rather than being resolved
                // again.
                try { configs.Remove(probeType); } catch { }
                try { stash.SetValue(ownConfig, before); } catch { }
                LabHost.Rerouted = label;
                _moved = keepMoved;
                Kit.Log?.Msg($"Dev stash test ({tag}): put back; the stash stays {LabNpcs.StashWhere() ?? DeadDrops.NameOf(before)}.");
            }
        }

        /// <summary>
        /// Never instantiated; its Type only serves as a map key that no real supplier type equals.
        /// </summary>
        sealed class StashRouteProbe { }

        /// <summary>
        /// Each of our supplier types' stash GUID as first seen, so every Resolve starts from it
        /// and not from a GUID an earlier run moved to.
        /// </summary>
        static readonly Dictionary<Type, string> Original = new();
        /// <summary>
        /// Last dead drop a move was announced to, so repeat runs don't log the same move again.
        /// </summary>
        static string _moved;

        public static void Resolve()
        {
            try
            {
                var configs = Configs();
                if (configs == null) return;
                // Every concrete LabSupplierNpc type in this assembly; each is handled on its own
                // below.
                var ours = typeof(StashRoute).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t)).ToList();
                if (ours.Count == 0) return;

                foreach (var t in ours)
                {
                    object cfg = configs.Contains(t) ? configs[t] : null;
                    var stash = StashProp(cfg);
                    if (cfg == null || stash == null) continue;
                    // The GUID is recorded only the first time a type is seen; an empty GUID
                    // leaves nothing to protect, so the type is skipped.
                    if (!Original.TryGetValue(t, out var base2)) base2 = Original[t] = stash.GetValue(cfg) as string;
                    if (string.IsNullOrEmpty(base2)) continue;
                    stash.SetValue(cfg, base2);      // start from our own dead drop
                    // Cleared before the check so that, when a later run finds no clash, the stash
                    // is back at its own drop with no reroute shown.
                    LabHost.Rerouted = null;

                    // Which dead drops are other suppliers using, and who uses them?
                    var occupied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DictionaryEntry kvp in configs)
                    {
                        // Our own entry is skipped by reference to its key. The first type found
                        // for a GUID names it in the messages, and keys that aren't types show as
                        // another supplier.
                        if (kvp.Key == (object)t || kvp.Value == null) continue;
                        string g = StashProp(kvp.Value)?.GetValue(kvp.Value) as string;
                        if (!string.IsNullOrEmpty(g) && !occupied.ContainsKey(g))
                            occupied[g] = (kvp.Key as Type)?.Name ?? "another supplier";
                    }
                    if (!occupied.TryGetValue(base2, out string who)) continue;   // nobody else there: leave it

                    // FirstFree gets the taken GUIDs and our original one, and a null answer means
                    // no drop to move to. For example, if type X's setup also holds our original
                    // GUID, who becomes X and the stash takes whatever FirstFree returns.
                    string shelter = DeadDrops.FirstFree(occupied.Keys, base2);
                    if (shelter == null)
                    {
                        Kit.Log?.Warning($"{LabHost.Def.Title}: {DeadDrops.NameOf(base2)} is used by another mod's supplier ({who}) and there's no free dead drop to move to.");
                        continue;
                    }
                    stash.SetValue(cfg, shelter);
                    LabHost.Rerouted = shelter;
                    // Resolve runs on every Main scene load and before each supplier is readied,
                    // so the message is written only when the destination changes.
                    if (_moved != shelter)
                    {
                        _moved = shelter;
                        Kit.Log?.Msg($"{LabHost.Def.Title}: another mod's supplier ({who}) keeps its stash at {DeadDrops.NameOf(base2)}, so {LabHost.Def.Supplier.First}'s stash is at {DeadDrops.NameOf(shelter)} instead.");
                    }
                }
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash (" + e.Message + ")."); }
        }
    }
}
