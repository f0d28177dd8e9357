/*
 * Adds the lab's supplier items to the first shop whose name contains "Oscar", and to the Delivery
 * app pages for that shop, once the player's rank reaches the chemistry station's purchase rank.
 * Update polls every three seconds of real time, and it sets _done after one pass that gets as far
 * as adding items, or after an error. AddDelivery then marks those shop listings as deliverable
 * and adds an entry for each to every Delivery page tied to that shop's interface. A notification
 * is shown once, guarded by a session flag and by the "OscarTold" value written through
 * FortifyApi. Reset clears _done and the timer so that the polling starts again.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using DP_VapeLab.ElleFen;
using DP_VapeLab.ZenroLix;
using S1API.Items;
using S1API.Shops;

namespace DP_VapeLab.DordeTia
{
    // Lists the lab's supplier items at Oscar's shop, and in the Delivery app, once the player reaches the
    // rank the chemistry station needs to be bought (Hoodlum 5 when that can't be read).
    static class OscarSales
    {
        /// <summary>
        /// Unscaled time before which Update returns at once.
        /// </summary>
        static float _next;
        static bool _done;

        public static void Reset()
        {
            _done = false;
            _next = 0f;
        }

        // Checked every three seconds until the items have been added once.
        public static void Update()
        {
            if (_done || Time.unscaledTime < _next) return;
            // The next check is scheduled before any early return, so failed lookups retry at most
            // every three seconds.
            _next = Time.unscaledTime + 3f;
            try
            {
                if (!FortifyApi.InGame) return;
                // the first shop whose name mentions Oscar
                Shop oscar = null;
                foreach (var s in S1API.Shops.ShopManager.GetAllShops())
                {
                    if (s == null) continue;
                    string sn = s.Name ?? "";
                    // The first match in GetAllShops order; its name is kept for the log message.
                    if (sn.IndexOf("Oscar", StringComparison.OrdinalIgnoreCase) >= 0) { oscar = s; shopName = sn; break; }
                }

                if (oscar == null) return;
                var lm = NetworkSingleton<LevelManager>.Instance;
                if (lm == null) return;
                // Fallback rank, used when the station definition can't be read or doesn't require
                // a rank.
                var needed = new FullRank(ERank.Hoodlum, 5);
                string how = "warehouse rank";
                try
                {
                    var st = Il2CppScheduleOne.Registry.GetItem("chemistrystation")?.TryCast<StorableItemDefinition>();
                    // If the station needs no rank, needed stays Hoodlum 5 even though how reads
                    // "no rank".
                    if (st != null) { how = "chemistry station " + (st.RequiresLevelToPurchase ? st.RequiredRank.ToString() : "no rank"); if (st.RequiresLevelToPurchase) needed = st.RequiredRank; }
                }
                catch { }
                if (lm.GetFullRank() < needed) return;
                int added = 0;
                foreach (var id in LabNpcs.SupplierItems())
                {
                    try
                    {
                        // Items the shop already stocks are skipped, so another pass never lists
                        // them twice.
                        if (string.IsNullOrEmpty(id) || oscar.HasItem(id)) continue;
                        var idef = ItemManager.GetItemDefinition(id); if (idef == null) continue;
                        if (oscar.AddItem(idef)) added++;
                    }
                    catch { }
                }

                // Set even when nothing was added, so the item pass runs only once per Reset.
                _done = true;
                int listedInPerson = 0;
                // A failed delivery listing is only logged; the in-person listings stay in place.
                try { listedInPerson = AddDelivery(oscar); } catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": delivery listing: " + e.Message); }
                if (added > 0) { Kit.Log?.Msg(LabHost.Def.Title + ": " + added + " item(s) now sold at " + shopName + " (in person, " + listedInPerson + " in the Delivery app), from " + needed + " (" + how + ").");
                    // Both the session flag and the saved value must be unset, so the player is
                    // told once even across reloads.
                    if (!_told && FortifyApi.GetData("OscarTold") != "1")
                    { _told = true; FortifyApi.SetData("OscarTold", "1"); FortifyApi.Notify(LabHost.Def.Title, "Oscar now stocks " + LabHost.Def.KindName.ToLowerInvariant() + " gear. Buy it at his shop or order it through the Delivery app."); } }
            }
            catch (Exception e) { _done = true; Kit.Log?.Warning(LabHost.Def.Title + ": couldn't add the lab gear to Oscar's (" + e.Message + ")."); }
        }

        /// <summary>
        /// Name of the matched shop, used only in the log message.
        /// </summary>
        static string shopName;

        // Marks the lab's listings in the shop's interface as deliverable and adds entries for them to the
        // matching Delivery app page; returns how many entries were added.
        static bool _told;
        static int AddDelivery(Shop shop)
        {
            // Case-insensitive set of the supplier ids, used to pick out the lab's listings.
            var wanted = new HashSet<string>(LabNpcs.SupplierItems(), StringComparer.OrdinalIgnoreCase);
            ShopInterface si = null;
            foreach (var s in Resources.FindObjectsOfTypeAll<ShopInterface>())
                if (s != null && s.gameObject.scene.IsValid() && s.ShopName == shop.Name) { si = s; break; }

            if (si == null || si.Listings == null) return 0;
            var added0 = new List<ShopListing>();
            // Each lab listing is also flagged as deliverable and collected for the app pages.
            foreach (var listing in si.Listings) if (listing != null && listing.Item != null && wanted.Contains(listing.Item.ID)) { listing.CanBeDelivered = true; added0.Add(listing); }
            int added = 0;
            foreach (var ds in Resources.FindObjectsOfTypeAll<DeliveryShop>())
            {
                // Pages are tied to the shop through MatchingShopInterfaceName; pages missing a
                // prefab or container are skipped.
                if (ds == null || !ds.gameObject.scene.IsValid() || ds.MatchingShopInterfaceName != si.ShopName || ds.ListingEntryPrefab == null || ds.ListingContainer == null) continue;
                var has = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Items already on this page, so a repeated call adds no duplicate entries.
                if (ds.listingEntries != null) foreach (var le in ds.listingEntries) if (le != null) { if (le.MatchingListing?.Item != null) has.Add(le.MatchingListing.Item.ID); }
                foreach (var l in added0)
                {
                    if (has.Contains(l.Item.ID)) continue;
                    var e = UnityEngine.Object.Instantiate(ds.ListingEntryPrefab, ds.ListingContainer);
                    e.Initialize(l);
                    ds.listingEntries?.Add(e);
                    added++;
                }
                // Re-sorts and re-locks the page after the new entries; failures here are ignored.
                try { ds.RefreshEntryOrder(); ds.RefreshEntriesLocked(); } catch { }
            }
            // The total across all matching pages, not per page.
            return added;
        }
    }
}
