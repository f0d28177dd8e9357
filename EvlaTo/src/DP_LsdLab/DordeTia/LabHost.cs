/*
 * Connects one LabDef to the shared host and drives it afterwards. Init sets the static Def,
 * creates the preference entries, adds each station and supply to the catalog with its use or hold
 * handler, subscribes to create, remove and pickup events and installs patches, and sets Host.Ok
 * only at the very end. After that the game calls Update each frame and OnGUI each GUI pass.
 * Update runs the subsystem updates only when Host.Update reports true, and each one can be
 * skipped by its DevSkip name. Unloaded clears per-world state so the next save starts fresh. Most
 * members read Def, so Init must run before any of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DP_LsdLab.ZenroLix;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;
using P = DP_LsdLab.ElleFen.FortifyApi;

namespace DP_LsdLab.DordeTia
{
    /// <summary>The part that runs a lab mod (whichever LabDef it was given): the settings, the catalog, the station's use /
    /// pickup rules, the lab gear's place rule, the multipliers and the supplier's stash drop.</summary>
    internal static class LabHost
    {
        /// <summary>
        /// Assigned only by Init. StashDrop, Holding, Done and the dev helpers all dereference it.
        /// </summary>
        public static LabDef Def;

        /// <summary>
        /// These stay null until Init creates them, so the getters below return their defaults
        /// until then.
        /// </summary>
        private static MelonLoader.MelonPreferences_Entry<float> _price;
        private static MelonLoader.MelonPreferences_Entry<float> _time;
        private static MelonLoader.MelonPreferences_Entry<bool> _walk;
        private static MelonLoader.MelonPreferences_Entry<bool> _workerMsgs;
        private static MelonLoader.MelonPreferences_Entry<string> _stash;

        public static float TimeMult => _time?.Value ?? 1f;     // a batch's timer is divided by this (so 0.5 = twice as fast)
        public static bool WorkersWalk => _walk?.Value ?? true;   // workers walk to a station before loading or unloading it
        public static bool WorkerMessages => _workerMsgs?.Value ?? true;   // text messages from your workers at the lab

        /// <summary>
        /// When non-empty, this wins over both the player's setting and the lab's own dead drop.
        /// </summary>
        internal static string Rerouted;

        /// <summary>The dead drop the supplier's stash uses: a reroute if one is set, else the player's choice, else the lab's own.</summary>
        public static string StashDrop
        {
            // Resolved again on every read, so a bad name logs the warning each time it is read.
            get
            {
                if (!string.IsNullOrEmpty(Rerouted)) return Rerouted;
                // The value is trimmed, so a setting of only spaces counts as blank and gives the
                // lab's own drop.
                string name = (_stash?.Value ?? "").Trim();
                if (name.Length > 0)
                {
                    // A null result means no dead drop has that name, so the code warns and falls
                    // through to the default.
                    string guid = DeadDrops.Guid(name);
                    if (guid != null) return guid;
                    Kit.Log?.Warning($"{Def.Title}: there's no dead drop called '{name}' (try one of: {DeadDrops.Names}). Using the usual one.");
                }
                return Def.StashDrop;
            }
        }

        private static bool _guiWarned;

        /// <summary>
        /// Def is set first because the later steps and the Loaded and Unloaded callbacks passed to
        /// Host.Init read it.
        /// </summary>
        public static void Init(DrugPack.LabModule mod, LabDef def, HarmonyLib.Harmony harmony)
        {
            Def = def;
            LabBalance.Apply(def);
            LabQuality.AddHeavenly(def);
            Host.Init(mod, def.Folder, def.Title, def.Prefix, null, Loaded, Unloaded);
            StashRoute.Hook(harmony);
            // Reuses a category that already exists under the folder name instead of creating it a
            // second time.
            var cat = MelonLoader.MelonPreferences.GetCategory(def.Folder) ?? MelonLoader.MelonPreferences.CreateCategory(def.Folder, def.Title);
            _price = cat.CreateEntry("PriceMultiplier", 1f, "Price multiplier", "Multiplies the supplier's prices for the lab gear and supplies (1 = normal, 0 = free). Applies after a game restart.");
            _time = cat.CreateEntry("TimeMultiplier", 1f, "Time multiplier", "Multiplies how long each batch takes in game time (1 = normal, 0.5 = twice as fast).");
            _walk = cat.CreateEntry("WorkersWalk", true, "Workers walk over", "Workers walk to a station before loading or unloading it (off: they do it from wherever they are).");
            _workerMsgs = cat.CreateEntry("WorkerMessages", true, "Worker messages", "Phone messages from your workers at the lab's stations (waiting for supplies, shelf full) and the restock receipts. Off: no messages; each station's screen still shows what its worker is doing.");
            _stash = cat.CreateEntry("SupplierStash", "", "Supplier stash", "Which dead drop the supplier's stash is at, if you want a different one (for example if another mod's supplier uses the same spot). Blank = " + DeadDrops.NameOf(def.StashDrop) + ". One of: " + DeadDrops.Names + ". Applies after a game restart.");
            // If creating this entry throws, HandsOnPref is left as it was and Init carries on.
            try { LabScreen.HandsOnPref = cat.CreateEntry("HandsOn", true, "Hands-on steps", "Loading a batch by hand plays the station's steps first (pour, stir, heat, timing), and how well you do changes the quality. Off: batches load straight away like before. Workers never do the steps."); } catch { }
            // This is a delegate, so each price check reads the current preference value and not a
            // copy taken here.
            Kit.PriceMultiplier = () => _price?.Value ?? 1f;
            Kit.Stores = Array.Empty<string>();
            // The notify icon uses the first station's id, or null when the lab defines no
            // stations.
            P.SetNotifyIcon(def.Stations.Length > 0 ? def.Stations[0].Id : null);
            foreach (var d in def.Stations)
            {
                // Stations go on the ground, turn in 90° steps, stack to 2 and are not sold. Using
                // one runs LabStations.TryUse through Kit.Use.
                var spec = d; var st = new ItemSpec { Id = d.Id, Name = d.Name, Kind = PlaceKind.Ground, Price = d.Price, RotateStep = 90f, StackLimit = 2, NotSold = true,
                    IconColor = def.Accent, BuildModel = () => LabModels.Station(spec), FitLift = 0.15f, Description = d.Description };
                Catalog.Add(st); Kit.Use[d.Id] = LabStations.TryUse;
            }
            foreach (var g in def.Items)
            {
                // A custom icon model is built only when the supply has a tilt or more than one
                // copy. Otherwise IconModel stays null.
                var gi = g; var it = new ItemSpec { Id = g.Id, Name = g.Name, Kind = PlaceKind.Ground, Price = g.Price, RotateStep = 0, StackLimit = g.Stack,
                    NotSold = true, IconColor = g.Color, BuildModel = () => LabModels.Item(gi), Description = g.Description,
                    IconModel = g.IconTilt.HasValue || g.IconCopies > 1 ? new Func<GameObject>(() =>
                    { var holder = new GameObject(Kit.Prefix + "Icon_" + gi.Id);
                      // Zero or negative copy counts still give one model.
                      int n = Math.Max(1, gi.IconCopies);
                      for (int i = 0; i < n; i++)
                      {
                          var m = LabModels.Item(gi); m.transform.SetParent(holder.transform, false);
                          // Copies are spread along x around the centre, and odd copies are pushed
                          // back in z. For n = 3, the x offsets are -0.028, 0 and 0.028.
                          m.transform.localPosition = new Vector3((i - (n - 1) * 0.5f) * 0.028f, 0f, i % 2 == 0 ? 0f : 0.02f);
                          // Every copy gets the same tilt, or none when IconTilt is unset.
                          m.transform.localRotation = Quaternion.Euler(gi.IconTilt ?? Vector3.zero);
                      }
                      return holder; }) : null };
                // Holding a supply hands placement over to Holding instead of the normal ground
                // placement.
                Catalog.Add(it); Kit.CustomPlace[g.Id] = Holding;
            }
            Kit.Created += LabStations.OnCreated;
            Kit.Removed += LabStations.OnRemoved;
            Kit.CanPickUp = p => LabStations.CanPickUp(p);
            LabNet.Init();
            // Reports the player as busy while the station screen is open.
            Kit.Busy = () => LabScreen.Open;
            LabProducts.Init();
            LabProducts.Patch(harmony);
            LabPack.Patch(harmony);
            LabOrderList.Patch(harmony);
            AnyListed.Init(def.Title);
            SenderFix.Init(def.Title);
            // Set last, so an exception earlier in Init leaves OnGUI returning early.
            Host.Ok = true;
        }

        private static void Loaded()
        {
            LabPmPictures.Loaded();
            AnyListed.Loaded();
        }

        private static void Unloaded()   // back at the menu: drop everything tied to the old world so the next one builds fresh
        {
            // Wrapped on its own so a failure here still lets the resets below run.
            try { OscarSales.Reset(); } catch { }
            if (LabScreen.Open) LabScreen.Close();
            LabStations.Reset();
            LabWorkers.Reset();
            LabNpcs.Reset();
            LabProducts.Reset();
        }

        /// <summary>Holding a lab supply: aimed at a station, it's used there; otherwise the hint says which station takes it.</summary>
        private static bool Holding(ItemSpec s, Camera cam, Player pl, out string hint)
        {
            hint = null;
            // Only objects within 3.5 units of the aim are considered.
            if (Placement.Aim(cam, 3.5f, pl, out RaycastHit h))
            {
                var p = Placement.FindPlaced(h.collider);
                // The target must be a placed object whose spec is one of this lab's stations, and
                // TryUse must accept it. TryUse also supplies the hint.
                if (p != null && Def.Station(p.Spec.Id) != null && LabStations.TryUse(p, h, out hint)) return true;
            }
            // Scans every recipe input. If several stations take this supply, the last match in
            // station order names the hint.
            string needs = null;
            foreach (var st in Def.Stations) foreach (var r in st.Recipes) foreach (var inp in r.Inputs)
                    if (inp.Item == s.Id) needs = st.Name;
            hint = needs != null ? $"{s.Name}: load it at a {needs} (look at it and press {P.UseKey})." : s.Name;
            // Both paths return true.
            return true;
        }

        public static void Update()
        {
            // These two run every frame before Host.Update and whatever it returns, and their
            // exceptions are swallowed.
            try { LabPack.TryMake(); } catch { }
            try { LabSpecials.Tick(); } catch { }
            var t__ = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0L;
            // When "DP.Host" is in DevSkip, the && short-circuits, so Host.Update is not called
            // and ok is false.
            bool ok = !(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.Host")) && Host.Update();
            if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.Host.Update", t__);
            // A false result skips UI capture, every subsystem update and the dev keys for this
            // frame.
            if (!ok) return;
            try { Ui.Capture(); } catch { }
            try
            {
                // Each subsystem is skipped when its name is in DevSkip, and is timed under
                // "DP.<name>.Update" when Perf is on.
                if (!(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.LabPack"))) { var t_ = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0L; LabPack.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabPack.Update", t_); }
                if (!(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.LabProducts"))) { var t_ = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0L; LabProducts.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabProducts.Update", t_); }
                if (!(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.LabPmPictures"))) { var t_ = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0L; LabPmPictures.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabPmPictures.Update", t_); }
                if (!(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.LabStations"))) { var t_ = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0L; LabStations.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabStations.Update", t_); }
                if (!(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.LabWorkers"))) { var t_ = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0L; LabWorkers.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabWorkers.Update", t_); }
                if (!(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.LabScreen"))) { var t_ = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0L; LabScreen.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabScreen.Update", t_); }
                if (!(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.LabNpcs"))) { var t_ = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0L; LabNpcs.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.LabNpcs.Update", t_); }
                if (!(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.AnyListed"))) { var t_ = Schedule2.Perf.On ? Schedule2.Perf.Start() : 0L; AnyListed.Update(); if (Schedule2.Perf.On) Schedule2.Perf.Stop("DP.AnyListed.Update", t_); }
                try { OscarSales.Update(); } catch { }
                // Records the last moment Ctrl was held or pressed.
                if (P.KeyHeld(KeyCode.LeftControl) || P.KeyHeld(KeyCode.RightControl) || P.KeyDown(KeyCode.LeftControl) || P.KeyDown(KeyCode.RightControl)) _ctrlAt = Time.unscaledTime;
                // The dev key counts only within 0.3 s of Ctrl. Ctrl seen at 10.0 and the key at
                // 10.2 triggers; the key at 10.4 does not.
                if (P.DevKeys && Time.unscaledTime - _ctrlAt < 0.3f && P.KeyDown(Def.DevKey))
                {
                    // a station already down means this is a real start-up - don't stack a duplicate layout on top of it
                    if (LabStations.All.Count == 0) { DevPlace(); DevGive(); }
                    else DevOpen();
                }
                // Both dev hooks are called every frame the subsystem block runs.
                LabNpcs.DevDump();
                StashRoute.DevTestOnce();
            }
            catch (Exception e)
            {
                // Throttles warnings to one per 30 s. _warnedAt starts at -100, so the first error
                // is always logged.
                if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; Kit.Log?.Warning(Def.Title + ": " + e.Message); }
            }
        }
        private static float _warnedAt = -100f;
        private static float _ctrlAt = -10f;

        /// <summary>
        /// Draws either the station screen or the hint, never both.
        /// </summary>
        public static void OnGUI()
        {
            if (!Host.Ok || !P.InGame) return;
            // If Draw throws, the return is skipped and the hint is drawn instead. Only the first
            // such error is logged.
            try { if (LabScreen.Open) { LabScreen.Draw(); return; } }
            catch (Exception e) { if (!_guiWarned) { _guiWarned = true; Kit.Log?.Warning($"{Def.Title}: the station screen ({e})."); } }
            if (!(Schedule2.S2Core.DevSkip.Count > 0 && Schedule2.S2Core.DevSkip.Contains("DP.Hint"))) Host.DrawHint();
        }

        /// <summary>
        /// Each clip is built on first use and then cached. DontUnloadUnusedAsset keeps it alive
        /// across unused-asset cleanup.
        /// </summary>
        private static AudioClip _start, _done;
        public static void Sound(Placement.Placed p, bool start)
        {
            try
            {
                if (p?.Go == null) return;
                // The start sound is two notes of 0.16 s each. The done sound is three notes of
                // 0.14 s each.
                var clip = start ? (_start ??= Tone("lab_start", new[] { 523f, 659f }, 0.16f)) : (_done ??= Tone("lab_done", new[] { 784f, 659f, 988f }, 0.14f));
                // Played one unit above the station at a fixed volume.
                AudioSource.PlayClipAtPoint(clip, p.Go.transform.position + Vector3.up, 0.45f);
            }
            catch { }
        }

        public static void Done(LabStations.Station st)   // a batch finished - tell the player unless a worker is supposed to collect it
        {
            Sound(st.P, false);
            // With no current batch, only the sound plays.
            if (st.Current == null) return;
            // The player gets a message only when no job is set or the job names no worker.
            if (st.Job == null || string.IsNullOrEmpty(st.Job.Worker))
                P.Notify(Def.Title, $"The {st.Spec.Name} is done: {st.ReadyCount} ready to take.");
        }

        /// <summary>
        /// Builds a mono 44.1 kHz clip. Each note begins per samples after the previous one but
        /// rings on for another 8820 samples (0.2 s), so consecutive notes overlap and add together
        /// in d.
        /// </summary>
        private static AudioClip Tone(string name, float[] notes, float each)
        {
            // The total adds the 8820-sample tail once, so the last note can decay fully.
            int per = (int)(44100 * each), total = per * notes.Length + 8820;
            var d = new float[total];
            for (int n = 0; n < notes.Length; n++)
                for (int i = 0; i < per + 8820 && n * per + i < total; i++)
                {
                    // A 10 ms linear attack, then exponential decay. At t = 0.005 s the envelope
                    // is 0.5 × e^-0.045, about 0.48.
                    float t = i / 44100f, env = Mathf.Clamp01(t / 0.01f) * Mathf.Exp(-t * 9f);
                    // The fundamental plus a quieter octave, halved overall.
                    d[n * per + i] += (Mathf.Sin(2 * Mathf.PI * notes[n] * t) * 0.6f + Mathf.Sin(2 * Mathf.PI * 2 * notes[n] * t) * 0.15f) * env * 0.5f;
                }
            // Not streamed, so all samples are set at once by SetData below.
            var c = Schedule2.Game.Sfx.Create(Kit.Prefix + name, total, 1, 44100, false);
            Schedule2.Game.Sfx.SetData(c, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(d), 0);
            c.hideFlags = HideFlags.DontUnloadUnusedAsset; return c;
        }

        public static void DevGive()
        {
            try
            {
                foreach (var st in Def.Stations)
                {
                    // Stations with no recipes are skipped.
                    if (st.Recipes.Length == 0) continue;
                    foreach (var r in st.Recipes)
                    {
                        // Gives the first recipe's inputs, plus any later recipe that has a typed
                        // input.
                        if (r != st.Recipes[0] && !Array.Exists(r.Inputs, x => x.Type != null)) continue;
                        foreach (var inp in r.Inputs)
                        {
                            // Twice each input's quantity, so two batches can be loaded.
                            int qty = inp.Qty * 2;
                            if (inp.Item != null) LabInv.Give(inp.Item, -1, qty);
                            else if (inp.Product != null) LabInv.Give(Def.Product(inp.Product)?.Id, 3, qty);
                            else if (inp.AnyOfType) LabInv.Give(LabInv.AnyOfTypeId(inp.Type ?? Def.InputType) ?? "ogkush", 3, qty);
                        }
                    }
                }
                var baggie = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>("baggie");
                // Uses the last product listed in Def.Products, and only if the registry has it.
                var heaven = Def.Products.Length > 0 ? Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.Product.ProductDefinition>(Def.Products[Def.Products.Length - 1].Id) : null;
                if (heaven != null)
                {
                    if (LabPack.Def != null) LabInv.GiveProduct(heaven, 3, 2, LabPack.Def);
                    if (baggie != null) LabInv.GiveProduct(heaven, 3, 3, baggie);   // loose, in baggies
                }
                Kit.Log?.Msg("Dev: " + Def.Title + " supplies.");
            }
            catch (Exception e) { Kit.Log?.Warning("Dev give: " + e.Message); }
        }

        public static void DevGiveAll()
        {
            // At most 5 of each supply, fewer when its stack limit is lower.
            foreach (var it in Def.Items) LabInv.Give(it.Id, -1, Math.Min(it.Stack, 5));
            if (LabPack.Def != null) LabInv.GiveItem(LabPack.Def, 5);
        }

        public static void DevPlace()
        {
            try
            {
                var pl = Player.Local; var cam = Camera.main;
                if (pl == null || cam == null) return;
                // Flattens the camera's forward onto the ground. When the player looks almost
                // straight up or down, it falls back to world forward.
                var fwd = cam.transform.forward; fwd.y = 0; if (fwd.sqrMagnitude < .01f) fwd = Vector3.forward; fwd.Normalize();
                var right = Vector3.Cross(Vector3.up, fwd);
                int n = Def.Stations.Length;
                for (int i = 0; i < n; i++)
                {
                    var spec = Catalog.Get(Def.Stations[i].Id);
                    // The row sits 2.4 + DevRow × 2.3 ahead, with stations 1.9 apart and centred.
                    // For n = 4, the side offsets are -2.85, -0.95, 0.95 and 2.85.
                    var pos = pl.transform.position + fwd * (2.4f + Def.DevRow * 2.3f) + right * ((i - (n - 1) * 0.5f) * 1.9f);
                    // Drops each spot to the ground found within 6 units below a point 2 units
                    // above, ignoring triggers. With no hit, the spot is kept as is.
                    if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var hit, 6f, ~0, QueryTriggerInteraction.Ignore)) pos = hit.point;
                    // Every station faces the direction the player is looking.
                    Placement.PlaceFree(spec, pos, Quaternion.LookRotation(fwd, Vector3.up));
                }
                Kit.Log?.Msg($"Dev: {n} {Def.Title} stations placed.");
            }
            catch (Exception e) { Kit.Log?.Warning("Dev place: " + e.Message); }
        }

        private static int _devOpen;
        public static void DevOpen()
        {
            // Only stations that still have a live object are listed.
            var list = LabStations.All.FindAll(st => st.P?.Go != null);
            if (list.Count == 0) return;
            // The counter advances on every call, so repeated presses step through the stations in
            // turn and wrap around.
            LabScreen.Show(list[_devOpen++ % list.Count]);
        }
    }
}
