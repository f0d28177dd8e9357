using MelonLoader;
using UnityEngine;
using ElleFen;

namespace ZenroLix
{
    internal static class Host
    {
        /// <summary>
        /// Update and DrawHint do nothing until this is set.
        /// </summary>
        public static bool Ok;
        // Shown once in game when Fortify Your Base is linked.
        public static string LinkedInGameNote = "Fortify Your Base already sells these at the hardware stores.";
        private static bool _linkedTold;
        private static bool _whereTold;
        public static string WhereToBuyNote;
        private static string _linkedNote;
        private static System.Action _onLoaded;
        private static System.Action _onUnloaded;
        private static string _folder;

        /// <summary>Wires the kit to the mod: logging, the embedded model prefix and the FortifyApi load, save and unload hooks.</summary>
        public static void Init(MelonMod mod, string folder, string title, string prefix, string linkedNote = null, System.Action onLoaded = null, System.Action onUnloaded = null)
        {
            _folder = folder;
            _linkedNote = linkedNote;
            _onLoaded = onLoaded;
            _onUnloaded = onUnloaded;
            Kit.Log = mod.LoggerInstance;
            Kit.Prefix = prefix;
            Kit.Title = title;
            Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";
            FortifyApi.Init(mod, folder, title, System.Array.Empty<string>());
            FortifyApi.AfterLoad += Loaded;
            FortifyApi.BeforeSave += Placement.Save; // so the placements land in the save as they are now
            FortifyApi.Unloaded += Unloaded;
        }

        private static void Loaded()
        {
            // Registration is reset before placements load so the new scene starts from fresh
            // state. Icons render last, in a coroutine spread over frames.
            Registration.ResetForNewScene();
            Placement.Load();
            // A throwing load hook is logged and does not stop icon rendering.
            try { _onLoaded?.Invoke(); } catch (System.Exception e) { Kit.Log?.Warning("Loading: " + e.Message); }
            MelonCoroutines.Start(Registration.RenderIcons());
        }

        private static void Unloaded()
        {
            // A throwing unload hook is ignored so Placement and CoopMirror are still reset.
            try { _onUnloaded?.Invoke(); } catch { }
            Placement.Reset();
            CoopMirror.Reset();
        }

        /// <summary>Returns true while the player is in-game; callers can gate their own behaviour, none are required to.</summary>
        public static bool Update()
        {
            if (!Ok) return false;
            // Registration is tried every frame, even before the player is in-game.
            try { Registration.TryRegister(); } catch { }
            if (!FortifyApi.InGame) return false;
            FortifyApi.Frame();
            try { StuckInput.Update(); } catch { }
            // Once Fortify Your Base is linked, log and show the linked note once; the shops are told whether it is linked.
            if (FortifyApi.Linked && _linkedNote != null)
            {
                if (!_linkedTold)
                {
                    _linkedTold = true;
                    Kit.Log?.Msg(_linkedNote);
                    TellLinkedOnce();
                }
                // This runs every frame and passes whether Fortify Your Base is linked.
                Registration.TryAddToShops(true);
            }
            else Registration.TryAddToShops(false);
            // Where-to-buy note, shown once, unless the linked note already covers it.
            if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
            {
                // This is set once data is ready even when the note is skipped, so the check never
                // runs again this session.
                _whereTold = true;
                if (!FortifyApi.Linked || _linkedNote == null) TellWhereOnce();
            }
            // A Placement failure is logged at most once per 600 frames. A CoopMirror failure is
            // swallowed separately so it cannot stop Placement.
            try { Placement.Update(); try { CoopMirror.Update(); } catch { } } catch (System.Exception e) { if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + e.Message); }
            // The dev give only fires with dev keys enabled and LeftAlt held.
            if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey)) Placement.DevGive();
            return true;
        }

        private static void TellLinkedOnce()
        {
            try
            {
                // _linkedTold limits this to once per session; the saved preference limits it to
                // once across sessions.
                var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                var shown = cat.GetEntry<bool>("LinkedNoticeShown") ?? cat.CreateEntry("LinkedNoticeShown", false, "Linked notice shown", "Set once the in-game note about Fortify Your Base has been shown.");
                if (shown.Value) return;
                // The flag is set before Notify and saved straight after, so the note does not
                // show again after a restart.
                shown.Value = true;
                FortifyApi.Notify(Kit.Title, LinkedInGameNote);
                MelonPreferences.Save();
            }
            catch { }
        }

        private static void TellWhereOnce()
        {
            try
            {
                var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                var shown = cat.GetEntry<bool>("WhereNoticeShown") ?? cat.CreateEntry("WhereNoticeShown", false, "Where-to-buy notice shown", "Set once the in-game note about where the items are sold has been shown.");
                if (shown.Value) return;
                shown.Value = true;
                FortifyApi.Notify(Kit.Title, WhereToBuyNote);
                MelonPreferences.Save();
            }
            catch { }
        }

        /// <summary>The placement hint and the pickup hold display, drawn from the OnGUI pass.</summary>
        public static void DrawHint()
        {
            if (!Ok || !FortifyApi.InGame) return;
            try
            {
                FortifyApi.Hint(Placement.Hint);
                PickupHold.Draw();
            }
            catch { }
        }
    }
}
