// Mixing guard. Weed mixes stay weed, and lab drugs can only mix into
// drugs from the same lab. Whatever drug you start with, you end up with one
// of its own family, or a new mix.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;
using DP_PoppyLab.ZenroLix;
using UnityEngine;

namespace DP_PoppyLab.DordeTia;

/// <summary>
/// Stops the mixing station from turning a drug into a known product of another family. Prefix
/// hooks on mix operations, the station UI and both station classes record the bench product in
/// _src. The matching postfix restores the value saved before the call, so nested hooked calls
/// leave the outer product in place. The GetKnownProduct postfix compares the result's family with
/// that of _src; when they differ, it swaps in the same-family product with the same drug type and
/// effects, or null. Install must run first, and an AppDomain flag lets only one loaded copy
/// install.
/// </summary>
public static class MixGuard
{
    /// <summary>
    /// AppDomain slot shared by every loaded copy. A value here means the hooks are already in, and
    /// it holds the installing type's full name, which DevKnown prints.
    /// </summary>
    private const string Key = "EldeLio.MixGuard.1";
    /// <summary>
    /// While this slot holds any value, Off() is true and KnownPost leaves results alone; DevKnown
    /// sets it only around its unguarded lookup.
    /// </summary>
    private const string OffKey = "EldeLio.MixGuard.off";
    // the product on the bench while a mix is being chosen
    private static string _src;
    /// <summary>
    /// Number of swaps Note has logged so far; once it reaches 12, Note writes nothing more.
    /// </summary>
    private static int _logged;

    // Run once per game. Several mod copies can carry this file; the first
    // one in wins so the patch is only installed once.
    public static void Install()
    {
        try
        {
            // The flag is checked and set before any patching, so a second copy returns here even
            // if this copy later fails to hook some methods.
            if (AppDomain.CurrentDomain.GetData(Key) != null) return;
            AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);
            var h = new Harmony("EldeLio.mixguard");
            var pm = typeof(ProductManager);
            // Counts only hooks that actually went in, since Patch returns 0 for a missing method
            // or a failed patch.
            int n = 0;
            n += Patch(h, AccessTools.Method(pm, "GetKnownProduct"), null, "KnownPost");
            n += Patch(h, AccessTools.Method(pm, "GetRecipe", new[] { typeof(string), typeof(string) }), null, "RecipeIdPost");
            n += Patch(h, AccessTools.Method(pm, "GetRecipe", new[]
            {
                typeof(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect>),
                typeof(Il2CppScheduleOne.Effects.Effect)
            }), null, "RecipePost");

            // remember which drug is on the bench
            n += Patch(h, AccessTools.Method(typeof(MixOperation), nameof(MixOperation.IsOutputKnown)), "OpPre", "CtxPost");
            n += Patch(h, AccessTools.Method(typeof(MixOperation), nameof(MixOperation.GetOutput)), "OpPre", "CtxPost");

            // Each UI entry point that may ask for a mix result records the station's product
            // first, so lookups made inside see the right source.
            foreach (var m in new[] { "UpdatePreview", "CheckForUnknownMix", "MixingDone",
                "StationContentsChanged", "UpdateDisplayMode", "BeginMix", "UpdateInstruction", "UpdateBeginButton" })
                n += Patch(h, Declared(typeof(MixingStationInterface), m), "UiPre", "CtxPost");
            foreach (var m in new[] { "MixingDone", "MixingStart", "TryCreateOutputItems", "IsCurrentMixingOperationComplete", "DoesOutputHaveSpace" })
            {
                // Both station classes are hooked separately because Declared ignores inherited
                // methods.
                n += Patch(h, Declared(typeof(MixingStation), m), "StationPre", "CtxPost");
                n += Patch(h, Declared(typeof(MixingStationMk2), m), "StationPre", "CtxPost");
            }

            Kit.Log?.Msg($"Mixing guard on ({n} hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
        }
        catch (Exception e) { Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
    }

    /// <summary>
    /// Returns the first instance method of that name declared on t itself, public or not; with
    /// overloads, which one comes back follows reflection order.
    /// </summary>
    private static MethodInfo Declared(Type t, string name)
    {
        foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (m.Name == name) return m;
        return null;
    }

    private static int Patch(Harmony h, MethodInfo target, string pre, string post)
    {
        // A name that wasn't found counts as no hook and logs nothing.
        if (target == null) return 0;
        try
        {
            h.Patch(target,
                prefix: pre == null ? null : new HarmonyMethod(typeof(MixGuard), pre),
                postfix: post == null ? null : new HarmonyMethod(typeof(MixGuard), post));
            return 1;
        }
        catch (Exception e)
        {
            Kit.Log?.Warning($"Mixing guard: couldn't hook {target.DeclaringType?.Name}.{target.Name}: {e.Message}");
            return 0;
        }
    }

    // Which game a drug belongs to. Vanilla drugs have no colon.
    internal static string Family(string id)
    {
        // Examples: "Poppy:og_kush" gives "poppy", "ogkush" gives "game", and ":x" also gives
        // "game" because a colon at position 0 counts as none.
        if (string.IsNullOrEmpty(id)) return "";
        int i = id.IndexOf(':');
        return i <= 0 ? "game" : id.Substring(0, i).ToLowerInvariant();
    }

    private static bool Off() { return AppDomain.CurrentDomain.GetData(OffKey) != null; }

    private static string SrcOf(MixingStation s)
    {
        // Prefers the running operation's product id and falls back to the product in the station;
        // any exception yields null, so the caller keeps its current _src.
        if (s == null) return null;
        try { var id = s.CurrentMixOperation?.ProductID; if (!string.IsNullOrEmpty(id)) return id; } catch { }
        try { return s.GetProduct()?.ID; } catch { return null; }
    }

    private static void OpPre(MixOperation __instance, out string __state)
    {
        // __state carries the previous source to CtxPost, which restores it after the call; an
        // empty or unreadable id leaves _src as it was.
        __state = _src;
        try { var id = __instance?.ProductID; if (!string.IsNullOrEmpty(id)) _src = id; } catch { }
    }

    private static void UiPre(MixingStationInterface __instance, out string __state)
    {
        __state = _src;
        try { var id = SrcOf(__instance?.Station); if (!string.IsNullOrEmpty(id)) _src = id; } catch { }
    }

    private static void StationPre(MixingStation __instance, out string __state)
    {
        __state = _src;
        var id = SrcOf(__instance);
        if (!string.IsNullOrEmpty(id)) _src = id;
    }

    /// <summary>
    /// Shared postfix for every context hook: after the call, _src goes back to what it was before,
    /// which is null outside any hooked call.
    /// </summary>
    private static void CtxPost(string __state) { _src = __state; }

    private static void KnownPost(EDrugType type, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> properties,
        ref ProductDefinition __result)
    {
        try
        {
            // Nothing to check without a result or a recorded bench product, or while DevKnown has
            // the guard off.
            if (__result == null || _src == null || Off()) return;
            var fam = Family(_src);
            // Example: _src "poppy:a" and a result with a colon-less id give families "poppy" and
            // "game", so the search below runs.
            if (Family(__result.ID) == fam) return;   // already in its own family
            var alt = Find(type, properties, fam);
            // Logged before the swap so the message can still name the product that would have
            // come out.
            Note(_src, __result, alt);
            __result = alt;                           // a drug from the right lab, or a new mix
        }
        catch { }
    }

    // the real drug with exactly these effects, from the given family
    private static ProductDefinition Find(EDrugType type, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> props, string family)
    {
        var pm = ProductManager.Instance;
        if (pm == null || pm.AllProducts == null || props == null) return null;
        foreach (var d in pm.AllProducts)
        {
            // Only products of the same drug type and family qualify; the first whose effects
            // match, in AllProducts order, is returned.
            if (d == null || d.DrugType != type) continue;
            if (Family(d.ID) != family) continue;
            if (Same(d.Properties, props)) return d;
        }
        return null;
    }

    private static bool Same(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> a,
        Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> b)
    {
        // Matches by count and membership: every effect id in b must appear among a's ids,
        // ignoring case; null entries in a are skipped but still counted.
        if (a == null || b == null || a.Count != b.Count) return false;
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in a) if (e != null) ids.Add(e.ID);
        foreach (var e in b) if (e == null || !ids.Contains(e.ID)) return false;
        return true;
    }

