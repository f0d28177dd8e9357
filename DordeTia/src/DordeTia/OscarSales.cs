/*
 * Adds the lab's supplier items to the first shop whose name contains "Oscar" once the player's
 * rank reaches the one the chemistry station needs to be bought, and makes them orderable in the
 * Delivery app. Update checks at most once every 3 real seconds. It stops after one pass that got
 * as far as adding items, or after an error, until Reset is called. That pass then calls
 * AddDelivery, which marks the shop's matching listings deliverable and adds the entries each
 * delivery page lacks.
 */
using System;
using System.Collections.Generic;
using S1API.Products;

namespace DordeTia;

// Selling the lab's gear at Oscar's. Once the player has the rank the chemistry station asks for, every supplier
// item is added to his shop and listed in the Delivery app as well.
static class OscarSales
{
    /// <summary>
    /// Real time before which Update does nothing.
    /// </summary>
    static float _next;
    /// <summary>
    /// Set once the gear has been added or a pass has failed; only Reset clears it.
    /// </summary>
    static bool _done;
    /// <summary>
    /// Keeps the one-time notice from repeating within a run; the stored "OscarTold" value covers
    /// the rest.
    /// </summary>
    static bool _told;
    static string _shopName;

    /// <summary>
    /// _told is left as it is, so a reset doesn't bring the notice back in the same run.
    /// </summary>
    public static void Reset() { _done = false; _next = 0f; }

    // Marks the gear deliverable and adds a Delivery app entry for every such listing the delivery page lacks.
    static int AddDelivery(S1API.Shops.Shop shop)
    {
        // The game's shop screen is matched by the S1API shop's name; without that screen or its
        // listings, nothing is added.
        var mine = new HashSet<string>(LabNpcs.SupplierItems(), StringComparer.OrdinalIgnoreCase);
        Il2CppScheduleOne.UI.Shop.ShopInterface si = null;
        foreach (var s in UnityEngine.Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Shop.ShopInterface>())
            if (s != null && s.gameObject.scene.IsValid() && s.ShopName == shop.Name) { si = s; break; }
        if (si == null || si.Listings == null) return 0;
        var growing = new System.Collections.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing>();
        foreach (var l in si.Listings)
        {
            if (l == null || l.Item == null || !mine.Contains(l.Item.ID)) continue;
            // Only listings for supplier items are touched: they are made deliverable and kept for
            // the delivery pages.
            l.CanBeDelivered = true;
            growing.Add(l);
        }
        int grown = 0;
        foreach (var ds in UnityEngine.Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop>())
        {
            // FindObjectsOfTypeAll also returns objects outside any loaded scene, so only delivery
            // pages in a valid scene that point at this shop's name are used.
            if (ds == null || !ds.gameObject.scene.IsValid() || ds.MatchingShopInterfaceName != si.ShopName) continue;
            if (ds.ListingEntryPrefab == null || ds.ListingContainer == null) continue;
            // Items the page already lists are skipped, so running again adds no duplicates.
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ds.listingEntries != null)
                foreach (var e in ds.listingEntries)
                    if (e != null) { var it = e.MatchingListing?.Item; if (it != null) have.Add(it.ID); }
            foreach (var l in growing)
            {
                if (have.Contains(l.Item.ID)) continue;
                // A new entry is cloned from the page's prefab under its container, bound to the
                // listing and recorded in the page's list.
                var e = UnityEngine.Object.Instantiate(ds.ListingEntryPrefab, ds.ListingContainer);
                e.Initialize(l);
                ds.listingEntries?.Add(e);
                grown++;
            }
            // Failures while re-sorting or re-locking entries are ignored; the entries stay added.
            try { ds.RefreshEntryOrder(); ds.RefreshEntriesLocked(); } catch { }
        }
        // The total counts new entries across every matching page.
        return grown;
    }

    public static void Update()
    {
        if (_done || UnityEngine.Time.unscaledTime < _next) return;
        // The next check time is set before the try, so a failed pass also waits 3 seconds.
        _next = UnityEngine.Time.unscaledTime + 3f;
        try
        {
            if (!ElleFen.FortifyApi.InGame) return;
            S1API.Shops.Shop shop = null;
            foreach (var s in S1API.Shops.ShopManager.GetAllShops())
            {
                if (s == null) continue;
                var n = s.Name ?? "";
                // The first shop whose name contains "Oscar", ignoring case, is used.
                if (n.IndexOf("Oscar", StringComparison.OrdinalIgnoreCase) >= 0) { shop = s; _shopName = n; break; }
            }
            if (shop == null) return;
            var lm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Levelling.LevelManager>.Instance;
            if (lm == null) return;

            // The gear is sold from the rank the chemistry station needs, else from the warehouse rank.
            var need = new Il2CppScheduleOne.Levelling.FullRank(Il2CppScheduleOne.Levelling.ERank.Hoodlum, 5);
            string why = "warehouse rank";
            try
            {
                var station = Il2CppScheduleOne.Registry.GetItem("chemistrystation")?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                if (station != null)
                {
                    why = "chemistry station " + (station.RequiresLevelToPurchase ? station.RequiredRank.ToString() : "no rank");
                    if (station.RequiresLevelToPurchase) need = station.RequiredRank;
                }
            }
            catch { }
            // Below that rank nothing is done, and the check repeats on the next pass.
            if (lm.GetFullRank() < need) return;

            int added = 0;
            foreach (var id in LabNpcs.SupplierItems())
            {
                try
                {
                    // Items the shop already has are skipped, and added counts only items that
                    // AddItem accepted.
                    if (string.IsNullOrEmpty(id) || shop.HasItem(id)) continue;
                    var def = S1API.Items.ItemManager.GetItemDefinition(id);
                    if (def != null && shop.AddItem(def)) added++;
                }
                catch { }
            }
            // Set after the add loop whether or not anything was added, so the shop is stocked at
            // most once until Reset.
            _done = true;

            int listed = 0;
            try { listed = AddDelivery(shop); }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": delivery listing: " + e.Message); }

            // The log line and the notice appear only when this pass added something.
            if (added > 0)
            {
                ZenroLix.Kit.Log?.Msg(LabHost.Def.Title + ": " + added + " item(s) now sold at " + _shopName + " (in person, " + listed + " in the Delivery app), from " + need.ToString() + " (" + why + ").");
                // The notice goes out only once: not if it was already sent this run, or if
                // "OscarTold" is already "1".
                if (!_told && ElleFen.FortifyApi.GetData("OscarTold") != "1")
                {
                    _told = true;
                    ElleFen.FortifyApi.SetData("OscarTold", "1");
                    ElleFen.FortifyApi.Notify(LabHost.Def.Title, "Oscar now stocks " + LabHost.Def.KindName.ToLowerInvariant() + " gear. Buy it at his shop or order it through the Delivery app.");
                }
            }
        }
        catch (Exception e)
        {
            // An error also ends the checks, so a failing shop isn't retried every 3 seconds.
            _done = true;
            ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": couldn't add the lab gear to Oscar's (" + e.Message + ").");
        }
    }
}
