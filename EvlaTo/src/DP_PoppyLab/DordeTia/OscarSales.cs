/*
 * Puts every lab supplier item on Oscar's shop shelf and in the matching Delivery app once the
 * player reaches the required rank. Update is polled, retries every three unscaled seconds while
 * in game, and stops for good after one pass through stocking or after an error. Reset lets it run
 * again. AddDelivery then marks the matching shop listings deliverable and adds any entries the
 * Delivery apps lack.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using S1API.Shops;
using S1API.Products;
using S1API.Items;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.Levelling;
using DP_PoppyLab.ElleFen;
using DP_PoppyLab.ZenroLix;

namespace DP_PoppyLab.DordeTia;

internal static class OscarSales
{
    /// <summary>
    /// _next is the unscaled time of the next attempt; _done stops attempts until Reset; _told
    /// limits the player notice to one per session.
    /// </summary>
    private static float _next;
    private static bool _done;
    private static bool _told;
    private static string _shopName;

    // Put this lab's supplier items in Oscar's Delivery app as well, so they
    // can be ordered by phone. Marking a listing deliverable alone doesn't put
    // it on screen, so each matching app gets an entry for every one it lacks.
    private static int AddDelivery(Shop shop)
    {
        var keep = new HashSet<string>(LabNpcs.SupplierItems(), StringComparer.OrdinalIgnoreCase);
        ShopInterface si = null;
        foreach (var o in UnityEngine.Resources.FindObjectsOfTypeAll<ShopInterface>())
        {
            // FindObjectsOfTypeAll also returns objects that aren't in a scene; the valid-scene
            // check keeps only live interfaces, and the first whose ShopName equals the shop's
            // name is used.
            if (o != null && o.gameObject.scene.IsValid() && o.ShopName == shop.Name) { si = o; break; }
        }
        if (si == null || si.Listings == null) return 0;
        var mine = new List<ShopListing>();
        foreach (var l in si.Listings)
            if (l != null && l.Item != null && keep.Contains(l.Item.ID)) { l.CanBeDelivered = true; mine.Add(l); }
        int added = 0;
        foreach (var app in UnityEngine.Resources.FindObjectsOfTypeAll<DeliveryShop>())
        {
            if (app == null || !app.gameObject.scene.IsValid() || app.MatchingShopInterfaceName != si.ShopName ||
                app.ListingEntryPrefab == null || app.ListingContainer == null) continue;
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Items an app already shows are skipped, so repeated calls add no duplicate entries.
            if (app.listingEntries != null)
            {
                foreach (var e in app.listingEntries)
                    if (e != null && e.MatchingListing?.Item != null) have.Add(e.MatchingListing.Item.ID);
            }
            foreach (var l in mine)
            {
                if (have.Contains(l.Item.ID)) continue;
                var le = UnityEngine.Object.Instantiate<ListingEntry>(app.ListingEntryPrefab, app.ListingContainer);
                le.Initialize(l);
                app.listingEntries?.Add(le);
                added++;
            }
            // Refresh failures are ignored; the entries are already added and counted.
            try { app.RefreshEntryOrder(); app.RefreshEntriesLocked(); } catch { }
        }
        return added;
    }

    /// <summary>
    /// Makes the next Update run the whole setup again; _told is not cleared.
    /// </summary>
    public static void Reset() { _done = false; _next = 0f; }

    public static void Update()
    {
        // Unscaled time keeps the three-second retry running while the game is paused or slowed.
        if (_done || UnityEngine.Time.unscaledTime < _next) return;
        _next = UnityEngine.Time.unscaledTime + 3f;
        try
        {
            if (!FortifyApi.InGame) return;

            Shop oscar = null;
            foreach (var s in ShopManager.GetAllShops())
            {
                if (s == null) continue;
                string name = s.Name ?? "";
                // The first shop whose name contains "Oscar", ignoring case, is used.
                if (name.IndexOf("Oscar", StringComparison.OrdinalIgnoreCase) >= 0) { oscar = s; _shopName = name; break; }
            }
            if (oscar == null) return;

            var lm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Levelling.LevelManager>.Instance;
            if (lm == null) return;
            // the rank Oscar asks of this gear: the chemistry station's own
            // unlock rank where it has one, else the warehouse rank
            var need = new FullRank(ERank.Hoodlum, 5);
            string src = "warehouse rank";
            try
            {
                var cs = Il2CppScheduleOne.Registry.GetItem("chemistrystation")?
                    .TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                if (cs != null) { src = "chemistry station " + (cs.RequiresLevelToPurchase ? cs.RequiredRank.ToString() : "no rank"); if (cs.RequiresLevelToPurchase) need = cs.RequiredRank; }
            } catch { }
            if (lm.GetFullRank() < need) return;

            // every lab's gear goes on the shelf, nothing is left out
            int gained = 0;
            foreach (var id in LabNpcs.SupplierItems())
            {
                try
                {
                    // Items already stocked or unknown to ItemManager are skipped, and a failure
                    // on one item doesn't stop the rest.
                    if (string.IsNullOrEmpty(id) || oscar.HasItem(id)) continue;
                    var def = ItemManager.GetItemDefinition(id);
                    if (def == null) continue;
                    if (oscar.AddItem(def)) gained++;
                }
                catch { }
            }

            // Set before the delivery step, so a failure there is only logged and stocking isn't
            // repeated.
            _done = true;
            int shown = 0;
            try { shown = AddDelivery(oscar); }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": delivery listing: " + e.Message); }
            // Nothing is logged or announced when no new item was added, for example when all were
            // already stocked.
            if (gained > 0)
            {
                Kit.Log?.Msg(LabHost.Def.Title + ": " + gained + " item(s) now sold at " + _shopName +
                             " (in person, " + shown + " in the Delivery app), from " + need + " (" + src + ").");
                // The notice shows once per session through _told and at most once while the
                // stored "OscarTold" flag remains set.
                if (!_told && FortifyApi.GetData("OscarTold") != "1")
                {
                    _told = true;
                    FortifyApi.SetData("OscarTold", "1");
                    FortifyApi.Notify(LabHost.Def.Title, "Oscar now stocks " + LabHost.Def.KindName.ToLowerInvariant() +
                        " gear. Buy it at his shop or order it through the Delivery app.");
                }
            }
        }
        catch (Exception e) { _done = true; Kit.Log?.Warning(LabHost.Def.Title + ": couldn't add the lab gear to Oscar's (" + e.Message + ")."); }
    }
}
