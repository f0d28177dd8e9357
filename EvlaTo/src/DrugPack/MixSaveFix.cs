using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Schedule2;

namespace DrugPack;

// Mixed products did not come back after reloading: S1API put them back as a stand-in.
// This patches S1API's fallback restore so the product and packaging definitions are found.
internal static class MixSaveFix
{
    static bool _done;
    static Action<string> _log;
    static int _restored;

    public static void Apply(Harmony h, Action<string> log)
    {
        // Guarded so a second Apply does not patch the restore twice.
        if (_done) return;
        _done = true;
        try
        {
            var cls = S2Asm.T("S1API.Internal.Products.CustomProductSavePersistence");
            var restore = cls == null ? null : AccessTools.Method(cls, "RestoreFallback");
            // With no such type or method, nothing is patched.
            if (restore == null) { log?.Invoke("Mixed-product save fix: not needed with this S1API."); return; }
            h.Patch(restore, transpiler: new HarmonyMethod(typeof(MixSaveFix), nameof(Transpile)));
            log?.Invoke("Mixed-product save fix applied: mixes of modded products now come back after reloading.");
            var warn = AccessTools.Method(cls, "Warn");
            if (warn != null)
                h.Patch(warn, prefix: new HarmonyMethod(typeof(MixSaveFix), nameof(WarnPrefix)));
            // The log is kept only once the patches went through, so a failed patch leaves the
            // report silent.
            _log = log;
        }
        catch (Exception e) { log?.Invoke("Mixed-product save fix failed: " + e.Message); }
    }

    // Drops the fallback warning for our own mixed products. Returning false drops the line,
    // and the restore after it is unchanged. Counted and reported once.
    static bool WarnPrefix(string message)
    {
        // Only fallback warnings about ids that start with 'eldelio. and contain :mix/ are
        // dropped. Every other message passes through.
        if (message == null || message.IndexOf("asset-free fallback", StringComparison.Ordinal) < 0) return true;
        if (message.IndexOf("'eldelio.", StringComparison.OrdinalIgnoreCase) < 0 || message.IndexOf(":mix/", StringComparison.OrdinalIgnoreCase) < 0) return true;
        _restored++;
        // The report starts at the first drop. It waits two frames so the rest of the pass is
        // counted, then resets the count for the next load.
        if (_restored == 1)
        {
            // One report for the whole pass, after the restore lines have settled.
            try { Co.Start(Report()); } catch { }
        }
        return false;
    }

    static IEnumerator Report()
    {
        yield return null;
        yield return null;
        _log?.Invoke("Restored " + _restored + " mixed product(s) from the save.");
        _restored = 0;
    }

    // The restore's isinst checks against the product and packaging definitions are rewritten
    // to call helpers that also try IL2CppInterop's TryCast, so a definition behind an Il2Cpp
    // object is matched. Everything else about the restore is unchanged.
    static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> code)
    {
        foreach (var ci in code)
        {
            // isinst pops one object and pushes it or null. A static call taking one object and
            // returning the type keeps the same stack shape.
            if (ci.opcode == OpCodes.Isinst && ci.operand is Type t)
            {
                if (t == typeof(Il2CppScheduleOne.Product.ProductDefinition))
                {
                    ci.opcode = OpCodes.Call; ci.operand = AccessTools.Method(typeof(MixSaveFix), nameof(AsProduct));
                }
                else if (t == typeof(Il2CppScheduleOne.Product.Packaging.PackagingDefinition))
                {
                    ci.opcode = OpCodes.Call; ci.operand = AccessTools.Method(typeof(MixSaveFix), nameof(AsPackaging));
                }
            }
            yield return ci;
        }
    }

    public static Il2CppScheduleOne.Product.ProductDefinition AsProduct(object o)
    {
        if (o is Il2CppScheduleOne.Product.ProductDefinition p) return p;
        // Anything that is not an Il2Cpp object, or does not cast, gives null, just as isinst
        // would.
        try { return (o as Il2CppObjectBase)?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>(); }
        catch { return null; }
    }

    public static Il2CppScheduleOne.Product.Packaging.PackagingDefinition AsPackaging(object o)
    {
        if (o is Il2CppScheduleOne.Product.Packaging.PackagingDefinition p) return p;
        try { return (o as Il2CppObjectBase)?.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>(); }
        catch { return null; }
    }

    static float _reportAt = -1f;
}
