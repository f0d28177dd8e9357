/*
 * Makes properties that PropKit claims behave like game properties across loading and saving.
 * After the game's property Load, ownership read from the save data is applied. GetProperty
 * lookups for claimed codes are answered from PropKit, bypassing the game's own search. At three
 * points in a save, pending JSON for claimed properties whose Prop is still null is written into
 * the save's Properties folder: after WriteData, after DeleteUnapprovedFiles, and on
 * onSaveComplete. Employee loads assigned to such a property are held in a list until Replay is
 * called with its code.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Persistence;
using UnityEngine;

namespace Schedule2.Game
{
    /// <summary>
    /// After one of our properties loads its data, marks it owned when the save says it is owned and it is not yet.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.Property.Property), nameof(Il2CppScheduleOne.Property.Property.Load))]
    internal static class PropKitLoaded
    {
        /// <summary>
        /// Receives the same propertyData the game's Load got; exceptions are swallowed so a
        /// failure here never breaks the load.
        /// </summary>
        private static void Postfix(Il2CppScheduleOne.Property.Property __instance, Il2CppScheduleOne.Persistence.Datas.PropertyData propertyData)
        {
            try
            {
                // SetOwned is called only when the data says owned and the instance is not, so an
                // already owned property is not set twice.
                if (PropKit.IsOurs(__instance) && propertyData != null && propertyData.IsOwned && !__instance.IsOwned)
                    PropKit.SetOwned(__instance);
            }
            catch { }
        }
    }

    /// <summary>
    /// Resolves our own property codes to our properties; every other code is left to the game.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.Property.PropertyManager), nameof(Il2CppScheduleOne.Property.PropertyManager.GetProperty))]
    internal static class PropKitLookup
    {
        /// <summary>
        /// Returning false skips the game's GetProperty, so __result is final for claimed codes.
        /// </summary>
        private static bool Prefix(string code, ref Il2CppScheduleOne.Property.Property __result)
        {
            if (!PropKit.IsOurs(code)) return true;
            // A claimed code with no spec, or with a spec whose Prop is null, yields null rather
            // than falling back to the game's search.
            __result = PropKit.Find(code)?.Prop;
            return false;
        }
    }

    /// <summary>
    /// Keeps the save files of our properties that are not built yet: after the property data is written, after unapproved
    /// files are deleted, and once the save completes, each pending file is written back into the save's "Properties" folder.
    /// </summary>
    internal static class PropKitSave
    {
        /// <summary>
        /// The SaveManager that AfterSave was last added to, so repeated Hook calls never add the
        /// listener twice to the same instance.
        /// </summary>
        private static Il2CppScheduleOne.Persistence.SaveManager _hooked;

        /// <summary>The name of the file in the loaded save's "Properties" folder that holds the given property code, or null.</summary>
        internal static string FindFile(string code)
        {
            try
            {
                string folder = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.LoadedGameFolderPath;
                if (string.IsNullOrEmpty(folder)) return null;
                folder = System.IO.Path.Combine(folder, "Properties");
                if (!System.IO.Directory.Exists(folder)) return null;
                // The code is escaped so it matches literally, and the closing quote is required:
                // for code "s2_lot", both "PropertyCode": "s2_lot" and "PropertyCode":"s2_lot"
                // match, but "s2_lot2" does not.
                var re = new System.Text.RegularExpressions.Regex("\"PropertyCode\"\\s*:\\s*\"" + System.Text.RegularExpressions.Regex.Escape(code) + "\"");
                // Only the folder's top level is searched, the first matching file wins, and
                // unreadable files are skipped.
                foreach (string f in System.IO.Directory.GetFiles(folder, "*.json"))
                    try { if (re.IsMatch(System.IO.File.ReadAllText(f))) return System.IO.Path.GetFileName(f); }
                    catch { }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs the game's property write and deletion against the given folder with a test entry pending, and reports the
        /// files present after each step. The test entry is removed again whatever the result.
        /// </summary>
        public static string DevTest(string dir)
        {
            var resources = new System.Text.StringBuilder();
            // Prop is not set here, so Keep treats this spec as pending and writes Dev Test
            // Lot.json.
            var test = new PropKit.Spec { Code = "s2_devtest_lot", Name = "Dev Test Lot", PendingJson = "{\"PropertyCode\": \"s2_devtest_lot\", \"IsOwned\": true}", PendingFile = "Dev Test Lot.json" };
            PropKit.Specs[test.Code] = test;
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                string sub = System.IO.Path.Combine(dir, "Properties");
                System.IO.Directory.CreateDirectory(sub);
                // Junk.json is written by neither the game nor Keep, so the second listing shows
                // whether deletion removes such a file.
                System.IO.File.WriteAllText(System.IO.Path.Combine(sub, "Junk.json"), "{}");
                var pm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Property.PropertyManager>.Instance;
                // WriteData and DeleteUnapprovedFiles are both patched to call Keep afterwards, so
                // each listing includes the rewritten pending file.
                pm.WriteData(dir);
                resources.Append("after write: ").Append(string.Join(",", System.Array.ConvertAll(System.IO.Directory.GetFiles(sub), System.IO.Path.GetFileName))).Append(" | ");
                pm.DeleteUnapprovedFiles(dir);
                resources.Append("after delete: ").Append(string.Join(",", System.Array.ConvertAll(System.IO.Directory.GetFiles(sub), System.IO.Path.GetFileName)));
            }
            catch (System.Exception ex) { resources.Append(" err ").Append(ex.Message); }
            finally { PropKit.Specs.Remove(test.Code); }
            // The shape is "after write: a,b | after delete: a,b", with " err " and the exception
            // message appended if a step throws.
            return resources.ToString();
        }

        /// <summary>
        /// Returns early while no SaveManager exists, so it can be called repeatedly until it
        /// attaches. ConvertDelegate wraps the managed Action as the UnityAction the game's event
        /// expects.
        /// </summary>
        internal static void Hook()
        {
            try
            {
                if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.InstanceExists) return;
                var sm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance;
                if (sm == null || sm == _hooked) return;
                _hooked = sm;
                sm.onSaveComplete.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(AfterSave)));
            }
            catch (Exception ex) { S2Game.L.Warning("Properties: save hook: " + ex.Message); }
        }

        /// <summary>
        /// Uses the loaded save's root folder; Keep appends "Properties" to it.
        /// </summary>
        private static void AfterSave()
        {
            try
            {
                string saveFolder = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.LoadedGameFolderPath;
                if (!string.IsNullOrEmpty(saveFolder)) Keep(saveFolder);
            }
            catch { }
        }

        /// <summary>
        /// Accepts either the save root or the Properties folder itself. "Slot/Properties/" is
        /// trimmed to "Slot/Properties" and used as is, while "Slot" becomes "Slot/Properties".
        /// </summary>
        internal static void Keep(string parentFolderPath)
        {
            if (string.IsNullOrEmpty(parentFolderPath)) return;
            try
            {
                string sub = string.Equals(System.IO.Path.GetFileName(parentFolderPath.TrimEnd('/', '\\')), "Properties", StringComparison.OrdinalIgnoreCase)
                    ? parentFolderPath : System.IO.Path.Combine(parentFolderPath, "Properties");
                foreach (var sp in PropKit.Specs.Values)
                {
                    // Only specs with pending JSON and no built Prop are written.
                    if (sp == null || string.IsNullOrEmpty(sp.PendingJson) || sp.Prop != null) continue;
                    string f = sp.PendingFile;
                    if (string.IsNullOrEmpty(f))
                    {
                        // Without a PendingFile, the Name (or the Code) becomes the file name. On
                        // Windows, "Lot: 7/B" becomes "Lot_ 7_B.json".
                        string safe = sp.Name ?? sp.Code;
                        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                        f = safe + ".json";
                    }
                    try
                    {
                        System.IO.Directory.CreateDirectory(sub);
                        string p = System.IO.Path.Combine(sub, f);
                        // The file is written only if it is missing or its content differs, so
                        // Keep's several runs per save leave an unchanged file alone.
                        if (!System.IO.File.Exists(p) || System.IO.File.ReadAllText(p) != sp.PendingJson)
                            System.IO.File.WriteAllText(p, sp.PendingJson);
                    }
                    catch (Exception ex) { S2Game.L.Warning("Properties: keeping " + sp.Code + " in the save: " + ex.Message); }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Runs after the game's deletion with the same folder, so pending files removed by it are
    /// written back.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.Property.PropertyManager), nameof(Il2CppScheduleOne.Property.PropertyManager.DeleteUnapprovedFiles))]
    internal static class PropKitSaveDelete
    {
        private static void Postfix(string parentFolderPath) { PropKitSave.Keep(parentFolderPath); }
    }

    /// <summary>
    /// Runs after the game writes property data into the folder.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.Property.PropertyManager), nameof(Il2CppScheduleOne.Property.PropertyManager.WriteData))]
    internal static class PropKitSaveWrite
    {
        private static void Postfix(string parentFolderPath) { PropKitSave.Keep(parentFolderPath); }
    }

    /// <summary>
    /// An employee assigned to one of our properties that is not built yet is held back instead of loading, and loaded
    /// again once that property exists.
    /// </summary>
    [HarmonyPatch]
    internal static class PropKitStaff
    {
        /// <summary>
        /// Each entry holds the loader, its save data and the assigned property code. Entries stay
        /// until Replay is called with that code or Reset is called.
        /// </summary>
        private static readonly System.Collections.Generic.List<(Il2CppScheduleOne.Persistence.Loaders.EmployeeLoader, Il2CppScheduleOne.Persistence.Datas.DynamicSaveData, string)> Held = new System.Collections.Generic.List<(Il2CppScheduleOne.Persistence.Loaders.EmployeeLoader, Il2CppScheduleOne.Persistence.Datas.DynamicSaveData, string)>();
        /// <summary>
        /// True while Replay calls Load, so Prefix lets that load through instead of holding it
        /// again.
        /// </summary>
        private static bool _replaying;

        /// <summary>
        /// Targets Load(DynamicSaveData) on the four employee loader types. A lookup that throws or
        /// finds nothing is skipped, so the others are still patched.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var types = new[] { typeof(Il2CppScheduleOne.Persistence.Loaders.BotanistLoader), typeof(Il2CppScheduleOne.Persistence.Loaders.ChemistLoader), typeof(Il2CppScheduleOne.Persistence.Loaders.CleanerLoader), typeof(Il2CppScheduleOne.Persistence.Loaders.PackagerLoader) };
            foreach (var type in types)
            {
                System.Reflection.MethodBase m = null;
                try { m = AccessTools.Method(type, nameof(Il2CppScheduleOne.Persistence.Loaders.EmployeeLoader.Load), new[] { typeof(Il2CppScheduleOne.Persistence.Datas.DynamicSaveData) }); } catch { }
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// __instance is typed as Il2CppSystem.Object because one prefix serves all four loader
        /// types.
        /// </summary>
        private static bool Prefix(Il2CppSystem.Object __instance, Il2CppScheduleOne.Persistence.Datas.DynamicSaveData saveData)
        {
            if (_replaying || saveData == null) return true;
            try
            {
                string json = saveData.BaseData;
                if (string.IsNullOrEmpty(json)) return true;
                // The code is read as the text between the first two quotes after the key's colon.
                // For {"AssignedProperty": "s2_lot"}, k finds the key, q1 and q2 bracket s2_lot,
                // and code becomes "s2_lot". A value that is not a string, such as null, names no
                // property, so that employee loads normally.
                int k = json.IndexOf("\"AssignedProperty\"", StringComparison.Ordinal);
                if (k < 0) return true;
                int colon = json.IndexOf(':', k);
                int q1 = json.IndexOf('"', colon + 1);
                int q2 = q1 >= 0 ? json.IndexOf('"', q1 + 1) : -1;
                if (q1 < 0 || q2 < 0 || json.Substring(colon + 1, q1 - colon - 1).Trim().Length > 0) return true;
                string code = json.Substring(q1 + 1, q2 - q1 - 1);
                if (!PropKit.IsOurs(code)) return true;
                var sp = PropKit.Find(code);
                // A claimed property that is already built loads its employee normally.
                if (sp != null && sp.Prop != null) return true;
                var loader = __instance.TryCast<Il2CppScheduleOne.Persistence.Loaders.EmployeeLoader>();
                if (loader == null) return true;
                Held.Add((loader, saveData, code));
                S2Game.L.Msg("Properties: an employee of " + code + " waits for the property before loading.");
                // Returning false skips the game's Load until Replay runs it.
                return false;
            }
            catch { return true; }
        }

        internal static void Replay(string code)
        {
            if (Held.Count == 0) return;
            // The list is walked backwards so RemoveAt never shifts entries not yet visited. Codes
            // match case-insensitively.
            for (int i = Held.Count - 1; i >= 0; i--)
            {
                var h = Held[i];
                if (!string.Equals(h.Item3, code, StringComparison.OrdinalIgnoreCase)) continue;
                // The entry is removed before Load, so a load that throws is not retried by a
                // later Replay.
                Held.RemoveAt(i);
                _replaying = true;
                try
                {
                    h.Item1.Load(h.Item2);
                    S2Game.L.Msg("Properties: employee loaded for " + code + ".");
                }
                catch (Exception ex) { S2Game.L.Warning("Properties: employee for " + code + ": " + (ex.InnerException ?? ex).Message.Split('\n')[0]); }
                finally { _replaying = false; }
            }
        }

        /// <summary>
        /// Drops held employees without loading them.
        /// </summary>
        internal static void Reset()
        {
            Held.Clear();
        }
    }
}
