/*
 * Hooks the game's product lookup with Harmony so that a mix keeps the family of the product it
 * started from, where the family is the ID text before the first colon. Prefix hooks on mix
 * operations, the mixing station interface and both station types record the current source
 * product ID in _src. Each matching postfix puts back the value saved in __state, so nested hooked
 * calls unwind to the outer context. While _src is set, KnownPost checks each product that
 * GetKnownProduct returns and, if its family differs, swaps in a same-family product with the same
 * drug type and effects, or null. DevKnown runs one mix with and without that rewrite for
 * comparison.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;
using DP_AngelDustLab.ZenroLix;

namespace DP_AngelDustLab.DordeTia
{
    public static class MixGuard
    {
        /// <summary>
        /// Kept in AppDomain data rather than a static field, so every copy of this class loaded
        /// into the process sees one flag and only the first Install hooks anything; the stored
        /// value names the type that did it.
        /// </summary>
        private const string Key = "EldeLio.MixGuard.1";
        /// <summary>
        /// Any non-null value here makes KnownPost leave results alone; DevKnown sets and clears
        /// it.
        /// </summary>
        private const string OffKey = "EldeLio.MixGuard.off";
        /// <summary>
        /// Product ID of the mix being worked on, or null outside any hooked call.
        /// </summary>
        private static string _src;
        /// <summary>
        /// Number of swaps logged by Note, which stops writing after 12.
        /// </summary>
        private static int _logged;

        public static void Install()
        {
            try
            {
                if (AppDomain.CurrentDomain.GetData(Key) != null) { return; }
                AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);

                var h = new Harmony("EldeLio.mixguard");
                var station = typeof(ProductManager);
                int n = 0;

                n += Patch(h, AccessTools.Method(station, "GetKnownProduct"), null, "KnownPost");
                n += Patch(h, AccessTools.Method(station, "GetRecipe", new Type[] { typeof(string), typeof(string) }), null, "RecipeIdPost");
                n += Patch(h, AccessTools.Method(station, "GetRecipe", new Type[] { typeof(Il2CppSystem.Collections.Generic.List<Effect>), typeof(Effect) }), null, "RecipePost");
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "IsOutputKnown"), "OpPre", "CtxPost");
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "GetOutput"), "OpPre", "CtxPost");
                // Each interface method runs with the station's source product as context, so
                // product lookups made during it are judged against that product.
                foreach (var mi in new[] { "UpdatePreview", "CheckForUnknownMix", "MixingDone", "StationContentsChanged", "UpdateDisplayMode", "BeginMix", "UpdateInstruction", "UpdateBeginButton" })
                {
                    n += Patch(h, Declared(typeof(MixingStationInterface), mi), "UiPre", "CtxPost");
                }
                foreach (var mi in new[] { "MixingDone", "MixingStart", "TryCreateOutputItems", "IsCurrentMixingOperationComplete", "DoesOutputHaveSpace" })
                {
                    n += Patch(h, Declared(typeof(MixingStation), mi), "StationPre", "CtxPost");
                    n += Patch(h, Declared(typeof(MixingStationMk2), mi), "StationPre", "CtxPost");
                }
                Kit.Log?.Msg("Mixing guard on (" + n + " hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
            }
            catch (Exception e) { Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
        }

        /// <summary>
        /// Matches by name among instance methods declared on t itself, not inherited ones; the
        /// first overload found wins, and null makes Patch skip it.
        /// </summary>
        private static System.Reflection.MethodInfo Declared(Type t, string name)
        {
            foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (m.Name == name) { return m; }
            }
            return null;
        }

        /// <summary>
        /// Returns 1 for an applied hook and 0 for a missing target or a Harmony failure, which is
        /// logged and not rethrown, so one bad hook does not stop the others.
        /// </summary>
        private static int Patch(Harmony h, System.Reflection.MethodInfo target, string pre, string post)
        {
            if (target == null) { return 0; }
            try { h.Patch(target, pre == null ? null : new HarmonyMethod(typeof(MixGuard), pre), post == null ? null : new HarmonyMethod(typeof(MixGuard), post)); return 1; }
            catch (Exception e) { Kit.Log?.Warning("Mixing guard: couldn't hook " + target.DeclaringType?.Name + "." + target.Name + ": " + e.Message); return 0; }
        }

        /// <summary>
        /// Examples: "Lab:mix/x" gives "lab", "kush" with no colon and ":x" with a leading colon
        /// both give "game", and null or empty gives "".
        /// </summary>
        internal static string Family(string id)
        {
            if (string.IsNullOrEmpty(id)) { return ""; }
            int i = id.IndexOf(':');
            return i <= 0 ? "game" : id.Substring(0, i).ToLowerInvariant();
        }

        private static bool Off() { return AppDomain.CurrentDomain.GetData(OffKey) != null; }

        /// <summary>
        /// Prefers the running mix operation's product and falls back to the product held by the
        /// station; each read is guarded separately, so a failure in the first still tries the
        /// second.
        /// </summary>
        private static string SrcOf(MixingStation s)
        {
            if (s == null) { return null; }
            try { var op = s.CurrentMixOperation; if (op != null && !string.IsNullOrEmpty(op.ProductID)) { return op.ProductID; } }
            catch { }
            try { return s.GetProduct()?.ID; } catch { return null; }
        }

        /// <summary>
        /// Harmony hands the old _src to CtxPost through __state; _src itself changes only when the
        /// operation has a product ID.
        /// </summary>
        private static void OpPre(MixOperation __instance, out string __state)
        {
            __state = _src;
            try { string p = __instance?.ProductID; if (!string.IsNullOrEmpty(p)) { _src = p; } }
            catch { }
        }

        private static void UiPre(MixingStationInterface __instance, out string __state)
        {
            __state = _src;
            try { string p = SrcOf(__instance?.Station); if (!string.IsNullOrEmpty(p)) { _src = p; } }
            catch { }
        }

        private static void StationPre(MixingStation __instance, out string __state)
        {
            __state = _src;
            string p = SrcOf(__instance);
            if (!string.IsNullOrEmpty(p)) { _src = p; }
        }

        /// <summary>
        /// Restores the context from before this call's prefix, which is null at the outermost
        /// level.
        /// </summary>
        private static void CtxPost(string __state) { _src = __state; }

        private static void KnownPost(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> properties, ref ProductDefinition __result)
        {
            try
            {
                // Leaves the result untouched when there is no result, no context, or the Off
                // switch set by DevKnown.
                if (__result == null || _src == null || Off()) { return; }
                string srcFam = Family(_src);
                if (Family(__result.ID) == srcFam) { return; }
                // May be null when no product of the source family has the same drug type and
                // effects; null then becomes the result, and Note reports it as a new mix.
                var alt = Find(type, properties, srcFam);
                Note(_src, __result, alt);
                __result = alt;
            }
            catch { }
        }

        private static ProductDefinition Find(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> props, string family)
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null || pm.AllProducts == null || props == null) { return null; }
            foreach (var p in pm.AllProducts)
            {
                if (p == null || p.DrugType != type || Family(p.ID) != family) { continue; }
                if (Same(p.Properties, props)) { return p; }
            }
            return null;
        }

        /// <summary>
        /// Compares effect IDs ignoring order and case: counts must match, null entries in a are
        /// skipped, and any null or unmatched entry in b fails the comparison.
        /// </summary>
        private static bool Same(Il2CppSystem.Collections.Generic.List<Effect> a, Il2CppSystem.Collections.Generic.List<Effect> b)
        {
            if (a == null || b == null || a.Count != b.Count) { return false; }
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in a) { if (e != null) { ids.Add(e.ID); } }
            foreach (var e in b) { if (e == null || !ids.Contains(e.ID)) { return false; } }
            return true;
        }

        private static void Note(string src, ProductDefinition wrong, ProductDefinition alt)
        {
            if (_logged >= 12) { return; }
            _logged++;
            Kit.Log?.Msg("Mixing: " + src + " would have turned into " + wrong.Name + " (" + wrong.ID + "), which is a different drug; " + (alt != null ? "it makes " + alt.Name + " instead." : "it makes a new mix instead."));
        }

        /// <summary>
        /// The finally clears OffKey even when the unguarded lookup throws, so the guard is not
        /// left switched off.
        /// </summary>
        public static string DevKnown(string productId, string mixerId)
        {
            string guarded = Look(productId, mixerId);
            AppDomain.CurrentDomain.SetData(OffKey, "1");
            string raw;
            try { raw = Look(productId, mixerId); }
            finally { AppDomain.CurrentDomain.SetData(OffKey, null); }
            return productId + "+" + mixerId + " -> guarded: " + guarded + " | unguarded: " + raw + " | guard in " + AppDomain.CurrentDomain.GetData(Key)?.ToString();
        }

        private static string Look(string productId, string mixerId)
        {
            try
            {
                // Calls on this operation pass through OpPre, so the hooks see productId as the
                // source.
                var op = new MixOperation(productId, EQuality.Standard, mixerId, 1);
                ProductDefinition def;
                bool known = op.IsOutputKnown(out def);
                Il2CppSystem.Collections.Generic.List<Effect> outEff;
                op.GetOutput(out outEff);
                string eff = "";
                if (outEff != null) { foreach (var e in outEff) { eff += (eff.Length > 0 ? "/" : "") + e?.ID; } }
                return known && def != null ? def.Name + " [" + def.ID + "] {" + eff + "}" : "new mix {" + eff + "}";
            }
            catch (Exception e) { return "err " + e.Message; }
        }
    }
}
