using System;
using System.Collections.Generic;
using System.Reflection;
using DP_LsdLab.ElleFen;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Schedule2;
using DP_LsdLab.ZenroLix;
using S1API.DeadDrops;
using S1API.Economy;
using S1API.Entities;
using S1API.Entities.NPCPrefabBuilder;
using S1API.Map;
using S1API.Shops;
using UnityEngine;
using S1API.Messaging;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using Player = Il2CppScheduleOne.PlayerScripts.Player;

namespace DP_LsdLab.DordeTia;

/// <summary>
/// One lab's customers and supplier: the supplier's contact, welcome and stash texts,
/// and van deliveries; the customers' stand spots, locals and marks; and dev helpers.
/// </summary>
internal static class LabNpcs
{
    // The live supplier, set once when it exists.
    internal static LabSupplierNpc? SupplierNpc;
    static float _next;
    static bool _introDone;
    static float _introAt = -1f; // when the intro can go, after the setup takes

    // Dev builds: once, dump every city's stand points (and the stash) to the log, for
    // mapping where the customers go.
    static bool _dumped;

    // Every item this lab sells: its stations, its items, and its pack.
    public static IEnumerable<string> SupplierItems()
    {
        LabDef def = LabHost.Def;
        // Stations first, then items, then the pack when there is one.
        foreach (StationSpec s in def.Stations) yield return s.Id;
        foreach (ItemDef i in def.Items) yield return i.Id;
        if (def.Pack != null) yield return def.Pack.Id;
    }

    /// <summary>Dresses an NPC's avatar from a person spec.</summary>
    public static void Dress(AvatarDefaultsBuilder av, PersonSpec p)
    {
        av.Gender = p.Gender;
        av.Height = p.Height;
        av.Weight = p.Weight;
        av.SkinColor = p.Skin;
        av.LeftEyeLidColor = p.Skin;
        av.RightEyeLidColor = p.Skin;
        av.EyeBallTint = Color.white;
        av.PupilDilation = 0.7f;
        // A gender value above 0.5 gets thinner, smaller brows.
        av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1f;
        av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
        // A missing hair path becomes an empty string rather than null.
        av.HairPath = p.Hair ?? "";
        av.HairColor = p.HairCol;
        av.WithFaceLayer(p.Face, Color.black);
        av.WithBodyLayer(p.Top, p.TopCol);
        av.WithBodyLayer(p.Bottom, p.BottomCol);
        av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
        // Head, chest and neck layers are optional. Shoes are always added.
        if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
        if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
        if (p.Neck != null) av.WithAccessoryLayer(p.Neck, p.NeckCol);
    }

    /// <summary>Dev builds: once, dump every city's spots and the supplier and its drops to the log.</summary>
    public static void DevDump()
    {
        if (_dumped || !FortifyApi.DevKeys) return;
        try
        {
            Map? m = UnityEngine.Object.FindObjectOfType<Map>();
            if (m == null) return;
            // Set only once a Map exists, so calls before the map loads try again. A failure also
            // sets it, so a broken dump isn't repeated.
            _dumped = true;
            foreach (EMapRegion r in (EMapRegion[])Enum.GetValues(typeof(EMapRegion)))
            {
                Il2CppReferenceArray<DeliveryLocation>? rd = m.GetRegionData(r)?.RegionDeliveryLocations;
                System.Text.StringBuilder sb = new();
                for (int i = 0; rd != null && i < rd.Length; i++)
                {
                    UnityEngine.Vector3? at = rd[i]?.CustomerStandPoint?.position;
                    if (at.HasValue) sb.Append($" ({at.Value.x:0.0}f,{at.Value.y:0.00}f,{at.Value.z:0.0}f)");
                }
                Kit.Log?.Msg($"Spots {r}:{sb}");
            }
            // The supplier: its status, its dead drop order limit, what its shop sells, and its stash.
            LabSupplierNpc? sn = SupplierNpc;
            if (sn != null)
            {
                Shop sh = sn.Supplier.Shop;
                // The order limit is read from the game's own Supplier component. Any failure
                // leaves "?".
                string limit = "?"; try { Il2CppScheduleOne.Economy.Supplier? s = sn.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>(); if (s != null) limit = "$" + s.GetDeadDropLimit().ToString("N0"); } catch { }
                Kit.Log?.Msg($"Supplier {sn.FirstName}: {sn.Supplier.Status}, order limit now {limit}, shop '{sh?.Name}' sells {string.Join(", ", sh?.GetItemIds() ?? Array.Empty<string>())}. Stash: {StashWhere() ?? "(not a dead drop)"}.");
            }
            // Every dead drop in the game with where it is.
            foreach (DeadDropInstance d in DeadDropManager.All)
                Kit.Log?.Msg($"Drop {d.Name} [{d.Region}] ({d.Position.x:0},{d.Position.y:0},{d.Position.z:0}) '{d.Description}' {d.GUID}");
        }
        catch (Exception e)
        {
            _dumped = true;
            Kit.Log?.Warning("Spots dump: " + e.Message);
        }
    }

