/*
 * Adds the lab's supplier items to Oscar's shop once the player reaches the needed rank, then
 * lists them in the Delivery app. Update is polled and throttled to one run every 3 seconds of
 * unscaled time. It picks the first shop whose name contains 'Oscar', takes the rank from the
 * chemistry station item (falling back to Hoodlum 5), and returns early until that rank is met.
 * After adding the items it sets _done, so the work runs once until Reset. AddDelivery then marks
 * the matching listings deliverable and adds rows for any listings not yet on the app's page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DP_DmtLab.ElleFen;
using DP_DmtLab.ZenroLix;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using S1API.Items;
using S1API.Shops;

namespace DP_DmtLab.DordeTia;

internal static class OscarSales
{
    /// <summary>
    /// The next unscaled time Update may run; 0 lets the first call through.
    /// </summary>
    private static float _next;
    private static bool _done;
    /// <summary>
    /// _told stops a repeat notice within a session, while the saved 'OscarTold' value stops it
    /// across saves.
    /// </summary>
    private static bool _told;
    private static string _shopName;

    // Marks the lab gear's listings in the shop as deliverable and adds them to the Delivery app's page for
    // that shop, next to the entries it already has.

    private static int AddDelivery(Shop shop)
    {
        var want = new HashSet<string>(LabNpcs.SupplierItems(), StringComparer.OrdinalIgnoreCase);
        ShopInterface si = null;
        // FindObjectsOfTypeAll also returns objects outside any scene, so only an interface in a
        // valid scene whose name equals the shop's is used.
        foreach (var x in Resources.FindObjectsOfTypeAll<ShopInterface>())
            if (x != null && x.gameObject.scene.IsValid() && x.ShopName == shop.Name) { si = x; break; }
        if (si == null || si.Listings == null) return 0;

        var mine = new List<ShopListing>();
        foreach (var li in si.Listings)
        {
            // A listing counts as lab gear when its item id is one of the supplier items, compared
            // case-insensitively.
            if (li != null && li.Item != null && want.Contains(li.Item.ID))
            {
                li.CanBeDelivered = true;
                mine.Add(li);
            }
        }

        int added = 0;
        foreach (var app in Resources.FindObjectsOfTypeAll<DeliveryShop>())
        {
            if (app == null || !app.gameObject.scene.IsValid()) continue; // copies outside a scene
            if (app.MatchingShopInterfaceName != si.ShopName) continue;
            if (app.ListingEntryPrefab == null || app.ListingContainer == null) continue;

            // Ids that already have a row on this page, so running this again adds no duplicates.
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (app.listingEntries != null)
                foreach (var e in app.listingEntries)
                    if (e != null && e.MatchingListing?.Item != null) present.Add(e.MatchingListing.Item.ID);

            foreach (var li in mine)
            {
                if (present.Contains(li.Item.ID)) continue;
                // Each new row is built from the app's own prefab under its container and appended
                // to listingEntries, like the existing rows.
                var row = UnityEngine.Object.Instantiate(app.ListingEntryPrefab, app.ListingContainer);
                row.Initialize(li);
                app.listingEntries?.Add(row);
                added++;
            }

            // Refresh failures are ignored; the rows added above stay in place.
            try { app.RefreshEntryOrder(); app.RefreshEntriesLocked(); } catch { }
        }
        // This is the total of rows added over all matching app pages, and 0 when no interface was
        // found.
        return added;
    }

    public static void Reset()
    {
        // Only the run state is cleared; _told keeps its value.
        _done = false;
        _next = 0f;
    }

    // Polled every few seconds until Oscar's shop is there and the player's rank is high enough.

    public static void Update()
    {
        if (_done || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 3f;
        try
        {
            if (!FortifyApi.InGame) return;

            Shop shop = null;
            foreach (var s in ShopManager.GetAllShops())
            {
                if (s == null) continue;
                var n = s.Name ?? "";
                if (n.IndexOf("Oscar", StringComparison.OrdinalIgnoreCase) < 0) continue;
                shop = s; _shopName = n; break;
            }
            if (shop == null) return;

            var lvl = NetworkSingleton<LevelManager>.Instance;
            if (lvl == null) return;
            // This default holds unless the chemistry station item below requires a rank.
            var need = new FullRank(ERank.Hoodlum, 5);
            string where = "warehouse rank";
            try
            {
                // TryCast, so an item of another type just reads as null
                var d = Il2CppScheduleOne.Registry.GetItem("chemistrystation")?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                if (d != null)
                {
                    where = "chemistry station " + (d.RequiresLevelToPurchase ? d.RequiredRank.ToString() : "no rank");
                    // If the item exists but requires no rank, need stays Hoodlum 5 while 'where'
                    // reads 'no rank'.
                    if (d.RequiresLevelToPurchase) need = d.RequiredRank;
                }
            }
            catch { }
            if (lvl.GetFullRank() < need) return; // asked again once you're high enough

            int added = 0;
            foreach (var id in LabNpcs.SupplierItems())
            {
                try
                {
                    // Ids already sold are skipped, and only a true result from AddItem counts as
                    // added.
                    if (string.IsNullOrEmpty(id) || shop.HasItem(id)) continue;
                    var def = S1API.Items.ItemManager.GetItemDefinition(id);
                    if (def == null) continue;
                    if (shop.AddItem(def)) added++;
                }
                catch { }
            }
            // This is set even when nothing was added, so another attempt needs Reset.
            _done = true;

            int inApp = 0;
            try { inApp = AddDelivery(shop); } catch (Exception e) { ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": delivery listing: " + e.Message); }

            // The log line and notice appear only when at least one item was newly added; a rerun
            // that finds every item already stocked stays quiet.
            if (added > 0)
            {
                ZenroLix.Kit.Log?.Msg(LabHost.Def.Title + ": " + added + " item(s) now sold at " + _shopName
                    + " (in person, " + inApp + " in the Delivery app), from " + need + " (" + where + ").");
                // told once, and only when something is actually new
                if (!_told && FortifyApi.GetData("OscarTold") != "1")
                {
                    _told = true;
                    FortifyApi.SetData("OscarTold", "1");
                    FortifyApi.Notify(LabHost.Def.Title, "Oscar now stocks " + LabHost.Def.KindName.ToLowerInvariant() + " gear. Buy it at his shop or order it through the Delivery app.");
                }
            }
        }
        catch (Exception e)
        {
            // After a failure the shop is not polled again until Reset.
            _done = true; // don't hammer a shop that's gone away
            ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": couldn't add the lab gear to Oscar's (" + e.Message + ").");
        }
    }
}
