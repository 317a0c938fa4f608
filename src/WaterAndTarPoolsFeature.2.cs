/*
 * Tells the feature framework whether the pools add-on should run, and records when it is started
 * or stopped. IsEnabled needs Enable Mod and DrainTarPit's master switch, plus any one of Enable
 * Pools, Enable Effects or Enable Visuals. Unlike ModSettings.On, an unbound Enable Mod counts as
 * off here.
 */
using KydlCore.Common;
using KydlCore.Core;
using WaterAndTarPools;

namespace WaterAndTarPools
{
    internal sealed class WaterAndTarPoolsFeature : IFeature
    {
        internal const string FeatureId = "waterandtarpools";
        public string Id => FeatureId;
        internal static bool Running { get; private set; }

        public bool IsEnabled()
        {
            bool master = ModSettings.EnableMod != null && ModSettings.EnableMod.Value &&
                DrainTarPit.ModSettings.On;
            bool own = (ModSettings.PoolsEnable != null && ModSettings.PoolsEnable.Value) ||
                (ModSettings.EffectsEnable != null && ModSettings.EffectsEnable.Value) ||
                (ModSettings.VisualsEnable != null && ModSettings.VisualsEnable.Value);
            return Functions.IsOn(master, own);
        }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose("WaterAndTarPoolsFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("WaterAndTarPoolsFeature: stopped");
            // Reports success as true once Running has been cleared.
            return Running == false;
        }
    }
}
