/*
 * Corrects and raises the height grid of pump pools. FixMissedHeights gives every grid point whose
 * ray missed the ground height at that point, clamped to the pool's depth range. ApplyWalls
 * collects colliders in a box around the pool, and FindWalls marks grid points near wall-like
 * colliders and sphere-casts down them to find raised tops. ApplyWallHeights merges those with
 * remembered cells during a grace period, saves them through UpdateMemo and has
 * HeightField.RaiseCells move liquid off raised cells. Static buffers and caches are reused by
 * every call, and per-pool state lives in Memos keyed by the volume.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using HarmonyLib;
using UnityEngine;
using WaterAndTarPools.Logging;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace WaterAndTarPools.Drain
{
    internal static class TarPitWalls
    {
        private const float WallReach = 6f;

        // Grid cells whose rays missed carry no valid height; take the ground height at
        // their centres instead, clamped to the pool's depth range. Pump pools only.
        internal static void FixMissedHeights(LiquidVolume v)
        {
            // Runs only when the reflected fields resolved, the zone system exists and the volume
            // is a pump pool; otherwise nothing is read or written.
            if (!TarPits.IsLiquid(v) || ZoneSystem.instance == null || FHits == null
                || TarPits.FMaxDepth == null || !TarPits.IsPumpPool(v)) return;
            RaycastHit[] hits = FHits.GetValue(v) as RaycastHit[];
            List<float> heights = TarPits.Heights(v);
            List<float> depths = TarPits.Depths(v);
            int sidePoints = v.m_width;
            // The grid has one more point than m_width per side, e.g. m_width 10 gives stride 11
            // and n = 121 points, indexed row by row.
            int stride = sidePoints + 1;
            int n = stride * stride;
            if (hits == null || heights == null || depths == null
                || hits.Length < n || heights.Count < n || depths.Count < n)
            {
                ModLog.Verbose("Pit " + v.name + ": missed heights not checked, grid data not ready (hits "
                               + (hits == null ? "none" : hits.Length.ToString()) + ", heights "
                               + (heights == null ? "none" : heights.Count.ToString()) + ", need " + n + ")");
                return;
            }
            float maxDepth = (float) TarPits.FMaxDepth.GetValue(v);
            Vector3 pos = v.transform.position;
            // Offset of the first grid point from the pool centre, used for both x and z; with
            // m_width 10 and scale 0.5 it is -2.5, so points run from -2.5 to +2.5.
            float x0 = sidePoints * v.m_scale * -0.5f;
            // Corrections are collected first and written afterwards in one pass inside the hold
            // scope.
            Missed.Clear();
            for (int y = 0; y <= sidePoints; y++)
            {
                for (int x = 0; x <= sidePoints; x++)
                {
                    int idx = y * stride + x;
                    // A hit distance of zero or less counts as a missed ray; cells with a real hit
                    // keep their height.
                    if (hits[idx].distance > 0f) continue;
                    float ground = ZoneSystem.instance.GetGroundHeight(
                        new Vector3(pos.x + x0 + x * v.m_scale, 0f, pos.z + x0 + y * v.m_scale)) - pos.y;
                    // Clamped to the depth range, e.g. ground 8 m below the origin with maxDepth 5
                    // is stored as -5.
                    Missed.Add(new KeyValuePair<int, float>(idx, Mathf.Clamp(ground, -maxDepth, maxDepth)));
                }
            }
            int fixedCells = 0, atFloor = 0;
            if (Missed.Count > 0)
            {
                using (TarPits.Hold(v))
                {
                    foreach (KeyValuePair<int, float> miss in Missed)
                    {
                        // Cells already within 1 cm of the ground value are skipped, so running
                        // this again after a correction changes and logs nothing.
                        if (Mathf.Abs(miss.Value - heights[miss.Key]) <= 0.01f) continue;
                        heights[miss.Key] = miss.Value;
                        fixedCells++;
                        // Counts cells clamped to the floor; the 1 mm tolerance absorbs float
                        // error from the clamp.
                        if (miss.Value <= -maxDepth + 0.001f) atFloor++;
                    }
                    // The dirty and needs-saving flags are set only when at least one height
                    // actually changed.
                    if (fixedCells > 0)
                    {
                        TarPits.FDirty.SetValue(v, true);
                        TarPits.FNeedsSaving.SetValue(v, true);
                    }
                }
            }
            if (fixedCells > 0)
                ModLog.Verbose("Pit " + v.name + ": " + fixedCells + " of " + Missed.Count
                    + " missed-ray ground heights corrected" + (atFloor > 0
                        ? " (" + atFloor + " below the grid's reach, set to the floor -" + maxDepth.ToString("0.0") + " m)"
                        : ""));
        }

        private static readonly FieldInfo FHits = AccessTools.Field(typeof(LiquidVolume), "m_raycastHitsArray");
        private static readonly List<KeyValuePair<int, float>> Missed = new List<KeyValuePair<int, float>>();

        // --- built walls raise their cells --------------------------------------------------
        // Built pieces inside a pump pool raise the cells under them to their tops; the
        // liquid on those cells is moved to open cells.
        internal static readonly Dictionary<LiquidVolume, WallMemo> Memos
            = new Dictionary<LiquidVolume, WallMemo>();

        /// <summary>
        /// Per-pool wall state: when the grace period ends, the current wall cells (grid index to
        /// raised height relative to the origin), the last logged count and the cells that moved
        /// liquid at the previous pass.
        /// </summary>
        internal sealed class WallMemo
        {
            public float GraceUntil;
            public Dictionary<int, float> Cells = new Dictionary<int, float>();
            /// <summary>
            /// Starts at -1 so the first pass always logs, even a count of zero.
            /// </summary>
            public int Logged = -1;
            public HashSet<int> LastMoved = new HashSet<int>();  // cells that moved water at the last pass
        }

        // Current cell count only.
        internal static int WallCellCount(LiquidVolume v)
        {
            WallMemo memo;
            return Memos.TryGetValue(v, out memo) ? memo.Cells.Count : 0;
        }

        // The wall cells are saved base-64 in the pit's ZDO; only the owner writes them.
        private const string ZWalls = "DTP_walls";

        private const float WallGraceSeconds = 30f;

        // Loads the remembered wall cells from the pit's saved data on first use.
        private static WallMemo MemoOf(LiquidVolume v)
        {
            WallMemo memo;
            if (Memos.TryGetValue(v, out memo)) return memo;
            // The grace period starts at the first use of the pool in this session, not at load
            // time of the world.
            memo = new WallMemo { GraceUntil = Time.time + WallGraceSeconds };
            Memos[v] = memo;
            try
            {
                ZNetView nview = TarPits.Nview(v);
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                // Saved layout is width, count, then count pairs of cell index and height.
                string encoded = zdo != null ? zdo.GetString(ZWalls) : "";
                if (!string.IsNullOrEmpty(encoded))
                {
                    ZPackage p = new ZPackage(encoded);
                    int width = p.ReadInt();
                    int count = p.ReadInt();
                    // Cell indices depend on the stride, so data saved for a different width is
                    // dropped rather than mapped onto wrong cells.
                    if (width == v.m_width)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            int cell = p.ReadInt();
                            float bottom = p.ReadSingle();
                            memo.Cells[cell] = bottom;
                        }
                    }
                    ModLog.Verbose("Pit " + v.name + ": " + memo.Cells.Count + " remembered wall cells restored");
                }
            }
            catch (System.Exception e)
            {
                // A package that fails halfway could leave some cells read; clearing discards the
                // partial set.
                memo.Cells.Clear();
                ModLog.VerboseWarn("Wall memory not readable: " + e.Message);
            }
            return memo;
        }

        // Stores the found cells; writes them to the ZDO only when they changed.
        private static void UpdateMemo(LiquidVolume v, WallMemo memo, Dictionary<int, float> now)
        {
            // Sets are equal when they have the same keys and every height is within 1 cm; order
            // does not matter.
            bool same = memo.Cells.Count == now.Count;
            if (same)
                foreach (KeyValuePair<int, float> cell in now)
                {
                    float was;
                    if (!memo.Cells.TryGetValue(cell.Key, out was) || Mathf.Abs(was - cell.Value) > 0.01f)
                    {
                        same = false;
                        break;
                    }
                }
            // The memo takes the caller's dictionary itself, so the caller must not change it
            // later.
            memo.Cells = now;
            if (same) return;
            ZNetView nview = TarPits.Nview(v);
            // Non-owners keep the cells in memory only; the saved string is written by the owner
            // alone.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || nview.GetZDO() == null) return;
            ZPackage p = new ZPackage();
            p.Write(v.m_width);
            p.Write(now.Count);
            foreach (KeyValuePair<int, float> cell in now)
            {
                p.Write(cell.Key);
                p.Write(cell.Value);
            }
            nview.GetZDO().Set(ZWalls, p.GetBase64());
            TarPits.SyncRevision(v);
        }

        /// <summary>
        /// OverlapBoxNonAlloc fills at most this many colliders, so a result equal to the length
        /// means some may have been left out.
        /// </summary>
        private static readonly Collider[] WallCols = new Collider[4096];
        /// <summary>
        /// Each sphere cast keeps at most 64 hits; further hits along the ray are not seen.
        /// </summary>
        private static readonly RaycastHit[] WallHits = new RaycastHit[64];
        private static int _wallMask = -1;
        /// <summary>
        /// Caches the wall test per collider; FindWalls clears it at the start of each pass.
        /// </summary>
        private static readonly Dictionary<Collider, bool> WallOk = new Dictionary<Collider, bool>();
        private sealed class HitHeight : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b)
            {
                return a.point.y.CompareTo(b.point.y);
            }
        }
        private static readonly HitHeight ByHeight = new HitHeight();
        /// <summary>
        /// Triggers, the mod's own pieces, characters, item drops and liquid volumes never count as
        /// walls.
        /// </summary>
        private static bool IsWallCollider(Collider c)
        {
            bool ok;
            if (WallOk.TryGetValue(c, out ok)) return ok;
            ok = !c.isTrigger
                 && c.GetComponentInParent<DtpPiece>() == null
                 && c.GetComponentInParent<Character>() == null
                 && c.GetComponentInParent<ItemDrop>() == null
                 && c.GetComponentInParent<LiquidVolume>() == null;
            WallOk[c] = ok;
            return ok;
        }
        private static bool[] _wallCand = new bool[0];

        internal static void ApplyWalls(LiquidVolume v)
        {
            if (!PoolSettings.PoolWalls.Value || !TarPits.IsLiquid(v) || !TarPits.IsPumpPool(v) || TarPits.FMaxDepth == null) return;
            List<float> heights = TarPits.Heights(v);
            List<float> depths = TarPits.Depths(v);
            int sidePoints = v.m_width;
            int stride = sidePoints + 1;
            int n = stride * stride;
            if (heights == null || depths == null || heights.Count < n || depths.Count < n) return;
            // The layer mask is built once, on the first call; -1 marks it as not yet built.
            if (_wallMask == -1)
                _wallMask = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            float maxDepth = (float) TarPits.FMaxDepth.GetValue(v);
            float scale = v.m_scale;
            Vector3 pos = v.transform.position;
            // Unlike FixMissedHeights, these are world coordinates of the first grid point.
            float x0 = pos.x + sidePoints * scale * -0.5f;
            float z0 = pos.z + sidePoints * scale * -0.5f;
            float extent = sidePoints * scale;
            // The box reaches from maxDepth below the origin to 6 m above it, e.g. maxDepth 4
            // gives centre +1 and half-height 5, spanning -4 to +6, over the grid's full width.
            Vector3 boxCenter = new Vector3(pos.x, pos.y + (6f - maxDepth) * 0.5f, pos.z);
            Vector3 boxHalf = new Vector3(extent * 0.5f, (6f + maxDepth) * 0.5f, extent * 0.5f);
            int cnt = Physics.OverlapBoxNonAlloc(boxCenter, boxHalf, WallCols, Quaternion.identity, _wallMask,
                QueryTriggerInteraction.Ignore);
            var live = new Dictionary<int, float>();
            if (cnt >= WallCols.Length && Time.time >= _nextWallWarn)
            {
                _nextWallWarn = Time.time + 60f;
                ModLog.Warn("Pit " + v.name + ": more than " + WallCols.Length
                            + " colliders around the pool - some walls may not be seen");
            }
            if (cnt > 0)
                FindWalls(heights, sidePoints, stride, n, cnt, pos, scale, maxDepth, x0, z0, live);
            // Runs even with no colliders, so remembered cells are still kept during the grace
            // period and an empty result clears the saved set.
            ApplyWallHeights(v, heights, depths, sidePoints, stride, n, live);
        }

        private static float _nextWallWarn;

        // Sphere-casts down every cell near a wall collider, from 6 m above the pool to its floor.
        private static void FindWalls(List<float> h, int w, int stride, int n, int cnt,
            Vector3 o, float sc, float maxDepth, float x0, float z0, Dictionary<int, float> live)
        {
            WallOk.Clear();
            if (_wallCand.Length < n) _wallCand = new bool[n];
            else System.Array.Clear(_wallCand, 0, _wallCand.Length);
            bool any = false;
            for (int k = 0; k < cnt; k++)
            {
                Collider col = WallCols[k];
                if (col == null || !IsWallCollider(col)) continue;
                Bounds b = col.bounds;
                // Collider bounds are turned into grid indices padded by one point on each side
                // and clamped to 0..w; with scale 1 and bounds 2.3 to 3.7 from the grid start,
                // points 1 to 5 become candidates.
                int ix0 = Mathf.Max(0, Mathf.FloorToInt((b.min.x - x0) / sc) - 1);
                int ix1 = Mathf.Min(w, Mathf.CeilToInt((b.max.x - x0) / sc) + 1);
                int iz0 = Mathf.Max(0, Mathf.FloorToInt((b.min.z - z0) / sc) - 1);
                int iz1 = Mathf.Min(w, Mathf.CeilToInt((b.max.z - z0) / sc) + 1);
                for (int iz = iz0; iz <= iz1; iz++)
                    for (int ix = ix0; ix <= ix1; ix++)
                    {
                        _wallCand[iz * stride + ix] = true;
                        any = true;
                    }
            }
            if (!any) return;
            // Radius is 0.2 m at most and smaller on fine grids, e.g. scale 0.25 gives 0.15 m.
            float radius = Mathf.Min(0.2f, sc * 0.6f);
            // Casts start 6 m above the origin and run 6 + maxDepth, ending at the pool floor.
            float top = o.y + 6f;
            for (int idx = 0; idx < n; idx++)
            {
                if (!_wallCand[idx]) continue;
                Vector3 cell = new Vector3(x0 + (idx % stride) * sc, top, z0 + (idx / stride) * sc);
                int hitCount = Physics.SphereCastNonAlloc(cell, radius, Vector3.down, WallHits, 6f + maxDepth,
                    _wallMask, QueryTriggerInteraction.Ignore);
                if (hitCount <= 0) continue;
                // Sorted lowest first so cellTop climbs step by step; a stacked piece counts when
                // its bottom lies within 60 cm of the top reached so far.
                System.Array.Sort(WallHits, 0, hitCount, ByHeight);
                // The climb starts at the cell's current surface, so only tops above it can raise
                // the cell.
                float cellTop = o.y + h[idx];
                float raiseTo = float.NegativeInfinity;
                for (int i = 0; i < hitCount; i++)
                {
                    Collider hitCol = WallHits[i].collider;
                    if (hitCol == null || !IsWallCollider(hitCol)) continue;
                    // A collider that starts more than 60 cm above the cell reaches over the
                    // pool (a bridge, a raised platform) and is not a wall.
                    if (hitCol.bounds.min.y > cellTop + 0.6f) continue;
                    float p = WallHits[i].point.y;
                    if (p > cellTop) { cellTop = p; raiseTo = p; }
                }
                if (float.IsNegativeInfinity(raiseTo)) continue;   // nothing solid the pool's surface could sit on
                float target = Mathf.Clamp(raiseTo - o.y, -maxDepth, maxDepth);
                // A cell counts as a wall only when the target exceeds its current height by more
                // than 2 cm.
                if (target <= h[idx] + 0.02f) continue;
                live[idx] = target;
            }
        }

        // Applies a given set of wall cells.
        internal static void ApplyWallCells(LiquidVolume v, Dictionary<int, float> live)
        {
            List<float> heights = TarPits.Heights(v);
            List<float> depths = TarPits.Depths(v);
            int sidePoints = v.m_width;
            int stride = sidePoints + 1;
            int n = stride * stride;
            if (heights == null || depths == null || heights.Count < n || depths.Count < n) return;
            // A copy is passed because ApplyWallHeights adds remembered cells to the dictionary
            // and the memo keeps it.
            ApplyWallHeights(v, heights, depths, sidePoints, stride, n, new Dictionary<int, float>(live));
        }

        // "wall": found walls raise their cells and the liquid on them is moved to open cells
        // (liquid is never deleted).
        private static void ApplyWallHeights(LiquidVolume v, List<float> h, List<float> d,
            int w, int stride, int n, Dictionary<int, float> live)
        {
            WallMemo memo = MemoOf(v);
            Dictionary<int, float> remembered = memo.Cells;
            // The same dictionary as live; the grace merge below writes into it.
            var now = live;
            // during the grace period remembered cells are kept, at the higher of both heights
            if (Time.time < memo.GraceUntil)
                foreach (KeyValuePair<int, float> cell in memo.Cells)
                {
                    float present;
                    if (!now.TryGetValue(cell.Key, out present) || cell.Value > present)
                        now[cell.Key] = cell.Value;
                }
            // After this call memo.Cells is the new set, while remembered still holds the previous
            // one for RaiseCells.
            UpdateMemo(v, memo, now);
            // Logs only when the number of raised cells changes, not on every pass.
            if (memo.Logged != now.Count)
            {
                memo.Logged = now.Count;
                ModLog.Verbose("Pit " + v.name + ": " + now.Count + " cells raised by built pieces");
            }
            // Nothing found and nothing remembered: the pool is untouched.
            if (now.Count == 0)
            {
                memo.LastMoved.Clear();
                return;
            }
            bool store = TarPitLedger.Active(v);
            using (TarPits.Hold(v))
            {
                float cellArea = v.m_scale * v.m_scale;
                // liquid total before the raise
                double before = store ? HeightField.Sum(d, n) : 0d;
                HeightField.RaiseResult r = HeightField.RaiseCells(h, d, w, now, remembered, memo.LastMoved);
                // Kept as a copy so the next pass can tell which cells moved liquid twice in a
                // row.
                memo.LastMoved = new HashSet<int>(r.Moved);
                if (r.Raised > 0)
                    TarPits.FDirty.SetValue(v, true);
                // The kept volume is written when cells keep liquid, or to overwrite an earlier
                // nonzero figure.
                if (r.KeptCells > 0 || TarPitStats.BudgetOf(v).WallKept > 0f)
                    TarPitStats.BudgetOf(v).WallKept = r.KeptDepth * cellArea;
                // Without displaced liquid the pool is not marked for saving and no budget or
                // ledger entry is made.
                if (r.DisplacedCells == 0) return;
                TarPits.FNeedsSaving.SetValue(v, true);
                TarPitStats.Budget bw = TarPitStats.BudgetOf(v);
                bw.WallPasses++;
                // Depth sums times cell area give volume, e.g. 0.5 depth with scale 0.5 is 0.125
                // m3.
                bw.WallPushed += r.Displaced * cellArea;
                bw.WallLost += r.Unplaced * cellArea;
                bw.WallRepeat += r.RepeatDepth * cellArea;
                string msg = "wall pass: " + r.DisplacedCells + " of " + r.Raised + " raised cells displaced liquid, "
                    + "moved " + (r.Displaced * cellArea).ToString("0.000") + " m3 to open cells (of it "
                    + (r.Far * cellArea).ToString("0.000") + " m3 from " + r.NoOpenNeighbour + " cells with no open neighbour, moved outwards), "
                    + "no open cell anywhere (stayed) " + (r.Unplaced * cellArea).ToString("0.000") + " m3, "
                    + "liquid left standing on submerged pieces " + (r.KeptDepth * cellArea).ToString("0.000") + " m3 on " + r.KeptCells + " cells, "
                    + "cells that also moved liquid at the last pass " + r.RepeatCells + " (" + (r.RepeatDepth * cellArea).ToString("0.000")
                    + " m3) (DESTROYED: 0, nothing is deleted)";
                ModLog.Verbose("Pit " + v.name + ": " + msg);
                if (store)
                {
                    // ledger checkpoint of the wall pass
                    double after = HeightField.Sum(d, n);
                    // The checkpoint records the liquid totals in m3 before and after the raise,
                    // together with the pass message.
                    TarPitLedger.Checkpoint(v, "wall", (float) (before * cellArea), (float) (after * cellArea), msg);
                }
            }
        }
    }
}
