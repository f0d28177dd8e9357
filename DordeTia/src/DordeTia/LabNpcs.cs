/*
 * Runs a lab's supplier contact and its customer base each frame. Update drives the work: every 3
 * seconds OneStop checks whether another lab's supplier serves everyone, and if so retires this
 * supplier or locks its items behind the lab's rank. It also keeps the supplier's collider in step
 * with visibility and feeds live customer NPCs to Locals and LabMarks. When this lab is the master
 * supplier, Update paces a one-time unlock, an intro text, van deliveries and a stash reveal,
 * using persisted flags so nothing repeats. IsMasterSupplier and AllLabItems find sibling labs by
 * reflection, and Reset clears the per-round state between rounds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using MelonLoader;
using S1API.Map;
using Schedule2.Game;
using UnityEngine;
using UnityEngine.AI;
using ElleFen;
using ZenroLix;

namespace DordeTia
{
    /// <summary>Appearance + behavior for any Wood-built lab's supplier and its own customer base.</summary>
    internal static class LabNpcs
    {
        /// <summary>Every id this lab's supplier sells: its stations, its items and its pack. Public: other labs read it by reflection.</summary>
        public static System.Collections.Generic.IEnumerable<string> SupplierItems()
        {
            // Enumeration is lazy, so LabHost.Def is read at the first MoveNext rather than at the
            // call, and it must be set by then.
            LabDef d = LabHost.Def;
            // Order is stations, then items, then the pack; callers dedupe, so repeated ids across
            // these lists are harmless.
            foreach (StationSpec s in d.Stations) yield return s.Id;
            foreach (ItemDef it in d.Items) yield return it.Id;
            if (d.Pack != null) yield return d.Pack.Id;
        }

        /// <summary>Face and outfit on an NPC prefab from a person spec: face, top, bottom and shoes, then head, chest and neck accessories when set.</summary>
        public static void Dress(S1API.Entities.NPCPrefabBuilder.AvatarDefaultsBuilder av, PersonSpec p)
        {
            // Eyelids take the skin colour so closed eyes blend with the face.
            av.Gender = p.Gender; av.Height = p.Height; av.Weight = p.Weight;
            av.SkinColor = p.Skin;
            av.LeftEyeLidColor = p.Skin; av.RightEyeLidColor = p.Skin; av.EyeBallTint = Color.white;
            av.PupilDilation = 0.7f;
            // A Gender above 0.5 gets smaller, thinner brows (scale 0.85, thickness 0.6); anything
            // else gets 1.0 and 0.9.
            av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1.0f;
            av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
            av.HairPath = p.Hair ?? "";
            av.HairColor = p.HairCol;
            // Layers are added in call order: face first, then top, bottom and shoes, then any
            // optional accessories.
            av.WithFaceLayer(p.Face, Color.black);
            av.WithBodyLayer(p.Top, p.TopCol);
            av.WithBodyLayer(p.Bottom, p.BottomCol);
            av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
            // Head, chest and neck accessories are optional and are skipped when their path is
            // null.
            if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
            if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
            if (p.Neck != null) av.WithAccessoryLayer(p.Neck, p.NeckCol);
        }
        /// <summary>
        /// Shorthand that keeps the Known table compact.
        /// </summary>
        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

        /// <summary>Per region, the spots customers are placed from: the region's delivery stand points, else its known places, else fixed Northtown spots.</summary>
        private static readonly Dictionary<Region, List<Vector3>> SpotCache = new Dictionary<Region, List<Vector3>>();
        /// <summary>Hand-picked spots per region, used when the map gives none.</summary>
        private static readonly Dictionary<Region, Vector3[]> Known = new Dictionary<Region, Vector3[]>
        {
            [Region.Northtown] = new[]
            {
                V(-79.2f, -3.9f, 131.8f),  V(-47.3f, -5f, 164.3f), V(-25.6f, -4f, 158.6f),  V(-22.5f, -3.9f, 145.9f),
                V(-3.5f, -4.01f, 118.9f),  V(-30.8f, 0f, 112.7f),  V(-55.8f, 0.1f, 104.3f), V(-35.2f, 0f, 84.7f),
                V(-45.1f, 0.1f, 74.2f)
            },
            [Region.Westville] = new[]
            {
                V(-75.2f, -2.5f, 40.5f),   V(-136.8f, -5.3f, 19.9f), V(-136.8f, -3.9f, 41.5f), V(-110.4f, -4f, 54.9f),
                V(-62.2f, -2.5f, 41.9f),   V(-143.4f, -3.9f, 114.3f), V(-142.2f, -3.3f, 106.2f), V(-177.3f, -3.8f, 92f),
                V(-85.1f, -5.4f, 66.7f)
            },
            [Region.Downtown] = new[]
            {
                V(-10.1f, 0f, 88.5f),  V(8.1f, 0.1f, 93f), V(46.7f, 0f, 101.5f), V(46f, 0.09f, 67.2f),
                V(-11.7f, 0.06f, 34.6f), V(0.9f, 0f, -5.3f), V(-32.7f, -2.4f, 16.8f)
            },
            [Region.Docks] = new[]
            {
                V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f), V(-54.6f, -2.4f, -85.2f),
                V(-10.4f, 0f, -115.6f),   V(-11.3f, -4.46f, -2.3f)
            },
            [Region.Suburbia] = new[]
            {
                V(83.4f, 4f, -122.3f), V(80.3f, 0f, -21f), V(111.1f, 4f, -112.5f),
                V(19.6f, 0f, -83.4f), V(47.4f, 0f, -4.9f), V(75.7f, 4f, -77.9f), V(39.8f, 0f, -42.2f)
            },
            [Region.Uptown] = new[]
            {
                V(80f, 0f, 36.6f), V(123.7f, 0.1f, 22.8f), V(108.4f, 0f, 69.5f),
                V(71.7f, 0.09f, 24.6f), V(81.2f, 0.09f, 67f), V(136.1f, 0f, 31.1f)
            }
        };
        /// <summary>
        /// Returns three spots for customer number index, taken from the region's cached list, so
        /// neighbouring customers get different spots.
        /// </summary>
        public static Vector3[] Spots(Region region, int index)
        {
            // The list is rebuilt only on a cache miss or an empty entry. A built list is never
            // empty because of the fallbacks below, so each region is resolved once per process,
            // and Reset does not clear it.
            if (!SpotCache.TryGetValue(region, out List<Vector3> list) || list.Count == 0)
            {
                list = new List<Vector3>();
                try
                {
                    // If no map object exists yet, map?. yields null and the empty array is used,
                    // so the Known table takes over.
                    Il2CppScheduleOne.Map.Map map = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
                    foreach (DeliveryLocation l in map?.GetRegionData((Il2CppScheduleOne.Map.EMapRegion)region)?.RegionDeliveryLocations ?? new Il2CppReferenceArray<DeliveryLocation>(0))
                        if (l != null && l.CustomerStandPoint != null) list.Add(l.CustomerStandPoint.position);
                }
                catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": finding spots in " + region + " (" + e.Message + ")."); }
                // Known covers all six regions, so the hard-coded Northtown fallback below is
                // reached only for a region missing from that table.
                if (list.Count == 0 && Known.TryGetValue(region, out Vector3[] known)) list.AddRange(known);
                if (list.Count == 0)              // nothing known for the region: fixed spots in Northtown
                {
                    list.Add(new Vector3(-53.6f, 1.065f, 67.8f));
                    list.Add(new Vector3(-28.06f, 1.065f, 62.07f));
                    list.Add(new Vector3(-42f, 1.065f, 65f));
                    list.Add(new Vector3(-60f, 1.065f, 62f));
                    Kit.Log?.Warning(LabHost.Def.Title + ": no spots found in " + region + "; using Northtown.");
                }
                else if (FortifyApi.DevKeys) Kit.Log?.Msg(LabHost.Def.Title + ": " + list.Count + " spots in " + region + ".");
                // The cache stores the fallback spots too, so a region that found nothing is not
                // rescanned later.
                SpotCache[region] = list;
            }
            // Worked example with c = 9: index 0 picks entries 0, 1 and 3, and index 1 picks 2, 3
            // and 5. Index 4 gives i = 8 and picks 8, 0 and 2 by wrapping. With the four fallback
            // spots, index 1 picks 2, 3 and 1.
            int c = list.Count, i = index * 2;
            return new[] { list[i % c], list[(i + 1) % c], list[(i + 3) % c] };
        }
        /// <summary>
        /// Set only after the map is found, or after an exception, so an early call with no map
        /// retries on the next call.
        /// </summary>
        private static bool _dumped;
        /// <summary>Dev diagnostics, once: where every region's delivery stand points are, this supplier's state, and every registered dead drop.</summary>
        public static void DevDump()
        {
            // Does nothing outside dev mode, and runs at most once per process because Reset
            // leaves this flag alone.
            if (_dumped || !FortifyApi.DevKeys) return;
            try
            {
                Il2CppScheduleOne.Map.Map map = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
                if (map == null) return;
                _dumped = true;
                // Walks every game region, not only this lab's, and prints the stand points in the
                // same f-suffixed form as the Known table.
                foreach (Il2CppScheduleOne.Map.EMapRegion r in Enum.GetValues(typeof(Il2CppScheduleOne.Map.EMapRegion)))
                {
                    var d = map.GetRegionData(r);
                    var arr = d?.RegionDeliveryLocations;
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; arr != null && i < arr.Length; i++)
                    {
                        Vector3? p = arr[i]?.CustomerStandPoint?.position;
                        if (p.HasValue) sb.Append($" ({p.Value.x:0.0}f,{p.Value.y:0.00}f,{p.Value.z:0.0}f)");
                    }
                    Kit.Log?.Msg($"Spots {r}:{sb}");
                }
                if (SupplierNpc != null)
                {
                    S1API.Shops.Shop shop = SupplierNpc.Supplier.Shop;
                    string limit = "?";
                    // The limit stays "?" when the Supplier component is missing or the lookup
                    // throws.
                    try
                    {
                        Supplier sup = SupplierNpc.gameObject.GetComponent<Supplier>();
                        if (sup != null) limit = "$" + sup.GetDeadDropLimit().ToString("N0");
                    }
                    catch { }
                    // A null result from StashWhere is shown as "(not a dead drop)".
                    Kit.Log?.Msg($"Supplier {SupplierNpc.FirstName}: {SupplierNpc.Supplier.Status}, order limit now {limit}, shop '{shop?.Name}' sells {string.Join(", ", shop?.GetItemIds() ?? Array.Empty<string>())}. Stash: {StashWhere() ?? "(not a dead drop)"}.");
                }
                // Lists every dead drop the API knows, with its region, rounded position,
                // description and GUID.
                foreach (S1API.DeadDrops.DeadDropInstance dd in S1API.DeadDrops.DeadDropManager.All)
                    Kit.Log?.Msg($"Drop {dd.Name} [{dd.Region}] ({dd.Position.x:0},{dd.Position.y:0},{dd.Position.z:0}) '{dd.Description}' {dd.GUID}");
            }
            catch (Exception e) { _dumped = true; Kit.Log?.Warning("Spots dump: " + e.Message); }
        }
        /// <summary>Fresh round: forget the supplier, the customers and the intro state.</summary>
        public static void Reset()
        {
            // Clearing this makes EnsureDeliveries check the game's Supplier again. The master
            // lookup, the other-labs cache, the timers and the dump flag survive a reset.
            _deliveriesOn = false;
            SupplierNpc = null;
            Customers.Clear();
            // -1 means no intro time is scheduled, so Update starts the pacing again.
            _introAt = -1f;
            _introDone = false;
            _game.Clear();
            // -1 can never equal a customer count, so the next LinkLocals rebuilds _game.
            _gameFor = -1;
            Locals.Reset();
            LabMarks.Reset();
        }
        private static void LinkLocals()
        {
            // With no customers, Locals and LabMarks are not called at all, so they keep whatever
            // they last received.
            if (Customers.Count == 0) return;
            if (_gameFor != Customers.Count)                // refresh only when a customer spawns or dies
            {
                // The cache is keyed on the count alone; _game holds only customers that have a
                // live NPC component, so it can be shorter than Customers.
                _gameFor = Customers.Count;
                _game.Clear();
                foreach (LabCustomerNpc c in Customers)
                {
                    NPC n = c?.gameObject != null ? c.gameObject.GetComponent<NPC>() : null;
                    if (n != null) _game.Add(n);
                }
            }
            // Both run every tick with the cached list, even when it was not rebuilt.
            Locals.Keep(_game, LabHost.Def.Title);
            LabMarks.Update(_game);
        }
        /// <summary>Once a second, keep the supplier's movement collider enabled exactly while the supplier is visible.</summary>
        private static void KeepSupplierTidy()
        {
            // Uses unscaled time, so the once-a-second check keeps running while game time is
            // paused or slowed.
            if (Time.unscaledTime < _nextTidy) return;
            _nextTidy = Time.unscaledTime + 1f;
            try
            {
                NPC np = SupplierNpc?.gameObject != null ? SupplierNpc.gameObject.GetComponent<NPC>() : null;
                UnityEngine.CapsuleCollider cap = Schedule2.NpcCompat.Cap(np?.Movement);
                // Writes only on a mismatch, so the collider is turned on while the NPC is visible
                // and off while it is hidden. Any failure is swallowed and retried next second.
                if (cap != null && cap.enabled != np.isVisible) cap.enabled = np.isVisible;
            }
            catch { }
        }
        /// <summary>True when another Lanrizo (its supplier stocks items this supplier doesn't) is in the game. Cached for 30 seconds.</summary>
        internal static bool OthersRunning()
        {
            // _others starts at -1, which forces the first evaluation; after that the result is
            // reused for 30 seconds.
            if (_others < 0 || Time.unscaledTime - _othersAt > 30f)
            {
                _othersAt = Time.unscaledTime;
                // When this lab isn't the master, AllLabItems returns only its own ids, so the
                // counts match and this yields 0. Only a master can report others. For example, 12
                // ids in total against 5 of its own gives 1. A failure counts as no others.
                try { _others = AllLabItems().Count > new List<string>(SupplierItems()).Count ? 1 : 0; }
                catch { _others = 0; }
            }
            return _others == 1;
        }
        /// <summary>Every 3 seconds: when the LSD Lab supplies every lab, this lab's supplier leaves your contacts; the items are locked behind this lab's rank when retired, or when this master supplier serves other labs too.</summary>
        private static void OneStop()
        {
            // Throttled to once every 3 seconds and skipped until the lab definition exists.
            if (Time.unscaledTime < _nextOneStop || LabHost.Def == null) return;
            _nextOneStop = Time.unscaledTime + 3f;
            bool master = IsMasterSupplier();
            // IsMasterSupplier returns false for a loaded non-LSD lab only when _masterRunning is
            // 1, so in practice retire equals !master.
            bool retire = !master && _masterRunning == 1;
            if (retire)
            {
                try
                {
                    NPC np = SupplierNpc?.gameObject != null ? SupplierNpc.gameObject.GetComponent<NPC>() : null;
                    if (np != null)
                    {
                        // The log line appears only when the contact actually changes state; the
                        // hidden conversation entry is re-applied on each pass if it shows again.
                        if (np.RelationData != null && np.RelationData.Unlocked)
                        {
                            np.RelationData.Unlocked = false;
                            Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " is out of your contacts; Juniper Vale supplies every lab.");
                        }
                        Il2CppScheduleOne.Messaging.MSGConversation c = np.MSGConversation;
                        if (c != null && c.EntryVisible) c.SetEntryVisibility(false);
                    }
                }
                catch { }
            }
            // LockItems runs every 3 seconds in either case, but it writes to the definitions only
            // when they differ from the wanted rank.
            if (retire || (master && OthersRunning())) LockItems();
        }
        private static void LockItems()
        {
            int rank, tier;
            // Without a rank for this lab's title nothing is locked. The rank and tier ints are
            // cast to ERank and a tier to build the FullRank every item must require.
            if (!Gate.RankOf(LabHost.Def.Title, out rank, out tier)) return;
            var want = new FullRank((ERank)rank, tier);
            foreach (string id in SupplierItems())
            {
                StorableItemDefinition it = null;
                // An id the registry doesn't know, or a lookup that throws, is skipped rather than
                // stopping the loop.
                try { it = Il2CppScheduleOne.Registry.GetItem<StorableItemDefinition>(id); }
                catch { }
                if (it == null) continue;
                // Both the flag and the rank are rewritten together whenever either one is off.
                if (!it.RequiresLevelToPurchase || it.RequiredRank != want)
                {
                    it.RequiresLevelToPurchase = true;
                    it.RequiredRank = want;
                }
            }
        }
        public static void Update()
        {
            // OneStop runs first so a retired supplier is hidden before anything else this tick;
            // its exceptions are swallowed here.
            try { OneStop(); }
            catch { }
            KeepSupplierTidy();
            LinkLocals();
            // Past this point only the master supplier acts, and only until _introDone is set, on
            // a 2-second pace stored in _next.
            if (!IsMasterSupplier() || _introDone || Time.unscaledTime < _next) return;
            if (LabHost.Def != null)                                   // wait until the lab is open
            {
                // A master serving other labs starts as soon as any lab is open; otherwise it
                // waits for its own lab, checking every 5 seconds.
                bool open = OthersRunning() ? Gate.AnyLabOpen() : Gate.LabOpen(LabHost.Def.Title);
                if (!open) { _next = Time.unscaledTime + 5f; return; }
            }
            _next = Time.unscaledTime + 2f;
            LabSupplierNpc npc = SupplierNpc;
            if (npc == null) return;
            // On a co-op guest the supplier is only unlocked; the intro, stash and deliveries
            // steps below run on the host only.
            if (!FortifyApi.IsHost)                                      // co-op guest: just make them selectable
            {
                try
                {
                    // The unlock happens on one tick, and the following tick sees IsUnlocked and
                    // ends the flow. A failure also ends it so it isn't retried every 2 seconds.
                    if (!npc.Relationship.IsUnlocked)
                    {
                        npc.Supplier.Unlock();               // text + selectable
                        Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " is in your contacts.");
                    }
                    else _introDone = true;
                }
                catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": adding the supplier for a co-op guest (" + e.Message + ")."); _introDone = true; }
                return;
            }
            try
            {
                LabDef def = LabHost.Def;
                // A fresh unlock sets the intro 6 seconds out and returns; the following ticks
                // continue from the unlocked branch.
                if (!npc.Relationship.IsUnlocked)
                {
                    npc.Supplier.Unlock();                           // text + phone entry
                    if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;               // intro a beat later
                    return;                                                             // pacing starts next tick
                }
                // Runs on every host pass until the intro flow finishes, so a delivery toggle that
                // failed gets retried.
                EnsureDeliveries(npc);
                // Covers a supplier that was already unlocked when this round began: the 6-second
                // delay starts here instead.
                if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                if (Time.unscaledTime < _introAt) return;
                // The persisted "Intro" value keeps the intro from being sent again in later
                // sessions.
                if (FortifyApi.GetData("Intro") != "1")
                {
                    // The text sent is the one-stop intro when AllLabItems finds more ids than
                    // this lab's own (a master serving other labs), and the lab's own intro
                    // otherwise.
                    npc.SendTextMessage((AllLabItems().Count > new List<string>(SupplierItems()).Count ? OneStopIntro(def) : def.SupplierIntro), null, 1f, true);
                    FortifyApi.SetData("Intro", "1");
                    Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + " texted you.");
                    _introAt = Time.unscaledTime + 4f;          // stash line after the intro
                    return;
                }
                // "Stash" holds the drop name last revealed. The legacy value "1" is read as
                // OldStashDrop, or StashDrop when that is null. A new reveal is sent only when the
                // saved name differs from the current drop, ignoring case.
                string told = FortifyApi.GetData("Stash");
                if (told == "1") told = def.OldStashDrop ?? def.StashDrop;
                if (!string.Equals(told, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
                {
                    string where = StashWhere();
                    // Worked example: if the intro goes out at t=100, _introAt is 104, so a
                    // missing drop description is waited on until t=144 before giving up.
                    if (where == null && Time.unscaledTime - _introAt < 40f) return;     // drop system can be a few ticks late
                    // After the wait, a missing location or an empty StashText gives only a
                    // warning, and the value is still saved below, so no retry follows.
                    if (where != null && !string.IsNullOrEmpty(def.StashText))
                    {
                        npc.SendTextMessage(def.StashText.Replace("{where}", where), null, 1f, true);
                        Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + "'s stash is " + where + ".");
                    }
                    else Kit.Log?.Warning(def.Title + ": " + def.Supplier.First + "'s stash isn't at a dead drop.");
                    // With no current drop name, "1" is stored; it then resolves through the def
                    // fields above on later runs.
                    FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");               // one reveal, ever
                }
                _introDone = true;
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": the supplier (" + e.Message + ")."); _introDone = true; }
        }
        /// <summary>Turn on the supplier's van deliveries (the Deliveries app) once; retries until they are on.</summary>
        private static void EnsureDeliveries(LabSupplierNpc npc)
        {
            // The flag becomes true only once the game's Supplier reports deliveries enabled. A
            // missing component returns without setting it, so the call is retried from Update.
            if (_deliveriesOn) return;
            try
            {
                Supplier sup = npc?.gameObject != null ? npc.gameObject.GetComponent<Supplier>() : null;
                if (sup == null) return;
                if (!sup.DeliveriesEnabled) { sup.EnableDeliveries(null); Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " delivers by van (Deliveries app)."); }
                _deliveriesOn = sup.DeliveriesEnabled;
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": turning on van deliveries (" + e.Message + ")."); _deliveriesOn = true; }
        }
        /// <summary>Every supplier item of every loaded Lanrizo (rebuilt each call: the host can enable another lab between ticks); only our own kit when this isn't the master supplier.</summary>
        internal static List<string> AllLabItems()
        {
            var items = new List<string>();
            // Ids are deduplicated without regard to case, so "Kit" and "kit" from two labs count
            // once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!IsMasterSupplier())                       // not the master supplier: just our own kit
            {
                foreach (string own in SupplierItems()) if (seen.Add(own)) items.Add(own);
                return items;
            }
            try
            {
                // Scans only assemblies whose names carry the shared prefix, and looks for a
                // static SupplierItems on any class named LabNpcs in a DordeTia namespace. That
                // also matches this class, so own ids usually arrive here first.
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var nm = a.GetName().Name;
                    if (nm == null || !nm.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                    Type[] types;
                    // On a partial load the types that did load are still used; the null entries
                    // are skipped below.
                    try { types = a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException rtle) { types = rtle.Types; }
                    foreach (Type t in types)
                    {
                        if (t == null || t.Name != "LabNpcs" || t.Namespace == null) continue;
                        if (!(t.Namespace == "DordeTia" || t.Namespace.EndsWith(".DordeTia", StringComparison.Ordinal))) continue;
                        try
                        {
                            var m = t.GetMethod("SupplierItems", BindingFlags.Public | BindingFlags.Static);
                            if (!(m?.Invoke(null, null) is System.Collections.Generic.IEnumerable<string> ids)) continue;
                            foreach (string id in ids) if (id != null && seen.Add(id)) items.Add(id);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // This line adds own ids even when reflection found nothing or threw, so the result
            // always contains this lab's kit.
            foreach (string own in SupplierItems()) if (seen.Add(own)) items.Add(own);     // our own ids always count
            return items;
        }
        /// <summary>The LSD Lab's supplier is always the master; any other lab's supplier is too until an LSD Lab with its Def set is found among the loaded assemblies.</summary>
        internal static bool IsMasterSupplier()
        {
            // With no lab definition there is no supplier at all, so the answer is false.
            if (LabHost.Def == null) return false;
            if (LabHost.Def.Title == "LSD Lab") return true;
            // While unknown, every call rescans the loaded assemblies. Once settled at 0 or 1 the
            // answer is never rechecked, and Reset keeps it.
            if (_masterRunning < 0)
            {
                try
                {
                    foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var nm = a.GetName().Name;
                        if (nm == null || !nm.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                        // The namespaced LabHost is looked for in any prefixed assembly; the bare
                        // DordeTia.LabHost is accepted only from the assembly with the LSD Lab's
                        // exact name.
                        Type host = a.GetType("DP_LsdLab.DordeTia.LabHost", false) ?? (nm == "EldeLio.LsdLab" ? a.GetType("DordeTia.LabHost", false) : null);
                        if (host == null) continue;    // an older LSD build (bare DordeTia.LabHost) counts too
                        // A non-null static Def shows that lab has actually loaded its definition;
                        // a found type whose Def is still null doesn't count yet.
                        if (host.GetField("Def", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) != null) { _masterRunning = 1; break; }
                    }
                }
                catch { }
                // After 60 seconds of unscaled time with no match, the answer settles as absent
                // and scanning stops.
                if (_masterRunning < 0 && Time.unscaledTime > 60f) _masterRunning = 0;   // everything loads within seconds
            }
            return _masterRunning != 1;        // default to master until LSD Lab proves otherwise
        }
        private static string OneStopIntro(LabDef def)
        {
            return "Hey, it's " + def.Supplier.First + ". I supply every lab in town now: stations and supplies for all of them. Open the Deliveries app, order whatever you need in bulk and my van brings it to your loading bay. No loading bay? Text me an order and I'll leave it at a drop.";
        }
        /// <summary>
        /// Returns the stash location text trimmed and without trailing periods, for example " by
        /// the bridge. " becomes "by the bridge". Null means no supplier, no stash, blank text or
        /// the placeholder text, and callers treat null as not ready or not a drop.
        /// </summary>
        internal static string StashWhere()
        {
            try
            {
                Supplier sup = SupplierNpc?.gameObject != null ? SupplierNpc.gameObject.GetComponent<Supplier>() : null;
                SupplierStash stash = sup != null ? sup.Stash : null;
                string spot = stash != null ? stash.locationDescription : null;
                if (System.String.IsNullOrWhiteSpace(spot) || spot.Contains("starting location")) return null;   // the drops system isn't up yet
                return spot.Trim().TrimEnd('.');
            }
            catch { return null; }
        }
        /// <summary>Dev: unlock the nearest customer and have them offer you a deal.</summary>
        public static void DevCustomer()
        {
            try
            {
                // Nearest is found by squared distance. With no local player every distance is 0,
                // so the first customer with a live object wins.
                Player me = Player.Local;
                LabCustomerNpc best = null;
                float bd = float.MaxValue;
                foreach (LabCustomerNpc c in Customers)
                {
                    if (c?.gameObject == null) continue;
                    float d = me != null ? (c.gameObject.transform.position - me.transform.position).sqrMagnitude : 0f;
                    if (d < bd) { bd = d; best = c; }
                }
                if (best == null) { Kit.Log?.Msg("Dev: no " + LabHost.Def.Title + " customers (" + Customers.Count + ")."); return; }
                // A locked customer is unlocked as a recommendation before being asked for a deal.
                if (!best.Relationship.IsUnlocked) best.Relationship.Unlock(S1API.Entities.NPCRelationship.UnlockType.Recommendation, true);
                bool asked = best.Customer.ForceDealOffer();
                Vector3 at = best.gameObject.transform.position;
                string offer = "";
                // Falls back to an empty product list when the customer has no offered contract or
                // the lookup throws.
                try { offer = best.gameObject.GetComponent<Customer>()?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; }
                catch { }
                Kit.Log?.Msg("Dev: " + best.FirstName + " " + best.LastName + " at " + at + ", deal offered " + asked + ": " + offer
                    + ". Spots: " + string.Join(" ", Spots(LabHost.Def.Region, 0)));
                FortifyApi.Notify(LabHost.Def.Title, best.FirstName + " wants a deal (test).");
            }
            catch (Exception e) { Kit.Log?.Warning("Dev customer: " + e.Message); }
        }
        /// <summary>
        /// Read by LinkLocals and DevCustomer; Reset empties it.
        /// </summary>
        internal static readonly List<LabCustomerNpc> Customers = new List<LabCustomerNpc>();
        /// <summary>This lab's supplier NPC; null until it spawns.</summary>
        internal static LabSupplierNpc SupplierNpc;
        /// <summary>
        /// The earliest unscaled time the intro step in Update may run again.
        /// </summary>
        private static float _next;
        /// <summary>
        /// -1 means unscheduled; otherwise it holds the time the next intro or stash step may fire.
        /// </summary>
        private static float _introAt = -1f;
        private static bool _introDone;
        private static float _nextTidy;
        private static bool _deliveriesOn;
        private static float _nextOneStop;
        /// <summary>
        /// Game NPCs for the current customers, rebuilt by LinkLocals when the customer count
        /// changes from _gameFor.
        /// </summary>
        private static readonly List<NPC> _game = new List<NPC>();
        private static int _gameFor = -1;
        private static int _masterRunning = -1;                   // -1 unknown, 0 LSD Lab not present, 1 running
        private static int _others = -1;                          // other labs present (-1 unknown), refreshed every 30s
        /// <summary>
        /// Time of the last OthersRunning evaluation.
        /// </summary>
        private static float _othersAt = -100f;
    }
}
