using System.Collections.Generic;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Signs
{
    /// <summary>
    /// Finds which pool a point is in or near: a tar pit or a drain pump's pool, read from the
    /// liquid volumes DrainTarPit.Drain.TarPits knows.
    /// </summary>
    internal static class PoolFinder
    {
        /// <summary>How far out the search reaches, in metres.</summary>
        internal const float Reach = 5f;

        /// <summary>The step, in metres, of each walk out from the point.</summary>
        private const float Step = 0.5f;

        /// <summary>Directions walked at each distance.</summary>
        private const int Dirs = 16;

        /// <summary>The depth above which a spot counts as wet.</summary>
        private const float Wet = 0.02f;

        /// <summary>
        /// Is this volume one a sign is named for? A tar pit or a drain pump's pool; any other
        /// volume is not taken for a pool.
        /// </summary>
        internal static bool Accepts(LiquidVolume v)
        {
            if (v == null) return false;
            return TarPits.IsTar(v) || TarPits.IsPumpPool(v);
        }

        /// <summary>
        /// The pool a point is in or near, and how far out it is (0 when the point is over it,
        /// -1 when no pool is within reach).
        ///
        /// Only an accepted pool is found; the nearest, ties going to the deepest.
        /// </summary>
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
                // Distances within 0.01 m count as a tie, which goes to the deeper pool; otherwise
                // the nearer pool wins. Pools that are exactly level keep the first one found.
                if (d < bestDist - 0.01f || (Mathf.Abs(d - bestDist) <= 0.01f && depth > bestDepth))
                {
                    best = v;
                    bestDist = d;
                    bestDepth = depth;
                }
            }
            if (best != null) dist = bestDist;
            ModLog.Verbose("PoolFinder: at " + p.ToString("0.0") + (best != null ? " pool " + best.name + " (" + LiquidName(best) + ") " + (bestDist <= 0f ? "under it" : bestDist.ToString("0.0") + " m away") : " no pool within " + reach + " m"));
            return best;
        }

        /// <summary>
        /// The distance from a pool's wet area to a point, 0 when the point is over it, -1 when
        /// the pool is not within reach. The depths are read from the volume's own grid.
        /// </summary>
        private static float Distance(LiquidVolume v, Vector3 p, float reach, out float depth)
        {
            depth = 0f;
            Vector2 c = TarPits.ToGrid(v, p);
            // Reach is turned into grid cells: with a 5 m reach and a scale of 0.5, that is 10
            // cells. The 0.01 floor keeps a zero scale from dividing by zero.
            float reachCells = reach / Mathf.Max(0.01f, v.m_scale);
            // A cheap bounds test runs first, so volumes far away are skipped before their depths
            // are held and read.
            if (c.x < -reachCells || c.y < -reachCells || c.x > v.m_width + reachCells || c.y > v.m_width + reachCells)
                return -1f;
            using (TarPits.Hold(v))
            {
                List<float> depths = TarPits.Depths(v);
                // A depth list shorter than a full (width+1)² grid is treated as no pool, not read
                // out of range.
                if (depths == null || depths.Count < (v.m_width + 1) * (v.m_width + 1)) return -1f;
                depth = DepthAt(v, depths, p);
                if (depth > Wet) return 0f;
                // Walk out from the point in widening rings; the first wet spot found gives
                // the distance.
                for (float d = Step; d <= reach + 0.001f; d += Step)
                {
                    for (int i = 0; i < Dirs; i++)
                    {
                        float a = i * Mathf.PI * 2f / Dirs;
                        float w = DepthAt(v, depths, p + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d));
                        if (w > Wet)
                        {
                            depth = w;
                            return d;
                        }
                    }
                }
            }
            return -1f;
        }

        /// <summary>What a grid cell at a world point holds for this volume, 0 when the point is off the grid.</summary>
        private static float DepthAt(LiquidVolume v, List<float> depths, Vector3 w)
        {
            Vector2 c = TarPits.ToGrid(v, w);
            if (!TarPits.InGrid(v, c)) return 0f;
            return TarPits.DepthAt(v, depths, c.x, c.y);
        }

        /// <summary>Which liquid a pool carries: "tar" for tar, "water" otherwise.</summary>
        internal static string LiquidName(LiquidVolume v)
        {
            return v == null ? "" : (TarPits.IsTar(v) ? "tar" : "water");
        }
    }
}
