using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // The runoff rules, kept flat: a pool-born pour runs at most MaxRunoffDistance from where
    // it was poured, never back towards it, and never into the sea — it vanishes instead.
    internal static class RunoffMath
    {
        public const float MaxRunoffDistance = 20f;
        /// <summary>
        /// A runoff must land at least 0.25 m farther from the origin than the previous landing.
        /// Previous 8.0 m and next 8.2 m is refused; 8.3 m passes.
        /// </summary>
        public const float BackflowMargin = 0.25f;

        // The testable rule on plain numbers: an over-limit runoff is rejected outright; one the
        // basin wanted to send back towards its origin is rejected too; otherwise it registers
        // unless the caller's sea test says the ground underneath is already ocean.
        public static bool Decide(float farInto, float farPrev, Func<bool> reachedSea, out string why)
        {
            // The distance and backflow tests run first, so the sea test, which queries the
            // ground, runs only when both pass.
            if (farInto > MaxRunoffDistance)
            {
                why = $"stops {farInto:0.0} m from where it was poured (limit {MaxRunoffDistance} m) - vanishes at the ground";
                return false;
            }
            if (farInto <= farPrev + BackflowMargin)
            {
                why = "would flow back towards where it was poured - vanishes here";
                return false;
            }
            // A null sea test means no sea check.
            if (reachedSea != null && reachedSea())
            {
                why = "reached the sea / a river - joins it";
                return false;
            }
            // An empty reason on success.
            why = "";
            return true;
        }
    }

    internal static class RunoffRules
    {
        public const float MaxRunoffDistance = 20f;
        /// <summary>
        /// This may be null; SeaLevel then falls back.
        /// </summary>
        private static readonly FieldInfo FWaterLevel = AccessTools.Field(typeof(ZoneSystem), "m_waterLevel");

        /// <summary>
        /// Horizontal distance; height is ignored.
        /// </summary>
        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
        // m_waterLevel is private on ZoneSystem; sea level 30 is the fallback.
        private static float SeaLevel()
        {
            object w = FWaterLevel != null && ZoneSystem.instance != null ? FWaterLevel.GetValue(ZoneSystem.instance) : null;
            // Anything but a float, null included, gives 30.
            return w is float wl ? wl : 30f;
        }

        // The sea test here is the ground height at the landing point against the world water level.
        internal static bool Allowed(Vector3 into, Vector3 origin, Vector3 prevAt, out string why) =>
            RunoffMath.Decide(
                farInto: Flat(into - origin), farPrev: Flat(prevAt - origin),
                reachedSea: () => ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(into) < SeaLevel(),
                out why);
    }
}
