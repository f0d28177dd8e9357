using System;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using S1API.Economy;
using S1API.Entities;
using S1API.Internal.Utils;
using S1API.Storages;
using UnityEngine;
using EvlaTo.ElleFen;

namespace EvlaTo.ZenroLix;

/// <summary>
/// The whole add-on file, once. Hand it one mod and its identity and it brings that mod
/// everything this folder of code does: where its assets are, what it prefixes its ids with,
/// which shops it sells to, whether the other mods are wanted -- and the switch that does
/// nothing until all of that is told, so the folder can sit beside a mod quietly until it is needed.
/// </summary>
internal static class Host
{
    /// <summary>
    /// Nothing in this file sets Ok; until something does, Update and DrawHint return at once and
    /// nothing runs each frame.
    /// </summary>
    public static bool Ok;
    private static bool _linkedTold, _whereTold;
    public static string WhereToBuyNote;
    private static string _linkedNote;
    private static Action _onLoaded, _onUnloaded;
    private static string _folder;

    public static void Init(DrugPack.LabModule mod, string folder, string title, string prefix,
                            string linkedNote = null, Action onLoaded = null, Action onUnloaded = null)
    {
        _folder = folder;
        Kit.Log = mod.LoggerInstance;
        Kit.Prefix = prefix;
        Kit.Title = title;
        Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";
        FortifyApi.Init(mod, folder, title);
        _linkedNote = linkedNote;
        _onLoaded = onLoaded;
        _onUnloaded = onUnloaded;
        // Handlers are added with +=, so calling Init twice would run Loaded, Save and Unloaded
        // twice per event.
        FortifyApi.AfterLoad += Loaded;
        FortifyApi.BeforeSave += Placement.Save;
        FortifyApi.Unloaded += Unloaded;
    }

    /// <summary>A new scene. Rebuild, and hand back what this one no longer shows.</summary>
    private static void Loaded()
    {
        // Registration is reset before the saved placements are read back, and the host's own
        // callback runs only after both.
        Registration.ResetForNewScene();
        Placement.Load();
        // A failing host callback is only logged, so the icon rendering below still starts.
        try { _onLoaded?.Invoke(); } catch (Exception e) { Kit.Log?.Warning($"Loading: {e.Message}"); }
        Schedule2.Co.Start(Registration.RenderIcons());
    }

    private static void Unloaded()
    {
        // Errors from the host are swallowed so Placement.Reset always runs.
        try { _onUnloaded?.Invoke(); } catch { }
        Placement.Reset();
    }

    /// <summary>What the add-on does each frame. False when it is waiting or idle.</summary>
    public static bool Update()
    {
        if (!Ok) return false;
        // Registration is tried every frame, even before a game is loaded; its failures are
        // ignored.
        try { long t = Schedule2.Perf.Start(); Registration.TryRegister(); Schedule2.Perf.Stop("WK.Register", t); } catch { }
        if (!FortifyApi.InGame) return false;
        FortifyApi.Frame();

        if (FortifyApi.Linked && _linkedNote != null)
        {
            if (!_linkedTold) { _linkedTold = true; Kit.Log?.Msg(_linkedNote); TellLinkedOnce(); }
            long t = Schedule2.Perf.Start(); Registration.TryAddToShops(true); Schedule2.Perf.Stop("WK.Shops", t);
        }
        else { long t = Schedule2.Perf.Start(); Registration.TryAddToShops(false); Schedule2.Perf.Stop("WK.Shops", t); }

        // Where the items are sold, said to the player once and never again, not before the
        // data is in.
        if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
        {
            // Marked told even when the linked note takes its place, so the where-to-buy note is
            // then skipped for the whole session.
            _whereTold = true;
            if (!FortifyApi.Linked || _linkedNote is null) TellWhereOnce();
        }

        try { long t = Schedule2.Perf.Start(); Placement.Update(); Schedule2.Perf.Stop("WK.Placement", t); }
        catch (Exception e) { if (Time.frameCount % 600 == 0) Kit.Log?.Warning($"Placement: {e.Message}"); }
        if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey)) Placement.DevGive();
        return true;
    }

    /// <summary>Said once, the first time Fortify is there to be used -- kept in the preferences.</summary>
    private static void TellLinkedOnce()
    {
        try
        {
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var told = cat.GetEntry<bool>("LinkedNoticeShown") ?? cat.CreateEntry("LinkedNoticeShown", false,
                "Linked notice shown", "Set once the in-game note about Fortify Your Base has been shown.");
            // The flag lives in the preferences, so the notice appears once across sessions, and
            // it is saved straight away.
            if (told.Value) return;
            told.Value = true;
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
            var told = cat.GetEntry<bool>("WhereNoticeShown") ?? cat.CreateEntry("WhereNoticeShown", false,
                "Where-to-buy notice shown", "Set once the in-game note about where the items are sold has been shown.");
            if (told.Value) return;
            told.Value = true;
            FortifyApi.Notify(Kit.Title, WhereToBuyNote);
            MelonPreferences.Save();
        }
        catch { }
    }

    /// <summary>What is to be done here right now, pinned at the bottom of the screen.</summary>
    public static void DrawHint()
    {
        if (!Ok || !FortifyApi.InGame) return;
        try { FortifyApi.Hint(Placement.Hint); PickupHold.Draw(); } catch { }
    }

    public static string LinkedInGameNote = "Fortify Your Base already sells these at the hardware stores.";
}
