using System;
using DP_AngelDustLab.ElleFen;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using UnityEngine;

namespace DP_AngelDustLab.ZenroLix;

// Wires a mod into the ElleFen host, and runs every frame once it is up.
internal static class Host
{
    /// <summary>
    /// Update and DrawHint return at once while this is false.
    /// </summary>
    public static bool Ok;

    // The linked note has been logged in this session.
    private static bool _linkedTold;

    // The WhereToBuyNote message has been considered in this session. It waits for
    // FortifyApi.DataReady.
    private static bool _whereTold;

    public static string WhereToBuyNote;

    private static string? _linkedNote;

    private static Action? _onLoaded;
    private static Action? _onUnloaded;
    // The mod's config folder, used as the preferences category for the persisted notices.
    private static string _folder;

    public static void Init(DrugPack.LabModule mod, string folder, string title, string prefix,
        string? linkedNote = null, Action? onLoaded = null, Action? onUnloaded = null)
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

        FortifyApi.AfterLoad += Loaded;
        FortifyApi.BeforeSave += Placement.Save;
        FortifyApi.Unloaded += Unloaded;
    }

    private static void Loaded()
    {
        // Registration state is reset before the saved placements load, and icon rendering starts
        // last, after the mod's own loaded hook.
        Registration.ResetForNewScene();
        Placement.Load();
        // A failing mod hook is only logged, so icon rendering still starts.
        try { _onLoaded?.Invoke(); }
        catch (Exception ex) { Kit.Log?.Warning("Loading: " + ex.Message); }

        Schedule2.Co.Start(Registration.RenderIcons());
    }

    private static void Unloaded()
    {
        // Unload hook errors are dropped so Placement.Reset always runs.
        try { _onUnloaded?.Invoke(); } catch { }
        Placement.Reset();
    }

    // True once per frame while playing; false before the kit is up or when not playing.
    public static bool Update()
    {
        if (!Ok)
        {
            return false;
        }

        // Registration is retried every frame, even outside play, before the InGame check; its
        // errors are dropped.
        try {var __p = Schedule2.Perf.Start(); Registration.TryRegister(); Schedule2.Perf.Stop("WK.Register", __p); } catch { }

        if (!FortifyApi.InGame)
        {
            return false;
        }

        FortifyApi.Frame();

        // The log line is written once per session; the in-game notice only once ever.
        if (FortifyApi.Linked && _linkedNote != null)
        {
            if (!_linkedTold)
            {
                _linkedTold = true;
                Kit.Log?.Msg(_linkedNote);

                TellLinkedOnce();
            }

            var __p = Schedule2.Perf.Start(); Registration.TryAddToShops(true); Schedule2.Perf.Stop("WK.Shops", __p);
        }
        else
        {
            var __p = Schedule2.Perf.Start(); Registration.TryAddToShops(false); Schedule2.Perf.Stop("WK.Shops", __p);
        }

        // Marked done even when the linked note replaces it, so the choice is made once per
        // session, and only after DataReady.
        if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
        {
            _whereTold = true;
            if (!FortifyApi.Linked || _linkedNote == null)
            {
                TellWhereOnce();
            }
        }

        try {var __p = Schedule2.Perf.Start(); Placement.Update(); Schedule2.Perf.Stop("WK.Placement", __p); } catch (Exception ex)
        {
            // Logged only on frames divisible by 600, so at 60 fps about once every ten seconds;
            // other failures stay silent.
            if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + ex.Message);
        }

        // Dev give: Left Alt plus the give key, only with dev keys on.
        if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey))
        {
            Placement.DevGive();
        }

        return true;
    }

    public static string LinkedInGameNote =
        "Fortify Your Base already sells these at the hardware stores.";

    // Once ever, remembered in the mod's preferences.
    private static void TellLinkedOnce()
    {
        try
        {
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var entry = cat.GetEntry<bool>("LinkedNoticeShown")
                        ?? cat.CreateEntry<bool>("LinkedNoticeShown", false,
                            "Linked notice shown",
                            "Set once the in-game note about Fortify Your Base has been shown.",
                            true);
            if (entry.Value)
            {
                return;
            }

            // Set before Notify. If Notify throws, Save is skipped and the exception swallowed, so
            // the flag holds only for this run.
            entry.Value = true;
            FortifyApi.Notify(Kit.Title, LinkedInGameNote);
            MelonPreferences.Save();
        }
        catch { }
    }

    // Once, and once ever - the same bookkeeping the linked note uses above.
    private static void TellWhereOnce()
    {
        try
        {
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var entry = cat.GetEntry<bool>("WhereNoticeShown")
                        ?? cat.CreateEntry<bool>("WhereNoticeShown", false,
                            "Where-to-buy notice shown",
                            "Set once the in-game note about where the items are sold has been shown.",
                            true);
            if (entry.Value)
            {
                return;
            }

            entry.Value = true;
            FortifyApi.Notify(Kit.Title, WhereToBuyNote);
            MelonPreferences.Save();
        }
        catch { }
    }

    // Draws the placement hint and the pickup prompt while playing.
    public static void DrawHint()
    {
        if (!Ok || !FortifyApi.InGame)
        {
            return;
        }

        try
        {
            // An exception from either call is dropped, which also skips the pickup prompt when
            // Hint throws.
            FortifyApi.Hint(Placement.Hint);
            PickupHold.Draw();
        }
        catch { }
    }
}
