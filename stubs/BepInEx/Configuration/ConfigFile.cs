// Stands in for BepInEx.Configuration.ConfigFile: settings bound from and saved to a plain .cfg file, with the file's unclaimed lines kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly object _ioLock = new object();

        // While the loader starts plugins, saves wait and each changed file is written once at the end.
        private static int _holdSaves;
        private static readonly List<ConfigFile> Held = new List<ConfigFile>();

        /// <summary>
        /// The BepInEx constructor is public; this one is internal, so code outside this assembly
        /// cannot open its own config files.
        /// </summary>
        internal ConfigFile(string configPath, bool saveOnInit)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        // Saves the file after every change of a setting's value.
        public bool SaveOnConfigSet { get; set; } = true;

        // Lines of the file that no bound setting has claimed (yet), as their text.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        /// <summary>
        /// Bind is public in BepInEx but internal here.
        /// </summary>
        internal ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("No converter for settings of type " + typeof(T).FullName + ".");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out var bound))
                {
                    if (bound is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException(definition + " is bound already as " + bound.SettingType.Name + ".");
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                // A saved line takes the place of the default.
                if (OrphanedEntries.TryGetValue(definition, out var saved))
                {
                    OrphanedEntries.Remove(definition);
                    try { entry.SetSerializedValue(saved); }
                    catch (Exception) { }
                }
                if (SaveOnConfigSet) SaveOrHold();
                return entry;
            }
        }

        // Writes every bound setting and every unclaimed line, grouped by section.
        public void Save()
        {
            lock (_ioLock)
            {
                var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
                List<string> Lines(string section)
                {
                    if (!sections.TryGetValue(section, out var list)) sections[section] = list = new List<string>();
                    return list;
                }
                foreach (var entry in _entries.Values)
                {
                    var lines = Lines(entry.Definition.Section);
                    var description = entry.Description.Description;
                    if (!string.IsNullOrEmpty(description))
                        foreach (var line in description.Replace("\r\n", "\n").Split('\n'))
                            lines.Add("## " + line);
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    var acceptable = entry.Description.AcceptableValues;
                    if (acceptable != null) lines.Add(acceptable.Describe());
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    lines.Add("");
                }
                foreach (var orphan in OrphanedEntries)
                {
                    var lines = Lines(orphan.Key.Section);
                    lines.Add(orphan.Key.Key + " = " + orphan.Value);
                    lines.Add("");
                }
                // BepInEx heads the file with the owning plugin's name, version and GUID; this
                // stub writes no header.
                var text = new StringBuilder();
                foreach (var section in sections)
                {
                    text.Append('[').Append(section.Key).Append(']').Append('\n').Append('\n');
                    foreach (var line in section.Value) text.Append(line).Append('\n');
                }
                var folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        // Reads the file: every line waits among the unclaimed ones until a setting binds it.
        private void Load()
        {
            // BepInEx exposes this as a public Reload that also updates bound settings and raises
            // ConfigReloaded; this private one only fills the unclaimed lines, and runs only from
            // the constructor.
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var split = line.IndexOf('=');
                if (split <= 0) continue;
                var key = line.Substring(0, split).Trim();
                if (key.Length == 0) continue;
                ConfigDefinition definition;
                try { definition = new ConfigDefinition(section, key); }
                catch (ArgumentException) { continue; }
                OrphanedEntries[definition] = line.Substring(split + 1).Trim();
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) SaveOrHold();
        }

        private void SaveOrHold()
        {
            if (_holdSaves == 0) { Save(); return; }
            lock (Held) if (!Held.Contains(this)) Held.Add(this);
        }

        internal static void HoldSaves() => _holdSaves++;

        internal static void ReleaseSaves()
        {
            if (_holdSaves > 0 && --_holdSaves > 0) return;
            ConfigFile[] held;
            lock (Held) { held = Held.ToArray(); Held.Clear(); }
            foreach (var file in held) file.Save();
        }
    }
}
