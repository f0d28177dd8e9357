// Stand-in for MelonLoader's preferences: categories of typed entries kept in
// UserData/MelonPreferences.cfg as "[Category]" sections of "Key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> Categories = new();
        static Dictionary<string, Dictionary<string, string>> _file;

        static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>The saved text of an entry, read from the file once.</summary>
        internal static string Saved(string category, string entry)
        {
            // MelonLoader keeps this file as TOML, but this stub reads only "[Category]" headers
            // and "Key = value" lines. It skips "#" lines and any line before the first header,
            // and a repeated header or key replaces the earlier one.
            if (_file == null)
            {
                _file = new();
                if (File.Exists(FilePath))
                {
                    Dictionary<string, string> cur = null;
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        var line = raw.Trim();
                        if (line.StartsWith("[") && line.EndsWith("]"))
                            _file[line[1..^1]] = cur = new();
                        else if (cur != null && line.Contains('=') && !line.StartsWith("#"))
                        {
                            int eq = line.IndexOf('=');
                            cur[line[..eq].Trim()] = line[(eq + 1)..].Trim();
                        }
                    }
                }
            }
            return _file.TryGetValue(category, out var c) && c.TryGetValue(entry, out var v) ? v : null;
        }

        public static MelonPreferences_Category CreateCategory(string identifier) => CreateCategory(identifier, identifier);
        /// <summary>
        /// The display name is ignored in this stub, while MelonLoader keeps it on the category.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            var c = GetCategory(identifier);
            if (c != null) return c;
            c = new MelonPreferences_Category(identifier);
            Categories.Add(c);
            return c;
        }

        public static MelonPreferences_Category GetCategory(string identifier) =>
            Categories.FirstOrDefault(c => c.Identifier == identifier);

        public static MelonPreferences_Entry<T> GetEntry<T>(string category, string entry) =>
            GetCategory(category)?.GetEntry<T>(entry);

        /// <summary>Writes every category; those of mods not loaded this run keep their saved lines.</summary>
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            Saved("", "");
            var lines = new List<string>();
            foreach (var kept in _file.Where(f => GetCategory(f.Key) == null).ToList())
            {
                lines.Add("[" + kept.Key + "]");
                foreach (var e in kept.Value) lines.Add(e.Key + " = " + e.Value);
                lines.Add("");
            }
            foreach (var c in Categories)
            {
                lines.Add("[" + c.Identifier + "]");
                foreach (var e in c.Entries)
                {
                    if (!string.IsNullOrEmpty(e.Description)) lines.Add("# " + e.Description.Replace("\n", " "));
                    lines.Add(e.Identifier + " = " + e.Text);
                    _file ??= new();
                    if (!_file.TryGetValue(c.Identifier, out var saved)) _file[c.Identifier] = saved = new();
                    saved[e.Identifier] = e.Text;
                }
                lines.Add("");
            }
            File.WriteAllLines(FilePath, lines);
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }
        public string Identifier { get; }

        /// <summary>
        /// display_name, is_hidden, dont_save_default, validator and oldIdentifier are ignored in
        /// this stub, so every entry is written on save, unlike MelonLoader, which uses them.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false,
            Preferences.ValueValidator validator = null, string oldIdentifier = null)
        {
            var e = GetEntry<T>(identifier);
            if (e != null) return e;
            e = new MelonPreferences_Entry<T>(identifier, default_value, description);
            var saved = MelonPreferences.Saved(Identifier, identifier);
            if (saved != null && MelonPreferences_Entry<T>.TryParse(saved, out var v)) e.Value = v;
            Entries.Add(e);
            return e;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) =>
            Entries.FirstOrDefault(e => e.Identifier == identifier) as MelonPreferences_Entry<T>;

        /// <summary>Writes the preferences file now (the other categories with it, at their current values).</summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string Text { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value, string description)
        {
            Identifier = identifier; Value = value; Description = description;
        }
        public T Value { get; set; }

        internal override string Text => Value switch
        {
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            null => "\"\"",
            var o => o.ToString(),
        };

        internal static bool TryParse(string text, out T value)
        {
            value = default;
            try
            {
                // Only strings, enums and types that Convert.ChangeType handles parse here, so an
                // array or list entry keeps its default, where MelonLoader's TOML reader would
                // fill it.
                object v = typeof(T) == typeof(string)
                    ? text.Length >= 2 && text[0] == '"' ? text[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\") : text
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text.Trim('"'))
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)v;
                return true;
            }
            catch (FormatException) { return false; }
            catch (InvalidCastException) { return false; }
            catch (OverflowException) { return false; }
            catch (ArgumentException) { return false; }
        }
    }
}

namespace MelonLoader.Preferences
{
    /// <summary>Checks a value given to an entry; the entries here take every value, so none is asked.</summary>
    public abstract class ValueValidator
    {
    }
}
