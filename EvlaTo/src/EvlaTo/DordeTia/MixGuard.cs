using System;
using System.Collections.Generic;
using System.Reflection;
using EvlaTo.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace EvlaTo.DordeTia
{
    // WHY: the game's recipe lookup is "any mix with these properties" and the first
    // match wins, so a mix of one family's product can come out as another family's
    // drug (a weed strain mixed with a lab enhancer answered with the LAB drug). So: when
    // the mixer holds a product that belongs to a different family than the answer, ask
    // again for a product of the mixer's own family with the same properties; when there
    // is none, it makes a new mix. When the families match nothing changes.
    public static class MixGuard
    {
        /// <summary>
        /// AppDomain data is shared by every assembly in the process, so whichever copy of this
        /// class installs first wins and any later Install returns at once. DevKnown reports the
        /// stored class name.
        /// </summary>
        private const string Key = "EldeLio.MixGuard.1";
        /// <summary>
        /// Set only while DevKnown runs its unguarded lookup. KnownPost leaves the game's answer
        /// alone while it is present.
        /// </summary>
        private const string OffKey = "EldeLio.MixGuard.off";
        // The product in the machine being served right now (null outside a mix).
        // Static so the lookup hooks can see it; each pre hook saves it and the post
        // hook restores it.
        private static string _src;
        /// <summary>
        /// Counts Note lines so the log gets at most 12 of them.
        /// </summary>
        private static int _logged;
        public static void Install()
        {
            try
            {
                if (AppDomain.CurrentDomain.GetData(Key) != null) return;
                AppDomain.CurrentDomain.SetData(Key, typeof(MixGuard).FullName);
                var h = new Harmony("EldeLio.mixguard");
                var t = typeof(ProductManager);
                int n = 0;
                // Patch adds 0 for a method that isn't found or can't be hooked, so n counts only
                // the hooks really set.
                n += Patch(h, AccessTools.Method(t, "GetKnownProduct"), null, "KnownPost");
                n += Patch(h, AccessTools.Method(t, "GetRecipe", new Type[] { typeof(string), typeof(string) }), null, "RecipeIdPost");
                n += Patch(h, AccessTools.Method(t, "GetRecipe", new Type[] { typeof(Il2CppSystem.Collections.Generic.List<Effect>), typeof(Effect) }), null, "RecipePost");
                // The mix operation, the station UI and the stations each set the context
                // for their own call and restore it afterwards.
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "IsOutputKnown"), "OpPre", "CtxPost");
                n += Patch(h, AccessTools.Method(typeof(MixOperation), "GetOutput"), "OpPre", "CtxPost");
                // Declared only sees methods the type declares itself, so a name the type lacks
                // adds nothing.
                foreach (var m in new[] { "UpdatePreview", "CheckForUnknownMix", "MixingDone", "StationContentsChanged", "UpdateDisplayMode", "BeginMix", "UpdateInstruction", "UpdateBeginButton" })
                    n += Patch(h, Declared(typeof(MixingStationInterface), m), "UiPre", "CtxPost");
                foreach (var m in new[] { "MixingDone", "MixingStart", "TryCreateOutputItems", "IsCurrentMixingOperationComplete", "DoesOutputHaveSpace" })
                {
                    n += Patch(h, Declared(typeof(Il2CppScheduleOne.ObjectScripts.MixingStation), m), "StationPre", "CtxPost");
                    // Mk2 is hooked on its own because Declared skips inherited methods. A method
                    // Mk2 doesn't override is only hooked once, on MixingStation.
                    n += Patch(h, Declared(typeof(Il2CppScheduleOne.ObjectScripts.MixingStationMk2), m), "StationPre", "CtxPost");
                }
                Kit.Log?.Msg("Mixing guard on (" + n + " hooks): weed mixes stay weed, and lab drugs only mix into drugs from the same lab.");
            }
            catch (Exception e) { Kit.Log?.Warning("Mixing guard failed: " + e.Message); }
        }
        /// <summary>
        /// The first method with that name wins, whatever its overload. Inherited methods are left
        /// out on purpose (see the station loop).
        /// </summary>
        private static MethodInfo Declared(Type t, string name)
        {
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (m.Name == name) return m;
            return null;
        }
        /// <summary>
        /// Returns 1 when hooked and 0 otherwise. A failure is logged and never thrown, so one bad
        /// hook doesn't stop the rest.
        /// </summary>
        private static int Patch(Harmony h, MethodInfo target, string pre, string post)
        {
            if (target == null) return 0;
            try
            {
                h.Patch(target,
                    pre == null ? null : new HarmonyMethod(typeof(MixGuard), pre),
                    post == null ? null : new HarmonyMethod(typeof(MixGuard), post));
                return 1;
            }
            catch (Exception x) { Kit.Log?.Warning("Mixing guard: couldn't hook " + (target.DeclaringType?.Name) + "." + target.Name + ": " + x.Message); return 0; }
        }
        /// <summary>
        /// Examples: "abc:mix/x" gives "abc", "weed" gives "game", ":x" gives "game" (a colon at
        /// index 0 is no namespace), and null or "" gives "".
        /// </summary>
        internal static string Family(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            int i = id.IndexOf(':');
            // The ":" is what tells a namespaced product from one of the game's own.
            return i > 0 ? id.Substring(0, i).ToLowerInvariant() : "game";
        }
        private static bool Off() { return AppDomain.CurrentDomain.GetData(OffKey) != null; }
        /// <summary>
        /// The running operation's product comes first, then whatever product sits in the station.
        /// Null when neither can be read.
        /// </summary>
        private static string SrcOf(Il2CppScheduleOne.ObjectScripts.MixingStation s)
        {
            if (s == null) return null;
            try { string p = s.CurrentMixOperation?.ProductID; if (!string.IsNullOrEmpty(p)) return p; }
            catch { }
            try { return s.GetProduct()?.ID; } catch { return null; }
        }
        /// <summary>
        /// The previous source goes into __state so CtxPost can put it back. Nested calls (UI to
        /// station to operation) then restore the outer source. An empty id keeps the outer source.
        /// </summary>
        private static void OpPre(Il2CppScheduleOne.ObjectScripts.MixOperation __instance, out string __state)
        {
            __state = _src;
            try { string p = __instance?.ProductID; if (!string.IsNullOrEmpty(p)) _src = p; } catch { }
        }
        private static void UiPre(Il2CppScheduleOne.UI.Stations.MixingStationInterface __instance, out string __state)
        {
            __state = _src;
            try { string p = SrcOf(__instance?.Station); if (!string.IsNullOrEmpty(p)) _src = p; } catch { }
        }
        private static void StationPre(Il2CppScheduleOne.ObjectScripts.MixingStation __instance, out string __state)
        {
            __state = _src;
            string p = SrcOf(__instance);
            if (!string.IsNullOrEmpty(p)) _src = p;
        }
        private static void CtxPost(string __state) { _src = __state; }
        private static void KnownPost(Il2CppScheduleOne.Product.EDrugType type,
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> properties,
            ref Il2CppScheduleOne.Product.ProductDefinition __result)
        {
            try
            {
                // With no source, the lookup is not part of a mix and the answer stands.
                if (__result == null || _src == null || Off()) return;
                string fam = Family(_src);
                string id = __result.ID;
                // Same family: the game's answer stands.
                if (Family(id) == fam) return;
                // The game answered with another family: the product of the mixer's own
                // family with these effects answers instead, or none (a new mix).
                var pd = Find(type, properties, fam);
                // Logged before the swap, because Note needs the game's own answer.
                Note(_src, __result, pd);
                __result = pd;
            }
            catch { }
        }
        private static Il2CppScheduleOne.Product.ProductDefinition Find(Il2CppScheduleOne.Product.EDrugType type,
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> props, string family)
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null || pm.AllProducts == null || props == null) return null;
            // The first product in catalogue order that matches wins.
            foreach (var pd in pm.AllProducts)
            {
                if (pd == null || pd.DrugType != type) continue;
                if (Family(pd.ID) != family) continue;
                if (!Same(pd.Properties, props)) continue;
                return pd;
            }
            return null;
        }
        private static bool Same(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> a,
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> b)
        {
            // Effects are compared by ID, ignoring case and order. The counts must match, and a
            // null entry in b never matches.
            if (a == null || b == null || a.Count != b.Count) return false;
            var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var e in a) if (e != null) ids.Add(e.ID);
            foreach (var e in b) if (e == null || !ids.Contains(e.ID)) return false;
            return true;
        }
        private static void Note(string src, Il2CppScheduleOne.Product.ProductDefinition wrong, Il2CppScheduleOne.Product.ProductDefinition alt)
        {
            if (_logged >= 12) return;
            _logged++;
            Kit.Log?.Msg("Mixing: " + src + " would have turned into " + wrong.Name + " (" + wrong.ID + "), which is a different drug; " + (alt != null ? "it makes " + alt.Name + " instead." : "it makes a new mix instead."));
        }
        // What the game answers for a product and a mixer, with the guard on and off.
        public static string DevKnown(string productId, string mixerId)
        {
            string a = Look(productId, mixerId);
            // The finally clears the flag even when the lookup throws, so the guard never stays
            // off.
            AppDomain.CurrentDomain.SetData(OffKey, "1");
            string b;
            try { b = Look(productId, mixerId); } finally { AppDomain.CurrentDomain.SetData(OffKey, null); }
            return productId + "+" + mixerId + " -> guarded: " + a + " | unguarded: " + b + " | guard in " + AppDomain.CurrentDomain.GetData(Key);
        }
        private static string Look(string productId, string mixerId)
        {
            try
            {
                // Quality is Standard and quantity is 1. The OpPre hooks on IsOutputKnown and
                // GetOutput set the source from productId.
                var op = new MixOperation(productId, Il2CppScheduleOne.ItemFramework.EQuality.Standard, mixerId, 1);
                ProductDefinition pd;
                bool known = op.IsOutputKnown(out pd);
                Il2CppSystem.Collections.Generic.List<Effect> eff;
                op.GetOutput(out eff);
                string fx = "";
                if (eff != null) foreach (var e in eff) fx += (fx.Length > 0 ? "/" : "") + (e?.ID);
                return known && pd != null ? pd.Name + " [" + pd.ID + "] {" + fx + "}" : "new mix {" + fx + "}";
            }
            catch (Exception e) { return "err " + e.Message; }
        }
    }
}
