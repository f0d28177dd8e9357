/*
 * Hooks the game's product lookup, its mix operation and the mixing station screen and machines so
 * that a mix can only produce a product from the same id family as the product being mixed.
 * Prefixes on the operation, interface and station hooks record the source product id in the
 * shared field _src, and their postfixes restore the previous value, so the lookup postfix
 * KnownPost can see which product is being mixed while it runs. KnownPost swaps an answer from
 * outside the family for the family's own product with the same drug type and effects, or for
 * null. DevKnown reports one mix with the guard on and off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using S1API.Products;
using UnityEngine;

namespace DordeTia;

// Keeps mixing inside a product's own family. The game's answer for a mix is compared with where the product being
// mixed came from (its id prefix); when it lands outside that family, the family's own product with the same effects
// is used instead, or none at all, which behaves like any mix with no recipe.
//
// Every hook goes through HarmonyMethod(type, name) rather than annotations.
public static partial class MixGuard
{
    /// <summary>
    /// Process-wide marker in the AppDomain data. Once it is set, a later Install call returns
    /// before patching anything, and DevKnown reports the type name stored here.
    /// </summary>
    const string Key = "EldeLio.MixGuard.1";
    /// <summary>
    /// While this AppDomain slot holds any value, KnownPost leaves the game's answer alone;
    /// DevKnown sets it only around its unguarded lookup.
    /// </summary>
    const string OffKey = "EldeLio.MixGuard.off";

    static string _src;   // product id being mixed, or null outside a mix
    /// <summary>
    /// How many replacements Note has logged; it stops writing after 12.
    /// </summary>
    static int _logged;

    public static void Install()
    {
        try
        {
            // Checked and set before any patch, so the hooks are not applied a second time in the
            // same process when Install runs again.
            if (AppDomain.CurrentDomain.GetData(Key) != null) return;
            AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);
            var h = new Harmony("EldeLio.mixguard");
            var pm = typeof(Il2CppScheduleOne.Product.ProductManager);
            // Counts the hooks that took. A target that can't be found or patched adds 0 instead
            // of failing the whole install.
            int n = 0;

            // the game deciding what a set of effects is, and with which mixer
            n += Patch(h, AccessTools.Method(pm, "GetKnownProduct"), null, nameof(KnownPost));
            // GetRecipe has two overloads, so each one is picked by its parameter types.
            n += Patch(h, AccessTools.Method(pm, "GetRecipe", new[] { typeof(string), typeof(string) }), null, nameof(RecipeIdPost));
            n += Patch(h, AccessTools.Method(pm, "GetRecipe", new[] { typeof(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect>), typeof(Il2CppScheduleOne.Effects.Effect) }), null, nameof(RecipePost));

            // the mix operation itself: is the output known, and what is it
            n += Patch(h, AccessTools.Method(typeof(Il2CppScheduleOne.ObjectScripts.MixOperation), "IsOutputKnown"), nameof(OpPre), nameof(CtxPost));
            n += Patch(h, AccessTools.Method(typeof(Il2CppScheduleOne.ObjectScripts.MixOperation), "GetOutput"), nameof(OpPre), nameof(CtxPost));

            // the machines as well as the screen
            string[] uiMethods = { "UpdatePreview", "CheckForUnknownMix", "MixingDone", "StationContentsChanged", "UpdateDisplayMode", "BeginMix", "UpdateInstruction", "UpdateBeginButton" };
            // Declared finds only methods the interface type declares itself; a name it lacks
            // gives null, which Patch skips.
            foreach (var nn in uiMethods) n += Patch(h, Declared(typeof(Il2CppScheduleOne.UI.Stations.MixingStationInterface), nn), nameof(UiPre), nameof(CtxPost));
            string[] stationMethods = { "MixingDone", "MixingStart", "TryCreateOutputItems", "IsCurrentMixingOperationComplete", "DoesOutputHaveSpace" };
            // Each name is tried on both station types. On a type that doesn't declare it, nothing
            // is hooked.
            foreach (var nn in stationMethods) { n += Patch(h, Declared(typeof(Il2CppScheduleOne.ObjectScripts.MixingStation), nn), nameof(StationPre), nameof(CtxPost)); n += Patch(h, Declared(typeof(Il2CppScheduleOne.ObjectScripts.MixingStationMk2), nn), nameof(StationPre), nameof(CtxPost)); }

            ZenroLix.Kit.Log?.Msg($"Mixing guard on ({n} hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
        }
        catch (Exception e) { ZenroLix.Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
    }

    // A method the type declares itself, public or not.
    static System.Reflection.MethodInfo Declared(Type t, string name)
    {
        // DeclaredOnly keeps inherited methods out, and the first method with the name is
        // returned, whatever its overload.
        foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.NonPublic))
            if (m.Name == name) return m;
        return null;
    }

    static int Patch(Harmony h, System.Reflection.MethodInfo target, string pre, string post)
    {
        // A missing target adds nothing to the count instead of throwing.
        if (target == null) return 0;
        try
        {
            // Hooks are built by name from this class, so the named method must exist here with
            // parameters Harmony can bind. A null name means no prefix or no postfix.
            h.Patch(target,
                pre == null ? null : new HarmonyMethod(typeof(MixGuard), pre),
                post == null ? null : new HarmonyMethod(typeof(MixGuard), post));
            return 1;
        }
        catch (Exception e) { ZenroLix.Kit.Log?.Warning("Mixing guard: couldn't hook " + target.DeclaringType?.Name + "." + target.Name + ": " + e.Message); return 0; }
    }

    // --- the idea -----------------------------------------------------------------------------------

    // The prefix before the FIRST colon is where a product came from; ids without one are the game's.
    internal static string Family(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        int i = id.IndexOf(':');
        // A colon at index 0, or no colon at all, marks the game's own id: "acme:mix/x" gives
        // "acme", while "cocaine" and ":x" both give "game". A null or empty id gives "", which
        // equals only another empty id's family.
        return i <= 0 ? "game" : id.Substring(0, i).ToLowerInvariant();
    }

    static bool Off() => AppDomain.CurrentDomain.GetData(OffKey) != null;

    // And where a MACHINE's product came from.
    static string SrcOf(Il2CppScheduleOne.ObjectScripts.MixingStation s)
    {
        if (s == null) return null;
        // The running operation's product is preferred. A station with no operation falls back to
        // the product it holds, and any failure yields null.
        try { var id = s.CurrentMixOperation?.ProductID; if (!string.IsNullOrEmpty(id)) return id; } catch { }
        try { return s.GetProduct()?.ID; } catch { return null; }
    }

    // Who we are mixing for, while something asks.
    static void OpPre(Il2CppScheduleOne.ObjectScripts.MixOperation __instance, out string __state)
    {
        // The previous value goes into Harmony's __state so CtxPost can put it back after the
        // call; nested hooked calls therefore unwind to the outer product.
        __state = _src;
        // An empty id leaves the outer context in place.
        try { var id = __instance?.ProductID; if (!string.IsNullOrEmpty(id)) _src = id; } catch { }
    }

    /// <summary>
    /// Same save-and-set as OpPre, but the product comes from the interface's station through
    /// SrcOf.
    /// </summary>
    static void UiPre(Il2CppScheduleOne.UI.Stations.MixingStationInterface __instance, out string __state)
    { __state = _src; try { var id = SrcOf(__instance?.Station); if (!string.IsNullOrEmpty(id)) _src = id; } catch { } }

    /// <summary>
    /// Same as UiPre, for a station itself; SrcOf already swallows its own failures.
    /// </summary>
    static void StationPre(Il2CppScheduleOne.ObjectScripts.MixingStation __instance, out string __state)
    { __state = _src; var id = SrcOf(__instance); if (!string.IsNullOrEmpty(id)) _src = id; }

    /// <summary>
    /// Runs after each hooked call and restores what the matching prefix saved, so once the call
    /// returns _src no longer names the product that call set.
    /// </summary>
    static void CtxPost(string __state) => _src = __state;

    // Did the game produce a product from OUTSIDE the source's family? Then what goes instead is the family's own
    // answer to the same effects, or none at all.
    static void KnownPost(Il2CppScheduleOne.Product.EDrugType type, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> properties, ref Il2CppScheduleOne.Product.ProductDefinition __result)
    {
        try
        {
            // Nothing changes when the game found no product, when no hooked mixing call is
            // running, or while the guard is switched off.
            if (__result == null || _src == null || Off()) return;
            // With _src "acme:mix/x" and a game answer "cocaine", the families are "acme" and
            // "game", so the answer is replaced.
            var srcFam = Family(_src);
            if (Family(__result.ID) == srcFam) return;   // already the family's own answer
            var alt = Find(type, properties, srcFam);    // the family's own answer
            Note(_src, __result, alt);
            __result = alt;                              // null means "not a known mix"
        }
        catch { }
    }

    // A known recipe whose output lands outside the mixed product's family is no recipe: the mix
    // is worked out fresh, and KnownPost keeps that in the family.
    static void RecipeIdPost(string __0, ref Il2CppScheduleOne.Product.MixRecipe __result)
    {
        if (__result?.Output != null && !Off() && Family(__result.Output.ID) != Family(_src ?? __0)) __result = null;
    }

    static void RecipePost(ref Il2CppScheduleOne.Product.MixRecipe __result)
    {
        if (__result?.Output != null && _src != null && !Off() && Family(__result.Output.ID) != Family(_src)) __result = null;
    }

    // the family's own product with THIS effect set and drug type. Exact set match.
    static Il2CppScheduleOne.Product.ProductDefinition Find(Il2CppScheduleOne.Product.EDrugType type, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> props, string family)
    {
        // Scans every loaded product in order and returns the first one with the same drug type,
        // the requested family and exactly the same effect ids. It returns null if the manager,
        // its list or the effects are missing.
        var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
        if (pm == null || pm.AllProducts == null || props == null) return null;
        foreach (var d in pm.AllProducts)
            if (d != null && d.DrugType == type && Family(d.ID) == family && Same(d.Properties, props)) return d;
        return null;
    }

    static bool Same(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> a, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> b)
    {
        // Lists of different length never match. Order doesn't matter, and ids are compared
        // ignoring case; a null entry in b fails the match, while one in a is skipped.
        if (a == null || b == null || a.Count != b.Count) return false;
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in a) if (e != null) ids.Add(e.ID);
        foreach (var e in b) if (e == null || !ids.Contains(e.ID)) return false;
        return true;
    }

    static void Note(string src, Il2CppScheduleOne.Product.ProductDefinition wrong, Il2CppScheduleOne.Product.ProductDefinition alt)
    {
        // At most 12 replacements are logged per run, so a busy station doesn't flood the log.
        if (_logged >= 12) return;
        _logged++;
        ZenroLix.Kit.Log?.Msg($"Mixing: {src} would have turned into {wrong.Name} ({wrong.ID}), which is a different drug; " + (alt != null ? $"it makes {alt.Name} instead." : "it makes a new mix instead."));
    }

    // --- diagnostics ---------------------------------------------------------------------------------

    // What the game says about a product + one mixer, with the guard on and off.
    public static string DevKnown(string productId, string mixerId)
    {
        // The first lookup uses the guard as it stands, the second runs with OffKey set. The
        // finally clears OffKey even if that lookup throws. Output reads like "p+m -> guarded: new
        // mix {x/y} | unguarded: Name [id] {x/y} | guard in DordeTia.MixGuard".
        var guarded = Look(productId, mixerId);
        AppDomain.CurrentDomain.SetData(OffKey, "1");
        string unguarded;
        try { unguarded = Look(productId, mixerId); }
        finally { AppDomain.CurrentDomain.SetData(OffKey, null); }
        return productId + "+" + mixerId + " -> guarded: " + guarded
             + " | unguarded: " + unguarded + " | guard in " + AppDomain.CurrentDomain.GetData(Key);
    }

    static string Look(string productId, string mixerId)
    {
        try
        {
            // one mixer, standard quality
            var op = new Il2CppScheduleOne.ObjectScripts.MixOperation(productId, Il2CppScheduleOne.ItemFramework.EQuality.Standard, mixerId, 1);
            Il2CppScheduleOne.Product.ProductDefinition p;
            bool known = op.IsOutputKnown(out p);
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> eff;
            op.GetOutput(out eff);
            string e = "";
            // Effect ids are joined with "/".
            if (eff != null) foreach (var x in eff) e += (e.Length > 0 ? "/" : "") + x?.ID;
            // A result is reported as a named product only when the game calls it known and also
            // returns a definition.
            return known && p != null ? $"{p.Name} [{p.ID}] {{{e}}}" : $"new mix {{{e}}}";
        }
        catch (Exception e) { return "err " + e.Message; }
    }
}
