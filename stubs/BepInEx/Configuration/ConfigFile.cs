// Stand-in for BepInEx's BepInEx.Configuration.ConfigFile: the settings of one plug-in, kept in a
// real .cfg file ([Section], "## description", "# Setting type:", "# Default value:", range line,
// "Key = value"). Values in the file that no Bind has claimed are kept as orphaned entries (read by
// reflection through the non-public OrphanedEntries) and written back on Save, so nothing is lost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps each bound entry and each unclaimed file value under one lock, reads the .cfg at
    /// construction when it exists, and rewrites the whole file after a Bind or a setting change
    /// while SaveOnConfigSet is on, but not while Reload is applying values.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private static ManualLogSource _log;
        internal static ManualLogSource Log => _log ?? (_log = Logger.CreateLogSource("BepInEx"));

        private readonly object _ioLock = new object();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; Bind takes its value from here.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return Entries.Keys.ToList(); } }
        public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return Entries.ContainsKey(key); }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return Entries[key]; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        // A second Bind of the same definition returns the first entry. The value comes from the
        // file when the file holds the key (the orphan is claimed), else it is the default.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> typed) return typed;
                    throw new InvalidOperationException("The setting " + configDefinition + " is already bound as " + existing.SettingType.Name);
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out var text))
                {
                    OrphanedEntries.Remove(configDefinition);
                    // Quietly: a value read at bind time is not a change anyone is told about.
                    entry.LoadSerializedValue(text);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Reads the file again: bound entries take its values (raising their changes), the rest
        // become the orphaned entries.
        public void Reload()
        {
            // Unlike BepInEx, whose Reload ends by raising the file's ConfigReloaded event, this
            // stub has no such event, so only the entries whose values change are announced.
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                _reloading = true;
                try
                {
                    string section = "";
                    foreach (var raw in File.ReadAllLines(ConfigFilePath))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        var key = line.Substring(0, eq).Trim();
                        var value = line.Substring(eq + 1).Trim();
                        ConfigDefinition def;
                        try { def = new ConfigDefinition(section, key); }
                        catch (ArgumentException) { continue; }
                        if (Entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        // Writes every entry and every orphaned value, sections and keys in name order.
        public void Save()
        {
            lock (_ioLock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringWriter();
                if (_owner != null)
                {
                    sb.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    sb.WriteLine("## Plugin GUID: " + _owner.GUID);
                    sb.WriteLine();
                }
                var all = Entries.Select(e => new { e.Key.Section, e.Key.Key, Entry = e.Value, Text = (string)null })
                    .Concat(OrphanedEntries.Select(o => new { o.Key.Section, o.Key.Key, Entry = (ConfigEntryBase)null, Text = o.Value }));
                foreach (var group in all.GroupBy(x => x.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.WriteLine("[" + group.Key + "]");
                    sb.WriteLine();
                    foreach (var item in group.OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        if (item.Entry != null)
                        {
                            item.Entry.WriteDescription(sb);
                            sb.WriteLine(item.Key + " = " + item.Entry.GetSerializedValue());
                        }
                        else
                        {
                            sb.WriteLine(item.Key + " = " + item.Text);
                        }
                        sb.WriteLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            var handlers = SettingChanged;
            if (handlers != null)
            {
                var args = new SettingChangedEventArgs(changedEntry);
                foreach (EventHandler<SettingChangedEventArgs> h in handlers.GetInvocationList())
                {
                    try { h(sender, args); }
                    catch (Exception e) { Log.LogError("ConfigFile.SettingChanged handler failed for " + changedEntry.Definition + ": " + e); }
                }
            }
            if (SaveOnConfigSet && !_reloading) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (_ioLock) copy = Entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
