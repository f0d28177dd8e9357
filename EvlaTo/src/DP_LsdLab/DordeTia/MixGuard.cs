using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;

namespace DP_LsdLab.DordeTia
{
    // Keeps each lab's mixes inside the lab family: a lab drug only ever mixes into (or
    // gets confused with) the same lab's drugs, and a weed mix stays weed.
    // When the product being mixed is known and a recipe lookup answers with a product of
    // another family, the answer is re-aimed at the same-family product with the same
    // effects, or at none; anything unclear is left exactly as it was.
    public static partial class MixGuard
    {
        /// <summary>
        /// Key under which the guard records itself in the AppDomain. Any copy of this class loaded
        /// into the same runtime sees it and skips installing. DevKnown reports the value stored
        /// here.
        /// </summary>
        private const string Key = "EldeLio.MixGuard.1";

        // The id of the product whose mix station/op is currently being worked on. The
        // prefixes set it; the postfixes restore the outer value on the way back (see CtxPost).
        private static string _src;
        /// <summary>
        /// Hooks recipe lookups and the mixing steps that call them. Each hook that fails is logged
        /// and skipped, and the rest are still placed.
        /// </summary>
        public static void Install()
        {
            try
            {
                var re = AppDomain.CurrentDomain.GetData(Key);
                if (re != null)
                    return; // a copy of the guard is already in the runtime
                // Set before any hook is placed, so a copy that starts later returns even while
                // this one is still patching.
                AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);

                var h = new Harmony("EldeLio.mixguard");
                var t = typeof(ProductManager);
                var n = 0;
                // Known-product lookups get only a postfix, because the answer is re-aimed after
                // the game computes it.
                n += Patch(h, AccessTools.Method(t, nameof(ProductManager.GetKnownProduct)), null, nameof(KnownPost));
                // The two GetRecipe overloads are told apart by their parameter types. Each gets
                // its own postfix.
                n += Patch(h, AccessTools.Method(t, nameof(ProductManager.GetRecipe), new[] { typeof(string), typeof(string) }), null, nameof(RecipeIdPost));
                n += Patch(h, AccessTools.Method(t, nameof(ProductManager.GetRecipe), new[] { typeof(Il2CppSystem.Collections.Generic.List<Effect>), typeof(Effect) }), null, nameof(RecipePost));
                // The prefix saves the outer _src in __state and the postfix puts it back. Nested
                // calls therefore unwind to the right product.
                n += Patch(h, AccessTools.Method(typeof(MixOperation), nameof(MixOperation.IsOutputKnown)), nameof(OpPre), nameof(CtxPost));
                n += Patch(h, AccessTools.Method(typeof(MixOperation), nameof(MixOperation.GetOutput)), nameof(OpPre), nameof(CtxPost));
                // Which recipe is on screen right now (the preview, the pot header, the Begin
                // button), pinned to the product of the station being worked on.
                foreach (var name in new[] { nameof(MixingStationInterface.UpdatePreview), nameof(MixingStationInterface.CheckForUnknownMix),
                    nameof(MixingStationInterface.MixingDone), nameof(MixingStationInterface.StationContentsChanged),
                    nameof(MixingStationInterface.UpdateDisplayMode), nameof(MixingStationInterface.BeginMix),
                    nameof(MixingStationInterface.UpdateInstruction), nameof(MixingStationInterface.UpdateBeginButton) })
                    n += Patch(h, Declared(typeof(MixingStationInterface), name), nameof(UiPre), nameof(CtxPost));
                // The station's own mixing steps (start, finish, output), pinned to the station's own op.
                foreach (var name in new[] { nameof(MixingStation.MixingDone), nameof(MixingStation.MixingStart),
                    nameof(MixingStation.TryCreateOutputItems), nameof(MixingStation.IsCurrentMixingOperationComplete),
                    nameof(MixingStation.DoesOutputHaveSpace) })
                {
                    // Both station classes are patched, since Declared ignores inherited methods.
                    // A method one class doesn't declare gives null and adds 0 hooks.
                    n += Patch(h, Declared(typeof(MixingStation), name), nameof(StationPre), nameof(CtxPost));
                    n += Patch(h, Declared(typeof(MixingStationMk2), name), nameof(StationPre), nameof(CtxPost));
                }

                // n counts only hooks actually placed, so a lower number means some targets were
                // missing or failed.
                ZenroLix.Kit.Log?.Msg($"Mixing guard on ({n} hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
            }
            catch (Exception ex)
            {
                ZenroLix.Kit.Log?.Warning("Mixing guard failed: " + ex.Message);
            }
        }

        // Only a method the type itself declares, not one inherited from a base class.
        private static MethodInfo Declared(Type t, string name)
        {
            // Returns the first overload with that name.
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (m.Name == name) return m;
            return null;
        }

        private static int Patch(Harmony h, MethodInfo target, string pre, string post)
        {
            // A target that wasn't found counts as 0 hooks, not as an error.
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
                ZenroLix.Kit.Log?.Warning("Mixing guard: couldn't hook " + target.DeclaringType?.Name + "." + target.Name + ": " + ex.Message);
                return 0;
            }
        }

