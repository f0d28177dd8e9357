/*
 * Runs a lab's supplier contact and its customer NPCs from a per-frame Update. IsMasterSupplier
 * decides whether this lab's supplier leads by scanning loaded "EldeLio." assemblies through
 * reflection. Only the lead unlocks the supplier, turns on van deliveries and texts the intro and
 * then the stash location, and it stores progress under the FortifyApi keys "Intro" and "Stash".
 * KeepSupplierTidy and LinkLocals run before that gate, so every lab keeps its supplier's collider
 * and its own customers in step. Spots hands out meeting points per region from map delivery stand
 * points, a cache and fallback tables. Reset clears the per-session latches and lists.
 */
using System;
using System.Collections.Generic;
using S1API.Entities;
using S1API.Map;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppSystem.Collections.Generic;
using Il2CppSystem.Linq;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Phone.Delivery;
using S1API.Messaging;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Quests.Progression;
using Il2CppScheduleOne.Persistence;
using UnityEngine.UI;
using S1API.Internal.Utils;
using Il2CppScheduleOne.UI.Phone.ContactsApp;
using EvlaTo.ZenroLix;
using EvlaTo.ElleFen;

namespace EvlaTo.DordeTia
{
    /// <summary>
    /// The lab's supplier contact and its city customers: intro text, stash location, van deliveries and meeting spots.
    /// The lead lab's supplier sells every lab's items.
    /// </summary>
    internal static class LabNpcs
    {
        /// <summary>
        /// Read by Update, StashWhere, KeepSupplierTidy and the dev helpers, which each check it
        /// for null before use; Reset sets it back to null.
        /// </summary>
        internal static LabSupplierNpc SupplierNpc;
        /// <summary>
        /// LinkLocals rebuilds its list of game NPCs whenever this list's Count differs from the
        /// last pass, and DevCustomer searches it for the nearest customer.
        /// </summary>
        internal static readonly System.Collections.Generic.List<LabCustomerNpc> Customers = new System.Collections.Generic.List<LabCustomerNpc>();
        /// <summary>
        /// -1 means no intro step is scheduled yet. Otherwise it holds the unscaled time before
        /// which the next intro step waits, and the 40 s stash wait is measured from it.
        /// </summary>
        private static Single _introAt = -1f;
        /// <summary>Whether this lab's supplier leads: the LSD Lab always, any other lab only while no LSD Lab runs.</summary>
        internal static System.Boolean IsMasterSupplier()
        {
            // With no definition loaded, this lab never leads, so Update stops right after
            // LinkLocals.
            if (LabHost.Def == null) return false;
            if (LabHost.Def.Title == "LSD Lab") return true;   // LSD Lab is the dependency; its supplier leads
            // Is the LSD Lab loaded with a definition? Stop looking after the first minute.
            if (_masterRunning < 0)
            {
                try
                {
                    // Looks in assemblies whose name starts with "EldeLio." for a type
                    // DP_LsdLab.DordeTia.LabHost whose static Def field, public or not, is set.
                    // Only a set Def counts as a running LSD Lab.
                    foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        System.String an = asm.GetName().Name;
                        if (an == null || !an.StartsWith("EldeLio.", System.StringComparison.Ordinal)) continue;
                        System.Type t = asm.GetType("DP_LsdLab.DordeTia.LabHost", false);
                        // Once a match is found the state is 1 and is never scanned again, so this
                        // lab stops leading for the rest of the process.
                        if (t != null) if (t.GetField("Def", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) != null) { _masterRunning = 1; break; }
                    }
                }
                catch { }
                // Keep rescanning through the first minute of play.
                if (_masterRunning < 0 && UnityEngine.Time.unscaledTime > 60f) _masterRunning = 0;
            }
            // Both -1 (still unknown) and 0 (gave up) count as leading. Example: at 30 s with the
            // LSD Lab's Def still null this returns true; if the Def appears at 35 s, every call
            // from then on returns false.
            return _masterRunning != 1;
        }
        /// <summary>
        /// Tri-state: -1 still looking, 1 LSD Lab found with a definition, 0 stopped looking after
        /// 60 s. Reset does not clear it.
        /// </summary>
        static System.Int32 _masterRunning = -1;
        /// <summary>All lab items across every lab (for one contact supplying the lot).</summary>
        internal static System.Collections.Generic.List<System.String> AllLabItems()
        {
            // Keeps the first-seen order. The case-insensitive set drops repeats, so the ids
            // "Flask" and "flask" appear once, under the first spelling.
            System.Collections.Generic.List<System.String> ids = new System.Collections.Generic.List<System.String>();
            System.Collections.Generic.HashSet<System.String> seen = new System.Collections.Generic.HashSet<System.String>(System.StringComparer.OrdinalIgnoreCase);
            if (!IsMasterSupplier())
            {
                // Not the lead: only my own lab's items.
                foreach (System.String own in SupplierItems()) if (seen.Add(own)) ids.Add(own);
                return ids;
            }
            try
            {
                // As lead, this collects from every type named LabNpcs in a namespace that is
                // DordeTia or ends in ".DordeTia" within the "EldeLio." assemblies. That can
                // include this class, and the set then removes the repeats.
                foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    System.String an = asm.GetName().Name;
                    if (an == null || !an.StartsWith("EldeLio.", System.StringComparison.Ordinal)) continue;
                    System.Type[] types;
                    // When some types fail to load, the partial array is used instead. Its null
                    // slots are skipped just below.
                    try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (System.Type t in types)
                    {
                        if (t == null || t.Name != "LabNpcs" || t.Namespace == null) continue;
                        if (t.Namespace != "DordeTia" && !t.Namespace.EndsWith(".DordeTia", System.StringComparison.Ordinal)) continue;
                        try
                        {
                            System.Reflection.MethodInfo mi = t.GetMethod("SupplierItems", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            // Types without a public static SupplierItems, or whose result isn't a
                            // sequence of strings, are skipped. The per-type catch keeps one
                            // broken lab from stopping the scan of the others.
                            if (!(mi?.Invoke(null, null) is System.Collections.Generic.IEnumerable<System.String> items)) continue;
                            foreach (System.String id in items) if (id != null && seen.Add(id)) ids.Add(id);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Always carry my own lab's ingredients, even if another mod could not be scanned.
            foreach (System.String own in SupplierItems()) if (seen.Add(own)) ids.Add(own);
            return ids;
        }
        /// <summary>
        /// Latch that ends all intro work in Update until Reset. It is set after success and also
        /// after any failure.
        /// </summary>
        private static System.Boolean _introDone;
        /// <summary>
        /// One list of stand points per region, built on the first Spots call. It is rebuilt only
        /// when missing or empty, and the fallbacks below keep it non-empty. Reset does not clear
        /// it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<S1API.Map.Region, System.Collections.Generic.List<UnityEngine.Vector3>> SpotCache = new System.Collections.Generic.Dictionary<S1API.Map.Region, System.Collections.Generic.List<UnityEngine.Vector3>>();
        /// <summary>Every potential spot in a region = the region's own delivery stand points (DeliveryLocation.CustomerStandPoint);
        /// an NPC with index i takes spots 2i, 2i+1 and 2i+3.</summary>
        public static global::UnityEngine.Vector3[] Spots(global::S1API.Map.Region region, System.Int32 index)
        {
            if (!SpotCache.TryGetValue(region, out var list) || list.Count == 0)
            {
                list = new System.Collections.Generic.List<global::UnityEngine.Vector3>();
                try
                {
                    // The map is looked up only on a cache miss. A missing map or region leaves
                    // the list empty and falls through to the fallbacks.
                    Il2CppScheduleOne.Map.Map map = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
                    var own = map?.GetRegionData(region);
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Economy.DeliveryLocation> locs = own?.RegionDeliveryLocations;
                    for (System.Int32 i = 0; locs != null && i < locs.Length; i++)
                    {
                        Il2CppScheduleOne.Economy.DeliveryLocation loc = locs[i];
                        if (loc != null && loc.CustomerStandPoint != null) list.Add(loc.CustomerStandPoint.position);
                    }
                }
                catch (System.Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: finding spots in {region} ({e.Message})."); }
                // Fallback order: the map's own points, then the Known table for the region, then
                // the fixed Northtown points below.
                if (list.Count == 0 && Known.TryGetValue(region, out var fallback)) list.AddRange(fallback);
                if (list.Count == 0)
                {
                    // Nothing found for the region: fall back to a few points in Northtown.
                    list.Add(new UnityEngine.Vector3(-53.6f, 1.065f, 67.8f));
                    list.Add(new UnityEngine.Vector3(-28.06f, 1.065f, 62.07f));
                    list.Add(new UnityEngine.Vector3(-42f, 1.065f, 65f));
                    list.Add(new UnityEngine.Vector3(-60f, 1.065f, 62f));
                    Kit.Log?.Warning($"{LabHost.Def.Title}: no spots found in {region}; using Northtown.");
                }
                else if (FortifyApi.DevKeys) Kit.Log?.Msg($"{LabHost.Def.Title}: {list.Count} spots in {region}.");
                SpotCache[region] = list;
            }
            // n is never 0 here, because the fallbacks always add points. The index must be zero
            // or more. Example: with 9 spots, index 2 gives i3 = 4 and spots 4, 5, 7; index 5
            // gives i3 = 10 and spots 1, 2, 4 after wrapping. Different indices can therefore
            // share spots.
            System.Int32 n = list.Count, i3 = index * 2;
            return new global::UnityEngine.Vector3[] { list[i3 % n], list[(i3 + 1) % n], list[(i3 + 3) % n] };
        }
        /// <summary>
        /// Throttle time for Update's intro steps: 5 s while the lab is closed, 2 s otherwise.
        /// </summary>
        private static System.Single _next;
        /// <summary>Known-good stand points per region, used when the map yields none.</summary>
        static readonly System.Collections.Generic.Dictionary<global::S1API.Map.Region, global::UnityEngine.Vector3[]> Known =
            new System.Collections.Generic.Dictionary<global::S1API.Map.Region, global::UnityEngine.Vector3[]>
        {
            // Used only when the map gives no stand points. Regions missing from this table go
            // straight to the Northtown points in Spots.
            [global::S1API.Map.Region.Northtown] = new[] {
                V(-79.2f, -3.9f, 131.8f), V(-47.3f, -5f, 164.3f), V(-25.6f, -4f, 158.6f),
                V(-22.5f, -3.9f, 145.9f), V(-3.5f, -4.01f, 118.9f), V(-30.8f, 0f, 112.7f),
                V(-55.8f, 0.1f, 104.3f), V(-35.2f, 0f, 84.7f), V(-45.1f, 0.1f, 74.2f) },
            [global::S1API.Map.Region.Westville] = new[] {
                V(-75.2f, -2.5f, 40.5f), V(-136.8f, -5.3f, 19.9f), V(-136.8f, -3.9f, 41.5f),
                V(-110.4f, -4f, 54.9f), V(-62.2f, -2.5f, 41.9f), V(-143.4f, -3.9f, 114.3f),
                V(-142.2f, -3.3f, 106.2f), V(-177.3f, -3.8f, 92f), V(-85.1f, -5.4f, 66.7f) },
            [global::S1API.Map.Region.Downtown] = new[] {
                V(-10.1f, 0f, 88.5f), V(8.1f, 0.1f, 93f), V(46.7f, 0f, 101.5f),
                V(46f, 0.09f, 67.2f), V(-11.7f, 0.06f, 34.6f), V(0.9f, 0f, -5.3f),
                V(-32.7f, -2.4f, 16.8f) },
            [global::S1API.Map.Region.Docks] = new[] {
                V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f), V(-54.6f, -2.4f, -85.2f),
                V(-10.4f, 0f, -115.6f), V(-11.3f, -4.46f, -2.3f) },
            [global::S1API.Map.Region.Suburbia] = new[] {
                V(83.4f, 4f, -122.3f), V(80.3f, 0f, -21f), V(111.1f, 4f, -112.5f),
                V(19.6f, 0f, -83.4f), V(47.4f, 0f, -4.9f), V(75.7f, 4f, -77.9f),
                V(39.8f, 0f, -42.2f) },
            [global::S1API.Map.Region.Uptown] = new[] {
                V(80f, 0f, 36.6f), V(123.7f, 0.1f, 22.8f), V(108.4f, 0f, 69.5f),
                V(71.7f, 0.09f, 24.6f), V(81.2f, 0.09f, 67f), V(136.1f, 0f, 31.1f) },
        };
        static UnityEngine.Vector3 V(System.Single x, System.Single y, System.Single z) => new UnityEngine.Vector3(x, y, z);

        /// <summary>
        /// Yields lazily, in the order station ids, item ids, then the pack id if any, so
        /// LabHost.Def must be set when it is enumerated. AllLabItems in other labs finds this
        /// method by its name and public static signature, so renaming it or changing that
        /// signature hides this lab's items from the lead supplier.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<System.String> SupplierItems()
        {
            LabDef d = LabHost.Def;
            foreach (StationSpec s in d.Stations) yield return s.Id;
            foreach (ItemDef it in d.Items) yield return it.Id;
            if (d.Pack != null) yield return d.Pack.Id;
        }

        /// <summary>Dresses an NPC's avatar from a person spec.</summary>
        public static void Dress(S1API.Entities.NPCPrefabBuilder.AvatarDefaultsBuilder av, PersonSpec p)
        {
            av.Gender = p.Gender;
            av.Height = p.Height;
            av.Weight = p.Weight;
            av.SkinColor = p.Skin;
            // The eyelids take the skin colour so they blend with the face.
            av.LeftEyeLidColor = p.Skin;
            av.RightEyeLidColor = p.Skin;
            av.EyeBallTint = UnityEngine.Color.white;
            av.PupilDilation = 0.7f;
            // A Gender above 0.5 picks smaller, thinner brows (0.85 and 0.6). Anything else keeps
            // 1 and 0.9.
            av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1f;
            av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
            // A null hair path becomes an empty string; Hair is the only string field here given a
            // default.
            av.HairPath = p.Hair ?? "";
            av.HairColor = p.HairCol;
            // The face layer is always drawn in black, while the clothing layers use the spec's
            // colours.
            av.WithFaceLayer(p.Face, UnityEngine.Color.black);
            av.WithBodyLayer(p.Top, p.TopCol);
            av.WithBodyLayer(p.Bottom, p.BottomCol);
            av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
            // Head, chest and neck accessories are optional and are added only when the spec names
            // them.
            if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
            if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
            if (p.Neck != null) av.WithAccessoryLayer(p.Neck, p.NeckCol);
        }

        /// <summary>The intro text when this contact sells every lab's stations and supplies.</summary>
        private static System.String OneStopIntro(LabDef def)
            => $"Hey, it's {def.Supplier.First}. I supply every lab in town now: stations and supplies for all of them. Open the Deliveries app, order whatever you need in bulk and my van brings it to your loading bay. No loading bay? Text me an order and I'll leave it at a drop.";
        /// <summary>
        /// Next unscaled time KeepSupplierTidy may run, so it runs at most once per second.
        /// </summary>
        private static System.Single _nextTidy;
        /// <summary>
        /// Set once the game reports deliveries on, or after an exception. Reset clears it.
        /// </summary>
        private static System.Boolean _deliveriesOn;
        /// <summary>Turns on the supplier's van deliveries (Deliveries app). Latched.</summary>
        private static void EnsureDeliveries(LabSupplierNpc npc)
        {
            if (_deliveriesOn) return;
            try
            {
                // With no Supplier component, this returns without latching, so the next update
                // tries again.
                Il2CppScheduleOne.Economy.Supplier s = npc?.gameObject != null ? npc.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>() : null;
                if (s == null) return;
                if (!s.DeliveriesEnabled)
                {
                    s.EnableDeliveries(null);
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {LabHost.Def.Supplier.First} delivers by van (Deliveries app).");
                }
                // Latches only when the game reports deliveries on. If EnableDeliveries did not
                // take effect, the next update tries again.
                _deliveriesOn = s.DeliveriesEnabled;
            }
            catch (System.Exception e)
            {
                // Anything wrong: stop retrying.
                Kit.Log?.Warning($"{LabHost.Def.Title}: turning on van deliveries ({e.Message}).");
                _deliveriesOn = true;
            }
        }
        /// <summary>
        /// Order matters. The collider and customer upkeep run for every lab; the master gate, the
        /// latch, the throttle and the lab-open check come after. The rest runs one step per pass:
        /// unlock, deliveries, intro text, then stash text.
        /// </summary>
        internal static void Update()
        {
            // Keep the supplier's capsule collider in step with its visibility. Own throttle, ahead of the master gate.
            KeepSupplierTidy();
            // Runs even when this lab isn't the lead, so each lab keeps its own customers linked
            // and marked.
            LinkLocals();
            if (!IsMasterSupplier()) return;
            if (_introDone) return;
            if (UnityEngine.Time.unscaledTime < _next) return;
            // Lab not open: look again later.
            if (LabHost.Def != null && Schedule2.Game.Gate.LabOpen(LabHost.Def.Title) == false) { _next = UnityEngine.Time.unscaledTime + 5f; return; }
            // Steps are at least 2 s apart. The intro and stash timers in _introAt add their own
            // waits on top.
            _next = UnityEngine.Time.unscaledTime + 2f;
            LabSupplierNpc n = SupplierNpc;
            if (n == null) return;
            // Co-op guest: it only unlocks the supplier, trying every 2 s until the game reports
            // it unlocked, then latches. Deliveries, the intro and the stash text happen on the
            // host alone.
            if (!FortifyApi.IsHost) { try { if (!n.Relationship.IsUnlocked) { n.Supplier.Unlock(); Kit.Log?.Msg($"{LabHost.Def.Title}: {LabHost.Def.Supplier.First} is in your contacts."); } else _introDone = true; } catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: adding the supplier for a co-op guest ({e.Message})."); _introDone = true; } return; }
            try
            {
                LabDef def = LabHost.Def;
                if (!n.Relationship.IsUnlocked)
                {
                    // After unlocking, the intro is scheduled 6 s later and the pass ends, so the
                    // intro waits for a later pass.
                    n.Supplier.Unlock();
                    if (_introAt < 0f) _introAt = UnityEngine.Time.unscaledTime + 6f;
                    return;
                }
                EnsureDeliveries(n);
                // Covers saves where the supplier is already unlocked, which skip the branch
                // above.
                if (_introAt < 0f) _introAt = UnityEngine.Time.unscaledTime + 6f;
                if (UnityEngine.Time.unscaledTime < _introAt) return;
                // The stored "Intro" flag means the intro text is sent once per stored save data,
                // not once per session.
                if (FortifyApi.GetData("Intro") != "1")
                {
                    // The one-stop intro when other labs' items join this supplier's list, else the lab's own intro.
                    n.SendTextMessage(
                        AllLabItems().Count > new System.Collections.Generic.List<System.String>(SupplierItems()).Count
                            ? OneStopIntro(def) : def.SupplierIntro);
                    FortifyApi.SetData("Intro", "1");
                    Kit.Log?.Msg($"{def.Title}: {def.Supplier.First} texted you.");
                    // Leaves a 4 s gap before the stash text. That time is also the start of the
                    // 40 s stash wait.
                    _introAt = UnityEngine.Time.unscaledTime + 4f;
                    return;
                }
                // Holds the stash drop the player was last told about, or "1".
                String oldS = FortifyApi.GetData("Stash");
                // A stored "1" stands for the lab's old stash drop.
                if (oldS == "1") oldS = def.OldStashDrop ?? def.StashDrop;
                // When the stored drop matches the current one, ignoring case, no stash text is
                // sent and the latch is set directly.
                if (!String.Equals(oldS, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
                {
                    // Tell where the supplier's stash is; wait up to 40 s for the game to place it.
                    String where = StashWhere();
                    if (where == null && UnityEngine.Time.unscaledTime - _introAt < 40f) return;
                    if (where != null && !String.IsNullOrEmpty(def.StashText))
                    {
                        n.SendTextMessage(def.StashText.Replace("{where}", where));
                        Kit.Log?.Msg($"{def.Title}: {def.Supplier.First}'s stash is {where}.");
                    }
                    else Kit.Log?.Warning($"{def.Title}: {def.Supplier.First}'s stash isn't at a dead drop.");
                    // Writes the current drop, or "1" when it is null. A "1" is read back above as
                    // the old or current drop.
                    FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");
                }
                // Reached once the stash step is settled or skipped, so later passes stop at the
                // latch.
                _introDone = true;
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: the supplier ({e.Message})."); _introDone = true; }
        }
        /// <summary>The supplier stash's location description, or null while it is missing or names the starting location.</summary>
        internal static String StashWhere()
        {
            try
            {
                // Every link from the NPC to its stash description is null-checked; any exception
                // also yields null.
                global::UnityEngine.GameObject go = SupplierNpc?.gameObject;
                Il2CppScheduleOne.Economy.Supplier sup = go != null ? go.GetComponent<Il2CppScheduleOne.Economy.Supplier>() : null;
                Il2CppScheduleOne.Economy.SupplierStash st = sup != null ? sup.Stash : null;
                String d = st != null ? st.locationDescription : null;
                // A description naming the starting location is treated like no description, so
                // Update keeps waiting.
                if (String.IsNullOrWhiteSpace(d) || d.Contains("starting location")) return null;
                // Trims trailing periods so the text fits inside StashText. For example, "by the
                // old shed." becomes "by the old shed".
                return d.Trim().TrimEnd('.');
            }
            catch { return null; }
        }
        public static void Reset()
        {
            // Clears the intro and delivery latches, the supplier, the customers and the intro
            // timer. _masterRunning, SpotCache and the throttle times are left as they are.
            _introDone = _deliveriesOn = false; SupplierNpc = null; Customers.Clear(); _introAt = -1f;
            // -1 never equals a list count, so the next LinkLocals rebuilds _game.
            _game.Clear(); _gameFor = -1;
            Locals.Reset();
            LabMarks.Reset();
        }

        /// <summary>This lab's customers as the game's NPCs, kept linked each update; the list is re-read while it grows.</summary>
        static readonly System.Collections.Generic.List<Il2CppScheduleOne.NPCs.NPC> _game = new System.Collections.Generic.List<Il2CppScheduleOne.NPCs.NPC>();
        /// <summary>
        /// Customers.Count at the last rebuild of _game.
        /// </summary>
        static System.Int32 _gameFor = -1;
        private static void LinkLocals()
        {
            // With no customers, Locals and LabMarks are not updated at all.
            if (Customers.Count == 0) return;
            if (_gameFor != Customers.Count)
            {
                _gameFor = Customers.Count;
                _game.Clear();
                foreach (LabCustomerNpc c in Customers)
                    if (c?.gameObject != null)
                    {
                        // Customers without a game NPC component are left out, so _game can be
                        // shorter than Customers.
                        Il2CppScheduleOne.NPCs.NPC g = c.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
                        if (g != null) _game.Add(g);
                    }
            }
            // Runs every update with the full list, not only when it is rebuilt.
            Locals.Keep(_game, LabHost.Def.Title);
            // Map marks for my own people.
            LabMarks.Update(_game);
        }
        private static void KeepSupplierTidy()
        {
            // Runs at most once per second, on unscaled time.
            if (UnityEngine.Time.unscaledTime < _nextTidy) return;
            _nextTidy = UnityEngine.Time.unscaledTime + 1f;
            try
            {
                UnityEngine.GameObject go = SupplierNpc?.gameObject;
                Il2CppScheduleOne.NPCs.NPC n = go != null ? go.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
                UnityEngine.CapsuleCollider cap = Schedule2.NpcCompat.Cap(n?.Movement);
                // The collider is switched only when it differs from the NPC's visibility, so a
                // hidden supplier has no active capsule. Any exception is swallowed.
                if (cap != null && cap.enabled != n.isVisible) cap.enabled = n.isVisible;
            }
            catch { }
        }
        /// <summary>Dev: spot dump + supplier state + stash location + dead drops (once).</summary>
        public static void DevDump()
        {
            // Runs only with DevKeys on, and once per process, since _dumped is never reset.
            if (_dumped || !FortifyApi.DevKeys) return;
            try
            {
                Il2CppScheduleOne.Map.Map map = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
                // Without a map this returns unlatched, so a later call retries.
                if (map == null) return;
                // Latched before dumping, so a failure partway through doesn't repeat the output.
                _dumped = true;
                // Covers every game map region. Points are printed in the "f" literal style of the
                // Known table.
                foreach (Il2CppScheduleOne.Map.EMapRegion r in System.Enum.GetValues(typeof(Il2CppScheduleOne.Map.EMapRegion)))
                {
                    var reg = map.GetRegionData(r);
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Economy.DeliveryLocation> locs = reg?.RegionDeliveryLocations;
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    for (System.Int32 i = 0; locs != null && i < locs.Length; i++)
                    {
                        var p = locs[i]?.CustomerStandPoint?.position;
                        if (p != null) sb.Append($" ({p.Value.x:0.0}f,{p.Value.y:0.00}f,{p.Value.z:0.0}f)");
                    }
                    Kit.Log?.Msg($"Spots {r}:{sb}");
                }
                LabSupplierNpc n = SupplierNpc;
                if (n != null)
                {
                    S1API.Shops.Shop sh = n.Supplier.Shop;
                    // The order limit is read from the game's Supplier component.
                    System.String dl = "?";
                    // The order limit stays "?" when the component or the call fails.
                    try { Il2CppScheduleOne.Economy.Supplier s = n.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>(); if (s != null) dl = "$" + s.GetDeadDropLimit().ToString("N0"); } catch { }
                    Kit.Log?.Msg($"Supplier {n.FirstName}: {n.Supplier.Status}, order limit now {dl}, shop '{sh?.Name}' sells {String.Join(", ", sh?.GetItemIds() ?? Array.Empty<String>())}. Stash: {StashWhere() ?? "(not a dead drop)"}.");
                }
                // Lists every dead drop with its region, rounded position, description and GUID.
                foreach (S1API.DeadDrops.DeadDropInstance d in S1API.DeadDrops.DeadDropManager.All)
                    Kit.Log?.Msg($"Drop {d.Name} [{d.Region}] ({d.Position.x:0},{d.Position.y:0},{d.Position.z:0}) '{d.Description}' {d.GUID}");
            }
            catch (System.Exception e) { _dumped = true; Kit.Log?.Warning("Spots dump: " + e.Message); }
        }
        private static System.Boolean _dumped;

        /// <summary>Dev: force-unlock the customer nearest the player and offer him a deal, bypassing his usual gates.</summary>
        public static void DevCustomer()
        {
            try
            {
                Il2CppScheduleOne.PlayerScripts.Player local = Il2CppScheduleOne.PlayerScripts.Player.Local;
                // Picks the customer nearest by squared distance. Without a local player every
                // distance is 0, so the first customer with a GameObject wins.
                LabCustomerNpc c = null; System.Single best = System.Single.MaxValue;
                foreach (LabCustomerNpc k in Customers)
                {
                    if (k?.gameObject == null) continue;
                    System.Single d = local != null ? (k.gameObject.transform.position - local.transform.position).sqrMagnitude : 0f;
                    if (d < best) { best = d; c = k; }
                }
                if (c == null) { Kit.Log?.Msg($"Dev: no {LabHost.Def.Title} customers ({Customers.Count})."); return; }
                // A locked customer is unlocked as a direct approach before the forced offer.
                if (!c.Relationship.IsUnlocked) c.Relationship.Unlock(S1API.Entities.NPCRelationship.UnlockType.DirectApproach, true);
                var result = c.Customer.ForceDealOffer();
                var p = c.gameObject.transform.position;
                System.String offer = "";
                // The offered products are best-effort text and stay empty if any lookup fails.
                try { offer = c.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>()?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; } catch { }
                // Logs the spots for index 0 in this lab's region next to the offer, for
                // comparison.
                Kit.Log?.Msg($"Dev: {c.FirstName} {c.LastName} at {p}, deal offered {result}: {offer}. Spots: {String.Join(" ", Spots(LabHost.Def.Region, 0))}");
                FortifyApi.Notify(LabHost.Def.Title, $"{c.FirstName} wants a deal (test).");
            }
            catch (System.Exception e) { Kit.Log?.Warning("Dev customer: " + e.Message); }
        }
    }
}
