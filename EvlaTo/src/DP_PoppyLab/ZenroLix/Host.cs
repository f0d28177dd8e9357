/*
 * Connects one mod to the Fortify API. Init copies the mod's logger, title and prefixes into Kit,
 * starts the API, and subscribes Loaded, Placement.Save and Unloaded to its after-load,
 * before-save and unload events. Loaded resets registration, loads placements, runs the mod's
 * callback and starts icon rendering. Update runs each frame: it retries registration, and only in
 * a game scene it stocks shops, shows the one-time notes, updates placement and checks the dev
 * key. DrawHint draws the placement hint and the pickup display.
 */
using System;
using DP_PoppyLab.ElleFen;
using DrugPack;
using MelonLoader;
using UnityEngine;

namespace DP_PoppyLab.ZenroLix
{
    /// <summary>
    /// Per-mod bootstrap for the ZenroLix-based mods: hooks Fortify Your Base's
    /// load, save and unload events and runs the per-frame work. Linked and
    /// DataReady are read every frame.
    /// </summary>
    internal static class Host
    {
        /// <summary>ZenroLix initialised. Update and DrawHint do nothing while false.</summary>
        public static bool Ok;

        /// <summary>
        /// Set on the first frame that is linked and has a note; nothing shown clears it, so the
        /// log line and TellLinkedOnce run once per process.
        /// </summary>
        private static bool _linkedTold;

        /// <summary>
        /// Set even when the note is withheld, so the readiness check stops after its first
        /// success.
        /// </summary>
        private static bool _whereTold;

        /// <summary>Shown once, when the catalogue data is ready.</summary>
        public static string WhereToBuyNote;

        /// <summary>In-game note shown once when Fortify also sells them.</summary>
        public static string LinkedInGameNote =
            "Fortify Your Base already sells these at the hardware stores.";

        /// <summary>
        /// Null means no linked note, so Update always passes false to TryAddToShops and never
        /// withholds the where-to-buy note.
        /// </summary>
        private static string _linkedNote;

        private static Action _onLoaded;

        private static Action _onUnloaded;

        private static string _folder;

        public static void Init(LabModule mod, string folder, string title, string prefix,
            string linkedNote = null, Action onLoaded = null, Action onUnloaded = null)
        {
            _folder = folder;
            Kit.Log = mod.LoggerInstance;
            Kit.Prefix = prefix;
            Kit.Title = title;
            // Models are looked up under the mod's own namespace; namespace Foo gives
            // "Foo.models.".
            Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";
            ElleFen.FortifyApi.Init(mod, folder, title, Array.Empty<string>());
            _linkedNote = linkedNote;
            _onLoaded = onLoaded;
            _onUnloaded = onUnloaded;

            ElleFen.FortifyApi.AfterLoad += Loaded;
            ElleFen.FortifyApi.BeforeSave += Placement.Save;
            ElleFen.FortifyApi.Unloaded += Unloaded;
        }

        private static void Loaded()
        {
            // This runs before Placement.Load and the mod callback, so both see the reset
            // registration state.
            Registration.ResetForNewScene();
            Placement.Load();
            // A throwing mod callback is only logged, so icon rendering below still starts.
            try { _onLoaded?.Invoke(); }
            catch (Exception ex) { Kit.Log?.Warning("Loading: " + ex.Message); }
            Schedule2.Co.Start(Registration.RenderIcons());
        }

        private static void Unloaded()
        {
            // Errors from the mod's unload callback are swallowed so Placement.Reset still runs.
            try { _onUnloaded?.Invoke(); } catch { }
            Placement.Reset();
        }

        /// <summary>Per frame. Returns true while a game scene with a player is live.</summary>
        public static bool Update()
        {
            if (!Ok) return false;
            try
            {
                long t0 = Schedule2.Perf.Start();
                // Registration is retried every frame, even outside a game scene, and its errors
                // are dropped.
                Registration.TryRegister();
                Schedule2.Perf.Stop("WK.Register", t0);
            }
            catch { }
            // Outside a game scene Update stops here and returns false, after only the
            // registration attempt.
            if (!ElleFen.FortifyApi.InGame) return false;
            ElleFen.FortifyApi.Frame();

            // Shops get true only when Fortify is linked and this mod gave a linked note;
            // otherwise they get false.
            if (ElleFen.FortifyApi.Linked && _linkedNote != null)
            {
                if (!_linkedTold)
                {
                    _linkedTold = true;
                    Kit.Log?.Msg(_linkedNote);
                    TellLinkedOnce();
                }
                long t0 = Schedule2.Perf.Start();
                Registration.TryAddToShops(true);
                Schedule2.Perf.Stop("WK.Shops", t0);
            }
            else
            {
                long t0 = Schedule2.Perf.Start();
                Registration.TryAddToShops(false);
                Schedule2.Perf.Stop("WK.Shops", t0);
            }

            // The where-to-buy note is left out while the linked note applies.
            if (!_whereTold && WhereToBuyNote != null && ElleFen.FortifyApi.DataReady)
            {
                _whereTold = true;
                if (!ElleFen.FortifyApi.Linked || _linkedNote == null) TellWhereOnce();
            }

            try
            {
                long t0 = Schedule2.Perf.Start();
                Placement.Update();
                Schedule2.Perf.Stop("WK.Placement", t0);
            }
            catch (Exception ex)
            {
                // Logs only on frames whose count is a multiple of 600 (frame 1200 yes, 1201 no),
                // so a repeating failure doesn't flood the log.
                if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + ex.Message);
            }

            // Needs dev keys on, Left Alt held and DevGiveKey pressed in the same frame.
            if (ElleFen.FortifyApi.DevKeys
                && ElleFen.FortifyApi.KeyHeld(KeyCode.LeftAlt)
                && ElleFen.FortifyApi.KeyDown(Kit.DevGiveKey))
                Placement.DevGive();
            return true;
        }

        private static void TellLinkedOnce()
        {
            try
            {
                // The category is named after the mod's folder and is created with Kit.Title as
                // its display name if it is missing.
                var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                var e = cat.GetEntry<bool>("LinkedNoticeShown")
                        ?? cat.CreateEntry("LinkedNoticeShown", false, "Linked notice shown",
                            "Set once the in-game note about Fortify Your Base has been shown.", true);
                // The stored flag is set and saved together with the notice, so the notice appears
                // at most once across sessions; any error drops it silently.
                if (!e.Value) { e.Value = true; ElleFen.FortifyApi.Notify(Kit.Title, LinkedInGameNote); MelonPreferences.Save(); }
            }
            catch { }
        }

        private static void TellWhereOnce()
        {
            try
            {
                var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                var e = cat.GetEntry<bool>("WhereNoticeShown")
                        ?? cat.CreateEntry("WhereNoticeShown", false, "Where-to-buy notice shown",
                            "Set once the in-game note about where the items are sold has been shown.", true);
                if (!e.Value) { e.Value = true; ElleFen.FortifyApi.Notify(Kit.Title, WhereToBuyNote); MelonPreferences.Save(); }
            }
            catch { }
        }

        public static void DrawHint()
        {
            // Nothing is drawn until initialised and in game; drawing errors are swallowed.
            if (!Ok || !ElleFen.FortifyApi.InGame) return;
            try
            {
                ElleFen.FortifyApi.Hint(Placement.Hint);
                PickupHold.Draw();
            }
            catch { }
        }
    }
}