        // "somelab:mix/x" -> "somelab", "weedweight:mix/x" -> "weedweight",
        // an id with no ":" (built into the game) -> "game", no id -> "".
        internal static string Family(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            var i = id.IndexOf(':');
            // i <= 0 also covers a leading ":". For example, ":x" gives "game" and "SomeLab:mix/x"
            // gives "somelab". The prefix is lowercased, so families compare case-insensitively.
            return i <= 0 ? "game" : id.Substring(0, i).ToLowerInvariant();
        }

        private static bool Off()
        {
            // The guard passes lookups through unchanged while OffKey holds any value. DevKnown
            // sets it.
            return AppDomain.CurrentDomain.GetData(OffKey) != null;
        }

        private const string OffKey = "EldeLio.MixGuard.off";

        // The product a station is mixing: its current op's ProductID, else its product.
        private static string SrcOf(MixingStation s)
        {
            if (s == null) return null;
            try
            {
                    // The op's ProductID wins over the station's product. The try keeps a throwing
                    // interop getter from hiding the fallback.
                    var id = s.CurrentMixOperation?.ProductID;
                    if (!string.IsNullOrEmpty(id)) return id;
            }
            catch { }
            try { return s.GetProduct()?.ID; } catch { return null; }
        }

        private static void OpPre(MixOperation __instance, out string __state)
        {
            // __state is saved before any change, so CtxPost restores the outer value even when no
            // id was found here.
            __state = _src;
            try { var id = __instance?.ProductID; if (!string.IsNullOrEmpty(id)) _src = id; }
            catch { }
        }

        private static void UiPre(MixingStationInterface __instance, out string __state)
        {
            __state = _src;
            try { var id = SrcOf(__instance?.Station); if (!string.IsNullOrEmpty(id)) _src = id; }
            catch { }
        }

        private static void StationPre(MixingStation __instance, out string __state)
        {
            __state = _src;
            var id = SrcOf(__instance);
            if (!string.IsNullOrEmpty(id)) _src = id;
        }

        private static void CtxPost(string __state)
        {
            _src = __state;
        }

        // The product found by drug type and effects: re-aimed at the mixed product's own family.
        private static void KnownPost(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> properties, ref ProductDefinition __result)
        {
            try
            {
                // With no known source product, or with the guard off, the game's answer stands.
                if (__result == null || _src == null || Off()) return;
                var fam = Family(_src);
                // Built-in products all fall in "game", so game-to-game mixes are never touched.
                if (Family(__result.ID) == fam) return; // already the right family
                var alt = Find(type, properties, fam);
                Note(_src, __result, alt);
                // A null result makes the game treat the mix as unknown, i.e. a new mix.
                __result = alt; // null = no product of this family has those effects
            }
            catch { }
        }

        // The same-family product with those effects.
        private static ProductDefinition Find(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> props, string family)
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null || pm.AllProducts == null || props == null) return null;
            foreach (var p in pm.AllProducts)
            {
                // The drug type must match as well as the family.
                if (p == null || p.DrugType != type) continue;
                if (Family(p.ID) != family) continue;
                // The first match in AllProducts order wins.
                if (Same(p.Properties, props)) return p;
            }

            return null;
        }

        // Same effects, in any order.
        private static bool Same(Il2CppSystem.Collections.Generic.List<Effect> a, Il2CppSystem.Collections.Generic.List<Effect> b)
        {
            // IDs compare case-insensitively. Null entries in a are skipped, and a null entry in b
            // fails the match.
            if (a == null || b == null || a.Count != b.Count) return false;
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in a)
                if (e != null) ids.Add(e.ID);
            foreach (var e in b)
                if (e == null || !ids.Contains(e.ID)) return false;

            return true;
        }

        private static int _logged;

        private static void Note(string src, ProductDefinition wrong, ProductDefinition alt)
        {
            // The counter is static and never reset, so at most 12 lines are logged per runtime.
            if (_logged >= 12) return; // a few examples, not every frame
            _logged++;
            ZenroLix.Kit.Log?.Msg("Mixing: " + src + " would have turned into " + wrong.Name + " (" + wrong.ID + "), which is a different drug; " +
                (alt != null ? "it makes " + alt.Name + " instead." : "it makes a new mix instead."));
        }

        // Dev inspector: lookup of a product+mixer pair with and without the guard.
        public static string DevKnown(string productId, string mixerId)
        {
            var guarded = Look(productId, mixerId);
            // Unguarded pass: the postfixes return early while OffKey is set.
            AppDomain.CurrentDomain.SetData(OffKey, "1");
            string raw;
            try { raw = Look(productId, mixerId); }
            finally { AppDomain.CurrentDomain.SetData(OffKey, null); }
            return productId + "+" + mixerId + " -> guarded: " + guarded + " | unguarded: " + raw +
                " | guard in " + AppDomain.CurrentDomain.GetData(Key);
        }

        private static string Look(string productId, string mixerId)
        {
            try
            {
                // A throwaway op at standard quality and quantity 1, used only to ask the game
                // what it would make.
                var op = new MixOperation(productId, EQuality.Standard, mixerId, 1);
                var known = op.IsOutputKnown(out var p);
                op.GetOutput(out var eff);
                var s = "";
                // Effect ids are joined with "/", e.g. "a/b".
                if (eff != null) foreach (var e in eff) s += (s.Length > 0 ? "/" : "") + e?.ID;
                return known && p != null ? p.Name + " [" + p.ID + "] {" + s + "}" : "new mix {" + s + "}";
            }
            catch (Exception ex)
            {
                return "err " + ex.Message;
            }
        }
    }
}
