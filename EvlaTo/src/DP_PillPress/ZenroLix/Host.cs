/*
 * Hooks the mod into the FortifyApi lifecycle and runs its per-frame work. Init copies the mod's
 * settings into Kit, initialises FortifyApi, and subscribes the scene-load, save and unload
 * handlers, with Placement saving before each game save. Update runs once per frame: item
 * registration first, then, once in game only, shop listing, one-time notices, placement and the
 * dev key. Both notices are remembered in MelonPreferences, so each shows once across sessions.
 */
using System;
using DrugPack;
using DP_PillPress.ElleFen;
using UnityEngine;

namespace DP_PillPress.ZenroLix;

internal static class Host
{
    /// <summary>
    /// While false, Update returns false at once and DrawHint draws nothing.
    /// </summary>
    public static bool Ok;
    /// <summary>
    /// Per-process flags, so each one-time check in Update runs only once per session.
    /// </summary>
    static bool _linkedTold, _whereTold;
    /// <summary>
    /// Null means there is no where-to-buy notice to show.
    /// </summary>
    public static string WhereToBuyNote;
    static string _linkedNote;
    static Action _onLoaded, _onUnloaded;
    static string _folder;

    /// <param name="linkedNote">logged once when Fortify Your Base is linked; null treats every save as unlinked.</param>
    public static void Init(LabModule mod, string folder, string title, string prefix,
        string linkedNote = null, Action onLoaded = null, Action onUnloaded = null)
    {
        _folder = folder;
        Kit.Log = mod.LoggerInstance;
        Kit.Prefix = prefix;
        Kit.Title = title;
        // Built from the mod's own namespace, e.g. namespace "A.B" gives "A.B.models.".
        Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";

        FortifyApi.Init(mod, folder, title);

        _linkedNote = linkedNote;
        _onLoaded = onLoaded;
        _onUnloaded = onUnloaded;
        FortifyApi.AfterLoad += Loaded;
        FortifyApi.BeforeSave += Placement.Save;
        FortifyApi.Unloaded += Unloaded;
    }

    static void Loaded()
    {
        Registration.ResetForNewScene();   // the previous scene's Item objects are gone
        // onLoaded runs after Placement.Load, and an exception from it is logged without stopping
        // the icon rendering that follows.
        Placement.Load();
        try { _onLoaded?.Invoke(); } catch (Exception e) { Kit.Log?.Warning("Loading: " + e.Message); }
        Schedule2.Co.Start(Registration.RenderIcons());
    }

    static void Unloaded()
    {
        // Exceptions from onUnloaded are swallowed so Placement.Reset still runs.
        try { _onUnloaded?.Invoke(); } catch { }
        Placement.Reset();
    }

    /// <returns>true once in game.</returns>
    public static bool Update()
    {
        // Returns true only when Ok is set and FortifyApi reports being in game, after that
        // frame's work is done.
        if (!Ok) return false;

        try
        {
            // Registration is tried on every frame, even before entering the game, and its
            // failures are dropped.
            var r = Schedule2.Perf.Start();
            Registration.TryRegister();
            Schedule2.Perf.Stop("WK.Register", r);
        } catch { }

        if (!FortifyApi.InGame) return false;

        FortifyApi.Frame();

        // Linked path: Fortify sells these while it is installed.
        if (FortifyApi.Linked && _linkedNote != null)
        {
            if (!_linkedTold)
            {
                _linkedTold = true;
                Kit.Log?.Msg(_linkedNote);
                TellLinkedOnce();
            }
            var p = Schedule2.Perf.Start();
            Registration.TryAddToShops(real: true);
            Schedule2.Perf.Stop("WK.Shops", p);
        }
        else
        {
            var p = Schedule2.Perf.Start();
            Registration.TryAddToShops(real: false);
            Schedule2.Perf.Stop("WK.Shops", p);
        }

        // Waits for FortifyApi.DataReady. _whereTold is set even when the linked case skips the
        // notice, so it is not checked again this session.
        if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
        {
            _whereTold = true;
            if (!(FortifyApi.Linked && _linkedNote != null)) TellWhereOnce();
        }

        try
        {
            var p = Schedule2.Perf.Start();
            Placement.Update();
            Schedule2.Perf.Stop("WK.Placement", p);
        }
        catch (Exception e)
        {
            // Errors are logged only on frames whose count is a multiple of 600, e.g. frame 1200
            // but not 1201, so a failure repeating every frame floods the log less.
            if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + e.Message);
        }

        // Needs dev keys enabled, Left Alt held, and Kit.DevGiveKey pressed this frame.
        if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey))
            Placement.DevGive();

        return true;
    }

    static void TellLinkedOnce()
    {
        try
        {
            // Finds or creates the category and entry; if the entry is already true, it returns
            // without notifying. Otherwise it sets the entry, notifies and saves, so the notice
            // shows once across sessions.
            var cat = MelonLoader.MelonPreferences.GetCategory(_folder)
                      ?? MelonLoader.MelonPreferences.CreateCategory(_folder, Kit.Title);
            var shown = cat.GetEntry<bool>("LinkedNoticeShown")
                        ?? cat.CreateEntry("LinkedNoticeShown", false, "Linked notice shown",
                            "Set once the in-game note about Fortify Your Base has been shown.");
            if (shown.Value) return;

            shown.Value = true;
            FortifyApi.Notify(Kit.Title, LinkedInGameNote);
            MelonLoader.MelonPreferences.Save();
        }
        catch { }
    }

    static void TellWhereOnce()
    {
        try
        {
            var cat = MelonLoader.MelonPreferences.GetCategory(_folder)
                      ?? MelonLoader.MelonPreferences.CreateCategory(_folder, Kit.Title);
            // Uses its own entry, so this notice is tracked apart from the linked one.
            var shown = cat.GetEntry<bool>("WhereNoticeShown")
                        ?? cat.CreateEntry("WhereNoticeShown", false, "Where-to-buy notice shown",
                            "Set once the in-game note about where the items are sold has been shown.");
            if (shown.Value) return;

            shown.Value = true;
            FortifyApi.Notify(Kit.Title, WhereToBuyNote);
            MelonLoader.MelonPreferences.Save();
        }
        catch { }
    }

    public static string LinkedInGameNote = "Fortify Your Base already sells these at the hardware stores.";

    public static void DrawHint()
    {
        // Any exception from drawing is swallowed.
        if (!Ok || !FortifyApi.InGame) return;
        try { FortifyApi.Hint(Placement.Hint); PickupHold.Draw(); } catch { }
    }
}
