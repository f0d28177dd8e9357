/*
 * Reads and writes S1API's private supplier table and each setup's stash guid through reflection.
 * Hook sets up two triggers: a scene-load subscription and a Harmony prefix on S1API's readiness
 * method. Both triggers lead to Resolve, which first puts each of our setups back on the home guid
 * recorded in Original and then moves it if another entry holds that guid. The result goes into
 * LabHost.Rerouted. DevTestOnce is meant to be called repeatedly: its first call in a scene arms a
 * timer, and it runs once per scene.
 */
using System.Collections;
using System.Reflection;
using DP_DmtLab.ElleFen;
using DP_DmtLab.ZenroLix;
using MelonLoader;
using S1API.Entities;

namespace DP_DmtLab.DordeTia;

/// Keeps the lab supplier's stash off dead drops that another mod's supplier uses.
/// S1API keeps every supplier's setup in one table. When the Main scene loads, and again
/// each time S1API readies a supplier until one of ours is readied, each of our supplier
/// setups goes back to its own spot. It moves to the first free dead drop when another
/// mod's supplier keeps its stash there.
internal static class StashRoute
{
    /// <summary>
    /// Maps each of our supplier types to the guid its setup held the first time Resolve saw it, so
    /// a rerouted guid is never mistaken for the home on a later run.
    /// </summary>
    private static readonly Dictionary<Type, string> Original = new();
    /// <summary>
    /// _hooked makes Hook do its work once; _bound stops the prefix checks once one of ours is
    /// readied, until the next scene load clears it.
    /// </summary>
    private static bool _hooked, _bound;
    /// <summary>
    /// Last guid a move was logged for, so repeated runs that land on the same free drop log it
    /// once.
    /// </summary>
    private static string _moved;

    public static void Hook(HarmonyLib.Harmony h)
    {
        if (_hooked) return;
        _hooked = true;
        try
        {
            // Every scene load resets the prefix latch and the dev test timer, but only the Main
            // scene triggers a resolve here.
            MelonEvents.OnSceneWasLoaded.Subscribe((_, name) =>
            {
                _bound = false;
                _testAt = -1f;
                _tested = false;
                if (name == "Main") Resolve();
            });
        }
        catch (Exception e)
        {
            Kit.Log?.Warning(LabHost.Def?.Title + ": the supplier's stash won't move if another mod uses it (" + e.Message + ").");
        }
        // Also check each time a supplier is readied, as a backstop.
        try
        {
            // The coordinator is looked up by name in the assembly that defines NPC; if the type
            // or method is absent, no patch is made and only scene loads trigger checks.
            var m = typeof(NPC).Assembly.GetType("S1API.Internal.Entities.SupplierRuntimeCoordinator")
                ?.GetMethod("EnsureReady", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) h?.Patch(m, prefix: new HarmonyLib.HarmonyMethod(typeof(StashRoute), nameof(BeforeReady)));
        }
        catch (Exception e)
        {
            Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash as suppliers arrive (" + e.Message + ").");
        }
    }

