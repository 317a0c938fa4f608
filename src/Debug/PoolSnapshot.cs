/*
 * Builds a one-pool report snapshot for test output. Take runs its checks in order and stops at
 * the first that fails, leaving Valid false with a reason. Otherwise it copies the depth and
 * ground-height grids into static scratch arrays under the pool's lock. From those copies it sums
 * volumes, floods out from the deepest wet cell to find the connected basin, and asks SpillLevel
 * for the level at which that basin overflows. SpillLevel bisects over levels and calls Escapes at
 * each one. Every flood shares the static _seen and _q buffers, so each call overwrites what the
 * previous call left there.
 */
using System;
using System.Collections.Generic;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;
using WaterAndTarPools.Drain;

namespace WaterAndTarPools.Debug
{
    /// <summary>
    /// Reads one pool into something a report line can be built from.
    ///
    /// Get <c>Width</c> from <c>m_width</c>. Per-cell depths and heights are copied
    /// from the lists returned by <see cref="PoolDebug"/> while its lock is held.
    /// A pool that cannot be read is returned with <c>Valid</c> false and the
    /// reason in <c>InvalidReason</c>.
    /// </summary>
    internal static class PoolSnapshot
    {
        /// <summary>
        /// Take fills the fields in order, so an early return leaves the later ones at these
        /// defaults: NaN spill levels, -1 counts and "-" for the pass.
        /// </summary>
        internal sealed class Snap
        {
            /// <summary>
            /// The volumes (Total, Border, Inside, Outside, TankIn, Ring) are summed depths times
            /// cell area. Level is a world height, and Spread is a height difference between water
            /// tops.
            /// </summary>
            public float Total, Level, Border, Spread, Inside, Outside, TankIn, Ring;
            /// <summary>
            /// CentreH and RingH are ground heights relative to the pool origin, read from the
            /// copied height grid.
            /// </summary>
            public float CentreH, RingH, CellScale;
            public int Wet, Region, Walls, Width;

            public bool Valid;
            /// <summary>
            /// A valid pool with no cell deeper than 0.001 reads VALID-EMPTY.
            /// </summary>
            public string State { get { return Valid ? (Wet <= 0 ? "VALID-EMPTY" : "VALID-WET") : "INVALID"; } }
            public float Spill4 = float.NaN, Spill8 = float.NaN;
            public int DepthCount = -1, HeightCount = -1;
            public string InvalidReason = "not sampled";
            public string Pass = "-";
        }

        /// <summary>A level clearly above any valid test pool's banks.</summary>
        internal const float MaxLevelProbe = 12.5f;
        /// <summary>Neighbour offsets: the four sides, then the four diagonals.</summary>
        internal static readonly int[] Ox = { 1, -1, 0, 0, 1, 1, -1, -1 };
        internal static readonly int[] Oy = { 0, 0, 1, -1, 1, -1, 1, -1 };
        // Reused scratch buffers.
        internal static float[] _d = new float[0];
        internal static float[] _h = new float[0];
        internal static bool[] _seen = new bool[0];
        /// <summary>
        /// _q is the queue for every flood here. Each cell enters it at most once, so len slots are
        /// always enough.
        /// </summary>
        internal static int[] _q = new int[0];

        internal static Snap Take(LiquidVolume v, PoolTankTests.Tank tank)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take(v={v}, tank={tank})");
            var s = new Snap();
            if (v == null) { s.InvalidReason = "pool object is null or destroyed"; if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 47)"); return s; }
            // A pool that is no longer in the registry is reported as invalid before any of its
            // fields are read.
            if (!DrainTarPit.Drain.TarPits.All.Contains(v))
            {
                s.InvalidReason = "pool is not in the registry any more (stale / unloaded / replaced)";
                if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 48)");
                return s;
            }

