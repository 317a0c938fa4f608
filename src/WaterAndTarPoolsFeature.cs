/*
 * Reports to the feature host whether the pool features should run, and records Start and Stop in
 * Running.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Core;
using WaterAndTarPools.Core;

namespace WaterAndTarPools
{
    // The water and pool features as one KydlCore feature, named "waterandtarpools".
    internal sealed class WaterAndTarPoolsFeature : IFeature
    {
        internal const string FeatureId = "waterandtarpools";
        public string Id { get { return FeatureId; } }
        internal static bool Running { get; private set; }

        public bool IsEnabled()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"WaterAndTarPoolsFeature.IsEnabled: running={Running}");
            // Unlike ModSettings.On, a null EnableMod counts as off here, so the feature reports
            // disabled until Bind has run. DrainTarPit's switch must be on too.
            var enableAll = ModSettings.EnableMod != null && ModSettings.EnableMod.Value && DrainTarPit.ModSettings.On;
            // Any one of the pool, effect or visual switches is enough; an unbound entry counts as
            // off.
            var own = ModSettings.PoolsEnable?.Value == true || ModSettings.EffectsEnable?.Value == true || ModSettings.VisualsEnable?.Value == true;
            var on = Functions.IsOn(enableAll, own);
            if (RuleLog.IsOn()) ModLog.Verbose($"WaterAndTarPoolsFeature.IsEnabled: returns {on} (line 27)");
            return on;
        }
        /// <summary>
        /// Start and Stop only flip Running and always return true.
        /// </summary>
        public bool Start() { Running = true; ModLog.Verbose($"WaterAndTarPoolsFeature.Start: started, returns {Running}"); return Running; }
        public bool Stop() { Running = false; ModLog.Verbose($"WaterAndTarPoolsFeature.Stop: stopped, returns {!Running}"); return !Running; }
    }
}
