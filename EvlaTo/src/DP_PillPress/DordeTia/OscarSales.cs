/*
 * Once the player is in game and ranked high enough, the lab's supplier items are added to the
 * shop whose name contains "Oscar", and those items are made orderable on its delivery screens.
 * Update may be called often but does real work at most every 3 unscaled seconds. It stops for
 * good once _done is set, after a finished pass or an exception, until Reset clears both fields. A
 * pass that ends early (not in game, no shop, no level manager, rank too low) leaves _done false
 * and is retried on the next tick. The player is notified only once, tracked both in memory and in
 * saved data.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Phone.Delivery;
using S1API.GameTime;
using S1API.Items;
using S1API.Shops;
using DP_PillPress.ElleFen;
using DP_PillPress.ZenroLix;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    internal static class OscarSales
    {
        /// <summary>
        /// Unscaled time at which the next attempt may run.
        /// </summary>
        private static float _next;
        private static bool  _done;
        /// <summary>
        /// Set once the notice has been shown this session.
        /// </summary>
        private static bool  _told;
        private static string _shopName;

        // Makes the supplier items deliverable: each is marked deliverable on the shop's own listings, and every delivery
        // screen for that shop in a loaded scene gets an entry for each of them it doesn't list yet.
        private static int AddDelivery(S1API.Shops.Shop shop)
        {
            HashSet<string> items = new HashSet<string>(LabNpcs.SupplierItems(), StringComparer.OrdinalIgnoreCase);

            ShopInterface shopUi = null;
            foreach (ShopInterface ui in Resources.FindObjectsOfTypeAll<ShopInterface>())
            {
                // The first live interface whose name equals the shop's name exactly is used.
                if (ui != null && ui.gameObject.scene.IsValid() && ui.ShopName == shop.Name) { shopUi = ui; break; }
            }
            // With no matching live interface, nothing is made deliverable and 0 is returned.
            if (shopUi == null || shopUi.Listings == null) return 0;

            List<ShopListing> mine = new List<ShopListing>();
            foreach (ShopListing l in shopUi.Listings)
            {
                if (l == null || l.Item == null || !items.Contains(l.Item.ID)) continue;
                // The flag is set on every matching listing, even one that already has an entry on
                // a delivery screen.
                l.CanBeDelivered = true;
                mine.Add(l);
            }

            int added = 0;
            // Every delivery screen for the shop is handled, not just the first one found.
            foreach (DeliveryShop ds in Resources.FindObjectsOfTypeAll<DeliveryShop>())
            {
                if (ds == null || !ds.gameObject.scene.IsValid()) continue;                 // prefabs and loose assets live outside any scene
                if (ds.MatchingShopInterfaceName != shopUi.ShopName) continue;
                if (ds.ListingEntryPrefab == null || ds.ListingContainer == null) continue;

                // Items the screen already has an entry for.
                HashSet<string> present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (ds.listingEntries != null)
                    foreach (ListingEntry e in ds.listingEntries)
                        if (e != null && e.MatchingListing?.Item != null) present.Add(e.MatchingListing.Item.ID);

                foreach (ShopListing l in mine)
                {
                    // Items already listed are skipped, so repeated calls add no duplicate
                    // entries.
                    if (present.Contains(l.Item.ID)) continue;

                    ListingEntry entry = UnityEngine.Object.Instantiate(ds.ListingEntryPrefab, ds.ListingContainer);
                    entry.Initialize(l);
                    ds.listingEntries?.Add(entry);
                    added++;
                }

                // Failures while reordering or locking entries are ignored; the entries stay
                // added.
                try { ds.RefreshEntryOrder(); ds.RefreshEntriesLocked(); } catch { }
            }

            return added;
        }

        /// <summary>
        /// Lets the next Update run a full pass again, right away.
        /// </summary>
        public static void Reset() { _done = false; _next = 0f; }

        public static void Update()
        {
            // _next advances before any check, so an early return still waits 3 seconds before the
            // next try.
            if (_done || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 3f;

            try
            {
                if (!FortifyApi.InGame) return;

                Shop shop = null;
                // Oscar's shop is the one whose name contains "Oscar".
                foreach (Shop s in ShopManager.GetAllShops())
                {
                    if (s == null) continue;
                    string n = s.Name ?? "";
                    if (n.IndexOf("Oscar", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    shop = s; _shopName = n; break;
                }
                if (shop == null) return;

                var lm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<LevelManager>.Instance;
                if (lm == null) return;

                // Hoodlum 5 is the default floor. It is replaced only when the chemistry station
                // definition is found and requires a rank. A station needing no rank keeps Hoodlum
                // 5, and the log then reads "no rank".
                FullRank floor = new FullRank(ERank.Hoodlum, 5);
                string why = "warehouse rank";
                try
                {
                    var chem = Il2CppScheduleOne.Registry.GetItem("chemistrystation")?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                    if (chem != null)
                    {
                        why = "chemistry station " + (chem.RequiresLevelToPurchase ? chem.RequiredRank.ToString() : "no rank");
                        if (chem.RequiresLevelToPurchase) floor = chem.RequiredRank;
                    }
                }
                catch { }
                // Below the floor, the pass ends without setting _done and is tried again later.
                if (lm.GetFullRank() < floor) return;

                int restocked = 0;
                foreach (string id in LabNpcs.SupplierItems())
                {
                    try
                    {
                        // Items the shop already has are skipped, so a pass after Reset adds only
                        // what is missing.
                        if (string.IsNullOrEmpty(id) || shop.HasItem(id)) continue;
                        ItemDefinition def = ItemManager.GetItemDefinition(id);
                        if (def == null) continue;
                        if (shop.AddItem(def)) restocked++;
                    }
                    catch { }
                }

                // _done is set before the delivery step, so a delivery failure only logs a warning
                // and doesn't repeat the restock.
                _done = true;

                int deliveryAdded = 0;
                try { deliveryAdded = AddDelivery(shop); }
                catch (Exception ex) { Kit.Log?.Warning(LabHost.Def.Title + ": delivery listing: " + ex.Message); }

                // Nothing is logged or announced when every item was already stocked.
                if (restocked > 0)
                {
                    Kit.Log?.Msg(LabHost.Def.Title + ": " + restocked + " item(s) now sold at " + _shopName + " (in person, " + deliveryAdded + " in the Delivery app), from " + floor + " (" + why + ").");
                    // The saved "OscarTold" value keeps the notice from being shown again across
                    // sessions.
                    if (!_told && FortifyApi.GetData("OscarTold") != "1")
                    {
                        _told = true;
                        FortifyApi.SetData("OscarTold", "1");
                        FortifyApi.Notify(LabHost.Def.Title, "Oscar now stocks " + LabHost.Def.KindName.ToLowerInvariant() + " gear. Buy it at his shop or order it through the Delivery app.");
                    }
                }
            }
            catch (Exception ex)
            {
                // After any failure, no more attempts are made until Reset.
                _done = true;
                Kit.Log?.Warning(LabHost.Def.Title + ": couldn't add the lab gear to Oscar's (" + ex.Message + ").");
            }
        }
    }
}
