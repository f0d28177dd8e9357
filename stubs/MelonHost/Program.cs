// The host's command line: MelonHost [--root DIR] [--frames N] [mod names...]
// Loads every EldeLio.*.dll in DIR/Mods (or only the named ones), starts them and plays one
// session. Exits 1 when a mod's start throws.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;

namespace MelonHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            string root = "run";
            int frames = 1200;
            var names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root") root = args[++i];
                else if (args[i] == "--frames") frames = int.Parse(args[++i]);
                else names.Add(args[i]);
            }

            var host = new Host(root);
            // MelonLoader loads every assembly in the Mods folder, but here any names given on the
            // command line keep only the files whose name ends with one of them, case ignored, and
            // the files load in ordinal name order.
            var dlls = Directory.GetFiles(Path.Combine(root, "Mods"), "*.dll")
                .Where(p => names.Count == 0 || names.Any(n => Path.GetFileNameWithoutExtension(p).EndsWith(n, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToList();
            if (dlls.Count == 0)
            {
                Console.Error.WriteLine("No mods found in " + Path.Combine(root, "Mods") + ". Build first: dotnet build Mods.sln");
                return 2;
            }
            foreach (var p in dlls)
            {
                var m = host.Load(Assembly.LoadFrom(Path.GetFullPath(p)));
                MelonLogger.Msg("Loaded " + m.Info.Name + " " + m.Info.Version + " by " + m.Info.Author);
            }

            host.Start();
            host.LoadSave();
            host.Frames(frames);
            host.Save();
            host.LeaveScene();
            host.Quit();

            foreach (var (mod, e) in host.Failed) Console.Error.WriteLine(mod + " failed to start: " + e.Message);
            return host.Failed.Count == 0 ? 0 : 1;
        }
    }
}
