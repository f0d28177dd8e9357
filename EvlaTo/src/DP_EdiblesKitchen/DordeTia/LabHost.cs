/*
 * Sets up one lab from a LabDef and then drives it every frame. Init stores the definition and
 * creates the MelonPreferences entries. It then adds each station and supply to the catalog with
 * its use and placement handlers, hooks the kit events, applies the Harmony patches and sets
 * Host.Ok last. Update runs the lab's parts in a fixed order once Host.Update lets it, and OnGUI
 * draws either the station screen or the hint. Loaded and Unloaded go to Host.Init as callbacks,
 * and the dev methods place stations, hand out supplies and cycle through the station screens.
 */
using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DP_EdiblesKitchen.ElleFen;
using DP_EdiblesKitchen.ZenroLix;
using Il2CppScheduleOne.PlayerScripts;
using Schedule2;

namespace DP_EdiblesKitchen.DordeTia
{
    /// <summary>Runs one lab: registers its gear, supplies and settings, and drives the
    /// crafting and the screen.</summary>
    internal static class LabHost
    {
        /// <summary>
        /// Set first in Init; StashDrop, Holding, Update and the dev methods all read it and expect
        /// Init to have run.
        /// </summary>
        public static LabDef Def;

        /// <summary>
        /// Null until Init creates them, which is why the getters below fall back to 1 and true.
        /// </summary>
        static MelonPreferences_Entry<float> _price, _time;
        static MelonPreferences_Entry<bool> _walk;
        static MelonPreferences_Entry<string> _stash;
        /// <summary>
        /// When non-empty, it wins over both the setting and the pack's own drop in StashDrop.
        /// </summary>
        internal static string Rerouted;
        /// <summary>
        /// Returns 1 until Init has created the entry, then the live setting, so a changed value is
        /// seen on the next read.
        /// </summary>
        public static float TimeMult { get { return _time != null ? _time.Value : 1f; } }
        /// <summary>Whether a worker walks over to one of the station's slots before loading or
        /// unloading it, instead of doing it from wherever they happen to be.</summary>
        public static bool WorkersWalk { get { return _walk != null ? _walk.Value : true; } }

        /// <summary>Which dead drop the supplier's stash goes to: a rerouted one if there is one,
        /// else the one named in the settings, else the pack's own.</summary>
        public static string StashDrop
        {
            get
            {
                if (!string.IsNullOrEmpty(Rerouted))
                    return Rerouted;
                // A null entry or value counts as blank, and surrounding spaces are trimmed, so an
                // all-space setting also means the pack's own drop.
                var name = (_stash?.Value ?? "").Trim();
                if (name.Length > 0)
                {
                    // A null result means no dead drop has that name; that logs a warning on every
                    // read of this property and falls through to the pack's drop.
                    var g = DeadDrops.Guid(name);
                    if (g != null)
                        return g;
                    Kit.Log?.Warning(Def.Title + ": there's no dead drop called '" + name + "' (try one of: " + DeadDrops.Names + "). Using the usual one.");
                }
                return Def.StashDrop;
            }
        }

