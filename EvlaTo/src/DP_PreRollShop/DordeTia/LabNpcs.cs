using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using DP_PreRollShop.ElleFen;
using DP_PreRollShop.ZenroLix;
using S1API.DeadDrops;
using S1API.Entities;
using S1API.Map;
using S1API.Messaging;
using UnityEngine;
using Object = UnityEngine.Object;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using Map = Il2CppScheduleOne.Map.Map;
using Supplier = Il2CppScheduleOne.Economy.Supplier;

namespace DP_PreRollShop.DordeTia
{
    // The archive's supplier and its customers. At the first visit she texts
    // the player, once, with the whole list.
    internal static class LabNpcs
    {
        internal static LabSupplierNpc SupplierNpc;
        internal static readonly List<LabCustomerNpc> Customers = new();

        static float _next, _introAt = -1f;
        static bool _introDone;
        static bool _dumped;

        // Everything this archive sells: its stations, its items and its pack.
        public static IEnumerable<string> SupplierItems()
        {
            LabDef d = LabHost.Def;
            foreach (StationSpec s in d.Stations) yield return s.Id;
            foreach (ItemDef i in d.Items) yield return i.Id;
            if (d.Pack != null) yield return d.Pack.Id;
        }

        /// <summary>
        /// The whole archive's products, deduplicated: every labapp exposes its
        /// own SupplierItems(), so the master supplier needs the union. Read off
        /// the mod assemblies by reflection to keep this file decoupled; falls
        /// back to this archive's list when this copy is not the master.
        /// </summary>
        internal static List<string> AllLabItems()
        {
            List<string> outp = new();
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            // A copy that does not speak for the catalogue lists only its own lab.
            if (!IsMasterSupplier())
            {
                foreach (string id in SupplierItems())
                    if (seen.Add(id)) outp.Add(id);
                return outp;
            }
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string aname = asm.GetName().Name;
                    if (aname == null || !aname.StartsWith("EldeLio.", StringComparison.Ordinal))
                        continue;
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (Type t in types)
                    {
                        if (t == null || t.Name != "LabNpcs" || t.Namespace == null)
                            continue;
                        // Matches a namespace that is exactly "DordeTia" or ends in ".DordeTia",
                        // so any lab's copy of this class counts.
                        if (t.Namespace != "DordeTia" && !t.Namespace.EndsWith(".DordeTia", StringComparison.Ordinal))
                            continue;
                        try
                        {
                            // One lab that throws is skipped and the rest are still read.
                            if (t.GetMethod("SupplierItems", BindingFlags.Public | BindingFlags.Static)
                                    ?.Invoke(null, null) is IEnumerable<string> items)
                                foreach (string id in items)
                                    if (id != null && seen.Add(id)) outp.Add(id);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // This lab's own items are added last, so they are present even when reflection finds
            // nothing. Duplicates are dropped case-insensitively, and the first spelling seen
            // wins.
            foreach (string id in SupplierItems())
                if (seen.Add(id)) outp.Add(id);
            return outp;
        }

        // Builds a face from a person spec: body, eyes, brows, hair, and the
        // face, body and accessory layers.
        public static void Dress(NPCPrefabBuilder.AvatarDefaultsBuilder av, PersonSpec p)
        {
            av.Gender = p.Gender;
            av.Height = p.Height;
            av.Weight = p.Weight;
            av.SkinColor = p.Skin;
            // The eyelids use the skin colour.
            av.LeftEyeLidColor = p.Skin;
            av.RightEyeLidColor = p.Skin;
            av.EyeBallTint = Color.white;
            av.PupilDilation = 0.7f;
            // A Gender above 0.5 takes the smaller, thinner brows.
            av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1.0f;
            av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
            // A missing hair path is passed on as an empty string, never as null.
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

        // Spots by region, used when the map gives no customer stand points.
        static readonly Dictionary<Region, Vector3[]> Known = new()
        {
            [Region.Northtown] = new Vector3[] {
                V(-79.2f, -3.90f, 131.8f), V(-47.3f, -5.0f, 164.3f),
                V(-25.6f, -4.0f, 158.6f), V(-22.5f, -3.9f, 145.9f),
                V(-3.5f, -4.01f, 118.9f), V(-30.8f, 0.0f, 112.7f),
                V(-55.8f, 0.1f, 104.3f), V(-35.2f, 0.0f, 84.7f), V(-45.1f, 0.1f, 74.2f) },
            [Region.Westville] = new Vector3[] {
                V(-75.2f, -2.5f, 40.5f), V(-136.8f, -5.3f, 19.9f),
                V(-136.8f, -3.9f, 41.5f), V(-110.4f, -4.0f, 54.9f),
                V(-62.2f, -2.5f, 41.9f), V(-143.4f, -3.9f, 114.3f),
                V(-142.2f, -3.3f, 106.2f), V(-177.3f, -3.8f, 92.0f),
                V(-85.1f, -5.4f, 66.7f) },
            [Region.Downtown] = new Vector3[] {
                V(-10.1f, 0.0f, 88.5f), V(8.1f, 0.1f, 93.0f), V(46.7f, 0.0f, 101.5f),
                V(46.0f, 0.09f, 67.2f), V(-11.7f, 0.06f, 34.6f), V(0.9f, 0.0f, -5.3f), V(-32.7f, -2.4f, 16.8f) },
            [Region.Docks] = new Vector3[] {
                V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f), V(-54.6f, -2.4f, -85.2f), V(-10.4f, 0.0f, -115.6f), V(-11.3f, -4.46f, -2.3f) },
            [Region.Suburbia] = new Vector3[] {
                V(83.4f, 4.0f, -122.3f), V(80.3f, 0.0f, -21.0f), V(111.1f, 4.0f, -112.5f),
                V(19.6f, 0.0f, -83.4f), V(47.4f, 0.0f, -4.9f), V(75.7f, 4.0f, -77.9f), V(39.8f, 0.0f, -42.2f) },
            [Region.Uptown] = new Vector3[] {
                V(80.0f, 0.0f, 36.6f), V(123.7f, 0.1f, 22.8f), V(108.4f, 0.0f, 69.5f),
                V(71.7f, 0.09f, 24.6f), V(81.2f, 0.09f, 67.0f), V(136.1f, 0.0f, 31.1f) },
        };
        static readonly Dictionary<Region, List<Vector3>> SpotCache = new();

        static Vector3 V(float x, float y, float z) => new(x, y, z);

        /// <summary>
        /// Three spots to hang around: the region's customer stand points, else
        /// the known sets above, else a Northtown fallback. Each index starts
        /// two spots further along the list.
        /// </summary>
        public static Vector3[] Spots(Region region, int index)
        {
            if (!SpotCache.TryGetValue(region, out List<Vector3> n) || n.Count == 0)
            {
                n = new List<Vector3>();
                try
                {
                    Map map = Object.FindObjectOfType<Map>();
                    // Either the map or its region data may be absent; then the known spots below
                    // are used.
                    Il2CppReferenceArray<DeliveryLocation> locs = map?.GetRegionData(region)?.RegionDeliveryLocations;
                    for (int i = 0; locs != null && i < locs.Length; i++)
                    {
                        DeliveryLocation loc = locs[i];
                        if (loc != null && loc.CustomerStandPoint != null) n.Add(loc.CustomerStandPoint.position);
                    }
                }
                catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: finding spots in {region} ({e.Message})."); }
                // The known sets are used only when the map gives no stand points at all.
                if (n.Count == 0 && Known.TryGetValue(region, out Vector3[] k))
                    n.AddRange(k);
                if (n.Count == 0)
                {
                    n.Add(V(-53.6f, 1.065f, 67.8f));
                    n.Add(V(-28.06f, 1.065f, 62.07f));
                    n.Add(V(-42.0f, 1.065f, 65.0f));
                    n.Add(V(-60.0f, 1.065f, 62.0f));
                    Kit.Log?.Warning($"{LabHost.Def.Title}: no spots found in {region}; using Northtown.");
                }
                else if (FortifyApi.DevKeys) Kit.Log?.Msg($"{LabHost.Def.Title}: {n.Count} spots in {region}.");
                // The cache always holds at least one spot, so each region is scanned once per
                // session; Reset does not clear it.
                SpotCache[region] = n;
            }
            int c = n.Count, b = index * 2;
            // Index must not be negative, since C# % keeps the sign. With 9 spots and index 4, b
            // is 8 and the spots are 8, 0 and 2; with one spot all three are the same.
            return new[] { n[b % c], n[(b + 1) % c], n[(b + 3) % c] };
        }

        /// <summary>
        /// Dev key, once: log every delivery spot on the map by region, the
        /// supplier's shop, order limit and stash, and every dead drop.
        /// </summary>
        public static void DevDump()
        {
            if (_dumped || !FortifyApi.DevKeys) return;
            try
            {
                Map map = Object.FindObjectOfType<Map>();
                if (map == null) return; // the world is not up yet
                // Set only once the map exists, so a press before the world loads can be tried
                // again.
                _dumped = true;
                foreach (EMapRegion reg in Enum.GetValues(typeof(EMapRegion)))
                {
                    Il2CppReferenceArray<DeliveryLocation> locs = map.GetRegionData(reg)?.RegionDeliveryLocations;
                    var sb = new StringBuilder();
                    for (int i = 0; locs != null && i < locs.Length; i++)
                    {
                        Vector3? p = locs[i]?.CustomerStandPoint?.position;
                        if (p.HasValue) sb.Append($" ({p.Value.x:0.0}f,{p.Value.y:0.00}f,{p.Value.z:0.0}f)");
                    }
                    Kit.Log?.Msg($"Spots {reg}:{sb}");
                }
                if (SupplierNpc is { } s)
                {
                    var mine = s.Supplier.Shop;
                    string limit = "?";
                    try
                    {
                        var li = s.gameObject.GetComponent<Supplier>();
                        if (li != null) limit = "$" + li.GetDeadDropLimit().ToString("N0");
                    }
                    catch { }
                    Kit.Log?.Msg($"Supplier {s.FirstName}: {s.Supplier.Status}, order limit now {limit}, " +
                                 $"shop '{mine?.Name}' sells {string.Join(", ", mine?.GetItemIds() ?? new string[0])}. " +
                                 $"Stash: {StashWhere() ?? "(not a dead drop)"}.");
                }
                foreach (DeadDropInstance d in DeadDropManager.All)
                    Kit.Log?.Msg($"Drop {d.Name} [{d.Region}] ({d.Position.x:0},{d.Position.y:0},{d.Position.z:0}) '{d.Description}' {d.GUID}");
            }
            catch (System.Exception e) { _dumped = true; Kit.Log?.Warning("Spots dump: " + e.Message); }
        }

        /// <summary>New playthrough on this machine: forget (in memory) that the suppliers ever met you.</summary>
        public static void Reset()
        {
            // The spot cache, the dump flag and the LSD Lab answer stay as they were, and so do
            // the saved "Intro" and "Stash" values.
            _deliveriesOn = false;
            SupplierNpc = null;
            Customers.Clear();
            _introAt = -1f;
            _introDone = false;
            // _gameFor is set to -1, which no customer count can equal, so the next LinkLocals
            // rebuilds the list.
            _game.Clear(); _gameFor = -1;
            Locals.Reset();
            LabMarks.Reset();
        }

        // The game NPCs behind this archive's customers, handed to Locals and
        // LabMarks. The list is rebuilt only when the customer count changes.
        static List<NPC> _game = new List<NPC>();
        static int _gameFor = -1;
        static void LinkLocals()
        {
            if (Customers.Count == 0) return;
            // Null customers and customers without an NPC component are left out of the list.
            if (_gameFor != Customers.Count)
            {
                _gameFor = Customers.Count;
                _game.Clear();
                foreach (LabCustomerNpc c in Customers)
                {
                    NPC g = c?.gameObject != null ? c.gameObject.GetComponent<NPC>() : null;
                    if (g != null) _game.Add(g);
                }
            }
            Locals.Keep(_game, LabHost.Def.Title);
            LabMarks.Update(_game);
        }

        // Once a second, keeps the supplier's collider enabled only while she
        // is visible.
        static float _nextTidy;
        static void KeepSupplierTidy()
        {
            // Unscaled time keeps the once-a-second check running while the game is paused or
            // slowed.
            if (Time.unscaledTime < _nextTidy) return;
            _nextTidy = Time.unscaledTime + 1f;
            try
            {
                NPC sg = SupplierNpc?.gameObject != null ? SupplierNpc.gameObject.GetComponent<NPC>() : null;
                CapsuleCollider c = Schedule2.NpcCompat.Cap(sg?.Movement);
                // Writes only when the value differs, not once per second.
                if (c != null && c.enabled != sg.isVisible) c.enabled = sg.isVisible;
            }
            catch { }
        }

        public static void Update()
        {
            KeepSupplierTidy();
            LinkLocals();
            // Only the copy that speaks for the catalogue goes on.
            if (!IsMasterSupplier()) return;
            // _next keeps the checks below to one pass every 2 s, or every 5 s while the archive
            // is closed.
            if (_introDone || Time.unscaledTime < _next) return;
            // Nothing stirs until the archive is open; retry every few seconds while closed.
            if (LabHost.Def != null && !Schedule2.Game.Gate.LabOpen(LabHost.Def.Title))
            {
                _next = Time.unscaledTime + 5f;
                return;
            }
            _next = Time.unscaledTime + 2f;
            LabSupplierNpc npc = SupplierNpc;
            if (npc == null) return;
            // A co-op guest only makes sure she is in their contacts; the host
            // sends the texts.
            if (!FortifyApi.IsHost)
            {
                try
                {
                    // An unlock returns without finishing; the next pass 2 s later sees her
                    // unlocked and sets _introDone.
                    if (npc.Relationship.IsUnlocked) { _introDone = true; return; }
                    npc.Supplier.Unlock();
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {LabHost.Def.Supplier.First} is in your contacts.");
                }
                catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: adding the supplier for a co-op guest ({e.Message})."); _introDone = true; }
                return;
            }
            try
            {
                LabDef def = LabHost.Def;
                // She is unlocked first, and the intro waits 6 s after that.
                if (!npc.Relationship.IsUnlocked)
                {
                    npc.Supplier.Unlock();
                    if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                    return;
                }
                EnsureDeliveries(npc);
                if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                if (Time.unscaledTime < _introAt) return;
                // The "Intro" flag is kept in saved data, so the intro goes out once per save, not
                // once per session.
                if (FortifyApi.GetData("Intro") != "1")
                {
                    // More items in the union than in this lab's own list means other labs are
                    // loaded, so she sends the catalogue-wide intro.
                    bool oneSupplier = AllLabItems().Count > new List<string>(SupplierItems()).Count;
                    npc.SendTextMessage(oneSupplier ? OneStopIntro(def) : def.SupplierIntro, null, 1f, true);
                    FortifyApi.SetData("Intro", "1");
                    Kit.Log?.Msg($"{def.Title}: {def.Supplier.First} texted you.");
                    _introAt = Time.unscaledTime + 4f;
                    return;
                }
                // Once a beat after the intro line, tell the player where her
                // stash is, whenever it differs from the one last told.
                string prev = FortifyApi.GetData("Stash");
                // A stored "1" is read as def.OldStashDrop, or as def.StashDrop when that is null.
                if (prev == "1") prev = def.OldStashDrop ?? def.StashDrop;
                if (!string.Equals(prev, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
                {
                    string where = StashWhere();
                    // _introAt was pushed 4 s past the intro, so the stash line waits up to about
                    // 40 s for a description before the warning path is taken.
                    if (where == null && Time.unscaledTime - _introAt < 40f) return; // registry still settling
                    if (where != null && !string.IsNullOrEmpty(def.StashText))
                    {
                        npc.SendTextMessage(def.StashText.Replace("{where}", where), null, 1f, true);
                        Kit.Log?.Msg($"{def.Title}: {def.Supplier.First}'s stash is {where}.");
                    }
                    else Kit.Log?.Warning($"{def.Title}: {def.Supplier.First}'s stash isn't at a dead drop.");
                    // A null StashDrop is stored as "1", so the stored value is never null once
                    // written.
                    FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");
                }
                _introDone = true;
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: the supplier ({e.Message})."); _introDone = true; }
        }

        static bool _deliveriesOn;

        // Turn van deliveries (the Deliveries app) on for her, once.
        static void EnsureDeliveries(LabSupplierNpc npc)
        {
            if (_deliveriesOn) return;
            try
            {
                Supplier s = npc?.gameObject != null ? npc.gameObject.GetComponent<Supplier>() : null;
                if (s == null) return;
                if (!s.DeliveriesEnabled)
                {
                    s.EnableDeliveries(null);
                    Kit.Log?.Msg($"{LabHost.Def.Title}: {LabHost.Def.Supplier.First} delivers by van (Deliveries app).");
                }
                // When enabling does not stick, this stays false and is retried on the next pass;
                // after a failure it is set to true so the failure is not repeated.
                _deliveriesOn = s.DeliveriesEnabled;
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: turning on van deliveries ({e.Message})."); _deliveriesOn = true; }
        }

        static string OneStopIntro(LabDef def)
        {
            // Said when she supplies more than this archive's own list.
            return $"Hey, it's {def.Supplier.First}. I supply every lab in town now: " +
                   "stations and supplies for all of them. Open the Deliveries app, " +
                   "order whatever you need in bulk and my van brings it to your " +
                   "loading bay. No loading bay? Text me an order and I'll leave it " +
                   "at a drop.";
        }

        /// <summary>
        /// Whether this copy speaks for the catalogue: the LSD Lab always does;
        /// any other copy does only while no loaded LSD Lab has been found
        /// (after a minute without one, the answer stays yes).
        /// </summary>
        internal static bool IsMasterSupplier()
        {
            if (LabHost.Def == null) return false;
            // The title must match exactly, case included.
            if (LabHost.Def.Title == "LSD Lab") return true;
            if (_masterRunning < 0)
            {
                try
                {
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        string an = asm.GetName().Name;
                        if (an == null || !an.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                        // A loaded LSD Lab is recognised by its LabHost.Def being non-null, not
                        // merely by its type existing.
                        Type t = asm.GetType("DP_LsdLab.DordeTia.LabHost", throwOnError: false);
                        if (t == null) continue;
                        if (t.GetField("Def", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                                ?.GetValue(null) != null) { _masterRunning = 1; break; }
                    }
                }
                catch { }
                // Time.unscaledTime counts from game start, so the search runs on every call for
                // the first minute, then settles on "no LSD Lab" for the rest of the session.
                if (_masterRunning < 0 && Time.unscaledTime > 60f) _masterRunning = 0;
            }
            // Returns true both while still looking and after giving up; only a found LSD Lab
            // (_masterRunning 1) makes this copy step aside.
            return _masterRunning != 1;
        }
        static int _masterRunning = -1;

        /// <summary>
        /// Where this archive's supplier stash is, as the game words it, without
        /// its trailing period; null when unknown or still at its starting location.
        /// </summary>
        internal static string StashWhere()
        {
            try
            {
                Supplier s = SupplierNpc?.gameObject != null ? SupplierNpc.gameObject.GetComponent<Supplier>() : null;
                SupplierStash st = s != null ? s.Stash : null;
                string desc = st != null ? st.locationDescription : null;
                // A description containing "starting location" counts as unknown.
                if (string.IsNullOrWhiteSpace(desc) || desc.Contains("starting location")) return null;
                // TrimEnd drops every trailing period, so "by the shed.." becomes "by the shed".
                return desc.Trim().TrimEnd('.');
            }
            catch { return null; }
        }

        /// <summary>Dev key: the nearest customer offers a deal now, and it is logged.</summary>
        public static void DevCustomer()
        {
            try
            {
                Il2CppScheduleOne.PlayerScripts.Player local = Il2CppScheduleOne.PlayerScripts.Player.Local;
                LabCustomerNpc best = null;
                float bd = float.MaxValue;
                foreach (LabCustomerNpc c in Customers)
                {
                    if (c?.gameObject == null) continue;
                    // With no local player every distance is 0, so the first live customer is
                    // chosen.
                    float d = local != null ? (c.gameObject.transform.position - local.transform.position).sqrMagnitude : 0f;
                    if (d < bd) { bd = d; best = c; }
                }
                if (best == null)
                {
                    Kit.Log?.Msg($"Dev: no {LabHost.Def.Title} customers ({Customers.Count}).");
                    return;
                }
                if (!best.Relationship.IsUnlocked)
                    best.Relationship.Unlock(NPCRelationship.UnlockType.DirectApproach, true);
                bool offered = best.Customer.ForceDealOffer();
                Vector3 at = best.gameObject.transform.position;
                string sells = "";
                try { sells = best.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>()?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; }
                catch { }
                Kit.Log?.Msg($"Dev: {best.FirstName} {best.LastName} at {at}, deal offered {offered}: {sells}. " +
                             $"Spots: {string.Join(" ", Spots(LabHost.Def.Region, 0))}");
                FortifyApi.Notify(LabHost.Def.Title, best.FirstName + " wants a deal (test).");
            }
            catch (Exception e) { Kit.Log?.Warning("Dev customer: " + e.Message); }
        }
    }
}
