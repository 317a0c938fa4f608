/*
 * Turns the positions of a runoff hop into the horizontal distances RunoffMath.Decide needs, and
 * supplies its sea test. Allowed measures flat distances from the pour origin to the new landing
 * point and to the previous one. It passes a lambda that compares the ground height at the landing
 * point with the sea level read by reflection from ZoneSystem.
 */
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    // the gate for a runoff hop: horizontal distances from where the run was
    // poured go to RunoffMath, and the sea test is whether the ground at the
    // target lies below the world's sea level
    internal static class RunoffRules
    {
        // measured from where the first arc was poured - see RunoffMath.MaxRunoffDistance
        public const float MaxRunoffDistance = RunoffMath.MaxRunoffDistance;

        /// <summary>
        /// Read by reflection; null when the field cannot be found, and SeaLevel then falls back to
        /// 30.
        /// </summary>
        private static readonly FieldInfo FWaterLevel =
            AccessTools.Field(typeof(ZoneSystem), "m_waterLevel");

        /// <summary>
        /// Height is ignored: (3, 50, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v) { return new Vector2(v.x, v.z).magnitude; }

        // ZoneSystem.m_waterLevel: the world's sea level (30 m when not readable)
        private static float SeaLevel()
        {
            if (RuleLog.IsOn()) ModLog.Every("RunoffRules.SeaLevel",2.0, "RunoffRules.SeaLevel: world ready=" + (ZoneSystem.instance != null));
            object raw = FWaterLevel != null && ZoneSystem.instance != null ? FWaterLevel.GetValue(ZoneSystem.instance) : null;
            // A null or non-float value gives 30.
            float seaLevel = raw is float f ? f : 30f;
            if (RuleLog.IsOn()) ModLog.Every("RunoffRules.SeaLevel:30",2.0, "RunoffRules.SeaLevel: returns " + seaLevel + " (line 30)");
            return seaLevel;
        }

        // whether a runoff hop to 'into' goes on: origin is where the run was
        // poured, prevAt where the previous hop landed
        internal static bool Allowed(Vector3 into, Vector3 origin, Vector3 prevAt, out string why)
        {
            if (RuleLog.IsOn()) ModLog.Every("RunoffRules.Allowed",2.0, "RunoffRules.Allowed(into=" + into + ", origin=" + origin + ", prevAt=" + prevAt + ")");
            // The lambda runs only if Decide gets as far as the sea test, so the ground and
            // sea-level reads are skipped for hops stopped earlier. Without a ZoneSystem it never
            // reports the sea.
            return RunoffMath.Decide(Flat(into - origin), Flat(prevAt - origin),
                () => ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(into) < SeaLevel(), out why);
        }
    }
}
