/*
 * Manages one lab's supplier and customer NPCs: it gives customers delivery spots, dresses NPC
 * avatars, and drives the supplier's one-time introduction from a per-frame Update. Update first
 * keeps the supplier's collider in step and passes the customers' game NPCs to Locals and
 * LabMarks. Only a master supplier goes on to unlock himself, turn on van deliveries, and send the
 * intro and stash texts. Progress is kept in static fields here and in saved "Intro" and "Stash"
 * values, and Reset must clear the state between sessions. IsMasterSupplier and AllLabItems use
 * reflection to find other lab assemblies whose names start with "EldeLio.".
 */
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using S1API.Entities;
using S1API.DeadDrops;
using S1API.Map;
using S1API.Messaging;
using S1API.Shops;
using DP_AngelDustLab.ZenroLix;

namespace DP_AngelDustLab.DordeTia
{
    /// <summary>
    /// The supplier, customers and delivery spots of this lab.
    /// LabHost.Def decides which lab this is. Spots are cached per region.
    /// </summary>
    internal static class LabNpcs
    {
        /// <summary>
        /// Supplier whose intro Update drives; Update does nothing further while this is null, and
        /// Reset clears it.
        /// </summary>
        internal static LabSupplierNpc SupplierNpc;
        /// <summary>
        /// Customers of this lab; LinkLocals and DevCustomer read this list, and null entries or
        /// entries without a gameObject are skipped.
        /// </summary>
        internal static readonly System.Collections.Generic.List<LabCustomerNpc> Customers = new System.Collections.Generic.List<LabCustomerNpc>();
        /// <summary>
        /// _next is the unscaled time before which Update skips its intro work. _introAt is -1
        /// until the supplier is first seen unlocked, and after that it is the time the next intro
        /// step may run.
        /// </summary>
        private static float _next, _introAt = -1f;
        /// <summary>
        /// _introDone ends the intro for the session; _dumped makes DevDump run only once, and
        /// Reset does not clear it.
        /// </summary>
        private static bool _introDone, _dumped;
        // ------- customers -------

        private static readonly System.Collections.Generic.Dictionary<Region, System.Collections.Generic.List<Vector3>> SpotCache = new System.Collections.Generic.Dictionary<Region, System.Collections.Generic.List<Vector3>>();

        /// <summary>
        /// Fallback customer stand points for each region, used by Spots only when the map yields
        /// no delivery locations for that region.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Region, Vector3[]> Known = new System.Collections.Generic.Dictionary<Region, Vector3[]>
        {
            { Region.Northtown, new[] { V(-79.2f, -3.9f, 131.8f), V(-47.3f, -5f, 164.3f), V(-25.6f, -4f, 158.6f), V(-22.5f, -3.9f, 145.9f), V(-3.5f, -4.01f, 118.9f), V(-30.8f, 0f, 112.7f), V(-55.8f, 0.1f, 104.3f), V(-35.2f, 0f, 84.7f), V(-45.1f, 0.1f, 74.2f) } },
            { Region.Westville, new[] { V(-75.2f, -2.5f, 40.5f), V(-136.8f, -5.3f, 19.9f), V(-136.8f, -3.9f, 41.5f), V(-110.4f, -4f, 54.9f), V(-62.2f, -2.5f, 41.9f), V(-143.4f, -3.9f, 114.3f), V(-142.2f, -3.3f, 106.2f), V(-177.3f, -3.8f, 92f), V(-85.1f, -5.4f, 66.7f) } },
            { Region.Downtown, new[] { V(-10.1f, 0f, 88.5f), V(8.1f, 0.1f, 93f), V(46.7f, 0f, 101.5f), V(46f, 0.09f, 67.2f), V(-11.7f, 0.06f, 34.6f), V(0.9f, 0f, -5.3f), V(-32.7f, -2.4f, 16.8f) } },
            { Region.Docks, new[] { V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f), V(-54.6f, -2.4f, -85.2f), V(-10.4f, 0f, -115.6f), V(-11.3f, -4.46f, -2.3f) } },
            { Region.Suburbia, new[] { V(83.4f, 4f, -122.3f), V(80.3f, 0f, -21f), V(111.1f, 4f, -112.5f), V(19.6f, 0f, -83.4f), V(47.4f, 0f, -4.9f), V(75.7f, 4f, -77.9f), V(39.8f, 0f, -42.2f) } },
            { Region.Uptown, new[] { V(80f, 0f, 36.6f), V(123.7f, 0.1f, 22.8f), V(108.4f, 0f, 69.5f), V(71.7f, 0.09f, 24.6f), V(81.2f, 0.09f, 67f), V(136.1f, 0f, 31.1f) } },
        };
        // The game NPCs behind our customers, rebuilt when the customer
        // count changes.
        private static readonly System.Collections.Generic.List<Il2CppScheduleOne.NPCs.NPC> _game = new System.Collections.Generic.List<Il2CppScheduleOne.NPCs.NPC>();
        /// <summary>
        /// Customer count that _game was last built for; -1 means it has never been built, so the
        /// first LinkLocals call builds it.
        /// </summary>
        private static int _gameFor = -1;

