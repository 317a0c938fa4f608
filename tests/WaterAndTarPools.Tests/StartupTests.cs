/*
 * Starts the game with a hand-written config file and checks start-up and shutdown. Harmony
 * patches owned by the mod's GUID must appear and be gone after quit. Old config keys seed the new
 * switches, and old DrainTarPit-named files are renamed. The network sync registration must mark
 * the server-decided settings admin-only. Start writes the file through the Game callback, so each
 * case reads it as a file left from before start-up.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace WaterAndTarPools.Tests
{
    public class StartupTests
    {
        private const string Cfg = Plugin.ModGuid + ".cfg";

        // A config file as an older version (or a player) left it, written before start-up.
        private static Game Start(string cfg)
        {
            return new Game(dir => File.WriteAllText(Path.Combine(dir, Cfg), cfg));
        }

        [Fact]
        public void StartAndQuit_LoadsHooksAndUnpatches()
        {
            using (var g = Start("[DebugLog]\nEnable = true\n"))
            {
                // Some method must be patched with the mod's GUID among its owners before quit;
                // after quit none may be.
                Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid));
                g.Run("quit");
                Assert.Contains("WaterAndTarPools 2.0.2 loaded", g.Log);
                Assert.Contains("Water bundle loaded from the DLL", g.Log);
                Assert.Contains("Hooked into DrainTarPit 2.0.2 (", g.Log);
                Assert.DoesNotContain("[Error", g.Log);
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid));
                // With [DebugLog] on: the installer, the 14 patches and the feature, up and down.
                Assert.Contains("PatchInstaller: Harmony patched 14 method(s)", g.Log);
                Assert.Contains("ModInstaller: refresh - Ok: started [waterandtarpools]", g.Log);
                Assert.Contains("HubTabs: Pools tab added to the hub", g.Log);
                Assert.Contains("FeatureRegistry: stop all - all stopped", g.Log);
                Assert.Contains("HubTabs: Pools tab detached from the hub", g.Log);
            }
        }

        [Fact]
        public void Settings_OldKeysSeedSwitches_EnableModHandsAllowWaterToDrainTarPit()
        {
            // Old keys: General/DepositTar, Effects/Enable; Pools/Enable is no true/false, so skipped.
            using (var g = Start("[General]\nDepositTar = false\n\n[Effects]\nEnable = false\n\n[Pools]\nEnable = maybe\n"))
            {
                // The rewritten file must hold all five sections after start-up.
                var file = File.ReadAllText(Path.Combine(g.ConfigDir, Cfg));
                foreach (var section in new[] { "[General]", "[Effects]", "[Pools]", "[Visuals]", "[DebugLog]" })
                    Assert.Contains(section, file);
                // DepositTar = false seeds Tar Storage and Effects/Enable = false seeds Enable
                // Effects. The value maybe for Pools/Enable is skipped, so Enable Pools keeps
                // true.
                Assert.Contains("Tar Storage = false", file);
                Assert.Contains("Enable Effects = false", file);
                Assert.Contains("Enable Pools = true", file);
                Assert.Contains("Water Storage = true", file);
                // Water storage left on lets DrainTarPit allow water.
                Assert.True(DrainTarPit.ModSettings.AllowWater.Value);

                // Turning the mod off hands AllowWater = false to DrainTarPit, so pumping water is
                // refused. It also stops the feature and writes the change to the file.
                var said = g.Run("set General/Enable Mod=false", "pump water 1");
                Assert.Contains("Config: Enable Mod = False", said);
                Assert.False(DrainTarPit.ModSettings.AllowWater.Value);
                Assert.Contains("water pumping is not allowed", said);
                Assert.False(WaterAndTarPoolsFeature.Running);
                Assert.Contains("Enable Mod = false", File.ReadAllText(Path.Combine(g.ConfigDir, Cfg)));

                // Turning the mod back on restores AllowWater and restarts the feature.
                g.Run("set General/Enable Mod=true");
                Assert.True(DrainTarPit.ModSettings.AllowWater.Value);
                Assert.True(WaterAndTarPoolsFeature.Running);
            }
        }

        [Fact]
        public void OldFiles_RenamedAtStart_ExistingNewNameKept()
        {
            using (var g = new Game(dir =>
            {
                // Sign style and pool styles have no new-named copy, so they are renamed;
                // WaterLook has both names.
                File.WriteAllText(Path.Combine(dir, "DrainTarPit.SignStyle.txt"), "sign");
                File.WriteAllText(Path.Combine(dir, "DrainTarPit.WaterLook.txt"), "old look");
                File.WriteAllText(Path.Combine(dir, "WaterAndTarPools.WaterLook.txt"), "new look");
                Directory.CreateDirectory(Path.Combine(dir, "DrainTarPit.PoolStyles"));
                File.WriteAllText(Path.Combine(dir, "DrainTarPit.PoolStyles", "w_1.txt"), "styles");
            }))
            {
                var dir = g.ConfigDir;
                Assert.Equal("sign", File.ReadAllText(Path.Combine(dir, "WaterAndTarPools.SignStyle.txt")));
                Assert.False(File.Exists(Path.Combine(dir, "DrainTarPit.SignStyle.txt")));
                // The whole PoolStyles folder is renamed with its files, and the old folder is
                // gone.
                Assert.Equal("styles", File.ReadAllText(Path.Combine(dir, "WaterAndTarPools.PoolStyles", "w_1.txt")));
                Assert.False(Directory.Exists(Path.Combine(dir, "DrainTarPit.PoolStyles")));
                // The new name existed: neither file is touched.
                Assert.Equal("new look", File.ReadAllText(Path.Combine(dir, "WaterAndTarPools.WaterLook.txt")));
                // Where the new name already exists, the old file stays beside it unchanged.
                Assert.Equal("old look", File.ReadAllText(Path.Combine(dir, "DrainTarPit.WaterLook.txt")));
                Assert.Contains("OldFiles: DrainTarPit.SignStyle.txt renamed to WaterAndTarPools.SignStyle.txt", g.Log);
            }
        }

        [Fact]
        public void ServerSync_RegistersRequiredAndSharesServerSettingsAdminOnly()
        {
            using (var g = Start("[DebugLog]\nEnable = true\n"))
            {
                // Exactly one sync registration carries the mod's GUID, and it must be
                // ModSync.Sync.
                var sync = KydlCore.Common.KyNetwork.All.Single(s => s.Guid == Plugin.ModGuid);
                Assert.Same(ModSync.Sync, sync);
                Assert.Equal("2.0.2", sync.CurrentVersion);
                Assert.True(sync.ModRequired);
                var config = Plugin.Instance.Config;
                // Enable Mod and WaterFlow are decided by the server; the DebugLog switch is not
                // shared at all.
                Assert.True(sync.IsAdminOnly(config[new ConfigDefinition("General", "Enable Mod")]));
                Assert.True(sync.IsAdminOnly(config[new ConfigDefinition("Pools", "WaterFlow")]));
                Assert.False(sync.IsShared(config[new ConfigDefinition("DebugLog", "Enable")]));
                // Counts the admin-only keys in the live config, and the log line must report that
                // same count.
                var shared = config.Keys.Count(k => sync.IsAdminOnly(config[k]));
                Assert.Contains("ModSync.ShareAdminOnly: " + shared + " admin-only setting(s) decided by the server", g.Log);
            }
        }
    }
}
