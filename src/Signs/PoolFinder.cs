/*
 * Picks, for the point where a sign stands, the nearest tar pit or pump pool in TarPits.All within
 * a reach given in metres. Find checks every accepted volume with Distance and keeps the closest
 * one. Distance first drops volumes whose grid, grown by the reach, misses the point. Then, while
 * TarPits.Hold is in effect, it reads the depth list and samples it with DepthAt, first at the
 * point and then on rings around it. A place counts as pool only where its depth is above Wet.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using KydlCore.Common;
using DrainTarPit.Drain;
using UnityEngine;
using ModLog = KydlCore.Common.ModLog;
using RuleLog = WaterAndTarPools.Core.RuleLog;

namespace WaterAndTarPools.Signs
{
    // Finds the nearest pool of tar or pumped water to the sign. It keeps no
    // state of its own.
    internal static class PoolFinder
    {
        // How close the sign has to be.
        internal const float Reach = 5f;

        // The step of the rings searched out from the sign, when it is not in
        // a pool.
        private const float Step = 0.5f;

        // How many directions are searched at each step.
        private const int Dirs = 16;

        // The level over the ground that counts as a pool, not a wet floor.
        private const float Wet = 0.02f;

        // True for tar pits and pump pools.
        internal static bool Accepts(LiquidVolume v)
        {
            // Null is refused before TarPits is asked, and LiquidName reports any accepted volume
            // that is not tar as water.
            return v != null && (TarPits.IsTar(v) || TarPits.IsPumpPool(v));
        }

        // The closest pool within reach of the sign, and how far away it is.
        // When two are about as close, the deeper one wins.
        internal static LiquidVolume Find(Vector3 p, float reach, out float dist)
        {
            // dist stays -1 unless a pool is found, so callers can test it as well as the null
            // return.
            dist = -1f;
            LiquidVolume best = null;
            // Starting at float.MaxValue lets the first volume in reach win the first comparison.
            float bestD = float.MaxValue;
            float bestDepth = 0f;
            foreach (LiquidVolume v in TarPits.All)
            {
                if (!Accepts(v)) continue;
                float depth;
                float d = Distance(v, p, reach, out depth);
                if (d < 0f) continue;

                // Distances within 0.01 m of each other count as equal, and then the deeper pool
                // wins. For example, A at 1.50 m and depth 0.3 against B at 1.505 m and depth 0.8
                // picks B. A slightly closer but shallower near-tie does not replace the best.
                if (d < bestD - 0.01f || (Mathf.Abs(d - bestD) <= 0.01f && depth > bestDepth))
                {
                    best = v;
                    bestD = d;
                    bestDepth = depth;
                }
            }

            if (best != null) dist = bestD;
            ModLog.Verbose("PoolFinder: at " + p.ToString("0.0")
                + (best != null
                    ? " pool " + best.name + " (" + LiquidName(best) + ") "
                        + (bestD <= 0f ? "under it" : bestD.ToString("0.0") + " m away")
                    : " no pool within " + reach + " m"));
            return best;
        }

        // 0 when the sign is in the pool, how far away the nearest is when it
        // is not, and -1 when there is none in reach.
        static float Distance(LiquidVolume v, Vector3 p, float reach, out float depth)
        {
            if (RuleLog.IsOn()) ModLog.Every("PoolFinder.Distance", 2d,
                $"PoolFinder.Distance(v={v}, p={p}, reach={reach})");
            depth = 0f;
            Vector2 grid = TarPits.ToGrid(v, p);
            // Turns the reach from metres into grid cells. The scale is floored at 0.01 so a zero
            // scale cannot divide by zero. For example, reach 5 at scale 0.5 is 10 cells.
            float cellReach = reach / Mathf.Max(0.01f, v.m_scale);
            // This cheap box test on the grid, grown by the reach on every side, skips far volumes
            // before any depths are read.
            if (grid.x < -cellReach || grid.y < -cellReach
                || grid.x > v.m_width + cellReach || grid.y > v.m_width + cellReach)
            {
                if (RuleLog.IsOn()) ModLog.Every("PoolFinder.Distance:55", 2d, $"PoolFinder.Distance: returns -1f (line 55) - inputs (v={v}, p={p}, reach={reach})");
                return -1f;
            }

            // The using block ends the hold on every return inside it.
            using (TarPits.Hold(v))
            {
                List<float> depths = TarPits.Depths(v);

                // A grid of width w needs (w + 1)² corner depths, for example 81 for width 8. A
                // shorter or missing list gives no result instead of a read past its end.
                if (depths == null || depths.Count < (v.m_width + 1) * (v.m_width + 1))
                {
                    if (RuleLog.IsOn()) ModLog.Every("PoolFinder.Distance:59", 2d, $"PoolFinder.Distance: returns -1f (line 59) - inputs (v={v}, p={p}, reach={reach})");
                    return -1f;
                }

                // The sign stands in the pool.
                depth = DepthAt(v, depths, p);
                if (depth > Wet) { if (RuleLog.IsOn()) ModLog.Every("PoolFinder.Distance:61", 2d, $"PoolFinder.Distance: returns 0f (line 61) - inputs (v={v}, p={p}, reach={reach})"); return 0f; }

                // Otherwise rings are searched outward for the nearest point
                // that is wet.
                for (float d = Step; d <= reach + 0.001f; d += Step)
                    for (int i = 0; i < Dirs; i++)
                    {
                        // Rings grow by Step up to the reach; the added 0.001 lets summed floats
                        // still reach the last ring. Each ring is sampled in Dirs directions 22.5°
                        // apart, so reach 5 gives 10 rings and 160 points. The first wet point
                        // returns its ring radius, so the distance is a multiple of Step and only
                        // sampled points are tested.
                        float a = i * Mathf.PI * 2f / Dirs;
                        float w = DepthAt(v, depths, p
                            + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d));
                        if (w <= Wet) continue;

                        // The depth found here is passed out so Find can break near-ties.
                        depth = w;
                        { float __r = d; if (RuleLog.IsOn()) ModLog.Every("PoolFinder.Distance:67", 2d, $"PoolFinder.Distance: returns {__r} (line 67)"); return __r; }
                    }
            }
            // This is reached when no sampled point within reach is deeper than Wet.
            if (RuleLog.IsOn()) ModLog.Every("PoolFinder.Distance:70", 2d, $"PoolFinder.Distance: returns -1f (line 70) - inputs (v={v}, p={p}, reach={reach})");
            return -1f;
        }

        // How deep the pool is at a point. A point off the grid is no depth.
        static float DepthAt(LiquidVolume v, List<float> d, Vector3 w)
        {
            if (RuleLog.IsOn()) ModLog.Every("PoolFinder.DepthAt", 2d,
                $"PoolFinder.DepthAt(v={v}, d={d}, w={w})");
            Vector2 g = TarPits.ToGrid(v, w);
            // The InGrid test keeps TarPits.DepthAt from being asked about points off the grid.
            // Those points read as 0, which is below Wet and therefore dry.
            float num = TarPits.InGrid(v, g) ? TarPits.DepthAt(v, d, g.x, g.y) : 0f;
            if (RuleLog.IsOn()) ModLog.Every("PoolFinder.DepthAt:77", 2d, $"PoolFinder.DepthAt: returns {num} (line 77)");
            return num;
        }

        // The liquid in the pool, or "" when there is no pool.
        internal static string LiquidName(LiquidVolume v)
        {
            if (v == null)
                return "";

            return TarPits.IsTar(v) ? "tar" : "water";
        }
    }
}