        public static void Init(DrugPack.LabModule mod, LabDef def, Harmony harmony)
        {
            // Stored before anything else because the handlers registered below read Def.
            Def = def;
            LabBalance.Apply(def);
            LabQuality.AddHeavenly(def);

            // Loaded and Unloaded are handed over here as the load and unload callbacks.
            Host.Init(mod, def.Folder, def.Title, def.Prefix, null, Loaded, Unloaded);
            StashRoute.Hook(harmony);
            // Reuses the category for this folder if one already exists, otherwise creates it
            // under the lab's title.
            var cat = MelonPreferences.GetCategory(def.Folder) ?? MelonPreferences.CreateCategory(def.Folder, def.Title);
            _price = cat.CreateEntry("PriceMultiplier", 1f, "Price multiplier",
                "Multiplies the supplier's prices for the lab gear and supplies " +
                "(1 = normal, 0 = free). Applies after a game restart.");
            _time = cat.CreateEntry("TimeMultiplier", 1f, "Time multiplier",
                "Multiplies how long each batch takes in game time (1 = normal, 0.5 = twice as fast).");
            _walk = cat.CreateEntry("WorkersWalk", true, "Workers walk over",
                "Workers walk to a station before loading or unloading it (off: they do it from " +
                "wherever they are).");
            _stash = cat.CreateEntry("SupplierStash", "", "Supplier stash",
                "Which dead drop the supplier's stash is at, if you want a different one (for " +
                "example if another mod's supplier uses the same spot). Blank = " + DeadDrops.NameOf(def.StashDrop) +
                ". One of: " + DeadDrops.Names + ". Applies after a game restart.");
            // Wrapped so that a failure here only leaves LabScreen.HandsOnPref unset instead of
            // stopping Init before the catalog and patches are set up.
            try { LabScreen.HandsOnPref = cat.CreateEntry("HandsOn", true, "Hands-on steps",
                    "Loading a batch by hand plays the station's steps first (pour, stir, heat, timing), and " +
                    "how well you do changes the quality. Off: batches load straight away like before. " +
                    "Workers never do the steps."); } catch { }
            // A delegate rather than a value, so the kit reads the current setting each time it
            // asks, and gets 1 if the entry does not exist.
            Kit.PriceMultiplier = () => _price != null ? _price.Value : 1f;

            Kit.Stores = System.Array.Empty<string>();
            // The first station's id becomes the notification icon; a lab with no stations passes
            // null.
            FortifyApi.SetNotifyIcon(def.Stations.Length != 0 ? def.Stations[0].Id : null);
            foreach (var sdef in def.Stations)
            {
                // Each lambda keeps its own definition, so BuildModel builds the station it was
                // registered with.
                var st = sdef;
                Catalog.Add(new ItemSpec
                {
                    Id = sdef.Id, Name = sdef.Name, Kind = PlaceKind.Ground, Price = sdef.Price,
                    RotateStep = 90f, StackLimit = 2, NotSold = true, IconColor = def.Accent,
                    BuildModel = () => LabModels.Station(st), FitLift = 0.15f,
                    Description = sdef.Description
                });
                // Using a placed station of this id goes through LabStations.TryUse.
                Kit.Use[sdef.Id] = LabStations.TryUse;
            }

            foreach (var idef in def.Items)
            {
                var it = idef;
                Catalog.Add(new ItemSpec
                {
                    Id = idef.Id, Name = idef.Name, Kind = PlaceKind.Ground, Price = idef.Price,
                    RotateStep = 0f, StackLimit = idef.Stack, NotSold = true, IconColor = idef.Color,
                    BuildModel = () => LabModels.Item(it),
                    Description = idef.Description, IconModel = (idef.IconTilt.HasValue || idef.IconCopies > 1) ? (Func<GameObject>)(() =>
                    {
                        // A custom icon is built only when the item has a tilt or more than one
                        // copy; otherwise IconModel stays null.
                        var root = new GameObject(Kit.Prefix + "Icon_" + it.Id);
                        // Copy counts below 1 still give one model.
                        int copies = Math.Max(1, it.IconCopies);
                        for (int c = 0; c < copies; c++)
                        {
                            var m = LabModels.Item(it);
                            m.transform.SetParent(root.transform, false);
                            // Copies are spread 0.028 apart around the root's centre, and each
                            // odd-numbered copy sits 0.02 further back; for 3 copies x is -0.028,
                            // 0 and 0.028, and z is 0, 0.02 and 0.
                            m.transform.localPosition = new Vector3((c - (copies - 1) * 0.5f) * 0.028f, 0f, (c % 2 == 0) ? 0f : 0.02f);
                            m.transform.localRotation = Quaternion.Euler(it.IconTilt != null ? it.IconTilt.Value : Vector3.zero);
                        }
                        return root;
                    }) : null
                });
                // Holding one of these supplies runs Holding below.
                Kit.CustomPlace[idef.Id] = Holding;
            }

            Kit.Created += LabStations.OnCreated;
            Kit.Removed += LabStations.OnRemoved;
            Kit.CanPickUp = p => LabStations.CanPickUp(p);
            LabNet.Init();
            // The kit counts as busy while the station screen is open.
            Kit.Busy = () => LabScreen.Open;

            LabProducts.Init();
            LabProducts.Patch(harmony);
            LabPack.Patch(harmony);
            LabOrderList.Patch(harmony);
            AnyListed.Init(def.Title);
            SenderFix.Init(def.Title);

            // Set last, because OnGUI draws nothing until this is true.
            Host.Ok = true;
        }

        static void Loaded() { LabPmPictures.Loaded(); AnyListed.Loaded(); }

        /// <summary>
        /// The OscarSales reset is guarded so its failure cannot skip the resets after it, and the
        /// screen is closed before the stations it shows are reset.
        /// </summary>
        static void Unloaded()
        {
            try { OscarSales.Reset(); } catch { }
            if (LabScreen.Open) LabScreen.Close();
            LabStations.Reset();
            LabWorkers.Reset();
            LabNpcs.Reset();
            LabProducts.Reset();
        }

