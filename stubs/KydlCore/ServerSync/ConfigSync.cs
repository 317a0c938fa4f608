// Replacement for KydlCore's ServerSync.ConfigSync: one mod's network registration: its name and
// version, whether every peer must have it, and the config entries the server decides. On this
// one machine the local game is the server, so its values are the ones in force; IsLocked says
// whether a shared entry may be changed here.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace KydlCore.ServerSync
{
    public class ConfigSync
    {
        public readonly string Guid;
        public string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _shared = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly HashSet<ConfigDefinition> _adminOnly = new HashSet<ConfigDefinition>();

        public ConfigSync(string guid)
        {
            Guid = guid;
        }

        public IEnumerable<ConfigEntryBase> SharedEntries => new List<ConfigEntryBase>(_shared.Values);
        public int SharedCount => _shared.Count;

        // A later entry with the same definition (the file of a new game) replaces the earlier one.
        public void AddEntry(ConfigEntryBase entry, bool adminOnly)
        {
            _shared[entry.Definition] = entry;
            if (adminOnly) _adminOnly.Add(entry.Definition);
            else _adminOnly.Remove(entry.Definition);
        }

        public bool IsShared(ConfigEntryBase entry) => entry != null && _shared.ContainsKey(entry.Definition);
        public bool IsAdminOnly(ConfigEntryBase entry) => entry != null && _adminOnly.Contains(entry.Definition);

        // The server (or a game with no network yet) holds the values itself.
        public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

        // A shared entry is fixed by the server; an admin-only one may still be changed by an admin.
        public bool IsLocked(ConfigEntryBase entry)
        {
            if (!IsShared(entry) || IsSourceOfTruth) return false;
            return !(IsAdminOnly(entry) && ZNet.instance.LocalPlayerIsAdminOrHost());
        }

        public override string ToString() => Name + " " + CurrentVersion + (ModRequired ? " (required)" : "");
    }
}
