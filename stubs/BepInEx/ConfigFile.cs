// Stand-in for BepInEx's ConfigFile: binds settings, reads them back from the .cfg file and saves it readably.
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
        // Values read from the file for settings not bound yet: Bind takes them, Save writes them back.
        private Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object _io = new object();
        private bool _quiet, _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// This stub binds any type. BepInEx throws ArgumentException here when TomlTypeConverter
        /// cannot convert T, while here an unconvertible type first fails when Save writes it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry;
            lock (_io)
            {
                if (_entries.TryGetValue(configDefinition, out var had))
                    return had as ConfigEntry<T> ?? throw new ArgumentException($"{configDefinition} is already bound as {had.SettingType.Name}");
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                if (_orphans.TryGetValue(configDefinition, out var saved))
                {
                    _quiet = true;
                    try { entry.SetSerializedValue(saved); } finally { _quiet = false; }
                    _orphans.Remove(configDefinition);
                }
                _entries[configDefinition] = entry;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            lock (_io)
            {
                var read = new Dictionary<ConfigDefinition, string>();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
                _orphans = new Dictionary<ConfigDefinition, string>();
                _reloading = true;
                try
                {
                    foreach (var kv in read)
                        if (_entries.TryGetValue(kv.Key, out var entry)) entry.SetSerializedValue(kv.Value);
                        else _orphans[kv.Key] = kv.Value;
                }
                finally { _reloading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_io)
            {
                var sb = new StringBuilder();
                if (OwnerMetadata != null)
                {
                    sb.AppendLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}");
                    sb.AppendLine($"## Plugin GUID: {OwnerMetadata.GUID}");
                    sb.AppendLine();
                }
                var sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.AppendLine($"[{section}]").AppendLine();
                    foreach (var e in _entries.Values.Where(e => e.Definition.Section == section))
                    {
                        foreach (var d in e.Description.Description.Split('\n').Where(d => d.Trim().Length > 0))
                            sb.AppendLine("## " + d.TrimEnd('\r'));
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                        if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        else if (e.SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                        sb.AppendLine($"{e.Definition.Key} = {e.GetSerializedValue()}").AppendLine();
                    }
                    foreach (var o in _orphans.Where(o => o.Key.Section == section))
                        sb.AppendLine($"{o.Key.Key} = {o.Value}").AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedSetting)
        {
            if (_quiet) return;
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedSetting));
            if (SaveOnConfigSet && !_reloading) Save();
        }
    }
}
