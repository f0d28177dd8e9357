/*
 * Drives the lab's supplier and customer NPCs from a per-frame Update. Each call toggles the
 * supplier's collider, refreshes the game NPCs behind the lab customers, and hands them to Locals
 * and LabMarks. If this copy drives the supplier, it then unlocks the contact, enables van
 * deliveries, and sends an intro text and a stash text once each, recording them in the save keys
 * "Intro" and "Stash". Spots picks customer stand points per region, trying the game map first,
 * then the Known table, then a fixed list, and caches the result. IsMasterSupplier and AllLabItems
 * scan loaded "EldeLio." assemblies so that one supplier covers every loaded lab mod, and Reset
 * clears most of the shared static state.
 */
using DP_EdiblesKitchen.ElleFen;
using DP_EdiblesKitchen.ZenroLix;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ContactsApp;
using Il2CppScheduleOne.UI.Phone.Delivery;
using MelonLoader;
using S1API.Entities;
using S1API.Map;
using S1API.Messaging;
using UnityEngine;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using Player = Il2CppScheduleOne.PlayerScripts.Player;
using Supplier = Il2CppScheduleOne.Economy.Supplier;
using Customer = Il2CppScheduleOne.Economy.Customer;

namespace DP_EdiblesKitchen.DordeTia;

/// <summary>
/// The lab's supplier contact and customers: stand spots per region, the supplier's intro and stash
/// texts, van deliveries, and a few dev helpers.
/// </summary>
internal static class LabNpcs
{
    /// <summary>
    /// Set outside this code; Reset nulls it, and Update, KeepSupplierTidy and StashWhere do
    /// nothing useful while it is null.
    /// </summary>
    internal static LabSupplierNpc SupplierNpc;
    /// <summary>
    /// Searched by DevCustomer; LinkLocals rebuilds its cached game NPC list whenever the count of
    /// this list changes.
    /// </summary>
    internal static readonly List<LabCustomerNpc> Customers = new();
    /// <summary>
    /// _next spaces the supplier steps in Update: 2 s between tries, or 5 s while the lab gate is
    /// closed. _introAt is -1 when unset, otherwise the unscaled time at which the next intro or
    /// stash step may run.
    /// </summary>
    private static float _next, _introAt = -1f;
    /// <summary>
    /// _introDone ends the supplier steps once the stash is handled or an error occurs. _dumped
    /// makes DevDump run once; Reset does not clear it.
    /// </summary>
    private static bool _introDone, _dumped;

    /// <summary>
    /// Region to stand points; a missing or empty entry is rebuilt on the next Spots call.
    /// </summary>
    private static readonly Dictionary<Region, List<Vector3>> SpotCache = new();

