using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using DP_DmtLab.ElleFen;
using DP_DmtLab.ZenroLix;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using S1API.Entities;
using S1API.Map;
using UnityEngine;

namespace DP_DmtLab.DordeTia;

/// <summary>
/// The lab's npcs: the shared supplier, the lab's customers and the
/// walkable spots they use.
/// </summary>
internal static class LabNpcs
{
    /// <summary>
    /// The item ids this lab wants the shared supplier to sell: its
    /// stations, its items and its pack.
    /// </summary>
    public static IEnumerable<string> SupplierItems()
    {
        LabDef d = LabHost.Def;
        // Ids come lazily in this order: stations, items, then the pack. LabHost.Def is read when
        // enumeration starts.
        foreach (StationSpec s in d.Stations) yield return s.Id;
        foreach (ItemDef i in d.Items) yield return i.Id;
        if (d.Pack != null) yield return d.Pack.Id;
    }

    public static void Dress(NPCPrefabBuilder.AvatarDefaultsBuilder av, PersonSpec p)
    {
        av.Gender = p.Gender;
        av.Height = p.Height;
        av.Weight = p.Weight;
        av.SkinColor = p.Skin;
        // The eyelids take the skin colour, so they blend with the face.
        av.LeftEyeLidColor = p.Skin;
        av.RightEyeLidColor = p.Skin;
        av.EyeBallTint = Color.white;
        av.PupilDilation = 0.7f;
        // A gender value above 0.5 gets smaller, thinner eyebrows.
        av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1f;
        av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
        // A null hair path becomes an empty string.
        av.HairPath = p.Hair ?? "";
        av.HairColor = p.HairCol;
        av.WithFaceLayer(p.Face, Color.black);
        av.WithBodyLayer(p.Top, p.TopCol);
        av.WithBodyLayer(p.Bottom, p.BottomCol);
        av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
        // Face, top, bottom and shoes are always layered. Head, chest and neck are added only when
        // set.
        if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
        if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
        if (p.Neck != null) av.WithAccessoryLayer(p.Neck, p.NeckCol);
    }

    // Walkable spots per region: the customer stand points of the game's
    // delivery locations, built once per region and cached, with a few
    // known points as a fallback.
    private static Vector3 V(float x, float y, float z) => new(x, y, z);

