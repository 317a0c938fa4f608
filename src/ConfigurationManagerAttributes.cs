/*
 * Holds one nullable Order, which ConfigOrder sets on option descriptions.
 */
namespace WaterAndTarPools
{
    // The Order field ConfigurationManager reads off a BepInEx.Configuration.ConfigDescription's tags.
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
