// Replacement for KydlCore's ServerSync.ConfigSync: one mod's network registration: its name and
// version, whether every peer must have it, and the config entries the server decides. On this
// one machine the local game is the server, so its values are the ones in force.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace KydlCore.ServerSync
{
    public class ConfigSync
    {
        public readonly string Guid;
        public string Name;
        public string CurrentVersion;
        public bool ModRequired;

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _shared = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly HashSet<ConfigDefinition> _adminOnly = new HashSet<ConfigDefinition>();

        public ConfigSync(string guid)
        {
            Guid = guid;
        }

        // A later entry with the same definition (the file of a new game) replaces the earlier one.
        public void AddEntry(ConfigEntryBase entry, bool adminOnly)
        {
            _shared[entry.Definition] = entry;
            if (adminOnly) _adminOnly.Add(entry.Definition);
            else _adminOnly.Remove(entry.Definition);
        }

        public bool IsShared(ConfigEntryBase entry) => entry != null && _shared.ContainsKey(entry.Definition);
        public bool IsAdminOnly(ConfigEntryBase entry) => entry != null && _adminOnly.Contains(entry.Definition);

        public override string ToString() => Name + " " + CurrentVersion + (ModRequired ? " (required)" : "");
    }
}