            int width = v.m_width;
            s.Width = width;
            s.CellScale = v.m_scale;
            try
            {
                // The ready flag is read inside its own try, so an exception becomes a reason
                // instead of escaping Take.
                if (!PoolDebug.Ready(v))
                {
                    s.InvalidReason = "game reports height grid not ready";
                    if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 53)");
                    return s;
                }
            }
            catch (Exception ex) { s.InvalidReason = "could not read height-ready flag: " + ex.GetType().Name; if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 55)");  return s; }

            if (width <= 0 || width > 512 || v.m_scale <= 0f || float.IsNaN(v.m_scale) || float.IsInfinity(v.m_scale))
            {
                s.InvalidReason = "invalid dimensions or cell scale (width=" + width + ", scale=" + v.m_scale + "; allowed width 1..512)";
                if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 59)");
                return s;
            }
            // The grid has one more point than cells on each side: width 4 gives stride 5 and 25
            // entries. The product is taken in long before it is narrowed.
            long lenL = (long)(width + 1) * (width + 1);
            if (lenL > int.MaxValue) { s.InvalidReason = "grid is too large"; if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 62)"); return s; }
            int stride = width + 1, len = (int)lenL;
            // All four buffers only grow, and they grow together. A smaller pool leaves stale data
            // past len, which every loop here skips by bounding on len or stride.
            if (_d.Length < len) { _d = new float[len]; _h = new float[len]; _seen = new bool[len]; _q = new int[len]; }

            try
            {
                // Only the copy runs under the lock. Everything after it works on _d and _h, so
                // later changes to the pool do not affect these numbers.
                using (PoolDebug.Lock(v))
                {
                    var d = PoolDebug.DepthList(v);
                    var h = PoolDebug.HeightList(v);
                    s.DepthCount = d == null ? -1 : d.Count;
                    s.HeightCount = h == null ? -1 : h.Count;
                    // Short lists are rejected, because the loops below index up to len without
                    // further checks.
                    if (d == null || h == null || d.Count < len || h.Count < len)
                    {
                        s.InvalidReason = "depth/height grids are null or shorter than expected "
                            + len + " cells (depths=" + s.DepthCount + ", heights=" + s.HeightCount + ")";
                        if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 75)");
                        return s;
                    }
                    d.CopyTo(0, _d, 0, len);
                    h.CopyTo(0, _h, 0, len);
                }
            }
            catch (Exception ex) { s.InvalidReason = "failed to read grid: " + ex.GetType().Name + ": " + ex.Message; if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 83)");  return s; }
            s.Valid = true;
            s.InvalidReason = "";

            float cellArea = v.m_scale * v.m_scale;
            var pos        = v.transform.position;
            int centre     = width / 2;
            int deepest    = -1;
            // A cell is picked as deepest only if it is deeper than 0.002. If no cell qualifies,
            // deepest stays -1 and Take returns after the totals.
            float deepBest = 0.002f;
            double totalD = 0, borderD = 0, tankInD = 0, ringD = 0;
            for (int k = 0; k < len; k++)
            {
                float dep = _d[k];
                if (dep <= PoolDebug.Wet) continue;
                // The grid is row-major, k = j * stride + i. With stride 5, k 12 gives i 2 and j
                // 2, which is the centre when width is 4.
                int i = k % stride, j = k / stride;
                s.Wet++;
                totalD += dep;
                // The border band is indices 0, 1, width-1 and width on each axis. Escapes treats
                // the same band as the outside.
                if (i <= 1 || j <= 1 || i >= width - 1 || j >= width - 1) borderD += dep;
                if (tank != null)
                {
                    // Chebyshev distance from the centre cell, in cells.
                    int ring = Mathf.Max(Mathf.Abs(i - centre), Mathf.Abs(j - centre));
                    // With R 3 and Ring 2, cells 0 to 3 steps out count as tank, 4 or 5 steps
                    // count as ring, and cells further out count as neither.
                    if (ring       <= tank.R)             tankInD += dep;
                    else if (ring  <= tank.R + tank.Ring) ringD   += dep;
                }
                if (dep > deepBest) { deepBest = dep; deepest = k; }
            }
            s.Total   = (float)totalD   * cellArea;
            s.Border  = (float)borderD  * cellArea;
            s.TankIn  = (float)tankInD  * cellArea;
            s.Ring    = (float)ringD    * cellArea;
            s.CentreH = _h[centre * stride + centre];
            // RingH is the ground one cell past the tank radius, along +i on the centre row.
            if (tank != null) s.RingH = _h[centre * stride + centre + tank.R + 1];
            s.Walls = Drain.TarPitWalls.WallCellCount(v);

            if (deepest < 0) { if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 107)"); return s; }

            // Water top at the deepest cell.
            float deepGround = _h[deepest];
            float topWater   = deepGround + _d[deepest];
            // Heights in the grid are relative to the pool, so the transform's y is added to give
            // a world level.
            s.Level = pos.y + topWater;

            // 4-connected flood from the deepest cell through every cell whose
            // ground lies below that water top.
            Array.Clear(_seen, 0, len);
            int head = 0, tail = 0;
            _q[tail++] = deepest; _seen[deepest] = true;
            double regD = 0;
            float regMinTop = float.MaxValue, regMaxTop = float.MinValue;
            while (head < tail)
            {
                int k = _q[head++];
                s.Region++;
                regD += _d[k];
                // Only cells deeper than 0.02 count toward Spread, so thin films at the basin edge
                // do not widen it.
                if (_d[k] > 0.02f)
                {
                    float top = _h[k] + _d[k];
                    if (top < regMinTop) regMinTop = top;
                    if (top > regMaxTop) regMaxTop = top;
                }
                int i = k % stride, j = k / stride;
                for (int n = 0; n < 4; n++)
                {
                    int ni = i + Ox[n], nj = j + Oy[n];
                    if (ni < 0 || nj < 0 || ni > width || nj > width) continue;
                    int nk = nj * stride + ni;
                    // A neighbour joins whether it is wet or dry. The 0.01 margin keeps out cells
                    // whose ground sits at the water top.
                    if (_seen[nk] || _h[nk] >= topWater - 0.01f) continue;
                    _seen[nk] = true; _q[tail++] = nk;
                }
            }
            s.Inside  = (float)regD * cellArea;
            // Outside includes every wet cell the flood did not reach, such as separate puddles.
            s.Outside = s.Total - s.Inside;
            // Spread stays 0 when there is no qualifying cell or all the tops are equal.
            s.Spread  = regMaxTop > regMinTop ? regMaxTop - regMinTop : 0f;

            // Diagonal steps only add paths, so Spill8 is at most Spill4, apart from bisection
            // error. Only the 8-neighbour pass is reported.
            s.Spill4 = pos.y + SpillLevel(deepest, width, stride, false, out int p4);
            s.Spill8 = pos.y + SpillLevel(deepest, width, stride, true,  out int pass);
            // A grid index maps to world x and z around pos, with index width/2 at the centre. For
            // example, width 4, scale 0.5 and i 3 give pos.x + 0.5.
            s.Pass = pass < 0 ? "-" :
                       "(" + PoolTestOut.F2(pos.x + (pass % stride - width / 2) * v.m_scale)
                     + ", " + PoolTestOut.F2(pos.y + _h[pass])
                     + ", " + PoolTestOut.F2(pos.z + (pass / stride - width / 2) * v.m_scale) + ")";
            if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Take: returns {s} (line 133)");
            return s;
        }
        /// <summary>The water level, relative to the pool, at which the water held at <paramref name="seed"/> would get out, or <see cref="MaxLevelProbe"/> if that never happens. <paramref name="pass"/> gets a cell next to the held water whose ground lies at about that level, if one is found.</summary>
        internal static float SpillLevel(int seed, int w, int stride, bool diag, out int pass)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Snap.SpillLevel(seed={seed}, w={w}, stride={stride}, diag={diag})");
            pass = -1;
            // lo starts at the seed's ground, because Escapes reports false for any level at or
            // below it.
            float lo = _h[seed], hi = MaxLevelProbe;
            // If water at MaxLevelProbe is still held, the probe itself is returned and pass stays
            // -1.
            if (!Escapes(seed, w, stride, hi, diag, null)) { if (RuleLog.IsOn()) ModLog.Verbose($"Snap.SpillLevel: returns {PoolSnapshot.MaxLevelProbe} (line 144)"); return PoolSnapshot.MaxLevelProbe; }
            // Each step halves the bracket while keeping lo held and hi escaping. A 12.5-wide
            // bracket ends near 7.5e-7.
            for (int i = 0; i < 24; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Escapes(seed, w, stride, mid, diag, null)) hi = mid; else lo = mid;
            }
            // This reruns at the held level with keep so the flood runs to the end, and _seen then
            // marks every cell filled just below the spill. keep is _q itself, so only the stop
            // rule changes.
            Escapes(seed, w, stride, lo, diag, _q);
            int nb = diag ? 8 : 4, cells = stride * stride;
            for (int k = 0; k < cells && pass < 0; k++)
            {
                if (!_seen[k]) continue;
                int si = k % stride, sj = k / stride;
                for (int n = 0; n < nb; n++)
                {
                    int ni = si + Ox[n], nj = sj + Oy[n];
                    if (ni < 0 || nj < 0 || ni > w || nj > w) continue;
                    int nk = nj * stride + ni;
                    // A pass is an unmarked neighbour whose ground lies between lo and hi plus
                    // 0.03, the lip that held the flood at lo. The scan takes the first such cell
                    // in index order.
                    if (_seen[nk] || _h[nk] < lo || _h[nk] > hi + 0.03f) continue;
                    pass = nk; break;
                }
            }
            // hi is the lowest level that was seen to escape.
            float r = hi;
            if (RuleLog.IsOn()) ModLog.Verbose($"Snap.SpillLevel: returns {r} (line 165)"); 
            return r;
        }
        /// <summary>True if water held at <paramref name="level"/> would reach the edge band of the grid flowing from <paramref name="seed"/>. When <paramref name="keep"/> is given, the flood runs to the end and its cells are queued in it.</summary>
        internal static bool Escapes(int seed, int w, int stride, float level, bool diag, int[] keep)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Escapes(seed={seed}, w={w}, stride={stride}, level={level}, diag={diag}, keep={keep})");
            int cells = stride * stride;
            // When the seed's ground is at or above level, no water stands there, so nothing can
            // flow.
            if (_h[seed] >= level) { if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Escapes: returns false (line 173) - inputs (seed={seed}, w={w}, stride={stride}, level={level}, diag={diag}, keep={keep})"); return false; }
            Array.Clear(_seen, 0, cells);
            var q = keep ?? _q;
            int head = 0, tail = 0;
            q[tail++] = seed; _seen[seed] = true;
            int nb = diag ? 8 : 4;
            bool found = false;
            while (head < tail)
            {
                int k = q[head++];
                int i = k % stride, j = k / stride;
                // Reaching the two-cell edge band counts as escaping. With keep, found is set but
                // the flood keeps going.
                if (i <= 1 || j <= 1 || i >= w - 1 || j >= w - 1)
                {
                    found = true;
                    if (keep == null) { if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Escapes: returns true (line 181) - inputs (seed={seed}, w={w}, stride={stride}, level={level}, diag={diag}, keep={keep})"); return true; }
                }
                for (int n = 0; n < nb; n++)
                {
                    int ni = i + Ox[n], nj = j + Oy[n];
                    if (ni < 0 || nj < 0 || ni > w || nj > w) continue;
                    int nk = nj * stride + ni;
                    // Only ground height decides flow: any cell whose ground is below level is
                    // entered, whatever its current depth.
                    if (_seen[nk] || _h[nk] >= level) continue;
                    _seen[nk] = true; q[tail++] = nk;
                }
            }
            bool r = found;
            if (RuleLog.IsOn()) ModLog.Verbose($"Snap.Escapes: returns {r} (line 191)"); 
            return r;
        }
    }
}