    private static void Note(string src, ProductDefinition wrong, ProductDefinition alt)
    {
        if (_logged >= 12) return;
        _logged++;
        Kit.Log?.Msg($"Mixing: {src} would have turned into {wrong.Name} ({wrong.ID}), which is a different drug; {(alt != null ? "it makes " + alt.Name + " instead." : "it makes a new mix instead.")}");
    }

    // Developer read-out: what the game says the result of two
    // products in the mixer is, with this guard on and with it off.
    public static string DevKnown(string productId, string mixerId)
    {
        // The first lookup runs with the guard active; the second runs with OffKey set so
        // KnownPost returns early, and finally clears it even if that lookup throws.
        var guarded = Look(productId, mixerId);
        AppDomain.CurrentDomain.SetData(OffKey, "1");
        string raw;
        try { raw = Look(productId, mixerId); }
        finally { AppDomain.CurrentDomain.SetData(OffKey, null); }
        return $"{productId}+{mixerId} -> guarded: {guarded} | unguarded: {raw} | guard in {AppDomain.CurrentDomain.GetData(Key)}";
    }

    private static string Look(string productId, string mixerId)
    {
        try
        {
            // Builds a throwaway operation at Standard quality; its hooked IsOutputKnown and
            // GetOutput make OpPre record productId as the source.
            var op = new MixOperation(productId, Il2CppScheduleOne.ItemFramework.EQuality.Standard, mixerId, 1);
            bool known = op.IsOutputKnown(out var def);
            op.GetOutput(out var effs);
            string ef = "";
            if (effs != null) foreach (var e in effs) ef += (ef.Length > 0 ? "/" : "") + e?.ID;
            // Shows name, id and the effect ids joined by "/" when the output is known, otherwise
            // only the effects.
            return known && def != null ? $"{def.Name} [{def.ID}] {{{ef}}}" : $"new mix {{{ef}}}";
        }
        catch (Exception e) { return "err " + e.Message; }
    }
}
