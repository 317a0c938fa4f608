/*
 * Combines the mod-wide switch with a feature's own switches: the result is on only when both are,
 * so enableAll false with own true gives false.
 */
using KydlCore.Common;
using WaterAndTarPools.Core;

namespace WaterAndTarPools
{
    // Pure grouping rules for the Enable Mod switches.
    internal static class Functions
    {
        // On only when the mod as a whole is on AND at least one of its own parts is on.
        internal static bool IsOn(bool enableAll, bool own)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose($"Functions.IsOn(enableAll={enableAll}, own={own})");
            var on = enableAll && own;
            if (RuleLog.IsOn()) RuleLog.Verbose($"Functions.IsOn: returns {on} (line 14)");
            return on;
        }
    }
}
