using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using Schedule2;

[assembly: MelonInfo(typeof(DrugPack.DrugPackMod), "Drug Pack", "1.0.0", "EldeLio")]

namespace DrugPack;

// the host for the drug pack. each lab offers its module, and the host hands every
// frame, gui pass and scene change to all of them.
public sealed class DrugPackMod : MelonMod
{
    // the lab assemblies this build was taken from, and how each one makes its module.
    static readonly Lab[] Labs = new[]
    {
        new Lab { Assembly = "EldeLio.AngelDustLab", Name = "Angel Dust Lab", Make = () => new AngelDustLabMod.AngelCore() },
        new Lab { Assembly = "EldeLio.DmtLab", Name = "DMT Lab", Make = () => new DmtLabMod.DmtCore() },
        new Lab { Assembly = "EldeLio.EdiblesKitchen", Name = "Edibles Kitchen", Make = () => new EdiblesKitchenMod.EdiblesCore() },
        new Lab { Assembly = "EldeLio.LsdLab", Name = "LSD Lab", Make = () => new LsdLabMod.LsdCore() },
        new Lab { Assembly = "EldeLio.PillPress", Name = "Pill Press", Make = () => new PillPressMod.PillCore() },
        new Lab { Assembly = "EldeLio.PoppyLab", Name = "Poppy Lab", Make = () => new PoppyLabMod.PoppyCore() },
        new Lab { Assembly = "EldeLio.PreRollShop", Name = "Pre-Roll Shop", Make = () => new PreRollShopMod.PreRollCore() },
        new Lab { Assembly = "EldeLio.TobaccoBarn", Name = "Tobacco Barn", Make = () => new TobaccoBarnMod.TobaccoCore() },
        new Lab { Assembly = "EldeLio.VapeLab", Name = "Vape Lab", Make = () => new VapeLabMod.VapeCore() },
    };

    /// <summary>
    /// Holds the modules that started. RunningNames holds their assembly names, compared ignoring
    /// case, for HasLab.
    /// </summary>
    readonly static List<LabModule> Running = new List<LabModule>();
    readonly static HashSet<string> RunningNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // True when this mod itself runs the named lab. lets other parts avoid doing
    // their work twice.
    public static bool HasLab(string assemblyName)
        => assemblyName != null && RunningNames.Contains(assemblyName);

    sealed class Lab
    {
        public string Assembly;
        public string Name;
        public Func<LabModule> Make;
    }

    /// <summary>
    /// Stays empty until OnInitializeMelon finishes, so callbacks before then reach no lab.
    /// </summary>
    LabModule[] _loop = Array.Empty<LabModule>();

