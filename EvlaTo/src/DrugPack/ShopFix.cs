/*
 * Patches the phone shop and the delivery app through Harmony. While a shop opened from a lab
 * supplier's dead-drop request is showing, an order is held to 40 items, to the number of stacks
 * that fit the smallest dead drop, and to the shop's order limit. A supplier prefix sets the
 * shared _lab flag, the confirm and total postfixes read it, and closing the shop clears it.
 * Delivery-app rows whose shop interface name starts with s1api_supplier_ get a click handler that
 * finds that row's shop and opens it. VanCheckCache answers an S1API property getter from a
 * five-second cache after the real getter has returned true.
 */
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Delivery;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DrugPack
{
    // Lets a lab supplier take orders of up to 40 items, as long as the stacks
    // fit into the smallest dead drop.
    public static class ShopFix
    {
        /// <summary>
        /// Set by ReqPre from BulkOrders.IsLab and cleared by ClosePost; while it is false, CanPost
        /// and UpdPost leave the game's result, label and button untouched.
        /// </summary>
        private static bool _lab;
        /// <summary>
        /// Cached smallest dead-drop slot count; -1 means it is not known yet, and once it is
        /// positive it is never recomputed.
        /// </summary>
        private static int _slots = -1;
        /// <summary>
        /// The delivery app last seen open; Clicked reads it because the button listener receives
        /// no arguments.
        /// </summary>
        private static DeliveryApp _app;
        /// <summary>
        /// Unscaled time before which MinPost does not rewire, so it runs at most once every two
        /// seconds.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Instance IDs of buttons that already carry the Clicked listener, so repeated Wire passes
        /// add it only once.
        /// </summary>
        private static readonly HashSet<int> _wired = new HashSet<int>();
        /// <summary>
        /// Maps a button's instance ID to the shop its row showed at the most recent Wire pass.
        /// </summary>
        private static readonly Dictionary<int, DeliveryShop> _byButton = new Dictionary<int, DeliveryShop>();
        private const int Cap = 0;

        public static void Patch(Harmony h)
        {
            // A failure stops the remaining patches from being applied and is only logged; patches
            // applied before it stay in place.
            try
            {
                h.Patch(AccessTools.Method(typeof(Supplier), "DeaddropRequested", null, null),
                    prefix: new HarmonyMethod(typeof(ShopFix), nameof(ReqPre)));

                h.Patch(AccessTools.Method(typeof(PhoneShopInterface), "Close", null, null),
                    postfix: new HarmonyMethod(typeof(ShopFix), nameof(ClosePost)));

                var can = new HarmonyMethod(typeof(ShopFix), nameof(CanPost));
                // Running last, this postfix only refuses once every earlier patch has answered.
                can.priority = Priority.Last;
                h.Patch(AccessTools.Method(typeof(PhoneShopInterface), "CanConfirmOrder", null, null), postfix: can);

                var tot = new HarmonyMethod(typeof(ShopFix), nameof(UpdPost));
                tot.priority = Priority.Last;
                h.Patch(AccessTools.Method(typeof(PhoneShopInterface), "UpdateOrderTotal", null, null), postfix: tot);

                // keep the count from being put back at open or while editing
                foreach (var n in new string[] { "CartChanged", "ChangeListingQuantity", "Open" })
                {
                    // Each of these methods is patched only when it is found by name.
                    var m = AccessTools.Method(typeof(PhoneShopInterface), n, null, null);
                    if (m != null)
                    {
                        var u = new HarmonyMethod(typeof(ShopFix), nameof(UpdPost));
                        u.priority = Priority.Last;
                        h.Patch(m, postfix: u);
                    }
                }

                var ap = new HarmonyMethod(typeof(ShopFix), nameof(AppOpenPost));
                ap.priority = Priority.Last;
                h.Patch(AccessTools.Method(typeof(DeliveryApp), "SetOpen", null, null), postfix: ap);

                h.Patch(AccessTools.Method(typeof(DeliveryApp), "OnMinPass", null, null),
                    postfix: new HarmonyMethod(typeof(ShopFix), nameof(MinPost)));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Drug Pack: shop fix: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a one-line diagnostic of the shared state and of how many prefixes and postfixes
        /// Harmony holds on three patched methods; a null patch info counts as zero.
        /// </summary>
        public static string Info()
        {
            var s = "lab=" + _lab + " slots=" + _slots + " wired=" + _wired.Count;
            try
            {
                foreach (var m in new MethodBase[] {
                    AccessTools.Method(typeof(Supplier), "DeaddropRequested", null, null),
                    AccessTools.Method(typeof(PhoneShopInterface), "CanConfirmOrder", null, null),
                    AccessTools.Method(typeof(PhoneShopInterface), "UpdateOrderTotal", null, null) })
                {
                    var pi = Harmony.GetPatchInfo(m);
                    s += " | " + m.Name + ": pre " + (pi != null ? pi.Prefixes.Count : 0)
                        + " post " + (pi != null ? pi.Postfixes.Count : 0);
                }
            }
            catch (Exception ex) { s += " err " + ex.Message; }
            return s;
        }

        /// <summary>
        /// Runs before the supplier handles a dead-drop request, so the flag is set before the shop
        /// UI opens and refreshes; if IsLab throws, the flag is cleared.
        /// </summary>
        private static void ReqPre(Supplier __instance)
        {
            try { _lab = BulkOrders.IsLab(__instance); }
            catch { _lab = false; }
        }

        private static void ClosePost() { _lab = false; }

        /// <summary>
        /// Returns the total item count and, through stacks, how many slots the cart needs, using
        /// ceiling division per entry: 25 items with a stack limit of 10 give (25+9)/10 = 3. A
        /// limit that can't be read, or one below 1, counts as 1, so each item then takes its own
        /// slot. Null entries and entries with a quantity of zero or less are skipped.
        /// </summary>
        private static int Count(PhoneShopInterface p, out int stacks)
        {
            int n = 0; stacks = 0;
            var cart = p._cart;
            if (cart == null) { return 0; }
            for (int i = 0; i < cart.Count; i++)
            {
                var e = cart[i];
                if (e == null || e.Quantity <= 0) { continue; }
                n += e.Quantity;
                int lim = 1;
                try { lim = Math.Max(1, e.Listing.Item.StackLimit); } catch { }
                stacks += (e.Quantity + lim - 1) / lim;
            }
            return n;
        }

        // the smallest dead drop, so an order that fits is known to fit any of them
        private static int Slots()
        {
            // Drops with no storage or zero slots are ignored; if none qualify, -1 is returned
            // without caching, so the next call scans again.
            if (_slots > 0) { return _slots; }
            int min = int.MaxValue;
            try
            {
                var drops = DeadDrop.DeadDrops;
                if (drops != null)
                {
                    for (int i = 0; i < drops.Count; i++)
                    {
                        var d = drops[i];
                        if (d != null && d.Storage != null && d.Storage.SlotCount > 0 && d.Storage.SlotCount < min)
                        {
                            min = d.Storage.SlotCount;
                        }
                    }
                }
            }
            catch { }
            if (min == int.MaxValue) { return -1; }
            _slots = min;
            return min;
        }

        /// <summary>
        /// Passes only when the cart holds 1 to 40 items, fits the drop, and its total is within
        /// the order limit. tooBig can be true only when the slot count is known, so an unknown
        /// count never blocks an order. tooBig is returned separately so UpdPost can choose its
        /// message.
        /// </summary>
        private static bool Ok(PhoneShopInterface p, out int n, out bool tooBig)
        {
            int stacks;
            n = Count(p, out stacks);
            int slots = Slots();
            tooBig = slots > 0 && stacks > slots;
            if (n <= 0 || n > 40 || tooBig) { return false; }
            float total = 0f;
            int w = 0;
            // GetOrderTotal gets a scratch ref int; if it throws, total stays 0 and the limit
            // check passes.
            try { total = p.GetOrderTotal(ref w); } catch { }
            // The 0.01 margin lets a total that equals the limit up to float rounding pass, for
            // example a limit of 500 and a total of 500.004.
            return total <= p.orderLimit + 0.01f;
        }

        private static void CanPost(PhoneShopInterface __instance, ref bool __result)
        {
            if (!_lab || __instance == null) { return; }
            try
            {
                int n; bool big;
                // ANDed with the game's answer, so this postfix can only turn a yes into a no and
                // never allows an order the game refused.
                __result = __result && Ok(__instance, out n, out big);
            }
            catch { }
        }

        /// <summary>
        /// Runs after the total update, after cart edits and after opening, and overwrites the
        /// item-limit label and the confirm button each time so the game's values don't come back.
        /// </summary>
        private static void UpdPost(PhoneShopInterface __instance)
        {
            if (!_lab || __instance == null) { return; }
            try
            {
                int n; bool big;
                bool ok = Ok(__instance, out n, out big);
                var lab = __instance.ItemLimitLabel;
                if (lab != null)
                {
                    if (big)
                    {
                        int stacks;
                        // Count is called again only to get the stack number for the message,
                        // because Ok does not return it.
                        Count(__instance, out stacks);
                        lab.text = "Too many stacks for one dead drop (" + stacks + "/" + Slots() + ")";
                        lab.color = __instance.InvalidAmountColor;
                    }
                    else
                    {
                        // Shows the item count against the fixed cap of 40, for example "12/40".
                        lab.text = n + "/" + 40;
                        lab.color = (n <= 40) ? __instance.ValidAmountColor : __instance.InvalidAmountColor;
                    }
                }
                if (__instance.ConfirmButton != null)
                {
                    // The button follows the full Ok check, including the order limit, not only
                    // the item count shown in the label.
                    __instance.ConfirmButton.interactable = ok;
                }
            }
            catch { }
        }

        /// <summary>
        /// Only an opening call stores the app and wires its rows; a closing call does nothing.
        /// </summary>
        private static void AppOpenPost(DeliveryApp __instance, bool open)
        {
            if (!open || __instance == null) { return; }
            _app = __instance;
            try { Wire(__instance); } catch (Exception ex) { MelonLogger.Warning("Drug Pack: deliveries: " + ex.Message); }
        }

        /// <summary>
        /// Picks up rows added after the app was opened; errors here are dropped silently.
        /// </summary>
        private static void MinPost(DeliveryApp __instance)
        {
            if (__instance == null || !__instance.isOpen || Time.unscaledTime < _next) { return; }
            _next = Time.unscaledTime + 2f;
            try { _app = __instance; Wire(__instance); } catch { }
        }

        // Remembers the shop behind each S1API supplier row's button, links the
        // shop if needed, and adds our click handler once per button.
        private static void Wire(DeliveryApp app)
        {
            var list = app._shopElements;
            if (list == null) { return; }
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                var sh = e?.Shop;
                var b = e?.Button;
                if (sh == null || b == null) { continue; }
                string conn = sh.MatchingShopInterfaceName;
                if (string.IsNullOrEmpty(conn) || !conn.StartsWith("s1api_supplier_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                int id = b.GetInstanceID();
                // Written even for buttons that are already wired, so the map follows each
                // button's current shop.
                _byButton[id] = sh;
                if (sh.MatchingShop == null)
                {
                    // A link failure is ignored here; Clicked tries the link again before opening
                    // the shop.
                    try { DeliveryShopFix.Link(sh); } catch { }
                }
                // HashSet.Add returns false for an ID already present, which stops a second
                // listener from being added.
                if (!_wired.Add(id)) { continue; }
                b.onClick.AddListener(new Action(Clicked));
            }
        }

        // Opens the supplier shop behind the clicked row, unless it is already open.
        private static void Clicked()
        {
            // With no sender passed in, the row is found from the event system's selected object
            // or, failing that, from the visible rows.
            try
            {
                var app = _app;
                if (app == null) { return; }
                var es = UnityEngine.EventSystems.EventSystem.current;
                var cur = es != null ? es.currentSelectedGameObject : null;
                DeliveryShop sh = null;
                if (cur != null)
                {
                    var b = cur.GetComponentInParent<UnityEngine.UI.Button>();
                    if (b != null) { _byButton.TryGetValue(b.GetInstanceID(), out sh); }
                }
                if (sh == null)
                {
                    // nothing selected: take the only visible supplier row, if there is just one
                    var list = app._shopElements;
                    for (int i = 0; list != null && i < list.Count; i++)
                    {
                        var e = list[i];
                        if (e?.Button == null || !e.Button.gameObject.activeInHierarchy) { continue; }
                        if (!_byButton.ContainsKey(e.Button.GetInstanceID())) { continue; }
                        // A second visible supplier row makes the choice ambiguous, so sh is reset
                        // and nothing opens.
                        if (sh != null) { sh = null; break; }
                        sh = e.Shop;
                    }
                }
                if (sh == null || sh.IsOpen) { return; }
                // link the matching shop first if it is not linked yet
                if (sh.MatchingShop == null)
                {
                    // Unlike in Wire, an exception from Link here reaches the outer catch and is
                    // logged.
                    DeliveryShopFix.Link(sh);
                }
                if (sh.MatchingShop == null)
                {
                    MelonLogger.Warning("Drug Pack: deliveries: no shop found for " + sh.MatchingShopInterfaceName);
                    return;
                }
                app.OpenShop(sh);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Drug Pack: deliveries open: " + ex.Message);
            }
        }
    }

    // Keeps a true answer of S1API's van prefab check for a few seconds.
    internal static class VanCheckCache
    {
        /// <summary>
        /// An AppDomain data slot under this key marks the getter as patched for the whole process,
        /// so another copy loaded in the same domain does not patch it again.
        /// </summary>
        private const string Key = "EldeLio.S1VanCheckCache";
        /// <summary>
        /// -1 lies before any unscaled time, so the cache starts empty.
        /// </summary>
        private static float _okUntil = -1f;

        public static void Patch(Harmony h)
        {
            try
            {
                // only one patch per game process
                if (AppDomain.CurrentDomain.GetData(Key) != null) { return; }
                // The S1API type is resolved by name at runtime; if the type or its getter is
                // missing, nothing is patched and no marker is set.
                var t = AccessTools.TypeByName("S1API.Internal.Deliveries.SupplierDeliveryVehicleRuntime");
                var p = t != null ? AccessTools.PropertyGetter(t, "PrefabsReadyForLocalProcess") : null;
                if (p == null) { return; }
                h.Patch(p,
                    prefix: new HarmonyMethod(typeof(VanCheckCache), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(VanCheckCache), nameof(Postfix)));
                // Set only after the patch call returns, so a failed attempt can be tried again.
                AppDomain.CurrentDomain.SetData(Key, "DrugPack");
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Warning("Drug Pack: van check cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Empties the cache so the next check runs the real getter.
        /// </summary>
        public static void Reset() { _okUntil = -1f; }

        /// <summary>
        /// Inside the window it answers true and skips the getter; returning true from a Harmony
        /// prefix lets the getter run.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (Time.unscaledTime < _okUntil)
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// __runOriginal is false when the prefix answered from the cache, so a cached true does
        /// not extend the window: a real true at time 10 keeps answers true until 15, and after
        /// that the getter runs again.
        /// </summary>
        private static void Postfix(bool __result, bool __runOriginal)
        {
            // a true answer the original computed is trusted for five seconds
            if (__result && __runOriginal) { _okUntil = Time.unscaledTime + 5f; }
        }
    }
}
