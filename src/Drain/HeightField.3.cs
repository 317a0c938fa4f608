/*
 * Simulates liquid on a square grid of (w+1)×(w+1) samples, stored row by row as y*(w+1)+x, with
 * ground heights h and liquid depths d held in caller-owned lists that Fill, FloodPass and
 * RaiseCells change in place. Fill places a pour on usable ground, walks downhill with Descend and
 * measures the basin there with FindBasin. It then calls FloodPass pass after pass: each raises
 * one flat level over a growing region until the volume runs out, meets a cap, leaves over the
 * border or spills into a lower cell where the next pass begins. The volume is booked into
 * FillResult buckets, with Numeric taking up arithmetic differences. RaiseCells lifts ground
 * separately and pushes the liquid it displaces to open cells, using NearestOpenCells when a
 * raised cell is boxed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WaterAndTarPools.Drain
{
    /// <summary>
    /// Depth-field arithmetic on a square grid of liquid depths standing on ground heights. Nothing in it
    /// touches the game engine.
    /// </summary>
    internal static class HeightField
    {
        /// <summary>
        /// Used three ways: the extra cost of stepping onto the border ring in FindBasin, the
        /// height an edge exit must be topped by in FloodPass, and the thinnest level a pass
        /// outside the rim may leave before its volume is dropped.
        /// </summary>
        internal const float MinSpillDepth = 0.04f;
        internal const float SpillJoin = 0.02f;
        internal const int MaxSpillPasses = 48;
        /// <summary>
        /// A basin whose rim stands at least this far above its floor ground counts as enclosed; an
        /// infinite rim always qualifies.
        /// </summary>
        internal const float EnclosureMinDepth = 0.15f;
        /// <summary>
        /// In FloodPass, the most a level may stand above a frontier cell before the pass spills
        /// into it; in RaiseCells, the least a raise must add to the ground to count.
        /// </summary>
        internal const float WallMinRise = 0.02f;

        /// <summary>
        /// The border is two samples wide: with w=10, columns and rows 0, 1, 9 and 10 are border,
        /// and only 2..8 are interior.
        /// </summary>
        private static bool IsBorder(int x, int y, int w)
        {
            return x <= 1 || y <= 1 || x >= w - 1 || y >= w - 1;
        }

        /// <summary>
        /// Result of FindBasin; Low is the flood's start cell and RimCell stays -1 when no border
        /// cell is reached.
        /// </summary>
        internal sealed class Basin
        {
            public int Cells;
            public int Low = -1;
            public float Floor;
            public int RimCell = -1;
            public float Rim = float.PositiveInfinity;
            public float Depth => Rim - Floor;
            public bool Enclosed;
            public bool[] Inside;
        }

        /// <summary>
        /// Priority flood from the low cell until a border cell is reached. The level at which that cell is
        /// reached is the rim, and the settled cells below it are the basin.
        /// </summary>
        internal static Basin FindBasin(IList<float> d, IList<float> h, int w, int low, float buried)
        {
            // Each side has w+1 samples: w=4 gives stride 5 and n=25, and cell (2,3) has index
            // 3*5+2=17.
            int stride = w + 1, n = stride * stride;
            var b = new Basin { Low = low, Floor = h[low], Inside = new bool[n] };
            var dist = new float[n];
            for (var i = 0; i < n; i++) dist[i] = float.PositiveInfinity;
            var closed = new bool[n];
            var heap = new MinHeap(256);
            // Keys are surfaces (ground plus depth), so a cell's key becomes the highest surface
            // on the lowest route to it.
            dist[low] = h[low] + d[low];
            heap.Push(dist[low], low);
            var ox = new[] { 1, -1, 0, 0 }; var oy = new[] { 0, 0, 1, -1 };
            var settled = new List<int>();
            while (heap.Count > 0)
            {
                float k; var c = heap.Pop(out k);
                // A cell may be pushed more than once as cheaper routes appear; older, larger
                // entries are skipped here.
                if (closed[c] || k > dist[c]) continue;
                closed[c] = true;
                int x = c % stride, y = c / stride;
                // The start cell is excluded so a low cell on the border does not end the flood at
                // once. The first border cell popped gives the lowest level at which liquid can
                // get out; if the heap empties first, Rim stays infinite.
                if (c != low && IsBorder(x, y, w)) { b.Rim = k; b.RimCell = c; break; }
                settled.Add(c);
                for (var i = 0; i < 4; i++)
                {
                    int nx = x + ox[i], ny = y + oy[i];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                    var j = ny * stride + nx;
                    // Buried cells act as walls the flood cannot enter.
                    if (closed[j] || h[j] <= buried) continue;
                    // Crossing onto the border ring costs the minimum spill depth.
                    float rise = h[j] + d[j] + (IsBorder(nx, ny, w) ? MinSpillDepth : 0f);
                    // The route cost is its highest surface: from key 1.2, a neighbour at 1.05
                    // costs 1.2 and one at 1.5 costs 1.5.
                    var len = Math.Max(k, rise);
                    if (len < dist[j]) { dist[j] = len; heap.Push(len, j); }
                }
            }
            // Only settled cells strictly below the rim, within a small tolerance, belong to the
            // basin; cells level with the rim stay outside.
            foreach (var c in settled)
                if (dist[c] < b.Rim - 0.0001f) { b.Inside[c] = true; b.Cells++; }
            // Floor is the ground height of the low cell, not its surface, so liquid already
            // standing there adds to the depth.
            b.Enclosed = b.Rim - b.Floor >= EnclosureMinDepth;
            return b;
        }

        /// <summary>
        /// From a landing cell, step to whichever of its four neighbours has the lowest surface until none is
        /// lower.
        /// </summary>
        internal static int Descend(IList<float> d, IList<float> h, int w, int start, float buried)
        {
            int stride = w + 1;
            var ox = new[] { 1, -1, 0, 0 }; var oy = new[] { 0, 0, 1, -1 };
            var cell = start;
            // Each step must lower the surface, so the walk cannot loop; the 4*stride bound also
            // caps the steps.
            for (var iter = 0; iter < 4 * stride; iter++)
            {
                int x = cell % stride, y = cell / stride;
                var best = cell;
                var bond = h[cell] + d[cell];
                for (var i = 0; i < 4; i++)
                {
                    int nx = x + ox[i], ny = y + oy[i];
                    // Only unburied interior ground can be the next step; the walk never lands on the outer ring.
                    if (nx < 1 || ny < 1 || nx > w - 1 || ny > w - 1) continue;
                    var j = ny * stride + nx;
                    if (h[j] <= buried) continue;
                    var bn = h[j] + d[j];
                    // A neighbour must be lower by more than 0.0005, so flat ground stops the
                    // walk; among neighbours the lowest wins, and on a tie the first in +x, -x,
                    // +y, -y order stays.
                    if (bn < bond - 0.0005f) { bond = bn; best = j; }
                }
                if (best == cell) break;
                cell = best;
            }
            return cell;
        }

        internal sealed class FillOptions
        {
            /// <summary>When set, liquid that spills over an enclosed basin's rim is removed instead of followed.</summary>
            public bool RimDisappear;
            /// <summary>When set, a pass stops where its level stands above a lower cell and the rest spills on from there.</summary>
            public bool Overflow = true;
            /// <summary>Cells whose ground is at or below this height are skipped.</summary>
            public float Buried = float.NegativeInfinity;
            /// <summary>The depth of a cell is capped at twice this.</summary>
            public float MaxDepth = 4f;

            public FillOptions()
            {
            }
        }

        /// <summary>
        /// Poured should equal Accounted; Residual shows any gap. Kept is the part left standing on
        /// the grid.
        /// </summary>
        internal sealed class FillResult
        {
            public float Poured;
            public float Retained;
            public float OtherBasins;
            public float Outside;
            public float ToEdge;
            public float RimRemoved;
            public float OverflowRemoved;
            public float Unplaced;
            public float Numeric;
            public float Accounted => Retained + OtherBasins + Outside + ToEdge + RimRemoved + OverflowRemoved + Unplaced + Numeric;
            public float Residual => Poured - Accounted;
            public float Kept => Retained + OtherBasins + Outside;
            /// <summary>
            /// EdgeCell is the border cell of the last pass whose volume left the grid and was
            /// booked to ToEdge.
            /// </summary>
            public int EdgeCell = -1;
            public int Passes;
            public int RimCrossings;
            public Basin Pool;
            public int Start = -1;
            public string Path = "";
        }

        /// <summary>
        /// Pours a volume at a landing cell: fills the basin it runs down into, follows each spill into the next
        /// basin, and accounts for where every part of the volume went.
        /// </summary>
        internal static FillResult Fill(IList<float> d, IList<float> h, int w, int start, float volume, FillOptions o)
        {
            var r = new FillResult { Poured = volume };
            int stride = w + 1;
            var path = new System.Text.StringBuilder();
            // A landing point outside the usable ground is clamped to the nearest usable cell.
            var snapped = Math.Max(1, Math.Min(w - 1, start % stride)) + Math.Max(1, Math.Min(w - 1, start / stride)) * stride;
            if (h[snapped] <= o.Buried)
            {
                // A buried landing cell moves to the nearest unburied cell within four cells.
                int best = -1, src = int.MaxValue;
                int sx = snapped % stride, sy = snapped / stride;
                for (var dy = -4; dy <= 4; dy++) for (var dx = -4; dx <= 4; dx++)
                {
                    int nx = sx + dx, ny = sy + dy;
                    if (nx < 1 || ny < 1 || nx > w - 1 || ny > w - 1) continue;
                    var j = ny * stride + nx; if (h[j] <= o.Buried) continue;
                    // Squared distance picks the nearest cell; on a tie the first found in
                    // row-by-row scan order is kept.
                    if (dx * dx + dy * dy < src) { src = dx * dx + dy * dy; best = j; }
                }
                // No unburied cell in the 9×9 window: the whole volume is booked as Unplaced and
                // nothing is written.
                if (best < 0) { r.Unplaced = volume; r.Path = "no reachable cell near the landing point"; return r; }
                snapped = best;
            }
            r.Start = snapped;
            var low = Descend(d, h, w, snapped, o.Buried);
            var basin = FindBasin(d, h, w, low, o.Buried);
            r.Pool = basin;
            // Draining only applies to an enclosed basin; an open one lets spills run on downhill.
            var drain = o.RimDisappear && basin.Enclosed;
            path.Append("pool: floor ").Append(F(basin.Floor)).Append(", rim ").Append(float.IsInfinity(basin.Rim) ? "closed" : F(basin.Rim)).Append(", ").Append(basin.Cells).Append(" cells, ").Append(basin.Enclosed ? "enclosed" : "not enclosed (just runs downhill)");
            var remaining = volume;
            var outside = false;
            var root = snapped;
            for (var iter = 0; iter < MaxSpillPasses && remaining > 1e-6f; iter++)
            {
                // The rim caps the level only while draining and still inside. The first pass is
                // not a spill, and thin films are dropped only after the pour has left the rim.
                var pass = FloodPass(d, h, w, root, o.Buried, o.MaxDepth, ref remaining, iter > 0, outside, o.Overflow, drain && !outside ? basin.Rim : float.PositiveInfinity);
                r.Passes++;
                if (pass.Thin > 0) r.OverflowRemoved += pass.Thin;
                // The first pass fills the landing basin; later passes still inside count as other
                // basins, and anything after a rim crossing counts as outside.
                if (outside) r.Outside += pass.Added;
                else if (iter == 0) r.Retained += pass.Added;
                else r.OtherBasins += pass.Added;
                r.Unplaced += pass.Clipped;
                r.Numeric += pass.Numeric;
                r.RimRemoved += pass.Capped;
                if (pass.EdgeLeft > 0)
                {
                    // While draining inside the rim, volume that reaches the border counts as
                    // removed at the rim rather than lost at the edge.
                    if (drain && !outside) r.RimRemoved += pass.EdgeLeft;
                    else { r.ToEdge += pass.EdgeLeft; r.EdgeCell = pass.EdgeCell; }
                }
                // Only the first eight passes are written to Path, so the text stays short over up
                // to 48 passes.
                if (iter < 8)
                {
                    path.Append(" | basin ").Append(iter + 1).Append(outside ? " (outside the rim)" : "").Append(": ").Append(pass.Region).Append(" cells, level ").Append(F(pass.Level));
                    if (pass.Thin > 0) path.Append(", thin film outside the rim, not tracked");
                    if (pass.Capped > 0) path.Append(", full to the rim (excess removed)");
                    if (pass.EdgeLeft > 0) path.Append(", leaves the grid at cell ").Append(pass.EdgeCell);
                }
                // No spill cell means the pass placed, capped or sent off all of its volume.
                if (pass.Spill < 0) break;
                var overRim = outside || basin.Inside == null || !basin.Inside[pass.Spill];
                if (iter < 8) path.Append(overRim ? ", runs over the RIM" : ", runs over an inner lip");
                if (overRim && !outside)
                {
                    r.RimCrossings++;
                    if (drain)
                    {
                        // The rim of an enclosed basin is a drain: what is left goes with it.
                        r.RimRemoved += remaining;
                        remaining = 0f;
                        break;
                    }
                    // Once outside, the pour stays outside: later passes count as Outside, have no
                    // level cap and may lose thin films.
                    outside = true;
                }
                // The next pass starts at the spill cell, and FloodPass walks downhill from there
                // before filling.
                root = pass.Spill;
            }
            if (remaining > 1e-6f)
            {
                // Volume still left when the 48 passes run out is booked as Unplaced.
                r.Unplaced += remaining;
                path.Append(" | ").Append(F(remaining)).Append(" left after ").Append(r.Passes).Append(" basins");
            }
            r.Path = path.ToString();
            return r;
        }

        /// <summary>
        /// Outcome of one FloodPass: Added is depth written into d, EdgeLeft the volume sent over
        /// EdgeCell, Clipped what lies above the depth cap, Capped what lies above the level cap,
        /// Thin a dropped film, Spill the cell the next pass starts at or -1.
        /// </summary>
        internal struct Pass
        {
            public float Added;
            public float Thin;
            public float EdgeLeft;
            public int EdgeCell;
            public float Clipped;
            public float Capped;
            public float Numeric;
            public float Level;
            public int Spill;
            public int Region;
        }

        internal static Pass FloodPass(IList<float> d, IList<float> h, int w, int start, float buried, float maxDepth, ref float remaining, bool isSpill, bool dropThin, bool overflow, float levelCap)
        {
            var r = new Pass { Spill = -1, EdgeCell = -1 };
            int stride = w + 1, n = stride * stride;
            var low = Descend(d, h, w, start, buried);
            var region = new List<int> { low };
            var inRegion = new bool[n]; inRegion[low] = true;
            var frontier = new List<int>();
            var inFrontier = new bool[n];
            var ox = new[] { 1, -1, 0, 0 }; var oy = new[] { 0, 0, 1, -1 };
            // Queues the in-grid, unburied neighbours of a cell that are not already queued or in
            // the region; the outer ring is included so edge exits can be found.
            Action<int> push = c =>
            {
                int x = c % stride, y = c / stride;
                for (var i = 0; i < 4; i++)
                {
                    int nx = x + ox[i], ny = y + oy[i];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                    var j = ny * stride + nx;
                    if (!inRegion[j] && !inFrontier[j] && h[j] > buried) { inFrontier[j] = true; frontier.Add(j); }
                }
            };
            push(low);
            // The level starts at the low cell's surface and only rises.
            var level = h[low] + d[low];
            var left = remaining;
            var locked = false;
            var rimLocked = false;
            // The lowest border cell met so far; the pour leaves the grid over it.
            var edgeCell = -1;
            var edgeLevel = float.MaxValue;
            var stuckCell = -1;
            var stuckDepth = 0f;
            while (left > 1e-7f && (frontier.Count > 0 || edgeCell >= 0))
            {
                // Once a border cell has been met, the pour drains over it when the level reaches
                // that cell's surface plus MinSpillDepth.
                var throughput = edgeCell >= 0 ? edgeLevel + MinSpillDepth : float.MaxValue;
                var bi = -1;
                var best = float.MaxValue;
                for (var i = 0; i < frontier.Count; i++)
                {
                    var cand = frontier[i];
                    var fh = h[cand] + d[cand];
                    if (fh < best) { best = fh; bi = i; }
                }
                var grow = Math.Min(Math.Min(best, throughput), levelCap);
                // Raising the whole region to the next stop costs region size times the rise:
                // three cells at level 1.00 and a frontier cell at 1.10 need 0.30.
                var need = region.Count * Math.Max(0f, grow - level);
                // Too little for the next stop: the rest spreads evenly, e.g. 0.2 over three cells
                // lifts 1.00 to about 1.067.
                if (left < need) { level += left / region.Count; left = 0; break; }
                // Max keeps the level from dropping when the lowest frontier cell already stands
                // below it.
                left -= need; level = Math.Max(level, grow);
                // The cap is reached before any cell or exit: the leftover becomes Capped below.
                if (levelCap <= best && levelCap <= throughput) { rimLocked = true; break; }
                if (throughput <= best) { locked = true; break; }
                var c = frontier[bi];
                // Swap-remove is enough because each round scans the whole frontier for the lowest
                // cell.
                frontier[bi] = frontier[frontier.Count - 1]; frontier.RemoveAt(frontier.Count - 1);
                int cx = c % stride, cy = c / stride;
                // Border cells never join the region; they only offer an exit, and the lowest one
                // met is kept.
                if (IsBorder(cx, cy, w)) { if (best < edgeLevel) { edgeLevel = best; edgeCell = c; } continue; }
                // A positive rise means the cell lies below the current level, so liquid runs down
                // into it.
                var rise = Math.Max(0f, level - best);
                // With overflow on, a drop deeper than WallMinRise ends the pass, and the rest of
                // the volume spills on from that cell.
                if (overflow && rise > WallMinRise) { r.Spill = c; break; }
                // Not enough left to raise this cell to the level: what is left settles on it.
                if (rise > left) { stuckCell = c; stuckDepth = left; left = 0f; break; }
                // Without a spill, the cell is filled up to the level and joins the region.
                left -= rise;
                region.Add(c); inRegion[c] = true;
                push(c);
            }
            if (locked)
            {
                // The volume left over drains over the recorded edge cell.
                if (edgeCell >= 0 && left > 1e-7f) { r.EdgeCell = edgeCell; r.EdgeLeft = left; }
                left = 0f;
            }
            else if (rimLocked)
            {
                r.Capped = left;
                left = 0f;
            }
            else if (left > 1e-7f && r.Spill < 0)
            {
                // The frontier is used up with no exit: the region is sealed, so the leftover
                // spreads evenly unless it would pass the cap.
                var share = left / region.Count;
                if (level + share > levelCap)
                {
                    // Only the part up to the cap fits: region 4, level 1.0, cap 1.1 holds 0.4 and
                    // the rest becomes Capped.
                    var fits = Math.Max(0f, levelCap - level) * region.Count;
                    r.Capped = left - fits;
                    level = levelCap;
                }
                else level += share;
                left = 0f;
            }
            r.Level = level;
            r.Region = region.Count;
            // A spill outside the rim that settles less than MinSpillDepth above its low ground is
            // dropped whole as Thin, and d is left unchanged.
            if (isSpill && dropThin && !locked && r.Spill < 0 && level - h[low] < MinSpillDepth)
            {
                r.Thin = remaining; r.EdgeLeft = 0; r.EdgeCell = -1; r.Capped = 0; r.Spill = -1; remaining = 0;
                return r;
            }
            // Volume the level arithmetic used in this pass; left is non-zero only after a spill.
            var consumed = remaining - left;
            float added = 0;
            float clipped = 0;
            // Each region cell is raised to the level, capped at twice maxDepth; depths are never
            // lowered, so a cell already deeper adds nothing.
            foreach (var c in region)
            {
                var full = level - h[c];
                var cap = Math.Min(full, maxDepth * 2f);
                // Volume the depth cap keeps out of the cell, measured from whichever is higher of
                // the cap and the depth already there.
                if (full > cap && full > d[c]) clipped += full - Math.Max(cap, d[c]);
                if (cap > d[c]) { added += cap - d[c]; d[c] = cap; }
            }
            if (stuckCell >= 0 && stuckDepth > 0f) { d[stuckCell] += stuckDepth; added += stuckDepth; }
            r.Added = added; r.Clipped = clipped;
            // Whatever the level arithmetic used but the writes did not account for, such as depth
            // already standing in region cells.
            r.Numeric = consumed - r.EdgeLeft - r.Capped - added - clipped;
            remaining = left;
            return r;
        }

        internal sealed class RaiseResult
        {
            /// <summary>
            /// Cells whose liquid was displaced in this call; a caller can pass them back as
            /// lastMoved to count repeats.
            /// </summary>
            public readonly List<int> Moved = new List<int>();
            public int Raised;
            public int KeptCells, DisplacedCells, NoOpenNeighbour, UnplacedCells, RepeatCells;
            public float KeptDepth, Displaced, Far, Unplaced, RepeatDepth;
        }

        /// <summary>
        /// Raises the ground of the listed cells. Liquid lifted above a cell's old surface is pushed to its open
        /// neighbours, or to the nearest open cell when none of them is open.
        /// </summary>
        internal static RaiseResult RaiseCells(IList<float> h, IList<float> d, int w,
            IDictionary<int, float> raise, IDictionary<int, float> prevTop, ICollection<int> lastMoved)
        {
            var result = new RaiseResult();
            int stride = w + 1, n = stride * stride;
            // Marks each cell raised in this call; these count as walls when displaced liquid
            // looks for open neighbours.
            var inner = new bool[n];
            var moved = new List<int>(); var grounded = new List<KeyValuePair<int, float>>();
            foreach (var entry in raise)
            {
                var sample = entry.Key; var target = entry.Value;
                if (sample < 0 || sample >= n) continue;
                // Raises of WallMinRise or less are ignored, and out-of-range keys are skipped.
                if (target <= h[sample] + WallMinRise) continue;
                var oldTop = h[sample];
                // An earlier top from prevTop, when higher than the current ground, becomes the
                // reference for how much liquid is lifted.
                if (prevTop != null && prevTop.TryGetValue(sample, out float before) && before > oldTop) oldTop = before;
                h[sample] = target; result.Raised++; inner[sample] = true; moved.Add(sample);
                if (d[sample] <= 0) continue;
                // A raise within WallMinRise of the old top leaves the liquid in place.
                if (target - oldTop <= WallMinRise)
                {
                    result.KeptCells++; result.KeptDepth += d[sample];
                    continue;
                }
                // Liquid above the new ground stays: old top 1.0, depth 0.5, target 1.3 keeps 0.2
                // and displaces 0.3.
                var keptDepth = Math.Max(0f, oldTop + d[sample] - target);
                var displacedDepth = d[sample] - keptDepth;
                if (keptDepth > 0f)
                {
                    result.KeptCells++; result.KeptDepth += keptDepth;
                }
                if (displacedDepth <= 0f) continue;
                d[sample] = keptDepth; grounded.Add(new KeyValuePair<int, float>(sample, displacedDepth));
            }
            // Displacement runs only after every raise is applied, so liquid is never pushed onto
            // a cell raised later in the same call.
            if (grounded.Count == 0) return result;
            var ox = new[] { 1, -1, 0, 0 }; var oy = new[] { 0, 0, 1, -1 };
            // Built at most once, on the first boxed-in cell.
            int[] blocker = null;
            foreach (var entry in grounded)
            {
                var sample = entry.Key;
                int sx = sample % stride, sy = sample / stride;
                var open = 0;
                for (var i = 0; i < 4; i++)
                {
                    int nx = sx + ox[i], ny = sy + oy[i];
                    if (nx >= 0 && ny >= 0 && nx <= w && ny <= w && !inner[ny * stride + nx]) open++;
                }
                result.DisplacedCells++; result.Moved.Add(sample);
                if (lastMoved != null && lastMoved.Contains(sample)) { result.RepeatCells++; result.RepeatDepth += entry.Value; }
                if (open > 0)
                {
                    // Split evenly among open in-grid neighbours: 0.3 over three of them adds 0.1
                    // to each.
                    var each = entry.Value / open;
                    for (var i = 0; i < 4; i++)
                    {
                        int nx = sx + ox[i], ny = sy + oy[i];
                        if (nx >= 0 && ny >= 0 && nx <= w && ny <= w && !inner[ny * stride + nx])
                            d[ny * stride + nx] += each;
                    }
                    result.Displaced += entry.Value;
                    continue;
                }
                result.NoOpenNeighbour++;
                if (blocker == null) blocker = NearestOpenCells(inner, moved, w);
                var far = blocker[sample];
                // No open cell can be reached: the liquid goes back onto the raised cell and is
                // counted as unplaced.
                if (far < 0) { d[sample] += entry.Value; result.UnplacedCells++; result.Unplaced += entry.Value; continue; }
                d[far] += entry.Value; result.Displaced += entry.Value; result.Far += entry.Value;
            }
            return result;
        }

        /// <summary>
        /// For every wall cell, an open cell near it: breadth-first search outward from the walls that touch open
        /// ground, each passing on its open cell. -1 where no open cell is reached.
        /// </summary>
        internal static int[] NearestOpenCells(bool[] isWall, List<int> walls, int w)
        {
            int stride = w + 1, n = stride * stride;
            // Holds the index of an open cell for each wall cell reached, not a distance; open
            // cells keep -1.
            var dist = new int[n];
            for (var i = 0; i < n; i++) dist[i] = -1;
            var queue = new List<int>();
            var head = 0;
            var ox = new[] { 1, -1, 0, 0 }; var oy = new[] { 0, 0, 1, -1 };
            // Seeds are the wall cells next to open ground, each taking its first open neighbour
            // in +x, -x, +y, -y order.
            foreach (var c in walls)
            {
                int cx = c % stride, cy = c / stride;
                for (var i = 0; i < 4; i++)
                {
                    int nx = cx + ox[i], ny = cy + oy[i];
                    if (nx < 0 || ny < 0 || nx > w || ny > w || isWall[ny * stride + nx]) continue;
                    dist[c] = ny * stride + nx; queue.Add(c); break;
                }
            }
            // Breadth-first through wall cells only, so "near" counts steps across walls; the
            // first seed to reach a cell wins.
            while (head < queue.Count)
            {
                var c = queue[head++];
                int cx = c % stride, cy = c / stride;
                for (var i = 0; i < 4; i++)
                {
                    int nx = cx + ox[i], ny = cy + oy[i];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                    var j = ny * stride + nx;
                    if (isWall[j] && dist[j] < 0) { dist[j] = dist[c]; queue.Add(j); }
                }
            }
            return dist;
        }

        /// <summary>
        /// Adds in double so totals over many cells lose less precision than a float sum.
        /// </summary>
        internal static double Sum(IList<float> d, int n)
        {
            double s = 0; for (var i = 0; i < n; i++) s += d[i];
            return s;
        }

        /// <summary>
        /// Three decimals with invariant culture so Path text does not change with locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Binary min-heap over parallel key and value arrays; duplicate values are allowed.
        /// </summary>
        private sealed class MinHeap
        {
            private float[] _keys;
            private int[] _values;
            private int _count;

            public MinHeap(int cap)
            {
                _keys = new float[cap];
                _values = new int[cap];
            }

            public int Count => _count;

            public void Push(float k, int v)
            {
                // Capacity doubles when full, so the starting capacity must be positive.
                if (_count == _keys.Length)
                {
                    Array.Resize(ref _keys, _count * 2);
                    Array.Resize(ref _values, _count * 2);
                }
                var i = _count++;
                while (i > 0)
                {
                    var parent = (i - 1) >> 1;
                    if (_keys[parent] <= k) break;
                    _keys[i] = _keys[parent];
                    _values[i] = _values[parent];
                    i = parent;
                }
                _keys[i] = k;
                _values[i] = v;
            }

            /// <summary>
            /// Requires Count &gt; 0; moves the last entry into the hole at the root and sifts it
            /// down.
            /// </summary>
            public int Pop(out float key)
            {
                key = _keys[0];
                var top = _values[0];
                _count--;
                var lastKey = _keys[_count];
                var lastValue = _values[_count];
                var i = 0;
                while (true)
                {
                    var child = 2 * i + 1;
                    if (child >= _count) break;
                    var pick = child + 1 < _count && _keys[child + 1] < _keys[child] ? child + 1 : child;
                    if (_keys[pick] >= lastKey) break;
                    _keys[i] = _keys[pick];
                    _values[i] = _values[pick];
                    i = pick;
                }
                if (_count > 0)
                {
                    _keys[i] = lastKey;
                    _values[i] = lastValue;
                }
                return top;
            }
        }
    }
}
