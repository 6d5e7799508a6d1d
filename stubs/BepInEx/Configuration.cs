/*
 * Stand-in for BepInEx's configuration: a .cfg file of [Section] blocks and "Key = value" lines.
 * Bind returns an entry whose value comes from the file when present, else the default (the new
 * entry is then written with its description); setting an entry's Value saves the file. Values
 * are bool, int, float or string, read and written in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A config file on disk and the entries bound to it.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by (section, key).</summary>
        private readonly Dictionary<(string, string), string> _raw = new Dictionary<(string, string), string>();

        /// <summary>Opens the file at path, reading it when it exists.</summary>
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && line[0] != '#' && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _raw[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Returns the entry for section/key: the file's value wins over defaultValue; a new entry
        /// is saved to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var known = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_raw.TryGetValue((section, key), out var text))
            {
                try { entry.SetQuietly((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, and every unbound value read from the file.</summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            var bound = new HashSet<(string, string)>(_entries.Select(e => (e.Section, e.Key)));
            foreach (var section in _entries.Select(e => e.Section).Concat(_raw.Keys.Select(k => k.Item1)).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _entries.Where(e => e.Section == section))
                    sb.Append("## ").Append(e.Description).Append("\n# Default value: ").Append(e.DefaultText)
                      .Append('\n').Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                foreach (var kv in _raw.Where(kv => kv.Key.Item1 == section && !bound.Contains(kv.Key)))
                    sb.Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append("\n\n");
            }
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, sb.ToString());
        }
    }

    /// <summary>The untyped part of a config entry.</summary>
    public abstract class ConfigEntryBase
    {
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }

        private protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        /// <summary>Formats a value the way the file stores it.</summary>
        private protected static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>A typed setting; setting Value saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            _file = file;
            _default = _value = defaultValue;
        }

        /// <summary>The current value.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal void SetQuietly(T value) => _value = value;
        internal override string Text => Format(_value);
        internal override string DefaultText => Format(_default);
    }
}
