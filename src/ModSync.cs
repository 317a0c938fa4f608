/*
 * Registers the mod with KyNetwork as required on every player and lets config entries be decided
 * by the server. Start only logs. Share wraps a single entry and returns what KyNetwork.Share
 * gives back. ShareAdminOnly passes the whole ConfigFile and returns how many entries it shared.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.ServerSync;
using WaterAndTarPools.Drain;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools
{
    // Server/client version check and shared settings.
    internal static class ModSync
    {
        public static readonly ConfigSync Sync = KydlCore.Common.KyNetwork.Register(
            "com.velvemex.WaterAndTarPools", "WaterAndTarPools", "2.0.2", KyNetworkLevel.Required);

        public static void Start()
        {
            ModLog.Verbose($"ModSync.Start: network check active for {Sync.Name} {Sync.CurrentVersion} (required on every player: {Sync.ModRequired})");
        }

        public static ConfigEntry<T> Share<T>(ConfigEntry<T> entry)
        {
            var shared = KydlCore.Common.KyNetwork.Share(Sync, entry);
            ModLog.Verbose($"ModSync.Share: [{entry.Definition.Section}] {entry.Definition.Key} is decided by the server (mod version 2.0.2)");
            return shared;
        }

        public static int ShareAdminOnly(ConfigFile config)
        {
            var n = KydlCore.Common.KyNetwork.ShareAdminOnly(Sync, config);
            ModLog.Verbose($"ModSync.ShareAdminOnly: {n} admin-only setting(s) decided by the server");
            return n;
        }
    }
}
