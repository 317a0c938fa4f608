/*
 * Puts the mod's page into KydlCore's hub (the K menu) and takes it out again, for ModInstaller.
 * The page itself is the Pools tab that PoolMenu builds; RegisterModPage calls PoolMenu.Register
 * once, UnregisterModPage calls PoolMenu.Unregister. Both report success as a bool, so a hub that
 * throws leaves the install with a logged failure instead of breaking Awake. A flag keeps a second
 * RegisterModPage from subscribing PoolMenu's TabShown handler twice.
 */
using System;
using BepInEx.Configuration;
using KydlCore.Common;
using WaterAndTarPools.Core;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Presentation.Hub.Registration
{
    // the mod's hub tabs: today only the Pools tab
    internal static class HubTabs
    {
        // true between a register that took and the next unregister
        private static bool _registered;

        /// <summary>
        /// Adds the Pools tab to the hub; true when it is there afterwards. The config is not read
        /// here: the page takes its values from ModSettings, which is bound before the installer
        /// runs, so the tab shows the live settings.
        /// </summary>
        internal static bool RegisterModPage(ConfigFile config)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("HubTabs.RegisterModPage(config=" + config + "): registered before=" + _registered);
            // PoolMenu.Register subscribes TabShown each time it runs; a second call would send
            // two list requests per shown tab.
            if (_registered) return true;
            try
            {
                PoolMenu.Register();
                _registered = true;
                ModLog.Verbose("HubTabs: Pools tab added to the hub (" + PoolMenu.TabId + ")");
                return true;
            }
            catch (Exception e)
            {
                // The mod works without its hub page; the installer logs the false and goes on.
                ModLog.Warn("HubTabs: the Pools tab could not be added to the hub: " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the Pools tab out again; true when nothing of it is left (also when it was never
        /// added). KydlCore's hub has no call to remove a page, so PoolMenu.Unregister detaches its
        /// TabShown handler and the page stays an inert entry until the game quits.
        /// </summary>
        internal static bool UnregisterModPage()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("HubTabs.UnregisterModPage: registered=" + _registered);
            if (!_registered) return true;
            try
            {
                PoolMenu.Unregister();
                _registered = false;
                ModLog.Verbose("HubTabs: Pools tab detached from the hub");
                return true;
            }
            catch (Exception e)
            {
                ModLog.Warn("HubTabs: the Pools tab could not be detached: " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }
    }
}
