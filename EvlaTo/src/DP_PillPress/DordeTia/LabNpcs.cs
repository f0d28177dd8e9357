using System;
using System.Collections.Generic;

using SX = DP_PillPress.Schedule2.NpcCompat;
using DP_PillPress.ZenroLix;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Handover;
using MelonLoader;
using S1API.DeadDrops;
using S1API.Entities;
using S1API.Map;
using S1API.Messaging;
using UnityEngine;
using EMapRegion = Il2CppScheduleOne.Map.EMapRegion;
using Time = UnityEngine.Time;

namespace DP_PillPress.DordeTia;

/// <summary>
/// The shared NPCs of the lab suite: one supplier who stocks every booted
/// lab's stations and supplies, and the customers whose game NPCs feed the
/// locals and the map marks. The LSD lab keeps the supplier whenever it is
/// loaded; without it, each lab keeps its own.
/// </summary>
internal static class LabNpcs
{
    internal static LabSupplierNpc? SupplierNpc;
    internal static readonly List<LabCustomerNpc> Customers = new();

    private static float _next;
    private static float _introAt = -1f;
    private static bool _introDone;
    private static bool _dumped;
    private static float _nextTidy;

    // Van deliveries are switched on (see EnsureDeliveries).
    private static bool _deliveriesOn;

