/*
 * Keeps this lab's supplier stash off a dead drop that another supplier config in S1API's
 * built-defaults table already holds. Hook subscribes to scene loads, which reset the per-scene
 * flags and run Resolve on the "Main" scene. It also patches S1API's EnsureReady with a prefix
 * that reruns Resolve as configs arrive, until this assembly's own config has passed through.
 * Resolve resets each lab supplier config to its first-seen dead drop, collects the drops held by
 * other configs, and on a clash writes a replacement and records it in LabHost.Rerouted.
 * DevTestOnce inserts a probe config to exercise Resolve, then restores the table, the route and
 * the logged state. All access to S1API is by reflection on member names, so a missing member
 * makes a step return or skip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DP_PreRollShop.ZenroLix;
using HarmonyLib;
using MelonLoader;
using S1API.Entities;
using UnityEngine;

namespace DP_PreRollShop.DordeTia
{
    /// <summary>
    /// S1API gives each supplier a stash at a dead drop. If another mod's supplier config already holds the dead drop
    /// this lab's supplier would use, the stash moves to the first free dead drop instead; otherwise it stays where
    /// the config put it.
    /// </summary>
    internal static class StashRoute
    {
        /// <summary>
        /// The first StashDeadDropGuid seen for each supplier type, captured before any rewrite.
        /// Resolve resets the config to it on every run, so a route chosen earlier is undone once
        /// the clash goes away. It is never cleared, so it survives scene changes.
        /// </summary>
        private static readonly Dictionary<Type, string> Original = new Dictionary<Type, string>();
        /// <summary>
        /// _hooked makes Hook run once. _bound stops BeforeReady from calling Resolve after this
        /// assembly's config has been seen, and each scene load clears it.
        /// </summary>
        private static bool _hooked, _bound;
        /// <summary>
        /// The dead drop last reported in the log, so that repeated Resolve runs which land on the
        /// same pick log it only once.
        /// </summary>
        private static string _moved;

        /// <summary>Hook the scene load and patch the entry where S1API itself adopts suppliers from config, and nothing else of theirs.</summary>
        public static void Hook(Harmony h)
        {
            // Guards against subscribing and patching twice when Hook is called again.
            if (_hooked) return;
            _hooked = true;
            try
            {
                // The handler also resets the dev test timer and flag, so DevTestOnce can fire
                // once in each scene. Only a scene named "Main" triggers Resolve.
                MelonEvents.OnSceneWasLoaded.Subscribe((int idx, string name) =>
                {
                    _bound = false;
                    _testAt = -1;
                    _tested = false;
                    if (name == "Main") Resolve();
                });
            }
            catch (Exception ex) { Kit.Log?.Warning(LabHost.Def?.Title + ": the supplier's stash won't move if another mod uses it (" + ex.Message + ")."); }
            try
            {
                // Looked up by full name in the assembly that defines NPC. If the type or
                // EnsureReady is absent, nothing is patched and only the scene-load check runs.
                var coordinator = typeof(NPC).Assembly.GetType("S1API.Internal.Entities.SupplierRuntimeCoordinator");
                var ready = coordinator?.GetMethod("EnsureReady", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (ready != null)
                    h?.Patch(ready, prefix: new HarmonyMethod(typeof(StashRoute), nameof(BeforeReady)));
            }
            catch (Exception ex) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash as suppliers arrive (" + ex.Message + ")."); }
        }

        /// <summary>Before S1API readies a supplier, check the stash again; once this mod's own supplier comes through, stop until the next scene.</summary>
        private static void BeforeReady(object config)
        {
            // Once this mod's own config has gone through EnsureReady, later suppliers in the same
            // scene no longer trigger Resolve.
            if (_bound) return;
            try
            {
                // Resolve runs before the match test, so the config about to be readied already
                // carries any reroute.
                Resolve();
                var configs = Configs();
                if (config == null || configs == null) return;
                // The incoming config is matched by reference against the table's values. Only an
                // entry keyed by a type from this mod's assembly sets _bound, so other mods'
                // suppliers keep triggering checks. The empty catch keeps the prefix from throwing
                // into S1API's call.
                foreach (DictionaryEntry e in configs)
                    if (ReferenceEquals(e.Value, config) && e.Key is Type t && t.Assembly == typeof(StashRoute).Assembly) { _bound = true; break; }
            }
            catch { }
        }

        /// <summary>S1API's built supplier configs, keyed by NPC type.</summary>
        private static IDictionary Configs() =>
            typeof(NPC).GetField("TypeToBuiltSupplierDefaults", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as IDictionary;

        /// <summary>StashDeadDropGuid on S1API's configuration class; null when there is no config or it has no such property.</summary>
        private static PropertyInfo StashProp(object config) =>
            config?.GetType().GetProperty("StashDeadDropGuid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Unscaled time at which the dev test fires, where -1 means not yet scheduled. _tested
        /// makes the test fire once per scene.
        /// </summary>
        private static float _testAt = -1;
        private static bool _tested;

        /// <summary>Dev only: 30 seconds into a scene, put a stand-in supplier on this supplier's dead drop, run Resolve, report whether the stash moved, then put everything back.</summary>
        public static void DevTestOnce()
        {
            // Each call advances a small sequence. The first call schedules the test 30 seconds
            // ahead, and later calls return until that time passes. For example, a first call at
            // 12s sets _testAt to 42s. Without dev keys nothing happens.
            if (_tested || !DP_PreRollShop.ElleFen.FortifyApi.DevKeys) return;
            if (_testAt < 0) { _testAt = UnityEngine.Time.unscaledTime + 30f; return; }
            if (UnityEngine.Time.unscaledTime < _testAt) return;
            _tested = true;
            var lab = LabHost.Def?.Title;
            var configs = Configs();
            // Only the first concrete LabSupplierNpc subtype in this assembly is tested, although
            // Resolve handles all of them.
            var type = typeof(StashRoute).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t));
            var live = configs != null && type != null && configs.Contains(type) ? configs[type] : null;
            var prop = StashProp(live);
            if (live == null || prop == null) { Kit.Log?.Msg("Dev stash test (" + lab + "): no supplier setup to test."); return; }
            var mine = prop.GetValue(live) as string;
            var savedRoute = LabHost.Rerouted;
            var savedMoved = _moved;
            // The probe claims the drop this supplier would use without rerouting: the recorded
            // original, or the live value if none was recorded.
            Original.TryGetValue(type, out var theirs);
            if (string.IsNullOrEmpty(theirs)) theirs = mine;
            var probeKey = typeof(StashRouteProbe);
            try
            {
                // Tries a constructor, including a non-public one, and falls back to an
                // uninitialized object. The probe must have the live config's type so that
                // StashProp finds the same property on it.
                object fake; try { fake = Activator.CreateInstance(live.GetType(), true); } catch { fake = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(live.GetType()); }
                prop.SetValue(fake, theirs);
                // Stored under a private class used as the key, so Resolve treats it as another
                // supplier and lists its drop as taken.
                configs[probeKey] = fake;
                Resolve();
                var routed = prop.GetValue(live) as string;
                // Passes when the live drop no longer equals the claimed one, compared
                // case-insensitively.
                Kit.Log?.Msg(!string.Equals(routed, theirs, StringComparison.OrdinalIgnoreCase)
                    ? $"Dev stash test ({lab}): passed. With another mod's supplier at {DeadDrops.NameOf(theirs)}, {LabHost.Def.Supplier.First}'s stash would move to {DeadDrops.NameOf(routed)}."
                    : $"Dev stash test ({lab}): FAILED, with another supplier at {DeadDrops.NameOf(theirs)} the stash didn't move.");
            }
            catch (Exception e) { Kit.Log?.Warning("Dev stash test (" + lab + "): " + e.Message); }
            finally
            {
                // Removes the probe, then restores the live drop, LabHost.Rerouted and _moved to
                // their values from before the test. Each restore stands alone, so one failure
                // doesn't skip the rest.
                try { configs.Remove(probeKey); } catch { }
                try { prop.SetValue(live, mine); } catch { }
                LabHost.Rerouted = savedRoute;
                _moved = savedMoved;
                Kit.Log?.Msg($"Dev stash test ({lab}): put back; the stash stays {LabNpcs.StashWhere() ?? DeadDrops.NameOf(mine)}.");
            }
        }

        /// <summary>The key the test's stand-in config is stored under.</summary>
        private sealed class StashRouteProbe { }

        /// <summary>
        /// For each lab supplier type, the config goes back to its original drop. If another entry
        /// holds that drop, DeadDrops.FirstFree is asked for one outside all taken keys. For
        /// example, with this supplier's original "A" and others holding "A" and "B", the pick
        /// comes from FirstFree(["A","B"], "A"). A null pick leaves the stash at "A".
        /// </summary>
        public static void Resolve()
        {
            try
            {
                var configs = Configs();
                if (configs == null) return;
                // Every concrete LabSupplierNpc subtype in this assembly is routed. With none,
                // there is nothing to do.
                var roots = typeof(StashRoute).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t)).ToList();
                if (roots.Count == 0) return;
                foreach (var t in roots)
                {
                    var cfg = configs.Contains(t) ? configs[t] : null;
                    var prop = StashProp(cfg);
                    if (cfg == null || prop == null) continue; // unknown mod shape: leave the config alone
                    // Only the first sighting reads the config. Later runs reuse that value, so a
                    // drop this method wrote earlier is never taken as the original.
                    if (!Original.TryGetValue(t, out var drop)) drop = Original[t] = prop.GetValue(cfg) as string;
                    if (string.IsNullOrEmpty(drop)) continue;
                    // The reset comes before the conflict check, so if the other supplier is gone,
                    // the stash returns to its own drop and Rerouted stays null.
                    prop.SetValue(cfg, drop);
                    LabHost.Rerouted = null;
                    // Maps each drop held by any other entry, the probe included, to the name of
                    // the first type holding it, ignoring case. Keys that are not types get a
                    // generic label.
                    var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DictionaryEntry e in configs)
                    {
                        // Skips this supplier's own entry, so its own drop never counts as taken.
                        if (ReferenceEquals(e.Key, t) || e.Value == null) continue;
                        var g = StashProp(e.Value)?.GetValue(e.Value) as string;
                        if (!string.IsNullOrEmpty(g) && !taken.ContainsKey(g)) taken[g] = (e.Key as Type)?.Name ?? "another supplier";
                    }
                    // No other config holds the original drop, so the reset value stands.
                    if (!taken.TryGetValue(drop, out var other)) continue;
                    var pick = DeadDrops.FirstFree(taken.Keys, drop);
                    // The config keeps its original drop, already written back above.
                    if (pick == null) { Kit.Log?.Warning($"{LabHost.Def.Title}: {DeadDrops.NameOf(drop)} is used by another mod's supplier ({other}) and there's no free dead drop to move to."); continue; }
                    prop.SetValue(cfg, pick);
                    LabHost.Rerouted = pick;
                    // The message appears only when the pick changes, not on every scene load or
                    // EnsureReady call.
                    if (_moved != pick)
                    {
                        _moved = pick;
                        Kit.Log?.Msg($"{LabHost.Def.Title}: another mod's supplier ({other}) keeps its stash at {DeadDrops.NameOf(drop)}, so {LabHost.Def.Supplier.First}'s stash is at {DeadDrops.NameOf(pick)} instead.");
                    }
                }
            }
            catch (Exception ex) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash (" + ex.Message + ")."); }
        }
    }
}
