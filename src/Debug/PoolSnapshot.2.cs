using System;
using System.Collections.Generic;
using UnityEngine;
using WaterAndTarPools.Drain;

namespace WaterAndTarPools.Debug
{
    // One grid sample: totals, the region reachable from the deepest wet cell, and the height
    // where the water could escape the grid.
    internal static class PoolSnapshot
    {
        /// <summary>
        /// Upper bound for the spill search, in metres above the pool's corner; a flood that never
        /// escapes below it reports this value itself.
        /// </summary>
        internal const float MaxLevelProbe = 12.5f;

        // Arrays reused between samples, so a sample does not allocate.
        internal static float[] _d = new float[0];
        internal static float[] _h = new float[0];
        internal static bool[] _seen = new bool[0];
        /// <summary>
        /// Breadth-first queue; a cell is queued at most once, so n entries always suffice.
        /// </summary>
        internal static int[] _q = new int[0];

        internal sealed class Snap
        {
            // Valid says the grid copy was complete.
            public float Total, Level, Border, Spread, Inside, Outside, TankIn, Ring, CentreH, RingH, CellScale;
            /// <summary>
            /// NaN until a spill search has run, so an empty or invalid sample shows no spill
            /// height.
            /// </summary>
            public float Spill4 = float.NaN, Spill8 = float.NaN;
            public int Wet, Region, Walls, Width;
            public bool Valid;
            public string State { get { return Valid ? (Wet > 0 ? "VALID-WET" : "VALID-EMPTY") : "INVALID"; } }
            /// <summary>
            /// -1 means the list was null or never read, which tells a missing grid from a short
            /// one.
            /// </summary>
            public int DepthCount = -1, HeightCount = -1;
            public string InvalidReason = "not sampled";
            public string Pass = "-";
        }

        // Offsets for the 4 (and then the 8) neighbours.
        internal static readonly int[] Ox = new int[] { 1, -1, 0, 0, 1, 1, -1, -1 };
        /// <summary>
        /// The first four entries are the edge neighbours and the last four the diagonals, so
        /// looping k below 4 or below 8 picks the neighbour set.
        /// </summary>
        internal static readonly int[] Oy = new int[] { 0, 0, 1, -1, 1, -1, 1, -1 };