        /// <summary>
        /// Every item this lab's supplier carries.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> SupplierItems()
        {
            // Requires LabHost.Def to be set. Yields station ids, then item ids, then the pack id
            // if there is one, with no deduplication. Other lab assemblies call this method by
            // reflection through AllLabItems, so its name, signature and public static access must
            // stay the same.
            var d = LabHost.Def;
            foreach (var st in d.Stations) yield return st.Id;
            foreach (var it in d.Items) yield return it.Id;
            if (d.Pack != null) yield return d.Pack.Id;
        }


        /// <summary>
        /// Tri-state cache for IsMasterSupplier: -1 means not yet known, 1 means the LSD lab is
        /// loaded, and 0 means the check gave up. Reset does not clear it.
        /// </summary>
        private static int _masterRunning = -1;

        /// <summary>
        /// Copies a PersonSpec onto an avatar builder. Both eyelids take the skin colour so they
        /// blend with the face.
        /// </summary>
        public static void Dress(S1API.Entities.NPCPrefabBuilder.AvatarDefaultsBuilder av, PersonSpec p)
        {
            av.Gender = p.Gender;
            av.Height = p.Height;
            av.Weight = p.Weight;
            av.SkinColor = p.Skin;
            av.LeftEyeLidColor = p.Skin;
            av.RightEyeLidColor = p.Skin;
            av.EyeBallTint = Color.white;
            av.PupilDilation = 0.7f;
            // A Gender above 0.5 gets smaller, thinner eyebrows, for example 0.85 scale and 0.6
            // thickness instead of 1 and 0.9.
            av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1f;
            av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
            // A null hair path becomes an empty string rather than passing null to the builder.
            av.HairPath = p.Hair ?? "";
            av.HairColor = p.HairCol;
            av.WithFaceLayer(p.Face, Color.black);
            av.WithBodyLayer(p.Top, p.TopCol);
            av.WithBodyLayer(p.Bottom, p.BottomCol);
            // Face, top, bottom and shoes are always added, while head, chest and neck accessories
            // are added only when set.
            av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
            if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
            if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
            if (p.Neck != null) av.WithAccessoryLayer(p.Neck, p.NeckCol);
        }

        // Generic sugar for placement.
        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

        // Three delivery spots in a region for a customer slot. The region's
        // spots are collected once and cached; known spots fill in if the map has none.
        public static Vector3[] Spots(Region region, int index)
        {
            // Each region's list is built on first request and then reused, so the map is searched
            // at most once per region while a non-empty list is cached.
            if (!SpotCache.TryGetValue(region, out var list) || list.Count == 0)
            {
                list = new System.Collections.Generic.List<Vector3>();
                try
                {
                    // Searches the scene for the game's Map and reads each delivery location's
                    // customer stand point. A missing map or region data just leaves the list
                    // empty.
                    var map = Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
                    var d = map?.GetRegionData(region);
                    var locs = d?.RegionDeliveryLocations;
                    for (int i = 0; locs != null && i < locs.Length; i++)
                    {
                        var loc = locs[i];
                        if (loc != null && loc.CustomerStandPoint != null) list.Add(loc.CustomerStandPoint.position);
                    }
                }
                catch (System.Exception ex) { Kit.Log?.Warning(LabHost.Def.Title + $": finding spots in {region} ({ex.Message})."); }
                // Known spots are used only when the map gave none for this region.
                if (list.Count == 0 && Known.TryGetValue(region, out var k)) list.AddRange(k);
                // Last resort when both the map and Known have nothing for the region: four fixed
                // points, with a warning naming Northtown.
                if (list.Count == 0)
                {
                    list.Add(new Vector3(-53.6f, 1.065f, 67.8f));
                    list.Add(new Vector3(-28.06f, 1.065f, 62.07f));
                    list.Add(new Vector3(-42f, 1.065f, 65f));
                    list.Add(new Vector3(-60f, 1.065f, 62f));
                    Kit.Log?.Warning(LabHost.Def.Title + $": no spots found in {region}; using Northtown.");
                }
                else if (DP_AngelDustLab.ElleFen.FortifyApi.DevKeys)
                {
                    Kit.Log?.Msg(LabHost.Def.Title + $": {list.Count} spots in {region}.");
                }
                // The cached list is never empty, because one of the fallbacks always adds spots,
                // so the modulo below cannot divide by zero.
                SpotCache[region] = list;
            }
            // Slot index picks three spots starting at twice the index, wrapping around the list.
            // For example, with 9 spots and index 1, c is 2 and the spots are 2, 3 and 5. With
            // index 5, c is 10 and the spots are 1, 2 and 4.
            int n = list.Count;
            int c = index * 2;
            return new[] { list[c % n], list[(c + 1) % n], list[(c + 3) % n] };
        }