    // Fallback delivery points per region, used when the map yields none.
    private static readonly Dictionary<Region, Vector3[]> Known = new()
    {
        [Region.Northtown] = new[]
        {
            V(-79.2f, -3.9f, 131.8f), V(-47.3f, -5f, 164.3f),
            V(-25.6f, -4f, 158.6f), V(-22.5f, -3.9f, 145.9f),
            V(-3.5f, -4.01f, 118.9f), V(-30.8f, 0f, 112.7f),
            V(-55.8f, 0.1f, 104.3f), V(-35.2f, 0f, 84.7f),
            V(-45.1f, 0.1f, 74.2f),
        },
        [Region.Westville] = new[]
        {
            V(-75.2f, -2.5f, 40.5f), V(-136.8f, -5.3f, 19.9f),
            V(-136.8f, -3.9f, 41.5f), V(-110.4f, -4f, 54.9f),
            V(-62.2f, -2.5f, 41.9f), V(-143.4f, -3.9f, 114.3f),
            V(-142.2f, -3.3f, 106.2f), V(-177.3f, -3.8f, 92f),
            V(-85.1f, -5.4f, 66.7f),
        },
        [Region.Downtown] = new[]
        {
            V(-10.1f, 0f, 88.5f), V(8.1f, 0.1f, 93f),
            V(46.7f, 0f, 101.5f), V(46f, 0.09f, 67.2f),
            V(-11.7f, 0.06f, 34.6f), V(0.9f, 0f, -5.3f),
            V(-32.7f, -2.4f, 16.8f),
        },
        [Region.Docks] = new[]
        {
            V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f),
            V(-54.6f, -2.4f, -85.2f), V(-10.4f, 0f, -115.6f),
            V(-11.3f, -4.46f, -2.3f),
        },
        [Region.Suburbia] = new[]
        {
            V(83.4f, 4f, -122.3f), V(80.3f, 0f, -21f),
            V(111.1f, 4f, -112.5f), V(19.6f, 0f, -83.4f),
            V(47.4f, 0f, -4.9f), V(75.7f, 4f, -77.9f),
            V(39.8f, 0f, -42.2f),
        },
        [Region.Uptown] = new[]
        {
            V(80f, 0f, 36.6f), V(123.7f, 0.1f, 22.8f),
            V(108.4f, 0f, 69.5f), V(71.7f, 0.09f, 24.6f),
            V(81.2f, 0.09f, 67f), V(136.1f, 0f, 31.1f),
        },
    };

    private static Vector3 V(float x, float y, float z) => new(x, y, z);

    /// <summary>Dresses an avatar from a person spec: body, face and clothes.</summary>
    public static void Dress(NPCPrefabBuilder.AvatarDefaultsBuilder av, PersonSpec p)
    {
        av.Gender = p.Gender;
        av.Height = p.Height;
        av.Weight = p.Weight;
        av.SkinColor = p.Skin;
        // Both eyelids take the skin color.
        av.LeftEyeLidColor = p.Skin;
        av.RightEyeLidColor = p.Skin;
        av.EyeBallTint = Color.white;
        av.PupilDilation = 0.7f;
        // Above 0.5, brows are smaller and thinner: 0.85 and 0.6 against 1 and 0.9.
        av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1f;
        av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
        av.HairPath = p.Hair ?? "";
        av.HairColor = p.HairCol;
        av.WithFaceLayer(p.Face, Color.black);
        av.WithBodyLayer(p.Top, p.TopCol);
        av.WithBodyLayer(p.Bottom, p.BottomCol);
        av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
        // Shoes are always layered; head, chest and neck only when given.
        if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
        if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
        if (p.Neck != null) av.WithAccessoryLayer(p.Neck, p.NeckCol);
    }

    // Every World Map point that can receive a delivery, cached per region.
    private static readonly Dictionary<Region, List<Vector3>> SpotCache = new();

    /// <summary>
    /// Three delivery points for the customer of <paramref name="index"/>,
    /// taken from the region's handover spots.
    /// </summary>
    public static Vector3[] Spots(Region region, int index)
    {
        // A cached list is never empty, so each region is looked up once. Reset leaves this cache
        // alone, so spots outlive a new save.
        if (!SpotCache.TryGetValue(region, out var list) || list.Count == 0)
        {
            list = new List<Vector3>();
            try
            {
                // The game's own spots, straight from the map: every
                // delivery location in the region with a customer stand.
                var map = UnityEngine.Object.FindObjectOfType<Map>();
                var spots = map?.GetRegionData(region)?.RegionDeliveryLocations;
                for (int s = 0; spots != null && s < spots.Length; s++)
                {
                    var dl = spots[s];
                    if (dl != null && dl.CustomerStandPoint != null)
                        list.Add(dl.CustomerStandPoint.position);
                }
            }
            catch (Exception ex)
            {
                Kit.Log?.Warning($"{LabHost.Def.Title}: finding spots in {region} ({ex.Message}).");
            }
            if (list.Count == 0 && Known.TryGetValue(region, out var known))
                list.AddRange(known);
            if (list.Count == 0)
            {
                // Last resort, so the cached list is never empty and the modulo in the return
                // never divides by zero.
                list.Add(new Vector3(-53.6f, 1.065f, 67.8f));
                list.Add(new Vector3(-28.06f, 1.065f, 62.07f));
                list.Add(new Vector3(-42f, 1.065f, 65f));
                list.Add(new Vector3(-60f, 1.065f, 62f));
                Kit.Log?.Warning(
                    $"{LabHost.Def.Title}: no spots found in {region}; using Northtown.");
            }
            else if (ElleFen.FortifyApi.DevKeys)
            {
                Kit.Log?.Msg(
                    $"{LabHost.Def.Title}: {list.Count} spots in {region}.");
            }
            SpotCache[region] = list;
        }

        // Three spots per customer, starting two apart per index.
        int d = list.Count, i = index * 2;
        // Customer n starts at spot 2n and takes the next one and the one three on. With 9 spots,
        // index 4 gives i = 8 and spots 8, 0 and 2. Neighbouring customers share a spot, since (i
        // + 3) is the next customer's (i + 1). With fewer than four spots the three can repeat.
        // The index must be non-negative, because % keeps the sign of a negative left side.
        return new[] { list[i % d], list[(i + 1) % d], list[(i + 3) % d] };
    }

    /// <summary>
    /// DevKeys only: the real handover spots of every region, as (x, y, z),
    /// the supplier's trade state and every dead drop.
    /// </summary>
    public static void DevDump()
    {
        if (_dumped || !ElleFen.FortifyApi.DevKeys) return;
        try
        {
            var map = UnityEngine.Object.FindObjectOfType<Map>();
            if (map == null) return;
            // Set only once the map exists, so the dump retries until a map is loaded. Reset never
            // clears it, so it runs once per session.
            _dumped = true;
            foreach (EMapRegion r in Enum.GetValues(typeof(EMapRegion)))
            {
                var spots = map.GetRegionData(r)?.RegionDeliveryLocations;
                var sb = new System.Text.StringBuilder();
                for (int s = 0; spots != null && s < spots.Length; s++)
                    if (spots[s]?.CustomerStandPoint?.position is { } v)
                        sb.Append($" ({v.x:0.0}f,{v.y:0.00}f,{v.z:0.0}f)");
                Kit.Log?.Msg($"Spots {r}:{sb}");
            }

            // The supplier's trade surface: what he sells, his order limit
            // and his stash.
            var sup = SupplierNpc;
            if (sup != null)
            {
                var shop = sup.Supplier.Shop;
                string order = "?";
                try
                {
                    var gs = sup.gameObject.GetComponent<Supplier>();
                    if (gs != null) order = "$" + gs.GetDeadDropLimit().ToString("N0");
                }
                catch { }
                Kit.Log?.Msg($"Supplier {sup.FirstName}: {sup.Supplier.Status}, " +
                    $"order limit now {order}, " +
                    $"shop '{shop?.Name}' sells {string.Join(", ", shop?.GetItemIds() ?? Array.Empty<string>())}. " +
                    $"Stash: {StashWhere() ?? "(not a dead drop)"}.");
            }

            // Every dead drop in the game.
            foreach (var dd in DeadDropManager.All)
                Kit.Log?.Msg($"Drop {dd.Name} [{dd.Region}] " +
                    $"({dd.Position.x:0},{dd.Position.y:0},{dd.Position.z:0}) " +
                    $"'{dd.Description}' {dd.GUID}");
        }
        catch (Exception ex)
        {
            // Set here too, so a failing dump is not repeated every call.
            _dumped = true;
            Kit.Log?.Warning("Spots dump: " + ex.Message);
        }
    }

    /// <summary>New save: forget the NPCs so their state starts over.</summary>
    public static void Reset()
    {
        // A new save turns van deliveries on again.
        _deliveriesOn = false;
        SupplierNpc = null;
        Customers.Clear();
        _introAt = -1f;
        _introDone = false;
        _game.Clear();
        // -1 forces a rebuild on the next LinkLocals.
        _gameFor = -1;
        Locals.Reset();
        LabMarks.Reset();
    }

    // The customers' game NPCs, rebuilt whenever the customer count changes.
    private static readonly List<Il2CppScheduleOne.NPCs.NPC> _game = new();
    private static int _gameFor = -1;

    /// <summary>
    /// Whether this lab keeps the shared supplier: the LSD lab always does;
    /// another lab does unless the LSD lab's assembly has booted, found by
    /// reflection since the labs ship without project links.
    /// </summary>
    internal static bool IsMasterSupplier()
    {
        if (LabHost.Def == null) return false;
        // The title must match exactly, or the LSD lab would look for itself by reflection.
        if (LabHost.Def.Title == "LSD Lab") return true;
        // While unknown, every call rescans the loaded assemblies, and Update calls this every
        // frame.
        if (_masterRunning < 0)
        {
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var n = asm.GetName().Name ?? "";
                    if (!n.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                    var t = asm.GetType("DP_LsdLab.DordeTia.LabHost", false);
                    if (t == null) continue;
                    var f = t.GetField("Def", System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    // A non-null Def is the sign that the LSD lab has booted.
                    if (f?.GetValue(null) != null)
                    {
                        _masterRunning = 1;
                        break;
                    }
                }
            }
            catch { }
            // No LSD lab after a minute: stop looking.
            if (_masterRunning < 0 && Time.unscaledTime > 60f) _masterRunning = 0;
        }
        // Both "not known yet" and "not running" return true. During the first minute every lab
        // acts as master until the LSD lab's Def is seen.
        return _masterRunning != 1;
    }

    // -1 not known yet, 1 the LSD lab is running, 0 it is not.
    private static int _masterRunning = -1;

    /// <summary>
    /// Every booted suite lab's items, unioned, for the master; a lab that
    /// is not the master lists only its own.
    /// </summary>
    internal static List<string> AllLabItems()
    {
        var all = new List<string>();
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Not the master: only this lab's own items.
        if (!IsMasterSupplier())
        {
            foreach (var id in SupplierItems()) if (have.Add(id)) all.Add(id);
            return all;
        }
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var an = asm.GetName().Name ?? "";
                if (!an.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
                Type?[] ts;
                // Keep the types that did load. The nulls this leaves are skipped below.
                try { ts = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { ts = e.Types; }
                foreach (var t in ts)
                {
                    if (t == null || t.Name != "LabNpcs" || t.Namespace == null) continue;
                    // This also finds this lab's own LabNpcs. The case-insensitive set drops its
                    // repeats.
                    if (t.Namespace != "DordeTia" &&
                        !t.Namespace.EndsWith(".DordeTia", StringComparison.Ordinal)) continue;
                    try
                    {
                        // Siblings find this method by name. It must stay public, static,
                        // parameterless and return IEnumerable<string>, or that lab's items
                        // silently drop out.
                        if (t.GetMethod("SupplierItems",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                            ?.Invoke(null, null) is IEnumerable<string> ids)
                        {
                            // SupplierItems is lazy, so anything it throws surfaces here, inside
                            // this try.
                            foreach (var id in ids)
                                if (id != null && have.Add(id)) all.Add(id);
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        // Added last, so this lab's own items are listed even when every reflective call failed.
        foreach (var id in SupplierItems()) if (have.Add(id)) all.Add(id);
        return all;
    }

    /// <summary>
    /// This lab's station, item and pack ids, so the siblings can list
    /// them without a build-time project link.
    /// </summary>
    public static IEnumerable<string> SupplierItems()
    {
        // Def must be set; the reflective callers catch what a null throws.
        var d = LabHost.Def;
        foreach (var s in d.Stations) yield return s.Id;
        foreach (var it in d.Items) yield return it.Id;
        if (d.Pack != null) yield return d.Pack.Id;
    }

    private static void LinkLocals()
    {
        // With no customers, locals and marks are not touched at all.
        if (Customers.Count == 0) return;
        // Keyed on the count alone, so the list is rebuilt only when customers are added or
        // removed.
        if (_gameFor != Customers.Count)
        {
            _gameFor = Customers.Count;
            _game.Clear();
            foreach (var c in Customers)
            {
                // A customer without a game NPC is left out, so _game can be shorter than
                // Customers.
                var n = c?.gameObject != null
                    ? c.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
                if (n != null) _game.Add(n);
            }
        }

        Locals.Keep(_game, LabHost.Def.Title);
        LabMarks.Update(_game);
    }

    // Once a second, the supplier's capsule collider follows whether his
    // NPC is visible.
    private static void KeepSupplierTidy()
    {
        if (Time.unscaledTime < _nextTidy) return;
        _nextTidy = Time.unscaledTime + 1f;
        try
        {
            var go = SupplierNpc?.gameObject;
            var npc = go != null ? go.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
            var cap = SX.Cap(npc?.Movement);
            // Written only on a change, once a second.
            if (cap != null && cap.enabled != npc!.isVisible) cap.enabled = npc.isVisible;
        }
        catch { }
    }

    public static void Update()
    {
        KeepSupplierTidy();
        LinkLocals();
        // Only the master keeps the shared supplier.
        if (!IsMasterSupplier()) return;
        if (_introDone || Time.unscaledTime < _next) return;
        // A closed lab is rechecked every 5 s; otherwise each pass is 2 s apart.
        if (LabHost.Def != null && !Schedule2.Game.Gate.LabOpen(LabHost.Def.Title))
        {
            _next = Time.unscaledTime + 5f;
            return;
        }
        _next = Time.unscaledTime + 2f;
        var supplier = SupplierNpc;
        if (supplier == null) return;
        // Co-op guest: the supplier is host-owned, but the guest's phone
        // needs him unlocked before it shows him.
        if (!ElleFen.FortifyApi.IsHost)
        {
            try
            {
                // The unlock pass returns; the next pass sees him unlocked and finishes. A guest
                // never gets the texts.
                if (!supplier.Relationship.IsUnlocked)
                {
                    supplier.Supplier.Unlock();
                    Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " is in your contacts.");
                }
                else _introDone = true;
            }
            catch (Exception ex)
            {
                // Never retry forever on a guest.
                Kit.Log?.Warning(
                    LabHost.Def.Title + ": adding the supplier for a co-op guest (" + ex.Message + ").");
                _introDone = true;
            }
            return;
        }

        // Host: unlock the supplier, turn on deliveries, then send the
        // intro text and the stash text, each once per save.
        try
        {
            var def = LabHost.Def;
            if (!supplier.Relationship.IsUnlocked)
            {
                supplier.Supplier.Unlock();
                // Returning here moves deliveries and texts to a later tick, once the unlock has
                // taken.
                if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
                return;
            }
            EnsureDeliveries(supplier);
            if (_introAt < 0f) _introAt = Time.unscaledTime + 6f;
            if (Time.unscaledTime < _introAt) return;
            if (ElleFen.FortifyApi.GetData("Intro") != "1")
            {
                // A one-stop supplier: first contact with more than this
                // lab's stock leads with the catalog.
                supplier.SendTextMessage(
                    AllLabItems().Count > new List<string>(SupplierItems()).Count
                        ? OneStopIntro(def) : def.SupplierIntro);
                ElleFen.FortifyApi.SetData("Intro", "1");
                Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + " texted you.");
                // Also restarts the clock that the 40-second stash wait counts from.
                _introAt = Time.unscaledTime + 4f;
                return;
            }
            // Older saves stored "1" here; read that as the old home drop.
            string prior = ElleFen.FortifyApi.GetData("Stash");
            // A missing key gives a prior that differs from a non-null stash drop, so the stash
            // text is sent. If both are null, nothing is sent.
            if (prior == "1") prior = def.OldStashDrop ?? def.StashDrop;
            if (!string.Equals(prior, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
            {
                // The stash changed: text where it is, waiting up to 40
                // seconds for the game to name the place.
                var where = StashWhere();
                // Update polls every 2 s, so this retries until the place is named or 40 s pass.
                // After that the save is marked anyway.
                if (where == null && Time.unscaledTime - _introAt < 40f) return;
                if (where != null && !string.IsNullOrEmpty(def.StashText))
                {
                    supplier.SendTextMessage(def.StashText.Replace("{where}", where));
                    Kit.Log?.Msg($"{def.Title}: {def.Supplier.First}'s stash is {where}.");
                }
                else
                {
                    Kit.Log?.Warning(def.Title + ": " + def.Supplier.First + "'s stash isn't at a dead drop.");
                }
                // With no stash drop "1" is stored, which the legacy branch above maps back to a
                // drop.
                ElleFen.FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");
            }
            _introDone = true;
        }
        catch (Exception ex)
        {
            Kit.Log?.Warning(LabHost.Def.Title + ": the supplier (" + ex.Message + ").");
            // Any failure ends the intro for this save, so it is not retried every 2 s.
            _introDone = true;
        }
    }

    /// <summary>
    /// Turns on the supplier's van deliveries once. Failure is a warning,
    /// never fatal.
    /// </summary>
    private static void EnsureDeliveries(LabSupplierNpc npc)
    {
        if (_deliveriesOn) return;
        try
        {
            var sup = npc?.gameObject != null
                ? npc.gameObject.GetComponent<Supplier>() : null; // game script
            // The flag stays false, so the next pass tries again.
            if (sup == null) return; // next tick
            if (!sup.DeliveriesEnabled)
            {
                sup.EnableDeliveries(null);
                Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First +
                    " delivers by van (Deliveries app).");
            }
            // Set from the game's state, so a call that did not take is retried.
            _deliveriesOn = sup.DeliveriesEnabled;
        }
        catch (Exception ex)
        {
            // Don't try again.
            Kit.Log?.Warning(LabHost.Def.Title + ": turning on van deliveries (" + ex.Message + ").");
            // After a failure, later passes skip this.
            _deliveriesOn = true;
        }
    }

    /// <summary>His suite, every item: one phone for all of them.</summary>
    private static string OneStopIntro(LabDef def) =>
        "Hey, it's " + def.Supplier.First + ". I supply every lab in town " +
        "now: stations and supplies for all of them. Open the Deliveries " +
        "app, order whatever you need in bulk and my van brings it to " +
        "your loading bay. No loading bay? Text me an order and I'll " +
        "leave it at a drop.";

    /// <summary>
    /// Where the supplier's stash is, from the game's location text; null
    /// when unknown or still at its starting location.
    /// </summary>
    internal static string? StashWhere()
    {
        try
        {
            var go = SupplierNpc?.gameObject;
            var sup = go != null ? go.GetComponent<Supplier>() : null;  // game script
            var st = sup != null ? sup.Stash : null;
            var loc = st != null ? st.locationDescription : null;
            // The "starting location" text means no stash place yet. The trailing period is
            // trimmed so the text fits into StashText's {where}.
            if (string.IsNullOrWhiteSpace(loc) || loc!.Contains("starting location")) return null;
            return loc!.Trim().TrimEnd('.');
        }
        catch { return null; }
    }

    // Dev: forces a deal offer from the customer nearest the player and
    // logs his spots.
    public static void DevCustomer()
    {
        try
        {
            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            LabCustomerNpc? best = null;
            float bd = float.MaxValue;
            // Nearest customer to the player.
            foreach (var c in Customers)
            {
                if (c?.gameObject == null) continue;
                // With no player every distance is 0, so the first customer with a game object
                // wins.
                float d = player != null
                    ? (c.gameObject.transform.position - player.transform.position).sqrMagnitude : 0f;
                if (d < bd) { bd = d; best = c; }
            }
            var cust = best;
            if (cust == null)
            {
                Kit.Log?.Msg($"Dev: no {LabHost.Def.Title} customers ({Customers.Count}).");
                return;
            }
            if (!cust.Relationship.IsUnlocked)
                cust.Relationship.Unlock(S1API.Entities.NPCRelationship.UnlockType.DirectApproach, true);
            var ok = cust.Customer.ForceDealOffer();
            var p = cust.gameObject.transform.position;
            string offer = "";
            try { offer = cust.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>()
                    ?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; } catch { }
            Kit.Log?.Msg($"Dev: {cust.FirstName} {cust.LastName} at {p}, deal offered {ok}: {offer}. " +
                $"Spots: {string.Join(" ", Spots(LabHost.Def.Region, 0))}");
            ElleFen.FortifyApi.Notify(LabHost.Def.Title, cust.FirstName + " wants a deal (test).");
        }
        catch (Exception ex) { Kit.Log?.Warning("Dev customer: " + ex.Message); }
    }
}
