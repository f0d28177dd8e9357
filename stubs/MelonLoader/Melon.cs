// Stand-in for MelonLoader's mod base, attributes, logger and paths. The host (stubs/MelonHost)
// creates each mod, hands it its logger and Harmony instance and calls its callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("MelonHost")]

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The download link is dropped in this stub, while MelonLoader's attribute keeps it as
        /// DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
    }

    public abstract class MelonMod : MelonBase
    {
        static readonly List<MelonMod> Registered = new();
        /// <summary>The mods the host has loaded, in load order.</summary>
        public static IReadOnlyList<MelonMod> RegisteredMelons => Registered;
        internal static void Register(MelonMod m) => Registered.Add(m);

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        /// <summary>Every line logged, as it is printed; the host prints, tests may read.</summary>
        public static event Action<string> Logged;

        /// <summary>
        /// Each line goes only to the console and to Logged, with no colour, whereas MelonLoader
        /// also writes it to its log file.
        /// </summary>
        internal static void Write(string source, string level, string text)
        {
            var line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + (source == null ? "" : "[" + source + "] ")
                + (level == null ? "" : level + ": ") + text;
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }

        public static void Msg(string text) => Write(null, null, text);
        public static void Warning(string text) => Write(null, "Warning", text);
        public static void Error(string text) => Write(null, "Error", text);

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Write(_name, null, text);
            public void Warning(string text) => Write(_name, "Warning", text);
            public void Error(string text) => Write(_name, "Error", text);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// This starts as the working directory and changes only when the host sets it, while
        /// MelonLoader finds the game's folder itself.
        /// </summary>
        static string _root = Directory.GetCurrentDirectory();
        /// <summary>The game's folder; the host points it at a scratch folder.</summary>
        public static string GameRootDirectory { get => _root; internal set => _root = value; }
        public static string UserDataDirectory => Path.Combine(_root, "UserData");
        public static string ModsDirectory => Path.Combine(_root, "Mods");
    }
}