        // ------- dev -------

        // Has the customer nearest the player offer a deal, and logs where
        // the spots are.
        public static void DevCustomer()
        {
            // Dev helper: any failure is logged as a warning instead of being thrown.
            try
            {
                var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
                LabCustomerNpc pick = null;
                float best = float.MaxValue;
                foreach (var c in Customers)
                {
                    if (c?.gameObject == null) continue;
                    // Compares squared distances to avoid a square root. With no local player
                    // every distance is 0, so the first customer with a gameObject is chosen.
                    float d = player != null
                        ? (c.gameObject.transform.position - player.transform.position).sqrMagnitude
                        : 0f;
                    if (d < best) { best = d; pick = c; }
                }
                if (pick == null) { Kit.Log?.Msg($"Dev: no {LabHost.Def.Title} customers ({Customers.Count})."); return; }
                // The relationship is unlocked first so that ForceDealOffer has an unlocked
                // customer to work with.
                if (!pick.Relationship.IsUnlocked)
                    pick.Relationship.Unlock(S1API.Entities.NPCRelationship.UnlockType.DirectApproach, true);
                bool offered = pick.Customer.ForceDealOffer();
                var pos = pick.gameObject.transform.position;
                string about = "";
                // The offered products are read from the game's Customer component only for the
                // log line; any failure leaves the text empty.
                try { about = pick.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>()?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; } catch { }
                // Also logs the lab region's slot 0 spots, which fills the spot cache for that
                // region if it is still empty.
                Kit.Log?.Msg($"Dev: {pick.FirstName} {pick.LastName} at {pos}, deal offered {offered}: {about}. Spots: {string.Join(" ", Spots(LabHost.Def.Region, 0))}");
                DP_AngelDustLab.ElleFen.FortifyApi.Notify(LabHost.Def.Title, pick.FirstName + " wants a deal (test).");
            }
            catch (System.Exception e) { Kit.Log?.Warning("Dev customer: " + e.Message); }
        }
        /// <summary>
        /// Dev dump of every region's delivery stand points, the supplier's shop and order limit,
        /// and all dead drops.
        /// </summary>
        public static void DevDump()
        {
            // Runs only when DevKeys is on, and only once.
            if (_dumped || !DP_AngelDustLab.ElleFen.FortifyApi.DevKeys) return; // once
            try
            {
                var map = Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
                // _dumped is set only after a Map is found, so calls made before the map loads
                // return early and try again later.
                if (map == null) return;
                _dumped = true;

                foreach (Il2CppScheduleOne.Map.EMapRegion e in System.Enum.GetValues(typeof(Il2CppScheduleOne.Map.EMapRegion)))
                {
                    var d = map.GetRegionData(e);
                    var locs = d?.RegionDeliveryLocations;
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    for (int i = 0; locs != null && i < locs.Length; i++)
                    {
                        var p = locs[i]?.CustomerStandPoint?.position;
                        // Each point is written as float literals, such as (-79.2f,-3.90f,131.8f),
                        // the same form as the Known table.
                        if (p.HasValue) sb.Append($" ({p.Value.x:0.0}f,{p.Value.y:0.00}f,{p.Value.z:0.0}f)");
                    }
                    Kit.Log?.Msg($"Spots {e}:{sb}");
                }
                
                var npc = SupplierNpc;

                if (npc != null)
                {
                    var shop = npc.Supplier.Shop;

                    string limit = "?";

                    try
                    {
                        // The dead drop limit comes from the game's Supplier component; "?" stays
                        // in the log if it is missing or throws.
                        var real = npc.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>();

                        if (real != null) limit = "$" + real.GetDeadDropLimit().ToString("N0");
                    }
                    catch { }

                    Kit.Log?.Msg($"Supplier {npc.FirstName}: {npc.Supplier.Status}, order limit now {limit}, shop '{shop?.Name}' sells {string.Join(", ", (shop?.GetItemIds()) ?? new string[0])}. Stash: {StashWhere() ?? "(not a dead drop)"}.");
                }
                foreach (var drop in DeadDropManager.All)
                    Kit.Log?.Msg($"Drop {drop.Name} [{drop.Region}] ({drop.Position.x:0},{drop.Position.y:0},{drop.Position.z:0}) '{drop.Description}' {drop.GUID}");
            }
            catch (System.Exception e) { _dumped = true; Kit.Log?.Warning("Spots dump: " + e.Message); }
        }

