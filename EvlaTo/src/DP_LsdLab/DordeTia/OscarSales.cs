/*
 * Puts the lab's supplier items on sale at the first shop whose name contains "Oscar". This
 * happens once the player's rank reaches the one needed to buy the chemistry station, with Hoodlum
 * 5 as the fallback. Update does the work at most once per Reset: _next throttles it, and _done
 * stops it after one attempt, successful or not. After adding items it calls AddDelivery to make
 * them orderable, logs the counts, and shows a one-time notice whose flag is stored through
 * FortifyApi.
 */
using System;
using System.Collections.Generic;
using DP_LsdLab.ElleFen;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using S1API.Items;
using S1API.Shops;
using UnityEngine;
using ShopListing = Il2CppScheduleOne.UI.Shop.ShopListing;

namespace DP_LsdLab.DordeTia
{
    internal static class OscarSales
    {
        /// <summary>
        /// Unscaled time before which Update returns at once. It is advanced before any check, so
        /// an early return also waits the full interval.
        /// </summary>
        private static float _next;
        private static bool _done;
        /// <summary>
        /// Guards the notice within a session, while the "OscarTold" data value guards it across
        /// sessions.
        /// </summary>
        private static bool _told;
        private static string _shopName;

        // The Delivery app keeps its own entries per shop, so listings added at run time
        // show up in the shop in person and are missing from Deliveries.
        // This marks the shop interface's own lab listings as deliverable and gives each
        // open delivery page of that shop an entry for every one it doesn't list yet.
        private static int AddDelivery(Shop shop)
        {
            var have = new HashSet<string>(LabNpcs.SupplierItems(), StringComparer.OrdinalIgnoreCase);
            ShopInterface iface = null;
            // Resources.FindObjectsOfTypeAll also returns prefabs and assets; a valid scene marks
            // a live interface.
            foreach (var si in Resources.FindObjectsOfTypeAll<ShopInterface>())
            {
                if (si != null && si.gameObject.scene.IsValid() && si.ShopName == shop.Name)
                {
                    iface = si;
                    break;
                }
            }

            if (iface == null || iface.Listings == null) return 0;
            var mine = new List<ShopListing>();
            foreach (var l in iface.Listings)
            {
                if (l == null || l.Item == null || !have.Contains(l.Item.ID)) continue;
                // Listings of items the lab supplies get CanBeDelivered set, even when a delivery
                // page already shows them.
                l.CanBeDelivered = true;
                mine.Add(l);
            }

            var added = 0;
            foreach (var app in Resources.FindObjectsOfTypeAll<DeliveryShop>())
            {
                if (app == null || !app.gameObject.scene.IsValid()) continue; // prefab, not an open shop
                if (app.MatchingShopInterfaceName != iface.ShopName) continue; // another shop's entries
                if (app.ListingEntryPrefab == null || app.ListingContainer == null) continue;
                // Item ids the page already shows, rebuilt for each delivery page so that no item
                // gets a second entry on that page.
                var already = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (app.listingEntries != null)
                    foreach (var e in app.listingEntries)
                        if (e != null && e.MatchingListing?.Item != null)
                            already.Add(e.MatchingListing.Item.ID);
                foreach (var l in mine)
                {
                    if (already.Contains(l.Item.ID)) continue; // the game's own entry
                    var entry = UnityEngine.Object.Instantiate(app.ListingEntryPrefab, app.ListingContainer);
                    entry.Initialize(l);
                    app.listingEntries?.Add(entry);
                    added++;
                }

                // Entries are reordered and relocked after adding. A failure here is ignored, and
                // the added count still stands.
                try { app.RefreshEntryOrder(); app.RefreshEntriesLocked(); } catch { }
            }

            return added;
        }

        public static void Reset()
        {
            _done = false;
            _next = 0;
        }

        // Runs every 3s in game; a no-op until Oscar's shop exists and the chemistry station is unlocked.
        public static void Update()
        {
            if (_done) return;
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 3f;
            try
            {
                if (!FortifyApi.InGame) return;
                Shop found = null;
                foreach (var s in ShopManager.GetAllShops())
                {
                    if (s == null) continue;
                    var name = s.Name ?? "";
                    if (name.IndexOf("Oscar", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    found = s;
                    _shopName = name;
                    break;
                }

                if (found == null) return; // Oscar's shop hasn't spawned yet
                var lm = NetworkSingleton<LevelManager>.Instance;
                if (lm == null) return;
                // Hoodlum 5 applies when the station definition can't be read. If the station
                // needs no level, this fallback still applies, while the log says "no rank".
                var needRank = new FullRank(ERank.Hoodlum, 5);
                var needKind = "warehouse rank";
                try
                {
                    var station = Il2CppScheduleOne.Registry.GetItem("chemistrystation")?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                    if (station != null)
                    {
                        needKind = "chemistry station " + (station.RequiresLevelToPurchase ? station.RequiredRank.ToString() : "no rank");
                        if (station.RequiresLevelToPurchase) needRank = station.RequiredRank;
                    }
                }
                catch { }

                // Below the needed rank nothing is marked done, so the check repeats every 3
                // seconds.
                if (lm.GetFullRank() < needRank) return;

                var added = 0;
                foreach (var id in LabNpcs.SupplierItems())
                {
                    try
                    {
                        // Items the shop already has are skipped, so a run after Reset adds only
                        // missing ones. The added count includes only AddItem calls that returned
                        // true.
                        if (string.IsNullOrEmpty(id) || found.HasItem(id)) continue;
                        var def = ItemManager.GetItemDefinition(id);
                        if (def == null) continue;
                        if (found.AddItem(def)) added++;
                    }
                    catch { }
                }

                // Marked done before the delivery step, so a failing AddDelivery is logged but not
                // retried.
                _done = true;
                var del = 0;
                try { del = AddDelivery(found); }
                catch (Exception ex) { ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": delivery listing: " + ex.Message); }
                // When nothing was newly added, as on a repeat run, neither the log line nor the
                // notice appears.
                if (added > 0)
                {
                    ZenroLix.Kit.Log?.Msg(LabHost.Def.Title + ": " + added + " item(s) now sold at " + _shopName +
                        " (in person, " + del + " in the Delivery app), from " + needRank + " (" + needKind + ").");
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
                // Any other failure also ends the attempt until Reset.
                _done = true;
                ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": couldn't add the lab gear to Oscar's (" + ex.Message + ").");
            }
        }
    }
}
