/*
 * Chooses which liquid volume receives a pour at a world position. Find goes through TarPits.All.
 * It keeps volumes of the given liquid with usable grid geometry whose grid and bounds (1.5
 * margin) hold the point, then applies the pump-pool rules. It returns the volume whose transform
 * is nearest, or null when none qualifies. For non-pump pools, VanillaTakes adds a horizontal
 * reach test, and HasTarNear a depth test on the 3x3 grid points around the pour.
 */
using System;
using System.Collections.Generic;
using DrainTarPit.Drain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    // the pool that takes a pour at a position: the nearest pool of the
    // matching liquid whose grid holds the position. Water only ever goes into
    // a pump-made pool; tar may also go into a vanilla pit, when the pour
    // lands within reach of its centre and there is liquid right around the
    // grid point under it
    internal static class PoolTarget
    {
        // how far from a vanilla pool's centre a pour may land
        private const float VanillaReach = 16f;

        internal static LiquidVolume Find(Vector3 p, PumpLiquid liquid)
        {
            if (RuleLog.IsOn()) ModLog.Every("PoolTarget.Find", 2.0, "PoolTarget.Find(p=" + p + ", liquid=" + liquid + ")");
            LiquidVolume best = null;
            float bestDist = float.MaxValue;
            foreach (LiquidVolume v in TarPits.All)
            {
                // Null volumes, other liquids and volumes without usable grid geometry are skipped
                // before any grid maths.
                if (v == null || TarPits.LiquidOf(v) != liquid || !TarPoolDiagnostics.HasUsableGridGeometry(v)) continue;
                Vector2 g = TarPits.ToGrid(v, p);
                if (!TarPits.InGrid(v, g) || !TarPits.Contains(v, p, 1.5f)) continue;
                // water only into a pump-made pool
                if (liquid == PumpLiquid.Water && !TarPits.IsPumpPool(v)) continue;
                // A pump pool passes without further tests; every other pool must also pass
                // VanillaTakes.
                if (!TarPits.IsPumpPool(v) && !VanillaTakes(v, p)) continue;

                // This is a squared 3D distance to the volume's transform. On a tie, the strict
                // comparison keeps the volume found first.
                float d = (v.transform.position - p).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = v; }
            }
            if (RuleLog.IsOn()) ModLog.Every("PoolTarget.Find:34", 2.0, "PoolTarget.Find: returns " + best + " (line 34)");
            return best;
        }

        // a vanilla pool takes a pour within reach of its centre, where it has
        // liquid near the pour
        internal static bool VanillaTakes(LiquidVolume v, Vector3 p)
        {
            if (RuleLog.IsOn()) ModLog.Every("PoolTarget.VanillaTakes", 2.0, "PoolTarget.VanillaTakes(v=" + v + ", p=" + p + ")");
            Vector3 c = v.transform.position;
            // Only horizontal distance is used; height is ignored. Example: centre (0,5,0) and
            // pour (12,30,9) give 15, which is within reach. Because of &&, HasTarNear runs only
            // inside the reach.
            bool takes = new Vector2(p.x - c.x, p.z - c.z).magnitude <= VanillaReach && HasTarNear(v, p);
            if (RuleLog.IsOn()) ModLog.Every("PoolTarget.VanillaTakes:49", 2.0, "PoolTarget.VanillaTakes: returns " + takes + " (line 49)");
            return takes;
        }

        // liquid at least 0.05 deep at the grid point under the pour or one of
        // its neighbours; the depths are read under the volume's lock
        internal static bool HasTarNear(LiquidVolume v, Vector3 p)
        {
            if (RuleLog.IsOn()) ModLog.Every("PoolTarget.HasTarNear", 2.0, "PoolTarget.HasTarNear(v=" + v + ", p=" + p + ")");
            Vector2 g = TarPits.ToGrid(v, p);
            // The grid has n+1 points per side, stored row by row. Example: n 10 gives pitch 11,
            // and point (3,4) is index 4·11+3 = 47.
            int n = v.m_width, pitch = n + 1;
            // Rounding picks the grid point nearest to the pour.
            int cx = Mathf.RoundToInt(g.x), cz = Mathf.RoundToInt(g.y);
            // The using block releases the lock on every return inside it.
            using (TarPits.Hold(v))
            {
                List<float> depth = TarPits.Depths(v);
                // A depth list too short for the whole grid counts as no liquid.
                if (depth == null || depth.Count < pitch * pitch)
                {
                    if (RuleLog.IsOn()) ModLog.Every("PoolTarget.HasTarNear:60", 2.0, "PoolTarget.HasTarNear: returns false (line 60) - inputs (v=" + v + ", p=" + p + ")");
                    return false;
                }
                for (int z = cz - 1; z <= cz + 1; z++)
                for (int x = cx - 1; x <= cx + 1; x++)
                {
                    // Neighbours outside 0..n are skipped, so a pour at the grid's border checks
                    // fewer points.
                    if (x < 0 || z < 0 || x > n || z > n) continue;
                    if (depth[z * pitch + x] >= 0.05f)
                    {
                        if (RuleLog.IsOn()) ModLog.Every("PoolTarget.HasTarNear:63", 2.0, "PoolTarget.HasTarNear: returns true (line 63) - inputs (v=" + v + ", p=" + p + ")");
                        return true;
                    }
                }
            }
            if (RuleLog.IsOn()) ModLog.Every("PoolTarget.HasTarNear:65", 2.0, "PoolTarget.HasTarNear: returns false (line 65) - inputs (v=" + v + ", p=" + p + ")");
            return false;
        }
    }
}
