/*
 * Each method walks every DeliveryApp that Resources.FindObjectsOfTypeAll returns, inactive ones
 * included, and goes through each app's _shopElements to the shop behind each element. Info only
 * counts listings. Click invokes an element's button, and Open links the shop with
 * DeliveryShopFix.Link before calling OpenShop; both describe the shop's state before and after as
 * text. Wire hands the apps in the Main scene to DeliveryShopFix.WireAll. Click and Open pick
 * shops by a case-insensitive substring of MatchingShopInterfaceName, so "dust" matches any name
 * containing Dust.
 */
using System;
using System.Text;
using UnityEngine;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;

namespace DrugPack;

// report the listings of every delivery shop, and open or click one to see what it does.
public static class DevShops
{
    public static string Info()
    {
        var sb = new StringBuilder();
        foreach (var app in Resources.FindObjectsOfTypeAll<DeliveryApp>())
        {
            if (app == null || app._shopElements == null) continue;
            foreach (var el in app._shopElements)
            {
                var shop = el?.Shop;
                if (shop == null) continue;
                int n = 0, deliverable = 0;
                // If anything throws while counting, n and deliverable keep whatever they had
                // reached, and the shop is still reported.
                try
                {
                    var sh = shop.MatchingShop;
                    // When MatchingShop is unset, the first ShopInterface whose ShopName equals
                    // MatchingShopInterfaceName is used in its place.
                    if (sh == null)
                        foreach (var s in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Shop.ShopInterface>())
                            if (s != null && s.ShopName == shop.MatchingShopInterfaceName) { sh = s; break; }
                    if (sh != null && sh.Listings != null)
                        foreach (var l in sh.Listings) { n++; if (l != null && l.CanBeDelivered) deliverable++; }
                }
                catch { }
                // This checks only the button's own gameObject flag, so a button whose parent is
                // inactive still counts as shown.
                bool shown = el.Button != null && el.Button.gameObject.activeSelf;
                // Each shop adds text like "Name [shown] 3/5; ", meaning 3 of its 5 listings have
                // CanBeDelivered set.
                sb.Append(shop.MatchingShopInterfaceName).Append(shown ? " [shown] " : " ").Append(deliverable).Append('/').Append(n).Append("; ");
            }
        }
        // The builder stays empty only when no element anywhere yielded a shop.
        return sb.Length == 0 ? "no delivery app" : sb.ToString();
    }

    // what clicking the shop's button did. the vanilla Open may need more than OpenShop.
    public static string Click(string part)
    {
        foreach (var app in Resources.FindObjectsOfTypeAll<DeliveryApp>())
        {
            if (app == null || app._shopElements == null) continue;
            foreach (var el in app._shopElements)
            {
                var shop = el?.Shop;
                if (shop == null || shop.MatchingShopInterfaceName == null || shop.MatchingShopInterfaceName.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // An entries count of -1 means listingEntries is null, which keeps it distinct
                // from an empty list.
                string r = "shop '" + shop.MatchingShopInterfaceName + "' active " + shop.gameObject.activeInHierarchy
                    + " btn " + (el.Button != null) + " interactable " + (el.Button != null && el.Button.interactable)
                    + " matching " + (shop.MatchingShop != null) + " avail " + shop.AvailableByDefault
                    + " entries " + (shop.listingEntries != null ? shop.listingEntries.Count : -1);
                try
                {
                    // A null Button throws here, and the catch below turns that into part of the
                    // report.
                    el.Button.onClick.Invoke();
                    r += " | clicked, open " + shop.IsOpen + " matching " + (shop.MatchingShop != null) + " entries " + (shop.listingEntries != null ? shop.listingEntries.Count : -1) + " active " + shop.gameObject.activeInHierarchy;
                }
                catch (Exception ex) { r += " | click threw " + ex.GetType().Name + ": " + ex.Message; }
                // Only the first matching shop across all apps is clicked.
                return r;
            }
        }
        return "no shop " + part;
    }

    // open one of our shops from the delivery app, printing steps. finds the app through Resources (any instance).
    public static string Open(string part)
    {
        string r = "";
        foreach (var app in Resources.FindObjectsOfTypeAll<DeliveryApp>())
        {
            if (app == null || app._shopElements == null) continue;
            // Each app gets a header, so a scene with several app instances shows which one the
            // following shop lines belong to.
            r += "[app " + app.gameObject.name + " active " + app.gameObject.activeInHierarchy + " scene " + app.gameObject.scene.name + " shops " + app._shopElements.Count + "] ";
            foreach (var el in app._shopElements)
            {
                var shop = el?.Shop;
                if (shop == null || shop.MatchingShopInterfaceName == null || shop.MatchingShopInterfaceName.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool linked = false;
                // If Link throws, linked stays false and the shop is still opened, so both
                // outcomes appear in the result.
                try { linked = DeliveryShopFix.Link(shop); }
                catch (Exception ex) { r += "link threw " + ex.Message + " "; }
                r += "linked " + linked + " matching " + (shop.MatchingShop != null) + " entries " + (shop.listingEntries != null ? shop.listingEntries.Count : -1);
                try
                {
                    app.OpenShop(shop);
                    r += " | opened, open " + shop.IsOpen + " active " + shop.gameObject.activeInHierarchy;
                }
                catch (Exception ex) { r += " | open threw " + ex.GetType().Name + ": " + ex.Message; }
                r += " | ";
            }
        }
        // Empty when no app had a shop list.
        return r;
    }

    // wire every delivery app in the main scene so the shops are present without talking to anyone.
    public static string Wire()
    {
        string r = "";
        foreach (var app in Resources.FindObjectsOfTypeAll<DeliveryApp>())
        {
            if (app == null) continue;
            // The scene name comparison is exact and case-sensitive.
            if (app.gameObject.scene.name != "Main") continue;
            r += "wired " + DeliveryShopFix.WireAll(app) + " ";
        }
        return r;
    }
}
