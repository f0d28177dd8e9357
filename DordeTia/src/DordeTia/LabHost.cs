#nullable enable
using System;
using System.IO;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using ZenroLix;
using Placed = ZenroLix.Placement.Placed;

namespace DordeTia
{
    internal static class LabHost
    {
        /// <summary>
        /// Set once by Init; Holding, Update, OnGUI and the dev helpers read it, so none of them
        /// work before Init has run.
        /// </summary>
        public static LabDef Def = null!;
        static MelonPreferences_Entry<float> _price = null!;
        static MelonPreferences_Entry<float> _time = null!;
        static MelonPreferences_Entry<bool> _walk = null!;
        static MelonPreferences_Entry<bool> _workerMsgs = null!;
        static MelonPreferences_Entry<string> _stash = null!;
        /// <summary>
        /// Keeps a failing station screen to one warning per session instead of one per frame.
        /// </summary>
        static bool _guiWarned;

        /// <summary>
        /// Checked before the pref, so a reroute wins over the player's chosen stash.
        /// </summary>
        internal static string? Rerouted; // where this install's NpcRoute has moved the stash to (null = still here)

        /// <summary>Where THIS install's supplier's stash appears: the "supplier stash" pref
        /// if it names a real dead drop, else this install's own one. NpcRoute asks for it when
        /// another mod has asked to own the same walk.</summary>
        public static string StashDrop
        {
            get
            {
                // NpcRoute moves the stash somewhere else when another mod has asked to own the
                // same walk; follow it, so the deal still happens at that spot.
                if (!string.IsNullOrEmpty(Rerouted)) return Rerouted!;
                // A blank or whitespace-only pref means this install's own dead drop.
                var v = (_stash?.Value ?? "").Trim();
                if (v.Length > 0)
                {
                    var guid = DeadDrops.Guid(v);
                    if (guid != null) return guid;
                    // An unknown name isn't remembered: every read of StashDrop warns again and
                    // falls back.
                    Kit.Log?.Warning($"{Def.Title}: there's no dead drop called '{v}' (try one of: {DeadDrops.Names}). Using the usual one.");
                }
                return Def.StashDrop;
            }
        }

        // Each panel move or reading takes this long (game time).
        public static float TimeMult => _time?.Value ?? 1f;
        public static bool WorkersWalk => _walk?.Value ?? true;
        /// <summary>Whether a hired worker pings you about a station ("waiting on supplies", "shelf
        /// full") and about the restock deals. The stations' own screens still say what they're
        /// doing; this only stops the messages. Always in the mod's settings.</summary>
        public static bool WorkerMessages => _workerMsgs?.Value ?? true;

