//-----------------------------------------------------------------------------
// Drain/HeightField.cs - the height-field fill: the pure maths the drain runs
// on a square grid of (w+1)^2 cells.  h holds the terrain heights and d the
// liquid depths.  A cell with h <= buried can hold no liquid.
//
// FindBasin runs a Dijkstra on the surface (height + depth), starting at a low
// cell, until it dequeues a border cell.  That cell's effort is the basin's rim.
// Fill descends to a low cell, finds its basin and floods it pass by pass.  Each
// pass raises a shared level until the volume is used up, the level reaches the
// cap, the grid edge takes the rest, or a crossing lies deeper than the spill
// join under the level.  A spill over an inner lip starts the next pass.  A spill
// over the rim either runs on outside or, for an enclosed basin in walled mode,
// is removed there.  RaiseCells lifts cells and hands the liquid they no longer
// hold to their open neighbours.
//-----------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain {
    /// <summary>
    /// Works on flat lists indexed y*(w+1)+x, reading h and d together so that a cell's surface is
    /// h+d, and Fill writes its result straight into d. Fill clamps or moves the landing cell, then
    /// calls Descend and FindBasin once to learn the basin and whether it is enclosed. It then
    /// calls FloodPass again and again, passing each pass's Spill cell in as the next start, with
    /// the unspent volume carried through a ref parameter. Every unit of volume lands in one
    /// FillResult bucket. RaiseCells is separate from Fill: it edits h and d and reports the moved
    /// liquid in a RaiseResult.
    /// </summary>
    internal static class HeightField {
        // the thinnest film worth keeping: a thinner spill pass outside the rim is
        // dropped, and a border cell costs this much more in the basin search
        internal const float MinSpillDepth = 0.04f;   // the thinnest walkable film
        // a crossing lying deeper than this under the level stops the pass as a spill
        internal const float SpillJoin = 0.02f;
        // safety cap on the flood's level passes; what is left after it is unplaced
        internal const int MaxSpillPasses = 48;
        // a basin whose rim stands at least this far above its floor is enclosed
        internal const float EnclosureMinDepth = 0.15f;
        // a raise no higher than this above a cell (or above its previous top) leaves its liquid in place
        internal const float WallMinRise = 0.02f;

        /// <summary>
        /// The border is two cells deep on every side: indices 0, 1, w-1 and w on either axis. For
        /// example, with w = 10 the inner cells run from 2 to 8.
        /// </summary>
        private static bool IsBorder(int x, int y, int w) {
            return x <= 1 || y <= 1 || x >= w - 1 || y >= w - 1;
        }

        // The basin around `low`: a Dijkstra on (height + depth) whose effort is the
        // highest surface met on the way.  The first border cell it dequeues gives
        // the rim.  Cells reached below the rim are Inside.
        // Returns the low cell, its floor, the minimum rim (INFINITY without one) and the region
        internal static Basin FindBasin(IList<float> d, IList<float> h, int w,
                                        int low, float buried) {
            if (RuleLog.IsOn())
                RuleLog.Every("Basin.FindBasin", 2d, string.Format("Basin.FindBasin(d={0}, h={1}, w={2}, low={3}, buried={4})", d, h, w, low, buried));
            int stride = w + 1;
            int n = stride * stride;
            // Floor is the height of low alone, not its surface. Rim stays +infinity when no
            // border cell is reached, and that case counts as enclosed and puts every reached cell
            // Inside.
            var basin = new Basin { Low = low, Floor = h[low], Inside = new bool[n] };
            var effort = new float[n];
            for (int c = 0; c < n; c++) effort[c] = float.PositiveInfinity;
            var done = new bool[n];
            var heap = new MinHeap(256);
            // Efforts are minimax path values, the highest surface met along the best path so far,
            // not sums of costs.
            effort[low] = h[low] + d[low];
            heap.Push(effort[low], low);
            int[] dx = { 1, -1, 0, 0 };
            int[] dy = { 0, 0, 1, -1 };
            var order = new List<int>();
            while (heap.Count > 0) {
                float f;
                int c = heap.Pop(out f);
                // The heap has no decrease-key, so a cell may be pushed several times as its
                // effort drops; only the entry matching its current effort is handled.
                if (done[c] || f > effort[c]) continue;
                done[c] = true;
                int cx = c % stride;
                int cy = c / stride;
                // low itself is exempt, so a low cell lying on the border does not end the search
                // at once. Cells leave the heap in effort order, so the first other border cell
                // popped has the least effort of all border cells.
                if (c != low && IsBorder(cx, cy, w)) { basin.Rim = f; basin.RimCell = c; break; }
                order.Add(c);
                for (int k = 0; k < 4; k++) {
                    int nx = cx + dx[k];
                    int ny = cy + dy[k];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;   // off the grid
                    int nb = ny * stride + nx;
                    // Cells at or below buried are never entered, so they act as walls the path
                    // must go around.
                    if (done[nb] || h[nb] <= buried) continue;   // settled, or holds no liquid
                    // a border cell costs one film more
                    float raw = h[nb] + d[nb];
                    // Example: from effort 1.0, a border cell with h 0.8 and d 0 costs 0.84 and
                    // gets effort 1.0, while an inner cell with surface 1.3 gets 1.3.
                    float cost = raw + (IsBorder(nx, ny, w) ? MinSpillDepth : 0f);
                    float ne = Math.Max(f, cost);
                    if (ne < effort[nb]) { effort[nb] = ne; heap.Push(ne, nb); }
                }
            }
            // Only cells settled before the rim are candidates, and each must lie below the rim by
            // more than 0.0001, so a cell whose path climbs to exactly the rim height is left out.
            foreach (int cell in order)
                if (effort[cell] < basin.Rim - 0.0001f) { basin.Inside[cell] = true; basin.Cells++; }
            // enclosure: the rim must stand clearly above the floor for a walled spill to run
            // over it
            basin.Enclosed = basin.Rim - basin.Floor >= EnclosureMinDepth;
            if (RuleLog.IsOn())
                RuleLog.Every("Basin.FindBasin:77", 2d, string.Format("Basin.FindBasin: returns {0} (line 77)", basin));
            return basin;
        }

        // Walks from `start` to the lowest (height + depth) neighbour, step by step,
        // until no inner neighbour lies lower.
        internal static int Descend(IList<float> d, IList<float> h, int w, int start, float buried) {
            if (RuleLog.IsOn())
                RuleLog.Every("Basin.Descend", 2d, string.Format("Basin.Descend(d={0}, h={1}, w={2}, start={3}, buried={4})", d, h, w, start, buried));
            int stride = w + 1;
            int c = start;
            int[] dx = { 1, -1, 0, 0 };
            int[] dy = { 0, 0, 1, -1 };
            // Each step must lower the surface by more than 0.0005, so the walk cannot come back
            // to a cell; the loop also caps it at 4*(w+1) moves.
            for (int step = 0; step < 4 * stride; step++) {
                int x = c % stride;
                int y = c / stride;
                int best = c;
                float bestLow = h[c] + d[c];
                for (int k = 0; k < 4; k++) {
                    int nx = x + dx[k];
                    int ny = y + dy[k];
                    // The walk never steps onto the outermost ring, but it can stand on the second
                    // ring, which IsBorder also counts as border.
                    if (nx < 1 || ny < 1 || nx > w - 1 || ny > w - 1) continue;
                    int nb = ny * stride + nx;
                    if (h[nb] <= buried) continue;
                    float lo = h[nb] + d[nb];
                    // When two neighbours are equally low, the first found in the order +x, -x,
                    // +y, -y is kept.
                    if (lo < bestLow - 0.0005f) { bestLow = lo; best = nb; }
                }
                if (best == c) break;
                c = best;
            }
            if (RuleLog.IsOn())
                RuleLog.Every("Basin.Descend:102", 2d, string.Format("Basin.Descend: returns {0} (line 102)", c));
            return c;
        }

        internal sealed class FillOptions {
            public bool RimDisappear;             // an enclosed basin loses what runs over its rim
            public bool Overflow = true;          // re-pass from a spill crossing
            /// <summary>
            /// Negative infinity means no cell counts as buried, since every height lies above it.
            /// </summary>
            public float Buried = float.NegativeInfinity;
            public float MaxDepth = 4f;           // a cell's depth is clipped at twice this
        }

        internal sealed class FillResult {
            public float Poured;          // depth in (a single target)
            public float Retained;        // the first pass's basin: its own cells
            public float OtherBasins;     // later passes inside the rim
            public float Outside;         // passes outside the rim
            public float ToEdge;          // the handoff at the grid edge
            public float RimRemoved;      // removed at the rim (capped or walled)
            public float OverflowRemoved; // thin films dropped outside the rim
            public float Unplaced;        // no cell / clipped at the depth cap / left after the passes
            public float Numeric;         // rounding
            public int EdgeCell = -1;     // where the edge handoff started
            public int Passes;            // how many basins the flood ran through
            /// <summary>
            /// The landing cell after clamping and any move; it stays -1 when no cell nearby could
            /// take liquid.
            /// </summary>
            public int Start = -1;
            public Basin Pool;            // the basin found from the landing cell
            public int RimCrossings;      // spill-over-rim crossings handled (overflow or removal)
            /// <summary>
            /// A readable trace that describes only the first eight passes in detail.
            /// </summary>
            public string Path = "";

            /// <summary>
            /// Each pass's Numeric is what that pass's other outputs leave of the volume it used,
            /// so Accounted equals Poured and Residual stays at zero up to float rounding.
            /// </summary>
            public float Accounted { get {
                return Retained + OtherBasins + Outside + ToEdge + RimRemoved + OverflowRemoved + Unplaced + Numeric;
            } }
            public float Residual { get { return Poured - Accounted; } }
            /// <summary>
            /// Only these three buckets come from a pass's Added, so Kept is the liquid actually
            /// written into d.
            /// </summary>
            public float Kept { get { return Retained + OtherBasins + Outside; } }
        }

        // Pours `volume` at `start` (clamped inside the border) and floods pass by
        // pass.  In walled mode (RimDisappear on an enclosed basin) the cap of each
        // inside pass is the rim, and whatever would cross it is removed.
        internal static FillResult Fill(IList<float> d, IList<float> h, int w, int start,
                                        float volume, FillOptions o) {
            if (RuleLog.IsOn())
                RuleLog.Every("FillResult.Fill", 2d, string.Format("FillResult.Fill(d={0}, h={1}, w={2}, start={3}, volume={4}, o={5})", d, h, w, start, volume, o));
            var r = new FillResult { Poured = volume };
            int stride = w + 1;
            var path = new StringBuilder();
            // x and y are clamped apart to 1..w-1. For example, with w = 10 (stride 11), start 0
            // becomes 12 (x 1, y 1).
            start = Math.Max(1, Math.Min(w - 1, start % stride)) + Math.Max(1, Math.Min(w - 1, start / stride)) * stride;
            // a landing cell that holds no liquid moves to the nearest cell within four that does
            if (h[start] <= o.Buried) {
                // Scans a 9x9 window by squared distance, starting at dy = -4, dx = -4; among
                // equally near cells the first one found wins.
                int best = -1, bestD = int.MaxValue;
                int cx = start % stride, cy = start / stride;
                for (int dy = -4; dy <= 4; dy++)
                    for (int dx = -4; dx <= 4; dx++) {
                        int x = cx + dx, y = cy + dy;
                        if (x < 1 || y < 1 || x > w - 1 || y > w - 1) continue;
                        int nb = y * stride + x;
                        if (h[nb] > o.Buried && dx * dx + dy * dy < bestD) {
                            bestD = dx * dx + dy * dy; best = nb;
                        }
                    }
                // Nothing is in reach, so the whole volume is unplaced and d is left untouched.
                if (best < 0) {
                    r.Unplaced = volume;
                    r.Path = "no reachable cell near the landing point";
                    if (RuleLog.IsOn())
                        RuleLog.Every("FillResult.Fill:158", 2d, string.Format("FillResult.Fill: returns {0} (line 158)", r));
                    return r;
                }
                start = best;
            }
            r.Start = start;
            // The basin is found once, before anything is poured; every later spill cell is
            // checked against this first basin's Inside map.
            int lo = Descend(d, h, w, start, o.Buried);
            Basin b = FindBasin(d, h, w, lo, o.Buried);
            r.Pool = b;
            // Walled mode needs both the option and an enclosed basin; an open basin always lets
            // its overflow run on.
            bool wallMode = o.RimDisappear && b.Enclosed;
            path.Append("pool: floor ").Append(F(b.Floor)).Append(", rim ")
                .Append(float.IsInfinity(b.Rim) ? "closed" : F(b.Rim))
                .Append(", ").Append(b.Cells).Append(" cells, ").Append(b.Enclosed ? "enclosed" : "not enclosed (just runs downhill)");
            float remaining = volume;
            bool outside = false;
            // The loop stops at MaxSpillPasses or once less than 1e-6 remains; each FloodPass
            // shrinks remaining through its ref parameter.
            for (int pass = 0; pass < MaxSpillPasses && remaining > 0.000001f; pass++) {
                Pass p = FloodPass(d, h, w, start, o, ref remaining,
                    new FloodStep(pass > 0, outside, wallMode && !outside ? b.Rim : float.PositiveInfinity));
                r.Passes++;
                if (p.Thin > 0f) r.OverflowRemoved += p.Thin;
                // The bucket follows the state before the pass: once outside is set, every later
                // pass is booked as Outside.
                if (outside) r.Outside += p.Added;
                else if (pass == 0) r.Retained += p.Added;
                else r.OtherBasins += p.Added;
                r.Unplaced += p.Clipped;
                r.Numeric += p.Numeric;
                r.RimRemoved += p.Capped;        // a capped film at the rim is gone at the edge
                if (p.EdgeLeft > 0f) {           // the edge handoff hosts its own pool
                    // in walled mode an inside pass loses it at the rim instead
                    if (wallMode && !outside) r.RimRemoved += p.EdgeLeft;
                    else { r.ToEdge += p.EdgeLeft; r.EdgeCell = p.EdgeCell; }
                }
                // Later passes still count in the totals but are left out of Path.
                if (pass < 8) {
                    path.Append(" | basin ").Append(pass + 1).Append(outside ? " (outside the rim)" : "").Append(": ").Append(p.Region)
                    .Append(" cells, level ").Append(F(p.Level));
                    if (p.Thin > 0f) path.Append(", thin film outside the rim, not tracked");
                    if (p.Capped > 0f) path.Append(", full to the rim (excess removed)");
                    if (p.EdgeLeft > 0f) path.Append(", leaves the grid at cell ").Append(p.EdgeCell);
                }
                // A pass with no spill has settled, reached the cap, reached the edge or been
                // dropped as thin; none of these leads to another pass.
                if (p.Spill < 0) break;          // no spill: the pass settled
                // A spill cell outside the first basin's Inside map is a rim crossing, and once
                // outside, every spill is treated as on the rim.
                bool onRim = outside || b.Inside == null || !b.Inside[p.Spill];
                if (pass < 8) path.Append(onRim ? ", runs over the RIM" : ", runs over an inner lip");
                // outside stays true after the first crossing, so RimCrossings is counted at most
                // once per fill.
                if (onRim && !outside) {
                    r.RimCrossings++;
                    // In walled mode the crossing ends the fill: the volume not yet placed is
                    // removed rather than poured outside.
                    if (wallMode) {              // the rim holds: the rest is removed
                        r.RimRemoved += remaining;
                        remaining = 0f;
                        break;
                    }
                    outside = true;              // downhill perimeter: run on
                }
                // The spill cell seeds the next pass, and FloodPass descends from it, so the next
                // basin is the one that cell drains into.
                start = p.Spill;
            }
            // Volume left after the pass limit is booked as unplaced, so the totals still balance.
            if (remaining > 0.000001f) {
                r.Unplaced += remaining;
                path.Append(" | ").Append(F(remaining)).Append(" left after ").Append(r.Passes).Append(" basins");
            }
            r.Path = path.ToString();
            if (RuleLog.IsOn())
                RuleLog.Every("FillResult.Fill:205", 2d, string.Format("FillResult.Fill: returns {0} (line 205)", r));
            return r;
        }

        // One flood pass: from the low cell below `start`, raise a shared level over
        // a growing region, always taking in the lowest frontier cell.  The pass ends
        // when the volume is spread, the level cap is reached (Capped), the grid edge
        // lies lowest (EdgeLeft), or a crossing lies more than the spill join under
        // the level (Spill: that cell hosts the next pass).  A spill pass outside the
        // rim whose level stays under MinSpillDepth is dropped as a thin film.
        internal static Pass FloodPass(IList<float> d, IList<float> h, int w, int start,
                                       FillOptions o, ref float remaining, FloodStep step) {
            if (RuleLog.IsOn())
                RuleLog.Every("Pass.FloodPass", 2d, string.Format("Pass.FloodPass(d={0}, h={1}, w={2}, start={3}, o={4}, remaining={5}, step={6})", d, h, w, start, o, remaining, step));
            float buried = o.Buried;
            float maxDepth = o.MaxDepth;
            bool overflow = o.Overflow;
            bool isSpill = step.IsSpill;
            bool dropThin = step.DropThin;
            float levelCap = step.LevelCap;
            var p = new Pass { Spill = -1, EdgeCell = -1 };
            int stride = w + 1;
            int n = stride * stride;
            // The region starts as the single low cell and grows one frontier cell at a time; d is
            // written only after the loop.
            int low = Descend(d, h, w, start, buried);
            var inRegion = new bool[n];
            var inFrontier = new bool[n];
            var region = new List<int> { low };
            inRegion[low] = true;
            var frontier = new List<int>();
            int[] ox = { 1, -1, 0, 0 };
            int[] oy = { 0, 0, 1, -1 };
            // Adds in-grid neighbours not yet in the region or frontier and not buried; border
            // cells are allowed in and handled when they are taken.
            Action<int> addNeighbours = from => {
                int fx = from % stride;
                int fy = from / stride;
                for (int j = 0; j < 4; j++) {
                    int nx = fx + ox[j];
                    int ny = fy + oy[j];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                    int nb = ny * stride + nx;
                    if (inRegion[nb] || inFrontier[nb] || h[nb] <= buried) continue;
                    inFrontier[nb] = true;
                    frontier.Add(nb);
                }
            };
            addNeighbours(low);
            // The shared level starts at the low cell's surface, so liquid already there counts.
            float level = h[low] + d[low];
            float left = remaining;
            bool toEdge = false;
            bool capped = false;
            int edge = -1;
            float edgeLevel = float.MaxValue;
            int partial = -1;
            float partialDepth = 0f;
            while (left > 1e-07f && (frontier.Count > 0 || edge >= 0)) {
                // The edge competes only after a border cell has been taken, and it stands
                // MinSpillDepth above that cell's surface; a border cell at surface 1.00 makes the
                // edge a candidate at 1.04.
                float edgeTop = edge >= 0 ? edgeLevel + MinSpillDepth : float.MaxValue;
                int lowest = -1;
                float lowestTop = float.MaxValue;
                for (int k = 0; k < frontier.Count; k++) {
                    int fc = frontier[k];
                    float top = h[fc] + d[fc];
                    if (top < lowestTop) { lowestTop = top; lowest = k; }
                }
                // next is the lowest height the level could rise to: the lowest frontier surface,
                // the edge top or the cap.
                float next = Math.Min(Math.Min(lowestTop, edgeTop), levelCap);
                // Lifting the whole region from level to next costs its size times the rise; for
                // example, 5 cells rising from 1.0 to 1.2 need 1.0.
                float need = region.Count * Math.Max(0f, next - level);
                // If the volume runs out first, it is spread evenly: 0.6 left over 5 cells lifts
                // the level from 1.0 to 1.12.
                if (left < need) {
                    level += left / region.Count;
                    left = 0f;
                    break;
                }
                left -= need;
                // next can lie below the level when a frontier cell is deeper, and the level must
                // never sink.
                level = Math.Max(level, next);
                // When heights tie, the cap wins first, then the edge, then the frontier cell.
                if (levelCap <= lowestTop && levelCap <= edgeTop) { capped = true; break; }
                if (edgeTop <= lowestTop) { toEdge = true; break; }
                int cell = frontier[lowest];
                // The frontier is unordered and scanned in full each round, so the last entry
                // simply fills the hole.
                frontier[lowest] = frontier[frontier.Count - 1];
                frontier.RemoveAt(frontier.Count - 1);
                int cellX = cell % stride;
                int cellY = cell / stride;
                // A border cell never joins the region; it only records the lowest border surface,
                // which sets edgeTop for later rounds.
                if (IsBorder(cellX, cellY, w)) {
                    if (lowestTop < edgeLevel) { edgeLevel = lowestTop; edge = cell; }
                    continue;
                }
                // drop is how far the cell's surface lies under the level. Example: level 1.10 and
                // surface 1.05 give 0.05, more than SpillJoin, so with Overflow on the pass ends
                // and that cell becomes the spill.
                float drop = Math.Max(0f, level - lowestTop);
                if (overflow && drop > SpillJoin) { p.Spill = cell; break; }
                // Without overflow, a deep cell is filled from what is left; if that is not
                // enough, the rest goes to that cell alone and the pass ends.
                if (drop > left) { partial = cell; partialDepth = left; left = 0f; break; }
                // The volume that lifts the cell to the level is spent before it joins; its depth
                // is written with the rest of the region after the loop.
                left -= drop;
                region.Add(cell);
                inRegion[cell] = true;
                addNeighbours(cell);
            }
            // At the edge the leftover is handed off, not written to d, and it is reported only
            // when a border cell was recorded.
            if (toEdge) {
                if (edge >= 0 && left > 1e-07f) { p.EdgeCell = edge; p.EdgeLeft = left; }
                left = 0f;
            } else if (capped) {
                p.Capped = left;
                left = 0f;
            } else if (left > 1e-07f && p.Spill < 0) {
                float share = left / region.Count;
                if (level + share > levelCap) {
                    float fits = Math.Max(0f, levelCap - level) * region.Count;
                    p.Capped = left - fits;
                    level = levelCap;
                } else {
                    level += share;
                }
                left = 0f;
            }
            p.Level = level;
            p.Region = region.Count;
            // A spill pass beyond the rim that lifted its low cell less than MinSpillDepth above
            // the terrain leaves d untouched. It books all of remaining as Thin, including
            // anything it would have capped.
            if (isSpill && dropThin && !toEdge && p.Spill < 0 && level - h[low] < MinSpillDepth) {
                p.Thin = remaining;
                p.EdgeLeft = 0f;
                p.EdgeCell = -1;
                p.Capped = 0f;
                p.Spill = -1;
                remaining = 0f;
                if (RuleLog.IsOn())
                    RuleLog.Every("Pass.FloodPass:299", 2d, string.Format("Pass.FloodPass: returns {0} (line 299)", p));
                return p;
            }
            float used = remaining - left;
            float added = 0f;
            float clipped = 0f;
            // Each region cell is set to the shared level, clipped at twice MaxDepth, and a cell
            // already deeper keeps its depth. Example: MaxDepth 4, h 0, level 9 and d 0 give depth
            // 8 with 1 clipped.
            foreach (int rc in region) {
                float want = level - h[rc];
                float depth = Math.Min(want, maxDepth * 2f);
                if (want > depth && want > d[rc]) clipped += want - Math.Max(depth, d[rc]);
                if (depth > d[rc]) {
                    added += depth - d[rc];
                    d[rc] = depth;
                }
            }
            // The partly filled cell lies outside the region, so it gets its share directly.
            if (partial >= 0 && partialDepth > 0f) {
                d[partial] += partialDepth;
                added += partialDepth;
            }
            p.Added = added;
            p.Clipped = clipped;
            // Whatever the volume used does not explain lands in Numeric, which keeps Fill's
            // totals balanced.
            p.Numeric = used - p.EdgeLeft - p.Capped - added - clipped;
            // After a spill this is the volume for the next pass; otherwise at most 1e-7 is left.
            remaining = left;
            if (RuleLog.IsOn())
                RuleLog.Every("Pass.FloodPass:312", 2d, string.Format("Pass.FloodPass: returns {0} (line 312)", p));
            return p;
        }

        // the outcome of one flood pass
        internal struct Pass {
            public float Added;      // depth the grid actually gained
            public float Thin;       // film too thin to track (dropped outside the rim)
            public float Capped;     // over the level cap: excess removed
            public float EdgeLeft;   // spilt off the grid at the edge: handoff
            public float Clipped;    // over the depth cap at the region's cells
            public float Numeric;    // rounding
            public float Level;      // the level reached
            public int Spill;        // the cell hosting the next basin (-1 if none)
            public int EdgeCell;     // where the edge overflow lands
            public int Region;       // cells in the region
        }

        internal sealed class Basin {
            public int Low = -1;
            public int Cells;
            public float Floor;
            /// <summary>
            /// Stays +infinity when the search reaches no border cell.
            /// </summary>
            public float Rim = float.PositiveInfinity;
            public int RimCell = -1;
            public bool Enclosed;   // the rim stands at least EnclosureMinDepth above the floor
            /// <summary>
            /// Infinite for a basin without a rim.
            /// </summary>
            public float Depth { get { return Rim - Floor; } }
            public bool[] Inside;   // cells whose least-resistance effort stays below the rim
        }

        // one flood pass's setup
        internal readonly struct FloodStep {
            internal FloodStep(bool isSpill, bool dropThin, float levelCap) {
                IsSpill = isSpill;
                DropThin = dropThin;
                LevelCap = levelCap;
            }
            internal bool IsSpill { get; }     // a pass after the first
            internal bool DropThin { get; }    // drop a thin film outside the rim
            internal float LevelCap { get; }   // +INF = no cap
        }

        /// <summary>
        /// A binary min-heap of (key, cell) pairs held in two parallel arrays that double when
        /// full.
        /// </summary>
        private sealed class MinHeap {
            private float[] _k;
            private int[] _v;
            private int _n;
            public MinHeap(int cap) { _k = new float[cap]; _v = new int[cap]; }
            public int Count { get { return _n; } }
            public void Push(float k, int v) {
                if (RuleLog.IsOn())
                    RuleLog.Every("MinHeap.Push", 2d, string.Format("MinHeap.Push(k={0}, v={1})", k, v));
                if (_n == _k.Length) {
                    Array.Resize(ref _k, _n * 2);
                    Array.Resize(ref _v, _n * 2);
                }
                int i = _n++;
                // Sift up: parents with a larger key move down into the hole until the new key
                // fits, and equal keys stop the climb.
                while (i > 0) {
                    int p = (i - 1) >> 1;
                    if (_k[p] <= k) break;
                    _k[i] = _k[p]; _v[i] = _v[p]; i = p;
                }
                _k[i] = k; _v[i] = v;
            }
            /// <summary>
            /// Must not be called on an empty heap; the caller checks Count first.
            /// </summary>
            public int Pop(out float key) {
                if (RuleLog.IsOn())
                    RuleLog.Every("MinHeap.Pop", 2d, string.Format("MinHeap.Pop: entries before the pop={0}", _n));
                key = _k[0];
                int v = _v[0];
                // The last entry is taken out and sifted down from the root, moving each time into
                // the smaller child.
                float k = _k[--_n];
                int cv = _v[_n];
                int i = 0;
                for (;;) {
                    int c = 2 * i + 1;
                    if (c >= _n) break;
                    if (c + 1 < _n && _k[c + 1] < _k[c]) c++;
                    if (_k[c] >= k) break;
                    _k[i] = _k[c]; _v[i] = _v[c]; i = c;
                }
                // When the popped entry was the only one, nothing is written back.
                if (_n > 0) { _k[i] = k; _v[i] = cv; }
                if (RuleLog.IsOn())
                    RuleLog.Every("MinHeap.Pop:43", 2d, string.Format("MinHeap.Pop: returns {0} (line 43)", v));
                return v;
            }
        }

        // Raises each cell in `raise` to its target height, where the target stands
        // more than WallMinRise above it.  The cell keeps the liquid that still lies
        // above the new surface, measured from its previous top where one is given.
        // The rest is shared evenly among its open (unraised) neighbours.  Without an
        // open neighbour it goes to the nearest open cell, or stays as unplaced.
        internal static RaiseResult RaiseCells(IList<float> h, IList<float> d, int w,
                                               IDictionary<int, float> raise,
                                               IDictionary<int, float> prevTop,
                                               ICollection<int> lastMoved) {
            var r = new RaiseResult();
            int stride = w + 1;
            int n = stride * stride;
            var isRaised = new bool[n];
            var raisedCells = new List<int>();
            var toMove = new List<KeyValuePair<int, float>>();
            foreach (KeyValuePair<int, float> raiseChange in raise) {
                int c = raiseChange.Key;
                float target = raiseChange.Value;
                // Out-of-range cells and raises of WallMinRise or less are skipped entirely: h
                // stays as it was and the cell counts as open below.
                if (c < 0 || c >= n || target <= h[c] + WallMinRise) continue;
                float floor = h[c];
                float level;
                // A prevTop value above the cell's height becomes the base the liquid is measured
                // from.
                if (prevTop != null && prevTop.TryGetValue(c, out level) && level > floor)
                    floor = level;
                h[c] = target;
                r.Raised++;
                isRaised[c] = true;
                raisedCells.Add(c);
                // A dry cell is still raised and still counts as closed to its neighbours.
                if (d[c] <= 0f) continue;
                // A target no more than WallMinRise above the base leaves all the liquid in the
                // cell.
                if (target - floor <= WallMinRise) {
                    r.KeptCells++;
                    r.KeptDepth += d[c];
                    continue;
                }
                // Example: base 1.0, depth 0.5, target 1.3 keep 0.2 and displace 0.3; a target of
                // 1.6 keeps nothing and displaces all 0.5.
                float keep = Math.Max(0f, floor + d[c] - target);
                float displacedLocal = d[c] - keep;
                if (keep > 0f) { r.KeptCells++; r.KeptDepth += keep; }
                if (displacedLocal <= 0f) continue;
                d[c] = keep;
                toMove.Add(new KeyValuePair<int, float>(c, displacedLocal));
            }
            // Nothing was displaced, so only the raise counters are set.
            if (toMove.Count == 0) return r;
            int[] dix = { 1, -1, 0, 0 };
            int[] diy = { 0, 0, 1, -1 };
            int[] nearestOpen = null;   // computed on demand
            // All raises are applied before any liquid moves, so isRaised is complete here and no
            // share lands on a cell raised in the same call.
            foreach (KeyValuePair<int, float> move in toMove) {
                int c = move.Key;
                float net = move.Value;
                int cx = c % stride, cy = c / stride;
                // Open means in the grid and not raised in this call; height and buried state are
                // not checked.
                int open = 0;      // in-grid non-raised neighbours
                for (int k = 0; k < 4; k++) {
                    int nbx = cx + dix[k], nby = cy + diy[k];
                    if (nbx < 0 || nby < 0 || nbx > w || nby > w) continue;
                    if (isRaised[nby * stride + nbx]) continue;
                    open++;
                }
                r.DisplacedCells++;
                r.Moved.Add(c);
                // A cell also displaced in the caller's previous set is counted again as a repeat.
                if (lastMoved != null && lastMoved.Contains(c)) {
                    r.RepeatCells++;
                    r.RepeatDepth += net;
                }
                if (open > 0) {
                    // An even split: 0.3 shared by three open neighbours gives each 0.1, whatever
                    // their heights.
                    float share = net / open;
                    for (int k = 0; k < 4; k++) {
                        int nbx = cx + dix[k], nby = cy + diy[k];
                        if (nbx < 0 || nby < 0 || nbx > w || nby > w) continue;
                        int nb = nby * stride + nbx;
                        if (isRaised[nb]) continue;
                        d[nb] += share;
                    }
                    r.Displaced += net;
                    continue;
                }
                r.NoOpenNeighbour++;
                // Built at most once per call, and only when a displaced cell has no open
                // neighbour; a negative entry means no open cell was found.
                if (nearestOpen == null) nearestOpen = HeightWalls.NearestOpenCells(isRaised, raisedCells, w);
                int target = nearestOpen[c];
                if (target < 0) {
                    // wedged on all-raised ground: an unplaced count, not a silent leak
                    d[c] += net;
                    r.UnplacedCells++;
                    r.Unplaced += net;
                    continue;
                }
                // Liquid sent to a distant open cell counts both as Displaced and as Far.
                d[target] += net;
                r.Displaced += net;
                r.Far += net;
            }
            return r;
        }

        /// <summary>
        /// Three decimals in the invariant culture for the Path trace; for example, 0.12345 gives
        /// 0.123.
        /// </summary>
        private static string F(float v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }

        // raise counters plus the Moved cell list, with the no-open-neighbour,
        // unplaced and repeat counters
        internal sealed class RaiseResult {
            public int Raised; public int KeptCells; public float KeptDepth;
            public int DisplacedCells; public float Displaced; public float Far;
            public int NoOpenNeighbour; public int UnplacedCells; public float Unplaced;
            public int RepeatCells; public float RepeatDepth;
            public readonly List<int> Moved = new List<int>();   // in the order displaced
        }
    }
}
