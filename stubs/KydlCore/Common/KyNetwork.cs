// Replacement for KydlCore's KyNetwork: registers a mod for the server version check and shares
// its config entries with ConfigSync (the server decides them).
using System.Collections.Generic;
using BepInEx.Configuration;
using KydlCore.ServerSync;

namespace KydlCore.Common
{
    public enum KyNetworkLevel
    {
        Optional,
        Required
    }

    public static class KyNetwork
    {
        private static readonly Dictionary<string, ConfigSync> Registered = new Dictionary<string, ConfigSync>();

        // Sections whose entries only change what this player sees or hears; ShareAdminOnly
        // leaves them to each client.
        public static readonly string[] ClientSections = { "Visuals", "Effects", "DebugLog" };

        public static IEnumerable<ConfigSync> All => new List<ConfigSync>(Registered.Values);

        // A second Register of the same guid returns the first sync, updated.
        public static ConfigSync Register(string guid, string name, string version, KyNetworkLevel level)
        {
            if (!Registered.TryGetValue(guid, out var sync))
            {
                sync = new ConfigSync(guid);
                Registered[guid] = sync;
            }
            sync.Name = name;
            sync.CurrentVersion = version;
            sync.ModRequired = level == KyNetworkLevel.Required;
            return sync;
        }

        public static ConfigEntry<T> Share<T>(ConfigSync sync, ConfigEntry<T> entry)
        {
            if (sync != null && entry != null) sync.AddEntry(entry, false);
            return entry;
        }

        // Shares, as admin-only (the server decides, an admin may change them), every entry of the
        // file except those in ClientSections; returns how many that is.
        public static int ShareAdminOnly(ConfigSync sync, ConfigFile config)
        {
            if (sync == null || config == null) return 0;
            int n = 0;
            foreach (var pair in config)
            {
                if (System.Array.IndexOf(ClientSections, pair.Key.Section) >= 0) continue;
                sync.AddEntry(pair.Value, true);
                n++;
            }
            return n;
        }
    }
}