        /// <summary>Set up the whole lab for one install. Called once, from that install's Init_*.cs.</summary>
        public static void Init(MelonMod mod, LabDef def, HarmonyLib.Harmony harmony)
        {
            // Def is set first because the callbacks handed to Host.Init and everything after read
            // it rather than the parameter.
            Def = def;
            LabBalance.Apply(def);   // station times, output rates, starting stock and lists, before anything reads them
            LabQuality.AddHeavenly(def); // the Heavenly tier for every pack this install makes (when Quality Heavens is on)
            Host.Init(mod, def.Folder, def.Title, def.Prefix, null, Loaded, Unloaded);
            StashRoute.Hook(harmony);        // deliveries to the stash

            // Settings
            var cat = MelonPreferences.GetCategory(def.Folder) ?? MelonPreferences.CreateCategory(def.Folder, def.Title);
            _price = cat.CreateEntry("PriceMultiplier", 1f, "Price multiplier", "Multiplies the supplier's prices for the lab gear and supplies (1 = normal, 0 = free). Applies after a game restart.");
            _time = cat.CreateEntry("TimeMultiplier", 1f, "Time multiplier", "Multiplies how long each batch takes in game time (1 = normal, 0.5 = twice as fast).");
            _walk = cat.CreateEntry("WorkersWalk", true, "Workers walk over", "Workers walk to a station before loading or unloading it (off: they do it from wherever they are).");
            _workerMsgs = cat.CreateEntry("WorkerMessages", true, "Worker messages", "Phone messages from your workers at the lab's stations (waiting for supplies, shelf full) and the restock receipts. Off: no messages; each station's screen still shows what its worker is doing.");
            // Blank is the default, which StashDrop reads as Def.StashDrop.
            _stash = cat.CreateEntry("SupplierStash", "", "Supplier stash", $"Which dead drop the supplier's stash is at, if you want a different one (for example if another mod's supplier uses the same spot). Blank = {DeadDrops.NameOf(def.StashDrop)}. One of: {DeadDrops.Names}. Applies after a game restart.");
            // New since the pref file was first written: write it if it's not there yet.
            try { LabScreen.HandsOnPref = cat.CreateEntry("HandsOn", true, "Hands-on steps", "Loading a batch by hand plays the station's steps first (pour, stir, heat, timing), and how well you do changes the quality. Off: batches load straight away like before. Workers never do the steps."); } catch { }

            // A delegate, so the pref is read at each use; with no entry the multiplier is 1.
            Kit.PriceMultiplier = () => _price?.Value ?? 1f;
            Kit.Stores = Array.Empty<string>();   // no shop sells them

            // The first station's id names the notice icon; with no stations it gets null.
            ElleFen.FortifyApi.SetNotifyIcon(def.Stations.Length > 0 ? def.Stations[0].Id : null);

            // Register the placeables
            foreach (var ss in def.Stations)
            {
                // Stations are ground placed, turn in 90 degree steps, stack at most 2 and are
                // never sold in a shop; using one goes to LabStations.TryUse.
                Catalog.Add(new ItemSpec
                {
                    Id = ss.Id, Name = ss.Name, Kind = PlaceKind.Ground, Price = ss.Price,
                    RotateStep = 90f, StackLimit = 2, NotSold = true, IconColor = def.Accent,
                    BuildModel = () => LabModels.Station(ss), FitLift = 0.15f,
                    Description = ss.Description
                });
                Kit.Use[ss.Id] = LabStations.TryUse;
            }
            foreach (var id in def.Items)
            {
                Catalog.Add(new ItemSpec
                {
                    Id = id.Id, Name = id.Name, Kind = PlaceKind.Ground, Price = id.Price,
                    RotateStep = 0f, StackLimit = id.Stack, NotSold = true, IconColor = id.Color,
                    BuildModel = () => LabModels.Item(id), Description = id.Description,
                    // A loose one can still sit lying on its side (a cylinder is set upright either
                    // way), which the catalog's own picture just leaves loose. Give those a little
                    // single card instead, one copy tilted by hand. With any lean set, however many
                    // copies, everything uses that instead.
                    IconModel = (id.IconTilt.HasValue || id.IconCopies > 1) ? (() =>
                    {
                        var holder = new GameObject(Kit.Prefix + "Icon_" + id.Id);
                        // An IconCopies of zero or less still draws one copy.
                        int n = Math.Max(1, id.IconCopies);
                        // Copies are spread 0.028 apart and centred: with 3 they sit at -0.028, 0
                        // and 0.028 along x, and every second one is set 0.02 back.
                        for (int i = 0; i < n; i++)
                        {
                            var copy = LabModels.Item(id);
                            copy.transform.SetParent(holder.transform, false);
                            // A little fan when there are a few, a bigger one when there are a lot,
                            // and always the same every time for one item.
                            copy.transform.localPosition = new Vector3((i - (n - 1) * .5f) * .028f, 0f, (i % 2 == 0) ? 0f : .02f);
                            // All copies share one tilt; with no tilt set they stay upright.
                            copy.transform.localRotation = Quaternion.Euler(id.IconTilt ?? Vector3.zero);
                        }
                        return holder;
                    }) : null
                });
                // Holding gives the hint shown while one of these is in hand.
                Kit.CustomPlace[id.Id] = Holding;
            }

            Kit.Created += LabStations.OnCreated;
            Kit.Removed += LabStations.OnRemoved;
            Kit.CanPickUp = p => LabStations.CanPickUp(p);   // never take away someone else's item, or staff
            LabNet.Init();           // busy stations show it to everyone and stop a second pair using one

            // The big screen steals the controller and hides the hints while it's open
            Kit.Busy = () => LabScreen.Open;

            LabProducts.Init();
            LabProducts.Patch(harmony);
            LabPack.Patch(harmony);
            LabOrderList.Patch(harmony);
            AnyListed.Init(def.Title);   // ask for these by product, after the order list is made up
            SenderFix.Init(def.Title);   // one fix for "my message didn't go out" on the stock mods' sender
            // Set last, so OnGUI draws nothing if any step above threw.
            Host.Ok = true;
        }

