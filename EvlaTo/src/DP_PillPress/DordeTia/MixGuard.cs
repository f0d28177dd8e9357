using System;
using System.Collections.Generic;
using DP_PillPress.ZenroLix;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    // Keeps a mix inside its own drug family.
    //
    // When a mix is read, the game looks for any known product with the resulting effects, whatever family it belongs
    // to, so a lab drug's mix can land on a product from another family.
    //
    // While a mix is being read, the drug being mixed is tracked. A known product from another family is replaced by a
    // product of the same family with the same drug type and effects, or by none, so the mix becomes a new product.
    public static class MixGuard
    {
        /// <summary>
        /// AppDomain data is shared by every assembly loaded in the process, so several copies of
        /// this class see one install flag. The value is the installing type's name, which DevKnown
        /// reports.
        /// </summary>
        private const string Key = "EldeLio.MixGuard.1";
        /// <summary>
        /// While this is set, KnownPost leaves results alone. DevKnown sets it only around its
        /// unguarded lookup.
        /// </summary>
        private const string OffKey = "EldeLio.MixGuard.off";
        /// <summary>
        /// Id of the drug being mixed. It is null outside any hooked call. It is one static for all
        /// threads.
        /// </summary>
        private static string _src;
        /// <summary>
        /// Counts the redirects logged so far. Note stops logging after 12.
        /// </summary>
        private static int _logged;

        public static void Install()
        {
            try
            {
                // Only the first copy of this guard to install hooks anything.
                if (AppDomain.CurrentDomain.GetData(Key) != null) return;
                AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);

                Harmony h = new Harmony("EldeLio.mixguard");
                Type pm = typeof(ProductManager);
                // Counts the hooks that took. A target that is not found or fails to patch adds 0
                // and does not stop the rest.
                int n = 0;
                n += Patch(h, AccessTools.Method(pm, "GetKnownProduct"), null, "KnownPost");
                n += Patch(h, AccessTools.Method(pm, "GetRecipe", new[] { typeof(string), typeof(string) }), null, "RecipeIdPost");
                n += Patch(h, AccessTools.Method(pm, "GetRecipe", new[] { typeof(Il2CppSystem.Collections.Generic.List<Effect>), typeof(Effect) }), null, "RecipePost");

                // While an operation's output is read, its own product is the drug being mixed.
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "IsOutputKnown"), "OpPre", "CtxPost");
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "GetOutput"), "OpPre", "CtxPost");

                // On the mixing screen, the drug being mixed is the one in its station.
                foreach (string m in new[] { "UpdatePreview", "CheckForUnknownMix", "MixingDone", "StationContentsChanged",
                    "UpdateDisplayMode", "BeginMix", "UpdateInstruction", "UpdateBeginButton" })
                    n += Patch(h, Declared(typeof(MixingStationInterface), m), "UiPre", "CtxPost");

                // The stations run the mix themselves; both station kinds declare their own copies of these methods.
                foreach (string m in new[] { "MixingDone", "MixingStart", "TryCreateOutputItems",
                    "IsCurrentMixingOperationComplete", "DoesOutputHaveSpace" })
                {
                    n += Patch(h, Declared(typeof(MixingStation), m), "StationPre", "CtxPost");
                    n += Patch(h, Declared(typeof(MixingStationMk2), m), "StationPre", "CtxPost");
                }

                Kit.Log?.Msg("Mixing guard on (" + n + " hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
            }
            catch (Exception ex)
            {
                Kit.Log?.Warning("Mixing guard failed: " + ex.Message);
            }
        }

        /// <summary>
        /// DeclaredOnly means an inherited method is not found, and null comes back. The first
        /// method with that name is taken, whatever its overload.
        /// </summary>
        private static System.Reflection.MethodInfo Declared(Type t, string name)
        {
            foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                                           System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                if (m.Name == name) return m;
            return null;
        }

        private static int Patch(Harmony h, System.Reflection.MethodInfo target, string pre, string post)
        {
            if (target == null) return 0;

            try
            {
                h.Patch(target,
                    pre == null ? null : new HarmonyMethod(typeof(MixGuard), pre),
                    post == null ? null : new HarmonyMethod(typeof(MixGuard), post));
                return 1;
            }
            catch (Exception ex)
            {
                Kit.Log?.Warning("Mixing guard: couldn't hook " + target.DeclaringType?.Name + "." + target.Name + ": " + ex.Message);
                return 0;
            }
        }

        // The part of a drug id before its ':', lowercased; an id without one (or starting with it) is the game's.
        internal static string Family(string id)
        {
            // Examples: "Wood:mix/x" gives "wood", "ogkush" gives "game", ":x" gives "game". Null
            // or empty gives "", which no id with a prefix or without one can produce.
            if (string.IsNullOrEmpty(id)) return "";
            int i = id.IndexOf(':');
            return i > 0 ? id.Substring(0, i).ToLowerInvariant() : "game";
        }

        private static bool Off()
        {
            return AppDomain.CurrentDomain.GetData(OffKey) != null;
        }

        private static string SrcOf(MixingStation s)
        {
            if (s == null) return null;

            // The running operation's product is used before the station's product. Any failure
            // counts as no id.
            try { string id = s.CurrentMixOperation?.ProductID; if (!string.IsNullOrEmpty(id)) return id; } catch { }
            try { return s.GetProduct()?.ID; } catch { return null; }
        }

        // The prefixes note the drug being mixed and keep the one before it, which the postfix puts back.
        private static void OpPre(MixOperation __instance, out string __state)
        {
            // The outer value is saved first, so a nested hooked call (a screen method calling
            // into its station) hands the outer drug back when it returns. An empty id keeps the
            // outer drug.
            __state = _src;

            try
            {
                string id = __instance?.ProductID;
                if (!string.IsNullOrEmpty(id)) _src = id;
            }
            catch { }
        }

        private static void UiPre(MixingStationInterface __instance, out string __state)
        {
            __state = _src;

            try
            {
                string id = SrcOf(__instance?.Station);
                if (!string.IsNullOrEmpty(id)) _src = id;
            }
            catch { }
        }

        private static void StationPre(MixingStation __instance, out string __state)
        {
            __state = _src;

            // There is no try here because SrcOf already swallows its failures.
            string id = SrcOf(__instance);
            if (!string.IsNullOrEmpty(id)) _src = id;
        }

        private static void CtxPost(string __state)
        {
            // This restores even when nothing changed, so after the outermost call _src is back to
            // null.
            _src = __state;
        }

        private static void KnownPost(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> properties, ref ProductDefinition __result)
        {
            try
            {
                // It acts only inside a tracked call, and only when the game found a product.
                if (__result == null || _src == null || Off()) return;

                string src = Family(_src);
                // Base-game drugs are all family "game", so a game drug mixed into a game product
                // is kept as it is.
                if (Family(__result.ID) == src) return;

                // alt may be null. A null result makes the mix unknown, so the game treats it as a
                // new product.
                ProductDefinition alt = Find(type, properties, src);
                Note(_src, __result, alt);
                __result = alt;
            }
            catch { }
        }

        private static ProductDefinition Find(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> props, string family)
        {
            ProductManager pm = ProductManager.Instance;
            if (pm == null || pm.AllProducts == null || props == null) return null;

            foreach (ProductDefinition p in pm.AllProducts)
            {
                // The drug type must match as well as the family.
                if (p == null || p.DrugType != type) continue;
                if (Family(p.ID) != family) continue;
                if (Same(p.Properties, props)) return p;
            }

            return null;
        }

        /// <summary>
        /// Order does not matter and effect ids compare case-insensitively. Null effects in a are
        /// skipped, while a null effect in b fails the match.
        /// </summary>
        private static bool Same(Il2CppSystem.Collections.Generic.List<Effect> a, Il2CppSystem.Collections.Generic.List<Effect> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;

            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Effect e in a) if (e != null) have.Add(e.ID);

            foreach (Effect e in b) if (e == null || !have.Contains(e.ID)) return false;
            return true;
        }

        private static void Note(string src, ProductDefinition wrong, ProductDefinition alt)
        {
            if (_logged >= 12) return;
            _logged++;

            Kit.Log?.Msg("Mixing: " + src + " would have turned into " + wrong.Name + " (" + wrong.ID + "), which is a different drug; "
                         + (alt != null ? "it makes " + alt.Name + " instead." : "it makes a new mix instead."));
        }

        // For an in-game diagnostic: what a mix of these two ids gives with the guard on and with it off.
        public static string DevKnown(string productId, string mixerId)
        {
            string withGuard = Look(productId, mixerId);

            // Cleared in finally, so the guard is back on even if the lookup throws.
            AppDomain.CurrentDomain.SetData(OffKey, "1");
            string without;
            try { without = Look(productId, mixerId); } finally { AppDomain.CurrentDomain.SetData(OffKey, null); }

            return productId + "+" + mixerId + " -> guarded: " + withGuard + " | unguarded: " + without
                   + " | guard in " + AppDomain.CurrentDomain.GetData(Key);
        }

        private static string Look(string productId, string mixerId)
        {
            try
            {
                // Standard quality and quantity 1. Only the resulting effects and the known
                // product are read.
                MixOperation op = new MixOperation(productId, Il2CppScheduleOne.ItemFramework.EQuality.Standard, mixerId, 1);
                ProductDefinition r;
                bool known = op.IsOutputKnown(out r);
                Il2CppSystem.Collections.Generic.List<Effect> outEf;
                op.GetOutput(out outEf);

                string eff = "";
                // Effect ids are joined with "/", for example "calming/energizing".
                if (outEf != null) foreach (Effect e in outEf) eff += (eff.Length > 0 ? "/" : "") + e?.ID;

                return known && r != null ? r.Name + " [" + r.ID + "] {" + eff + "}" : "new mix {" + eff + "}";
            }
            catch (Exception ex) { return "err " + ex.Message; }
        }
    }
}
