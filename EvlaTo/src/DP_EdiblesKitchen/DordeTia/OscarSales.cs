/*
 * Update is meant to be called repeatedly and throttles itself with _next, then finds the first
 * shop whose name contains "Oscar" (any case) and compares the player's full rank with the gate.
 * Once the rank is met it adds each supplier item the shop lacks, sets _done and calls AddDelivery
 * to extend the matching Delivery app lists. Reset clears _done and _next so the whole pass can
 * run again, but it leaves _told and _shopName as they are.
 */
using System;
using System.Collections.Generic;
using DP_EdiblesKitchen.ElleFen;
using DP_EdiblesKitchen.ZenroLix;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using S1Items = S1API.Items.ItemManager;
using S1Shop = S1API.Shops.Shop;
using S1Shops = S1API.Shops.ShopManager;

namespace DP_EdiblesKitchen.DordeTia
{
    // Lab gear the player can buy at Oscar's shop in person or through the in-game Delivery app.
    // Retried every 3 s while in a game until Oscar's shop is found and the player's rank reaches the
    // chemistry station's required rank; then the gear is added once, to the shop and to its delivery list.
    internal static class OscarSales
    {
        /// <summary>
        /// Unscaled time before which Update returns at once, so pauses or time scaling don't
        /// change the wait.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Once true, Update does nothing until Reset; it is set after the add pass and also after
        /// any exception.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Stops the notification from repeating in this run; Reset does not clear it.
        /// </summary>
        private static bool _told;
        private static string _shopName;

        // Adds the lab gear to Oscar's delivery app. Returns how many were added (0 if already there).
        private static int AddDelivery(S1Shop shop)
        {
            // What the backing shop will sell, by id, to know which entries to extend.
            var wanted = new HashSet<string>(LabNpcs.SupplierItems(), StringComparer.OrdinalIgnoreCase);
            // Resources.FindObjectsOfTypeAll also returns prefabs and assets, so only an interface
            // in a valid scene counts, and only the first match is used.
            ShopInterface shopInterface = null;
            foreach (var si in Resources.FindObjectsOfTypeAll<ShopInterface>()) {
                if (si != null && si.gameObject.scene.IsValid() && si.ShopName == shop.Name) { shopInterface = si; break; }
            }
            // Without an interface there are no listings to extend, so no delivery entries are
            // made.
            if (shopInterface == null || shopInterface.Listings == null) return 0;

            // Mark our listings deliverable.
            var ours = new List<ShopListing>();
            foreach (ShopListing li in shopInterface.Listings) {
                // Matching is by item id, ignoring case; each matched listing is made deliverable
                // before any delivery entry is built for it.
                if (li != null && li.Item != null && wanted.Contains(li.Item.ID)) { li.CanBeDelivered = true; ours.Add(li); }
            }

            int added = 0;
            // Every in-scene delivery shop tied to this interface's name is extended, and added
            // sums over all of them.
            foreach (var ds in Resources.FindObjectsOfTypeAll<DeliveryShop>()) {
                if (ds == null) continue;
                if (!ds.gameObject.scene.IsValid()) continue;                      // not in a scene
                if (ds.MatchingShopInterfaceName != shopInterface.ShopName) continue;
                if (ds.ListingEntryPrefab == null || ds.ListingContainer == null) continue;

                // Ids already listed in this delivery shop are skipped, so repeat calls add
                // nothing; with 3 of ours and 1 already listed, 2 entries are made.
                var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (ds.listingEntries != null) {
                    foreach (var e in ds.listingEntries) {
                        if (e != null && e.MatchingListing?.Item != null) have.Add(e.MatchingListing.Item.ID);
                    }
                }
                foreach (var li in ours) {
                    if (have.Contains(li.Item.ID)) continue;
                    var entry = UnityEngine.Object.Instantiate<ListingEntry>(ds.ListingEntryPrefab, ds.ListingContainer);
                    entry.Initialize(li);
                    ds.listingEntries?.Add(entry);
                    added++;
                }
                // Refresh failures are swallowed so the entries already added stay and the count
                // is still returned.
                try { ds.RefreshEntryOrder(); ds.RefreshEntriesLocked(); } catch { }
            }
            return added;
        }

        public static void Reset() { _done = false; _next = 0f; }

        public static void Update()
        {
            if (_done || Time.unscaledTime < _next) return;
            // The next time is set before any check, so every early return below also waits 3 s.
            _next = Time.unscaledTime + 3f;
            try {
                // Outside a game _done stays false, so the search repeats later.
                if (!FortifyApi.InGame) return;
                S1Shop oscar = null;
                foreach (var s in S1Shops.GetAllShops()) {
                    if (s == null) continue;
                    string n = s.Name ?? "";
                    if (n.IndexOf("Oscar", StringComparison.OrdinalIgnoreCase) >= 0) { oscar = s; _shopName = n; break; }
                }
                if (oscar == null) return;
                var level = NetworkSingleton<LevelManager>.Instance;
                if (level == null) return;
                // The gate is the chemistry station's required rank when it has one, else the default below.
                var targetRank = new FullRank(ERank.Hoodlum, 5);
                // This label only feeds the log message.
                string rankWhy = "warehouse rank";
                try {
                    var stationDef = Registry.GetItem("chemistrystation")?.TryCast<StorableItemDefinition>();
                    if (stationDef != null) {
                        // When the station needs no rank, the label says "no rank" but the default
                        // Hoodlum 5 gate still applies.
                        rankWhy = "chemistry station " + (stationDef.RequiresLevelToPurchase ? stationDef.RequiredRank.ToString() : "no rank");
                        if (stationDef.RequiresLevelToPurchase) targetRank = stationDef.RequiredRank;
                    }
                } catch { }
                // Below the gate the pass ends and is tried again after the next wait.
                if (level.GetFullRank() < targetRank) return;

                int added = 0;
                foreach (var id in LabNpcs.SupplierItems())
                {
                    try {
                        // Items already stocked are skipped and not counted in added.
                        if (string.IsNullOrEmpty(id) || oscar.HasItem(id)) continue;
                        var def = S1Items.GetItemDefinition(id);
                        if (def == null) continue;
                        if (oscar.AddItem(def)) added++;
                    } catch { }
                }
                // _done is set before the delivery step, so a delivery failure is only logged and
                // never retried.
                _done = true;
                int deliveryNow = 0;
                try { deliveryNow = AddDelivery(oscar); }
                catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": delivery listing: " + e.Message); }
                // If every item was already stocked, added is 0 and nothing is logged or shown,
                // even when delivery entries were made.
                if (added > 0) {
                    Kit.Log?.Msg(LabHost.Def.Title + ": " + added + " item(s) now sold at " + _shopName + " (in person, " + deliveryNow + " in the Delivery app), from " + targetRank + " (" + rankWhy + ").");
                    // Both the in-memory _told and the stored "OscarTold" value must be unset for
                    // the notice to appear.
                    if (!_told && FortifyApi.GetData("OscarTold") != "1") {
                        _told = true;
                        FortifyApi.SetData("OscarTold", "1");
                        FortifyApi.Notify(LabHost.Def.Title, "Oscar now stocks " + LabHost.Def.KindName.ToLowerInvariant() + " gear. Buy it at his shop or order it through the Delivery app.");
                    }
                }
            } catch (Exception e) {
                // Any failure stops all further tries until Reset.
                _done = true;
                Kit.Log?.Warning(LabHost.Def.Title + ": couldn't add the lab gear to Oscar's (" + e.Message + ").");
            }
        }
    }
}