        static void Loaded()
        {
            LabPmPictures.Loaded();
            AnyListed.Loaded();
        }

        static void Unloaded()
        {
            // Allowed to fail without stopping the rest of the teardown.
            try { OscarSales.Reset(); } catch { }
            // Closed before the station list is cleared, since the screen shows one of those
            // stations.
            if (LabScreen.Open) LabScreen.Close();
            LabStations.Reset();
            LabWorkers.Reset();
            LabNpcs.Reset();
            LabProducts.Reset();
        }

        /// <summary>
        /// Hinting while holding a lab item: which station takes it, what it makes into, and -
        /// pointing at a station itself - whether it can take the held item (badge plus hint),
        /// the way base capability items hint while a fitting station is in reach. No other mod
        /// owns this item (Shrooms Expansion doesn't now its engine item comes from the compat
        /// mod), so the hint can't double up on another mod's.
        /// </summary>
        static bool Holding(ItemSpec s, Camera cam, Player pl, out string? hint)
        {
            hint = null;
            // Aiming at a lab station of THIS install gets its own hint below - do that
            // before the generic "load it at a {station}" so pointing at the station itself
            // can say what's possible. Works for both loose and packed batches.
            if (Placement.Aim(cam, 3.5f, pl, out var stAim))
            {
                var p = Placement.FindPlaced(stAim.collider);
                // Only a station of this install answers here; anything else falls through to the
                // generic hint.
                if (p != null && Def.Station(p.Spec.Id) != null && LabStations.TryUse(p, stAim, out hint))
                    return true;
            }

            // If several stations take the item, the last one in Def.Stations is named.
            string? where = null;
            foreach (var ss in Def.Stations)
                foreach (var rp in ss.Recipes)
                    foreach (var input in rp.Inputs)
                        if (input.Item == s.Id) where = ss.Name;   // inputs only, not @outputs (the good bags would hint "load it")
            // Always returns true: a held lab item gets at least its name as the hint.
            hint = where != null
                ? $"{s.Name}: load it at a {where} (look at it and press {ElleFen.FortifyApi.UseKey})."
                : s.Name;
            return true;
        }