    private static readonly Dictionary<Region, List<Vector3>> SpotCache = new();
    private static readonly Dictionary<Region, Vector3[]> Known = new()
    {
        [Region.Northtown] = new[] { V(-79.2f, -3.9f, 131.8f), V(-47.3f, -5f, 164.3f), V(-25.6f, -4f, 158.6f), V(-22.5f, -3.9f, 145.9f), V(-3.5f, -4.01f, 118.9f), V(-30.8f, 0.0f, 112.7f), V(-55.8f, 0.1f, 104.3f), V(-35.2f, 0.0f, 84.7f), V(-45.1f, 0.1f, 74.2f) },
        [Region.Westville] = new[] { V(-75.2f, -2.5f, 40.5f), V(-136.8f, -5.3f, 19.9f), V(-136.8f, -3.9f, 41.5f), V(-110.4f, -4f, 54.9f), V(-62.2f, -2.5f, 41.9f), V(-143.4f, -3.9f, 114.3f), V(-142.2f, -3.3f, 106.2f), V(-177.3f, -3.8f, 92f), V(-85.1f, -5.4f, 66.7f) },
        [Region.Downtown] = new[] { V(-10.1f, 0.0f, 88.5f), V(8.1f, 0.1f, 93f), V(46.7f, 0.0f, 101.5f), V(46f, 0.09f, 67.2f), V(-11.7f, 0.06f, 34.6f), V(0.9f, 0.0f, -5.3f), V(-32.7f, -2.4f, 16.8f) },
        [Region.Docks] = new[] { V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f), V(-54.6f, -2.4f, -85.2f), V(-10.4f, 0.0f, -115.6f), V(-11.3f, -4.46f, -2.3f) },
        [Region.Suburbia] = new[] { V(83.4f, 4f, -122.3f), V(80.3f, 0.0f, -21f), V(111.1f, 4f, -112.5f), V(19.6f, 0.0f, -83.4f), V(47.4f, 0.0f, -4.9f), V(75.7f, 4f, -77.9f), V(39.8f, 0.0f, -42.2f) },
        [Region.Uptown] = new[] { V(80.0f, 0.0f, 36.6f), V(123.7f, 0.1f, 22.8f), V(108.4f, 0.0f, 69.5f), V(71.7f, 0.09f, 24.6f), V(81.2f, 0.09f, 67f), V(136.1f, 0.0f, 31.1f) },
    };

    public static Vector3[] Spots(Region region, int index)
    {
        // A list is never cached empty, because the four fallback points below always fill it. So
        // each region is built at most once after the game yields a result.
        if (!SpotCache.TryGetValue(region, out List<Vector3> list) || list.Count == 0)
        {
            list = new List<Vector3>();
            try
            {
                Map map = UnityEngine.Object.FindObjectOfType<Map>();
                var dl = (Il2CppReferenceArray<DeliveryLocation>?)map?.GetRegionData(region)?.RegionDeliveryLocations;
                for (int i = 0; dl != null && i < dl.Length; i++)
                {
                    DeliveryLocation d = dl[i];
                    if (d != null && d.CustomerStandPoint != null)
                        list.Add(d.CustomerStandPoint.position);
                }
            }
            catch (Exception e)
            {
                Kit.Log?.Warning($"{LabHost.Def.Title}: finding spots in {region} ({e.Message}).");
            }
            // The known points are used only when the game's delivery locations give no stand
            // point at all.
            if (list.Count == 0 && Known.TryGetValue(region, out Vector3[]? k)) list.AddRange(k);
            if (list.Count == 0)
            {
                list.Add(new Vector3(-53.6f, 1.065f, 67.8f));
                list.Add(new Vector3(-28.06f, 1.065f, 62.07f));
                list.Add(new Vector3(-42f, 1.065f, 65f));
                list.Add(new Vector3(-60f, 1.065f, 62f));
                Kit.Log?.Warning(LabHost.Def.Title + ": no spots found in " + region + "; using Northtown.");
            }
            else if (FortifyApi.DevKeys)
            {
                Kit.Log?.Msg($"{LabHost.Def.Title}: {list.Count} spots in {region}.");
            }
            SpotCache[region] = list;
        }
        // Each index takes three spots from a window of four, skipping the third, and the window
        // moves two places per index. With 9 spots and index 1, b is 2 and the spots are 2, 3 and
        // 5. With 5 spots and index 3, b is 6 and the spots are 1, 2 and 4. With a single spot,
        // all three are the same point.
        int n = list.Count, b = index * 2;
        return new[] { list[b % n], list[(b + 1) % n], list[(b + 3) % n] };
    }

    /// <summary>
    /// For building the Known table: every region's delivery stand points,
    /// the supplier's state and the dead drops of this save, sampled from
    /// inside the game.
    /// </summary>
    public static void DevDump()
    {
        // The dump runs once per session, and only with dev keys on.
        if (_dumped || !FortifyApi.DevKeys) return;
        try
        {
            Map map = UnityEngine.Object.FindObjectOfType<Map>();
            if (map == null) return;
            // This is set only once a Map exists, so calls made before the map loads try again
            // later.
            _dumped = true;
            foreach (EMapRegion r in Enum.GetValues(typeof(EMapRegion)))
            {
                var dl = (Il2CppReferenceArray<DeliveryLocation>?)map.GetRegionData(r)?.RegionDeliveryLocations;
                var sb = new StringBuilder();
                for (int i = 0; dl != null && i < dl.Length; i++)
                {
                    Vector3? p = dl[i]?.CustomerStandPoint?.position;
                    // The format matches the V(...) entries of the Known table, so logged points
                    // can be pasted in.
                    if (p != null) sb.Append($" ({p.Value.x:0.0}f,{p.Value.y:0.00}f,{p.Value.z:0.0}f)");
                }
                Kit.Log?.Msg($"Spots {r}:{sb}");
            }

            if (SupplierNpc != null)
            {
                S1API.Shops.Shop? shop = SupplierNpc.Supplier.Shop;
                string cap = "?";
                try
                {
                    Supplier? sup = SupplierNpc.gameObject.GetComponent<Supplier>();
                    if (sup != null) cap = "$" + sup.GetDeadDropLimit().ToString("N0");
                }
                catch { }
                Kit.Log?.Msg(
                    $"Supplier {SupplierNpc.FirstName}: {SupplierNpc.Supplier.Status}, order limit now {cap}, shop '{shop?.Name}' sells {string.Join(", ", shop?.GetItemIds() ?? Array.Empty<string>())}. Stash: {StashWhere() ?? "(not a dead drop)"}.");
            }

            foreach (var d in S1API.DeadDrops.DeadDropManager.All)
                Kit.Log?.Msg(
                    $"Drop {d.Name} [{d.Region}] ({d.Position.x:0},{d.Position.y:0},{d.Position.z:0}) '{d.Description}' {d.GUID}");
        }
        catch (Exception e)
        {
            // A failed dump is also marked done, so the warning appears only once.
            _dumped = true;
            Kit.Log?.Warning("Spots dump: " + e.Message);
        }
    }


    // ---- the supplier and the lab staff that ride on its work ---------------

    /// <summary>Resets the supplier and customer state for a fresh save.</summary>
    public static void Reset()
    {
        // The master search result and the dev dump flag are kept across saves.
        _deliveriesOn = false;
        SupplierNpc = null;
        Customers.Clear();
        _introAt = -1f;
        _introDone = false;
        _game.Clear();
        // A count of -1 matches no customer count, so the next link always rebuilds.
        _gameFor = -1;
        Locals.Reset();
        LabMarks.Reset();
    }

    private static void LinkLocals()
    {
        if (Customers.Count == 0) return;
        // The game NPC list is rebuilt only when the customer count changes. Otherwise the cached
        // list is reused every frame.
        if (_gameFor != Customers.Count)
        {
            _gameFor = Customers.Count;
            _game.Clear();
            foreach (LabCustomerNpc lc in Customers)
            {
                Il2CppScheduleOne.NPCs.NPC? n = lc?.gameObject != null ? lc.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
                if (n != null) _game.Add(n);
            }
        }

        Locals.Keep(_game, LabHost.Def.Title);
        LabMarks.Update(_game);
    }

    /// <summary>Once a second, keeps the supplier's capsule collider enabled only while he is visible.</summary>
    private static void KeepSupplierTidy()
    {
        // Unscaled time keeps the once-a-second check running at the same pace whatever the game's
        // time scale.
        if (Time.unscaledTime < _nextTidy) return;
        _nextTidy = Time.unscaledTime + 1f;
        try
        {
            GameObject? so = SupplierNpc?.gameObject;
            Il2CppScheduleOne.NPCs.NPC? sn = so != null ? so.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
            var cc = Schedule2.NpcCompat.Cap(sn?.Movement);
            if (cc != null && cc.enabled != sn.isVisible) cc.enabled = sn.isVisible;
        }
        catch { }
    }

    /// <summary>The supplier comes in on his own: his relationship is unlocked, then he texts one intro and the location of his stash (a dead drop). Once per save ("Intro", "Stash").</summary>
    public static void Update()
    {
        KeepSupplierTidy();
        LinkLocals();

        // Only the lab that hosts the shared supplier does the supplier's work.
        if (!IsMasterSupplier()) { return; }
        if (_introDone || Time.unscaledTime < _next) return;
        // While the lab is gated shut, this checks again every five seconds.
        if (LabHost.Def != null && !Schedule2.Game.Gate.LabOpen(LabHost.Def.Title)) { _next = Time.unscaledTime + 5f; return; }
        _next = Time.unscaledTime + 2f;
        LabSupplierNpc? s = SupplierNpc;
        if (s == null) return;

        // A co-op guest only gets the supplier unlocked; the texts are the host's.
        if (!FortifyApi.IsHost)
        {
            try
            {
                // Once the guest's relationship shows as unlocked, the next pass marks the work
                // done.
                if (!s.Relationship.IsUnlocked) { s.Supplier.Unlock(); Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " is in your contacts."); }
                else _introDone = true;
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": adding the supplier for a co-op guest (" + e.Message + ")."); _introDone = true; }
            return;
        }

        try
        {
            LabDef def = LabHost.Def;
            if (!s.Relationship.IsUnlocked)
            {
                s.Supplier.Unlock();
                // After the unlock this returns. The next pass, two seconds later, turns on
                // deliveries, and the intro waits six seconds from the unlock.
                if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                return;
            }

            EnsureDeliveries(s);
            if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
            if (Time.unscaledTime < _introAt) return;

            if (FortifyApi.GetData("Intro") != "1")
            {
                // The one-stop intro is sent only when other labs add items beyond this lab's own
                // list.
                s.SendTextMessage(
                    AllLabItems().Count > new List<string>(SupplierItems()).Count ? OneStopIntro(def) : def.SupplierIntro,
                    null, 1f, true);
                // The "Intro" flag makes the intro once per save. The stash text follows four
                // seconds later.
                FortifyApi.SetData("Intro", "1");
                Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + " texted you.");
                _introAt = Time.unscaledTime + 4f;
                return;
            }
            string drop = FortifyApi.GetData("Stash");
            // Older saves store "1" here, so it is read as the old stash drop. The stash text is
            // sent again only if the drop has since changed.
            if (drop == "1") drop = def.OldStashDrop ?? def.StashDrop; // older saves stored only a flag
            // "Stash" holds the name of the drop last told to the player. A differing drop,
            // ignoring case, triggers a new stash text.
            if (!string.Equals(drop, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
            {
                string? where = StashWhere();
                // The game may not have placed the stash yet, so this waits up to 40 seconds after
                // the intro time before giving up.
                if (where == null && Time.unscaledTime - _introAt < 40f) return;
                if (where != null && !string.IsNullOrEmpty(def.StashText))
                {
                    s.SendTextMessage(def.StashText.Replace("{where}", where), null, 1f, true);
                    Kit.Log?.Msg($"{def.Title}: {def.Supplier.First}'s stash is {where}.");
                }
                else
                    Kit.Log?.Warning(def.Title + ": " + def.Supplier.First + "'s stash isn't at a dead drop.");
                // The drop is stored even when no text was sent, so a missing stash is reported
                // once and not retried.
                FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");
            }

            _introDone = true;
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": the supplier (" + e.Message + ")."); _introDone = true; }
    }

    /// <summary>Turns on the supplier's van deliveries, once.</summary>
    private static void EnsureDeliveries(LabSupplierNpc npc)
    {
        if (_deliveriesOn) return;
        try
        {
            Supplier? sp = npc?.gameObject != null ? npc.gameObject.GetComponent<Supplier>() : null;
            if (sp == null) return;
            if (!sp.DeliveriesEnabled)
            {
                sp.EnableDeliveries(null);
                Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " delivers by van (Deliveries app).");
            }

            // The flag follows the real state, so an enable that did not take is tried again on
            // the next call. A thrown error stops the retries.
            _deliveriesOn = sp.DeliveriesEnabled;
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": turning on van deliveries (" + e.Message + ")."); _deliveriesOn = true; }
    }

    /// <summary>
    /// True when this lab does the shared supplier's work: it is the
    /// master lab itself, or no loaded assembly holds a master whose
    /// LabHost.Def is set.
    /// </summary>
    internal static bool IsMasterSupplier()
    {
        if (LabHost.Def == null) return false;
        // The lab titled "LSD Lab" is always the master.
        if (LabHost.Def.Title == "LSD Lab") return true;
        if (_masterRunning < 0)
        {
            // Look for the master's LabHost with its Def filled in.
            try
            {
                Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < all.Length; i++)
                {
                    string? n = all[i].GetName().Name;
                    if (n == null || !n.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                    // The master is recognised by its LabHost type in an assembly named
                    // "EldeLio.", and only once that type's static Def field is set.
                    Type? h = all[i].GetType("DP_LsdLab.DordeTia.LabHost", false);
                    if (h != null && h.GetField("Def", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                            ?.GetValue(null) != null) { _masterRunning = 1; break; }
                }
            }
            catch { }
            // After a minute without a master, stop looking.
            if (_masterRunning < 0 && Time.unscaledTime > 60f) _masterRunning = 0;
        }

        // Both "not found yet" and "none found" make this lab the master. Only a confirmed master
        // elsewhere hands the work over.
        return _masterRunning != 1;
    }

    /// <summary>
    /// Every item id the shared supplier may carry in this save: each
    /// lab's list, read reflectively from every loaded lab assembly, and
    /// this lab's own.
    /// </summary>
    internal static List<string> AllLabItems()
    {
        var set = new List<string>();
        // Ids are deduplicated ignoring case. The first spelling and the order of discovery are
        // kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A non-master asks only its own lab; the master gathers every lab.
        if (!IsMasterSupplier())
        {
            foreach (string id in SupplierItems())
                if (seen.Add(id)) set.Add(id);
            return set;
        }

        try
        {
            Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
            for (int a = 0; a < all.Length; a++)
            {
                string? an = all[a].GetName().Name;
                if (an == null || !an.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                Type[] types;
                try { types = all[a].GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                for (int i = 0; i < types.Length; i++)
                {
                    var t = types[i];
                    if (t == null || t.Name != "LabNpcs") continue;
                    // This matches LabNpcs in a namespace "DordeTia" or one ending in ".DordeTia",
                    // in any "EldeLio." assembly.
                    if (t.Namespace == null || (t.Namespace != "DordeTia" && !t.Namespace.EndsWith(".DordeTia", StringComparison.Ordinal))) continue;
                    try
                    {
                        var m = t.GetMethod("SupplierItems", BindingFlags.Public | BindingFlags.Static);
                        if (m?.Invoke(null, null) is IEnumerable<string> ids)
                            foreach (string id in ids)
                                if (id != null && seen.Add(id)) set.Add(id);
                    }
                    catch { }
                }
            }
        }
        catch { }

        // This lab's own items are added last, so they are present even when reflection finds
        // nothing.
        foreach (string id in SupplierItems())
            if (seen.Add(id)) set.Add(id);
        return set;
    }

    /// <summary>The first text when the shop carries other labs' equipment too: one stop for supplies and apparatus.</summary>
    private static string OneStopIntro(LabDef def)
        => "Hey, it's " + def.Supplier.First
           + ". I supply every lab in town now: stations and supplies for all of them. Open the"
           + " Deliveries app, order whatever you need in bulk and my van brings it to your loading"
           + " bay. No loading bay? Text me an order and I'll leave it at a drop.";

    /// <summary>The game's own words about where the supplier's stash is,
    /// or null when it is not at a dead drop; phrases about a "starting
    /// location" are left out.</summary>
    internal static string? StashWhere()
    {
        try
        {
            GameObject? n = SupplierNpc?.gameObject;
            Supplier? sup = n != null ? n.GetComponent<Supplier>() : null;
            SupplierStash? st = sup != null ? sup.Stash : null;
            string? loc = st != null ? st.locationDescription : null;
            // A description mentioning the "starting location" is treated as not a dead drop.
            if (string.IsNullOrWhiteSpace(loc) || loc.Contains("starting location")) return null;
            // The trailing period is dropped because the text is spliced into a sentence in place
            // of {where}.
            return loc.Trim().TrimEnd('.');
        }
        catch { return null; }
    }

    /// <summary>Dev: makes the lab customer nearest the player offer a deal.</summary>
    public static void DevCustomer()
    {
        try
        {
            Il2CppScheduleOne.PlayerScripts.Player? pl = Il2CppScheduleOne.PlayerScripts.Player.Local;
            LabCustomerNpc? best = null;
            float bd = float.MaxValue;
            foreach (LabCustomerNpc lc in Customers)
            {
                if (lc?.gameObject == null) continue;
                // Without a local player, every distance is 0, so the first customer with a game
                // object is chosen.
                float d = pl != null ? (lc.gameObject.transform.position - pl.transform.position).sqrMagnitude : 0;
                if (d < bd)
                {
                    bd = d;
                    best = lc;
                }
            }

            if (best == null)
            {
                Kit.Log?.Msg($"Dev: no {LabHost.Def.Title} customers ({Customers.Count}).");
                return;
            }

            if (!best.Relationship.IsUnlocked) best.Relationship.Unlock();
            bool ok = best.Customer.ForceDealOffer();
            Vector3 pos = best.gameObject.transform.position;
            string what = "";
            try { what = best.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>()?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; } catch { }
            Kit.Log?.Msg(
                $"Dev: {best.FirstName} {best.LastName} at {pos}, deal offered {ok}: {what}. Spots: {string.Join(" ", Spots(LabHost.Def.Region, 0))}");
            FortifyApi.Notify(LabHost.Def.Title, best.FirstName + " wants a deal (test).");
        }
        catch (Exception e)
        {
            Kit.Log?.Warning("Dev customer: " + e.Message);
        }
    }

    internal static readonly List<LabCustomerNpc> Customers = new();
    internal static LabSupplierNpc? SupplierNpc;
    private static bool _deliveriesOn;

    private static float _introAt = -1f;
    private static readonly List<Il2CppScheduleOne.NPCs.NPC> _game = new();
    private static int _gameFor = -1;

    /// <summary>1 when the master lab's host is loaded, 0 when none was found after a minute, -1 while still looking.</summary>
    private static int _masterRunning = -1;
    private static float _nextTidy;
    private static float _next;
    private static bool _introDone;
    private static bool _dumped;
}
