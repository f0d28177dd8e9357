/*
 * Keeps this mod's supplier from sharing a stash dead drop with another mod's supplier. StashRoute
 * reads S1API's per-type supplier config table by reflection. Resolve puts each of this assembly's
 * suppliers back on the stash it first saw, then moves it to a dead drop no other entry uses if
 * that stash is taken. Hook runs Resolve when the "Main" scene loads and from a prefix that runs
 * before S1API readies a supplier; BeforeReady stops re-running once one of this assembly's
 * configs has been seen there. DevTestOnce adds a fake competing entry, runs Resolve and reports
 * whether the stash moved, then puts the table and shared state back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using S1API.Entities;
using UnityEngine;
using DP_PoppyLab.ZenroLix;

namespace DP_PoppyLab.DordeTia
{
    internal static class StashRoute
    {
        /// <summary>
        /// Only the first call does anything, because _hooked makes later calls return at once. The
        /// two hooks are set up in separate try blocks, so a failure in one still leaves the other
        /// in place.
        /// </summary>
        public static void Hook(HarmonyLib.Harmony h)
        {
            if (_hooked) return;
            _hooked = true;
            try
            {
                MelonEvents.OnSceneWasLoaded.Subscribe((LemonAction<int, string>)((int idx, string name) =>
                {
                    // Each scene load clears these flags, so BeforeReady works again and the dev
                    // test can run once more in the new scene.
                    _bound = false;
                    _testAt = -1f; _tested = false;
                    if (name == "Main") Resolve();
                }));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": the supplier's stash won't move if another mod uses it (" + e.Message + ")."); }
            try
            {
                // The coordinator type and its EnsureReady method are looked up by name. If either
                // is absent, nothing is patched and only the scene-load path runs Resolve.
                var coord = typeof(NPC).Assembly.GetType("S1API.Internal.Entities.SupplierRuntimeCoordinator");
                var ready = coord?.GetMethod("EnsureReady", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (ready != null) h?.Patch(ready, prefix: new HarmonyLib.HarmonyMethod(typeof(StashRoute), nameof(BeforeReady)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash as suppliers arrive (" + e.Message + ")."); }
        }

        // Runs before a new supplier is set up. If it's one of the lab's suppliers, settle on a stash first
        private static void BeforeReady(object config)
        {
            // After one of this assembly's configs has been seen here, later suppliers skip the
            // work until the next scene load resets _bound.
            if (_bound) return;
            try
            {
                // Resolve runs on every call until the match, so each supplier readied before it
                // also triggers a full pass over the table.
                Resolve();
                var map = Configs(); if (config == null || map == null) return;
                foreach (System.Collections.DictionaryEntry e in map)
                {
                    // Matches by reference: the entry whose value is this very config object and
                    // whose key is a type from this assembly.
                    if (e.Value != config || !(e.Key is Type t) || t.Assembly != typeof(StashRoute).Assembly) continue;
                    _bound = true;
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns S1API's non-public static table keyed by supplier type, or null if the field is
        /// absent or isn't an IDictionary.
        /// </summary>
        private static System.Collections.IDictionary Configs() => typeof(NPC).GetField("TypeToBuiltSupplierDefaults", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as System.Collections.IDictionary;
        /// <summary>
        /// Looks the property up on the config's runtime type. A null config gives null, which
        /// callers treat as nothing to do.
        /// </summary>
        private static System.Reflection.PropertyInfo StashProp(object config) => config?.GetType().GetProperty("StashDeadDropGuid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// The stash id each supplier type had when Resolve first saw it, so every later pass
        /// starts from that value and not from a spot it moved the stash to earlier.
        /// </summary>
        private static readonly Dictionary<Type, string> Original = new Dictionary<Type, string>();

        // On a dev key, once: point our supplier at a spot another supplier already uses and check ours moves to a free one
        private static float _testAt = -1f;
        public static void DevTestOnce()
        {
            // Runs only with dev keys, and only once per scene load because of _tested.
            if (_tested || !ElleFen.FortifyApi.DevKeys) return;
            // The first call arms a timer 30 seconds of unscaled time ahead; later calls return
            // until it has passed.
            if (_testAt < 0f) { _testAt = Time.unscaledTime + 30f; return; }
            if (Time.unscaledTime < _testAt) return;
            _tested = true;
            var title = LabHost.Def?.Title;
            var map = Configs();
            var type = System.Linq.Enumerable.FirstOrDefault(typeof(StashRoute).Assembly.GetTypes(),
                t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t));
            var cfg = (map != null && type != null && map.Contains(type)) ? map[type] : null;
            var prop = StashProp(cfg);
            if (cfg == null || prop == null) { Kit.Log?.Msg($"Dev stash test ({title}): no supplier setup to test."); return; }
            var before = prop.GetValue(cfg) as string;
            var wasRerouted = LabHost.Rerouted; var wasRs = _moved;
            string orig;
            // Uses the recorded original when there is one, so the test collides with the real
            // home spot even if the stash has already been moved.
            if (!Original.TryGetValue(type, out orig) || string.IsNullOrEmpty(orig)) orig = before;
            var probe = typeof(StashRouteProbe);
            try
            {
                // pretend another mod's supplier already has our stash
                object pcfg;
                // The fallback skips constructors entirely for config types without a usable
                // parameterless one; only the stash property is set on it afterwards.
                try { pcfg = Activator.CreateInstance(cfg.GetType(), true); }
                catch { pcfg = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(cfg.GetType()); }
                // StashRouteProbe is a key no real supplier uses and isn't a LabSupplierNpc, so
                // Resolve treats its entry only as another supplier holding orig.
                StashProp(pcfg).SetValue(pcfg, orig); map[probe] = pcfg;
                Resolve();
                var after = prop.GetValue(cfg) as string;
                // The test passes when the stash id after Resolve differs from orig, compared
                // ignoring case.
                Kit.Log?.Msg(string.Equals(after, orig, StringComparison.OrdinalIgnoreCase)
                    ? $"Dev stash test ({title}): FAILED, with another supplier at {DeadDrops.NameOf(orig)} the stash didn't move."
                    : $"Dev stash test ({title}): passed. With another mod's supplier at {DeadDrops.NameOf(orig)}, {LabHost.Def.Supplier.First}'s stash would move to {DeadDrops.NameOf(after)}.");
            }
            catch (Exception e) { Kit.Log?.Warning($"Dev stash test ({title}): {e.Message}"); }
            finally
            {
                // Each restore step has its own catch, so one failure doesn't skip the rest; the
                // rerouting state goes back to what it was before the test.
                try { map.Remove(probe); } catch { }
                try { prop.SetValue(cfg, before); } catch { }
                LabHost.Rerouted = wasRerouted; _moved = wasRs;
                Kit.Log?.Msg($"Dev stash test ({title}): put back; the stash stays {LabNpcs.StashWhere() ?? DeadDrops.NameOf(before)}.");
            }
        }

        /// <summary>
        /// Empty marker type, used only as the table key for the test's fake entry.
        /// </summary>
        private sealed class StashRouteProbe { }

        /// <summary>
        /// For each concrete LabSupplierNpc type here that has a config with a stash property, it
        /// resets the stash to its recorded original and collects the stash ids of every other
        /// entry. If the original is among them, it switches to DeadDrops.FirstFree(taken ids,
        /// original). Example: ours starts at X, another entry uses X and a third uses Y. Taken is
        /// then {X, Y}, X is taken, and the stash becomes whatever FirstFree returns; if that is
        /// null it stays at X with a warning.
        /// </summary>
        public static void Resolve()
        {
            try
            {
                var map = Configs(); if (map == null) return;
                var mine = typeof(StashRoute).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t)).ToList();
                if (mine.Count == 0) return;
                foreach (var type in mine)
                {
                    var cfg = map.Contains(type) ? map[type] : null;
                    var prop = StashProp(cfg);
                    if (cfg == null || prop == null) continue;
                    string orig;
                    // The first read is recorded even when it is empty, so an empty original is
                    // skipped on every later pass too.
                    if (!Original.TryGetValue(type, out orig)) orig = Original[type] = prop.GetValue(cfg) as string;
                    if (string.IsNullOrEmpty(orig)) continue;
                    // Resetting first and clearing Rerouted means each pass decides from scratch:
                    // if the other supplier has gone, the stash goes back home.
                    prop.SetValue(cfg, orig);
                    LabHost.Rerouted = null;
                    var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // dead drop id -> the supplier using it
                    foreach (System.Collections.DictionaryEntry e in map)
                    {
                        // The key is compared by reference, so only this type's own entry is
                        // skipped. Ids are compared ignoring case, and the first type seen for an
                        // id is the one named in messages.
                        if (e.Key == (object)type || e.Value == null) continue;
                        var other = StashProp(e.Value)?.GetValue(e.Value) as string;
                        if (string.IsNullOrEmpty(other) || taken.ContainsKey(other)) continue;
                        taken[other] = (e.Key as Type)?.Name ?? "another supplier";
                    }
                    string who;
                    if (!taken.TryGetValue(orig, out who)) continue;
                    var free = DeadDrops.FirstFree(taken.Keys, orig);
                    if (free == null) { Kit.Log?.Warning($"{LabHost.Def.Title}: {DeadDrops.NameOf(orig)} is used by another mod's supplier ({who}) and there's no free dead drop to move to."); continue; }
                    prop.SetValue(cfg, free);
                    LabHost.Rerouted = free;
                    // _moved remembers the last target, so repeated passes that land on the same
                    // spot log only once.
                    if (_moved != free) { _moved = free; Kit.Log?.Msg($"{LabHost.Def.Title}: another mod's supplier ({who}) keeps its stash at {DeadDrops.NameOf(orig)}, so {LabHost.Def.Supplier.First}'s stash is at {DeadDrops.NameOf(free)} instead."); }
                }
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash (" + e.Message + ")."); }
        }
        /// <summary>
        /// The last dead drop the stash was moved to; it only suppresses repeat log messages, and
        /// DevTestOnce restores it.
        /// </summary>
        private static string _moved;
        /// <summary>
        /// _hooked guards Hook; _bound stops BeforeReady once one of our configs is seen; _tested
        /// limits the dev test to one run per scene load.
        /// </summary>
        private static bool _hooked, _bound, _tested;
    }

    /// <summary>
    /// Settings for one station. Verb, Recipes and Box have defaults, so Recipes is empty rather
    /// than null unless it is assigned.
    /// </summary>
    internal sealed class StationSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public string Model;
        public float Price;
        public string[] Spin;
        public string[] Bob;
        public string[] Slide;
        public string Lamp;
        public string Tray;
        public string Busy;
        public string Verb = "Working";
        public RecipeSpec[] Recipes = Array.Empty<RecipeSpec>();
        public Vector3 Box = new Vector3(1.2f, 1f, 0.7f);
    }
}
