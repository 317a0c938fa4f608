using System.Collections.Generic;
using DrainTarPit.Drain;
using UnityEngine;
using FensaroCore.Common;

namespace WaterAndTarPools.Signs
{
    // Where the sign stands: over the pool's own grid, the distance to the nearest column
    // holding liquid (0 = the sign is over the pool), and the depth of the liquid there.
    // Ties go to the deepest pool.
    internal static class PoolFinder
    {
        internal const float Reach = 5f;
        /// <summary>
        /// With reach 5 this gives rings at 0.5, 1.0 … 5.0, so at most 10 × 16 = 160 samples per
        /// pool.
        /// </summary>
        private const float Step = 0.5f;        // ring steps out from the point
        /// <summary>
        /// 16 directions put one sample every 22.5°.
        /// </summary>
        private const int Dirs = 16;            // directions per ring
        private const float Wet = 0.02f;        // depth that counts as a pool

        internal static bool Accepts(LiquidVolume v)
        {
            return v != null && (TarPits.IsTar(v) || TarPits.IsPumpPool(v));
        }

        // The pool under or nearest the point, and how far away its liquid is (0 = a pool
        // straight below, -1 = none within the reach).
        internal static LiquidVolume Find(Vector3 p, float reach, out float dist)
        {
            dist = -1f;
            LiquidVolume best = null;
            float bestDist = float.MaxValue;
            float bestDepth = 0f;
            foreach (LiquidVolume v in TarPits.All)
            {
                if (!Accepts(v)) continue;
                float depth;
                float d = Distance(v, p, reach, out depth);
                if (d < 0f) continue;
                // Ties (a pool reaching the same column in several directions) go to the deepest.
                if (d < bestDist - 0.01f || (Mathf.Abs(d - bestDist) <= 0.01f && depth > bestDepth))
                { best = v; bestDist = d; bestDepth = depth; }
            }
            // dist stays -1 when no pool was found.
            if (best != null) dist = bestDist;
            ModLog.Verbose("PoolFinder: at " + p.ToString("0.0") + (best != null
                ? " pool " + best.name + " (" + LiquidName(best) + ") "
                    + (bestDist <= 0f ? "under it" : bestDist.ToString("0.0") + " m away")
                : " no pool within " + reach + " m"));
            return best;
        }

        // How far the liquid is from the point, and its depth at the nearest wet column. 0 means
        // it is above a wet column, -1 means none within the reach.
        private static float Distance(LiquidVolume v, Vector3 p, float reach, out float depth)
        {
            depth = 0f;
            Vector2 g = TarPits.ToGrid(v, p);
            // This turns the reach in metres into grid cells. Reach 5 at scale 0.5 gives 10 cells.
            // The Max keeps a zero scale from dividing by zero.
            float margin = reach / Mathf.Max(0.01f, v.m_scale);
            // Points clearly outside the grid plus the margin are rejected before any depths are
            // read.
            if (g.x < -margin || g.y < -margin || g.x > v.m_width + margin || g.y > v.m_width + margin) return -1f;
            // The hold is disposed on every return inside the block as well.
            using (TarPits.Hold(v))
            {
                List<float> e = TarPits.Depths(v);
                // Depths are sampled at the grid corners, (w + 1)² of them, so width 32 needs
                // 1089. Fewer counts as no pool.
                if (e == null || e.Count < (v.m_width + 1) * (v.m_width + 1)) return -1f;
                depth = DepthAt(v, e, p);
                if (depth > Wet) return 0f;
                // The 0.001 lets the last ring at exactly reach survive float error in the
                // repeated additions.
                for (float r = Step; r <= reach + 0.001f; r += Step)
                {
                    for (int n = 0; n < Dirs; n++)
                    {
                        float a = n * Mathf.PI * 2f / Dirs;
                        float d = DepthAt(v, e, p + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                        // The first wet sample on the smallest ring wins. Its depth is returned,
                        // not the deepest on that ring.
                        if (d > Wet) { depth = d; return r; }
                    }
                }
            }
            return -1f;
        }

        private static float DepthAt(LiquidVolume v, List<float> e, Vector3 w)
        {
            Vector2 g = TarPits.ToGrid(v, w);
            // Points outside the grid count as dry.
            if (!TarPits.InGrid(v, g)) return 0f;
            return TarPits.DepthAt(v, e, g.x, g.y);
        }

        internal static string LiquidName(LiquidVolume v)
        {
            if (v == null) return "";
            return TarPits.IsTar(v) ? "tar" : "water";
        }
    }
}