    /// Checks the stash again, until the setup being readied is one of our own suppliers'.
    private static void BeforeReady(object config)
    {
        if (_bound) return;
        try
        {
            // Resolve runs before the match check, so the readied setup that turns out to be ours
            // is still resolved on this call.
            Resolve();
            var defaults = Configs();
            if (config == null || defaults == null) return;
            foreach (DictionaryEntry kv in defaults)
            {
                // A match needs the very object stored as the table value and a key type from this
                // mod's assembly.
                if (kv.Value == config && kv.Key is Type t && t.Assembly == typeof(StashRoute).Assembly)
                {
                    _bound = true;
                    break;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Null when the field is missing or isn't an IDictionary, which makes Resolve and BeforeReady
    /// stop early.
    /// </summary>
    private static IDictionary Configs() =>
        typeof(NPC).GetField("TypeToBuiltSupplierDefaults", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as IDictionary;

    /// <summary>
    /// Null for a null setup or for a type without the property.
    /// </summary>
    private static PropertyInfo StashProp(object config) =>
        config?.GetType().GetProperty("StashDeadDropGuid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// Dev-only check, run once 30 seconds after a scene loads: a probe supplier is put on
    /// the stash's own spot, the stash should move off it, then everything is put back.
    private static float _testAt = -1f;
    private static bool _tested;
    public static void DevTestOnce()
    {
        // Needs dev keys; the first call per scene sets a deadline 30 unscaled seconds ahead, and
        // calls before that deadline return.
        if (_tested || !FortifyApi.DevKeys) return;
        if (_testAt < 0f) { _testAt = UnityEngine.Time.unscaledTime + 30f; return; }
        if (UnityEngine.Time.unscaledTime < _testAt) return;
        _tested = true;
        string title = LabHost.Def?.Title;
        var defaults = Configs();
        Type ours = typeof(StashRoute).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t));
        object cfg = defaults != null && ours != null && defaults.Contains(ours) ? defaults[ours] : null;
        PropertyInfo prop = StashProp(cfg);
        if (cfg == null || prop == null) { Kit.Log?.Msg($"Dev stash test ({title}): no supplier setup to test."); return; }
        string keep = prop.GetValue(cfg) as string;

        string before = LabHost.Rerouted;
        string beforeMoved = _moved;
        Original.TryGetValue(ours, out string homeSpot);
        // Falls back to the current guid when Resolve never recorded a home for this type.
        if (string.IsNullOrEmpty(homeSpot)) homeSpot = keep;
        // A private empty type keys the probe, so it can't overwrite a real supplier's entry.
        var probeKey = typeof(StashRouteProbe);
        try
        {
            object probe;
            // The probe shares the setup's type so StashProp finds the same property; without a
            // usable parameterless constructor an uninitialized instance is used.
            try { probe = Activator.CreateInstance(cfg.GetType(), true); }
            catch { probe = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(cfg.GetType()); }
            StashProp(probe).SetValue(probe, homeSpot);
            defaults[probeKey] = probe;
            Resolve();
            string seen = prop.GetValue(cfg) as string;
            Kit.Log?.Msg($"Dev stash test ({title}): "
                + (!string.Equals(seen, homeSpot, StringComparison.OrdinalIgnoreCase)
                    ? $"passed. With another mod's supplier at {DeadDrops.NameOf(homeSpot)}, {LabHost.Def.Supplier.First}'s stash would move to {DeadDrops.NameOf(seen)}."
                    : $"FAILED, with another supplier at {DeadDrops.NameOf(homeSpot)} the stash didn't move."));
        }
        catch (Exception e)
        {
            Kit.Log?.Warning($"Dev stash test ({title}): {e.Message}");
        }
        finally
        {
            // The table and guid restores each swallow their own errors, so the Rerouted and
            // _moved restores still run.
            try { defaults.Remove(probeKey); } catch { }
            try { prop.SetValue(cfg, keep); } catch { }
            LabHost.Rerouted = before;
            _moved = beforeMoved;
            Kit.Log?.Msg($"Dev stash test ({title}): put back; the stash stays {LabNpcs.StashWhere() ?? DeadDrops.NameOf(keep)}.");
        }
    }

    /// Keep the lab supplier's stash off spots used by other mods' suppliers.
    public static void Resolve()
    {
        try
        {
            var defaults = Configs();
            if (defaults == null) return;
            // Every concrete LabSupplierNpc subclass in this assembly is checked against all other
            // table entries.
            var ours = typeof(StashRoute).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(LabSupplierNpc).IsAssignableFrom(t)).ToList();
            if (ours.Count == 0) return;

            foreach (var type in ours)
            {
                object cfg = defaults.Contains(type) ? defaults[type] : null;
                if (cfg == null) continue;
                PropertyInfo pStash = StashProp(cfg);
                if (pStash == null) continue;
                // The first value seen becomes the fixed home; an empty home skips the type.
                if (!Original.TryGetValue(type, out string home)) home = Original[type] = pStash.GetValue(cfg) as string;
                if (string.IsNullOrEmpty(home)) continue;

                // Going back home first lets the stash return once a clash clears. Rerouted is
                // cleared per type, so with several of ours the last one processed decides it.
                pStash.SetValue(cfg, home);  // start on our own spot
                LabHost.Rerouted = null;

                var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);  // guid -> who for
                foreach (DictionaryEntry kv in defaults)
                {
                    if (kv.Key == type || kv.Value == null) continue;
                    string guid = StashProp(kv.Value)?.GetValue(kv.Value) as string;
                    // Other entries, our own other supplier types included, mark their guids taken
                    // under the first key name seen for each.
                    if (!string.IsNullOrEmpty(guid) && !taken.ContainsKey(guid)) taken[guid] = (kv.Key as Type)?.Name ?? "another supplier";
                }
                if (taken.TryGetValue(home, out string who))
                {
                    string free = DeadDrops.FirstFree(taken.Keys, home);
                    // With nothing free the stash stays on home and the next type is checked.
                    if (free == null) { Kit.Log?.Warning($"{LabHost.Def.Title}: {DeadDrops.NameOf(home)} is used by another mod's supplier ({who}) and there's no free dead drop to move to."); continue; }
                    pStash.SetValue(cfg, free);
                    LabHost.Rerouted = free;
                    if (_moved != free)
                    {
                        _moved = free;
                        Kit.Log?.Msg($"{LabHost.Def.Title}: another mod's supplier ({who}) keeps its stash at {DeadDrops.NameOf(home)}, so {LabHost.Def.Supplier.First}'s stash is at {DeadDrops.NameOf(free)} instead.");
                    }
                }
            }
        }
        catch (Exception e)
        {
            Kit.Log?.Warning(LabHost.Def?.Title + ": checking the supplier's stash (" + e.Message + ").");
        }
    }

    private sealed class StashRouteProbe
    {
    }
}
