/*
 * Keeps this pack's lab supplier stash off any dead drop that another mod's S1API supplier config
 * already uses. Resolve reads S1API's private table of built supplier configs by reflection and
 * compares stash GUIDs. Where one clashes, it writes a free GUID into this pack's config and
 * records it in LabHost.Rerouted. Hook wires Resolve to each load of the Main scene and to a
 * Harmony prefix on S1API's supplier readiness call. That prefix stops re-resolving once this
 * pack's own config has passed through it. DevTestOnce plants a probe config on the stash, runs
 * Resolve, reports the outcome and then restores every value it touched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DP_LsdLab.ZenroLix;
using HarmonyLib;
using MelonLoader;
using S1API.Entities;
using UnityEngine;

namespace DP_LsdLab.DordeTia;

/// <summary>
/// Which dead drop a lab supplier's stash sits at. When another mod's supplier is already
/// at that dead drop, this stash takes the next free one, so two mods can't share a spot.
/// S1API builds suppliers at arrival time, so the config is looked at again as each one builds.
/// </summary>
internal static class StashRoute
{
    /// <summary>
    /// Each supplier type's stash GUID as first read from its config, so later resolves start from
    /// the pack's own choice and not from a previously moved value.
    /// </summary>
    private static readonly Dictionary<Type, string> Original = new();
    /// <summary>
    /// _hooked makes Hook run once per process; _bound turns BeforeReady into a no-op after this
    /// pack's config has been seen, and is cleared on every scene load.
    /// </summary>
    private static bool _hooked, _bound;
    /// <summary>
    /// Last GUID the stash was moved to, kept so the move is logged only when the target changes.
    /// </summary>
    private static string _moved;
    private static bool _tested;
    /// <summary>
    /// A value of -1 means the dev test has not been scheduled yet in this scene.
    /// </summary>
    private static float _testAt = -1;

    /// <summary>Check the stash again on each load of the main scene and before S1API readies its suppliers.</summary>
    public static void Hook(Harmony h)
    {
        if (_hooked)
            return;
        _hooked = true;
        try
        {
            // Every scene load clears the per-scene flags, so the prefix and the dev test can run
            // again, but only the Main scene resolves right away.
            MelonEvents.OnSceneWasLoaded.Subscribe((_, name) =>
            {
                _bound = false;
                _testAt = -1;
                _tested = false;
                if (name == "Main")
                    Resolve();
            });
        }
        catch (Exception e)
        {
            // A failure here only loses the scene-load recheck; the prefix patch below is still
            // attempted.
            Kit.Log?.Warning($"{LabHost.Def?.Title}: the supplier's stash won't move if another mod uses it ({e.Message}).");
        }

        try
        {
            // The coordinator is looked up by name through reflection; if the type or method is
            // missing, nothing is patched and no warning is logged.
            var ready = typeof(NPC).Assembly.GetType("S1API.Internal.Entities.SupplierRuntimeCoordinator")?
                .GetMethod("EnsureReady", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (ready != null)
                h?.Patch(ready, prefix: new HarmonyMethod(typeof(StashRoute), nameof(BeforeReady)));
        }
        catch (Exception e)
        {
            Kit.Log?.Warning($"{LabHost.Def?.Title}: checking the supplier's stash as suppliers arrive ({e.Message}).");
        }
    }

    /// <summary>Before a supplier builds, set the stash while S1API still reads it; stop once
    /// this pack's own config has come through.</summary>
    private static void BeforeReady(object config)
    {
        if (_bound)
            return;
        // Any exception is swallowed so the prefix cannot stop the patched method from running.
        try
        {
            // Resolve runs on every call, including calls for other mods' suppliers, so the stash
            // is set before any config is built.
            Resolve();
            var configs = Configs();
            if (config == null || configs == null)
                return;
            // Finds the NPC type whose config is this exact instance, by reference; a key from
            // this assembly means this pack's own supplier is being readied.
            foreach (DictionaryEntry e in configs)
            {
                if (e.Value != config)
                    continue;
                if (e.Key is Type t && t.Assembly == typeof(StashRoute).Assembly)
                {
                    _bound = true;
                    break;
                }
            }
        }
        catch { }
    }

    /// <summary>S1API's built-in supplier configs, keyed by NPC type.</summary>
    private static System.Collections.IDictionary Configs()
    {
        // Returns null if the field is missing or isn't an IDictionary, and every caller treats
        // null as nothing to do.
        return typeof(NPC).GetField("TypeToBuiltSupplierDefaults", BindingFlags.Static | BindingFlags.NonPublic)?
            .GetValue(null) as System.Collections.IDictionary;
    }

    private static PropertyInfo StashProp(object config)
    {
        // Returns null for a null config or for a config type with no such property.
        return config?.GetType()
            .GetProperty("StashDeadDropGuid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    /// <summary>Dev-only: prove end to end that a supplier's stash moves off a dead drop another
    /// supplier is using. It stands in a probe supplier at this pack's stash dead drop, re-resolves,
    /// shows where the stash went, then puts everything back.</summary>
    public static void DevTestOnce()
    {
        // Needs dev keys and runs at most once per scene. The first call only schedules the run: a
        // call at unscaled time 12 sets 42, and calls before 42 return early.
        if (_tested || !DP_LsdLab.ElleFen.FortifyApi.DevKeys)
            return;
        if (_testAt < 0)
        {
            _testAt = UnityEngine.Time.unscaledTime + 30;
            return;
        }

        if (UnityEngine.Time.unscaledTime < _testAt)
            return;
        _tested = true;

        var mine = LabHost.Def?.Title;
        var configs = Configs();
        // Takes the first concrete LabSupplierNpc subclass in this assembly as the supplier under
        // test.
        var type = typeof(StashRoute).Assembly.GetTypes()
            .FirstOrDefault(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t));
        var cfg = configs != null && type != null && configs.Contains(type) ? configs[type] : null;
        var prop = StashProp(cfg);
        if (cfg == null || prop == null)
        {
            Kit.Log?.Msg($"Dev stash test ({mine}): no supplier setup to test.");
            return;
        }

        // The current GUID, LabHost.Rerouted and _moved are saved here so the finally block can
        // restore them.
        var guid = prop.GetValue(cfg) as string;
        var myRerouted = LabHost.Rerouted;
        var myMoved = _moved;
        // Prefers the originally recorded GUID, because the live value may already have been
        // moved.
        Original.TryGetValue(type, out var stashAssigned);
        if (string.IsNullOrEmpty(stashAssigned))
            stashAssigned = guid;
        var probeType = typeof(StashRouteProbe);
        try
        {
            object probe;
            try
            {
                // Creates a config of the same type through a non-public constructor if needed;
                // otherwise it falls back to an instance created without running any constructor.
                probe = Activator.CreateInstance(cfg.GetType(), true);
            }
            catch
            {
                probe = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(cfg.GetType());
            }

            // The probe claims the same dead drop under its own key, so Resolve sees a clash.
            StashProp(probe).SetValue(probe, stashAssigned);
            configs[probeType] = probe;
            Resolve();
            // The test passes when Resolve left the stash on any GUID other than the claimed one.
            var after = prop.GetValue(cfg) as string;
            Kit.Log?.Msg(!string.Equals(after, stashAssigned, StringComparison.OrdinalIgnoreCase)
                ? $"Dev stash test ({mine}): passed. With another mod's supplier at {DeadDrops.NameOf(stashAssigned)}, {LabHost.Def.Supplier.First}'s stash would move to {DeadDrops.NameOf(after)}."
                : $"Dev stash test ({mine}): FAILED, with another supplier at {DeadDrops.NameOf(stashAssigned)} the stash didn't move.");
        }
        catch (Exception e)
        {
            Kit.Log?.Warning($"Dev stash test ({mine}): {e.Message}");
        }
        finally
        {
            // Removes the probe and puts the saved GUID back even if the test threw.
            try { configs.Remove(probeType); } catch { }
            try { prop.SetValue(cfg, guid); } catch { }
            LabHost.Rerouted = myRerouted;
            _moved = myMoved;
            Kit.Log?.Msg($"Dev stash test ({mine}): put back; the stash stays {LabNpcs.StashWhere() ?? DeadDrops.NameOf(guid)}.");
        }
    }

    /// <summary>Move this pack's suppliers off any dead drop another mod's supplier is using.</summary>
    public static void Resolve()
    {
        try
        {
            var configs = Configs();
            if (configs == null)
                return;
            // Every concrete LabSupplierNpc subclass in this assembly is checked on its own.
            var mine = typeof(StashRoute).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t))
                .ToList();
            if (mine.Count == 0)
                return;
            foreach (var t in mine)
            {
                var cfg = configs.Contains(t) ? configs[t] : null;
                var prop = StashProp(cfg);
                if (cfg == null || prop == null)
                    continue;
                // The first resolve records the config's GUID; later resolves reuse that record.
                if (!Original.TryGetValue(t, out var original))
                    original = Original[t] = prop.GetValue(cfg) as string;
                // A supplier with no stash GUID has nothing to move.
                if (string.IsNullOrEmpty(original))
                    continue;
                // Resetting to the original first lets the stash return home once the clash is
                // gone.
                prop.SetValue(cfg, original);
                // Cleared on each pass and set again only when a move happens.
                LabHost.Rerouted = null;
                // Maps each GUID used by any other config, ignoring case, to the name of the first
                // type found using it.
                var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (DictionaryEntry e in configs)
                {
                    if (e.Key == (object)t || e.Value == null)
                        continue;
                    var g = StashProp(e.Value)?.GetValue(e.Value) as string;
                    if (!string.IsNullOrEmpty(g) && !taken.ContainsKey(g))
                        taken[g] = (e.Key as Type)?.Name ?? "another supplier";
                }

                // No other config uses the original GUID, so the stash stays there.
                if (!taken.TryGetValue(original, out var user))
                    continue;
                // Passes every taken GUID and the original; a null result means no dead drop was
                // found to move to.
                var moved = DeadDrops.FirstFree(taken.Keys, original);
                if (moved == null)
                {
                    Kit.Log?.Warning($"{LabHost.Def.Title}: {DeadDrops.NameOf(original)} is used by another mod's supplier ({user}) and there's no free dead drop to move to.");
                    continue;
                }
                prop.SetValue(cfg, moved);
                LabHost.Rerouted = moved;
                // Repeated resolves to the same target stay silent.
                if (_moved != moved)
                {
                    _moved = moved;
                    Kit.Log?.Msg($"{LabHost.Def.Title}: another mod's supplier ({user}) keeps its stash at {DeadDrops.NameOf(original)}, so {LabHost.Def.Supplier.First}'s stash is at {DeadDrops.NameOf(moved)} instead.");
                }
            }
        }
        catch (Exception e)
        {
            Kit.Log?.Warning($"{LabHost.Def?.Title}: checking the supplier's stash ({e.Message}).");
        }
    }

    /// <summary>Key the dev test's stand-in supplier config is stored under.</summary>
    private sealed class StashRouteProbe
    {
    }
}