        internal static Snap Take(LiquidVolume v, PoolTankTests.Tank tank)
        {
            Snap s = new Snap();
            if (v == null) { s.InvalidReason = "pool object is null or destroyed"; return s; }
            // A pool that has left the registry may be half torn down, so its grid is not touched.
            if (!DrainTarPit.Drain.TarPits.All.Contains(v))
            {
                s.InvalidReason = "pool is not in the registry any more (stale / unloaded / replaced)";
                return s;
            }
            int w = v.m_width;
            s.Width = w;
            s.CellScale = v.m_scale;
            // Reading the game's ready flag can throw while the pool is being changed; treat that
            // pool as unsafe and do not read its grid.
            try
            {
                if (!WaterAndTarPools.Drain.PoolDebug.Ready(v)) { s.InvalidReason = "game reports height grid not ready"; return s; }
            }
            catch (Exception e) { s.InvalidReason = "could not read height-ready flag: " + e.GetType().Name; return s; }
            // The shape of the container is checked before any grid arithmetic.
            if (w <= 0 || w > 512 || v.m_scale <= 0f || float.IsNaN(v.m_scale) || float.IsInfinity(v.m_scale))
            { s.InvalidReason = "invalid dimensions or cell scale (width=" + w + ", scale=" + v.m_scale + "; allowed width 1..512)"; return s; }
            // The grid has w + 1 points per side, so width 4 gives 25 cells; the product is done
            // in long so it cannot overflow before the check.
            long cells = (w + 1L) * (w + 1L);
            if (cells > int.MaxValue) { s.InvalidReason = "grid is too large"; return s; }

            int stride = w + 1, n = (int)cells;
            // All four buffers grow together and never shrink, so any index below n is valid in
            // each of them.
            if (_d.Length < n) { _d = new float[n]; _h = new float[n]; _seen = new bool[n]; _q = new int[n]; }

            // One locked copy out of the game.
            try
            {
                using (WaterAndTarPools.Drain.PoolDebug.Lock(v))
                {
                    List<float> depth = WaterAndTarPools.Drain.PoolDebug.DepthList(v), height = WaterAndTarPools.Drain.PoolDebug.HeightList(v);
                    s.DepthCount = depth != null ? depth.Count : -1;
                    s.HeightCount = height != null ? height.Count : -1;
                    // The lists can be longer than n; only the first n entries are read, and a
                    // short list would overrun the copy.
                    if (depth == null || height == null || depth.Count < n || height.Count < n)
                    {
                        s.InvalidReason = "depth/height grids are null or shorter than expected " + n + " cells (depths=" + s.DepthCount + ", heights=" + s.HeightCount + ")";
                        return s;
                    }
                    // Both grids come out under the same lock, so depth and height belong to one
                    // state of the pool.
                    depth.CopyTo(0, _d, 0, n); height.CopyTo(0, _h, 0, n);
                }
            }
            catch (Exception e) { s.InvalidReason = "failed to read grid: " + e.GetType().Name + ": " + e.Message; return s; }
            s.Valid = true;
            s.InvalidReason = "";
            float area = v.m_scale * v.m_scale;
            Vector3 corner = v.transform.position;
            // Centre index of the grid; the tank is laid out around it, so width 64 gives cell 32.
            int cell = w / 2;

            // Totals over all wet cells. Border = anything on the outer two rings.
            int lowest = -1; float best = 0.002f;
            double total = 0d, border = 0d, tankIn = 0d, ring = 0d;
            for (int i = 0; i < n; i++)
            {
                float d = _d[i];
                // Cells at 0.001 or less count as dry and do not add to Wet or to any total.
                if (d <= 0.001f) continue;
                int x = i % stride, z = i / stride;
                s.Wet++;
                total += d;
                // The outer two rings on each side count as border, so the band is two cells wide
                // on all four edges.
                if (x <= 1 || z <= 1 || x >= w - 1 || z >= w - 1) { border += d; }
                // Tank cells and the ring band of wall cells around them.
                if (tank != null) { int r2 = UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(x - cell), UnityEngine.Mathf.Abs(z - cell)); if (r2 <= tank.R) tankIn += d; else if (r2 <= tank.R + tank.Ring) ring += d; }
                if (d > best) { best = d; lowest = i; }
            }
            // Depth sums are multiplied by the cell area to give volume; scale 0.5 gives 0.25 m2
            // per cell.
            s.Total = (float)total * area;
            s.Border = (float)border * area;
            s.TankIn = (float)tankIn * area;
            s.Ring = (float)ring * area;
            // Ground heights at the grid centre and at the first cell past the tank floor.
            s.CentreH = _h[cell * stride + cell];
            // One cell past the floor edge along x, which is where the tank shape puts the wall
            // top.
            if (tank != null) s.RingH = _h[cell * stride + cell + tank.R + 1];
            s.Walls = WaterAndTarPools.Drain.TarPitWalls.WallCellCount(v);
            // Without a wet cell deeper than 0.002 there is no level to flood from, so Level,
            // Region and the spill fields keep their defaults.
            if (lowest < 0) return s;

            float local = _h[lowest] + _d[lowest];        // surface at the deepest wet cell, taken as the pool level
            s.Level = corner.y + local;
            // Everything reachable from that cell through 4-neighbours lying below its surface.
            Array.Clear(_seen, 0, n);
            int have = 0, tail = 0; _q[tail++] = lowest; _seen[lowest] = true;
            double inside = 0d;
            float low = float.MaxValue, high = float.MinValue;
            while (have < tail)
            {
                int i = _q[have++]; s.Region++;
                inside += _d[i];
                // Only cells deeper than 0.02 count towards Spread, so thin film at the edge does
                // not widen it.
                if (_d[i] > 0.02f) { float surf = _h[i] + _d[i]; if (surf < low) low = surf; if (surf > high) high = surf; }
                int x = i % stride, z = i / stride;
                for (int k = 0; k < 4; k++)
                {
                    int nx = x + Ox[k], nz = z + Oy[k];
                    if (nx < 0 || nz < 0 || nx > w || nz > w) continue;
                    int ni = nz * stride + nx;
                    // The 0.01 margin keeps ground at about the surface height out of the region.
                    if (!_seen[ni] && _h[ni] < local - 0.01f) { _seen[ni] = true; _q[tail++] = ni; }
                }
            }
            s.Inside = (float)inside * area;
            // Water that lies on the grid but cannot be reached below the surface from the deepest
            // cell.
            s.Outside = s.Total - s.Inside;
            s.Spread = high > low ? high - low : 0f;
            int pass;
            s.Spill4 = corner.y + SpillLevel(lowest, w, stride, false, out pass);
            // The 8-neighbour search runs last, so pass and the Pass text come from the diagonal
            // flood.
            s.Spill8 = corner.y + SpillLevel(lowest, w, stride, true, out pass);
            // Grid index converted to world position about the centre cell; the y value is the
            // ground height at the pass cell.
            s.Pass = pass >= 0 ? "(" + PoolTestOut.F2(corner.x + (pass % stride - w / 2) * v.m_scale) + ", " + PoolTestOut.F2(corner.y + _h[pass]) + ", " + PoolTestOut.F2(corner.z + (pass / stride - w / 2) * v.m_scale) + ")" : "-";
            return s;
        }

