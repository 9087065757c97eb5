// Stand-in for BepInEx.Configuration (loader): ConfigFile, which writes and reads its .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx rejects section and key names that have leading or trailing spaces or characters
    /// such as =, newlines or brackets. This record accepts any text, which may then not read back
    /// correctly from the file.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    // A dictionary of its bound entries, as the loader's ConfigFile is.
    public class ConfigFile : Dictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly BepInPlugin owner;
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // Lines read from the file that no setting is bound to; written back on Save.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (TryGetValue(definition, out ConfigEntryBase bound))
            {
                return bound as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"{definition} is already bound as {bound.SettingType.Name}.");
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            Add(definition, entry);
            if (OrphanedEntries.Remove(definition, out string stored))
            {
                SetFromFile(entry, stored);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>
        /// Unlike BepInEx's ConfigFile, no ConfigReloaded event is raised after reading.
        /// </summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            loading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals < 0)
                    {
                        continue;
                    }
                    ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        SetFromFile(entry, value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
            finally
            {
                loading = false;
            }
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            if (owner != null)
            {
                text.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            }
            IEnumerable<(ConfigDefinition Definition, ConfigEntryBase Entry, string Value)> lines =
                this.Select(pair => (pair.Key, pair.Value, pair.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(pair => (pair.Key, (ConfigEntryBase)null, pair.Value)));
            foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var line in section.OrderBy(l => l.Definition.Key, StringComparer.Ordinal))
                {
                    if (line.Entry != null)
                    {
                        line.Entry.WriteDescription(text);
                    }
                    text.Append($"{line.Definition.Key} = {line.Value}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !loading)
            {
                Save();
            }
        }

        private static void SetFromFile(ConfigEntryBase entry, string value)
        {
            try
            {
                entry.SetSerializedValue(value);
            }
            catch (Exception e)
            {
                System.Console.WriteLine($"[Config] {entry.Definition} = {value} could not be read, the setting keeps {entry.GetSerializedValue()}: {e.Message}");
            }
        }
    }
}
