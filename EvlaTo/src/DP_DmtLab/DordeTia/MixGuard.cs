using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne;
using DP_DmtLab.ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace DP_DmtLab.DordeTia;

/// <summary>
/// A lab mod gives its products ids under its own namespace. Vanilla mixing only matches effects, so a product
/// from one family can turn into a product of another family that has the same effects. The guard keeps the
/// result in the family of the product being mixed. Only the game's own methods are hooked.
/// </summary>
public static partial class MixGuard
{
    // Published in the AppDomain, so only the first copy of the guard installs its hooks.
    private const string Key = "EldeLio.MixGuard.1";
    /// <summary>
    /// While this AppDomain entry is set, KnownPost leaves results as the game made them. DevKnown
    /// sets it only around one lookup.
    /// </summary>
    private const string OffKey = "EldeLio.MixGuard.off";
    /// <summary>
    /// Empty when no hooked call is running, so outside mixing, KnownPost changes nothing.
    /// </summary>
    private static string _src;    // the product id in the slot whose mix is being computed right now
    private static int _logged;

    public static void Install()
    {
        try
        {
            // When another copy of the guard has already published the key, this returns before a
            // Harmony instance exists, so the hooks are never installed twice.
            if (AppDomain.CurrentDomain.GetData(Key) != null)
                return;
            AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);
            var h = new Harmony("EldeLio.mixguard");
            var t = typeof(ProductManager);
            int n = 0;

            // Swapping the known product after the game picks it is what keeps a mix in its
            // family.
            n += Patch(h, AccessTools.Method(t, nameof(ProductManager.GetKnownProduct)), null, nameof(KnownPost));
            n += Patch(h, AccessTools.Method(t, nameof(ProductManager.GetRecipe),
                new[] { typeof(string), typeof(string) }), null, nameof(RecipeIdPost));
            n += Patch(h, AccessTools.Method(t, nameof(ProductManager.GetRecipe),
                new[] { typeof(Il2CppSystem.Collections.Generic.List<Effect>), typeof(Effect) }), null, nameof(RecipePost));
            // Each hooked call saves the current context, sets its own, and restores the saved one
            // on return. Nested hooked calls therefore leave the outer context intact, such as a
            // window method that calls GetOutput.
            n += Patch(h, AccessTools.Method(typeof(Il2CppScheduleOne.ObjectScripts.MixOperation), nameof(Il2CppScheduleOne.ObjectScripts.MixOperation.IsOutputKnown)), nameof(OpPre), nameof(CtxPost));
            n += Patch(h, AccessTools.Method(typeof(Il2CppScheduleOne.ObjectScripts.MixOperation), nameof(Il2CppScheduleOne.ObjectScripts.MixOperation.GetOutput)), nameof(OpPre), nameof(CtxPost));

            // The mixing window resolves the result itself, from its own station, so each of these runs with
            // the station's product as the context.
            // declared on the type itself, so one name means one method
            foreach (string name in new[] { "UpdatePreview", "CheckForUnknownMix", "MixingDone", "StationContentsChanged", "UpdateDisplayMode", "BeginMix", "UpdateInstruction", "UpdateBeginButton" })
                n += Patch(h, Declared(typeof(MixingStationInterface), name), nameof(UiPre), nameof(CtxPost));

            // And the station itself: what it starts, finishes and stores.
            foreach (string name in new[] { "MixingDone", "MixingStart", "TryCreateOutputItems", "IsCurrentMixingOperationComplete", "DoesOutputHaveSpace" })
            {
                // Both station types are hooked because Declared ignores inherited methods. If a
                // name isn't declared on a type, that hook is skipped and counts as 0.
                n += Patch(h, Declared(typeof(MixingStation), name), nameof(StationPre), nameof(CtxPost));
                n += Patch(h, Declared(typeof(MixingStationMk2), name), nameof(StationPre), nameof(CtxPost));
            }

            ZenroLix.Kit.Log?.Msg($"Mixing guard on ({n} hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
        }
        catch (Exception e) { ZenroLix.Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
    }

    // The method a type declares itself under this name, not one it inherits.
    private static System.Reflection.MethodInfo Declared(Type t, string name)
    {
        // Takes the first method with this name, so an overloaded name would hook only one
        // overload.
        foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            if (m.Name == name) return m;
        return null;
    }

    private static int Patch(Harmony h, System.Reflection.MethodInfo target, string pre, string post)
    {
        // A missing target counts as 0 hooks, so the logged total shows how many took.
        if (target == null) return 0;
        try
        {
            h.Patch(target,
                prefix: pre == null ? null : new HarmonyMethod(typeof(MixGuard), pre),
                postfix: post == null ? null : new HarmonyMethod(typeof(MixGuard), post));
            return 1;
        }
        // a method changing signature shouldn't take the rest of the mixing logic down with it
        catch (Exception e) { ZenroLix.Kit.Log?.Warning("Mixing guard: couldn't hook " + target.DeclaringType?.Name + "." + target.Name + ": " + e.Message); return 0; }
    }

    // the lab's namespace is its id's prefix; vanilla drugs have no colon at all
    internal static string Family(string id)
    {
        // With no id, this returns "", which no product's family equals. For example, "Acme:mix/x"
        // gives "acme", while "meth" and ":x" both give "game" because the colon must come after
        // at least one character.
        if (string.IsNullOrEmpty(id)) return "";
        int colon = id.IndexOf(':');
        return colon > 0 ? id.Substring(0, colon).ToLowerInvariant() : "game";
    }

    private static bool Off() => AppDomain.CurrentDomain.GetData(OffKey) != null;

    private static string SrcOf(MixingStation s)
    {
        if (s == null) return null;
        // The running operation's product comes first, and the product in the station is the
        // fallback. Each read has its own try, so a failing first read still allows the second.
        try { var id = s.CurrentMixOperation?.ProductID; if (!string.IsNullOrEmpty(id)) return id; } catch { }
        try { return s.GetProduct()?.ID; } catch { return null; }
    }

    private static void OpPre(Il2CppScheduleOne.ObjectScripts.MixOperation __instance, out string __state)
    {
        // Taken even when _src stays unchanged, so CtxPost always puts back what was there before.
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
        // An empty id keeps the outer context rather than clearing it.
        if (!string.IsNullOrEmpty(id)) _src = id;
    }

    private static void CtxPost(string __state)
    {
        _src = __state;
    }

    private static void KnownPost(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> properties,
                                  ref ProductDefinition __result)
    {
        try
        {
            if (__result == null || _src == null || Off()) return;
            string fam = Family(_src);
            // This also covers the mix landing on a product of its own family, which is left
            // unchanged.
            if (Family(__result.ID) == fam) return; // already a product of the same family
            var fixed_ = Find(type, properties, fam);
            Note(_src, __result, fixed_);
            __result = fixed_; // null when the family has no such product: the mix then counts as new
        }
        catch { }
    }

    private static ProductDefinition Find(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> props, string family)
    {
        var pm = NetworkSingleton<ProductManager>.Instance;
        if (pm == null || pm.AllProducts == null || props == null) return null;
        foreach (var p in pm.AllProducts)
        {
            // A match needs the same drug type, the same family and the same effects.
            if (p == null || p.DrugType != type || Family(p.ID) != family) continue;
            if (Same(p.Properties, props)) return p;
        }
        return null;
    }

    private static bool Same(Il2CppSystem.Collections.Generic.List<Effect> a, Il2CppSystem.Collections.Generic.List<Effect> b)
    {
        // Effect order doesn't matter, and ids are compared ignoring case.
        if (a == null || b == null || a.Count != b.Count) return false;
        var need = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in a) if (e != null) need.Add(e.ID);
        foreach (var e in b) if (e == null || !need.Contains(e.ID)) return false;
        return true;
    }

