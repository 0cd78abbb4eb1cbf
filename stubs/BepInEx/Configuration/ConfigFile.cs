// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): a .cfg settings file. Values read
// from the file wait, as text, in the non-public OrphanedEntries until a setting is bound under
// their definition; TryGetEntry, Keys and Remove see bound settings only, and Save writes the
// waiting values back unchanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (string.IsNullOrEmpty(configPath))
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;

            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>When on (the default), Bind and every value change write the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any bound setting of this file changed its value.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Raised after Reload read the file again.</summary>
        public event EventHandler ConfigReloaded;

        /// <summary>Bound definitions.</summary>
        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToList();

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null)
            {
                throw new ArgumentNullException(nameof(configDefinition));
            }
            if (!ConfigValueText.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T).FullName} is not supported by the config system.", nameof(T));
            }

            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same)
                {
                    return same;
                }
                throw new InvalidOperationException($"{configDefinition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
            }

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;

            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                // The stored text wins over the default; text that does not parse keeps the default.
                OrphanedEntries.Remove(configDefinition);
                if (ConfigValueText.TryFromText(text, typeof(T), out object parsed))
                {
                    entry.SetWithoutEvents((T)parsed);
                }
            }

            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Finds the bound setting under the definition; false when none is bound as T.</summary>
        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(configDefinition, out ConfigEntryBase existing);
            // A setting bound under this definition with another type gives false here, unlike
            // BepInEx, whose TryGetEntry casts the entry directly and throws an
            // InvalidCastException.
            entry = existing as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>Forgets the bound setting; the next Save leaves it out.</summary>
        public bool Remove(ConfigDefinition key)
        {
            return _entries.Remove(key);
        }

        /// <summary>Reads the file again: bound settings take the stored values, others are kept as text.</summary>
        public void Reload()
        {
            Dictionary<ConfigDefinition, string> values = Parse(File.ReadAllLines(ConfigFilePath));
            OrphanedEntries.Clear();
            bool saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                {
                    if (_entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(pair.Value);
                    }
                    else
                    {
                        OrphanedEntries[pair.Key] = pair.Value;
                    }
                }
            }
            finally
            {
                SaveOnConfigSet = saveOnSet;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        private static Dictionary<ConfigDefinition, string> Parse(string[] lines)
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = null;
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section == null)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                try
                {
                    values[new ConfigDefinition(section, key)] = value;
                }
                catch (ArgumentException)
                {
                    // A section or key that could never be bound is dropped.
                }
            }
            return values;
        }

        /// <summary>Writes every bound setting and every value still waiting to be bound, by section.</summary>
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            if (_ownerMetadata != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                writer.WriteLine();
            }

            var lines = _entries.Select(e => (def: e.Key, entry: e.Value, text: e.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(v => (def: v.Key, entry: (ConfigEntryBase)null, text: v.Value)));
            foreach (var section in lines.GroupBy(l => l.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + section.Key + "]");
                writer.WriteLine();
                foreach (var item in section.OrderBy(l => l.def.Key, StringComparer.Ordinal))
                {
                    item.entry?.WriteDescription(writer);
                    writer.WriteLine(item.def.Key + " = " + item.text);
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }
}