        // ------- supplier -------

        public static void Reset()
        {
            // Clears per-session state so a new session starts its intro, delivery and NPC linking
            // from scratch. SpotCache, _masterRunning, _dumped and _next are kept.
            _deliveriesOn = false;
            SupplierNpc = null;
            Customers.Clear();
            _introAt = -1f; _introDone = false;
            _game.Clear(); _gameFor = -1;
            DP_AngelDustLab.ZenroLix.Locals.Reset();
            DordeTia.LabMarks.Reset();
        }

        // Hands our customers' game NPCs to the locals and the markers.
        private static void LinkLocals()
        {
            // The game NPC list is rebuilt only when the customer count changes; a same-size
            // change of members reuses the old list.
            if (Customers.Count == 0) return;
            if (_gameFor != Customers.Count)
            {
                _gameFor = Customers.Count;
                _game.Clear();
                foreach (var c in Customers)
                {
                    // Customers without a gameObject or NPC component are left out, so _game can
                    // be shorter than Customers.
                    var n = c?.gameObject != null ? c.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
                    if (n != null) _game.Add(n);
                }
            }
            // Locals and LabMarks get the list every call, even when it was not rebuilt.
            DP_AngelDustLab.ZenroLix.Locals.Keep(_game, LabHost.Def.Title);
            DordeTia.LabMarks.Update(_game);
        }


        // Keeps the supplier's collider in step with his visibility, once a second.
        private static float _nextTidy;
        /// <summary>
        /// Throttled by unscaled time, so it runs at most once a second even when the game is
        /// paused or slowed.
        /// </summary>
        private static void KeepSupplierTidy()
        {
            if (Time.unscaledTime < _nextTidy) return;
            _nextTidy = Time.unscaledTime + 1f;
            try
            {
                var g = SupplierNpc?.gameObject;
                var npc = g != null ? g.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
                // The component NpcCompat.Cap returns for the supplier's movement is switched on
                // only while the supplier is visible. Errors are ignored and retried on the next
                // run.
                var cap = Schedule2.NpcCompat.Cap(npc?.Movement);
                if (cap != null && cap.enabled != npc.isVisible) cap.enabled = npc.isVisible;
            }
            catch { }
        }

