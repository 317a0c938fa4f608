/*
 * Raises a pool's floor heights where built pieces stand in it, and fills corners whose grid ray
 * missed with the terrain height. ApplyWalls collects colliders in a box around the pool,
 * FindWalls marks the corners under them and sphere-casts down to find wall tops, and
 * ApplyWallHeights merges those heights with the remembered cells, stores them in the pool's memo
 * and ZDO, then has HeightField raise the cells and move the displaced liquid. Memos maps each
 * pool to its memo; MemoOf creates one on first use, restores saved cells and opens a grace
 * window. The static query buffers and caches are shared by every pool and every pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using DrainTarPit.Drain;
using DrainTarPit.Building;
using KydlCore.Common;

namespace WaterAndTarPools.Drain
{
    // Pieces built over a pool raise its floor cells to the top of the piece.
    // Walls are found by sphere casts down onto each grid corner that lies
    // under a wall collider, remembered per cell and stored in the pool's ZDO.
    internal static class TarPitWalls
    {
        // Colliders are searched from this many metres above the pool's origin.
        private const float WallReach = 6.0f;

        /// <summary>
        /// Reflection handle on the volume's private per-corner raycast results; when it resolves
        /// to null, FixMissedHeights does nothing.
        /// </summary>
        private static readonly FieldInfo FHits = AccessTools.Field(typeof(LiquidVolume), "m_raycastHitsArray");
        /// <summary>
        /// Reused list of (corner index, corrected height) pairs, cleared at the start of each
        /// FixMissedHeights call.
        /// </summary>
        private static readonly List<KeyValuePair<int, float>> Missed = new List<KeyValuePair<int, float>>();
        /// <summary>
        /// Game time before which the too-many-colliders warning stays silent; ApplyWalls pushes it
        /// 60 seconds ahead each time it warns.
        /// </summary>
        private static float _nextWallWarn;

        // Static buffers so the queries allocate nothing.
        private static readonly Collider[] WallCols = new Collider[4096];
        /// <summary>
        /// Hits of one downward sphere cast; a cast only ever sees the first 64 of them.
        /// </summary>
        private static readonly RaycastHit[] WallHits = new RaycastHit[64];
        /// <summary>
        /// Per-pass cache of IsWallCollider results, cleared at the start of each FindWalls call.
        /// </summary>
        private static readonly Dictionary<Collider, bool> WallOk = new Dictionary<Collider, bool>();
        /// <summary>
        /// Candidate flag per grid corner; it is only ever grown and is cleared before each use.
        /// </summary>
        private static bool[] _wallCand = new bool[0];
        /// <summary>
        /// -1 means the layer mask has not been resolved yet; ApplyWalls fills it on its first
        /// pass.
        /// </summary>
        private static int _wallMask = -1;
        /// <summary>
        /// Orders hits by ascending hit-point height, so FindWalls can walk upward from the floor.
        /// </summary>
        private sealed class HitHeight : IComparer<RaycastHit> { public int Compare(RaycastHit a, RaycastHit b) { return a.point.y.CompareTo(b.point.y); } }
        private static readonly HitHeight ByHeight = new HitHeight();

        // Wall cells of one pool. They are saved with the pool's zdo, format:
        // [int width][int count]([int cellIndex][float height]) - the index is
        // z*(width+1)+x of that grid; saved cells are only restored when the
        // width still matches.
        internal sealed class WallMemo
        {
            /// <summary>
            /// Game time until which remembered cells are kept even when the scan misses them.
            /// </summary>
            public float GraceUntil;
            /// <summary>
            /// Wall height per corner index, relative to the pool origin; UpdateMemo replaces the
            /// whole dictionary on every pass.
            /// </summary>
            public Dictionary<int, float> Cells = new Dictionary<int, float>();
            /// <summary>
            /// Cell count last written to the log. Starting at -1 makes the first pass log even a
            /// count of 0.
            /// </summary>
            public int Logged = -1;
            /// <summary>
            /// Corners that moved liquid on the previous pass; HeightField uses them to count
            /// repeat displacements.
            /// </summary>
            public HashSet<int> LastMoved = new HashSet<int>();
        }
        /// <summary>
        /// One memo per pool volume, created lazily by MemoOf.
        /// </summary>
        internal static readonly Dictionary<LiquidVolume, WallMemo> Memos = new Dictionary<LiquidVolume, WallMemo>();

        /// <summary>
        /// Grid geometry handed to FindWalls: W corners minus one per side, Stride = W + 1, N =
        /// Stride squared, and X0/Z0 the world position of corner 0.
        /// </summary>
        private struct WallGrid
        {
            internal int W { get; set; }
            internal int Stride { get; set; }
            internal int N { get; set; }
            internal Vector3 Origin { get; set; }
            internal float Scale { get; set; }
            internal float MaxDepth { get; set; }
            internal float X0 { get; set; }
            internal float Z0 { get; set; }
        }

        // ZDO key on the tar pit's own component.
        private const string ZWalls = "DTP_walls";

        // While a pool is new, remembered wall cells are kept even if the scan
        // does not find them.
        private const float WallGraceSeconds = 30f;

        /// <summary>
        /// Returns 0 for a pool that has no memo yet.
        /// </summary>
        internal static int WallCellCount(LiquidVolume v)
        {
            WallMemo m;
            return Memos.TryGetValue(v, out m) ? m.Cells.Count : 0;
        }

        // Corners the ray missed take the ground height from the zone system,
        // clamped to the grid's reach.
        internal static void FixMissedHeights(LiquidVolume v)
        {
            if (!TarPits.IsLiquid(v)) return;
            if (ZoneSystem.instance == null || FHits == null || TarPits.FMaxDepth == null || !TarPits.IsPumpPool(v)) return;
            var hits = FHits.GetValue(v) as RaycastHit[];
            var heights = TarPits.Heights(v);
            var depths = TarPits.Depths(v);
            // The grid has width + 1 corners per side, so width 10 gives stride 11 and 121
            // corners.
            int width = v.m_width, stride = width + 1, n = stride * stride;
            if (hits == null || heights == null || depths == null || hits.Length < n || heights.Count < n || depths.Count < n)
            {
                ModLog.Verbose("Pit " + v.name + ": missed heights not checked, grid data not ready (hits " + (hits == null ? "none" : hits.Length.ToString()) + ", heights " + (heights == null ? "none" : heights.Count.ToString()) + ", need " + n + ")");
                return;
            }
            float limit = (float)TarPits.FMaxDepth.GetValue(v);
            var pos = v.transform.position;
            // Negative half-span, so corner x lies at pos.x - width*scale/2 + x*scale; with width
            // 10 and scale 1 that runs from pos.x-5 to pos.x+5.
            float half = width * v.m_scale * 0.5f * -1f;
            Missed.Clear();
            for (int z = 0; z <= width; z++)
            {
                for (int x = 0; x <= width; x++)
                {
                    int i = z * stride + x;
                    // A hit distance of zero marks a ray that found nothing; every other corner
                    // keeps its height.
                    if (hits[i].distance > 0.0f) continue;
                    // Terrain height at the corner, made relative to the pool origin before it is
                    // clamped to plus or minus the max depth.
                    float groundZero = ZoneSystem.instance.GetGroundHeight(new Vector3(pos.x + half + x * v.m_scale, 0f, pos.z + half + z * v.m_scale)) - pos.y;
                    Missed.Add(new KeyValuePair<int, float>(i, Mathf.Clamp(groundZero, -limit, limit)));
                }
            }
            // All corrections are made under one hold for the whole batch.
            int raised = 0, floored = 0;
            if (Missed.Count > 0)
            {
                using (TarPits.Hold(v))
                {
                    foreach (var cell in Missed)
                    {
                        // Changes of 0.01 m or less are skipped, so repeated calls do not keep
                        // dirtying the pool.
                        if (Mathf.Abs(cell.Value - heights[cell.Key]) <= 0.01f) continue;
                        heights[cell.Key] = cell.Value;
                        ++raised;
                        // Heights clamped to the bottom count as below the grid's reach and are
                        // reported separately.
                        if (cell.Value <= -limit + 0.001f) ++floored;
                    }
                    // Dirty and needs-saving are set only when at least one height actually
                    // changed.
                    if (raised > 0) { TarPits.FDirty.SetValue(v, true); TarPits.FNeedsSaving.SetValue(v, true); }
                }
            }
            if (raised > 0)
            {
                ModLog.Verbose("Pit " + v.name + ": " + raised + " of " + Missed.Count + " missed-ray ground heights corrected" + (floored > 0 ? " (" + floored + " below the grid's reach, set to the floor -" + limit.ToString("0.0") + " m)" : ""));
            }
        }

        internal static void ApplyWalls(LiquidVolume v)
        {
            // Runs only when pool walls are enabled, and only for pump-pool liquids with a
            // readable max depth.
            if (!ModSettings.PoolWalls.Value || !TarPits.IsLiquid(v) || !TarPits.IsPumpPool(v) || TarPits.FMaxDepth == null) return;
            var heights = TarPits.Heights(v);
            var depths = TarPits.Depths(v);
            int width = v.m_width, stride = width + 1, n = stride * stride;
            if (heights == null || depths == null || heights.Count < n || depths.Count < n) return;
            // The mask is resolved once and reused for both the box query and the sphere casts.
            if (_wallMask == -1) _wallMask = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            float maxDepth = (float)TarPits.FMaxDepth.GetValue(v);
            float scale = v.m_scale;
            Vector3 pos = v.transform.position;
            // World position of corner (0, 0), the pool's minimum x/z corner.
            float ox = pos.x + width * scale * -0.5f, oz = pos.z + width * scale * -0.5f;
            float span = width * scale;
            // The box reaches from MaxDepth below the pool's origin to WallReach above it.
            Vector3 center = new Vector3(pos.x, pos.y + (WallReach - maxDepth) * 0.5f, pos.z);
            // With a max depth of 4 the centre sits 1 m above the origin with a half height of 5,
            // so the box spans 4 m below the origin to 6 m above it.
            Vector3 half = new Vector3(span * 0.5f, (WallReach + maxDepth) * 0.5f, span * 0.5f);
            int count = Physics.OverlapBoxNonAlloc(center, half, WallCols, Quaternion.identity, _wallMask, QueryTriggerInteraction.Ignore);
            var live = new Dictionary<int, float>();
            // A count that reaches the buffer size may mean colliders were left out.
            if (count >= WallCols.Length && Time.time >= _nextWallWarn) { _nextWallWarn = Time.time + 60f; ModLog.Warn("Pit " + v.name + ": more than " + WallCols.Length + " colliders around the pool - some walls may not be seen"); }
            if (count > 0)
            {
                FindWalls(heights, new WallGrid { W = width, Stride = stride, N = n, Origin = pos, Scale = scale, MaxDepth = maxDepth, X0 = ox, Z0 = oz }, count, live);
            }
            // Called even when nothing was found, so an empty result still updates the memo and
            // can clear remembered cells.
            ApplyWallHeights(v, heights, depths, width, stride, n, live);
        }

        // Marks the corners under each wall collider's bounds, then casts down
        // onto each marked corner and takes the highest wall surface that rises
        // above the cell's floor.
        private static void FindWalls(List<float> h, WallGrid grid, int cnt, Dictionary<int, float> live)
        {
            int width = grid.W, stride = grid.Stride, n = grid.N;
            Vector3 origin = grid.Origin;
            float scale = grid.Scale, maxDepth = grid.MaxDepth, x0 = grid.X0, z0 = grid.Z0;
            WallOk.Clear();
            // The array is reallocated only when the grid grows; otherwise its old flags are
            // wiped.
            if (_wallCand.Length < n) _wallCand = new bool[n];
            else Array.Clear(_wallCand, 0, _wallCand.Length);
            bool any = false;
            for (int c = 0; c < cnt; c++)
            {
                Collider col = WallCols[c];
                if (col == null || !IsWallCollider(col)) continue;
                Bounds b = col.bounds;
                // Bounds are widened by one corner on each side: with x0 = 0, scale 1 and bounds
                // from 2.3 to 3.4, corners 1 to 5 are marked. Bounds wholly outside the grid
                // produce an empty range.
                int xMin = Mathf.Max(0, Mathf.FloorToInt((b.min.x - x0) / scale) - 1);
                int xMax = Mathf.Min(width, Mathf.CeilToInt((b.max.x - x0) / scale) + 1);
                int zMin = Mathf.Max(0, Mathf.FloorToInt((b.min.z - z0) / scale) - 1);
                int zMax = Mathf.Min(width, Mathf.CeilToInt((b.max.z - z0) / scale) + 1);
                for (int z = zMin; z <= zMax; z++)
                {
                    for (int x = xMin; x <= xMax; x++)
                    {
                        _wallCand[z * stride + x] = true;
                        any = true;
                    }
                }
            }
            // With no candidate corner, no sphere cast is made and live stays empty.
            if (!any) return;
            // The radius is capped at 0.2 m and shrinks with small cells; scale 0.25 gives 0.15 m.
            float radius = Mathf.Min(0.2f, scale * 0.6f);
            float top = origin.y + WallReach;
            for (int i = 0; i < n; i++)
            {
                if (!_wallCand[i]) continue;
                // The cast starts WallReach above the origin and runs down to MaxDepth below it,
                // the same vertical span as the box query.
                int hitCount = Physics.SphereCastNonAlloc(new Vector3(x0 + (i % stride) * scale, top, z0 + (i / stride) * scale), radius, Vector3.down, WallHits, WallReach + maxDepth, _wallMask, QueryTriggerInteraction.Ignore);
                if (hitCount <= 0) continue;
                // Hits are sorted lowest first, so the surface can climb through stacked pieces.
                Array.Sort(WallHits, 0, hitCount, ByHeight);
                float surface = origin.y + h[i];
                float wallTop = float.NegativeInfinity;
                for (int k = 0; k < hitCount; k++)
                {
                    Collider hitCol = WallHits[k].collider;
                    if (hitCol == null || !IsWallCollider(hitCol)) continue;
                    // A piece floating well above the current surface does not stand on it.
                    if (hitCol.bounds.min.y > surface + 0.6f) continue;
                    float y = WallHits[k].point.y;
                    // Each accepted hit above the current surface becomes the new surface, so a
                    // piece resting within 0.6 m of a lower piece's top still counts.
                    if (y > surface)
                    {
                        surface = y;
                        wallTop = y;
                    }
                }
                if (float.IsNegativeInfinity(wallTop)) continue;
                // Wall tops outside the grid's vertical range are clamped to plus or minus the max
                // depth.
                float raisedTo = Mathf.Clamp(wallTop - origin.y, -maxDepth, maxDepth);
                // Rises of 0.02 m or less are ignored, so a piece lying flush with the floor
                // raises nothing.
                if (raisedTo > h[i] + 0.02f) live[i] = raisedTo;
            }
        }

        internal static void ApplyWallCells(LiquidVolume v, Dictionary<int, float> live)
        {
            var heights = TarPits.Heights(v);
            var depths = TarPits.Depths(v);
            int width = v.m_width, stride = width + 1, n = stride * stride;
            if (heights == null || depths == null || heights.Count < n || depths.Count < n) return;
            // A copy is passed on because ApplyWallHeights adds remembered cells to its dictionary
            // and keeps it as the memo's cell set.
            ApplyWallHeights(v, heights, depths, width, stride, n, new Dictionary<int, float>(live));
        }

        private static void ApplyWallHeights(LiquidVolume v, List<float> h, List<float> d, int w, int stride, int n, Dictionary<int, float> live)
        {
            var memo = MemoOf(v);
            var known = memo.Cells;
            // raying is the live dictionary itself, so the grace merge below writes into the
            // caller's dictionary.
            var raying = live;
            if (Time.time < memo.GraceUntil)
            {
                foreach (var pair in memo.Cells)
                {
                    float got;
                    // A remembered cell is added when the scan missed it, or replaces the scanned
                    // height when it is higher.
                    if (!raying.TryGetValue(pair.Key, out got) || pair.Value > got) raying[pair.Key] = pair.Value;
                }
            }
            // known still refers to the previous cell set, because UpdateMemo swaps in the new
            // dictionary.
            UpdateMemo(v, memo, raying);
            if (memo.Logged != raying.Count) { memo.Logged = raying.Count; ModLog.Verbose("Pit " + v.name + ": " + raying.Count + " cells raised by built pieces"); }
            // With no raised cells, nothing is displaced and the repeat tracking starts over.
            if (raying.Count == 0) { memo.LastMoved.Clear(); return; }
            bool sim = TarPitLedger.Active(v);
            using (TarPits.Hold(v))
            {
                float cell = v.m_scale * v.m_scale;
                // When the ledger is active, total depth is summed before and after, so the pass
                // can be checked against the volume it should keep.
                double before = sim ? HeightField.Sum(d, n) : 0.0;
                var result = HeightField.RaiseCells(h, d, w, raying, known, memo.LastMoved);
                // Copied, so the next pass compares against exactly this pass's moved corners.
                memo.LastMoved = new HashSet<int>(result.Moved);
                if (result.Raised > 0) TarPits.FDirty.SetValue(v, true);
                // Also written when the previous value was nonzero, so the kept volume drops back
                // to 0 once no cells keep liquid.
                if (result.KeptCells > 0 || TarPitStats.BudgetOf(v).WallKept > 0f)
                    TarPitStats.BudgetOf(v).WallKept = result.KeptDepth * cell;
                // Returning here still disposes the hold; save flags and wall statistics change
                // only when liquid was actually displaced.
                if (result.DisplacedCells == 0) return;
                TarPits.FNeedsSaving.SetValue(v, true);
                var budget = TarPitStats.BudgetOf(v);
                budget.WallPasses++;
                // Depths are multiplied by the cell area to give cubic metres; scale 0.5 makes a 1
                // m depth 0.25 m3.
                budget.WallPushed += result.Displaced * cell;
                budget.WallLost += result.Unplaced * cell;
                budget.WallRepeat += result.RepeatDepth * cell;
                var msg = "wall pass: " + result.DisplacedCells + " of " + result.Raised + " raised cells displaced liquid, moved " + (result.Displaced * cell).ToString("0.000") + " m3 to open cells (of it " + (result.Far * cell).ToString("0.000") + " m3 from " + result.NoOpenNeighbour + " cells with no open neighbour, moved outwards), no open cell anywhere (stayed) " + (result.Unplaced * cell).ToString("0.000") + " m3, liquid left standing on submerged pieces " + (result.KeptDepth * cell).ToString("0.000") + " m3 on " + result.KeptCells + " cells, cells that also moved liquid at the last pass " + result.RepeatCells + " (" + (result.RepeatDepth * cell).ToString("0.000") + " m3) (DESTROYED: 0, nothing is deleted)";
                ModLog.Verbose("Pit " + v.name + ": " + msg);
                if (sim) { double after = HeightField.Sum(d, n); TarPitLedger.Checkpoint(v, "wall", (float)(before * cell), (float)(after * cell), msg); }
            }
        }

        private static WallMemo MemoOf(LiquidVolume v)
        {
            WallMemo m;
            if (Memos.TryGetValue(v, out m)) return m;
            // A new memo opens the grace window, so saved cells survive early scans that miss
            // them.
            m = new WallMemo { GraceUntil = Time.time + WallGraceSeconds };
            // The memo is registered before the ZDO is read, so a read failure still leaves an
            // empty memo in place.
            Memos[v] = m;
            try
            {
                var nv = TarPits.Nview(v);
                var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                string data = zdo != null ? zdo.GetString(ZWalls, "") : "";
                if (!string.IsNullOrEmpty(data))
                {
                    var pkg = new ZPackage(data);
                    int width = pkg.ReadInt(), count = pkg.ReadInt();
                    // Cells saved for a different grid width would address the wrong corners, so
                    // they are dropped, and the log then reports 0.
                    if (width == v.m_width)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            int cell = pkg.ReadInt();
                            float val = pkg.ReadSingle();
                            m.Cells[cell] = val;
                        }
                    }
                    ModLog.Verbose("Pit " + v.name + ": " + m.Cells.Count + " remembered wall cells restored");
                }
            }
            catch (System.Exception e) { m.Cells.Clear(); ModLog.VerboseWarn("Wall memory not readable: " + e.Message); }
            return m;
        }

        private static void UpdateMemo(LiquidVolume v, WallMemo memo, Dictionary<int, float> now)
        {
            // The memo counts as unchanged only when both sets hold the same corners and no height
            // differs by more than 0.01.
            bool same = memo.Cells.Count == now.Count;
            if (same)
            {
                foreach (var pair in now)
                {
                    float prev;
                    if (!memo.Cells.TryGetValue(pair.Key, out prev) || Mathf.Abs(prev - pair.Value) > 0.01f) { same = false; break; }
                }
            }
            // The new set is stored even when it is unchanged, so memo.Cells always holds the
            // latest dictionary.
            memo.Cells = now;
            if (same) return;
            var nv = TarPits.Nview(v);
            // Only the owner of the network view writes the ZDO.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || nv.GetZDO() == null) return;
            var pkg = new ZPackage();
            pkg.Write(v.m_width);
            pkg.Write(now.Count);
            foreach (var pair in now) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            // The package is stored as base64 under the wall key, in the format described on
            // WallMemo.
            nv.GetZDO().Set(ZWalls, pkg.GetBase64());
            // The sync revision is bumped after every ZDO write made here.
            TarPits.SyncRevision(v);
        }

        // Triggers, the pool's own pieces, characters, item drops and liquid
        // volumes do not count as walls.
        private static bool IsWallCollider(Collider c)
        {
            bool hit;
            // The result is cached for the current wall pass.
            if (WallOk.TryGetValue(c, out hit)) return hit;
            // Pieces of the pool itself, characters, dropped items and other liquid volumes would
            // otherwise raise the floor under themselves.
            hit = !c.isTrigger
                  && c.GetComponentInParent<DtpPiece>() == null
                  && c.GetComponentInParent<Character>() == null
                  && c.GetComponentInParent<ItemDrop>() == null
                  && c.GetComponentInParent<LiquidVolume>() == null;
            WallOk[c] = hit;
            return hit;
        }
    }
}
