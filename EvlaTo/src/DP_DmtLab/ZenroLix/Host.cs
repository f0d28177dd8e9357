using System;
using MelonLoader;
using UnityEngine;
using DP_DmtLab.ElleFen;


namespace DP_DmtLab.ZenroLix;

/// <summary>
/// Where a DrugPack module plugs into the kit. The module names its folder and tells ZenroLix the wording it wants shown, and ZenroLix
/// does the rest: renders the shop icons, puts the items in the stores, manages the placement and the saved layout, and shows the notes.
/// </summary>
internal static class Host
{
    public static bool Ok;
    private static bool _linkedTold;
    private static bool _whereTold;
    /// <summary>Where the items are sold, shown once in the game unless Fortify Your Base is linked and already covers them.</summary>
    public static string WhereToBuyNote;

    /// <summary>
    /// Kit's settings are filled in before FortifyApi.Init. The resource prefix is the module's
    /// namespace plus ".models.", so a module in namespace A.B reads its models from "A.B.models.".
    /// </summary>
    public static void Init(DrugPack.LabModule mod, string folder, string title, string prefix, string linkedNote = null, Action onLoaded = null, Action onUnloaded = null)
    {
        _folder = folder;
        Kit.Log = mod.LoggerInstance;
        Kit.Prefix = prefix;
        Kit.Title = title;
        Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";

        FortifyApi.Init(mod, folder, title, Array.Empty<string>());
        _linkedNote = linkedNote;
        _onLoaded = onLoaded;
        _onUnloaded = onUnloaded;
        // Each call to Init subscribes these handlers again.
        FortifyApi.AfterLoad += Loaded;
        FortifyApi.BeforeSave += Placement.Save;
        FortifyApi.Unloaded += Unloaded;
    }

    private static Action _onLoaded;
    private static Action _onUnloaded;

    /// <summary>Fortify Your Base has just loaded this save's layout. Start again from nothing and lay the player's items back where they were.</summary>
    private static void Loaded()
    {
        // The registration is cleared before the layout is read, so nothing from an earlier save
        // is left behind.
        Registration.ResetForNewScene();
        Placement.Load();
        // A module hook that throws is only logged, so the icons still get rendered.
        try { _onLoaded?.Invoke(); }
        catch (Exception e) { Kit.Log?.Warning("Loading: " + e.Message); }
        Schedule2.Co.Start(Registration.RenderIcons());
    }

    /// <summary>The save is gone. Nothing of it stays behind.</summary>
    private static void Unloaded()
    {
        // A module hook that throws is ignored, so Placement.Reset always runs.
        try { _onUnloaded?.Invoke(); } catch { }
        Placement.Reset();
    }

    private static string _folder;
    private static string _linkedNote;

    /// <summary>
    /// Returns true only when in game and past the early checks. Registration is tried on every
    /// call, even before the game is entered.
    /// </summary>
    public static bool Update()
    {
        if (!Ok) return false;

        try { var tr = Schedule2.Perf.Start(); Registration.TryRegister(); Schedule2.Perf.Stop("WK.Register", tr); }
        catch { }
        if (!FortifyApi.InGame) return false;

        FortifyApi.Frame();
        if (FortifyApi.Linked && _linkedNote != null)
        {
            // _linkedTold limits the log line to once per session. TellLinkedOnce also remembers
            // it across sessions.
            if (!_linkedTold) { _linkedTold = true; Kit.Log?.Msg(_linkedNote); TellLinkedOnce(); }
            // The stores are filled on both branches; only the linked flag differs.
            var ts = Schedule2.Perf.Start(); Registration.TryAddToShops(linked: true); Schedule2.Perf.Stop("WK.Shops", ts);
        }
        else { var ts = Schedule2.Perf.Start(); Registration.TryAddToShops(linked: false); Schedule2.Perf.Stop("WK.Shops", ts); }

        // Only once the data is ready, so that it is known whether Fortify Your Base is linked
        if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
        {
            _whereTold = true;
            // Skipped when the linked note is shown instead, since that note already covers where
            // the items are sold.
            if (!FortifyApi.Linked || _linkedNote == null) TellWhereOnce();
        }

        try { var tp = Schedule2.Perf.Start(); Placement.Update(); Schedule2.Perf.Stop("WK.Placement", tp); }
        catch (Exception e) { if (UnityEngine.Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + e.Message); }

        // Needs the dev keys setting and LeftAlt held as well.
        if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey))
            Placement.DevGive();
        return true;
    }

    /// <summary>Tells the player, once, that Fortify Your Base already covers these items. Remembered in the preferences the first time around,
    /// so that it is not repeated.</summary>
    private static void TellLinkedOnce()
    {
        try
        {
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var done = cat.GetEntry<bool>("LinkedNoticeShown") ?? cat.CreateEntry("LinkedNoticeShown", false, "Linked notice shown",
                "Set once the in-game note about Fortify Your Base has been shown.", is_hidden: true);
            // The preference outlives the session. Saving right after setting it keeps the note
            // from being shown again.
            if (done.Value) return;
            done.Value = true;
            FortifyApi.Notify(Kit.Title, LinkedInGameNote);
            MelonPreferences.Save();
        }
        catch { }
    }

    public static string LinkedInGameNote = "Fortify Your Base already sells these at the hardware stores.";

    /// <summary>The once-only note about where the items are sold, remembered in the preferences.</summary>
    private static void TellWhereOnce()
    {
        try
        {
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var done = cat.GetEntry<bool>("WhereNoticeShown") ?? cat.CreateEntry("WhereNoticeShown", false, "Where-to-buy notice shown",
                "Set once the in-game note about where the items are sold has been shown.", is_hidden: true);
            if (done.Value) return;
            done.Value = true;
            FortifyApi.Notify(Kit.Title, WhereToBuyNote);
            MelonPreferences.Save();
        }
        catch { }
    }

    /// <summary>Shows the placement hint and the pickup prompt.</summary>
    public static void DrawHint()
    {
        if (!Ok || !FortifyApi.InGame) return;
        // A failure while drawing is swallowed, so the draw call never throws.
        try { FortifyApi.Hint(Placement.Hint); PickupHold.Draw(); } catch { }
    }
}