    public override void OnInitializeMelon()
    {
        // mixes of modded products did not come back after reloading; S1API replaces
        // unknown products with a stand-in during a save, so this restores them.
        MixSaveFix.Apply(HarmonyInstance, s => LoggerInstance.Msg(s));

        // lets the drug pack products carry more than one effect, the way mixing can,
        // instead of being held to one.
        AffinityFix.Apply(HarmonyInstance, s => LoggerInstance.Msg(s));

        // gives the shop page a tab each for the drug pack, and keeps the stock
        // of everything the drug pack sells filled.
        ProductTabs.Apply(HarmonyInstance, s => LoggerInstance.Msg(s));

        // papers and tips are co2 sealed bags, and the van only waits for a free bag from the
        // machine it stores its stock in. after loading, a machine of the wrong sort still had
        // a free compartment, so the van waited forever; the products were never the problem.
        VanCheckCache.Patch(HarmonyInstance);

        // the delivery shops list the vanilla offline methods first and return at the first one
        // that exists, so our listings are never searched; folding ours in covers both methods.
        DeliveryShopFix.Patch(HarmonyInstance);

        // reads the phone shop pages to report what the npcs cannot express, and restores the
        // shelf overrides once after a load so they do not strand.
        ShopFix.Patch(HarmonyInstance);

        // an ingredient slot can hold more than one of a pack so a whole batch restocks at once.
        BulkOrders.Apply(HarmonyInstance, s => LoggerInstance.Msg(s));

        // some people install each lab file into Mods on its own as well as the
        // drug pack. then that lab is represented twice and the copy standing
        // beside this one wins the race, so this mod stands down where it finds
        // a lab file already there: the copy there is the one to update. the
        // extra file is why this must be checked by file as well as by assembly,
        // since its assembly only appears if this mod has not already run it.
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A loaded assembly whose name cannot be read is skipped rather than stopping the check.
        foreach (var asmCheck in AppDomain.CurrentDomain.GetAssemblies())
        {
            try { have.Add(asmCheck.GetName().Name); } catch { }
        }

        // where a lab's own file is there too, that copy is left in charge,
        // so a lab never runs twice.
        var seenLabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lab in Labs)
        {
            // The assembly name without its prefix, e.g. "EldeLio.DmtLab" gives "DmtLab", used in
            // the module's Harmony id.
            var id = lab.Assembly.Substring("EldeLio.".Length);
            if (seenLabs.Contains(id)) continue;
            try
            {
                // A file in Mods or an already loaded assembly of the same name each count as a
                // separate copy.
                if (System.IO.File.Exists(System.IO.Path.Combine(MelonEnvironment.ModsDirectory, lab.Assembly + ".dll")) || have.Contains(lab.Assembly))
                {
                    LoggerInstance.Warning(lab.Name + " is also in Mods as its own file (" + lab.Assembly + ".dll). Delete that file: the Drug Pack already has it, and having both causes errors. The separate copy runs for now.");
                    continue;
                }
                var module = lab.Make();
                // The logger and Harmony are set before the module's OnInitializeMelon, since it
                // may log or patch there. Each lab gets its own Harmony id.
                module.LoggerInstance = new MelonLogger.Instance(lab.Name);
                module.HarmonyInstance = new Harmony("EldeLio.DrugPack." + id);
                module.OnInitializeMelon();
                // A module is recorded only after its start succeeds. A lab that throws is warned
                // about and never gets callbacks.
                Running.Add(module);
                RunningNames.Add(lab.Assembly);
            }
            catch (Exception e) { LoggerInstance.Warning(lab.Name + " couldn't start: " + e.Message); }
        }
        // The array is fixed once here, so the per-frame loop does not go through the list.
        _loop = Running.ToArray();
        LoggerInstance.Msg("Drug Pack ready: " + _loop.Length + " lab(s) running as one mod.");
    }

    static string[] _perfNames;

    public override void OnUpdate()
    {
        // Names in DevSkip turn a step off. The Count check skips the set lookup when nothing is
        // skipped.
        if (S2Core.DevSkip.Count == 0 || !S2Core.DevSkip.Contains("DP.Affinity")) Perf.Time("DP.Affinity", AffinityFix.Update);
        if (S2Core.DevSkip.Count == 0 || !S2Core.DevSkip.Contains("DP.Shelf")) Perf.Time("DP.Shelf", ShelfLook.Update);
        for (int i = 0; i < _loop.Length; i++)
        {
            long st = Perf.Start();
            // A throwing lab is silenced without a log, so the other labs still get the frame.
            try { _loop[i].OnUpdate(); } catch { }
            if (Perf.On)
            {
                // Timing names are built once and rebuilt only if the lab count changes, so no
                // strings are made per frame.
                if (_perfNames == null || _perfNames.Length != _loop.Length) { _perfNames = new string[_loop.Length]; for (int k = 0; k < _loop.Length; k++) _perfNames[k] = "DP." + _loop[k].GetType().Name; }
                Perf.Stop(_perfNames[i], st);
            }
        }
    }
    /// <summary>
    /// Each lab is isolated here the same way as in OnUpdate.
    /// </summary>
    public override void OnGUI() { foreach (var m in _loop) { try { m.OnGUI(); } catch { } } }
    public override void OnSceneWasLoaded(int buildIndex, string sceneName) { foreach (var m in _loop) { try { m.OnSceneWasLoaded(buildIndex, sceneName); } catch { } } }
}