        /// <summary>Holding a supply: looking at a station uses it there; otherwise the hint
        /// says which station takes it.</summary>
        static bool Holding(ItemSpec s, Camera cam, Player pl, out string hint)
        {
            hint = null;
            RaycastHit hit;
            // Only a hit within 3.5 units counts; a station that accepts the supply ends the call
            // with TryUse's hint.
            if (Placement.Aim(cam, 3.5f, pl, out hit))
            {
                var p = Placement.FindPlaced(hit.collider);
                if (p != null && Def.Station(p.Spec.Id) != null && LabStations.TryUse(p, hit, out hint))
                    return true;
            }
            // Reaching here replaces any hint TryUse set. The break leaves only the innermost
            // loop, so forWhat ends as the last station in Def.Stations with a recipe that lists
            // this item.
            string forWhat = null;
            foreach (var st in Def.Stations)
                foreach (var r in st.Recipes)
                    foreach (var inp in r.Inputs)
                        if (inp.Item == s.Id) { forWhat = st.Name; break; }
            // For example, a supply named Flour taken by a Mixer reads "Flour: load it at a Mixer
            // (look at it and press ...)"; an item that no recipe uses shows only its name. True
            // is returned on every path.
            hint = forWhat != null ? s.Name + ": load it at a " + forWhat + " (look at it and press " + FortifyApi.UseKey + ")."
                : s.Name;
            return true;
        }

        /// <summary>
        /// The start values lie far enough in the past that the first error is logged at once and
        /// the Ctrl window below starts closed.
        /// </summary>
        static float _warnedAt = -100f;
        static float _ctrlAt = -10f;

        /// <summary>False when a dev switch has turned this part off.</summary>
        static bool Runs(string key) { return S2Core.DevSkip.Count <= 0 || !S2Core.DevSkip.Contains(key); }

        public static void Update()
        {
            // These two run before the Host.Update gate, with errors swallowed, so they run even
            // on frames where the rest is skipped.
            try { LabPack.TryMake(); } catch { }
            try { LabSpecials.Tick(); } catch { }
            long _s; _s = Perf.On ? Perf.Start() : 0;
            // If the DP.Host part is switched off or Host.Update returns false, everything after
            // the timing is skipped this frame.
            bool _go; _go = Runs("DP.Host") && Host.Update();
            if (Perf.On) Perf.Stop("DP.Host.Update", _s);
            if (!_go) return;
            try { Ui.Capture(); } catch { }
            try
            {
                // The parts run in this order each frame. Each one can be skipped by its dev key
                // name and is timed under its own label when Perf is on.
                if (Runs("DP.LabPack")) { _s = Perf.On ? Perf.Start() : 0; LabPack.Update(); if (Perf.On) Perf.Stop("DP.LabPack.Update", _s); }
                if (Runs("DP.LabProducts")) { _s = Perf.On ? Perf.Start() : 0; LabProducts.Update(); if (Perf.On) Perf.Stop("DP.LabProducts.Update", _s); }
                if (Runs("DP.LabPmPictures")) { _s = Perf.On ? Perf.Start() : 0; LabPmPictures.Update(); if (Perf.On) Perf.Stop("DP.LabPmPictures.Update", _s); }
                if (Runs("DP.LabStations")) { _s = Perf.On ? Perf.Start() : 0; LabStations.Update(); if (Perf.On) Perf.Stop("DP.LabStations.Update", _s); }
                if (Runs("DP.LabWorkers")) { _s = Perf.On ? Perf.Start() : 0; LabWorkers.Update(); if (Perf.On) Perf.Stop("DP.LabWorkers.Update", _s); }
                if (Runs("DP.LabScreen")) { _s = Perf.On ? Perf.Start() : 0; LabScreen.Update(); if (Perf.On) Perf.Stop("DP.LabScreen.Update", _s); }
                if (Runs("DP.LabNpcs")) { _s = Perf.On ? Perf.Start() : 0; LabNpcs.Update(); if (Perf.On) Perf.Stop("DP.LabNpcs.Update", _s); }
                if (Runs("DP.AnyListed")) { _s = Perf.On ? Perf.Start() : 0; AnyListed.Update(); if (Perf.On) Perf.Stop("DP.AnyListed.Update", _s); }
                try { OscarSales.Update(); } catch { }
                // Any Ctrl press or hold stamps the time, so the dev key below fires only within
                // 0.3 seconds of Ctrl being down.
                if (FortifyApi.KeyHeld(KeyCode.LeftControl) || FortifyApi.KeyHeld(KeyCode.RightControl)
                    || FortifyApi.KeyDown(KeyCode.LeftControl) || FortifyApi.KeyDown(KeyCode.RightControl))
                    _ctrlAt = Time.unscaledTime;
                if (FortifyApi.DevKeys && Time.unscaledTime - _ctrlAt < 0.3f && FortifyApi.KeyDown(Def.DevKey))
                {
                    // With no stations placed, the key places one of each and gives supplies;
                    // otherwise it opens the next station's screen.
                    if (LabStations.All.Count == 0) { DevPlace(); DevGive(); } else DevOpen();
                }
                LabNpcs.DevDump();
                StashRoute.DevTestOnce();
            }
            catch (Exception ex)
            {
                // Allows one warning every 30 seconds, so an error that repeats every frame is not
                // logged every frame.
                if (Time.unscaledTime - _warnedAt > 30f)
                {
                    _warnedAt = Time.unscaledTime;
                    Kit.Log?.Warning(Def.Title + ": " + ex.Message);
                }
            }
        }

