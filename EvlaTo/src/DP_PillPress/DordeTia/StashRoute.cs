using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using DP_PillPress.ElleFen;
using DP_PillPress.ZenroLix;

namespace DP_PillPress.DordeTia;

// Two suppliers must not share one stash drop. When another mod's supplier already keeps its stash
// at the drop this lab's supplier uses, the lab's supplier moves to a free drop before it is set up,
// and the check runs again whenever the main scene loads. No free drop only logs a warning.
internal static class StashRoute
{
    /// <summary>
    /// Set once so the scene hook and the Harmony patch are added only one time, however often Hook
    /// is called.
    /// </summary>
    private static bool _hooked;
    /// <summary>
    /// True once one of this mod's own suppliers has been set up; later suppliers skip resolving
    /// until the next scene load clears it.
    /// </summary>
    private static bool _bound;
    /// <summary>
    /// The drop last reported in the log, so the move message appears once per new drop rather than
    /// on every resolve.
    /// </summary>
    private static string _moved;
    private static bool _tested;
    /// <summary>
    /// Below zero means the dev test timer isn't armed yet.
    /// </summary>
    private static float _testAt = -1f;

    /// <summary>
    /// The first stash drop read for each of this mod's supplier types. Every resolve starts again
    /// from it, so a drop that another mod frees later gets the stash back home.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<System.Type, string> Original = new();

