using System.Collections.Generic;
using Il2CppInterop.Runtime;
using S1Delivery = Il2CppScheduleOne.UI.Phone.Delivery;
using S1Shop = Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace DrugPack
{
    /// <summary>
    /// A delivery shop whose MatchingShop was never found gets linked here: the live
    /// ShopInterface is looked up by ShopName or ShopCode against MatchingShopInterfaceName,
    /// first among the registered shops and then among all loaded ones, and the delivery
    /// shop's setup is run with it.
    /// </summary>
    internal static class DeliveryShopFix
    {
        private const string Key = "EldeLio.DeliveryShopFix";

        public static void Patch(HarmonyLib.Harmony h)
        {
            try
            {
                // The key is set only after patching succeeds. A missing OpenShop or a throw
                // leaves it unset, so a later call tries again.
                if (System.AppDomain.CurrentDomain.GetData(Key) != null) return;
                var m = HarmonyLib.AccessTools.Method(typeof(S1Delivery.DeliveryApp), "OpenShop");
                if (m == null) return;
                h.Patch(m, prefix: new HarmonyLib.HarmonyMethod(typeof(DeliveryShopFix), nameof(Prefix)));
                // Re-link anything unmatched right after the app opens, before any click can
                // reach a shop without its storefront.
                var sm = HarmonyLib.AccessTools.Method(typeof(S1Delivery.DeliveryApp), "SetOpen");
                if (sm != null)
                    h.Patch(sm, postfix: new HarmonyLib.HarmonyMethod(typeof(DeliveryShopFix), nameof(SetOpenPostfix)));
                System.AppDomain.CurrentDomain.SetData(Key, "DrugPack");
            }
            catch (System.Exception ex) { MelonLoader.MelonLogger.Warning("Drug Pack: deliveries fix: " + ex.Message); }
        }

        private static void Prefix(S1Delivery.DeliveryShop shop)
        {
            try { Link(shop); } catch (System.Exception ex) { MelonLoader.MelonLogger.Warning("Drug Pack: deliveries fix: " + ex.Message); }
        }

        private static void SetOpenPostfix(S1Delivery.DeliveryApp __instance, bool open)
        {
            // Wiring happens only when the app opens, never when it closes.
            if (!open || __instance == null) return;
            try { WireAll(__instance); }
            catch (System.Exception ex) { MelonLoader.MelonLogger.Warning("Drug Pack: deliveries fix: " + ex.Message); }
        }

        // Buttons of unmatched shops get their own click handler once they can be linked: link
        // and open the shop, close it again on select, and hand the shop's panels to the screen.
        private static readonly HashSet<int> _wired = new HashSet<int>();
        internal static int WireAll(S1Delivery.DeliveryApp app)
        {
            int wired = 0;
            var list = app._shopElements;
            if (list == null) return 0;
            for (int i = 0; i < list.Count; i++)
            {
                var el = list[i];
                var shop = el?.Shop;
                // Already matched shops are left to the game's own button handling.
                if (shop == null || el.Button == null || shop.MatchingShop != null) continue;
                // Buttons are tracked by instance ID, so each gets exactly one extra listener. An
                // already wired button only has Link retried.
                var key = el.Button.GetInstanceID();
                if (_wired.Contains(key)) { Link(shop); continue; }
                // An unlinked shop isn't recorded, so it is tried again the next time the app
                // opens.
                if (!Link(shop)) continue;   // nothing usable elsewhere to link it to
                _wired.Add(key);
                wired++;
                var a = app;
                var sh = shop;
                el.Button.onClick.AddListener((System.Action)(() =>
                {
                    // Link runs first so OpenShop sees MatchingShop set. For an already linked
                    // shop, Link returns at once.
                    try { Link(sh); a.OpenShop(sh); }
                    catch (System.Exception ex) { MelonLoader.MelonLogger.Warning("Drug Pack: deliveries open: " + ex.Message); }
                }));
                try
                {
                    // The managed CloseShop is wrapped as an Il2Cpp delegate and combined onto
                    // OnSelect, so existing handlers stay.
                    var closeAction = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<S1Delivery.DeliveryShop>>(
                        (System.Action<S1Delivery.DeliveryShop>)a.CloseShop);
                    shop.OnSelect = Il2CppSystem.Delegate.Combine(shop.OnSelect, closeAction)
                        .Cast<Il2CppSystem.Action<S1Delivery.DeliveryShop>>();
                }
                catch { }
                // A shop linked in late arrives without its panels registered, so they're
                // handed over here as well.
                try
                {
                    var screen = app._deliveryScreen;
                    // AddPanel is found by reflection across public and non-public members. If it
                    // isn't found, no panels are added and nothing throws.
                    var add = screen?.GetType().GetMethod("AddPanel",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (add != null && shop.Panels != null)
                        foreach (var pg in shop.Panels) add.Invoke(screen, new object[] { pg });
                }
                catch { }
            }
            return wired;
        }

        internal static bool Link(S1Delivery.DeliveryShop shop)
        {
            // An already matched shop also returns false, the same as "no match found".
            if (shop == null || shop.MatchingShop != null) return false;
            var target = shop.MatchingShopInterfaceName;
            if (string.IsNullOrEmpty(target)) return false;
            S1Shop.ShopInterface match = null;
            var all = S1Shop.ShopInterface.AllShops;
            if (all != null)
                foreach (var s in all)
                {
                    if (s == null) continue;
                    // The first shop whose name or code equals the target wins. The comparison is
                    // exact and case-sensitive.
                    if (s.ShopName == target || s.ShopCode == target) { match = s; break; }
                }
            // Not in the registered list - find it among everything and put it back in the list.
            if (match == null)
            {
                foreach (var s in Resources.FindObjectsOfTypeAll<S1Shop.ShopInterface>())
                {
                    if (s == null) continue;
                    if (s.ShopName == target || s.ShopCode == target) { match = s; break; }
                }
                // The match is added only if it is absent, so AllShops never holds it twice and
                // later lookups succeed in the first pass.
                if (match != null && all != null && !all.Contains(match)) all.Add(match);
            }
            if (match == null) return false;
            // The match is written before Initialize, so setup runs with MatchingShop already set.
            shop._MatchingShop_k__BackingField = match;
            // A failed setup is only logged. The link stays and true is still returned.
            try { shop.Initialize(); }
            catch (System.Exception ex) { MelonLoader.MelonLogger.Warning("Drug Pack: deliveries fix (setup): " + ex.Message); }
            if (shop.MatchingShop == null) shop._MatchingShop_k__BackingField = match; // belt and braces
            return true;
        }
    }
}