        static int _devOpen;

        public static void OnGUI()
        {
            if (!Host.Ok || !FortifyApi.InGame) return;
            try
            {
                // While the screen is open it is drawn instead of the hint; if Draw throws, the
                // hint is drawn on that frame.
                if (LabScreen.Open) { LabScreen.Draw(); return; }
            }
            catch (Exception ex)
            {
                // Only the first screen error is logged.
                if (!_guiWarned) { _guiWarned = true; Kit.Log?.Warning(Def.Title + ": the station screen (" + ex + ").") ; }
            }
            if (Runs("DP.Hint")) Host.DrawHint();
        }
        static bool _guiWarned;

        static AudioClip _start, _done;
        /// <summary>A short double chime on start, a three-note one on done.</summary>
        public static void Sound(Placement.Placed p, bool start)
        {
            // Each clip is built on first use and cached in the static fields; exceptions are
            // swallowed, so a sound failure never reaches the caller.
            try                 { if (p == null || p.Go == null) return; var c = start ? _start ?? (_start = Tone("lab_start", new float[] { 523f, 659f }, 0.16f))
                    : _done ?? (_done = Tone("lab_done",  new float[] { 784f, 659f, 988f }, 0.14f));
                // Played one unit above the station at volume 0.45.
                AudioSource.PlayClipAtPoint(c, p.Go.transform.position + Vector3.up, 0.45f); } catch { }
        }

        /// <summary>A batch has finished: chime, and a notification unless a worker runs it.</summary>
        public static void Done(LabStations.Station st)
        {
            Sound(st.P, false);
            // Notifies only when the station has a current batch and no job with a worker name.
            if (st.Current != null && (st.Job == null || string.IsNullOrEmpty(st.Job.Worker)))
                FortifyApi.Notify(Def.Title, "The " + st.Spec.Name + " is done: " + st.ReadyCount + " ready to take.");
        }

        static AudioClip Tone(string name, float[] notes, float each)
        {
            // Samples at 44100 per second, and each note gets "each" seconds plus a shared
            // fifth-second tail; for the start chime, per is 7056 and total is 2 * 7056 + 8820 =
            // 22932.
            int per = (int)(44100 * each), total = per * notes.Length + 44100 / 5;
            var data = new float[total];
            for (int n = 0; n < notes.Length; n++)
                for (int i = 0; i < per + 44100 / 5 && n * per + i < total; i++)
                {
                    // Each note is written for per plus the tail, so it rings into the next note's
                    // span, where the samples add up; writes stop at total.
                    float t = i / 44100f;
                    // Rises linearly over the first 0.01 seconds, then decays as exp(-9t).
                    float env = Mathf.Clamp01(t / 0.01f) * Mathf.Exp(-t * 9f);
                    // A sine at the note's frequency plus a quieter one at twice that frequency,
                    // since 6.2831855 is 2π.
                    data[n * per + i] += (Mathf.Sin(6.2831855f * notes[n] * t) * 0.6f + Mathf.Sin(12.566371f * notes[n] * t) * 0.15f) * env * 0.5f;
                }
            // Mono, 44100 Hz, not streamed.
            var c = Schedule2.Game.Sfx.Create(Kit.Prefix + name, total, 1, 44100, false);
            Schedule2.Game.Sfx.SetData(c, new Il2CppStructArray<float>(data), 0);
            // Keeps the cached clip from being unloaded as an unused asset.
            c.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return c;
        }

