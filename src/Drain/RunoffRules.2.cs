using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // The flow rules for new runoff pools.
    internal static class RunoffRules
    {
        // A pour that would come to rest farther than this from where it was poured
        // vanishes at the ground.
        public const float MaxRunoffDistance = 20f;

        static readonly FieldInfo FWaterLevel = AccessTools.Field(typeof(ZoneSystem), "m_waterLevel");

        static float Flat(Vector3 v) { return new Vector2(v.x, v.z).magnitude; }

        static float SeaLevel()
        {
            var lvl = FWaterLevel != null && ZoneSystem.instance != null ? FWaterLevel.GetValue(ZoneSystem.instance) : null;
            // Falls back to 30 when the field is missing or not a float.
            return lvl is float ? (float)lvl : 30f;
        }

        // Whether runoff may continue at `into`: not too far from its origin, still
        // moving away from it, and not below sea level.
        internal static bool Allowed(Vector3 into, Vector3 origin, Vector3 prevAt, out string why)
        {
            float travel = Flat(into - origin);
            if (travel > MaxRunoffDistance)
            { why = "stops " + travel.ToString("0.0") + " m from where it was poured (limit " +
                    MaxRunoffDistance + " m) - vanishes at the ground"; return false; }
            // Each step must get at least 0.25 m farther from the origin than the previous point,
            // so runoff cannot circle or creep back.
            if (travel <= Flat(prevAt - origin) + 0.25f)
            { why = "would flow back towards where it was poured - vanishes here"; return false; }
            // Compares ground height, not the pour height: a point whose ground lies below sea
            // level ends the runoff.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(into) < SeaLevel())
            { why = "reached the sea / a river - joins it"; return false; }
            why = "";
            return true;
        }
    }
}
