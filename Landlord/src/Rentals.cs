/*
 * Keeps this world's leases in one static dictionary keyed by property code and moves each lease
 * through the listed, rented and leaving stages. Update runs only on the host and calls DayCheck
 * once per new in-game day, which seats tenants, pays every week now due and frees places whose
 * notice has run out. Loaded must run before Update does anything. Loaded reads the world's JSON
 * file, Save writes it back, and Reset empties the state when the player leaves the world. Two
 * Harmony patches read the same dictionary: one locks outside doors and the other refuses the sale
 * of any place that has a lease. Every change to the leases bumps Version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
using Il2Cpp = Il2CppScheduleOne;
using Il2CppScheduleOne.GameTime;
using Il2CppFishNet;

namespace Landlord
{
    // One place on the market or already rented out.
    // Stage: 0 free, 1 listed and waiting for a tenant, 2 rented, 3 the tenant is leaving.
    internal sealed class Lease
    {
        /// <summary>
        /// Stored as an int so the JSON holds a plain number, and cast to Stage wherever it is
        /// read.
        /// </summary>
        public int Stage { get; set; }
        public int Day { get; set; }          // the day your tenant moves in / for the 7 days in, when the rent comes in / the day they leave
        public int Since { get; set; }        // when they moved in
        /// <summary>
        /// Grows by each payment's total, including a single catch-up payment that covers several
        /// weeks.
        /// </summary>
        public float Paid { get; set; }       // what they've paid you so far
    }

    // One save: the leases of this world only. Version lets an old file be recognised later on.
    internal sealed class SaveFile
    {
        public string Created { get; set; }    // which world this file belongs to; a folder can hold more than one
        public int Version { get; set; } = 1;
        /// <summary>
        /// The code here never stores stage 0: a free place simply has no entry.
        /// </summary>
        public Dictionary<string, Lease> Leases { get; set; } = new Dictionary<string, Lease>();
    }

    internal static class Rentals
    {
        // Rent is a flat weekly cut of the building's price, the same whatever the property is worth.
        public const float RentShare = 0.05f;
        /// <summary>
        /// Written inside the world's own save folder, so each world keeps its own copy.
        /// </summary>
        private const string FileName = "EldeLio_Landlord.json";

        /// <summary>
        /// Replaced wholesale on load and on reset; every other method edits it in place.
        /// </summary>
        private static SaveFile _data = new SaveFile();
        /// <summary>
        /// False until Loaded finishes, and false again after Reset; Update and Save do nothing
        /// while it is false.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// The day DayCheck last ran for. int.MinValue means no check has run yet in this world, so
        /// the first tick after a load always runs one.
        /// </summary>
        private static int _lastDay = int.MinValue;
        /// <summary>
        /// Measured in unscaled time, so pausing or changing the game's time scale doesn't stop the
        /// checks.
        /// </summary>
        private static float _nextTick;
        // Goes up on every change to the leases.
        public static int Version;

        /// <summary>
        /// Keys that have already been warned about. The set is never cleared, so each key warns at
        /// most once per game session.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// True only on a client that isn't also the server, that is, a guest in another player's
        /// game. If the network check throws, the player is treated as the host.
        /// </summary>
        public static bool IsGuest
        {
            get
            {
                try { return InstanceFinder.IsClient && !InstanceFinder.IsServer; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Whole in-game days elapsed, or 0 if the time manager can't be reached.
        /// </summary>
        public static int Today
        {
            get { try { return Il2Cpp.DevUtilities.NetworkSingleton<TimeManager>.Instance.ElapsedDays; } catch { return 0; } }
        }

        /// <summary>
        /// The first failure for a key is logged and every later one is swallowed, so a fault in a
        /// per-tick path appears once instead of every half second.
        /// </summary>
        public static void WarnOnce(string key, Exception ex)
        {
            if (Warned.Add(key))
                LandlordMod.Log?.Warning("Landlord: " + key + " (" + ex.Message + ").");
        }

        // Owned places that can be rented out: not the starting ones, nothing free, no businesses and no sewer office.
        public static List<Il2Cpp.Property.Property> Owned()
        {
            var list = new List<Il2Cpp.Property.Property>();
            try
            {
                var props = Il2Cpp.Property.Property.OwnedProperties;
                for (int i = 0; i < props.Count; i++)
                {
                    var p = props[i];
                    // A price of zero or less would give no rent, so those places are skipped
                    // along with the default ones.
                    if (p == null || p.OwnedByDefault || p.Price <= 0) continue;
                    // TryCast returns null unless the Il2Cpp object really is that subtype, which
                    // a plain C# type test would not detect.
                    if (p.TryCast<Il2Cpp.Property.Business>() != null) continue;
                    if (p.TryCast<Il2Cpp.Property.SewerOffice>() != null) continue; // not really a place you'd keep a tenant in
                    list.Add(p);
                }
            }
            catch (Exception e) { WarnOnce("property list", e); }
            // If reading the list fails, the places gathered so far are returned, which may be
            // none.
            return list;
        }

        public static string Name(Il2Cpp.Property.Property p)
        {
            // Falls back to the code when the display name is empty, and to a generic phrase if
            // reading either one throws.
            try { return string.IsNullOrEmpty(p.PropertyName) ? p.PropertyCode : p.PropertyName; }
            catch { return "a property"; }
        }

        /// <summary>
        /// Example: a price of 12,000 gives 12,000 × 0.05 = $600 a week.
        /// </summary>
        public static float Rent(Il2Cpp.Property.Property p) { return Mathf.Round(p.Price * RentShare); }

        // Leftover items and workers have to be cleared out before a place is listed.
        public static int Items(Il2Cpp.Property.Property p) { try { return p.BuildableItems != null ? p.BuildableItems.Count : 0; } catch { return 0; } }
        /// <summary>
        /// Both counts return 0 on a null list or on a failure, and List treats a 0 as an empty
        /// place that is ready to list.
        /// </summary>
        public static int Workers(Il2Cpp.Property.Property p) { try { return p.Employees != null ? p.Employees.Count : 0; } catch { return 0; } }

        // The lease this save holds for a place, or null.
        public static Lease LeaseOf(Il2Cpp.Property.Property p)
        {
            // A null place has no lease. TryGetValue leaves l null when the code has no entry.
            if (p == null) return null;
            Lease l;
            _data.Leases.TryGetValue(p.PropertyCode, out l);
            return l;
        }

        public static Stage StageOf(Il2Cpp.Property.Property p)
        {
            // A place without an entry reads as Free.
            var l = LeaseOf(p);
            return l != null ? (Stage)l.Stage : Stage.Free;
        }

        /// <summary>
        /// Listed, rented and leaving all count as busy, which blocks both listing the place again
        /// and selling it.
        /// </summary>
        public static bool Busy(Il2Cpp.Property.Property p) { return StageOf(p) != Stage.Free; }

        // "List", not "Rent": Rent gives the weekly amount.
        public static string List(Il2Cpp.Property.Property p)
        {
            // The checks run in order, and the first one that fails becomes the message; nothing
            // changes unless every check passes.
            if (IsGuest) return "Only the host can rent out places.";
            if (p == null) return "That place is gone.";
            if (Busy(p)) return Name(p) + " is already on the market.";
            int items = Items(p), staff = Workers(p);
            if (items > 0 || staff > 0)
                return "Clear out " + Name(p) + " first: " + Plural(items, "item") + (staff > 0 ? " and " + Plural(staff, "worker") : "") + " still there.";
            // Next's upper bound is exclusive, so the wait is 1 to 3 days. Example: Today 5 and
            // days 2 give a move-in day of 7.
            int days = Rng.Next(1, 4);
            // Only a free place gets this far, so this adds a new entry and never replaces a live
            // lease.
            _data.Leases[p.PropertyCode] = new Lease { Stage = (int)Stage.Listed, Day = Today + days };
            Changed();
            return Name(p) + " is listed for $" + Rent(p).ToString("N0") + " a week. A tenant should move in within " + Plural(days, "day") + ".";
        }

        public static string Cancel(Il2Cpp.Property.Property p)
        {
            if (IsGuest) return "Only the host can change rentals.";
            var l = LeaseOf(p);
            // An empty string means there was nothing to cancel. A lease that is already leaving
            // also returns empty and keeps its date.
            if (l == null) return "";
            if (l.Stage == (int)Stage.Listed)
            {
                // A listed place has no tenant yet, so its entry is simply removed.
                Free(p);
                return "Took " + Name(p) + " off the market.";
            }
            if (l.Stage == (int)Stage.Rented)
            {
                // Notice keeps the lease, so the doors stay locked and sales stay blocked until
                // DayCheck frees the place on Day. Rent stops, because only the Rented stage pays.
                l.Stage = (int)Stage.Leaving;
                l.Day = Today + 2;
                Changed();
                return "Your tenant got notice. " + Name(p) + " is yours again in 2 days.";
            }
            return "";
        }

        /// <summary>
        /// Removing the entry is what makes a place free again; doors and sales follow, because
        /// both only check whether an entry exists.
        /// </summary>
        private static void Free(Il2Cpp.Property.Property p) { _data.Leases.Remove(p.PropertyCode); Changed(); }

        private static void Changed() { Version++; }

        private static string Plural(int n, string w) { return n + " " + w + (n == 1 ? "" : "s"); }

        // Twice a second, not every frame.
        public static void Update()
        {
            // Throttled to once every half second. _ready also blocks the gap between leaving one
            // world and loading the next.
            if (!_ready || Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.5f;
            // Guests never run the daily logic, so only the host pays rent.
            if (IsGuest) return;
            int today = Today;
            // DayCheck runs once per change of day number. A jump of several days, as with
            // DevDays, still makes a single call, and that call catches up on everything due.
            if (today == _lastDay) return;
            _lastDay = today;
            DayCheck(today);
        }

        private static void DayCheck(int today)
        {
            // The loop walks the owned list rather than the dictionary, so Free can remove entries
            // during the loop.
            foreach (var p in Owned())
            {
                var l = LeaseOf(p);
                if (l == null) continue;
                if (l.Stage == (int)Stage.Listed && today >= l.Day)
                {
                    // Day is set to today so the rent loop just below pays the first week on
                    // move-in day.
                    l.Stage = (int)Stage.Rented;
                    l.Since = today;
                    l.Day = today;
                    Notify("New tenant", "Someone moved into " + Name(p) + ".");
                    Changed();
                }
                if (l.Stage == (int)Stage.Rented)
                {
                    // If more than one week went by since the last check, every week is paid, up to a year.
                    int n = 0;
                    // Each week whose due day has been reached is paid. Example: Day 17 and today
                    // 24 give n = 2 (days 17 and 24) and leave Day at 31. A gap longer than 52
                    // weeks is paid for 52 weeks here, and the rest carries over to the next day's
                    // check.
                    while (today >= l.Day && n < 52) { n++; l.Day += 7; }
                    if (n > 0)
                    {
                        // One transaction covers all the weeks being caught up.
                        float amount = Rent(p) * n;
                        Pay(p, amount, n);
                        l.Paid += amount;
                        Changed();
                    }
                }
                else if (l.Stage == (int)Stage.Leaving && today >= l.Day)
                {
                    // The notice day has come, so the entry is removed and the place is free
                    // again.
                    Free(p);
                    Notify("Tenant moved out", Name(p) + " is yours again.");
                }
            }

            // Leases of places that are no longer owned are dropped.
            var own = new HashSet<string>();
            // Owned() also leaves out businesses, default places and free places, so a lease on
            // any place that stops qualifying is dropped along with leases on sold ones.
            foreach (var p in Owned()) own.Add(p.PropertyCode);
            var gone = new List<string>();
            // The codes are collected first because removing from a dictionary while enumerating
            // its keys throws.
            foreach (var code in _data.Leases.Keys) if (!own.Contains(code)) gone.Add(code);
            foreach (var code in gone) { _data.Leases.Remove(code); Changed(); }
        }

        /// <summary>
        /// Rent goes into the online balance through the game's money manager, labelled with the
        /// place and with how many weeks it covers. If the payment fails, only one warning is
        /// logged.
        /// </summary>
        private static void Pay(Il2Cpp.Property.Property p, float amount, int weeks)
        {
            try
            {
                Il2Cpp.DevUtilities.NetworkSingleton<Il2Cpp.Money.MoneyManager>.Instance.CreateOnlineTransaction(
                    "Rent: " + Name(p), amount, 1f, weeks == 1 ? "Weekly rent" : weeks + " weeks of rent");
                Notify("Rent paid", Name(p) + ": $" + amount.ToString("N0") + " paid into your bank account.");
                LandlordMod.Log?.Msg("Rent for " + Name(p) + ": $" + amount.ToString("N0") + ".");
            }
            catch (Exception e) { WarnOnce("paying rent", e); }
        }

        /// <summary>
        /// Shows a game notification with the app's icon. If the notifications manager isn't there,
        /// nothing is shown.
        /// </summary>
        public static void Notify(string title, string text)
        {
            try
            {
                var n = Il2Cpp.DevUtilities.Singleton<Il2Cpp.UI.NotificationsManager>.Instance;
                if (n != null) n.SendNotification(title, text, LandlordApp.Icon, 5f, false);
            }
            catch (Exception e) { WarnOnce("notification", e); }
        }

        // --- The actual eviction, so the tenant really can't get back in -----------------------
        //
        // A postfix on PropertyDoorController.CanPlayerAccess refuses the outside doors of a place
        // on the market or rented out, with its own reason string.
        private static readonly System.Collections.Generic.Dictionary<IntPtr, string> DoorHome = new System.Collections.Generic.Dictionary<IntPtr, string>();

        /// <summary>
        /// Targets the overload that takes a door side and a by-ref reason string. If patching
        /// fails, doors work as normal and one warning is logged.
        /// </summary>
        public static void PatchDoors(HarmonyLib.Harmony h)
        {
            try
            {
                var door = AccessTools.Method(typeof(Il2Cpp.Building.Doors.PropertyDoorController), "CanPlayerAccess",
                    new Type[] { typeof(Il2Cpp.Doors.EDoorSide), typeof(string).MakeByRefType() });
                h.Patch(door, postfix: new HarmonyMethod(typeof(Rentals), nameof(DoorPost)));
            }
            catch (Exception e) { WarnOnce("door lock", e); }
        }

        /// <summary>
        /// Maps a door to the code of the property it sits under, caching the answer by native
        /// pointer so the parent search runs once per door. A door with no property is cached as
        /// null too.
        /// </summary>
        private static string HomeOf(Il2Cpp.Doors.DoorController d)
        {
            IntPtr key = d.Pointer;
            string code;
            if (DoorHome.TryGetValue(key, out code)) return code;
            code = null;
            try
            {
                var p = d.GetComponentInParent<Il2Cpp.Property.Property>();
                if (p != null) code = p.PropertyCode;
            }
            catch { }
            DoorHome[key] = code;
            return code;
        }

        /// <summary>
        /// Runs after the game's own check, so it can only turn an allowed entry into a refused one
        /// and never opens a locked door.
        /// </summary>
        public static void DoorPost(Il2Cpp.Doors.DoorController __instance, Il2Cpp.Doors.EDoorSide side, ref string reason, ref bool __result)
        {
            try
            {
                // Only a door that would open from outside, and only while some place has a lease.
                if (!__result || side != Il2Cpp.Doors.EDoorSide.Exterior || __instance == null || _data.Leases.Count == 0) return;
                // Doors are only looked up while some lease exists, so the cache fills lazily.
                var code = HomeOf(__instance);
                if (code != null && _data.Leases.ContainsKey(code))
                {
                    __result = false;
                    // LockedDoors counts doors by this exact string, so the two must match.
                    reason = "Rented out";
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks each door, inactive ones included, whether it would open from outside, and counts
        /// the ones refused with this mod's reason.
        /// </summary>
        public static int LockedDoors(Il2Cpp.Property.Property p)
        {
            int n = 0;
            string reason = null;
            try { foreach (var d in p.GetComponentsInChildren<Il2Cpp.Building.Doors.PropertyDoorController>(true)) if (!d.CanPlayerAccess(Il2Cpp.Doors.EDoorSide.Exterior, ref reason) && reason == "Rented out") n++; }
            catch { }
            return n;
        }

        // --- Works with Sell Property ----------------------------------------------------------
        // If that mod is loaded, its Sell is stopped for a place that is on the market or rented out.
        public static void PatchSellProperty(HarmonyLib.Harmony h)
        {
            try
            {
                // Searches every loaded assembly by type name, so no compile-time reference to the
                // other mod is needed.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type realty = null;
                    // GetType can throw on some assemblies; those assemblies are skipped.
                    try { realty = asm.GetType("SellProperty.Realty"); } catch { }
                    if (realty == null) continue;
                    var sell = AccessTools.Method(realty, "Sell", new Type[] { typeof(Il2Cpp.Property.Property) });
                    if (sell == null) continue;
                    // A prefix, so SellPre can cancel the sale before the original method runs.
                    h.Patch(sell, prefix: new HarmonyMethod(typeof(Rentals), nameof(SellPre)));
                    _sellLinked = true;
                    LandlordMod.Log?.Msg("Works with Sell Property: rented places can't be sold until the tenant leaves.");
                }
            }
            catch (Exception e) { WarnOnce("Sell Property link", e); }
        }
        /// <summary>
        /// Set once a Sell method has been patched, so LinkLate doesn't patch it a second time.
        /// </summary>
        private static bool _sellLinked;
        /// <summary>
        /// Makes LinkLate try only once per game session, however many worlds are loaded
        /// afterwards.
        /// </summary>
        private static bool _sellTried;

        // Tried once more on the first load, in case Sell Property wasn't loaded yet when this mod started.
        private static void LinkLate()
        {
            if (_sellLinked || _sellTried) return;
            _sellTried = true;
            // The late patch is made under its own Harmony id.
            PatchSellProperty(new HarmonyLib.Harmony("EldeLio.Landlord.Sell"));
        }

        public static bool SellPre(Il2Cpp.Property.Property p, ref string __result)
        {
            // Returning false skips the original Sell and hands its caller this message through
            // __result. Any error lets the sale go ahead.
            try { if (p != null && Busy(p)) { __result = Name(p) + " has a tenant. Evict them in the Landlord app first."; return false; } }
            catch { }
            return true;
        }

        // --- Its own small save file, next to the other game files in the world's folder ------

        private static string Folder()
        {
            // Null when no world is loaded or the manager can't be reached; Loaded and Save then
            // skip the file.
            try { return Il2Cpp.DevUtilities.Singleton<Il2Cpp.Persistence.LoadManager>.Instance?.LoadedGameFolderPath; }
            catch { return null; }
        }

        private static string Created(string folder)
        {
            // The save's creation date from its metadata file, to tell one save's leases from another's.
            try
            {
                string path = Path.Combine(folder, "Metadata.json");
                if (System.IO.File.Exists(path))
                {
                    using (var doc = JsonDocument.Parse(System.IO.File.ReadAllText(path)))
                    {
                        JsonElement e;
                        // ToString gives the element's text. A missing key or an unreadable file
                        // returns null, and the world then counts as unknown.
                        if (doc.RootElement.TryGetProperty("CreationDate", out e)) return e.ToString();
                    }
                }
            }
            catch { }
            return null;
        }

        // Called by S1API once the save you're in has finished loading (GameLifecycle.OnLoadComplete).
        public static void Loaded()
        {
            // Starts from an empty state so a failed read never keeps the previous world's leases.
            // _lastDay is reset so the next tick runs a check for today.
            _data = new SaveFile();
            _lastDay = int.MinValue;
            // The cache is cleared so door objects from an earlier scene are never answered from
            // it.
            DoorHome.Clear();
            try
            {
                string folder = Folder();
                if (folder != null)
                {
                    string path = Path.Combine(folder, FileName);
                    string created = Created(folder);
                    if (System.IO.File.Exists(path))
                    {
                        // Property names must match SaveFile's exactly, because the default
                        // serializer options are case-sensitive.
                        var saved = JsonSerializer.Deserialize<SaveFile>(System.IO.File.ReadAllText(path));
                        // A file from another world is left alone.
                        if (saved != null && (saved.Created == null || created == null || saved.Created == created)) _data = saved;
                    }
                    // A saved file is also accepted when either date is unknown. Stamping the
                    // current date here means the next Save tags the file with this world.
                    _data.Created = created;
                }
            }
            catch (Exception e) { WarnOnce("reading rentals", e); }
            // A file whose Leases is null would otherwise break every lookup.
            if (_data.Leases == null) _data.Leases = new Dictionary<string, Lease>();
            // Set even if reading failed, so a world with an unreadable file starts with no
            // leases.
            _ready = true;
            // Bumped so anything that compares Version sees the new data.
            Changed();
            if (_data.Leases.Count > 0) LandlordMod.Log?.Msg("Rentals: " + _data.Leases.Count + " place(s) on the market or rented.");
            LinkLate();
        }

        // Called by S1API just before the game and mods save the world (GameLifecycle.OnSaveStart).
        public static void Save()
        {
            // Guests never write the file. Neither does a session that never finished loading,
            // since that would overwrite the file with an empty set.
            if (IsGuest || !_ready) return;
            try
            {
                string folder = Folder();
                if (folder == null) return;
                // The whole file is overwritten each time with indented JSON.
                System.IO.File.WriteAllText(Path.Combine(folder, FileName), JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e) { WarnOnce("saving rentals", e); }
        }

        // Called by S1API just before leaving the world (GameLifecycle.OnPreSceneChange), so a stale
        // leases dictionary doesn't hang around in the menu.
        public static void Reset()
        {
            // Stops Update and Save until the next Loaded.
            _ready = false;
            _data = new SaveFile();
            DoorHome.Clear();
            Changed();
        }

        // --- Dev console ----------------------------------------------------------------------
        public static string DevInfo()
        {
            // Builds one line: the day, then each place's price, item and worker counts and lease
            // state, then the locked door count and the online balance.
            var sb = "day " + Today + "; ";
            foreach (var p in Owned())
            {
                var l = LeaseOf(p);
                sb += Name(p) + " $" + p.Price.ToString("N0") + " items " + Items(p) + " workers " + Workers(p) + " -> " + (l != null ? ((Stage)l.Stage).ToString() + " day " + l.Day + " paid " + l.Paid : "free") + "; ";
            }
            // Owned() is read a second time to count the locked doors.
            int locked = 0; foreach (var p in Owned()) locked += LockedDoors(p);
            return sb + "locked doors " + locked + "; online $" + (Il2Cpp.DevUtilities.NetworkSingleton<Il2Cpp.Money.MoneyManager>.Instance?.onlineBalance ?? 0f).ToString("N0");
        }

        private static Il2Cpp.Property.Property Find(string key)
        {
            // Matches the code, or the name with spaces removed, both case-insensitive; the first
            // match wins. Example: a place named Blue House is found by bluehouse.
            key = key.ToLowerInvariant();
            foreach (var p in Owned()) if (p.PropertyCode.ToLowerInvariant() == key || Name(p).Replace(" ", "").ToLowerInvariant() == key) return p;
            return null;
        }

        /// <summary>
        /// Goes through the same List and Cancel as the app, so the same checks apply.
        /// </summary>
        public static string DevList(string code) { var p = Find(code); return p == null ? "no " + code : List(p); }
        public static string DevEvict(string code) { var p = Find(code); return p == null ? "no " + code : Cancel(p); }

        public static string DevDays(string n)
        {
            try
            {
                var tm = Il2Cpp.DevUtilities.NetworkSingleton<TimeManager>.Instance;
                // int.Parse throws on bad text, and the message is returned instead of a result.
                int add = int.Parse(n);
                // Moving the day forward lets Update's next tick run DayCheck, which pays every
                // week now due.
                tm.ElapsedDays += add;
                return "day now " + tm.ElapsedDays;
            }
            catch (Exception e) { return "days: " + e.Message; }
        }

        public static string DevSell(string code)
        {
            // Calls the other mod's Sell directly with the found place, so SellPre's refusal shows
            // up in the returned text.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var realty = asm.GetType("SellProperty.Realty");
                if (realty == null) continue;
                var p = Find(code);
                if (p == null) return "no " + code;
                var r = AccessTools.Method(realty, "Sell", new Type[] { typeof(Il2Cpp.Property.Property) }).Invoke(null, new object[] { p });
                return "sell says: " + r;
            }
            return "no Sell Property";
        }
    }
}