    private static void Note(string src, ProductDefinition wrong, ProductDefinition alt)
    {
        if (_logged >= 12) return; // only the first few
        _logged++;
        ZenroLix.Kit.Log?.Msg("Mixing: " + src + " would have turned into " + wrong.Name + " (" + wrong.ID + "), which is a different drug; "
            + (alt != null ? "it makes " + alt.Name + " instead." : "it makes a new mix instead."));
    }

    // dev command: what a product and a mixer make with the guard and without it
    public static string DevKnown(string productId, string mixerId)
    {
        string was = Look(productId, mixerId);
        // The second lookup runs unguarded. finally clears the flag so real mixes never run with
        // the guard off.
        AppDomain.CurrentDomain.SetData(OffKey, "1");
        string unguarded;
        try { unguarded = Look(productId, mixerId); }
        finally { AppDomain.CurrentDomain.SetData(OffKey, null); }
        return productId + "+" + mixerId + " -> guarded: " + was + " | unguarded: " + unguarded
            + " | guard in " + AppDomain.CurrentDomain.GetData(Key)?.ToString();
    }

    private static string Look(string productId, string mixerId)
    {
        try
        {
            // A throwaway operation of quantity 1 at Standard quality. Its calls go through the
            // hooked methods, so OpPre makes productId the context.
            var op = new Il2CppScheduleOne.ObjectScripts.MixOperation(productId, Il2CppScheduleOne.ItemFramework.EQuality.Standard, mixerId, 1);
            ProductDefinition def;
            bool known = op.IsOutputKnown(out def);
            Il2CppSystem.Collections.Generic.List<Effect> effects;
            op.GetOutput(out effects);
            string eff = "";
            if (effects != null) foreach (var e in effects) eff += (eff.Length > 0 ? "/" : "") + (e?.ID);
            // When the output isn't known, this reports "new mix" together with its effect ids.
            return known && def != null ? def.Name + " [" + def.ID + "] {" + eff + "}" : "new mix {" + eff + "}";
        }
        catch (Exception e) { return "err " + e.Message; }
    }
}
