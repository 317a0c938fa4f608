/*
 * Builds ConfigDescriptions tagged with an Order of 1000 or -1000. Options made with First
 * therefore list above untagged ones, which count as Order 0, and those made with Last list below
 * them. Neither sets a range of acceptable values.
 */
using BepInEx.Configuration;

namespace WaterAndTarPools
{
    // ConfigurationManager lists options in decreasing Order (0 when unset).
    internal static class ConfigOrder
    {
        public const int FirstOrder = 1000;
        /// <summary>
        /// Every option built with First shares the same Order, as does every option built with
        /// Last, so their order within each group is left to the listing tool.
        /// </summary>
        public const int LastOrder = -1000;

        public static ConfigDescription First(string description)
        {
            if (WaterAndTarPools.Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("ConfigOrder.First(description=" + description + ")");
            var __result = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder });
            if (WaterAndTarPools.Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose($"ConfigOrder.First: returns {__result} (line 25)");
            return __result;
        }

        public static ConfigDescription Last(string description)
        {
            if (WaterAndTarPools.Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("ConfigOrder.Last(description=" + description + ")");
            var __result = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder });
            if (WaterAndTarPools.Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose($"ConfigOrder.Last: returns {__result} (line 31)");
            return __result;
        }
    }
}
