/*
 * Connects a pack to FortifyApi and runs its per-frame work. Init copies the pack's title, prefix
 * and model resource prefix into Kit, stores the folder, notes and callbacks, then hooks Loaded,
 * Placement.Save and Unloaded to the api's load, save and unload events. Update first retries item
 * registration, and once in game it adds items to shops, shows a one-time note and updates
 * placement. Ok gates both Update and DrawHint. The notes are shown at most once per session
 * through flags, and once ever through hidden MelonPreferences entries.
 */
using System;
using MelonLoader;
using UnityEngine;
using DP_VapeLab.ElleFen;

namespace DP_VapeLab.ZenroLix;

/// <summary>
/// Loader glue shared by every Zenrolix pack: connects the kit to Fortify Your Base, keeps
/// a fallback note in the save, and drives a pack's display, placement and registration.
/// </summary>
internal static class Host
{
    /// <summary>
    /// While false, Update returns false at once and DrawHint draws nothing.
    /// </summary>
    public static bool Ok;
    /// <summary>
    /// Per-session guards; the preference entries in TellLinkedOnce and TellWhereOnce keep the
    /// notes from showing again in later sessions.
    /// </summary>
    private static bool _linkedTold;
    private static bool _whereTold;

    public static string WhereToBuyNote;    // a one-line pointer to where the items are sold

    private static string _linkedNote;
    private static Action _onLoaded;
    private static Action _onUnloaded;
    private static string _folder;

    public static void Init(DrugPack.LabModule mod, string folder, string title, string prefix,
        string linkedNote = null, Action onLoaded = null, Action onUnloaded = null)
    {
        // Name of the MelonPreferences category that stores the shown-notice flags.
        _folder = folder;
        Kit.Log = mod.LoggerInstance;
        Kit.Prefix = prefix;
        Kit.Title = title;
        // An embedded model resource is named after the mod's namespace.
        Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";

        FortifyApi.Init(mod, folder, title, Array.Empty<string>());

        // Kit and the callbacks are filled in before the events are subscribed, so Loaded and
        // Unloaded already see them when they fire.
        _linkedNote = linkedNote;
        _onLoaded = onLoaded;
        _onUnloaded = onUnloaded;

        FortifyApi.AfterLoad += Loaded;
        FortifyApi.BeforeSave += Placement.Save;
        FortifyApi.Unloaded += Unloaded;
    }

    private static void Loaded()
    {
        // The reset comes before Placement.Load, so registration state from the previous scene
        // does not carry into the new one.
        Registration.ResetForNewScene();
        Placement.Load();

        // A failing pack callback is only logged, so icon rendering still starts.
        try { _onLoaded?.Invoke(); } catch (Exception ex) { Kit.Log?.Warning("Loading: " + ex.Message); }
        Schedule2.Co.Start(Registration.RenderIcons());
    }

    private static void Unloaded()
    {
        // Errors are swallowed so that Placement.Reset still runs.
        try { _onUnloaded?.Invoke(); } catch { }
        Placement.Reset();
    }

    /// <summary>Returns true once this pack is usable. Call every frame.</summary>
    public static bool Update()
    {
        if (!Ok) return false;

        try
        {
            long started = Schedule2.Perf.Start();
            // Still runs until the pack has registered their items, else the first ones are missed.
            Registration.TryRegister();
            Schedule2.Perf.Stop("WK.Register", started);
        }
        catch { }

        // Registration above runs even outside a game; shops, notes and placement wait until
        // FortifyApi.InGame is true.
        if (!FortifyApi.InGame) return false;
        FortifyApi.Frame();

        // The linked branch needs both a live link and a linked note; without a note, items go to
        // shops unlinked even when Fortify is linked.
        if (FortifyApi.Linked && _linkedNote != null)
        {
            if (!_linkedTold)
            {
                _linkedTold = true;
                Kit.Log?.Msg(_linkedNote);
                TellLinkedOnce();
            }
            long linkedStarted = Schedule2.Perf.Start();
            Registration.TryAddToShops(linked: true);
            Schedule2.Perf.Stop("WK.Shops", linkedStarted);
        }
        else
        {
            long unlinkedStarted = Schedule2.Perf.Start();
            Registration.TryAddToShops(linked: false);
            Schedule2.Perf.Stop("WK.Shops", unlinkedStarted);
        }

        // Skip once Fortify linked - its note already names the shelves.
        if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
        {
            _whereTold = true;
            // _whereTold is set even when this note is skipped, so the where-to-buy note stays
            // hidden for the rest of the session.
            if (!(FortifyApi.Linked && _linkedNote != null)) TellWhereOnce();
        }

        try
        {
            long placementStarted = Schedule2.Perf.Start();
            Placement.Update();
            Schedule2.Perf.Stop("WK.Placement", placementStarted);
        }
        catch (Exception ex) { if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + ex.Message); }

        // Needs dev keys on, LeftAlt held and Kit.DevGiveKey pressed in the same frame.
        if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey))
            Placement.DevGive();

        return true;
    }

    private static void TellLinkedOnce()
    {
        try
        {
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var told = cat.GetEntry<bool>("LinkedNoticeShown") ?? cat.CreateEntry("LinkedNoticeShown", false,
                "Linked notice shown", "Set once the in-game note about Fortify Your Base has been shown.", is_hidden: true);
            // Once the entry is true, the note never shows again, even after a restart.
            if (told.Value) return;

            told.Value = true;
            FortifyApi.Notify(Kit.Title, LinkedInGameNote);
            // Saved right away so the flag persists even if the game closes before its own save.
            MelonPreferences.Save();
        }
        catch { }
    }

    private static void TellWhereOnce()
    {
        try
        {
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var told = cat.GetEntry<bool>("WhereNoticeShown") ?? cat.CreateEntry("WhereNoticeShown", false,
                "Where-to-buy notice shown", "Set once the in-game note about where the items are sold has been shown.", is_hidden: true);
            if (told.Value) return;

            told.Value = true;
            FortifyApi.Notify(Kit.Title, WhereToBuyNote);
            MelonPreferences.Save();
        }
        catch { }
    }

    /// <summary>
    /// Text that TellLinkedOnce sends to FortifyApi.Notify; _linkedNote goes only to the log.
    /// </summary>
    public static string LinkedInGameNote = "Fortify Your Base already sells these at the hardware stores.";

    public static void DrawHint()
    {
        // Same gating as Update; drawing errors are swallowed.
        if (!Ok || !FortifyApi.InGame) return;
        try { FortifyApi.Hint(Placement.Hint); PickupHold.Draw(); } catch { }
    }
}
