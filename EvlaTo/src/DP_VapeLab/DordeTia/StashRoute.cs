using DP_VapeLab.ElleFen;
using DP_VapeLab.ZenroLix;
using HarmonyLib;
using MelonLoader;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace DP_VapeLab.DordeTia;

// One dead drop can hold only one supplier's stash. S1API takes the guid a
// supplier uses from its own config, so two suppliers on the same guid end up
// with the same stash in the same place. When another mod's supplier already
// holds this one's guid, this supplier's stash moves to a free dead drop
// instead. Nothing changes when no other supplier shares the guid.
internal static class StashRoute
{
    // The guid each supplier type was built with, written down before this
    // mod reroutes one. Lets the test below put a supplier back.
    private static readonly Dictionary<System.Type, string> Original = new();
    /// <summary>
    /// Set once so a second Hook call never subscribes or patches twice.
    /// </summary>
    private static bool _hooked;
    private static bool _bound;        // this load's suppliers are linked up
    private static string _moved;      // the last place this mod moved a stash to
    private static float _testAt = -1f;
    private static bool _tested;

    // Each load: line up the suppliers (and watch new ones arriving), and,
    // if another mod's supplier holds this one's guid, give this one's stash
    // a free drop.
    public static void Hook(HarmonyLib.Harmony h)
    {
        if (_hooked) return;
        _hooked = true;
        // Each scene load clears the per-load state, so the lining up and the dev test run again.
        // Resolve runs only for the "Main" scene.
        try { MelonEvents.OnSceneWasLoaded.Subscribe((int idx, string name) => { _bound = false; _testAt = -1f; _tested = false; if (name == "Main") Resolve(); }); }
        catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": the supplier's stash won't move if another mod uses it (" + e.Message + ")."); }

        // Keep the lining up going when suppliers are added to an existing
        // save. Harmless if S1API's API doesn't have this method.
        try
        {
            // This is an internal S1API type reached by reflection. If the type or method is
            // absent, m is null and nothing gets patched.
            var m = typeof(S1API.Entities.NPC).Assembly.GetType("S1API.Internal.Entities.SupplierRuntimeCoordinator")?.GetMethod("EnsureReady", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) h?.Patch(m, prefix: new HarmonyMethod(typeof(StashRoute), nameof(BeforeReady)));
        }
        catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash as suppliers arrive (" + e.Message + ")."); }
    }

    // Put back anything this mod moved (other mods may have added, changed
    // or left suppliers since, so this needs re-reading from S1API each time)
    // and, if another mod's supplier uses this one's guid, move the stash.
    // Stops once this mod's own supplier has been readied.
    private static void BeforeReady(object config)
    {
        // Once this mod's own supplier has been readied, later suppliers don't reroute the stash
        // again during this load.
        if (_bound) return;
        try { Resolve(); var c = Configs(); if (config == null || c == null) return;
              // Sets bound only when the config being readied belongs to a supplier type from this
              // assembly.
              foreach (System.Collections.DictionaryEntry e in c) if (e.Value == config && e.Key is System.Type t && t.Assembly == typeof(StashRoute).Assembly) { _bound = true; break; } }
        catch { }
    }

    /// <summary>
    /// This is S1API's private map from supplier type to built config, read by reflection. It is
    /// null if the field is absent, and callers then do nothing.
    /// </summary>
    private static System.Collections.IDictionary Configs()
        => typeof(S1API.Entities.NPC).GetField("TypeToBuiltSupplierDefaults", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as System.Collections.IDictionary;

    // The property holding a supplier config's dead drop guid.
    private static PropertyInfo StashProp(object config)
        => config?.GetType().GetProperty("StashDeadDropGuid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    // Developer test (dev keys on): point a stand-in supplier at this
    // supplier's own dead drop, check this one moves off it, then put
    // everything back.
    public static void DevTestOnce()
    {
        if (_tested || !FortifyApi.DevKeys) return;
        // The first call only arms the timer, 30 seconds of unscaled time ahead. Later calls wait
        // for it.
        if (_testAt < 0f) { _testAt = Time.unscaledTime + 30f; return; }   // let every other mod sign up its own suppliers first
        if (Time.unscaledTime < _testAt) return;
        _tested = true;
        string title = LabHost.Def?.Title;
        var c = Configs();
        var mine = typeof(StashRoute).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t));
        var cfg = (c != null && mine != null && c.Contains(mine)) ? c[mine] : null;
        var guidProp = StashProp(cfg);
        if (cfg == null || guidProp == null) { Kit.Log?.Msg($"Dev stash test ({title}): no supplier setup to test."); return; }

        string old = guidProp.GetValue(cfg) as string;
        // Saved here so the finally block can restore them after Resolve overwrites them.
        string savedRerouted = LabHost.Rerouted, savedMoved = _moved;
        // Prefers the guid recorded before any reroute, since cfg may already hold a moved guid.
        if (!Original.TryGetValue(mine, out string original) || string.IsNullOrEmpty(original)) original = old;
        var dummyType = typeof(StashRouteProbe);
        try
        {
            // Tries a constructor, non-public included. If that throws, it falls back to an object
            // whose constructor never runs, because only the guid property is needed.
            object dummy; try { dummy = System.Activator.CreateInstance(cfg.GetType(), true); } catch { dummy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(cfg.GetType()); }
            StashProp(dummy).SetValue(dummy, original);
            // The probe is keyed by its own type, so Resolve sees it as another supplier holding
            // the original guid.
            c[dummyType] = dummy;
            Resolve();
            string now = guidProp.GetValue(cfg) as string;
            // The test passes when the guid differs from the original, compared ignoring case.
            if (!string.Equals(now, original, System.StringComparison.OrdinalIgnoreCase))
                Kit.Log?.Msg($"Dev stash test ({title}): passed. With another mod's supplier at {DeadDrops.NameOf(original)}, {LabHost.Def.Supplier.First}'s stash would move to {DeadDrops.NameOf(now)}.");
            else
                Kit.Log?.Msg($"Dev stash test ({title}): FAILED, with another supplier at {DeadDrops.NameOf(original)} the stash didn't move.");
        }
        catch (System.Exception e) { Kit.Log?.Warning($"Dev stash test ({title}): {e.Message}"); }
        finally
        {
            // Each restore step is guarded separately so one failure can't skip the rest.
            try { c.Remove(dummyType); } catch { }
            try { guidProp.SetValue(cfg, old); } catch { }
            LabHost.Rerouted = savedRerouted; _moved = savedMoved;
            Kit.Log?.Msg($"Dev stash test ({title}): put back; the stash stays {LabNpcs.StashWhere() ?? DeadDrops.NameOf(old)}.");
        }
    }

    public static void Resolve()
    {
        try
        {
            var c = Configs();
            if (c == null) return;
            var types = typeof(StashRoute).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t)).ToList();
            if (types.Count == 0) return;

            foreach (System.Type mine in types)
            {
                var cfg = c.Contains(mine) ? c[mine] : null;
                var guidProp = StashProp(cfg);
                if (cfg == null || guidProp == null) continue;
                // The first read records the guid the supplier was built with. Later calls reuse
                // it, so a guid this mod wrote is never taken as the original.
                if (!Original.TryGetValue(mine, out string original)) original = Original[mine] = guidProp.GetValue(cfg) as string;

                // With no guid there is no drop to share, so this supplier is left alone.
                if (string.IsNullOrEmpty(original)) continue;
                // Resetting first means a move left over from an earlier call never counts as the
                // starting point.
                guidProp.SetValue(cfg, original);   // start from the guid it was built with
                LabHost.Rerouted = null;
                // Shared? Another supplier already holds this guid if its own guid
                // is the same (otherwise each supplier keeps the one it starts with).
                var used = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                // Collects every other supplier's guid, ignoring case. When two share a guid, the
                // first one seen is named as owner.
                foreach (System.Collections.DictionaryEntry e in c)
                {
                    if (e.Key == mine) continue;
                    var cfg2 = e.Value;
                    var g = StashProp(cfg2)?.GetValue(cfg2) as string;
                    if (string.IsNullOrEmpty(g) || used.ContainsKey(g)) continue;
                    used[g] = (e.Key as System.Type)?.Name ?? "another supplier";
                }
                // No other supplier holds the original guid, so the stash stays where it was
                // built.
                if (!used.TryGetValue(original, out string owner)) continue;
                string free = DeadDrops.FirstFree(used.Keys, original);
                if (free == null) { Kit.Log?.Warning($"{LabHost.Def.Title}: {DeadDrops.NameOf(original)} is used by another mod's supplier ({owner}) and there's no free dead drop to move to."); continue; }
                guidProp.SetValue(cfg, free);
                LabHost.Rerouted = free;
                // Logs only when the destination changes, so repeated calls don't log the same
                // move.
                if (_moved != free) { _moved = free; Kit.Log?.Msg($"{LabHost.Def.Title}: another mod's supplier ({owner}) keeps its stash at {DeadDrops.NameOf(original)}, so {LabHost.Def.Supplier.First}'s stash is at {DeadDrops.NameOf(free)} instead."); }
            }
        }
        catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash (" + e.Message + ")."); }
    }

    // Stands in for another mod's supplier type during the dev test.
    private sealed class StashRouteProbe
    {
    }
}