    internal static readonly List<LabCustomerNpc> Customers = new List<LabCustomerNpc>();

    // Every region's customer spots: the map's own stand points, or the Known list below as a last resort.
    static readonly Dictionary<Region, List<Vector3>> SpotCache = new Dictionary<Region, List<Vector3>>();

    static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

    // Hand-picked outdoor spots per region, used when the map gives none.
    static readonly Dictionary<Region, Vector3[]> Known = new Dictionary<Region, Vector3[]>
    {
        [Region.Northtown] = new[] { V(-79.2f, -3.9f, 131.8f), V(-47.3f, -5f, 164.3f), V(-25.6f, -4f, 158.6f), V(-22.5f, -3.9f, 145.9f), V(-3.5f, -4.01f, 118.9f), V(-30.8f, 0f, 112.7f), V(-55.8f, 0.1f, 104.3f), V(-35.2f, 0f, 84.7f), V(-45.1f, 0.1f, 74.2f) },
        [Region.Westville] = new[] { V(-75.2f, -2.5f, 40.5f), V(-136.8f, -5.3f, 19.9f), V(-136.8f, -3.9f, 41.5f), V(-110.4f, -4f, 54.9f), V(-62.2f, -2.5f, 41.9f), V(-143.4f, -3.9f, 114.3f), V(-142.2f, -3.3f, 106.2f), V(-177.3f, -3.8f, 92f), V(-85.1f, -5.4f, 66.7f) },
        [Region.Downtown] = new[] { V(-10.1f, 0f, 88.5f), V(8.1f, 0.1f, 93f), V(46.7f, 0f, 101.5f), V(46f, 0.09f, 67.2f), V(-11.7f, 0.06f, 34.6f), V(0.9f, 0f, -5.3f), V(-32.7f, -2.4f, 16.8f) },
        [Region.Docks] = new[] { V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f), V(-54.6f, -2.4f, -85.2f), V(-10.4f, 0f, -115.6f), V(-11.3f, -4.46f, -2.3f) },
        [Region.Suburbia] = new[] { V(83.4f, 4f, -122.3f), V(80.3f, 0f, -21f), V(111.1f, 4f, -112.5f), V(19.6f, 0f, -83.4f), V(47.4f, 0f, -4.9f), V(75.7f, 4f, -77.9f), V(39.8f, 0f, -42.2f) },
        [Region.Uptown] = new[] { V(80f, 0f, 36.6f), V(123.7f, 0.1f, 22.8f), V(108.4f, 0f, 69.5f), V(71.7f, 0.09f, 24.6f), V(81.2f, 0.09f, 67f), V(136.1f, 0f, 31.1f) }
    };

    // Resolve a lab's region to its customer spots, caching the answer.
    // A region the game's map lacks falls back to the Known spots.
    public static Vector3[] Spots(Region region, int index)
    {
        // An empty cached list is resolved again. The fallbacks below always add at least one
        // spot, so k is never zero.
        if (!SpotCache.TryGetValue(region, out List<Vector3>? all) || all.Count == 0)
        {
            all = new List<Vector3>();
            try
            {
                Map? map = UnityEngine.Object.FindObjectOfType<Map>();
                Il2CppReferenceArray<DeliveryLocation>? rd = map?.GetRegionData(region)?.RegionDeliveryLocations;
                for (int i = 0; rd != null && i < rd.Length; i++)
                {
                    DeliveryLocation? l = rd[i];
                    if (l != null && l.CustomerStandPoint != null) all.Add(l.CustomerStandPoint.position);
                }
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: finding spots in {region} ({e.Message})."); }
            // No game spots in this region: the known ones.
            if (all.Count == 0 && Known.TryGetValue(region, out Vector3[]? known)) all.AddRange(known);
            if (all.Count == 0)
            {
                // Still nothing: fixed Northtown spots.
                all.Add(new Vector3(-53.6f, 1.065f, 67.8f));
                all.Add(new Vector3(-28.06f, 1.065f, 62.07f));
                all.Add(new Vector3(-42f, 1.065f, 65f));
                all.Add(new Vector3(-60f, 1.065f, 62f));
                Kit.Log?.Warning($"{LabHost.Def.Title}: no spots found in {region}; using Northtown.");
            }
            else if (FortifyApi.DevKeys) Kit.Log?.Msg($"{LabHost.Def.Title}: {all.Count} spots in {region}.");
            SpotCache[region] = all;
        }
        // Three spots per customer index, two apart per step: with 9 spots, index 0 gets 0, 1 and
        // 3, and index 2 gets 4, 5 and 7. Indices wrap modulo the count, so with a single spot all
        // three are the same point.
        int k = all.Count, j = index * 2;
        return new[] { all[j % k], all[(j + 1) % k], all[(j + 3) % k] };
    }

    /// <summary>Called when a save ends: forget the lab NPCs so a new load recreates them fresh.</summary>
    public static void Reset()
    {
        // The throttle times, the owner scan and the dev-dump flag are not touched here. Only the
        // per-save state is cleared.
        _deliveriesOn = false;
        SupplierNpc = null;
        Customers.Clear();
        _introAt = -1f;
        _introDone = false;
        // Setting _gameFor to -1 forces the NPC list to rebuild on the next pass.
        _game.Clear();
        _gameFor = -1;
        Locals.Reset();
        LabMarks.Reset();
    }

    // --- locals: this lab's customers, handed to Locals and LabMarks -----------------------------
    static readonly List<NPC> _game = new List<NPC>();
    static int _gameFor = -1;

    static void LinkLocals()
    {
        if (Customers.Count == 0) return;
        // The game NPC list is rebuilt only when the customer count changes. Otherwise the cached
        // list is handed on.
        if (_gameFor != Customers.Count)
        {
            _gameFor = Customers.Count;
            _game.Clear();
            foreach (LabCustomerNpc c in Customers)
            {
                NPC? n = c?.gameObject != null ? c.gameObject.GetComponent<NPC>() : null;
                if (n != null) _game.Add(n);
            }
        }
        Locals.Keep(_game, LabHost.Def.Title);
        LabMarks.Update(_game);
    }

    static float _nextTidy;
    static void KeepSupplierTidy()
    {
        if (Time.unscaledTime < _nextTidy) return;
        // Runs at most once a second on unscaled time, so it still runs while the game is paused.
        _nextTidy = Time.unscaledTime + 1f;
        // Keep the supplier's collider on only while the supplier is visible.
        try
        {
            GameObject? go = (SupplierNpc as LabSupplierNpc)?.gameObject;
            NPC? npc = go != null ? go.GetComponent<NPC>() : null;
            CapsuleCollider? col = Schedule2.NpcCompat.Cap(npc?.Movement);
            // Touches the collider only when it differs from visibility, so it isn't set every
            // second.
            if (col != null && col.enabled != npc!.isVisible) col.enabled = npc.isVisible;
        }
        catch { }
    }

    static bool _deliveriesOn;

    public static void Update()
    {
        // Tidying and local linking run every frame, even in labs that don't own the supplier.
        KeepSupplierTidy();
        LinkLocals();
        // Only the lab that owns the supplier runs it.
        if (!IsMasterSupplier()) return;
        // Once done, nothing more runs until Reset clears the flag at the end of a save.
        if (_introDone) return;
        if (Time.unscaledTime < _next) return;
        // Wait while the lab is closed.
        if (LabHost.Def != null && !Schedule2.Game.Gate.LabOpen(LabHost.Def.Title)) { _next = Time.unscaledTime + 5f; return; }
        _next = Time.unscaledTime + 2f;
        LabSupplierNpc? npcRef = SupplierNpc;
        if (npcRef == null) return;

        // A co-op guest's save holds none of the host's unlocks, but gets the supplier as a contact
        // to text.
        if (!FortifyApi.IsHost)
        {
            try
            {
                // The next pass finds the contact unlocked and marks the intro done. A failure
                // also marks it done, so it is never retried.
                if (!npcRef.Relationship.IsUnlocked) { npcRef.Supplier.Unlock(); Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " is in your contacts."); }
                else _introDone = true;
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": adding the supplier for a co-op guest (" + e.Message + ")."); _introDone = true; }
            return;
        }

        // host
        try
        {
            LabDef def = LabHost.Def;
            // Unlocking takes effect on a later pass, so this returns early. The welcome is held
            // until 6 seconds after that.
            if (!npcRef.Relationship.IsUnlocked) { npcRef.Supplier.Unlock(); if (_introAt < 0f) _introAt = Time.unscaledTime + 6f; return; } // unlock, then wait for the next pass

            EnsureDeliveries(npcRef);
            if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
            if (Time.unscaledTime < _introAt) return;                                                       // give the load a moment

            // Host's first load: a welcome text, no more.
            if (FortifyApi.GetData("Intro") != "1")
            {
                // The one-stop supplier carries the stations AND the supplies, and says
                // so; every other supplier gets the lab's own usual welcome.
                npcRef.SendTextMessage(AllLabItems().Count > new List<string>(SupplierItems()).Count ? OneStopIntro(def) : def.SupplierIntro);
                FortifyApi.SetData("Intro", "1");
                Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + " texted you.");
                // The stash text waits at least 4 more seconds, and its 40-second wait counts from
                // this new time.
                _introAt = Time.unscaledTime + 4f;                                                          // space the messages
                return;
            }

            string? have = FortifyApi.GetData("Stash");
            // A stored "1" is read as the lab's older drop, or its current drop when it has none.
            // A lab whose drop changed then texts the new place once.
            if (have == "1") have = def.OldStashDrop ?? def.StashDrop; // an older record stored only "1"
            if (!string.Equals(have, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
            {
                // The stash may not be placed yet; wait a while for it before saying where it is.
                string? where = StashWhere();
                // Waits up to 40 seconds for the stash to be placed. After that it warns, records
                // the drop anyway, and never texts again.
                if (where == null && Time.unscaledTime - _introAt < 40f) return;

                if (where != null && !string.IsNullOrEmpty(def.StashText))
                {
                    npcRef.SendTextMessage(def.StashText.Replace("{where}", where));
                    Kit.Log?.Msg($"{def.Title}: {def.Supplier.First}'s stash is {where}.");
                }
                else { Kit.Log?.Warning(def.Title + ": " + def.Supplier.First + "'s stash isn't at a dead drop."); }
                // Saves "1" when this lab has no stash drop name.
                FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");
            }
            _introDone = true;
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": the supplier (" + e.Message + ")."); _introDone = true; }
    }

    // Turn on the supplier's van deliveries (Deliveries app) once.
    static void EnsureDeliveries(LabSupplierNpc npc)
    {
        if (_deliveriesOn) return;
        try
        {
            Il2CppScheduleOne.Economy.Supplier? sup = npc?.gameObject != null ? npc.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>() : null;
            if (sup == null) return;
            if (!sup.DeliveriesEnabled) { sup.EnableDeliveries(null);  Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " delivers by van (Deliveries app)."); }
            // Set from the supplier's real state, so enabling that didn't take is tried again on
            // the next pass. A missing Supplier component also leaves it off and retries.
            _deliveriesOn = sup.DeliveriesEnabled;
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": turning on van deliveries (" + e.Message + ")."); _deliveriesOn = true; }
    }

    static int _masterRunning = -1; // -1 not known yet, 0 no other owner, 1 another lab owns the supplier

    // The lab that owns the supplier: the LSD lab always; any other lab only when no
    // loaded LSD lab is running.
    internal static bool IsMasterSupplier()
    {
        if (LabHost.Def == null) return false;                     // nothing to own yet
        // Matched by exact title.
        if (LabHost.Def.Title == "LSD Lab") return true;           // the LSD lab always owns
        if (_masterRunning < 0)
        {
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string? an = asm.GetName().Name;
                    if (an == null || !an.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                    Type? t = asm.GetType("DP_LsdLab.DordeTia.LabHost", false);
                    // Another lab is running only when its LabHost.Def holds a value, not merely
                    // when its assembly is loaded.
                    if (t?.GetField("Def", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) != null) { _masterRunning = 1; break; }
                }
            }
            catch { }
            // Unscaled time keeps counting while the game is paused. After a minute with no other
            // LabHost.Def set, the answer stays 0 for good.
            if (_masterRunning < 0 && Time.unscaledTime > 60f) _masterRunning = 0; // none loads, so you own it
        }
        // While the scan is still unsettled (the first 60 seconds), this lab counts as the owner,
        // and every call scans the assemblies again.
        return _masterRunning != 1; // 1 means another lab owns it
    }

    // Every row the supplier lists: this lab's own, or every lab's when it's the
    // one-stop, so the first drop stocks every station in town.
    internal static List<string> AllLabItems()
    {
        var r = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A lab that doesn't own the supplier lists only its own items.
        if (!IsMasterSupplier()) { foreach (string i in SupplierItems()) if (seen.Add(i)) r.Add(i); return r; }
        try
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string? an = asm.GetName().Name;
                if (an == null || !an.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                Type[] types;
                // A partial load still yields the types that did load. The ones that failed come
                // back as null entries, which the loop skips.
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (Type? t in types)
                {
                    if (t == null || t.Name != "LabNpcs" || t.Namespace == null) continue;
                    // Only each lab's own LabNpcs.
                    if (t.Namespace != "DordeTia" && !t.Namespace.EndsWith(".DordeTia", StringComparison.Ordinal)) continue;
                    try
                    {
                        MethodInfo? mi = t.GetMethod("SupplierItems", BindingFlags.Public | BindingFlags.Static);
                        if (mi?.Invoke(null, null) is IEnumerable<string> list)
                            foreach (string? i in list) if (i != null && seen.Add(i)) r.Add(i);
                    }
                    catch { }
                }
            }
        }
        catch { }
        // This lab's own items come last, so they are listed even when every reflected call
        // failed. The case-insensitive set drops repeats across labs.
        foreach (string i in SupplierItems()) if (seen.Add(i)) r.Add(i);
        return r;
    }

    // The welcome text when this lab's supplier serves every lab.
    static string OneStopIntro(LabDef def) =>
        "Hey, it's " + def.Supplier.First + ". I supply every lab in town now: stations and "
        + "supplies for all of them. Open the Deliveries app, order whatever you need in bulk "
        + "and my van brings it to your loading bay. No loading bay? Text me an order and I'll "
        + "leave it at a drop.";

    // Where the stash is, for a text, or null when it isn't a dead drop.
    internal static string? StashWhere()
    {
        try
        {
            GameObject? go = (SupplierNpc as LabSupplierNpc)?.gameObject;
            Il2CppScheduleOne.Economy.Supplier? sup = go != null ? go.GetComponent<Il2CppScheduleOne.Economy.Supplier>() : null;
            SupplierStash? stash = sup != null ? sup.Stash : null;
            string? place = stash != null ? stash.locationDescription : null;
            // A place that mentions "starting location" counts as not yet placed at a drop.
            if (string.IsNullOrWhiteSpace(place) || place.Contains("starting location")) return null;
            // Trimmed, with trailing periods removed, so it reads cleanly when put into the stash
            // text's {where}.
            return place!.Trim().TrimEnd('.');
        }
        catch { return null; }
    }

    // Dev builds: nearest customer wants a deal.
    public static void DevCustomer()
    {
        try
        {
            Player p = Player.Local;
            LabCustomerNpc? best = null; float bestSqr = float.MaxValue;
            foreach (LabCustomerNpc c in Customers)
            {
                if (c?.gameObject == null) continue;
                // With no local player every distance is 0, so the first live customer is picked.
                float sq = p != null ? (c.gameObject.transform.position - p.transform.position).sqrMagnitude : 0f;
                if (sq < bestSqr) { bestSqr = sq; best = c; }
            }
            if (best == null) { Kit.Log?.Msg($"Dev: no {LabHost.Def.Title} customers ({Customers.Count})."); return; }
            // Unlocks before forcing the offer, so the deal can open for a customer not met yet.
            if (!best.Relationship.IsUnlocked) best.Relationship.Unlock(NPCRelationship.UnlockType.DirectApproach, true);
            // Opens the game's own deal flow.
            bool offered = best.Customer.ForceDealOffer();
            Vector3 at = best.gameObject.transform.position;
            string want = ""; try { want = best.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>()?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; } catch { }
            Kit.Log?.Msg($"Dev: {best.FirstName} {best.LastName} at {at}, deal offered {offered}: {want}. Spots: {string.Join(" ", Spots(LabHost.Def.Region, 0))}");
            FortifyApi.Notify(LabHost.Def.Title, best.FirstName + " wants a deal (test).");
        }
        catch (Exception e) { Kit.Log?.Warning("Dev customer: " + e.Message); }
    }
}
