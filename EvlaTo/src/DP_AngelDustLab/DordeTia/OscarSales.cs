/*
 * Adds the lab's supplier items to the shop whose name contains "Oscar" once the player reaches
 * the needed rank, and lists them in the Delivery app. Update is polled and runs at most every
 * three real-time seconds. It stops after one pass that gets past the rank check, or after an
 * error, and Reset reopens it. The needed rank is the chemistry station's purchase rank when that
 * item requires one, else Hoodlum 5. The one-time notice is tracked both in memory and in saved
 * data under "OscarTold".
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppInterop.Runtime;
using UnityEngine;
using S1API.Items;
using S1API.Shops;
using DP_AngelDustLab.ElleFen;
using DP_AngelDustLab.ZenroLix;

namespace DP_AngelDustLab.DordeTia
{
    internal static class OscarSales
    {
        public static void Reset()
        {
            _done = false;
            _next = 0f;
        }
        public static void Update()
        {
            if (_done || Time.unscaledTime < _next) { return; }
            // _next moves forward before the try, so even a failed pass waits three seconds before
            // the next one.
            _next = Time.unscaledTime + 3f;
            try
            {
                if (!FortifyApi.InGame) { return; }
                S1API.Shops.Shop oscar = null;
                foreach (var all in ShopManager.GetAllShops())
                {
                    if (all == null) { continue; }
                    string name = all.Name ?? "";
                    // First match wins; the name is kept for the log line.
                    if (name.IndexOf("Oscar", System.StringComparison.OrdinalIgnoreCase) >= 0) { oscar = all; _shopName = name; break; }
                }
                if (oscar == null) { return; }
                var lm = NetworkSingleton<LevelManager>.Instance;
                if (lm == null) { return; }
                var need = new Il2CppScheduleOne.Levelling.FullRank(Il2CppScheduleOne.Levelling.ERank.Hoodlum, 5);
                string whyRank = "warehouse rank";
                try
                {
                    var station = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)Il2CppScheduleOne.Registry.GetItem("chemistrystation"))?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                    // A station that needs no level keeps the Hoodlum 5 default.
                    if (station != null) { whyRank = "chemistry station " + (station.RequiresLevelToPurchase ? station.RequiredRank.ToString() : "no rank"); if (station.RequiresLevelToPurchase) { need = station.RequiredRank; } }
                }
                catch { }
                // Returning here leaves _done false, so the check repeats every three seconds
                // until the rank is reached.
                if (lm.GetFullRank() < need) { return; }
                int added = 0;
                foreach (string sid in LabNpcs.SupplierItems())
                {
                    try
                    {
                        // Items the shop already has are skipped, so a run after Reset adds only
                        // missing ones.
                        if (string.IsNullOrEmpty(sid) || oscar.HasItem(sid)) { continue; }
                        var def = S1API.Items.ItemManager.GetItemDefinition(sid);
                        if (def == null) { continue; }
                        if (oscar.AddItem(def)) { added++; }
                    }
                    catch { }
                }
                // Set even when nothing was added, so the shop is filled once per Reset.
                _done = true;
                int delivery = 0;
                try { delivery = AddDelivery(oscar); }
                catch (System.Exception de) { Kit.Log?.Warning(LabHost.Def.Title + ": delivery listing: " + de.Message); }
                if (added > 0)
                {
                    Kit.Log?.Msg(LabHost.Def.Title + ": " + added + " item(s) now sold at " + _shopName + " (in person, " + delivery + " in the Delivery app), from " + need + " (" + whyRank + ").");
                    if (!_told && FortifyApi.GetData("OscarTold") != "1")
                    {
                        _told = true; FortifyApi.SetData("OscarTold", "1");
                        FortifyApi.Notify(LabHost.Def.Title, "Oscar now stocks " + LabHost.Def.KindName.ToLowerInvariant() + " gear. Buy it at his shop or order it through the Delivery app.");
                    }
                }
            }
            catch (System.Exception e) { _done = true; Kit.Log?.Warning(LabHost.Def.Title + ": couldn't add the lab gear to Oscar's (" + e.Message + ")."); }
        }

        private static float _next;
        private static bool _done;
        private static bool _told;
        private static string _shopName;

        /// <summary>
        /// Returns how many delivery entries were created across all matching Delivery app shops.
        /// </summary>
        private static int AddDelivery(S1API.Shops.Shop shop)
        {
            var wanted = new HashSet<string>(LabNpcs.SupplierItems(), StringComparer.OrdinalIgnoreCase);
            ShopInterface iface = null;
            foreach (var s in Resources.FindObjectsOfTypeAll<ShopInterface>())
            {
                // FindObjectsOfTypeAll also returns prefabs and assets outside loaded scenes; the
                // scene check keeps only live interfaces.
                if (s != null && s.gameObject.scene.IsValid() && s.ShopName == shop.Name) { iface = s; break; }
            }
            if (iface == null || iface.Listings == null) { return 0; }
            var mine = new System.Collections.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing>();
            foreach (var l in iface.Listings)
            {
                // Supplier listings are flagged deliverable on the in-person shop's own listing
                // objects.
                if (l != null && l.Item != null && wanted.Contains(l.Item.ID)) { l.CanBeDelivered = true; mine.Add(l); }
            }
            int n = 0;
            foreach (var ds in Resources.FindObjectsOfTypeAll<DeliveryShop>())
            {
                if (ds == null || !ds.gameObject.scene.IsValid() || ds.MatchingShopInterfaceName != iface.ShopName) { continue; }
                if (ds.ListingEntryPrefab == null || ds.ListingContainer == null) { continue; }
                var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // IDs already shown, so repeated calls do not add duplicate entries.
                if (ds.listingEntries != null) { foreach (var e in ds.listingEntries) { if (e != null && e.MatchingListing?.Item != null) { have.Add(e.MatchingListing.Item.ID); } } }
                foreach (var l in mine)
                {
                    if (have.Contains(l.Item.ID)) { continue; }
                    var entry = UnityEngine.Object.Instantiate(ds.ListingEntryPrefab, ds.ListingContainer);
                    entry.Initialize(l);
                    ds.listingEntries?.Add(entry);
                    n++;
                }
                // Refreshes entry order and locked state after adding; failures here are ignored.
                try { ds.RefreshEntryOrder(); ds.RefreshEntriesLocked(); } catch { }
            }
            return n;
        }
    }
}