        /// <summary>
        /// Runs every frame. The collider and local linking always run, but the intro steps run
        /// only for the master, only until _introDone is set, and only once _next has passed.
        /// </summary>
        public static void Update()
        {
            KeepSupplierTidy();
            LinkLocals();
            if (!IsMasterSupplier()) return;   // only the master supplier introduces himself
            if (_introDone || Time.unscaledTime < _next) return;
            // Waits until this lab is open.
            if (LabHost.Def != null && !Schedule2.Game.Gate.LabOpen(LabHost.Def.Title)) { _next = Time.unscaledTime + 5f; return; }
            _next = Time.unscaledTime + 2f;
            var npc = SupplierNpc;
            if (npc == null) return;

            // Guests never intro: add the supplier for them, the host handles everything else.
            if (!DP_AngelDustLab.ElleFen.FortifyApi.IsHost)
            {
                try
                {
                    if (!npc.Relationship.IsUnlocked)
                    {
                        npc.Supplier.Unlock();
                        Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " is in your contacts.");
                    }
                    else
                    {
                        _introDone = true;
                    }
                }
                catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": adding the supplier for a co-op guest (" + e.Message + ")."); _introDone = true; }
            }
            else try
            {
                // Everything runs off OUR first sighting, not the world clock.
                var def = LabHost.Def;
                // After an unlock, this pass returns. The 6-second intro timer starts on this
                // pass, so a later pass finds him unlocked and goes on.
                if (!npc.Relationship.IsUnlocked)
                {
                    npc.Supplier.Unlock();
                    if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                    return; // unlocks next frame
                }
                // Deliveries are turned on before the intro delay, so the van is available even
                // while the texts wait.
                EnsureDeliveries(npc);
                if (_introAt < 0f) _introAt = Time.unscaledTime + 6f; // first sighting
                if (Time.unscaledTime < _introAt) return;

                // The saved "Intro" flag means the intro text is sent once per save, not once per
                // session.
                if (DP_AngelDustLab.ElleFen.FortifyApi.GetData("Intro") != "1")
                {
                    // The one-stop text when he carries more than this
                    // lab's own items.
                    bool carriesMore = AllLabItems().Count
                        > new System.Collections.Generic.List<string>(SupplierItems()).Count;
                    npc.SendTextMessage(
                        carriesMore ? OneStopIntro(def) : def.SupplierIntro,
                        null, 1.0f, true);
                    DP_AngelDustLab.ElleFen.FortifyApi.SetData("Intro", "1");
                    Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + " texted you.");
                    // The stash text waits at least 4 seconds after the intro, because this pass
                    // returns and _introAt moves forward.
                    _introAt = Time.unscaledTime + 4f;
                    return; // the stash text follows on a later pass
                }

                // Stash: re-tell if the stashed drop changed, so the text names it; an older
                // marker is converted automatically. Waits for his location text, max 40 s, then gives up with a warning.
                string told = DP_AngelDustLab.ElleFen.FortifyApi.GetData("Stash");
                // A saved value of "1" is read as the drop named in the lab definition
                // (OldStashDrop, then StashDrop), so the stash text is not sent again just because
                // the save uses that value.
                if (told == "1") told = def.OldStashDrop ?? def.StashDrop;   // older save
                if (!string.Equals(told, LabHost.StashDrop, System.StringComparison.OrdinalIgnoreCase))
                {
                    var where = StashWhere();
                    // If the stash has no description yet, this waits up to 40 seconds from
                    // _introAt. After that it warns and saves the stash as told, so the text is
                    // not retried.
                    if (where == null && Time.unscaledTime - _introAt < 40f) return; // text not there yet
                    if (where != null && !string.IsNullOrEmpty(def.StashText))
                    {
                        npc.SendTextMessage(def.StashText.Replace("{where}", where), null, 1.0f, true);
                        Kit.Log?.Msg($"{def.Title}: {def.Supplier.First}'s stash is {where}.");
                    }
                    else Kit.Log?.Warning(def.Title + ": " + def.Supplier.First + "'s stash isn't at a dead drop.");
                    // Saves the current stash drop name, or "1" if there is none, so the next
                    // comparison matches and the text is not sent again.
                    DP_AngelDustLab.ElleFen.FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");
                }

                _introDone = true;
            }
            catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": the supplier (" + e.Message + ")."); _introDone = true; }
        }

        // Turns on van deliveries for the supplier, once.
        private static bool _deliveriesOn;
        /// <summary>
        /// _deliveriesOn is copied from the game's state, so if EnableDeliveries does not take
        /// effect the next call tries again. A missing Supplier component also leads to a retry.
        /// </summary>
        private static void EnsureDeliveries(LabSupplierNpc npc)
        {
            if (_deliveriesOn) return;
            try
            {
                var sup = npc?.gameObject != null ? npc.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>() : null;
                if (sup == null) return; // no supplier component yet
                if (!sup.DeliveriesEnabled)
                {
                    sup.EnableDeliveries(null);
                    Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " delivers by van (Deliveries app).");
                }
                _deliveriesOn = sup.DeliveriesEnabled;
            }
            catch (System.Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": turning on van deliveries (" + e.Message + ")."); _deliveriesOn = true; }
        }

        /// <summary>
        /// One supplier per save: the LSD lab's supplier is the master, and
        /// every other lab stands down while that lab is running.
        /// </summary>
        internal static bool IsMasterSupplier()
        {
            // Returns false with no lab definition, and true for the lab titled "LSD Lab".
            if (LabHost.Def == null) return false;
            if (LabHost.Def.Title == "LSD Lab") return true;
            // Other labs scan loaded assemblies whose names start with "EldeLio." for
            // DP_LsdLab.DordeTia.LabHost with a non-null static Def. Finding it sets 1, so this
            // lab returns false and stands down.
            if (_masterRunning < 0)
            {
                // Cached once known: this runs every frame otherwise.
                try
                {
                    foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        string n = asm.GetName().Name;
                        if (n == null || !n.StartsWith("EldeLio.", System.StringComparison.Ordinal)) continue;
                        var t = asm.GetType("DP_LsdLab.DordeTia.LabHost", false);
                        if (t == null) continue;
                        if (t.GetField("Def", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) != null)
                        {
                            _masterRunning = 1; break;
                        }
                    }
                }
                catch { }
                // Until 60 seconds of unscaled time have passed with no match, the value stays -1,
                // the scan repeats on each call, and this lab acts as master. After that it
                // settles at 0.
                if (_masterRunning < 0 && Time.unscaledTime > 60f) _masterRunning = 0; // no master mod: keep my own supplier
            }
            return _masterRunning != 1;
        }

        // Everything the master supplier should carry, across whatever
        // DordeTia mods are installed.
        internal static System.Collections.Generic.List<string> AllLabItems()
        {
            // Ids are compared case-insensitively and kept in first-seen order.
            var list = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Only the master reads siblings' catalogues; a lab that stands
            // down stocks only its own items.
            if (!IsMasterSupplier())
            {
                foreach (var id in SupplierItems()) if (seen.Add(id)) list.Add(id);
                return list;
            }
            try
            {
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    string n = asm.GetName().Name;
                    if (n == null || !n.StartsWith("EldeLio.", System.StringComparison.Ordinal)) continue;
                    System.Type[] types;
                    // Assemblies that only partly load still give their loadable types. The null
                    // entries in the list are skipped below.
                    try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types; }
                    foreach (var t in types)
                    {
                        // Matches any static public SupplierItems on a LabNpcs type in a namespace
                        // named DordeTia or ending in ".DordeTia". This can include this assembly,
                        // and a failing sibling is skipped.
                        if (t == null || t.Name != "LabNpcs" || t.Namespace == null) continue;
                        // Any DordeTia namespace, bare or nested.
                        if (t.Namespace != "DordeTia" && !t.Namespace.EndsWith(".DordeTia", System.StringComparison.Ordinal)) continue;
                        try
                        {
                            var m = t.GetMethod("SupplierItems", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            if (!(m?.Invoke(null, null) is System.Collections.Generic.IEnumerable<string> ids)) continue;
                            foreach (var id in ids)
                                if (id != null && seen.Add(id)) list.Add(id);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Own items are added last, so they are present even if reflection found nothing;
            // duplicates were already dropped by seen.
            foreach (var id in SupplierItems()) if (seen.Add(id)) list.Add(id); // own lab always included
            return list;
        }

        // His intro when he carries more than his own lab needs: point at
        // the Deliveries app, with a drop as the fallback.
        private static string OneStopIntro(LabDef def)
        {
            // Names the supplier from the lab definition; the rest of the text is fixed.
            return "Hey, it's " + def.Supplier.First + ". I supply every lab in town now: stations and supplies for all of them. Open the Deliveries app, order whatever you need in bulk and my van brings it to your loading bay. No loading bay? Text me an order and I'll leave it at a drop.";
        }

        // The stash spot as words for his text ("at the Northtown Dealer's
        // House"). Null if there is no text yet or it is the generic
        // starting-location line.
        internal static string StashWhere()
        {
            try
            {
                var g = SupplierNpc?.gameObject;
                var real = g != null ? g.GetComponent<Il2CppScheduleOne.Economy.Supplier>() : null;
                var st = real != null ? real.Stash : null;
                string d = st != null ? st.locationDescription : null;
                // Returns null for a missing stash or description, a blank description, or one
                // containing "starting location". Update treats null as "not ready yet" and waits
                // for it.
                if (string.IsNullOrWhiteSpace(d) || d.Contains("starting location")) return null;
                // Trailing periods are removed so the phrase fits in the middle of the stash text;
                // for example, "at the docks." becomes "at the docks".
                return d.Trim().TrimEnd('.');
            }
            catch { return null; }
        }
    }
}
