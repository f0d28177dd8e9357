using System;
using System.Collections.Generic;
using System.Reflection;
using DP_EdiblesKitchen.ZenroLix;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace DP_EdiblesKitchen.DordeTia
{
    // A product id has the form "brand:key", so the part before the ':' names the mod that made it.
    // The game's own products have no ':' at all. The game looks up a mix's result by its effect list,
    // so a mix can resolve to another family's product that has the same effects. This guard keeps the
    // result inside the family of the product being mixed: a product from the same family with the same
    // effects, else a new mix.
    public static class MixGuard
    {
        /// <summary>
        /// Set in AppDomain data so a second copy of this guard in the same domain skips
        /// installing. The value is the installing type's full name, which DevKnown prints.
        /// </summary>
        private const string Key = "EldeLio.MixGuard.1";
        /// <summary>
        /// While this is set, KnownPost returns the game's answer unchanged. DevKnown sets it only
        /// around its second lookup.
        /// </summary>
        private const string OffKey = "EldeLio.MixGuard.off"; // dev: look the answer up without correcting it

        // The product id of whatever is being mixed at the station being served.
        // Set around the game's mixing calls and restored after each.
        private static string _src;
        /// <summary>
        /// Counts log lines written by Note, which stops at 12.
        /// </summary>
        private static int _logged;

        public static void Install()
        {
            try {
                if (AppDomain.CurrentDomain.GetData(Key) != null) return; // already installed in this domain
                // Set before any patching, so an exception part way through still counts as
                // installed and is never retried.
                AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);
                var h = new Harmony("EldeLio.mixguard");
                Type pm = typeof(ProductManager);
                int n = 0;
                // Patch returns 1 or 0, so n counts only hooks that took. A method that isn't
                // found adds 0 instead of failing the install.
                n += Patch(h, AccessTools.Method(pm, "GetKnownProduct"), null, "KnownPost");
                n += Patch(h, AccessTools.Method(pm, "GetRecipe", new[] { typeof(string), typeof(string) }), null, "RecipeIdPost");
                n += Patch(h, AccessTools.Method(pm, "GetRecipe",
                    new[] { typeof(Il2CppSystem.Collections.Generic.List<Effect>), typeof(Effect) }), null, "RecipePost");
                // the mix operation's own output questions
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "IsOutputKnown"), "OpPre", "CtxPost");
                // OpPre takes the family from the operation's own ProductID. CtxPost puts back the
                // previous value, so nested calls unwind to the outer family.
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "GetOutput"), "OpPre", "CtxPost");
                // set the family around the game's own UI/timer work, which calls the above in turn
                foreach (string m in new[] { "UpdatePreview", "CheckForUnknownMix", "MixingDone", "StationContentsChanged",
                    "UpdateDisplayMode", "BeginMix", "UpdateInstruction", "UpdateBeginButton" })
                    n += Patch(h, Declared(typeof(MixingStationInterface), m), "UiPre", "CtxPost");
                // Declared is DeclaredOnly, so each station type is patched only for methods it
                // declares itself. An inherited method comes back null and is skipped, not patched
                // twice.
                foreach (string m in new[] { "MixingDone", "MixingStart", "TryCreateOutputItems", "IsCurrentMixingOperationComplete", "DoesOutputHaveSpace" }) {
                    n += Patch(h, Declared(typeof(MixingStation), m), "StationPre", "CtxPost");
                    n += Patch(h, Declared(typeof(MixingStationMk2), m), "StationPre", "CtxPost");
                }
                Kit.Log?.Msg($"Mixing guard on ({n} hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
            } catch (Exception e) { Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
        }

        // The type's own method of that name (the first one found), else null.
        private static MethodInfo Declared(Type t, string name)
        {
            // Matches by name only, so overloads after the first found are never patched.
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic))
                if (m.Name == name) return m;
            return null;
        }

        private static int Patch(Harmony h, MethodInfo target, string pre, string post)
        {
            if (target == null) return 0;
            try {
                h.Patch(target,
                    pre == null ? null : new HarmonyMethod(typeof(MixGuard), pre),
                    post == null ? null : new HarmonyMethod(typeof(MixGuard), post));
                return 1;
            } catch (Exception e) {
                Kit.Log?.Warning("Mixing guard: couldn't hook " + target.DeclaringType?.Name + "." + target.Name + ": " + e.Message);
                return 0;
            }
        }

        // "brand" of a product id; the game and its own drugs never sit behind one.
        internal static string Family(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            // "brand:key" gives "brand" in lower case. An id with no ':' or starting with ':'
            // gives "game". A null or empty id gives "", which is not "game".
            int i = id.IndexOf(':');
            return i > 0 ? id.Substring(0, i).ToLowerInvariant() : "game";
        }

        private static bool Off() => AppDomain.CurrentDomain.GetData(OffKey) != null;

        private static string SrcOf(MixingStation s)
        {
            if (s == null) return null;
            // A running operation's product wins over what sits in the station. Each step catches
            // its own errors so the fallback still runs.
            try { var op = s.CurrentMixOperation; if (op != null && !string.IsNullOrEmpty(op.ProductID)) return op.ProductID; } catch { }
            try { return s.GetProduct()?.ID; } catch { return null; }
        }

        private static void OpPre(MixOperation __instance, out string __state)
        {
            // Harmony hands __state from this prefix to the postfix of the same call. That lets
            // CtxPost restore whatever _src was before.
            __state = _src;
            try { string id = __instance?.ProductID; if (!string.IsNullOrEmpty(id)) _src = id; } catch { }
        }

        private static void UiPre(MixingStationInterface __instance, out string __state)
        {
            __state = _src;
            try { string id = SrcOf(__instance?.Station); if (!string.IsNullOrEmpty(id)) _src = id; } catch { }
        }

        private static void StationPre(MixingStation __instance, out string __state)
        {
            __state = _src;
            // Not wrapped in try; SrcOf catches its own errors.
            string id = SrcOf(__instance); if (!string.IsNullOrEmpty(id)) _src = id;
        }

        /// <summary>
        /// Restores even to null, so outside any hooked call _src is null and KnownPost leaves
        /// results alone.
        /// </summary>
        private static void CtxPost(string __state) => _src = __state;

        // GetKnownProduct(type, properties)
        private static void KnownPost(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> properties, ref ProductDefinition __result)
        {
            try {
                if (__result == null || _src == null || Off()) return;
                string src = Family(_src);
                if (Family(__result.ID) == src) return;          // same family: the game's answer is right
                // Searches only products of the same drug type and the same family.
                var alt = Find(type, properties, src);
                Note(_src, __result, alt);
                __result = alt;                                  // null = a new untracked mix, as the game does for unknown ones
            } catch { }
        }

        private static ProductDefinition Find(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> props, string family)
        {
            var m = NetworkSingleton<ProductManager>.Instance;
            if (m == null || m.AllProducts == null || props == null) return null;
            foreach (var p in m.AllProducts) {
                if (p == null || p.DrugType != type || Family(p.ID) != family) continue;
                if (Same(p.Properties, props)) return p;
            }
            return null;
        }

        // same effect set, whatever order the list came in
        private static bool Same(Il2CppSystem.Collections.Generic.List<Effect> a, Il2CppSystem.Collections.Generic.List<Effect> b)
        {
            // Ids compare case-insensitively and in any order. Null entries in a are skipped; a
            // null entry in b fails the match.
            if (a == null || b == null || a.Count != b.Count) return false;
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in a) if (e != null) ids.Add(e.ID);
            foreach (var e in b) if (e == null || !ids.Contains(e.ID)) return false;
            return true;
        }

        private static void Note(string src, ProductDefinition wrong, ProductDefinition alt)
        {
            // At most 12 messages for the life of the process.
            if (_logged >= 12) return;
            _logged++;
            Kit.Log?.Msg("Mixing: " + src + " would have turned into " + wrong.Name + " (" + wrong.ID + "), which is a different drug; "
                + (alt != null ? "it makes " + alt.Name + " instead." : "it makes a new mix instead."));
        }

        // ---- dev probes ----
        public static string DevKnown(string productId, string mixerId)
        {
            // First lookup with the guard on, second with OffKey set. The finally clears OffKey
            // even if the second lookup throws.
            string g = Look(productId, mixerId);
            AppDomain.CurrentDomain.SetData(OffKey, "1");
            string u;
            try { u = Look(productId, mixerId); } finally { AppDomain.CurrentDomain.SetData(OffKey, null); }
            return productId + "+" + mixerId + " -> guarded: " + g + " | unguarded: " + u + " | guard in " +
                AppDomain.CurrentDomain.GetData(Key);
        }

        private static string Look(string productId, string mixerId)
        {
            try {
                // Standard quality and quantity 1; only the output is read.
                var op = new MixOperation(productId, Il2CppScheduleOne.ItemFramework.EQuality.Standard, mixerId, 1);
                ProductDefinition def;
                bool known = op.IsOutputKnown(out def);
                Il2CppSystem.Collections.Generic.List<Effect> props;
                op.GetOutput(out props);
                string eff = "";
                if (props != null) foreach (var e in props) eff += (eff.Length > 0 ? "/" : "") + e?.ID;
                // Reported as a new mix when the output is unknown or no definition came back.
                return known && def != null ? def.Name + " [" + def.ID + "] {" + eff + "}" : "new mix {" + eff + "}";
            } catch (Exception e) { return "err " + e.Message; }
        }
    }
}
