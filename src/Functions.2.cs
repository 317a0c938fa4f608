/*
 * Gives a feature's on state: both switches must be on.
 */
namespace WaterAndTarPools
{
    internal static class Functions
    {
        internal static bool IsOn(bool enableAll, bool own) => enableAll && own;
    }
}
