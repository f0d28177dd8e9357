using System;
using DrugPack;
using DP_LsdLab.ElleFen;
using MelonLoader;
using Schedule2;
using UnityEngine;

namespace DP_LsdLab.ZenroLix
{
    // Wires a mod into the kit. The mod names its folder, its title and how
    // its saves are prefixed; the kit handles the rest.
    internal static class Host
    {
        /// <summary>
        /// Update and DrawHint do nothing until this is true, and Init never sets it.
        /// </summary>
        public static bool Ok;

        // Shown once, in-game, when the pack is linked to Fortify.
        public static string LinkedInGameNote = "Fortify Your Base already sells these at the hardware stores.";
        /// <summary>
        /// These flags stop the checks once per session; the preference entries keep the in-game
        /// notes to once ever.
        /// </summary>
        private static bool _linkedTold, _whereTold;

        // The where-to-buy note, shown once when the data is ready.
        public static string WhereToBuyNote;

        private static string _linkedNote;
        private static Action _onLoaded, _onUnloaded;
        private static string _folder;

        public static void Init(LabModule mod, string folder, string title, string prefix,
                                string linkedNote = null,
                                Action onLoaded = null, Action onUnloaded = null)
        {
            _folder = folder;
            Kit.Log = mod.LoggerInstance;
            Kit.Prefix = prefix;
            Kit.Title = title;
            // models live next to this assembly in the kit itself; the namespace is the assembly's,
            // so a copy compiled under another mod's namespace still finds its own resources
            Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";
            // FortifyApi gets the folder and title before the handlers below are attached.
            FortifyApi.Init(mod, folder, title);
            _linkedNote = linkedNote;
            _onLoaded = onLoaded; _onUnloaded = onUnloaded;
            // Each call to Init attaches these handlers again, so Init is meant to run once.
            FortifyApi.AfterLoad += Loaded;
            FortifyApi.BeforeSave += Placement.Save;
            FortifyApi.Unloaded += Unloaded;
        }

        private static void Loaded()
        {
            // Registration is reset before Placement.Load so the new scene starts from a clean
            // register.
            Registration.ResetForNewScene();
            Placement.Load();
            // A throwing mod callback is only logged, so icon rendering still starts.
            try { _onLoaded?.Invoke(); } catch (Exception ex) { Kit.Log?.Warning("Loading: " + ex.Message); }
            // render the item icons once the register has settled
            Co.Start(Registration.RenderIcons());
        }

        // leaving the scene actively gives the placed things back, so loading the same save
        // again (which replaces this scene wholesale) can't put them down twice
        private static void Unloaded()
        {
            // The mod's failure is swallowed so Placement.Reset always runs and the placed things
            // are given back.
            try { _onUnloaded?.Invoke(); } catch { }
            Placement.Reset();
        }

        // Every frame: register, park, watch the aim, restore. Returns true while a
        // mod should run its own per-frame work below this line.
        public static bool Update()
        {
            if (!Ok) return false;

            // registers even before the game is in play
            try { var t = Perf.Start(); Registration.TryRegister(); Perf.Stop("WK.Register", t); } catch { }
            // Registration has already run by now; everything below needs the game in play.
            if (!FortifyApi.InGame) return false;
            FortifyApi.Frame();
            // when Fortify is linked, its note is told once and the items go to its shops
            if (FortifyApi.Linked && _linkedNote != null)
            {
                // This flag keeps the log line to once per session; TellLinkedOnce checks its own
                // stored flag for the in-game note.
                if (!_linkedTold)
                {
                    _linkedTold = true;
                    Kit.Log?.Msg(_linkedNote);        // the log always says it
                    TellLinkedOnce();                  // the player reads it in-game, once
                }
                { var sp = Perf.Start(); Registration.TryAddToShops(true); Perf.Stop("WK.Shops", sp); }
            }
            else
            {
                { var sp = Perf.Start(); Registration.TryAddToShops(false); Perf.Stop("WK.Shops", sp); }
            }

            // the where-to-buy note, once, unless the linked note already said where to go
            if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
            {
                // The flag is set even when the note is skipped, so this check stops after the
                // first frame with data ready.
                _whereTold = true;
                if (!(FortifyApi.Linked && _linkedNote != null))
                    TellWhereOnce();
            }

            // placed things that live across save-and-reload live here
            try { var sp = Perf.Start(); Placement.Update(); Perf.Stop("WK.Placement", sp); }
            catch (Exception ex) { if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + ex.Message); }

            // Dev give needs dev keys on, left Alt held and the give key pressed in the same
            // frame.
            if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey))
                Placement.DevGive();
            return true;
        }

        // The linked note, shown once in the game's own notification system. The flag that says
        // it has been shown lives in the pack's own preferences entry.
        private static void TellLinkedOnce()
        {
            try
            {
                // The category is named by the mod's folder and is created on first use.
                var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                var e = cat.GetEntry<bool>("LinkedNoticeShown") ??
                        cat.CreateEntry("LinkedNoticeShown", false, "Linked notice shown",
                            "Set once the in-game note about Fortify Your Base has been shown.");
                if (e.Value) return;
                // The flag is set before the note, so a throwing Notify still leaves it true for
                // this session.
                e.Value = true;
                FortifyApi.Notify(Kit.Title, LinkedInGameNote);
                // The save is written at once so the flag survives a quit before the game saves
                // preferences itself.
                MelonLoader.MelonPreferences.Save();
            }
            catch { }
        }

        // The where-to-buy note, shown once in the game's own notification system, its flag
        // stored in the pack's preferences like the linked one.
        private static void TellWhereOnce()
        {
            try
            {
                var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                var e = cat.GetEntry<bool>("WhereNoticeShown") ??
                        cat.CreateEntry("WhereNoticeShown", false, "Where-to-buy notice shown",
                            "Set once the in-game note about where the items are sold has been shown.");
                if (e.Value) return;
                e.Value = true;
                FortifyApi.Notify(Kit.Title, WhereToBuyNote);
                MelonLoader.MelonPreferences.Save();
            }
            catch { }
        }

        // The aiming prompt, plus the pickup hold.
        public static void DrawHint()
        {
            // This is the same gate as Update, so no hint is drawn before the kit is ready or
            // outside play.
            if (!Ok || !FortifyApi.InGame) return;
            try { FortifyApi.Hint(Placement.Hint); PickupHold.Draw(); } catch { }
        }
    }
}