        public static void Update()
        {
            // Runs ahead of the Host.Update gate, so it happens even on frames where the rest is
            // skipped.
            try { LabPack.TryMake(); } catch { }

            try { LabSpecials.Tick(); } catch { }
            // Each part can be skipped by name through DevSkip and timed when Perf is on; a
            // skipped host update counts as false.
            long m0 = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0;
            bool kitOk = (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.Host"))
                ? Host.Update() : false;
            if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.Host.Update", m0);
            // When the host update is skipped or reports false, the lab parts, the UI capture and
            // the dev keys all wait for the next frame.
            if (!kitOk) return;
            try { ElleFen.Ui.Capture(); } catch { }
            // Any exception in here is logged by message only, at most once every 30 seconds of
            // real time.
            try
            {
                if (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.LabPack")) { long _t = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0; LabPack.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabPack.Update", _t); }
                if (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.LabProducts")) { long _t = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0; LabProducts.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabProducts.Update", _t); }
                if (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.LabPmPictures")) { long _t = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0; LabPmPictures.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabPmPictures.Update", _t); }
                if (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.LabStations")) { long _t = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0; LabStations.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabStations.Update", _t); }
                if (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.LabWorkers")) { long _t = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0; LabWorkers.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabWorkers.Update", _t); }
                if (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.LabScreen")) { long _t = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0; LabScreen.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabScreen.Update", _t); }
                if (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.LabNpcs")) { long _t = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0; LabNpcs.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabNpcs.Update", _t); }
                if (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.AnyListed")) { long _t = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0; AnyListed.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.AnyListed.Update", _t); }
                try { OscarSales.Update(); } catch { }

                // Dev keyboard shortcut: only together with Ctrl (held, or pressed a moment ago).
                if (ElleFen.FortifyApi.KeyHeld(KeyCode.LeftControl) || ElleFen.FortifyApi.KeyHeld(KeyCode.RightControl)
                    || ElleFen.FortifyApi.KeyDown(KeyCode.LeftControl) || ElleFen.FortifyApi.KeyDown(KeyCode.RightControl)) _ctrlAt = Time.unscaledTime;
                // Ctrl counts if seen within the last 0.3 s of unscaled time. With no stations
                // placed the key places and supplies them; after that it opens them one by one.
                if (ElleFen.FortifyApi.DevKeys && Time.unscaledTime - _ctrlAt < .3f && ElleFen.FortifyApi.KeyDown(Def.DevKey))
                {
                    if (LabStations.All.Count == 0) { DevPlace(); DevGive(); } else DevOpen();
                }
                LabNpcs.DevDump();
                StashRoute.DevTestOnce();
            }
            catch (Exception e) { if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; Kit.Log?.Warning(Def.Title + ": " + e.Message); } }
        }

        public static void OnGUI()
        {
            // Only in-game: not on the main menu, the logo or a loading screen
            if (!Host.Ok || !ElleFen.FortifyApi.InGame) return;

            // The station screen draws over everything while it's open
            try { if (LabScreen.Open) { LabScreen.Draw(); return; } }
            catch (Exception e) { if (!_guiWarned) { _guiWarned = true; Kit.Log?.Warning($"{Def.Title}: the station screen ({e})."); } }

            if (Schedule2.S2Core.DevSkip.Count <= 0 || !Schedule2.S2Core.DevSkip.Contains("DP.Hint")) Host.DrawHint();
        }

        /// <summary>
        /// A chime when one station finishes and the other short chime when work starts,
        /// so people know a panel wants attention without a screen up. Per-install tones.
        /// </summary>
        public static void Sound(Placed? p, bool start)
        {
            try
            {
                // Nothing plays without a placed object, and no clip is built until a sound is
                // first needed.
                if (p?.Go == null) return;
                // Each clip is made on first use and kept for later calls.
                var clip = start
                    ? (_start ??= Tone("lab_start", new[] { 523f, 659f }, .16f))          // C E
                    : (_done ??= Tone("lab_done", new[] { 784f, 659f, 988f }, .14f));    // G E B
                // Played one unit above the station at 0.45 volume.
                AudioSource.PlayClipAtPoint(clip, p.Go.transform.position + Vector3.up, .45f);
            }
            catch { }
        }
        static AudioClip? _start, _done;

        /// <summary>A station finished. Chime (and, if no one is watching, a phone note).</summary>
        public static void Done(LabStations.Station st)
        {
            // The chime always plays.
            Sound(st.P, false);
            // The phone note is sent only when there is a batch and no worker is on the job; a
            // worker's finish only chimes.
            if (st.Current != null && (st.Job == null || string.IsNullOrEmpty(st.Job.Worker)))
                ElleFen.FortifyApi.Notify(Def.Title, $"The {st.Spec.Name} is done: {st.ReadyCount} ready to take.");
        }

        static AudioClip Tone(string name, float[] notes, float each)
        {
            // At 44100 samples a second, the start chime gets 7056 samples per note (0.16 s) plus
            // an 8820-sample tail (a fifth of a second): 2 * 7056 + 8820 = 22932 samples.
            int perNote = (int)(44100 * each), tail = 44100 / 5, total = perNote * notes.Length + tail;
            var data = new float[total];
            for (int ni = 0; ni < notes.Length; ni++)
                for (int j = 0; j < perNote + tail && ni * perNote + j < total; j++)
                {
                    // Each note runs its own slot plus the tail, so it overlaps the notes after
                    // it; the envelope rises over 10 ms, then decays as e^(-9t).
                    float t = j / 44100f, env = Mathf.Clamp01(t / .01f) * Mathf.Exp(-t * 9f);
                    // Fundamental (2π) at 0.6 plus the octave (4π) at 0.15, then halved;
                    // overlapping notes are summed.
                    data[ni * perNote + j] += (Mathf.Sin(6.2831855f * notes[ni] * t) * .6f + Mathf.Sin(12.566371f * notes[ni] * t) * .15f) * env * .5f;
                }
            var clip = Schedule2.Game.Sfx.Create(Kit.Prefix + name, total, 1, 44100, false);
            Schedule2.Game.Sfx.SetData(clip, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(data), 0);
            // Kept loaded so unloading unused assets doesn't drop a cached clip.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        // Dev: loads of everything, like the module's own DevGive. The loose items aren't in
        // the order menu, so this is the way to have some to play with.
        public static void DevGive()
        {
            try
            {
                foreach (var st in Def.Stations)
                {
                    // Stations with no recipe get nothing.
                    if (st.Recipes.Length == 0) continue;
                    // Every recipe a station does (the base packers have three styles),
                    // not just the first - each one's inputs get topped up.
                    foreach (var rec in st.Recipes)
                    {
                        // Past the first recipe, only top up the ones that take a
                        // product of a set type.
                        if (rec != st.Recipes[0])
                        {
                            if (!System.Array.Exists(rec.Inputs, (InputSpec x) => x.Type.HasValue))
                                continue;
                        }
                        foreach (var input in rec.Inputs)
                        {
                            // Twice each input's quantity, enough for two batches.
                            int n = input.Qty * 2;
                            if (input.Item != null) LabInv.Give(input.Item, -1, n);
                            else if (input.Product != null) LabInv.Give(Def.Product(input.Product)?.Id, 3, n);
                            else if (input.AnyOfType)
                                LabInv.Give(LabInv.AnyOfTypeId(input.Type ?? Def.InputType) ?? "ogkush", 3, n);
                        }
                    }
                }
                var bagDef = Il2CppScheduleOne.Registry.GetItem<PackagingDefinition>("baggie");
                // The last listed product is the one handed out in bags; none when the list is
                // empty.
                var bagged = Def.Products.Length > 0 ? Il2CppScheduleOne.Registry.GetItem<ProductDefinition>(Def.Products[^1].Id) : null;
                if (bagged != null && LabPack.Def != null) LabInv.GiveProduct(bagged, 3, 2, LabPack.Def);
                if (bagged != null && bagDef != null) LabInv.GiveProduct(bagged, 3, 3, bagDef);
                Kit.Log?.Msg($"Dev: {Def.Title} supplies.");
            }
            catch (Exception e) { Kit.Log?.Warning("Dev give: " + e.Message); }
        }

        public static void DevGiveAll()
        {
            // At most 5 of each, fewer when the item's stack limit is lower.
            foreach (var id in Def.Items) LabInv.Give(id.Id, -1, Math.Min(id.Stack, 5));
            if (LabPack.Def != null) LabInv.GiveItem(LabPack.Def, 5);
        }

        public static void DevPlace()
        {
            try
            {
                var player = Player.Local;
                var cam = Camera.main;
                if (player == null || cam == null) return;
                // Flattened camera forward; looking almost straight up or down falls back to world
                // forward.
                var fwd = cam.transform.forward; fwd.y = 0f;
                if (fwd.sqrMagnitude < .01f) fwd = Vector3.forward;
                fwd.Normalize();
                var right = Vector3.Cross(Vector3.up, fwd);
                // Spread them out rather than stack them on one spot
                var list = Def.Stations;
                int n = list.Length;
                for (int i = 0; i < n; i++)
                {
                    var spec = Catalog.Get(list[i].Id);
                    // Row 0 sits 2.4 ahead and row 1 sits 4.7 ahead. Across it stations are 1.9
                    // apart and centred: three stations get -1.9, 0 and 1.9.
                    Vector3 spot = player.transform.position + fwd * (2.4f + Def.DevRow * 2.3f)
                                   + right * ((i - (n - 1) * 0.5f) * 1.9f);
                    // Dropped onto whatever is below, casting from 2 above down to 6 and ignoring
                    // triggers; with no hit the spot stays in the air.
                    if (Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out RaycastHit dHit, 6f, ~0, UnityEngine.QueryTriggerInteraction.Ignore))
                        spot = dHit.point;
                    Placement.PlaceFree(spec, spot, Quaternion.LookRotation(fwd, Vector3.up));
                }
                Kit.Log?.Msg($"Dev: {n} {Def.Title} stations placed.");
            }
            catch (Exception e) { Kit.Log?.Warning("Dev place: " + e.Message); }
        }

        static int _devOpen;   // Dev: cycles through this install's stations when several have been placed
        public static void DevOpen()
        {
            // Only stations still in the world; the counter keeps growing and wraps by the current
            // count.
            var list = LabStations.All.FindAll(st => st.P?.Go != null);
            if (list.Count == 0) return;
            LabScreen.Show(list[_devOpen++ % list.Count]);
        }

        /// <summary>
        /// Both start in the past: the first error logs at once, and Ctrl doesn't count as just
        /// pressed at startup.
        /// </summary>
        static float _warnedAt = -100f, _ctrlAt = -10f;
    }
}
