/*
 * Stays off entirely when a companion mod's assembly is loaded: Off makes every later hook return
 * early. Otherwise it registers load, save and unload callbacks and applies Harmony patches for
 * the prop kit. After each save loads, it reads the lot's saved data and queues a build. The
 * _loaded flag then turns on per-frame ticks and GUI drawing until unload clears it. Each hook
 * catches its own exceptions.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using ElleFen;

[assembly: MelonInfo(typeof(TreehouseHideout.TreeCore), "Treehouse Hideout", "1.0.0", "EldeLio")]

namespace TreehouseHideout;

public class TreeCore : MelonMod
{
    internal static MelonLogger.Instance Log;
    internal static bool PropsOn;
    internal static bool Off;
    static bool _loaded;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;

        try
        {
            // If Schedule 2 is loaded it already has a treehouse in Timber Ridge, so this
            // check stays out of its way.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = null;
                // A failing GetName leaves name null, so that assembly just fails to match.
                try { name = a.GetName().Name; } catch { }
                if (name == "EldeLio.Schedule2") { Off = true; break; }
            }
            if (Off)
            {
                Log.Msg("Treehouse Hideout: Schedule 2 has its own treehouse (in Timber Ridge), so this mod stays off.");
                return;
            }

            FortifyApi.Init(this, "TreehouseHideout", "Treehouse Hideout");
            FortifyApi.AfterLoad += OnLoaded;
            FortifyApi.BeforeSave += TreeLot.Save;
            FortifyApi.Unloaded += OnUnloaded;

            // Set before patching, so tick and unload still call PropKit if a later patch throws.
            PropsOn = true;
            HarmonyInstance.PatchAll(typeof(Schedule2.Game.PropKitLookup));
            HarmonyInstance.PatchAll(typeof(Schedule2.Game.PropKitHold));
            HarmonyInstance.PatchAll(typeof(Schedule2.Game.PropKitLoaded));
            HarmonyInstance.PatchAll(typeof(Schedule2.Game.PropKitSaveWrite));
            HarmonyInstance.PatchAll(typeof(Schedule2.Game.PropKitSaveDelete));
            HarmonyInstance.PatchAll(typeof(Schedule2.Game.PropKitStaff));

            // Prints a literal dollar sign before the price formatted with N0, which is 30,000 in
            // an English culture.
            Log.Msg($"Treehouse Hideout ready: a ${TreeLot.Price:N0} treehouse out behind the RV in Westville.");
        }
        catch (Exception ex) { Log.Error("Treehouse Hideout failed to start: " + ex); }
    }

    static void OnLoaded()
    {
        TreeLot.Load();
        TreeLot.QueueBuild();
        // Set last, so per-frame lot work starts only after loading and queueing have both
        // returned.
        _loaded = true;
    }

    static void OnUnloaded()
    {
        // Cleared before the reset, so no frame ticks or draws the lot while it is being torn
        // down.
        _loaded = false;
        TreeLot.Reset();
        if (PropsOn) try { Schedule2.Game.PropKit.Reset(); } catch { }
    }

    public override void OnUpdate()
    {
        if (Off) return;
        try
        {
            // Runs every frame, even before a save is loaded, unlike the lot and prop ticks below.
            FortifyApi.Frame();
            if (_loaded)
            {
                TreeLot.Tick();
                TreeLot.Update();
                if (PropsOn) Schedule2.Game.PropKit.Tick();
            }
        }
        catch { }
    }

    public override void OnGUI()
    {
        if (Off) return;
        try { if (_loaded) TreeLot.Gui(); } catch { }
    }
}