        // Bisects the lowest level at which a flood from the seed cell reaches the grid's outer two
        // rings (8 neighbours when diag is set). Returns MaxLevelProbe when it never escapes; pass is
        // set to the first cell just outside the flood near that level, or -1 when none is found.
        internal static float SpillLevel(int seed, int w, int stride, bool diag, out int pass)
        {
            pass = -1;
            float lo = _h[seed], hi = MaxLevelProbe;
            // Checked at the top first so that no bisection runs for a pool that can never spill.
            if (!Escapes(seed, w, stride, hi, diag, null)) return hi;
            // 24 halvings shrink the 12.5 m range to under a micrometre, below float precision at
            // these heights.
            for (int i = 0; i < 24; i++)
            {
                float m = (lo + hi) * 0.5f;
                if (Escapes(seed, w, stride, m, diag, null)) hi = m; else lo = m;
            }
            // Rerun at lo, the highest level known not to escape, so _seen holds the largest
            // contained flood for the pass search.
            Escapes(seed, w, stride, lo, diag, _q);
            int kk = diag ? 8 : 4, x, z;
            for (int i = 0, size = stride * stride; i < size; i++)
            {
                if (!_seen[i]) continue;
                x = i % stride;
                z = i / stride;
                for (int k = 0; k < kk; k++)
                {
                    int nx = x + Ox[k], nz = z + Oy[k];
                    if (nx < 0 || nz < 0 || nx > w || nz > w) continue;
                    int ni = nz * stride + nx;
                    // A pass is an unreached cell whose ground lies between the contained and
                    // escaping levels, plus 0.03 tolerance.
                    if (_seen[ni] || _h[ni] < lo || _h[ni] > hi + 0.03f) continue;
                    pass = ni;
                    return hi;
                }
            }
            return hi;
        }

        // Seed cell being flooded, grid width, row stride, candidate level, diagonal neighbours or not,
        // and the array to collect the reached cells in (null just reports whether the level escapes).
        internal static bool Escapes(int seed, int w, int stride, float level, bool diag, int[] keep)
        {
            int size = stride * stride;
            // A seed at or above the level cannot hold water, so nothing floods.
            if (_h[seed] >= level) return false;
            // Shares _seen with Take and SpillLevel, so a call overwrites their marks.
            Array.Clear(_seen, 0, size);
            int[] queue = keep ?? _q;
            int have = 0, tail = 0; queue[tail++] = seed; _seen[seed] = true;
            int nk = diag ? 8 : 4; bool any = false;
            while (have < tail)
            {
                int i = queue[have++];
                int x = i % stride, z = i / stride;
                // With keep set, the flood goes on after reaching the border so that every
                // reachable cell is marked.
                if (x <= 1 || z <= 1 || x >= w - 1 || z >= w - 1) { any = true; if (keep == null) return true; }
                for (int k = 0; k < nk; k++) // 8 neighbours when diag is set: a one-cell diagonal step counts
                {
                    int nx = x + Ox[k], nz = z + Oy[k];
                    if (nx < 0 || nz < 0 || nx > w || nz > w) continue;
                    int ni = nz * stride + nx;
                    if (!_seen[ni] && _h[ni] < level) { _seen[ni] = true; queue[tail++] = ni; }
                }
            }
            return any;
        }
    }
}
