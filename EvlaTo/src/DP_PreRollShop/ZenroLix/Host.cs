/*
 * Connects an item module to the Fortify API's load, save and unload events, then runs its
 * per-frame work. Init copies the module's settings into Kit and subscribes Loaded, Placement.Save
 * and Unloaded. Update and DrawHint do nothing until Ok is set. Update tries registration on every
 * frame, even outside a game. Only in game does it add items to shops, show the one-time notes and
 * update placement. Each note is recorded in a MelonPreferences entry, so it shows once per folder
 * rather than once per load.
 */
using MelonLoader;
using UnityEngine;

namespace DP_PreRollShop.ZenroLix;
internal static class Host {
    public static bool Ok;
    /// <summary>
    /// These guard a single session; the MelonPreferences entries are what keep a note from showing
    /// again on later runs.
    /// </summary>
    static bool _linkedTold, _whereTold;
    public static string WhereToBuyNote;   // set per module; null to skip

    public static void Init(DrugPack.LabModule mod, string folder, string title, string prefix,
                            string linkedNote = null, System.Action onLoaded = null, System.Action onUnloaded = null) {
        _folder = folder;
        Kit.Log = mod.LoggerInstance;
        Kit.Prefix = prefix;
        Kit.Title = title;
        // For example, a module whose type is in namespace A.B looks up models under
        // "A.B.models.".
        Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";
        ElleFen.FortifyApi.Init(mod, folder, title, System.Array.Empty<string>());
        _linkedNote = linkedNote;
        _onLoaded = onLoaded;
        _onUnloaded = onUnloaded;
        ElleFen.FortifyApi.AfterLoad += Loaded;
        ElleFen.FortifyApi.BeforeSave += Placement.Save;
        ElleFen.FortifyApi.Unloaded += Unloaded;
    }

    static string _linkedNote;
    static System.Action _onLoaded, _onUnloaded;
    public static string LinkedInGameNote = "Fortify Your Base already sells these at the hardware stores.";

    static string _folder;

    static void Loaded() {
        Registration.ResetForNewScene();   // the run registered in last scene's stores is gone
        Placement.Load();
        // A failing callback is only logged, so icon rendering below still starts.
        try { _onLoaded?.Invoke(); } catch (System.Exception e) { Kit.Log?.Warning("Loading: " + e.Message); }
        Schedule2.Co.Start(Registration.RenderIcons());
    }

    static void Unloaded() {
        try { _onUnloaded?.Invoke(); } catch { }
        Placement.Reset();
    }

    public static bool Update() {
        if (!Ok) return false;
        // This runs before the InGame check, and any exception is swallowed so the frame carries
        // on.
        try { var __t = Schedule2.Perf.Start(); Registration.TryRegister(); Schedule2.Perf.Stop("WK.Register", __t); } catch { }
        if (!ElleFen.FortifyApi.InGame) return false;
        ElleFen.FortifyApi.Frame();
        if (ElleFen.FortifyApi.Linked && _linkedNote != null) {
            if (!_linkedTold) { _linkedTold = true; Kit.Log?.Msg(_linkedNote); TellLinkedOnce(); }
            { var __t = Schedule2.Perf.Start(); Registration.TryAddToShops(true); Schedule2.Perf.Stop("WK.Shops", __t); }
        } else { var __t = Schedule2.Perf.Start(); Registration.TryAddToShops(false); Schedule2.Perf.Stop("WK.Shops", __t); }
        // _whereTold is set even when the note is skipped below, so this test passes only once per
        // session.
        if (!_whereTold && WhereToBuyNote != null && ElleFen.FortifyApi.DataReady) {
            _whereTold = true;
            // Only without the Fortify route, or the two notes say the same thing twice.
            if (!ElleFen.FortifyApi.Linked || _linkedNote == null) TellWhereOnce();
        }
        try { var __t = Schedule2.Perf.Start(); Placement.Update(); Schedule2.Perf.Stop("WK.Placement", __t); }
        catch (System.Exception e) { if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + e.Message); }
        // Needs dev keys enabled, Left Alt held, and DevGiveKey pressed this frame.
        if (ElleFen.FortifyApi.DevKeys && ElleFen.FortifyApi.KeyHeld(KeyCode.LeftAlt)
            && ElleFen.FortifyApi.KeyDown(Kit.DevGiveKey))
            Placement.DevGive();
        // True means the game world was active and this frame's work ran.
        return true;
    }

    static void TellLinkedOnce() {
        try {
            // Each item pack tells the player once, not on every load.
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var told = cat.GetEntry<bool>("LinkedNoticeShown")
                    ?? cat.CreateEntry("LinkedNoticeShown", false, "Linked notice shown", "Set once the in-game note about Fortify Your Base has been shown.");
            if (told.Value) return;
            told.Value = true;
            ElleFen.FortifyApi.Notify(Kit.Title, LinkedInGameNote);
            // Saves straight away so the flag survives even if the game closes before its normal
            // save.
            MelonPreferences.Save();
        } catch { }
    }
    static void TellWhereOnce() {
        try {
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var told = cat.GetEntry<bool>("WhereNoticeShown")
                    ?? cat.CreateEntry("WhereNoticeShown", false, "Where-to-buy notice shown", "Set once the in-game note about where the items are sold has been shown.");
            if (told.Value) return;
            told.Value = true;
            ElleFen.FortifyApi.Notify(Kit.Title, WhereToBuyNote);
            MelonPreferences.Save();
        } catch { }
    }

    public static void DrawHint() {
        if (!Ok || !ElleFen.FortifyApi.InGame) return;
        try { ElleFen.FortifyApi.Hint(Placement.Hint); PickupHold.Draw(); } catch { }
    }
}
