/*
 * Keeps a mixing result in the same id family as the product being mixed. Install adds Harmony
 * hooks once per application domain. Prefixes on mix operations, on the mixing screen and on both
 * station types save the outer value of the static _src and set it to the current source product
 * id. CtxPost puts the saved value back when each call ends. While _src is set, the postfix on
 * ProductManager.GetKnownProduct swaps a product from another family for one from the source's
 * family that has the same type and effects, or for null. DevKnown runs the same lookup with the
 * guard on and then off, to compare the two results.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using DP_VapeLab.ZenroLix;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSystem.Collections.Generic;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;
using Object = UnityEngine.Object;

namespace DP_VapeLab.DordeTia
{
    // Keeps a mix inside the family of the product it started from. The family is the id's prefix before ':'
    // (plain game ids are "game"). When the game would name a mix after a product of another family, the
    // result becomes that family's product with the same effects, or a new mix if there is none. The mix's
    // source id is held while the station, its screen and the mix operation run, and restored afterwards.
    public static class MixGuard
    {
        /// <summary>
        /// AppDomain slot that marks the install; any copy of this class using the same key sees it
        /// and returns, so the hooks go in at most once per domain.
        /// </summary>
        const string Key = "EldeLio.MixGuard.1";
        /// <summary>
        /// While this slot holds any value, KnownPost leaves results unchanged; only DevKnown sets
        /// it, and only for a moment.
        /// </summary>
        const string OffKey = "EldeLio.MixGuard.off";
        /// <summary>
        /// Source product id of the guarded call in progress; null outside such calls, and then
        /// KnownPost does nothing.
        /// </summary>
        static string _src;
        /// <summary>
        /// Number of redirect messages written so far; Note stops logging after 12.
        /// </summary>
        static int _logged;

        public static void Install()
        {
            try
            {
                // The slot is written before any hooking, so a failed install is not tried again
                // in this domain.
                if (AppDomain.CurrentDomain.GetData(Key) != null) return;
                AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);
                var h = new Harmony("EldeLio.mixguard");
                var pmType = typeof(ProductManager);
                // Patch returns 0 for a null target or a failed hook, so missing methods only
                // lower the count in the log and never stop the install.
                int hooked = 0;
                hooked += Patch(h, AccessTools.Method(pmType, "GetKnownProduct"), null, "KnownPost");
                hooked += Patch(h, AccessTools.Method(pmType, "GetRecipe", new[] { typeof(string), typeof(string) }), null, "RecipeIdPost");
                hooked += Patch(h, AccessTools.Method(pmType, "GetRecipe", new[] { typeof(List<Effect>), typeof(Effect) }), null, "RecipePost");
                // Both MixOperation queries take their source from the operation's own ProductID.
                hooked += Patch(h, AccessTools.Method(typeof(MixOperation), "IsOutputKnown"), "OpPre", "CtxPost");
                hooked += Patch(h, AccessTools.Method(typeof(MixOperation), "GetOutput"), "OpPre", "CtxPost");
                // Screen methods take their source from the station that the screen is showing.
                foreach (string ift in new[] { "UpdatePreview", "CheckForUnknownMix", "MixingDone", "StationContentsChanged", "UpdateDisplayMode", "BeginMix", "UpdateInstruction", "UpdateBeginButton" })
                    hooked += Patch(h, Declared(typeof(MixingStationInterface), ift), "UiPre", "CtxPost");
                // Both station types are patched by name because Declared only finds methods
                // declared on that exact type; a name the type doesn't declare gives null and is
                // skipped.
                foreach (string sn in new[] { "MixingDone", "MixingStart", "TryCreateOutputItems", "IsCurrentMixingOperationComplete", "DoesOutputHaveSpace" })
                {
                    hooked += Patch(h, Declared(typeof(MixingStation), sn), "StationPre", "CtxPost");
                    hooked += Patch(h, Declared(typeof(MixingStationMk2), sn), "StationPre", "CtxPost");
                }
                Kit.Log?.Msg("Mixing guard on (" + hooked + " hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
            } catch (Exception e) { Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
        }

        // the method declared on the type itself, not an inherited one of the same name
        static MethodInfo Declared(Type t, string name)
        {
            // If the type declares overloads, the first one reflection returns is used.
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (m.Name == name) return m;
            return null;
        }
        static int Patch(Harmony h, MethodInfo target, string pre, string post)
        {
            if (target == null) return 0;
            // A null prefix or postfix name attaches nothing on that side, so one hook can have
            // only a prefix or only a postfix.
            try { h.Patch(target,
                prefix: pre == null ? null : new HarmonyMethod(typeof(MixGuard), pre),
                postfix: post == null ? null : new HarmonyMethod(typeof(MixGuard), post)); return 1; }
            catch (Exception e) { Kit.Log?.Warning("Mixing guard: couldn't hook " + target.DeclaringType?.Name + "." + target.Name + ": " + e.Message); return 0; }
        }

        /// <summary>
        /// Examples: "lab:mix/x" gives "lab", "OGKush" gives "game", ":x" (colon at index 0) gives
        /// "game", and null or empty gives "". Lowercasing makes "Lab:" and "lab:" the same family.
        /// </summary>
        internal static string Family(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            int i = id.IndexOf(':');
            return i > 0 ? id.Substring(0, i).ToLowerInvariant() : "game";
        }

        static bool Off()
        {
            return AppDomain.CurrentDomain.GetData(OffKey) != null;
        }

        // the station's current operation, else the product placed in it
        static string SrcOf(MixingStation s)
        {
            // Any exception while reading either value is swallowed; an empty operation id falls
            // through to the product placed in the station.
            if (s == null) return null;
            try { string p = s.CurrentMixOperation?.ProductID; if (!string.IsNullOrEmpty(p)) return p; } catch { }
            try { return s.GetProduct()?.ID; } catch { return null; }
        }

        // Each prefix holds the source product id for the length of the call; CtxPost restores the previous one.
        static void OpPre(MixOperation __instance, out string __state)
        {
            // The outer value goes into __state, so if hooked calls nest, each CtxPost puts back
            // what was there before its own call.
            __state = _src;
            // An empty or unreadable id leaves the outer source in place rather than clearing it.
            try { string p = __instance?.ProductID; if (!string.IsNullOrEmpty(p)) _src = p; } catch { }
        }
        static void UiPre(MixingStationInterface __instance, out string __state)
        {
            __state = _src;
            try { string p = SrcOf(__instance?.Station); if (!string.IsNullOrEmpty(p)) _src = p; } catch { }
        }
        static void StationPre(MixingStation __instance, out string __state)
        {
            __state = _src;
            // SrcOf already catches its own failures, so this prefix needs no try.
            string p = SrcOf(__instance);
            if (!string.IsNullOrEmpty(p)) _src = p;
        }
        /// <summary>
        /// Harmony hands the postfix the __state that this call's prefix produced.
        /// </summary>
        static void CtxPost(string __state) { _src = __state; }

        // ProductManager.GetKnownProduct: redirect a different-family result
        static void KnownPost(EDrugType type, List<Effect> properties, ref ProductDefinition __result)
        {
            try
            {
                // A null result is already a new mix; there is nothing to redirect.
                if (__result == null || _src == null || Off()) return;
                string src = Family(_src);
                // Example: _src "lab:kush" (family "lab") and a result with plain id "ogkush"
                // (family "game") go on to the search; a "lab:" result returns here.
                if (Family(__result.ID) == src) return;                 // already the source's family
                var alt = Find(type, properties, src);
                // Note runs before __result is replaced, so the log still names the game's
                // original choice.
                Note(_src, __result, alt);
                __result = alt;                                         // may be null: a new mix
            }
            catch { }
        }

        // A product of the same type and family with the same effects.
        static ProductDefinition Find(EDrugType type, List<Effect> props, string family)
        {
            // Linear scan; the first match in AllProducts order wins.
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null || pm.AllProducts == null || props == null) return null;
            foreach (var p in pm.AllProducts)
            {
                // The drug type must match as well as the family, so an effect match of another
                // type is never chosen.
                if (p == null || p.DrugType != type) continue;
                if (Family(p.ID) != family) continue;
                if (Same(p.Properties, props)) return p;
            }
            return null;
        }

        // Same effects, in any order.
        static bool Same(List<Effect> a, List<Effect> b)
        {
            // Counts first, then set membership, so order is ignored. With duplicates, [X,Y] and
            // [X,X] count as the same, while [X,X] and [X,Y] do not.
            if (a == null || b == null || a.Count != b.Count) return false;
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null entries in a are skipped but still counted; a null entry in b makes the lists
            // differ.
            foreach (var e in a) if (e != null) seen.Add(e.ID);
            foreach (var e in b) if (e == null || !seen.Contains(e.ID)) return false;
            return true;
        }

        static void Note(string src, ProductDefinition wrong, ProductDefinition alt)
        {
            if (_logged >= 12) return;
            _logged++;
            Kit.Log?.Msg("Mixing: " + src + " would have turned into " + wrong.Name + " (" + wrong.ID + "), which is a different drug; " + (alt != null ? "it makes " + alt.Name + " instead." : "it makes a new mix instead."));
        }

        public static string DevKnown(string productId, string mixerId)
        {
            string on = Look(productId, mixerId);
            // The "guarded" value only differs from the other if Install has run, because Look
            // depends on the hooks.
            AppDomain.CurrentDomain.SetData(OffKey, "1");
            string off;
            // finally clears the flag again so that normal mixing is guarded once more.
            try { off = Look(productId, mixerId); } finally { AppDomain.CurrentDomain.SetData(OffKey, null); }
            return productId + "+" + mixerId + " -> guarded: " + on + " | unguarded: " + off + " | guard in " + AppDomain.CurrentDomain.GetData(Key)?.ToString();
        }
        static string Look(string productId, string mixerId)
        {
            try
            {
                // A standalone operation at standard quality and quantity 1; IsOutputKnown and
                // GetOutput are hooked, so OpPre sets _src to productId for each of them.
                var op = new MixOperation(productId, EQuality.Standard, mixerId, 1);
                ProductDefinition match; bool known = op.IsOutputKnown(out match);
                List<Effect> fx; op.GetOutput(out fx);
                string efx = "";
                // Effect ids joined with "/"; a null effect adds an empty segment.
                if (fx != null) foreach (var e in fx) efx += (efx.Length > 0 ? "/" : "") + e?.ID;
                return (known && match != null) ? match.Name + " [" + match.ID + "] {" + efx + "}" : "new mix {" + efx + "}";
            }
            catch (Exception e) { return "err " + e.Message; }
        }
    }
}
