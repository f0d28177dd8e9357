/*
 * Runs a lab's custom supplier and customer NPCs from a per-frame Update. Every lab keeps the
 * supplier's collider in step with its visibility and passes the game-side customer NPCs to Locals
 * and LabMarks. Only the lab that holds the supplier role unlocks him, turns on van deliveries and
 * sends a one-time intro text and a one-time stash text. Intro and stash progress is saved through
 * FortifyApi data keys, while per-session progress sits in static fields that Reset clears.
 * IsMasterSupplier and AllLabItems use reflection over other loaded lab assemblies, and Spots
 * gives customer meeting points from a per-region cache.
 */
using System;
using DP_PoppyLab.ElleFen;
using DP_PoppyLab.ZenroLix;
using MelonLoader;
using S1API.Map;
using S1API.NPCs;
using S1API.Quests;
using UnityEngine;

namespace DP_PoppyLab.DordeTia;

internal static class LabNpcs
{
    /// <summary>
    /// Clears per-session progress so a new load starts over. Setting _gameFor to -1 never matches
    /// a real customer count, so the next LinkLocals rebuilds _game.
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
        ZenroLix.Locals.Reset();
        LabMarks.Reset();
    }

    /// <summary>
    /// Rebuilds the game NPC list only when the customer count changes: with 3 customers and
    /// _gameFor 3 the cached list is reused, and a fourth customer triggers a rebuild. Customers
    /// without an NPC component are skipped, so _game can be shorter than Customers. Keep and
    /// Update are called on every call, not only after a rebuild.
    /// </summary>
    private static void LinkLocals()
    {
        if (Customers.Count == 0) return;
        if (_gameFor != Customers.Count)
        {
            _gameFor = Customers.Count;
            _game.Clear();
            foreach (var c in Customers)
            {
                var n = c?.gameObject != null ? c.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
                if (n != null) _game.Add(n);
            }
        }
        ZenroLix.Locals.Keep(_game, LabHost.Def.Title);
        LabMarks.Update(_game);
    }

    /// <summary>
    /// Unscaled time before which KeepSupplierTidy does nothing. It starts at 0, so the first call
    /// runs.
    /// </summary>
    private static float _nextTidy;

    /// <summary>
    /// Runs at most once per second of unscaled time. Any exception is swallowed so that Update
    /// always goes on to LinkLocals.
    /// </summary>
    private static void KeepSupplierTidy()
    {
        if (Time.unscaledTime < _nextTidy) return;
        _nextTidy = Time.unscaledTime + 1f;
        try
        {
            var go = SupplierNpc?.gameObject;
            var n = go != null ? go.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
            var col = Schedule2.NpcCompat.Cap(n?.Movement);
            // The supplier's collider follows whether they are visible.
            if (col != null && col.enabled != n.isVisible) col.enabled = n.isVisible;
        }
        catch { }
    }

    /// <summary>
    /// Every lab tidies the supplier and links customers on each call. The supplier steps below run
    /// only for the master lab, at most every 2 seconds, or every 5 seconds while the lab's gate is
    /// closed. Each step returns early, so unlock, deliveries, intro and stash happen on successive
    /// polls.
    /// </summary>
    public static void Update()
    {
        KeepSupplierTidy();
        LinkLocals();
        if (!IsMasterSupplier()) return;
        if (_introDone || Time.unscaledTime < _next) return;
        if (LabHost.Def != null && !Schedule2.Game.Gate.LabOpen(LabHost.Def.Title)) { _next = Time.unscaledTime + 5f; return; }
        _next = Time.unscaledTime + 2f;
        var npc = SupplierNpc;
        if (npc == null) return;

        // A co-op client only unlocks the supplier. The next poll sees IsUnlocked and sets
        // _introDone. A failure also sets _introDone, so the warning is not repeated every 2
        // seconds.
        if (!FortifyApi.IsHost)
        {
            // Co-op client: no intro text from the host's supplier; be the same person here.
            try
            {
                if (!npc.Relationship.IsUnlocked)
                {
                    npc.Supplier.Unlock();
                    Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " is in your contacts.");
                }
                else _introDone = true;
            }
            catch (Exception ex)
            {
                Kit.Log?.Warning(LabHost.Def.Title + ": adding the supplier for a co-op guest (" + ex.Message + ").");
                _introDone = true;
            }
            return;
        }

        try
        {
            var def = LabHost.Def;
            // The first host poll only unlocks the supplier and schedules the intro 6 seconds
            // later. Deliveries are enabled on a later poll, once the relationship reports
            // unlocked.
            if (!npc.Relationship.IsUnlocked)
            {
                npc.Supplier.Unlock();
                if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                return;
            }
            EnsureDeliveries(npc);

            // Covers a supplier who was already unlocked from a save, so _introAt was never set by
            // the unlock branch.
            if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
            if (Time.unscaledTime < _introAt) return;
            // The saved "Intro" flag makes the text go out once per save, not once per session.
            if (FortifyApi.GetData("Intro") != "1")
            {
                // One stop shop: if several labs run, this supplier covers them all,
                // and the intro says so instead of only naming this lab's gear.
                var allItems = AllLabItems();
                // AllLabItems always contains this lab's own items, so a longer list means other
                // labs added gear. For example, 5 own items against 8 merged items sends the
                // one-stop intro.
                npc.SendTextMessage(allItems.Count > new System.Collections.Generic.List<string>(SupplierItems()).Count
                    ? OneStopIntro(def) : def.SupplierIntro);
                FortifyApi.SetData("Intro", "1");
                Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + " texted you.");
                _introAt = Time.unscaledTime + 4f; // stash detail (or its failure) in a few seconds
                return;
            }
            // "Stash" stores the drop the stash text was sent for. A stored "1" is read as
            // def.OldStashDrop, or def.StashDrop if that is null. The text is sent again whenever
            // the stored value differs, ignoring case, from the current LabHost.StashDrop.
            string sd = FortifyApi.GetData("Stash");
            if (sd == "1") sd = def.OldStashDrop ?? def.StashDrop;
            if (!string.Equals(sd, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
            {
                string where = StashWhere();
                // Waits up to 40 seconds after _introAt for a location. After that it logs a
                // warning and still records the drop, so this step is not retried.
                if (where == null && Time.unscaledTime - _introAt < 40f)
                    return; // his stash relocation may not have run yet
                if (where != null && !string.IsNullOrEmpty(def.StashText))
                {
                    npc.SendTextMessage(def.StashText.Replace("{where}", where));
                    Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + "'s stash is " + where + ".");
                }
                else Kit.Log?.Warning(def.Title + ": " + def.Supplier.First + "'s stash isn't at a dead drop.");
                // Stores "1" when LabHost.StashDrop is null, which the legacy mapping above then
                // reads back.
                FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");
            }
            _introDone = true;
        }
        catch (Exception ex)
        {
            Kit.Log?.Warning(LabHost.Def.Title + ": the supplier (" + ex.Message + ").");
            _introDone = true;
        }
    }

    private static bool _deliveriesOn;

    /// <summary>
    /// Runs once per session. _deliveriesOn becomes true only when the game reports deliveries
    /// enabled, or after an exception to stop retries. A missing Supplier component leaves it
    /// false, and the next poll tries again.
    /// </summary>
    private static void EnsureDeliveries(LabSupplierNpc npc)
    {
        if (_deliveriesOn) return;
        try
        {
            var sup = npc?.gameObject != null ? npc.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>() : null;
            if (sup == null) return;
            if (!sup.DeliveriesEnabled)
            {
                sup.EnableDeliveries(null);
                Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " delivers by van (Deliveries app).");
            }
            _deliveriesOn = sup.DeliveriesEnabled;
        }
        catch (Exception ex)
        {
            Kit.Log?.Warning(LabHost.Def.Title + ": turning on van deliveries (" + ex.Message + ").");
            _deliveriesOn = true;
        }
    }

    /// <summary>
    /// Returns true when this lab should run the supplier. The lab titled "LSD Lab" always does.
    /// Any other lab looks for a loaded DP_LsdLab.DordeTia.LabHost with a non-null static Def;
    /// finding one caches 1, and from then on this method returns false. While the result is
    /// unknown (-1) it returns true and scans again on every call. After 60 seconds of unscaled
    /// time it caches 0 and stops scanning.
    /// </summary>
    internal static bool IsMasterSupplier()
    {
        if (LabHost.Def == null) return false;
        if (LabHost.Def.Title == "LSD Lab") return true; // the big one always wins
        if (_masterRunning < 0)
        {
            try
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var n = a.GetName().Name;
                    if (n == null || !n.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                    var t = a.GetType("DP_LsdLab.DordeTia.LabHost", false);
                    if (t == null) continue;
                    var f = t.GetField("Def",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (f?.GetValue(null) != null) { _masterRunning = 1; break; }
                }
            }
            catch { }
            // If the LSD lab never turns up (not installed), smaller labs take the job.
            if (_masterRunning < 0 && Time.unscaledTime > 60f) _masterRunning = 0;
        }
        return _masterRunning != 1;
    }

    // What the supplier covers: every lab's gear if he covers several.
    internal static System.Collections.Generic.List<string> AllLabItems()
    {
        // Deduplicates ignoring case and keeps each id's first spelling and position.
        var all = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // If some other lab holds the supplier, only this lab's items.
        if (!IsMasterSupplier())
        {
            foreach (var i in SupplierItems())
                if (seen.Add(i)) all.Add(i);
            return all;
        }
        try
        {
            // ReflectionTypeLoadException still yields the types that did load, with nulls in
            // place of the failed ones, hence the null check below.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = a.GetName().Name;
                if (n == null || !n.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                System.Type[] types;
                try { types = a.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    if (t == null) continue;
                    // Every lab's LabNpcs (namespace ...DordeTia).
                    if (t.Name != "LabNpcs" || t.Namespace == null) continue;
                    // Accepts a namespace that is exactly "DordeTia" or ends with ".DordeTia", so
                    // each lab's own root namespace matches.
                    if (t.Namespace != "DordeTia" && !t.Namespace.EndsWith(".DordeTia", StringComparison.Ordinal)) continue;
                    try
                    {
                        // Each lab's public static SupplierItems is invoked. A lab that throws is
                        // skipped without stopping the scan.
                        var m = t.GetMethod("SupplierItems", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        if (m?.Invoke(null, null) is System.Collections.Generic.IEnumerable<string> ids)
                            foreach (var id in ids)
                                if (id != null && seen.Add(id)) all.Add(id);
                    }
                    catch { }
                }
            }
        }
        catch { }
        // This lab's own items are appended last, so they are present even when the scan matched
        // nothing. Ids already seen are not added again.
        foreach (var i in SupplierItems())
            if (seen.Add(i)) all.Add(i);
        return all;
    }

    // The one-stop intro, told straight, no question at the end.
    private static string OneStopIntro(LabDef def)
    {
        return "Hey, it's " + def.Supplier.First + ". I supply every lab in town now: stations and "
            + "supplies for all of them. Open the Deliveries app, order whatever you need in bulk "
            + "and my van brings it to your loading bay. No loading bay? Text me an order and I'll "
            + "leave it at a drop.";
    }

    // Where his stash went after the relocation, or null if it is still at its start.
    internal static string StashWhere()
    {
        // Returns null when the supplier, stash or description is missing, or when the description
        // still contains "starting location". Otherwise it trims spaces and trailing periods so
        // the result fits StashText's {where}; for example, "behind the shop." becomes "behind the
        // shop".
        try
        {
            var go = SupplierNpc?.gameObject;
            var sup = go != null ? go.GetComponent<Il2CppScheduleOne.Economy.Supplier>() : null;
            var stash = sup != null ? sup.Stash : null;
            var loc = stash != null ? stash.locationDescription : null;
            if (string.IsNullOrWhiteSpace(loc) || loc.Contains("starting location")) return null;
            return loc.Trim().TrimEnd('.');
        }
        catch { return null; }
    }

    // Dev: nearest lab customer, unlock, offer a deal.
    public static void DevCustomer()
    {
        // Picks the nearest customer by squared distance. With no local player every distance is
        // 0, so the first non-null customer wins.
        try
        {
            var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
            LabCustomerNpc nearest = null;
            float best = float.MaxValue;
            foreach (var c in Customers)
            {
                if (c?.gameObject == null) continue;
                float d = p != null ? (c.gameObject.transform.position - p.transform.position).sqrMagnitude : 0f;
                if (d < best) { best = d; nearest = c; }
            }
            if (nearest == null) { Kit.Log?.Msg("Dev: no " + LabHost.Def.Title + " customers (" + Customers.Count + ")."); return; }
            // The relationship is unlocked by direct approach before the deal is forced.
            if (!nearest.Relationship.IsUnlocked)
                nearest.Relationship.Unlock(S1API.Entities.NPCRelationship.UnlockType.DirectApproach, true);
            bool sent = nearest.Customer.ForceDealOffer();
            var pos = nearest.gameObject.transform.position;
            string want = "";
            try { want = nearest.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>()?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; }
            catch { }
            // Also logs the three spots that Spots gives for index 0 in the lab's region.
            Kit.Log?.Msg("Dev: " + nearest.FirstName + " " + nearest.LastName + " at " + pos + ", deal offered " + sent + ": " + want + ". Spots: " + string.Join(" ", Spots(LabHost.Def.Region, 0)));
            FortifyApi.Notify(LabHost.Def.Title, nearest.FirstName + " wants a deal (test).");
        }
        catch (Exception e) { Kit.Log?.Warning("Dev customer: " + e.Message); }
    }

    /// <summary>
    /// Lazy iterator that yields stations, then items, then the optional pack. It reads LabHost.Def
    /// only when enumerated, so Def must be set by then.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> SupplierItems()
    {
        var def = LabHost.Def;
        foreach (var s in def.Stations) yield return s.Id;
        foreach (var it in def.Items) yield return it.Id;
        if (def.Pack != null) yield return def.Pack.Id;
    }

    /// <summary>
    /// Copies a PersonSpec onto the avatar builder. Eyelids take the skin colour, and a Gender
    /// above 0.5 gives smaller, thinner eyebrows. A null Hair becomes an empty path. Head, chest
    /// and neck layers are added only when set, while face, top, bottom and shoes are always added.
    /// </summary>
    public static void Dress(S1API.Entities.NPCPrefabBuilder.AvatarDefaultsBuilder av, PersonSpec p)
    {
        av.Gender = p.Gender; av.Height = p.Height; av.Weight = p.Weight;
        av.SkinColor = p.Skin;
        av.LeftEyeLidColor = p.Skin; av.RightEyeLidColor = p.Skin; av.EyeBallTint = Color.white;
        av.PupilDilation = 0.7f;
        av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1.0f;
        av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
        av.HairPath = p.Hair ?? "";
        av.HairColor = p.HairCol;
        av.WithFaceLayer(p.Face, Color.black);
        av.WithBodyLayer(p.Top, p.TopCol);
        av.WithBodyLayer(p.Bottom, p.BottomCol);
        av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
        if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
        if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
        if (p.Neck != null) av.WithAccessoryLayer(p.Neck, p.NeckCol);
    }

    private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

    /// <summary>
    /// Stays null until assigned, and Update does nothing with the supplier until then.
    /// </summary>
    internal static LabSupplierNpc SupplierNpc;

    // Every spot in a map's regions, read from the map.
    private static readonly System.Collections.Generic.Dictionary<Region, System.Collections.Generic.List<Vector3>> SpotCache =
        new System.Collections.Generic.Dictionary<Region, System.Collections.Generic.List<Vector3>>();

    // Fallback stands, per region, in case the map has none itself.
    private static readonly System.Collections.Generic.Dictionary<Region, Vector3[]> Known =
        new System.Collections.Generic.Dictionary<Region, Vector3[]>
        {
            [Region.Northtown] = new[]
            {
                V(-79.2f,-3.9f,131.8f), V(-47.3f,-5.0f,164.3f), V(-25.6f,-4.0f,158.6f), V(-22.5f,-3.9f,145.9f),
                V(-3.5f,-4.01f,118.9f), V(-30.8f,0.0f,112.7f), V(-55.8f,0.1f,104.3f), V(-35.2f,0.0f,84.7f), V(-45.1f,0.1f,74.2f),
            },
            [Region.Westville] = new[]
            {
                V(-75.2f,-2.5f,40.5f), V(-136.8f,-5.3f,19.9f), V(-136.8f,-3.9f,41.5f), V(-110.4f,-4.0f,54.9f),
                V(-62.2f,-2.5f,41.9f), V(-143.4f,-3.9f,114.3f), V(-142.2f,-3.3f,106.2f), V(-177.3f,-3.8f,92.0f), V(-85.1f,-5.4f,66.7f),
            },
            [Region.Downtown] = new[]
            {
                V(-10.1f,0.0f,88.5f), V(8.1f,0.1f,93.0f), V(46.7f,0.0f,101.5f), V(46.0f,0.09f,67.2f),
                V(-11.7f,0.06f,34.6f), V(0.9f,0.0f,-5.3f), V(-32.7f,-2.4f,16.8f),
            },
            [Region.Docks] = new[]
            {
                V(-73.3f,-2.4f,-49.6f), V(-97.3f,-2.5f,-37.2f), V(-54.6f,-2.4f,-85.2f), V(-10.4f,0.0f,-115.6f),
                V(-11.3f,-4.46f,-2.3f),
            },
            [Region.Suburbia] = new[]
            {
                V(83.4f,4.0f,-122.3f), V(80.3f,0.0f,-21.0f), V(111.1f,4.0f,-112.5f), V(19.6f,0.0f,-83.4f),
                V(47.4f,0.0f,-4.9f), V(75.7f,4.0f,-77.9f), V(39.8f,0.0f,-42.2f),
            },
            [Region.Uptown] = new[]
            {
                V(80.0f,0.0f,36.6f), V(123.7f,0.1f,22.8f), V(108.4f,0.0f,69.5f), V(71.7f,0.09f,24.6f),
                V(81.2f,0.09f,67.0f), V(136.1f,0.0f,31.1f),
            },
        };

    /// <summary>
    /// Builds a region's list once and caches it. An empty cached list is rebuilt on the next call.
    /// Sources are tried in order: the map's delivery stand points, then the Known table, then four
    /// fixed points.
    /// </summary>
    public static Vector3[] Spots(Region region, int index)
    {
        if (!SpotCache.TryGetValue(region, out var list) || list.Count == 0)
        {
            list = new System.Collections.Generic.List<Vector3>();
            try
            {
                var map = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
                var rd = map?.GetRegionData(region);
                var locs = rd?.RegionDeliveryLocations;
                for (int i = 0; locs != null && i < locs.Length; i++)
                {
                    var loc = locs[i];
                    if (loc != null && loc.CustomerStandPoint != null) list.Add(loc.CustomerStandPoint.position);
                }
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": finding spots in " + region + " (" + e.Message + ")."); }
            // Known is used only when the map gave no points for this region.
            if (list.Count == 0 && Known.TryGetValue(region, out var seed)) list.AddRange(seed);
            if (list.Count == 0)
            {
                // Last resort for a region with neither map points nor a Known entry. The log
                // calls these Northtown.
                list.Add(new Vector3(-53.6f, 1.065f, 67.8f));
                list.Add(new Vector3(-28.06f, 1.065f, 62.07f));
                list.Add(new Vector3(-42.0f, 1.065f, 65.0f));
                list.Add(new Vector3(-60.0f, 1.065f, 62.0f));
                Kit.Log?.Warning(LabHost.Def.Title + ": no spots found in " + region + "; using Northtown.");
            }
            else if (FortifyApi.DevKeys) Kit.Log?.Msg(LabHost.Def.Title + ": " + list.Count + " spots in " + region + ".");
            SpotCache[region] = list;
        }
        // Returns list entries 2i, 2i+1 and 2i+3, wrapped by the list count. For example, 7 spots
        // and index 3 give base 6 and entries 6, 0 and 2. With a single spot all three points are
        // the same.
        int n = list.Count;
        int base2 = index * 2;
        return new[] { list[base2 % n], list[(base2 + 1) % n], list[(base2 + 3) % n] };
    }

    // The game's actual spot lists, printed once (DevKeys), so they can go here.
    private static bool _dumped;
    /// <summary>
    /// Logs once per session, and only when DevKeys is on. It returns without marking itself done
    /// until a Map exists, so it can be called every frame.
    /// </summary>
    public static void DevDump()
    {
        if (_dumped || !FortifyApi.DevKeys) return;
        // Waits until the map is actually there.
        try
        {
            var map = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
            if (map == null) return;
            _dumped = true;
            foreach (Il2CppScheduleOne.Map.EMapRegion r in Enum.GetValues(typeof(Il2CppScheduleOne.Map.EMapRegion)))
            {
                var locs = map.GetRegionData(r)?.RegionDeliveryLocations;
                var sb = new System.Text.StringBuilder();
                for (int i = 0; locs != null && i < locs.Length; i++)
                {
                    var p = locs[i]?.CustomerStandPoint?.position;
                    // Coordinates are printed with an f suffix in the same form as the Known
                    // entries.
                    if (p != null) sb.Append($" ({p.Value.x:0.0}f,{p.Value.y:0.00}f,{p.Value.z:0.0}f)");
                }
                Kit.Log?.Msg($"Spots {r}:{sb}");
            }
            var sup = SupplierNpc;
            if (sup != null)
            {
                var shop = sup.Supplier.Shop;
                string limit = "?";
                try
                {
                    var s = sup.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>();
                    if (s != null) limit = "$" + s.GetDeadDropLimit().ToString("N0");
                }
                catch { }
                Kit.Log?.Msg($"Supplier {sup.FirstName}: {sup.Supplier.Status}, order limit now {limit}, shop '{shop?.Name}' sells {string.Join(", ", shop?.GetItemIds() ?? new string[0])}. Stash: {StashWhere() ?? "(not a dead drop)"}.");
            }
            // Also logs every dead drop with its region, rounded position, description and GUID.
            foreach (var d in S1API.DeadDrops.DeadDropManager.All)
                Kit.Log?.Msg($"Drop {d.Name} [{d.Region}] ({d.Position.x:0},{d.Position.y:0},{d.Position.z:0}) '{d.Description}' {d.GUID}");
        }
        catch (Exception ex) { _dumped = true; Kit.Log?.Warning("Spots dump: " + ex.Message); }
    }

    /// <summary>
    /// Unscaled time of Update's next supplier poll.
    /// </summary>
    private static float _next;
    private static bool _introDone;
    /// <summary>
    /// -1 means not yet scheduled. Otherwise it holds the unscaled time of the next intro or stash
    /// step.
    /// </summary>
    private static float _introAt = -1f;
    /// <summary>
    /// Registered customers of this lab. LinkLocals reads it, and Reset empties it.
    /// </summary>
    internal static readonly System.Collections.Generic.List<LabCustomerNpc> Customers = new System.Collections.Generic.List<LabCustomerNpc>();

    /// <summary>
    /// Game-side NPC components of Customers, rebuilt by LinkLocals.
    /// </summary>
    private static readonly System.Collections.Generic.List<Il2CppScheduleOne.NPCs.NPC> _game =
        new System.Collections.Generic.List<Il2CppScheduleOne.NPCs.NPC>();
    /// <summary>
    /// Customer count that _game was last built for.
    /// </summary>
    private static int _gameFor = -1;
    /// <summary>
    /// -1 means unknown and scanned on every call, 0 means no LSD lab was found, and 1 means one
    /// was found.
    /// </summary>
    private static int _masterRunning = -1;
}