    public static void Hook(Harmony h)
    {
        if (_hooked) return;
        _hooked = true;
        try
        {
            // Check again each time the main scene loads
            MelonEvents.OnSceneWasLoaded.Subscribe((LemonAction<int, string>)((idx, name) =>
            {
                _bound = false;
                _testAt = -1f;
                _tested = false;
                if (name == "Main") Resolve();
            }), 0, false);
        }
        catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": the supplier's stash won't move if another mod uses it (" + e.Message + ")."); }
        try
        {
            // Looked up by name; if the type or method isn't there, nothing is patched and only
            // the scene-load check runs.
            var res = typeof(S1API.Entities.NPC).Assembly.GetType("S1API.Internal.Entities.SupplierRuntimeCoordinator")
                ?.GetMethod("EnsureReady", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (res != null) h?.Patch(res, prefix: new HarmonyMethod(typeof(StashRoute), nameof(BeforeReady)));
        }
        catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash as suppliers arrive (" + e.Message + ")."); }
    }

    /// <summary>
    /// Harmony fills this parameter by name, so it must keep the name of the patched method's
    /// argument.
    /// </summary>
    private static void BeforeReady(object config)
    {
        if (_bound) return;
        // Any failure is swallowed so this check never blocks a supplier's setup.
        try
        {
            // Decide the route before the supplier is set up; once one of this mod's own suppliers
            // comes through, later ones don't redo it until the next scene load.
            Resolve();
            var all = Configs();
            if (config == null || all == null) return;
            // Matched by reference: only the very config being set up, and only if it belongs to a
            // supplier class in this assembly, marks the route as bound.
            foreach (System.Collections.DictionaryEntry e in all)
                if (e.Value == config && e.Key is System.Type t && t.Assembly == typeof(StashRoute).Assembly)
                { _bound = true; break; }
        }
        catch { }
    }

    // S1API keeps every supplier's config in one dictionary keyed by class
    private static System.Collections.IDictionary Configs() =>
        typeof(S1API.Entities.NPC).GetField("TypeToBuiltSupplierDefaults", BindingFlags.Static | BindingFlags.NonPublic)
            ?.GetValue(null) as System.Collections.IDictionary;

    private static PropertyInfo StashProp(object config) =>
        config?.GetType().GetProperty("StashDeadDropGuid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

    public static void DevTestOnce()
    {
        if (_tested || !FortifyApi.DevKeys) return;
        // The first call only arms the test 30 seconds ahead on unscaled time, so a paused game
        // still counts down; it runs once per scene load, since the scene hook clears _tested.
        if (_testAt < 0f) { _testAt = UnityEngine.Time.unscaledTime + 30f; return; }
        if (UnityEngine.Time.unscaledTime < _testAt) return;
        _tested = true;
        var host = LabHost.Def?.Title;
        var all = Configs();
        var ourType = typeof(StashRoute).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t));
        var cfg = all != null && ourType != null && all.Contains(ourType) ? all[ourType] : null;
        var prop = StashProp(cfg);
        if (cfg == null || prop == null) { Kit.Log?.Msg($"Dev stash test ({host}): no supplier setup to test."); return; }
        var pack = prop.GetValue(cfg) as string;
        var prevOurs = LabHost.Rerouted;
        var prevSaved = _moved;
        // With no recorded original, the current drop is the one the probe will occupy.
        if (!Original.TryGetValue(ourType, out var ourOriginal) || string.IsNullOrEmpty(ourOriginal)) ourOriginal = pack;
        var probeType = typeof(StashRouteProbe);
        try
        {
            // A stand-in supplier of another type is put on the stash drop, the route is resolved
            // and checked, then everything the test touched is put back
            object probe;
            // The probe shares the config's type so it has the same stash property; an
            // uninitialized object is used when no parameterless constructor works.
            try { probe = System.Activator.CreateInstance(cfg.GetType(), true); }
            catch { probe = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(cfg.GetType()); }
            StashProp(probe).SetValue(probe, ourOriginal);
            // Keyed by a private nested type that is never a lab supplier, so Resolve counts it as
            // another mod's supplier on our drop.
            all[probeType] = probe;
            Resolve();
            var now = prop.GetValue(cfg) as string;
            if (string.Equals(now, ourOriginal, System.StringComparison.OrdinalIgnoreCase))
                Kit.Log?.Msg($"Dev stash test ({host}): FAILED, with another supplier at {DeadDrops.NameOf(ourOriginal)} the stash didn't move.");
            else Kit.Log?.Msg($"Dev stash test ({host}): passed. With another mod's supplier at {DeadDrops.NameOf(ourOriginal)}, {LabHost.Def.Supplier.First}'s stash would move to {DeadDrops.NameOf(now)}.");
        }
        catch (System.Exception e) { Kit.Log?.Warning($"Dev stash test ({host}): {e.Message}"); }
        finally
        {
            // Each restore step is guarded alone so one failure doesn't stop the rest; the drop
            // goes back to what it was before the test.
            try { all.Remove(probeType); } catch { }
            try { prop.SetValue(cfg, pack); } catch { }
            LabHost.Rerouted = prevOurs;
            _moved = prevSaved;
            Kit.Log?.Msg($"Dev stash test ({host}): put back; the stash stays {LabNpcs.StashWhere() ?? DeadDrops.NameOf(pack)}.");
        }
    }


    public static void Resolve()
    {
        try
        {
            var all = Configs();
            // Without S1API's table there's nothing to check.
            if (all == null) return;
            var ours = typeof(StashRoute).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t)).ToList();
            if (ours.Count == 0) return;
            foreach (var type in ours)
            {
                var cfg = all.Contains(type) ? all[type] : null;
                var prop = StashProp(cfg);
                if (cfg == null || prop == null) continue;
                // Only the first value read is stored; an empty one leaves this type alone on
                // every later resolve.
                if (!Original.TryGetValue(type, out var original)) original = Original[type] = prop.GetValue(cfg) as string;
                if (string.IsNullOrEmpty(original)) continue;
                // Reset to the original drop and clear the reroute before looking, so the result
                // depends only on who holds drops now.
                prop.SetValue(cfg, original);
                LabHost.Rerouted = null;

                // Which drop every other supplier holds, and whose it is
                var held = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                // Skips our own entry by key and keeps only the first holder of each drop; drop
                // ids compare case-insensitively.
                foreach (System.Collections.DictionaryEntry e in all)
                    if (e.Key != (object)type && e.Value != null && StashProp(e.Value)?.GetValue(e.Value) is string g && !string.IsNullOrEmpty(g) && !held.ContainsKey(g))
                        held[g] = (e.Key as System.Type)?.Name ?? "another supplier";
                // Nobody else is on our drop, so the stash stays at its original.
                if (!held.TryGetValue(original, out var who)) continue;
                // Gets every drop another supplier holds plus our original; a null result means
                // none is left.
                var free = DeadDrops.FirstFree(held.Keys, original);
                if (free == null)
                {
                    Kit.Log?.Warning(LabHost.Def.Title + ": " + DeadDrops.NameOf(original) + " is used by another mod's supplier (" + who + ") and there's no free dead drop to move to.");
                    continue;
                }
                prop.SetValue(cfg, free);
                // Recorded so the rest of the lab knows where the stash went
                LabHost.Rerouted = free;
                if (_moved != free)
                {
                    _moved = free;
                    Kit.Log?.Msg(LabHost.Def.Title + ": another mod's supplier (" + who + ") keeps its stash at "
                        + DeadDrops.NameOf(original) + ", so " + LabHost.Def.Supplier.First + "'s stash is at "
                        + DeadDrops.NameOf(free) + " instead.");
                }
            }
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash (" + e.Message + ").");
        }
    }

    private sealed class StashRouteProbe { }
}