        // ---- dev keys ----

        public static void DevGive()
        {
            try
            {
                foreach (var st in Def.Stations)
                    if (st.Recipes.Length > 0)
                        foreach (var r in st.Recipes)
                        {
                            // Recipe 1 only, unless a later recipe takes an input of a set type.
                            if (r != st.Recipes[0] && System.Array.Exists(r.Inputs, x => x.Type != null) == false) continue;
                            foreach (var inp in r.Inputs)
                            {
                                // Twice each input's Qty: an input of 3 gives 6.
                                int qty = inp.Qty * 2;
                                // Item, product and any-of-type inputs are handed out by different
                                // calls. Any-of-type falls back to Def.InputType, then to the
                                // "ogkush" id when no id is found.
                                if (inp.Item != null) LabInv.Give(inp.Item, -1, qty);
                                else if (inp.Product != null) LabInv.Give(Def.Product(inp.Product)?.Id, 3, qty);
                                else if (inp.AnyOfType) LabInv.Give(LabInv.AnyOfTypeId(inp.Type ?? Def.InputType) ?? "ogkush", 3, qty);
                            }
                        }

                // Some of the finished product, in the lab's own pack and in a baggie.
                var bag = Il2CppScheduleOne.Registry.GetItem<PackagingDefinition>("baggie");
                // Uses the last product in Def.Products; with no products, none is given.
                var outDef = Def.Products.Length > 0 ? Il2CppScheduleOne.Registry.GetItem<ProductDefinition>(Def.Products[Def.Products.Length - 1].Id) : null;
                if (outDef != null)
                {
                    // Two in the lab's own pack if there is one, and three in a baggie if the
                    // registry has it.
                    if (LabPack.Def != null) LabInv.GiveProduct(outDef, 3, 2, LabPack.Def);
                    if (bag != null) LabInv.GiveProduct(outDef, 3, 3, bag);
                }
                Kit.Log?.Msg("Dev: " + Def.Title + " supplies.");
            }
            catch (Exception ex) { Kit.Log?.Warning("Dev give: " + ex.Message); }
        }

        public static void DevGiveAll()
        {
            // Up to five of each supply, or fewer when its stack limit is lower.
            foreach (var idef in Def.Items) LabInv.Give(idef.Id, -1, Math.Min(idef.Stack, 5));
            if (LabPack.Def != null) LabInv.GiveItem(LabPack.Def, 5);
        }

        /// <summary>Spawns one of each station, so the pack can be tried without the supplier.</summary>
        public static void DevPlace()
        {
            try
            {
                var pl = Player.Local;
                var cam = Camera.main;
                if (pl == null || cam == null) return;
                // The camera's forward flattened onto the ground; looking straight up or down
                // falls back to world forward.
                var f = cam.transform.forward; f.y = 0f;
                if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
                f.Normalize();
                // Points sideways from the flattened forward, to lay out the row.
                var side = Vector3.Cross(Vector3.up, f);
                int n = Def.Stations.Length;
                for (int i = 0; i < n; i++)
                {
                    var spec = Catalog.Get(Def.Stations[i].Id);
                    // Stations stand in a row 1.9 apart, centred ahead of the player, 2.4 units
                    // out plus 2.3 per DevRow; with 3 stations the side offsets are -1.9, 0 and
                    // 1.9.
                    var pos = pl.transform.position + f * (2.4f + Def.DevRow * 2.3f) + side * ((i - (n - 1) * 0.5f) * 1.9f);
                    RaycastHit h;
                    // Casts down from 2 units above over 6 units, ignoring triggers, to set the
                    // station on what lies below; with no hit, the unadjusted position is used.
                    if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out h, 6f, ~0, QueryTriggerInteraction.Ignore)) pos = h.point;
                    Placement.PlaceFree(spec, pos, Quaternion.LookRotation(f, Vector3.up));
                }
                Kit.Log?.Msg("Dev: " + n + " " + Def.Title + " stations placed.");
            }
            catch (Exception ex) { Kit.Log?.Warning("Dev place: " + ex.Message); }
        }

        public static void DevOpen()
        {
            // Only stations whose game object still exists; each call opens the next one in the
            // list, wrapping round.
            var list = LabStations.All.FindAll(x => x.P?.Go != null);
            if (list.Count > 0) LabScreen.Show(list[_devOpen++ % list.Count]);
        }
    }
}
