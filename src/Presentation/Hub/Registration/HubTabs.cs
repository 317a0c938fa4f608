/*
 * Puts the mod's page into KydlCore's hub and takes it out again, for ModInstaller. The page is
 * the Pools tab that PoolMenu builds: RegisterModPage calls PoolMenu.Register, which adds the page
 * and listens for its tab being shown; UnregisterModPage calls PoolMenu.Unregister, which stops
 * listening, and with that the hub drops the page. Both report success to the installer.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using WaterAndTarPools.Core;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Presentation.Hub.Registration
{
    // the mod's hub tabs: today only the Pools tab
    internal static class HubTabs
    {
        /// <summary>
        /// Adds the Pools tab to the hub. The config is not read here: the page takes its values
        /// from ModSettings, which is bound before the installer runs.
        /// </summary>
        internal static bool RegisterModPage(ConfigFile config)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("HubTabs.RegisterModPage(config=" + config + ")");
            PoolMenu.Register();
            ModLog.Verbose("HubTabs: Pools tab added to the hub (" + PoolMenu.TabId + ")");
            return true;
        }

        /// <summary>
        /// Takes the Pools tab out again.
        /// </summary>
        internal static bool UnregisterModPage()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("HubTabs.UnregisterModPage()");
            PoolMenu.Unregister();
            ModLog.Verbose("HubTabs: Pools tab detached from the hub");
            return true;
        }
    }
}
