/*
 * Polls at most every 3 seconds of unscaled time. Once in game, it finds the first shop whose name
 * contains "Oscar" and compares the player's full rank with the chemistry station's required rank,
 * defaulting to Hoodlum 5. When the rank is met, it adds the supplier items the shop lacks. After
 * that attempt _done stops polling until Reset clears it. AddDelivery then copies the matching
 * shop-interface listings into each Delivery app shop in the scene. The player is notified at most
 * once, guarded by _told and the "OscarTold" data value.
 */
using System;
using System.Collections.Generic;
using EvlaTo.ElleFen;
using EvlaTo.ZenroLix;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using S1API.GameTime;
using S1API.Shops;
using UnityEngine;

namespace EvlaTo.DordeTia
{
    // Oscar's shop sells the lab's supplier items: once the player has the rank the
    // chemistry station asks for (the warehouse rank when it can't be read), the items
    // are added to his shop, in person and in the Delivery app, and the player is told
    // once. Runs until the shop is found and stocked.
    internal static class OscarSales
    {
        /// <summary>
        /// The unscaledTime from which Update may run again; Reset sets it to 0 so the next call
        /// runs at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// True once stocking was attempted or an unexpected error occurred; Update does nothing
        /// while it is set.
        /// </summary>
        private static bool _done;
        private static bool _told;
        private static string _shopName;
        // The delivery app keeps its own list of entries for each shop, so the items
        // added to Oscar's shop interface get entries there too.
        private static int AddDelivery(S1API.Shops.Shop shop)
        {
            var wanted = new HashSet<string>(LabNpcs.SupplierItems(), StringComparer.OrdinalIgnoreCase);
            Il2CppScheduleOne.UI.Shop.ShopInterface iface = null;
            // FindObjectsOfTypeAll also returns prefabs, so only objects in a valid scene whose
            // ShopName equals the S1API shop name are used.
            foreach (var si in UnityEngine.Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Shop.ShopInterface>())
                if (si != null && si.gameObject.scene.IsValid() && si.ShopName == shop.Name) { iface = si; break; }
            if (iface == null || iface.Listings == null) return 0;
            // Orderable listings (their ware is one of this lab's); entries that already
            // exist keep their own order.
            var fromShop = new List<Il2CppScheduleOne.UI.Shop.ShopListing>();
            for (int ai = 0; ai < iface.Listings.Count; ai++)
            {
                var l = iface.Listings[ai];
                // Each lab listing is flagged deliverable and collected in the interface's listing
                // order.
                if (l != null && l.Item != null && wanted.Contains(l.Item.ID)) { l.CanBeDelivered = true; fromShop.Add(l); }
            }
            int added = 0;
            foreach (var ds in UnityEngine.Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop>())
            {
                if (ds == null || !ds.gameObject.scene.IsValid()) continue; // a scene's object, not a prefab
                if (ds.MatchingShopInterfaceName != iface.ShopName) continue;
                if (ds.ListingEntryPrefab == null || ds.ListingContainer == null) continue;
                // Item ids that already have entries, so a repeat call doesn't duplicate them.
                var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (ds.listingEntries != null)
                    for (int i = 0; i < ds.listingEntries.Count; i++)
                    {
                        var e = ds.listingEntries[i];
                        if (e != null && e.MatchingListing?.Item != null) present.Add(e.MatchingListing.Item.ID);
                    }
                for (int i = 0; i < fromShop.Count; i++)
                {
                    var l = fromShop[i];
                    if (present.Contains(l.Item.ID)) continue;
                    var entry = UnityEngine.Object.Instantiate(ds.ListingEntryPrefab, ds.ListingContainer);
                    entry.Initialize(l);
                    ds.listingEntries?.Add(entry);
                    added++;
                }
                // Order and lock state are refreshed after adding; a failure there is ignored.
                try { ds.RefreshEntryOrder(); ds.RefreshEntriesLocked(); } catch { }
            }
            return added;
        }
        public static void Reset() { _done = false; _next = 0f; }
        public static void Update()
        {
            // For example, a run at 10.0 sets _next to 13.0, and any call before 13.0 returns
            // here.
            if (_done || UnityEngine.Time.unscaledTime < _next) return;
            // Set before the try, so early returns (not in game, no shop, no LevelManager) also
            // wait 3 seconds.
            _next = UnityEngine.Time.unscaledTime + 3f;
            try
            {
                if (!FortifyApi.InGame) return;
                // Oscar's shop, found by its name.
                S1API.Shops.Shop shop = null;
                foreach (var s in ShopManager.GetAllShops())
                {
                    if (s == null) continue;
                    string nm = s.Name ?? "";
                    if (nm.IndexOf("Oscar", StringComparison.OrdinalIgnoreCase) >= 0) { shop = s; _shopName = nm; break; }
                }
                if (shop == null) return;
                var lvl = NetworkSingleton<LevelManager>.Instance;
                if (lvl == null) return;
                var need = new FullRank(ERank.Hoodlum, 5);
                string rank = "warehouse rank";
                try
                {
                    var chem = ((Il2CppObjectBase)Il2CppScheduleOne.Registry.GetItem("chemistrystation"))?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                    // When the station needs no rank, the label reads "no rank" but need stays
                    // Hoodlum 5.
                    if (chem != null) { rank = "chemistry station " + (chem.RequiresLevelToPurchase ? chem.RequiredRank.ToString() : "no rank"); if (chem.RequiresLevelToPurchase) need = chem.RequiredRank; }
                }
                catch { }
                // Below the needed rank, Update returns and tries again on the next interval.
                if (lvl.GetFullRank() < need) return;
                int n = 0;
                foreach (var item in LabNpcs.SupplierItems())
                {
                    try
                    {
                        // Items already sold are skipped; n counts only the items that AddItem
                        // reports as added.
                        if (string.IsNullOrEmpty(item) || shop.HasItem(item)) continue;
                        var def = S1API.Items.ItemManager.GetItemDefinition(item);
                        if (def == null) continue;
                        if (shop.AddItem(def)) n++;
                    }
                    catch { }
                }
                // Set even when n is 0, so stocking is tried once per Reset.
                _done = true;
                int d = 0;
                // A delivery failure is logged but doesn't undo the in-person stock.
                try { d = AddDelivery(shop); } catch (Exception x) { Kit.Log?.Warning(LabHost.Def.Title + ": delivery listing: " + x.Message); }
#pragma warning disable CS0618
                if (n > 0) Kit.Log?.Msg(LabHost.Def.Title + ": " + n + " item(s) now sold at " + _shopName + " (in person, " + d + " in the Delivery app), from " + need + " (" + rank + ").");
#pragma warning restore CS0618
                // Notifies only when something was added and neither the session flag nor the
                // stored value says the player was told.
                if (n > 0 && !_told && FortifyApi.GetData("OscarTold") != "1")
                {
                    _told = true;
                    FortifyApi.SetData("OscarTold", "1");
                    FortifyApi.Notify(LabHost.Def.Title, "Oscar now stocks " + LabHost.Def.KindName.ToLowerInvariant() + " gear. Buy it at his shop or order it through the Delivery app.");
                }
            }
            catch (Exception e) { _done = true; Kit.Log?.Warning(LabHost.Def.Title + ": couldn't add the lab gear to Oscar's (" + e.Message + ")."); }
        }
    }
}