    // Stand points per region (used when the game's own list is empty).
    private static readonly Dictionary<Region, Vector3[]> Known = new()
    {
        [Region.Northtown] = new[]
        {
            V(-79.2f, -3.9f, 131.8f), V(-47.3f, -5.0f, 164.3f), V(-25.6f, -4.0f, 158.6f),
            V(-22.5f, -3.9f, 145.9f), V(-3.5f, -4.01f, 118.9f), V(-30.8f, 0f, 112.7f),
            V(-55.8f, 0.1f, 104.3f), V(-35.2f, 0f, 84.7f), V(-45.1f, 0.1f, 74.2f),
        },
        [Region.Westville] = new[]
        {
            V(-75.2f, -2.5f, 40.5f), V(-136.8f, -5.3f, 19.9f), V(-136.8f, -3.9f, 41.5f),
            V(-110.4f, -4.0f, 54.9f), V(-62.2f, -2.5f, 41.9f), V(-143.4f, -3.9f, 114.3f),
            V(-142.2f, -3.3f, 106.2f), V(-177.3f, -3.8f, 92f), V(-85.1f, -5.4f, 66.7f),
        },
        [Region.Downtown] = new[]
        {
            V(-10.1f, 0f, 88.5f), V(8.1f, 0.1f, 93f), V(46.7f, 0f, 101.5f),
            V(46f, 0.09f, 67.2f), V(-11.7f, 0.06f, 34.6f), V(0.9f, 0f, -5.3f), V(-32.7f, -2.4f, 16.8f),
        },
        [Region.Docks] = new[]
        {
            V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f), V(-54.6f, -2.4f, -85.2f),
            V(-10.4f, 0f, -115.6f), V(-11.3f, -4.46f, -2.3f),
        },
        [Region.Suburbia] = new[]
        {
            V(83.4f, 4f, -122.3f), V(80.3f, 0f, -21f), V(111.1f, 4f, -112.5f),
            V(19.6f, 0f, -83.4f), V(47.4f, 0f, -4.9f), V(75.7f, 4f, -77.9f), V(39.8f, 0f, -42.2f),
        },
        [Region.Uptown] = new[]
        {
            V(80f, 0f, 36.6f), V(123.7f, 0.1f, 22.8f), V(108.4f, 0f, 69.5f),
            V(71.7f, 0.09f, 24.6f), V(81.2f, 0.09f, 67f), V(136.1f, 0f, 31.1f),
        },
    };

    private static Vector3 V(float x, float y, float z) => new(x, y, z);

    /// <summary>Applies a person's looks and clothing to an NPC's avatar defaults.</summary>
    public static void Dress(NPCPrefabBuilder.AvatarDefaultsBuilder avatar, PersonSpec person)
    {
        avatar.Gender = person.Gender;
        avatar.Height = person.Height;
        avatar.Weight = person.Weight;
        avatar.SkinColor = person.Skin;
        avatar.LeftEyeLidColor = (Color)person.Skin;
        avatar.RightEyeLidColor = (Color)person.Skin;
        avatar.EyeBallTint = Color.white;
        avatar.PupilDilation = 0.7f;
        // A Gender value above 0.5 gets smaller, thinner eyebrows (scale 0.85, thickness 0.6)
        // instead of 1 and 0.9.
        avatar.EyebrowScale = person.Gender > 0.5f ? 0.85f : 1f;
        avatar.EyebrowThickness = person.Gender > 0.5f ? 0.6f : 0.9f;
        // A null hair path becomes the empty string.
        avatar.HairPath = person.Hair ?? "";
        avatar.HairColor = person.HairCol;
        avatar.WithFaceLayer(person.Face, Color.black);
        avatar.WithBodyLayer(person.Top, person.TopCol);
        avatar.WithBodyLayer(person.Bottom, person.BottomCol);
        avatar.WithAccessoryLayer(person.Shoes, person.ShoeCol);
        // Face, top, bottom and shoes are always layered; head, chest and neck are added only when
        // set.
        if (person.Head != null) avatar.WithAccessoryLayer(person.Head, person.HeadCol);
        if (person.Chest != null) avatar.WithAccessoryLayer(person.Chest, person.ChestCol);
        if (person.Neck != null) avatar.WithAccessoryLayer(person.Neck, person.NeckCol);
    }

    /// <summary>
    /// Returns three stand points for a customer index, taken from the region's cached list at
    /// offsets 2i, 2i+1 and 2i+3, wrapped by the list length. Neighbouring indexes overlap: index 0
    /// uses points 0, 1 and 3, and index 1 uses 2, 3 and 5.
    /// </summary>
    public static Vector3[] Spots(Region region, int index)
    {
        // Rebuilds on a cache miss or on a cached empty list.
        if (!SpotCache.TryGetValue(region, out var list) || list.Count == 0)
        {
            list = new List<Vector3>();
            try
            {
                var map = UnityEngine.Object.FindObjectOfType<Map>();
                // A missing Map or missing region data leaves regions null, so the loop is skipped
                // and the fallbacks apply.
                var regions = map?.GetRegionData(region)?.RegionDeliveryLocations;
                for (int i = 0; regions != null && i < regions.Length; i++)
                {
                    var p = regions[i];
                    // Delivery locations without a stand point are skipped.
                    if (p != null && p.CustomerStandPoint != null) list.Add(p.CustomerStandPoint.position);
                }
            }
            catch (Exception e)
            {
                Kit.Log?.Warning(LabHost.Def.Title + ": finding spots in " + region + " (" + e.Message + ").");
            }
            // The Known table is used only when the map gave no points.
            if (list.Count == 0 && Known.TryGetValue(region, out var spots)) list.AddRange(spots);
            if (list.Count == 0)
            {
                // last fallback
                list.Add(new Vector3(-53.6f, 1.065f, 67.8f));
                // The fixed four points are used for any region where both sources are empty, so
                // the list handed to the modulo below is never empty.
                list.Add(new Vector3(-28.06f, 1.065f, 62.07f));
                list.Add(new Vector3(-42f, 1.065f, 65f));
                list.Add(new Vector3(-60f, 1.065f, 62f));
                Kit.Log?.Warning(LabHost.Def.Title + ": no spots found in " + region + "; using Northtown.");
            }
            else if (FortifyApi.DevKeys)
            {
                Kit.Log?.Msg(LabHost.Def.Title + ": " + list.Count + " spots in " + region + ".");
            }
            // Fallback lists are cached too, so later calls skip the map lookup for this region.
            SpotCache[region] = list;
        }
        // Example with 9 points and index 5: b = 10, giving points 10%9=1, 11%9=2 and 13%9=4.
        int n = list.Count, b = index * 2;
        return new[] { list[b % n], list[(b + 1) % n], list[(b + 3) % n] };
    }

    /// <summary>Print the delivery-location list seen on THIS save (paste it into Known).</summary>
    public static void DevDump()
    {
        // Runs only once, and only with dev keys on.
        if (_dumped || !FortifyApi.DevKeys) return;
        try
        {
            var map = UnityEngine.Object.FindObjectOfType<Map>();
            // Returns without setting _dumped, so a later call can retry once a Map exists.
            if (map == null) return;
            _dumped = true;
            // Walks every EMapRegion value, not just the regions in Known. It prints each stand
            // point as "(x f,y f,z f)" to one or two decimals, close to the form of the V(...)
            // entries.
            foreach (EMapRegion region in Enum.GetValues(typeof(EMapRegion)))
            {
                var items = map.GetRegionData(region)?.RegionDeliveryLocations;
                var text = new System.Text.StringBuilder();
                for (int i = 0; items != null && i < items.Length; i++)
                {
                    var cs = items[i]?.CustomerStandPoint;
                    if (cs == null) continue;
                    var p = cs.position;
                    text.Append($" ({p.x:0.0}f,{p.y:0.00}f,{p.z:0.0}f)");
                }
                Kit.Log?.Msg($"Spots {region}:{text}");
            }
            var sup = SupplierNpc;
            if (sup != null)
            {
                var shop = sup.Supplier.Shop;
                string limit = "?";
                try
                {
                    var sp = sup.gameObject.GetComponent<Supplier>();
                    // The limit stays "?" when the component is missing or the call throws.
                    if (sp != null) limit = "$" + sp.GetDeadDropLimit().ToString("N0");
                }
                catch { }
                Kit.Log?.Msg($"Supplier {sup.FirstName}: {sup.Supplier.Status}, order limit now {limit}, shop '{shop?.Name}' sells {string.Join(", ", shop?.GetItemIds() ?? Array.Empty<string>())}. Stash: {StashWhere() ?? "(not a dead drop)"}.");
            }
            // Lists every dead drop known to S1API with its region, rounded position, description
            // and GUID.
            foreach (var drop in S1API.DeadDrops.DeadDropManager.All)
                Kit.Log?.Msg($"Drop {drop.Name} [{drop.Region}] ({drop.Position.x:0},{drop.Position.y:0},{drop.Position.z:0}) '{drop.Description}' {drop.GUID}");
        }
        catch (Exception e)
        {
            // Marks the dump done even on failure, so an error is not logged on every call.
            _dumped = true;
            Kit.Log?.Warning("Spots dump: " + e.Message);
        }
    }

    /// <summary>
    /// Clears per-game state and the Locals and LabMarks helpers. _next, _nextTidy, _masterRunning
    /// and _dumped keep their values.
    /// </summary>
    public static void Reset()
    {
        _deliveriesOn = false;
        SupplierNpc = null;
        Customers.Clear();
        _introAt = -1f;
        _introDone = false;
        _game.Clear();
        _gameFor = -1;
        Locals.Reset();
        LabMarks.Reset();
    }

    // The game NPCs behind our own customers, rebuilt whenever the customer count changes.
    private static int _gameFor = -1;
    /// <summary>
    /// Cached NPC components of Customers. The rebuild is keyed on the customer count held in
    /// _gameFor, where -1 means it has never been built.
    /// </summary>
    private static readonly List<NPC> _game = new();

    private static void LinkLocals()
    {
        if (Customers.Count == 0) return;
        if (_gameFor != Customers.Count)
        {
            _gameFor = Customers.Count;
            _game.Clear();
            foreach (var c in Customers)
            {
                // Customers without a gameObject or NPC component are skipped, so _game can be
                // shorter than Customers.
                var n = c?.gameObject != null ? c.gameObject.GetComponent<NPC>() : null;
                if (n != null) _game.Add(n);
            }
        }
        // Locals and LabMarks get the list on every Update, whether or not it was rebuilt.
        Locals.Keep(_game, LabHost.Def.Title);
        LabMarks.Update(_game);
    }

    // Once a second: the supplier's capsule collider is on only while the NPC is visible.
    private static float _nextTidy;
    /// <summary>
    /// Throttled by unscaled time, so it keeps running while game time is paused or scaled.
    /// </summary>
    private static void KeepSupplierTidy()
    {
        if (Time.unscaledTime < _nextTidy) return;
        _nextTidy = Time.unscaledTime + 1f;
        try
        {
            var go = SupplierNpc?.gameObject;
            var n = go != null ? go.GetComponent<NPC>() : null;
            // Any null along the chain leaves col null and nothing changes; exceptions are
            // swallowed.
            var col = Schedule2.NpcCompat.Cap(n?.Movement);
            // Writes only when the state differs from the NPC's visibility.
            if (col != null && col.enabled != n.isVisible) col.enabled = n.isVisible;
        }
        catch { }
    }

    public static void Update()
    {
        // Collider and customer upkeep run on every copy, before the master check.
        KeepSupplierTidy();
        LinkLocals();
        if (!IsMasterSupplier()) return;               // the running copy drives the supplier
        if (_introDone || Time.unscaledTime < _next) return;
        // While the lab gate is closed, the next try waits 5 s instead of 2.
        if (LabHost.Def != null && !Schedule2.Game.Gate.LabOpen(LabHost.Def.Title)) { _next = Time.unscaledTime + 5f; return; }
        _next = Time.unscaledTime + 2f;
        var npc = SupplierNpc;
        if (npc == null) return;

        if (!FortifyApi.IsHost)
        {
            // Co-op guest: only make sure the contact exists, using the saved unlock
            try
            {
                // The first pass unlocks the contact; a later pass sees it unlocked and finishes.
                // An error also finishes, so there is no endless retry.
                if (!npc.Relationship.IsUnlocked) { npc.Supplier.Unlock(); Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " is in your contacts."); }
                else _introDone = true;
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": adding the supplier for a co-op guest (" + e.Message + ").");  _introDone = true; }
            return;
        }

        // Host only
        try
        {
            var def = LabHost.Def;
            // The host unlocks first and starts a 6 s timer, then returns; deliveries and texts
            // wait for a later pass.
            if (!npc.Relationship.IsUnlocked)
            {
                npc.Supplier.Unlock();
                if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                return;
            }
            // Only reached once the contact is unlocked.
            EnsureDeliveries(npc);
            if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;     // give the sent intro a moment to show
            if (Time.unscaledTime < _introAt) return;
            // The save key "Intro" is "1" once the intro has been sent, so it is sent once per
            // save.
            if (FortifyApi.GetData("Intro") != "1")
            {
                var allItems = AllLabItems();
                var mine = new List<string>(SupplierItems());
                // AllLabItems holds our items plus those of other lab mods, without duplicates.
                // Example: 5 of ours and 8 in total means other labs are covered, so the one-stop
                // text is chosen.
                bool oneStop = allItems.Count > mine.Count;
                npc.SendTextMessage(oneStop ? OneStopIntro(def) : def.SupplierIntro, null, 1f, true);
                FortifyApi.SetData("Intro", "1");
                Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + " texted you.");
                // The stash text follows about 4 s after the intro.
                _introAt = Time.unscaledTime + 4f;  // and say where the stash is next time round
                return;
            }

            // "Stash" holds the name of the drop last announced. The value "1" from older saves
            // maps to the old drop, or to the current drop when there is no old one.
            string told = FortifyApi.GetData("Stash");
            if (told == "1") told = def.OldStashDrop ?? def.StashDrop;      // older saves
            // Compared case-insensitively with the current drop, so moving the stash triggers a
            // new text.
            if (!string.Equals(told, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
            {
                string where = StashWhere();
                // Waits up to 40 s after _introAt for the game to describe the stash.
                if (where == null && Time.unscaledTime - _introAt < 40f)
                {
                    // a drop made this load is not in the game's list yet
                    return;
                }
                // With no description after the wait, or no StashText, only a warning is logged.
                // The key is still saved below, so the text is not retried.
                if (where != null && !string.IsNullOrEmpty(def.StashText))
                {
                    npc.SendTextMessage(def.StashText.Replace("{where}", where), null, 1f, true);
                    Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + "'s stash is " + where + ".");
                }
                else Kit.Log?.Warning(def.Title + ": " + def.Supplier.First + "'s stash isn't at a dead drop.");
                // Stores "1" when the lab has no stash drop name.
                FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");
            }
            _introDone = true;
        }
        catch (Exception e)
        {
            Kit.Log?.Warning(LabHost.Def.Title + ": the supplier (" + e.Message + ").");
            _introDone = true;
        }
    }

    private static bool _deliveriesOn;

    /// <summary>Open the van: the Deliveries app orders from us then. Done once the contact exists.</summary>
    private static void EnsureDeliveries(LabSupplierNpc npc)
    {
        // Runs once per game until Reset clears the flag.
        if (_deliveriesOn) return;
        try
        {
            var sup = npc?.gameObject != null ? npc.gameObject.GetComponent<Supplier>() : null;
            if (sup == null) return;
            if (!sup.DeliveriesEnabled)
            {
                // Called with a null connection.
                sup.EnableDeliveries((NetworkConnection)null);
                Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " delivers by van (Deliveries app).");
            }
            // The flag follows the real state, so a call that did not enable deliveries is retried
            // on the next pass. An exception sets it true to stop retries.
            _deliveriesOn = sup.DeliveriesEnabled;
        }
        catch (Exception e)
        {
            Kit.Log?.Warning(LabHost.Def.Title + ": turning on van deliveries (" + e.Message + ").");
            _deliveriesOn = true;
        }
    }

    /// <summary>
    /// -1 while still searching, 1 when a loaded LSD lab host with a definition was found, 0 after
    /// giving up.
    /// </summary>
    private static int _masterRunning = -1;

    /// <summary>
    /// Whether this copy drives the supplier. The LSD lab always does; any other lab does unless a
    /// loaded LSD lab host has its definition set. Without a lab definition this says no.
    /// </summary>
    internal static bool IsMasterSupplier()
    {
        if (LabHost.Def == null) return false;
        if (LabHost.Def.Title == "LSD Lab") return true;
        if (_masterRunning < 0)
        {
            try
            {
                // While the state is -1, this scan repeats on every call, which includes each
                // Update.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string name = a.GetName().Name;
                    if (name == null || !name.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                    // Looks up the type by full name and checks that its static Def field, public
                    // or not, is non-null.
                    var t = a.GetType("DP_LsdLab.DordeTia.LabHost", false);
                    if (t != null && t.GetField("Def", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) != null)
                    {
                        _masterRunning = 1;
                        break;
                    }
                }
            }
            catch { }
            // No host found after a while: stop looking.
            if (_masterRunning < 0 && Time.unscaledTime > 60f) _masterRunning = 0;
        }
        // Returns true both while searching and after giving up; only a found LSD host makes it
        // false.
        return _masterRunning != 1;
    }

    /// <summary>
    /// Everything the lab NPCs can deliver: this mod's own set, plus the SupplierItems of every
    /// other loaded lab mod's LabNpcs, found by reflection. Without the supplier, our own set only.
    /// </summary>
    internal static List<string> AllLabItems()
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A copy that is not master reports only its own items.
        if (!IsMasterSupplier())
        {
            // borrowed supplier: hand out ours only, so each product has exactly one voice
            foreach (var id in SupplierItems()) if (seen.Add(id)) list.Add(id);
            return list;
        }
        try
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = a.GetName().Name;
                if (name == null || !name.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                Type[] types;
                // On a partial load, the types that did load are still scanned; the failed ones
                // come back null and are skipped below.
                try { types = a.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    // Matches any type named LabNpcs in a namespace named or ending in DordeTia,
                    // whatever its outer namespace.
                    if (t == null || t.Name != "LabNpcs" || t.Namespace == null) continue;
                    if (t.Namespace != "DordeTia" && !t.Namespace.EndsWith(".DordeTia", StringComparison.Ordinal)) continue;
                    try
                    {
                        var m = t.GetMethod("SupplierItems", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        // Types without a public static SupplierItems returning strings are
                        // skipped, and failures are swallowed per type.
                        if (!(m?.Invoke(null, null) is IEnumerable<string> items)) continue;
                        foreach (var id in items) if (id != null && seen.Add(id)) list.Add(id);
                    }
                    catch { }
                }
            }
        }
        catch { }
        // Our own list must always come out - the scan above is a bonus, not the backbone.
        foreach (var id in SupplierItems()) if (seen.Add(id)) list.Add(id);
        return list;
    }

    /// <summary>Every product id this mod's stations make, items and bulk pack included.</summary>
    public static IEnumerable<string> SupplierItems()
    {
        // Lazy: LabHost.Def is read when the sequence is enumerated. Order is stations, then
        // items, then the pack if there is one.
        var def = LabHost.Def;
        foreach (var s in def.Stations) yield return s.Id;
        foreach (var it in def.Items) yield return it.Id;
        if (def.Pack != null) yield return def.Pack.Id;
    }

    private static string OneStopIntro(LabDef def)
    {
        // Sent instead of def.SupplierIntro when other lab mods' items are also covered.
        return "Hey, it's " + def.Supplier.First + ". I supply every lab in town now: stations and supplies for all of them. Open the Deliveries app, order whatever you need in bulk and my van brings it to your loading bay. No loading bay? Text me an order and I'll leave it at a drop.";
    }

    // The game's own description of the supplier's main stash.
    // Null when the stash is at the game's starting drop (or there is no stash).
    internal static string StashWhere()
    {
        try
        {
            var go = SupplierNpc?.gameObject;
            var s = go != null ? go.GetComponent<Supplier>() : null;
            var stash = s != null ? s.Stash : null;
            string d = stash != null ? stash.locationDescription : null;
            // Returns null for a blank description or one mentioning the starting location. The
            // trailing period is cut so the text fits into StashText at {where}.
            if (string.IsNullOrWhiteSpace(d) || d.Contains("starting location")) return null;
            return d.Trim().TrimEnd('.');
        }
        catch { return null; }
    }

    /// <summary>Dev: find the nearest lab customer and force a deal (deals are otherwise a chance roll).</summary>
    public static void DevCustomer()
    {
        try
        {
            // Picks the customer at the smallest squared distance from the local player. With no
            // local player every distance is 0, so the first customer with a gameObject wins.
            var player = Player.Local;
            LabCustomerNpc best = null;
            float bd = float.MaxValue;
            foreach (var c in Customers)
            {
                if (c?.gameObject == null) continue;
                float d = player != null ? (c.gameObject.transform.position - player.transform.position).sqrMagnitude : 0;
                if (d < bd) { bd = d; best = c; }
            }
            if (best == null) { Kit.Log?.Msg($"Dev: no {LabHost.Def.Title} customers ({Customers.Count})."); return; }
            // Unlocks the relationship by direct approach before forcing the offer.
            if (!best.Relationship.IsUnlocked) best.Relationship.Unlock(S1API.Entities.NPCRelationship.UnlockType.DirectApproach, true);
            bool offered = best.Customer.ForceDealOffer();
            var p = best.gameObject.transform.position;
            string order = "";
            // The offered products are read best-effort; on any failure the order stays empty.
            try { order = best.gameObject.GetComponent<Customer>()?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; } catch { }
            // Also logs the stand points that Spots gives for index 0 in the lab's region.
            Kit.Log?.Msg($"Dev: {best.FirstName} {best.LastName} at {p}, deal offered {offered}: {order}. Spots: {string.Join(" ", Spots(LabHost.Def.Region, 0))}");
            FortifyApi.Notify(LabHost.Def.Title, best.FirstName + " wants a deal (test).");
        }
        catch (Exception e) { Kit.Log?.Warning("Dev customer: " + e.Message); }
    }
}
