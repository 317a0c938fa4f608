/*
 * Raises a pumped pool's height grid wherever built pieces stand inside it, and refills grid cells
 * whose own downward ray found nothing with the ground height. ApplyWalls gathers colliders in a
 * box over the grid. FindWalls marks the cells under those colliders and sphere-casts each one to
 * find the highest wall top that continues upward from the cell. ApplyWallHeights then merges in
 * remembered cells, stores the result and hands it to HeightField.RaiseCells, which raises the
 * cells and pushes liquid aside. Wall memory lives in Memos, is loaded lazily from the pool's ZDO
 * string and is written back only by the owning peer. The static buffers are shared by every pool,
 * so each pass overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using DrainTarPit.Drain;
using DrainTarPit.Building;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    /// <summary>
    /// Every pass reads and writes the private grid of a LiquidVolume through TarPits, and most
    /// edits happen inside a TarPits.Hold scope.
    /// </summary>
    internal static class TarPitWalls
    {
        // How far above the pool walls are searched for: a search radius, not a setting.
        private const float WallReach = 6f;
        /// <summary>
        /// Shared by all pools, so the too-many-colliders warning appears at most once every 60
        /// seconds in total.
        /// </summary>
        private static float _nextWallWarn;

        /// <summary>
        /// Reflection handle to the volume's own ray hits; when the field is not found it is null
        /// and FixMissedHeights does nothing.
        /// </summary>
        private static readonly FieldInfo FHits = AccessTools.Field(typeof(LiquidVolume), "m_raycastHitsArray");

        // Persisted wall state, one ZDO string.
        private const string ZWalls = @"DTP_walls";
        /// <summary>
        /// For this long after a memo is created, each pass also keeps the restored cells, so a
        /// pass that sees fewer colliders does not drop them at once.
        /// </summary>
        private const float WallGraceSeconds = 30f;

        /// <summary>
        /// One per LiquidVolume object in Memos; cell keys are vertex indices cz * stride + cx, so
        /// they only hold for one grid width.
        /// </summary>
        internal sealed class WallMemo
        {
            // Until then, restored cells are merged in as the larger of the two.
            public float GraceUntil;
            // Cell -> height of the wall top over that cell, in pit space.
            public Dictionary<int, float> Cells = new Dictionary<int, float>();
            // The cell count last logged.
            public int Logged = -1;
            // Cells the last pass moved liquid at. Recomputed every pass.
            public HashSet<int> LastMoved = new HashSet<int>();
        }

        /// <summary>
        /// Grid geometry passed from ApplyWalls to FindWalls: W cells per side, Stride = W + 1
        /// vertices per row, N = Stride squared, and X0/Z0 the world corner of vertex 0.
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

        // Memory of every wall per pit.
        internal static readonly Dictionary<LiquidVolume, WallMemo> Memos =
            new Dictionary<LiquidVolume, WallMemo>();

        // How many memorised wall cells there are right now.
        internal static int WallCellCount(LiquidVolume v)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("TarPitWalls.WallCellCount(v={0})", v));
            }
            WallMemo memo;
            // Never creates or loads a memo, so a pool that no pass has touched yet reports 0 even
            // when its ZDO holds walls.
            int count = Memos.TryGetValue(v, out memo) ? memo.Cells.Count : 0;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("TarPitWalls.WallCellCount: returns {0} (line 28)", count));
            }
            return count;
        }

        // Cells where the volume's own ray found nothing are re-read from the ground height,
        // clamped to the grid's depth.
        internal static void FixMissedHeights(LiquidVolume v)
        {
            if (!TarPits.IsLiquid(v) || ZoneSystem.instance == null || FHits == null
                || TarPits.FMaxDepth == null || !TarPits.IsPumpPool(v))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("TarPitWalls.FixMissedHeights:43", 2d,
                        string.Format("TarPitWalls.FixMissedHeights: returns (line 43) - inputs (v={0})", v));
                }
                return;
            }
            // A hit whose distance is not above zero is taken as a ray that found nothing.
            var hits = FHits.GetValue(v) as RaycastHit[];
            var heights = TarPits.Heights(v);
            var depths = TarPits.Depths(v);
            // The grid holds vertices, not cells: width 10 gives stride 11 and n = 121 entries.
            int w = v.m_width, stride = w + 1, n = stride * stride;
            if (hits == null || heights == null || depths == null
                || hits.Length < n || heights.Count < n || depths.Count < n)
            {
                ModLog.Verbose("Pit " + v.name + ": missed heights not checked, grid data not ready (hits "
                    + (hits == null ? "none" : hits.Length.ToString()) + ", heights "
                    + (heights == null ? "none" : heights.Count.ToString()) + ", need " + n + ")");
                return;
            }
            float maxDepth = (float)TarPits.FMaxDepth.GetValue(v);
            Vector3 origin = v.transform.position;
            // The grid is centred on the transform, so the corner lies half a side away; width 10
            // at scale 0.5 puts it 2.5 m below origin x and z.
            float x0 = origin.x + w * v.m_scale * (-0.5f), z0 = origin.z + w * v.m_scale * (-0.5f);
            // Collected first, applied after: the ground height below takes physics rays of its own.
            Missed.Clear();
            for (int cz = 0; cz <= w; cz++)
            {
                for (int cx = 0; cx <= w; cx++)
                {
                    int c = cz * stride + cx;
                    if (hits[c].distance > 0f)
                    {
                        continue;
                    }
                    var pos = new Vector3(x0 + cx * v.m_scale, 0f, z0 + cz * v.m_scale);
                    // Height is relative to the pool origin and clamped to ±maxDepth; a value
                    // clamped to -maxDepth is counted as atFloor in the log.
                    float gh = ZoneSystem.instance.GetGroundHeight(pos) - origin.y;
                    Missed.Add(new KeyValuePair<int, float>(c,
                        Mathf.Clamp(gh, -maxDepth, maxDepth)));
                }
            }
            int set = 0, atFloor = 0;
            if (Missed.Count > 0)
                // One write for all cells.
                using (TarPits.Hold(v))
                {
                    foreach (var m in Missed)
                    {
                        // Changes of 1 cm or less are skipped, so a grid that already matches is
                        // neither marked dirty nor saved.
                        if (Mathf.Abs(m.Value - heights[m.Key]) <= 0.01f)
                        {
                            continue;
                        }
                        heights[m.Key] = m.Value;
                        set++;
                        if (m.Value <= -maxDepth + 0.001f)
                        {
                            atFloor++;
                        }
                    }
                    if (set > 0)
                    {
                        TarPits.FDirty.SetValue(v, true);
                        TarPits.FNeedsSaving.SetValue(v, true);
                    }
                }
            if (set > 0)
            {
                ModLog.Verbose("Pit " + v.name + ": " + set + " of " + Missed.Count
                    + " missed-ray ground heights corrected" + (atFloor > 0
                    ? " (" + atFloor + " below the grid's reach, set to the floor -" + maxDepth.ToString("0.0") + " m)" : ""));
            }
        }

        /// <summary>
        /// Reused by every call and cleared at the start of FixMissedHeights.
        /// </summary>
        private static readonly List<KeyValuePair<int, float>> Missed = new List<KeyValuePair<int, float>>();

        // Memory that belongs to the pit itself, rebuilt from its ZDO when there is a new object.
        private static WallMemo MemoOf(LiquidVolume v)
        {
            WallMemo memo;
            // The key is the volume object, so a new object for the same pool misses here and
            // reloads from its ZDO.
            if (Memos.TryGetValue(v, out memo))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WallMemo.MemoOf:116", 2d,
                        string.Format("WallMemo.MemoOf: returns {0} (line 116)", memo));
                }
                return memo;
            }
            // The memo is stored before the read, so a failed or empty read still leaves a memo,
            // and later calls do not read the ZDO again.
            memo = new WallMemo { GraceUntil = Time.time + WallGraceSeconds };
            Memos[v] = memo;
            try
            {
                var nview = TarPits.Nview(v);
                var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                // The expected layout is the one UpdateMemo writes: width, count, then count pairs
                // of cell index and height.
                string pack = zdo != null ? zdo.GetString(ZWalls, "") : "";
                if (!string.IsNullOrEmpty(pack))
                {
                    var zp = new ZPackage(pack);
                    int width = zp.ReadInt(), count = zp.ReadInt();
                    // On a width mismatch no cells are read, because the indices depend on the
                    // stride; the log line still runs and reports 0.
                    if (width == v.m_width)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            int cell = zp.ReadInt();
                            memo.Cells[cell] = zp.ReadSingle();
                        }
                    }
                    ModLog.Verbose("Pit " + v.name + ": " + memo.Cells.Count
                        + " remembered wall cells restored");
                }
            }
            catch (Exception ex)
            {
                // Clears whatever was read before the failure, so no partial set survives.
                memo.Cells.Clear();
                if (RuleLog.IsOn()) ModLog.Warn("Wall memory not readable: " + ex.Message);
            }
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("TarPitWalls.MemoOf: returns a memo with {0} cell(s)", memo.Cells.Count));
            }
            return memo;
        }

        // Keeps the current pass's cells and writes them to the pit's ZDO. From the owning peer only,
        // on a real change only.
        private static void UpdateMemo(LiquidVolume v, WallMemo memo, Dictionary<int, float> now)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("WallMemo.UpdateMemo", 2d,
                    string.Format("WallMemo.UpdateMemo(v={0}, memo={1}, now={2})", v, memo, now));
            }
            // Counts as unchanged when the counts match and every cell is within 1 cm: {5: 0.30}
            // against {5: 0.305} is the same, so nothing is written.
            bool same = memo.Cells.Count == now.Count;
            if (same)
            {
                foreach (var kv in now)
                {
                    float d;
                    if (!memo.Cells.TryGetValue(kv.Key, out d) || Mathf.Abs(d - kv.Value) > 0.01f)
                    {
                        same = false;
                        break;
                    }
                }
            }
            // The memo is replaced even when nothing changed; it now holds the caller's dictionary
            // itself, and the previous one lives on only through the caller's own reference.
            memo.Cells = now;
            if (same)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WallMemo.UpdateMemo:148", 2d,
                        string.Format("WallMemo.UpdateMemo: returns (line 148) - inputs (v={0}, memo={1}, now={2})", v, memo, now));
                }
                return;
            }
            var nview = TarPits.Nview(v);
            // memo.Cells was already replaced above, so a peer that is not the owner does not
            // write this change on a later pass unless the cells change again.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || nview.GetZDO() == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WallMemo.UpdateMemo:150", 2d,
                        string.Format("WallMemo.UpdateMemo: returns (line 150) - inputs (v={0}, memo={1}, now={2})", v, memo, now));
                }
                return;
            }
            var zp = new ZPackage();
            zp.Write(v.m_width);
            zp.Write(now.Count);
            foreach (var kv in now)
            {
                zp.Write(kv.Key);
                zp.Write(kv.Value);
            }
            // Stored as base64 so the packed bytes fit the ZDO string key that MemoOf reads.
            nview.GetZDO().Set(ZWalls, zp.GetBase64());
            TarPits.SyncRevision(v);
        }

        /// <summary>
        /// The overlap writes at most 4096 colliders, and each sphere cast keeps at most 64 hits;
        /// anything beyond that is not seen.
        /// </summary>
        private static readonly Collider[] WallCols = new Collider[4096];
        private static readonly RaycastHit[] WallHits = new RaycastHit[64];
        /// <summary>
        /// Classification cache, cleared at the start of every FindWalls pass.
        /// </summary>
        private static readonly Dictionary<Collider, bool> WallOk = new Dictionary<Collider, bool>();
        /// <summary>
        /// Grown to the largest n seen so far and never shrunk; it is cleared before each use.
        /// </summary>
        private static bool[] _wallCand = new bool[0];
        // Resolved by layer name, once.
        private static int _wallMask = -1;

        /// <summary>
        /// Counts as a wall any solid collider that has no DtpPiece, Character, ItemDrop or
        /// LiquidVolume above it in the hierarchy.
        /// </summary>
        private static bool IsWallCollider(Collider c)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("WallMemo.IsWallCollider", 2d,
                    string.Format("WallMemo.IsWallCollider(c={0})", c));
            }
            bool ok;
            if (WallOk.TryGetValue(c, out ok))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WallMemo.IsWallCollider:162", 2d,
                        string.Format("WallMemo.IsWallCollider: returns {0} (line 162)", ok));
                }
                return ok;
            }
            ok = !c.isTrigger
                && c.GetComponentInParent<DtpPiece>() == null
                && c.GetComponentInParent<Character>() == null
                && c.GetComponentInParent<ItemDrop>() == null
                && c.GetComponentInParent<LiquidVolume>() == null;
            WallOk[c] = ok;
            if (RuleLog.IsOn())
            {
                ModLog.Every("WallMemo.IsWallCollider:166", 2d,
                    string.Format("WallMemo.IsWallCollider: returns {0} (line 166)", ok));
            }
            return ok;
        }

        // Sorts hits bottom-up.
        private sealed class HitHeight : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b)
            {
                // Ascending by hit height, so FindWalls can climb stacked pieces from the bottom.
                return a.point.y.CompareTo(b.point.y);
            }
        }
        private static readonly HitHeight ByHeight = new HitHeight();

        internal static void ApplyWalls(LiquidVolume v)
        {
            if (!ModSettings.PoolWalls.Value || !TarPits.IsLiquid(v) || !TarPits.IsPumpPool(v)
                || TarPits.FMaxDepth == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WallMemo.ApplyWalls:171", 2d,
                        string.Format("WallMemo.ApplyWalls: returns (line 171) - inputs (v={0})", v));
                }
                return;
            }
            var h = TarPits.Heights(v);
            var d = TarPits.Depths(v);
            int w = v.m_width, stride = w + 1, n = stride * stride;
            if (h == null || d == null || h.Count < n || d.Count < n)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WallMemo.ApplyWalls:174", 2d,
                        string.Format("WallMemo.ApplyWalls: returns (line 174) - inputs (v={0})", v));
                }
                return;
            }
            // Resolved on the first call only; a mask of 0 would not be resolved again.
            if (_wallMask == -1)
            {
                _wallMask = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            }
            float maxDepth = (float)TarPits.FMaxDepth.GetValue(v);
            float scale = v.m_scale;
            var origin = v.transform.position;
            float x0 = origin.x + w * scale * (-0.5f), z0 = origin.z + w * scale * (-0.5f);
            float side = w * scale;
            // A box over the whole grid, from its floor up to WallReach above the pool.
            var wallCenter = new Vector3(origin.x,
                origin.y + (WallReach - maxDepth) * 0.5f, origin.z);
            var wallHalf = new Vector3(side * 0.5f, (WallReach + maxDepth) * 0.5f, side * 0.5f);
            int cnt = Physics.OverlapBoxNonAlloc(wallCenter, wallHalf, WallCols,
                Quaternion.identity, _wallMask, QueryTriggerInteraction.Ignore);
            var live = new Dictionary<int, float>();
            // A count equal to the buffer length means the buffer filled, so colliders may have
            // been left out.
            if (cnt >= WallCols.Length && Time.time >= _nextWallWarn)
            {
                _nextWallWarn = Time.time + 60f;
                ModLog.Warn("Pit " + v.name + ": more than " + WallCols.Length
                    + " colliders around the pool - some walls may not be seen");
            }
            if (cnt > 0)
            {
                FindWalls(h, new WallGrid { W = w, Stride = stride, N = n,
                    Origin = origin, Scale = scale, MaxDepth = maxDepth, X0 = x0, Z0 = z0 }, cnt, live);
            }
            // Runs even when the scan found nothing, so the grace merge and the stored memory
            // still update, and stored walls can be emptied once grace has ended.
            ApplyWallHeights(v, h, d, w, stride, n, live);
        }

        // Per cell: the highest wall top within reach, from the wall colliders the overlap found.
        // Only cells inside a wall collider's footprint are cast.
        private static void FindWalls(List<float> h, WallGrid grid, int cnt, Dictionary<int, float> live)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("WallGrid.FindWalls", 2d,
                    string.Format("WallGrid.FindWalls(h={0}, grid={1}, cnt={2}, live={3})", h, grid, cnt, live));
            }
            int w = grid.W, stride = grid.Stride, n = grid.N;
            var origin = grid.Origin;
            float scale = grid.Scale, maxDepth = grid.MaxDepth, x0 = grid.X0, z0 = grid.Z0;
            WallOk.Clear();
            if (_wallCand.Length < n)
            {
                _wallCand = new bool[n];
            }
            else
            {
                Array.Clear(_wallCand, 0, _wallCand.Length);
            }
            bool any = false;
            for (int i = 0; i < cnt; i++)
            {
                var col = WallCols[i];
                if (col == null || !IsWallCollider(col))
                {
                    continue;
                }
                var b = col.bounds;
                // The collider bounds become a vertex range padded by one on each side and clamped
                // to 0..w; with scale 1, x0 0 and bounds x from 2.3 to 3.1, cx runs from 1 to 5.
                int cx0 = Mathf.Max(0, Mathf.FloorToInt((b.min.x - x0) / scale) - 1), cx1 =
                    Mathf.Min(w, Mathf.CeilToInt((b.max.x - x0) / scale) + 1);
                int cz0 = Mathf.Max(0, Mathf.FloorToInt((b.min.z - z0) / scale) - 1), cz1 =
                    Mathf.Min(w, Mathf.CeilToInt((b.max.z - z0) / scale) + 1);
                for (int cz = cz0; cz <= cz1; cz++)
                {
                    for (int cx = cx0; cx <= cx1; cx++)
                    {
                        _wallCand[cz * stride + cx] = true;
                        any = true;
                    }
                }
            }
            if (!any)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WallGrid.FindWalls:220", 2d,
                        string.Format("WallGrid.FindWalls: returns (line 220) - inputs (h={0}, grid={1}, cnt={2}, live={3})", h, grid, cnt, live));
                }
                return;
            }
            // At most 0.2 m, and smaller on fine grids: scale 0.25 gives 0.15.
            float radius = Mathf.Min(0.2f, scale * 0.6f);
            // Casts start WallReach above the origin and travel WallReach + maxDepth, down to the
            // grid's floor.
            float topY = origin.y + WallReach;
            for (int c = 0; c < n; c++)
            {
                if (!_wallCand[c])
                {
                    continue;
                }
                // c % stride is cx and c / stride is cz, the inverse of the index used elsewhere.
                var pos = new Vector3(x0 + (c % stride) * scale, topY, z0 + (c / stride) * scale);
                int hitCount = Physics.SphereCastNonAlloc(pos, radius, Vector3.down, WallHits,
                    WallReach + maxDepth, _wallMask, QueryTriggerInteraction.Ignore);
                if (hitCount <= 0)
                {
                    continue;
                }
                Array.Sort(WallHits, 0, hitCount, ByHeight);
                // The climb starts at the grid's current height at the cell. With h[c] = -1, a hit
                // at +0.5 on a piece starting at -0.8 lifts the surface to +0.5; a piece starting
                // at +1.0 then still continues it, but one starting at +1.2 does not.
                float surface = origin.y + h[c];
                float wallTop = float.NegativeInfinity;
                for (int i = 0; i < hitCount; i++)
                {
                    var col = WallHits[i].collider;
                    if (col == null || !IsWallCollider(col))
                    {
                        continue;
                    }
                    // A piece starting more than 0.6 m above the current top does not continue it.
                    if (col.bounds.min.y > surface + 0.6f)
                    {
                        continue;
                    }
                    float wy = WallHits[i].point.y;
                    if (wy > surface)
                    {
                        surface = wy;
                        wallTop = wy;
                    }
                }
                // Still negative infinity when no wall hit rose above the cell's own height.
                if (float.IsNegativeInfinity(wallTop))
                {
                    continue;
                }
                // Back in pit space, clamped to the same ±maxDepth range as the grid.
                float raisedTo = Mathf.Clamp(wallTop - origin.y, -maxDepth, maxDepth);
                // 2 cm of overhang is not a wall.
                if (raisedTo <= h[c] + HeightField.WallMinRise)
                {
                    continue;
                }
                live[c] = raisedTo;
            }
        }

        // Raises the given cells as walls.
        internal static void ApplyWallCells(LiquidVolume v, Dictionary<int, float> live)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("WallGrid.ApplyWallCells", 2d,
                    string.Format("WallGrid.ApplyWallCells(v={0}, live={1})", v, live));
            }
            var h = TarPits.Heights(v);
            var d = TarPits.Depths(v);
            int w = v.m_width, stride = w + 1, n = stride * stride;
            if (h == null || d == null || h.Count < n || d.Count < n)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("WallGrid.ApplyWallCells:255", 2d,
                        string.Format("WallGrid.ApplyWallCells: returns (line 255) - inputs (v={0}, live={1})", v, live));
                }
                return;
            }
            // The caller's map is kept as it is.
            ApplyWallHeights(v, h, d, w, stride, n, new Dictionary<int, float>(live));
        }

        private static void ApplyWallHeights(LiquidVolume v, List<float> h, List<float> d,
            int w, int stride, int n, Dictionary<int, float> live)
        {
            var memo = MemoOf(v);
            // Taken before UpdateMemo replaces memo.Cells, so RaiseCells gets the previous pass's
            // cells next to the current ones.
            var before = memo.Cells;
            var now = live;
            // During grace a remembered cell wins when it is missing or higher: memory {5: 0.4, 9:
            // 0.2} with live {5: 0.3} gives {5: 0.4, 9: 0.2}.
            if (Time.time < memo.GraceUntil)
            {
                foreach (var kv in memo.Cells)
                {
                    float d0;
                    if (!now.TryGetValue(kv.Key, out d0) || kv.Value > d0)
                    {
                        now[kv.Key] = kv.Value;
                    }
                }
            }
            UpdateMemo(v, memo, now);
            // Logged only when the number of raised cells changes, not on every pass.
            if (memo.Logged != now.Count)
            {
                memo.Logged = now.Count;
                ModLog.Verbose("Pit " + v.name + ": " + now.Count + " cells raised by built pieces");
            }
            // An empty set was already stored by UpdateMemo above; returning here leaves the grid
            // as it is.
            if (now.Count == 0)
            {
                // Nothing raised, so nothing moved.
                memo.LastMoved.Clear();
                return;
            }
            bool ledgerOn = TarPitLedger.Active(v);
            using (TarPits.Hold(v))
            {
                float volOfCell = v.m_scale * v.m_scale;
                // The pit's liquid is summed only when the ledger needs it.
                double volumeBefore = ledgerOn ? HeightWalls.Sum(d, n) : 0.0;
                // RaiseCells gets the current cells, the previous ones and the cells moved last
                // pass; its result drives everything below.
                var result = HeightField.RaiseCells(h, d, w, now, before, memo.LastMoved);
                // Copied into a new set so the memo does not share the result's collection.
                memo.LastMoved = new HashSet<int>(result.Moved);
                if (result.Raised > 0)
                {
                    // The edited grid has to be redrawn.
                    TarPits.FDirty.SetValue(v, true);
                }
                // Written when something is kept now or was kept before, so the reading falls back
                // to zero once nothing stands on pieces.
                if (result.KeptCells > 0 || TarPitStats.BudgetOf(v).WallKept > 0f)
                {
                    // The latest reading, not a sum.
                    TarPitStats.BudgetOf(v).WallKept = result.KeptDepth * volOfCell;
                }
                // When no liquid moved, the pit is not flagged for saving and no pass statistics
                // or ledger entry are recorded.
                if (result.DisplacedCells == 0)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("WallGrid.ApplyWallHeights:285", 2d,
                            string.Format("WallGrid.ApplyWallHeights: returns (line 285) - inputs (v={0}, h={1}, d={2}, w={3}, stride={4}, n={5}, live={6})",
                                v, h, d, w, stride, n, live));
                    }
                    return;
                }
                // Liquid moved: the pit needs saving.
                TarPits.FNeedsSaving.SetValue(v, true);
                // Depths are summed per cell, so multiplying by the cell area gives m3: at scale
                // 0.5 each cell covers 0.25 m2, and a depth sum of 2.0 becomes 0.5 m3.
                var bd = TarPitStats.BudgetOf(v);
                bd.WallPasses++;
                bd.WallPushed += result.Displaced * volOfCell;
                bd.WallLost += result.Unplaced * volOfCell;
                bd.WallRepeat += result.RepeatDepth * volOfCell;
                string passReport = "wall pass: " + result.DisplacedCells + " of " + result.Raised
                    + " raised cells displaced liquid, moved "
                    + (result.Displaced * volOfCell).ToString("0.000")
                    + " m3 to open cells (of it "
                    + (result.Far * volOfCell).ToString("0.000")
                    + " m3 from " + result.NoOpenNeighbour
                    + " cells with no open neighbour, moved outwards), no open cell anywhere (stayed) "
                    + (result.Unplaced * volOfCell).ToString("0.000")
                    + " m3, liquid left standing on submerged pieces "
                    + (result.KeptDepth * volOfCell).ToString("0.000")
                    + " m3 on " + result.KeptCells
                    + " cells, cells that also moved liquid at the last pass "
                    + result.RepeatCells + " (" + (result.RepeatDepth * volOfCell).ToString("0.000")
                    + " m3) (DESTROYED: 0, nothing is deleted)";
                ModLog.Verbose("Pit " + v.name + ": " + passReport);
                if (ledgerOn)
                {
                    // Summed again after the raise and reported with the earlier total as the
                    // before and after volumes of the "wall" step.
                    double volumeAfter = HeightWalls.Sum(d, n);
                    TarPitLedger.Checkpoint(v, "wall",
                        (float)(volumeBefore * volOfCell), (float)(volumeAfter * volOfCell), passReport);
                }
            }
        }
    }
}
