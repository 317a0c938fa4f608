using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace WaterAndTarPools.Drain
{
    /// <summary>
    /// Basin discovery and fill model on a square height grid.
    ///
    /// Surface = terrain height + liquid. A basin is found from its low cell; its rim is the lowest
    /// route from there to the grid border. Liquid fills the basin up to that rim and overflow
    /// continues in the next basin.
    /// </summary>
    internal static class HeightField
    {
        /// <summary>Extra height a route pays to reach a border cell; also the shallowest level a spill keeps.</summary>
        internal const float MinSpillDepth = 0.04f;

        /// <summary>Overflow over a lip deeper than this starts a new basin.</summary>
        internal const float SpillJoin = 0.02f;

        /// <summary>Safety cap on overflow steps during one fill.</summary>
        internal const int MaxSpillPasses = 48;

        /// <summary>Minimum depth by which a basin floor lies below its rim to count as enclosed.</summary>
        internal const float EnclosureMinDepth = 0.15f;

        /// <summary>Rise by which a repaired wall must exceed the local surface.</summary>
        internal const float WallMinRise = 0.02f;

        /// <summary>
        /// The two outermost rows and columns on each side count as border. With w = 64 these are
        /// indices 0, 1, 63 and 64.
        /// </summary>
        private static bool IsBorder(int x, int y, int w) => x <= 1 || y <= 1 || x >= w - 1 || y >= w - 1;

        // ---------------------------------------------------------------- basin discovery and fill

        /// <summary>Walk from a reachable low cell to its rim bound.</summary>
        internal static Basin FindBasin(IList<float> d, IList<float> h, int w, int low, float buried)
        {
            // The grid holds (w + 1) × (w + 1) points indexed y * stride + x. For example, w = 64
            // gives stride 65 and 4225 cells.
            int stride = w + 1;
            int n = stride * stride;
            var b = new Basin { Low = low, Floor = h[low], Inside = new bool[n] };
            var best = new float[n];
            for (int i = 0; i < n; i++) best[i] = float.PositiveInfinity;
            var done = new bool[n];
            var heap = new MinHeap(256);
            // This is a minimax search: each cell's key is the highest surface on the lowest route
            // from the low cell. The first border cell popped therefore gives the rim, the lowest
            // level at which liquid escapes.
            best[low] = h[low] + d[low];
            heap.Push(best[low], low);
            int[] ox = { 1, -1, 0, 0 }, oy = { 0, 0, 1, -1 };
            var visited = new List<int>();
            while (heap.Count > 0) {
                float key;
                int cell = heap.Pop(out key);
                // Stale heap entries are skipped rather than removed, and a cell is settled only
                // once.
                if (done[cell] || key > best[cell]) continue;
                done[cell] = true;
                int mx = cell % stride, my = cell / stride;
                // The low cell itself is exempt, so a basin whose low cell lies on the border
                // still searches outward.
                if (cell != low && IsBorder(mx, my, w)) {
                    b.Rim = key;
                    b.RimCell = cell;
                    break;
                }
                visited.Add(cell);
                for (int direction = 0; direction < 4; direction++) {
                    int x = mx + ox[direction], y = my + oy[direction];
                    if (x < 0 || y < 0 || x > w || y > w) continue;
                    int j = y * stride + x;
                    // Cells at or below buried are walls that no route crosses.
                    if (done[j] || h[j] <= buried) continue;
                    // Reaching a border cell costs MinSpillDepth extra, so an exit level with the
                    // floor still needs 0.04 of liquid before anything leaves.
                    float route = h[j] + d[j] + (IsBorder(x, y, w) ? MinSpillDepth : 0f);
                    float level = Math.Max(key, route);
                    if (level < best[j]) {
                        best[j] = level;
                        heap.Push(level, j);
                    }
                }
            }
            // Cells whose route level lies within 1e-4 of the rim are excluded, and so is the rim
            // cell, which never enters visited. When no border cell is reachable the rim stays
            // infinite, every visited cell is inside, and the basin counts as enclosed.
            foreach (int cell in visited)
                if (best[cell] < b.Rim - 1e-4f) { b.Inside[cell] = true; b.Cells++; }
            b.Enclosed = b.Rim - b.Floor >= EnclosureMinDepth;
            return b;
        }

        /// <summary>Steepest descent from a reachable cell to the low cell that owns its basin.</summary>
        internal static int Descend(IList<float> d, IList<float> h, int w, int start, float buried)
        {
            int stride = w + 1;
            int cell = start;
            int[] ox = { 1, -1, 0, 0 }, oy = { 0, 0, 1, -1 };
            // At most 4 * stride steps are taken. Each step must also lower the surface by more
            // than 5e-4, so flat ground ends the walk instead of making it wander.
            for (int step = 0; step < 4 * stride; step++) {
                int cx = cell % stride, cy = cell / stride;
                int best = cell;
                float bestSurf = h[cell] + d[cell];
                for (int direction = 0; direction < 4; direction++) {
                    int x = cx + ox[direction], y = cy + oy[direction];
                    if (x < 1 || y < 1 || x > w - 1 || y > w - 1) continue;   // the border is never a destination
                    int j = y * stride + x;
                    if (h[j] <= buried) continue;
                    float surf = h[j] + d[j];
                    if (surf < bestSurf - 5e-4f) { bestSurf = surf; best = j; }
                }
                if (best == cell) break;
                cell = best;
            }
            return cell;
        }

        /// <summary>
        /// One connected liquid basin: its low cell, floor, rim level and rim cell, the cells strictly
        /// below the rim, and whether it is deep enough to count as enclosed.
        /// </summary>
        internal sealed class Basin
        {
            public int Cells, Low = -1, RimCell = -1;
            public float Floor, Rim = float.PositiveInfinity;
            public bool Enclosed;
            public bool[] Inside;                     // cells strictly inside the rim

            /// <summary>
            /// This is infinite when no border route exists.
            /// </summary>
            public float Depth => Rim - Floor;
        }

        internal sealed class FillOptions
        {
            /// <summary>Remove liquid that would rise above the rim of an enclosed basin.</summary>
            public bool RimDisappear;
            /// <summary>Stop a flood at a lip and continue in the basin beyond it.</summary>
            public bool Overflow = true;
            /// <summary>Cells at or below this height accept nothing.
            /// Negative infinity disables the rejection.</summary>
            public float Buried = float.NegativeInfinity;
            /// <summary>Layer depth cap per cell; a cell holds at most twice this.</summary>
            public float MaxDepth = 4f;
        }

        /// <summary>Outcome of a liquid fill. Poured splits into the liquid that stayed in the first basin,
        /// in later basins, outside the rim, at the grid edge, what was removed, and the unplaceable
        /// and numeric remainders.</summary>
        internal sealed class FillResult
        {
            public float Poured, Retained, OtherBasins, Outside, ToEdge, RimRemoved, OverflowRemoved, Unplaced, Numeric;
            public int Passes, RimCrossings, EdgeCell = -1, Start = -1;
            public Basin Pool;
            /// <summary>Readable account of the basins the pour filled.</summary>
            public string Path = "";

            /// <summary>
            /// Residual is whatever no bucket explains. Because each pass's Numeric closes its own
            /// balance, Residual stays near zero.
            /// </summary>
            public float Accounted => Retained + OtherBasins + Outside + ToEdge + RimRemoved + OverflowRemoved + Unplaced + Numeric;
            public float Residual => Poured - Accounted;
            /// <summary>Volume that stays somewhere, in its pool, a later basin or outside it.</summary>
            public float Kept => Retained + OtherBasins + Outside;
        }

        /// <summary>
        /// Pours onto the field starting at the cell under the landing point: the terrain is descended to
        /// its basin, the basin is fitted, its level filled, and every overflow continues at its
        /// own point of crossing.
        /// </summary>
        internal static FillResult Fill(IList<float> d, IList<float> h, int w, int start, float volume, FillOptions o)
        {
            var r = new FillResult { Poured = volume };
            int stride = w + 1;
            var steps = new StringBuilder();
            // The start is clamped into 1 .. w - 1 on both axes, so cell (0, 5) on w = 64 becomes
            // (1, 5).
            int first = Math.Max(1, Math.Min(w - 1, start % stride)) + Math.Max(1, Math.Min(w - 1, start / stride)) * stride;
            // A buried landing cell is replaced by the nearest reachable cell in the 9 × 9 square
            // around it, by squared distance. On a tie, the first found in row order wins.
            if (h[first] <= o.Buried) {
                int best = -1, bestD = int.MaxValue;
                int sx = first % stride, sy = first / stride;
                for (int dy = -4; dy <= 4; dy++)
                    for (int dx = -4; dx <= 4; dx++) {
                        int x = sx + dx, y = sy + dy;
                        if (x < 1 || y < 1 || x > w - 1 || y > w - 1) continue;
                        int j = y * stride + x;
                        int dist = dx * dx + dy * dy;
                        if (h[j] > o.Buried && dist < bestD) { bestD = dist; best = j; }
                    }
                // When nothing is reachable, the whole volume is reported as unplaced and no depth
                // is written.
                if (best < 0) { r.Unplaced = volume; r.Path = "no reachable cell near the landing point"; return r; }
                first = best;
            }
            r.Start = first;
            int start0 = Descend(d, h, w, first, o.Buried);
            // Every later pass judges rim crossings against this basin, the one reached by descent
            // from the landing cell.
            Basin pool = FindBasin(d, h, w, start0, o.Buried);
            r.Pool = pool;
            bool dropEnclosure = o.RimDisappear && pool.Enclosed;
            steps.Append("pool: floor ").Append(F(pool.Floor)).Append(", rim ").Append(float.IsInfinity(pool.Rim) ? "closed" : F(pool.Rim))
                .Append(", ").Append(pool.Cells).Append(" cells, ").Append(pool.Enclosed ? "enclosed" : "not enclosed (just runs downhill)");
            float rem = volume;
            bool outside = false;
            for (int pass = 0; pass < MaxSpillPasses && rem > 1e-6f; pass++) {
                Pass p = FloodPass(d, h, w, first, o, ref rem,
                    new FloodStep(pass > 0, outside, dropEnclosure && !outside ? pool.Rim : float.PositiveInfinity));
                r.Passes++;
                if (p.Thin > 0f) r.OverflowRemoved += p.Thin;             // film discarded outside the rim
                // The first pass fills the landing basin. Later passes inside the rim count as
                // other basins, and passes after the rim crossing count as outside.
                if (outside) r.Outside += p.Added; else if (pass == 0) r.Retained += p.Added; else r.OtherBasins += p.Added;
                r.Unplaced += p.Clipped;
                r.Numeric += p.Numeric;
                r.RimRemoved += p.Capped;
                if (p.EdgeLeft > 0f)
                {
                    // In an enclosure that drops its excess, liquid leaving at the grid edge is
                    // also counted as removed at the rim.
                    if (dropEnclosure && !outside) r.RimRemoved += p.EdgeLeft;
                    else { r.ToEdge += p.EdgeLeft; r.EdgeCell = p.EdgeCell; }
                }
                // The account lists only the first 8 basins to keep the text short, while the
                // totals still cover every pass.
                if (pass < 8) {
                    steps.Append(" | basin ").Append(pass + 1).Append(outside ? " (outside the rim)" : "")
                        .Append(": ").Append(p.Region).Append(" cells, level ").Append(F(p.Level));
                    if (p.Thin > 0f) steps.Append(", thin film outside the rim, not tracked");
                    if (p.Capped > 0f) steps.Append(", full to the rim (excess removed)");
                    if (p.EdgeLeft > 0f) steps.Append(", leaves the grid at cell ").Append(p.EdgeCell);
                }
                // Without a spill the pass ended by spending, capping or leaving, and remaining is
                // already near zero.
                if (p.Spill < 0) break;
                // The crossing is judged by the spill cell: a cell outside the pool's Inside set
                // means the rim was crossed.
                bool overRim = outside || pool.Inside == null || !pool.Inside[p.Spill];
                if (pass < 8) steps.Append(overRim ? ", runs over the RIM" : ", runs over an inner lip");
                if (overRim && !outside) {
                    r.RimCrossings++;
                    // An enclosure that drops its excess keeps nothing past its rim, so all
                    // remaining volume is removed and filling stops.
                    if (dropEnclosure) { r.RimRemoved += rem; rem = 0f; break; }
                    outside = true;
                }
                // The next pass descends from the spill cell into the basin beyond the lip and
                // carries the volume this pass left.
                first = p.Spill;
            }
            // Volume still left after MaxSpillPasses (48) passes is reported as unplaced.
            if (rem > 1e-6f) { r.Unplaced += rem; steps.Append(" | ").Append(F(rem)).Append(" left after ").Append(r.Passes).Append(" basins"); }
            r.Path = steps.ToString();
            return r;
        }

        /// <summary>Settings of one flood pass: whether it follows a spill, whether a thin result is
        /// dropped, and the level the flood may not exceed.</summary>
        internal readonly struct FloodStep
        {
            internal FloodStep(bool isSpill, bool dropThin, float levelCap) { IsSpill = isSpill; DropThin = dropThin; LevelCap = levelCap; }
            internal bool IsSpill { get; }
            internal bool DropThin { get; }
            internal float LevelCap { get; }
        }

        /// <summary>One pass's numbers rather than a tuple, so the accounting fields are named at use.</summary>
        internal struct Pass
        {
            public float Added, Thin, Capped, EdgeLeft, Clipped, Numeric, Level;
            public int Spill, EdgeCell, Region;
        }

        /// <summary>
        /// Floods one basin from the low cell below start, always raising the level to the lowest
        /// frontier surface, until the volume is spent, the level cap is reached, a lip spills over or
        /// the grid border is the cheapest route. Writes the resulting depths and reports the numbers.
        /// </summary>
        internal static Pass FloodPass(IList<float> d, IList<float> h, int w, int start, FillOptions o,
                                       ref float remaining, FloodStep step)
        {
            float buried = o.Buried;
            float cap = o.MaxDepth;
            bool overflow = o.Overflow;
            bool isSpill = step.IsSpill;
            bool dropThin = step.DropThin;
            float levelCap = step.LevelCap;
            var r = new Pass { Spill = -1, EdgeCell = -1 };
            int stride = w + 1, n = stride * stride;
            // Flooding always starts from the local low reached by descent, not from start itself.
            int low = Descend(d, h, w, start, buried);
            var region = new bool[n];
            var inFrontier = new bool[n];
            var cells = new List<int>();
            var frontier = new List<int>();
            cells.Add(low);
            region[low] = true;
            int[] ox = { 1, -1, 0, 0 }, oy = { 0, 0, 1, -1 };
            Action<int> enqueue = cell =>
            {
                int x = cell % stride, y = cell / stride;
                for (int direction = 0; direction < 4; direction++)
                {
                    int nx = x + ox[direction], ny = y + oy[direction];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                    int j = ny * stride + nx;
                    if (region[j] || inFrontier[j] || h[j] <= buried) continue;
                    inFrontier[j] = true;
                    frontier.Add(j);
                }
            };
            enqueue(low);
            // Volume is measured as depth summed over cells, so raising n region cells by Δ costs
            // n × Δ.
            float level = h[low] + d[low];
            float remainingBefore = remaining;
            bool plannedStop = false;
            bool levelStop = false;
            int spillCandidate = -1;
            float spillCandidateApproach = float.MaxValue;
            int crossedRim = -1;
            float crossedRimVolume = 0f;
            // The loop keeps running with an empty frontier while a border route is pending, so
            // that route can still be taken.
            while (remaining > 1e-7f && (frontier.Count > 0 || spillCandidate >= 0))
            {
                // Border cells never join the region. The cheapest one seen becomes the spill
                // candidate, and leaving over it costs its surface plus MinSpillDepth.
                float nextRoute = spillCandidate >= 0 ? spillCandidateApproach + MinSpillDepth : float.MaxValue;
                int pick = -1;
                float nextFrontier = float.MaxValue;
                for (int index = 0; index < frontier.Count; index++)
                {
                    int cell = frontier[index];
                    float surface = h[cell] + d[cell];
                    if (surface < nextFrontier)
                    {
                        nextFrontier = surface;
                        pick = index;
                    }
                }
                float target = Math.Min(Math.Min(nextFrontier, nextRoute), levelCap);
                float cost = cells.Count * Math.Max(0f, target - level);
                // When there is not enough to reach the target, the rest is spread evenly. For
                // example, 0.5 over 10 cells lifts the level by 0.05.
                if (remaining < cost) { level += remaining / cells.Count; remaining = 0f; break; }
                remaining -= cost;
                // The target can lie below the level when a frontier cell is lower than the pool,
                // so the level never drops.
                level = Math.Max(level, target);
                // On a tie the cap wins over both the frontier and the border route.
                if (levelCap <= nextFrontier && levelCap <= nextRoute) { levelStop = true; break; }
                // The border route wins ties with the frontier, so liquid leaves the grid rather
                // than joining an equally high cell.
                if (nextRoute <= nextFrontier) { plannedStop = true; break; }
                int cell2 = frontier[pick];
                // Swap-remove keeps removal constant time, and order does not matter because each
                // step scans for the minimum.
                frontier[pick] = frontier[frontier.Count - 1];
                frontier.RemoveAt(frontier.Count - 1);
                int hx = cell2 % stride, hy = cell2 / stride;
                if (IsBorder(hx, hy, w))
                {
                    if (nextFrontier < spillCandidateApproach)
                    {
                        spillCandidateApproach = nextFrontier;
                        spillCandidate = cell2;
                    }
                    continue;
                }
                // This is how far the level stands above the picked cell, a lip that falls away.
                // For example, a level of 1.50 over a surface of 1.45 gives 0.05, which is more
                // than SpillJoin, so the pool spills there and that cell seeds the next basin.
                float add = Math.Max(0f, level - nextFrontier);
                if (overflow && add > SpillJoin)
                {
                    r.Spill = cell2;
                    break;
                }
                // Joining the cell costs filling it up to the level. When that exceeds what is
                // left, the rest goes onto that one cell and the pass ends.
                if (add > remaining)
                {
                    crossedRim = cell2;
                    crossedRimVolume = remaining;
                    remaining = 0f;
                    break;
                }
                remaining -= add;
                cells.Add(cell2);
                region[cell2] = true;
                enqueue(cell2);
            }
            // The leftover is settled by how the loop ended: it exits at the border, is capped, or
            // is spread after the frontier ran out. A spill leaves it in remaining for the next
            // pass.
            if (plannedStop)
            {
                // The cheapest route leads over the grid border: what is left leaves there.
                if (spillCandidate >= 0 && remaining > 1e-7f)
                {
                    r.EdgeCell = spillCandidate;
                    r.EdgeLeft = remaining;
                }
                remaining = 0f;
            }
            else if (levelStop)
            {
                r.Capped = remaining;
                remaining = 0f;
            }
            else if (remaining > 1e-7f && r.Spill < 0)
            {
                // With the frontier exhausted, the leftover is spread over the region up to the
                // level cap, and the excess is reported as capped.
                float inc = remaining / cells.Count;
                if (level + inc > levelCap)
                {
                    float give = Math.Max(0f, levelCap - level) * cells.Count;
                    r.Capped = remaining - give;      // full to the rim: the excess does not appear
                    level = levelCap;
                }
                else level += inc;
                remaining = 0f;
            }
            r.Level = level;
            r.Region = cells.Count;
            // This applies only to spill passes outside the rim that neither leave the grid nor
            // spill on. A pool shallower than MinSpillDepth (0.04) at its low is discarded
            // together with all the volume the pass received, and no depth is written.
            if (isSpill && dropThin && !plannedStop && r.Spill < 0 && level - h[low] < MinSpillDepth)
            {
                // A spill outside the rim that stays too shallow is dropped as a thin film.
                r.Thin = remainingBefore;
                r.EdgeLeft = 0f;
                r.EdgeCell = -1;
                r.Capped = 0f;
                r.Spill = -1;
                remaining = 0f;
                return r;
            }
            // This is what the pass consumed, excluding any volume carried on by a spill.
            float spent = remainingBefore - remaining;
            float added = 0f, numeric = 0f;
            foreach (int cell in cells)
            {
                // Each region cell is filled to the level, capped at twice MaxDepth (8 with the
                // default of 4). Depths already higher are left alone, so depth never falls.
                float to = level - h[cell];
                float into = Math.Min(to, cap * 2f);
                // This is the part cut by the cap beyond any existing depth. It is reported as
                // clipped, which Fill counts as unplaced.
                if (to > into && to > d[cell]) numeric += to - Math.Max(into, d[cell]);
                if (into <= d[cell]) continue;
                added += into - d[cell];
                d[cell] = into;
            }
            // The leftover put onto a single cell is added without the depth cap.
            if (crossedRim >= 0 && crossedRimVolume > 0f)
            {
                d[crossedRim] += crossedRimVolume;
                added += crossedRimVolume;
            }
            r.Added = added;
            r.Clipped = numeric;
            // This is what spent leaves unexplained, from float rounding and from cells already
            // deeper than the level. It closes the balance so Fill's Residual stays near zero.
            r.Numeric = spent - r.EdgeLeft - r.Capped - added - numeric;
            return r;
        }

        // ------------------------------------------------------------------ rim raising

        /// <summary>Outcome of RaiseCells.</summary>
        internal sealed class RaiseResult
        {
            public int Raised, KeptCells, DisplacedCells, NoOpenNeighbour, UnplacedCells, RepeatCells;
            public float Displaced, Far, Unplaced, KeptDepth, RepeatDepth;
            public readonly List<int> Moved = new List<int>();
        }

        /// <summary>
        /// Monotone rim raising. Raises the listed cells' top surfaces to their target heights and moves
        /// the liquid they covered above their previous surface onto uncovered neighbouring cells; where a
        /// raised cell has no uncovered neighbour, the liquid goes to the nearest uncovered cell reached
        /// across the raised cells, or stays in place when there is none.
        /// </summary>
        /// <returns>
        /// Cells raised, and the removed depths split by where the liquid went: Displaced was moved to
        /// another cell, Far is the part of it that went beyond a direct neighbour, Unplaced stayed with
        /// its source.
        /// </returns>
        internal static RaiseResult RaiseCells(IList<float> h, IList<float> d, int w,
            IDictionary<int, float> raise, IDictionary<int, float> prevTop, ICollection<int> lastMoved)
        {
            var r = new RaiseResult();
            int stride = w + 1, n = stride * stride;
            var covered = new bool[n];
            var coveredCells = new List<int>();
            var overhang = new List<KeyValuePair<int, float>>();

            foreach (var kv in raise)
            {
                int cell = kv.Key;
                float target = kv.Value;
                // Out-of-range cells are ignored, as are targets no more than 0.02 above the
                // current height.
                if (cell < 0 || cell >= n || target <= h[cell] + 0.02f) continue;
                float baseline = h[cell];
                // The liquid column is taken to start at the higher of the terrain and the
                // previous top.
                if (prevTop != null && prevTop.TryGetValue(cell, out float top) && top > baseline) baseline = top;
                // All cells are raised and marked covered before any liquid moves, so displaced
                // liquid never lands on a cell raised in the same call.
                h[cell] = target;
                r.Raised++;
                covered[cell] = true;
                coveredCells.Add(cell);
                if (d[cell] <= 0f) continue;
                float rise = target - baseline;
                // Only the portion below the new top is removed; what stands above it stays.
                if (rise <= 0.02f)
                {
                    r.KeptCells++;
                    r.KeptDepth += d[cell];
                    continue;
                }
                // For example, with baseline 1.0, depth 0.5 and target 1.3, the 0.2 above the new
                // top stays and 0.3 is moved. The liquid surface stays at 1.5.
                float spill = Math.Max(0f, baseline + d[cell] - target);
                float remove = d[cell] - spill;
                if (spill > 0f)
                {
                    r.KeptCells++;
                    r.KeptDepth += spill;
                }
                if (remove <= 0f) continue;
                d[cell] = spill;
                overhang.Add(new KeyValuePair<int, float>(cell, remove));
            }
            if (overhang.Count == 0) return r;

            int[] ox = { 1, -1, 0, 0 }, oy = { 0, 0, 1, -1 };
            int[] landings = null;   // the receiving uncovered cell per raised cell, found once when first needed
            foreach (var source in overhang)
            {
                int cell = source.Key;
                float remove = source.Value;
                int cx = cell % stride, cy = cell / stride;
                int open = 0;
                for (int direction = 0; direction < 4; direction++)
                {
                    int nx = cx + ox[direction], ny = cy + oy[direction];
                    if (nx >= 0 && ny >= 0 && nx <= w && ny <= w && !covered[ny * stride + nx]) open++;
                }
                r.DisplacedCells++;
                r.Moved.Add(cell);
                // Cells also moved in the previous call are counted, together with their depth, as
                // repeats.
                if (lastMoved != null && lastMoved.Contains(cell)) { r.RepeatCells++; r.RepeatDepth += remove; }

                if (open > 0)
                {
                    // The liquid is split evenly among in-grid uncovered neighbours, so 0.3 over
                    // three gives 0.1 each. A neighbour's height is not checked.
                    float share = remove / open;
                    for (int direction = 0; direction < 4; direction++)
                    {
                        int nx = cx + ox[direction], ny = cy + oy[direction];
                        if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                        int nc = ny * stride + nx;
                        if (!covered[nc]) d[nc] += share;
                    }
                    r.Displaced += remove;
                    continue;
                }
                r.NoOpenNeighbour++;

                // The nearest-open search runs at most once, and only if some raised cell has
                // every neighbour raised.
                if (landings == null)
                {
                    landings = NearestOpenCells(covered, coveredCells, w);
                }
                int target = landings[cell];
                // When no uncovered cell is reachable across the raised cells, the liquid goes
                // back onto its source, restoring its original depth.
                if (target < 0)
                {
                    d[cell] += remove;
                    r.UnplacedCells++;
                    r.Unplaced += remove;
                }
                else
                {
                    d[target] += remove;
                    r.Displaced += remove;
                    r.Far += remove;
                }
            }
            return r;
        }

        /// <summary>Every wall cell's nearest uncovered cell: a multi-source breadth first search across the
        /// walls, each wall cell taking the answer of the wall cell its wave arrives from.</summary>
        internal static int[] NearestOpenCells(bool[] isWall, List<int> walls, int w)
        {
            int stride = w + 1, n = stride * stride;
            var landing = new int[n];
            for (int i = 0; i < n; i++) landing[i] = -1;
            var queue = new List<int>();
            int head = 0;
            int[] ox = { 1, -1, 0, 0 }, oy = { 0, 0, 1, -1 };
            // Seeds are wall cells with an uncovered neighbour, and each lands on the first such
            // neighbour in the fixed direction order.
            foreach (int cell in walls)
            {
                int x = cell % stride, y = cell / stride;
                for (int direction = 0; direction < 4; direction++)
                {
                    int nx = x + ox[direction], ny = y + oy[direction];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                    int nc = ny * stride + nx;
                    if (isWall[nc]) continue;
                    landing[cell] = nc;
                    queue.Add(cell);
                    break;
                }
            }
            // The wave spreads only through wall cells. Each cell takes the landing of the cell
            // that reached it first, so fewer steps across walls win.
            while (head < queue.Count)
            {
                int cell = queue[head++];
                int x = cell % stride, y = cell / stride;
                for (int direction = 0; direction < 4; direction++)
                {
                    int nx = x + ox[direction], ny = y + oy[direction];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                    int nc = ny * stride + nx;
                    if (!isWall[nc] || landing[nc] >= 0) continue;
                    landing[nc] = landing[cell];
                    queue.Add(nc);
                }
            }
            // Wall cells the wave never reaches stay at -1, as do all uncovered cells.
            return landing;
        }

        // -------------------------------------------------------------- diagnostics

        /// <summary>Min-heap keyed by a float the caller reads back from Pop.</summary>
        private sealed class MinHeap
        {
            private float[] _k;
            private int[] _v;
            private int _n;

            public MinHeap(int cap) { _k = new float[cap]; _v = new int[cap]; }

            public int Count => _n;

            public void Push(float k, int v)
            {
                // Capacity doubles when the heap is full.
                if (_n == _k.Length) { Array.Resize(ref _k, _n * 2); Array.Resize(ref _v, _n * 2); }
                int i = _n++;
                while (i > 0)
                {
                    int p = (i - 1) >> 1;
                    if (_k[p] <= k) break;
                    _k[i] = _k[p]; _v[i] = _v[p]; i = p;
                }
                _k[i] = k; _v[i] = v;
            }

            /// <summary>
            /// The caller must check Count first, because an empty heap has no root to read.
            /// </summary>
            public int Pop(out float key)
            {
                key = _k[0];
                int v = _v[0];
                // The last entry is sifted down from the root to fill the gap.
                float k = _k[--_n];
                int cur = _v[_n];
                int i = 0;
                while (true)
                {
                    int c = 2 * i + 1;
                    if (c >= _n) break;
                    if (c + 1 < _n && _k[c + 1] < _k[c]) c++;
                    if (_k[c] >= k) break;
                    _k[i] = _k[c]; _v[i] = _v[c]; i = c;
                }
                // When the pop just emptied the heap, there is nothing to place.
                if (_n > 0) { _k[i] = k; _v[i] = cur; }
                return v;
            }
        }

        /// <summary>Total depth across all grid cells.</summary>
        internal static double Sum(IList<float> d, int n)
        {
            double s = 0;
            // The total is accumulated in double so rounding stays small over many cells.
            for (int i = 0; i < n; i++) s += d[i];
            return s;
        }

        /// <summary>
        /// The invariant culture keeps a '.' decimal point in reports whatever the locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.000", CultureInfo.InvariantCulture);
    }
}
