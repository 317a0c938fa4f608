/*
 * Grid access and pool upkeep for the debug tools, the diagnostics and `dtp cleanpools`. Ready,
 * Lock, DepthList and HeightList hand out DrainTarPit's view of a pool's grid (the live lists, so
 * writers take Lock first) and MarkChanged flags a written grid as TarPitDeposit does. BudgetFor
 * is the pool's running budget, Revisions the pool's save and reload counters for PoolObserver,
 * MarkMeshDirty has every loaded pool of one liquid rebuild its mesh. RemoveSmallPumpPools and
 * RemoveJunkPools remove pump pools for real, as RunoffCleanup removes a spent runoff pool:
 * tracking released, then ZNetScene.Destroy, which takes the ZDO with it. Both return one line per
 * removed pool and a summary, and never touch a pool the pump did not make.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DrainTarPit.Drain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    // the pool grid as the debug tools see it, and the clean-up behind `dtp cleanpools`
    internal static class PoolDebug
    {
        /// <summary>
        /// A point deeper than this is wet; TarPitStats counts wet points the same way.
        /// </summary>
        internal const float Wet = 0.001f;

        /// <summary>
        /// ZDO key of the depths the game saves for a pool (a byte array).
        /// </summary>
        private const string ZLiquidData = "LiquidData";

        /// <summary>
        /// The ZDO data revision the volume last loaded or saved, kept by the game so it reloads
        /// only what another machine wrote; null when the field is not there, and Revisions then
        /// reports -1.
        /// </summary>
        private static readonly FieldInfo FSeenRevision = AccessTools.Field(typeof(LiquidVolume), "m_lastDataRevision");

        /// <summary>
        /// The game has the ground under every point and both lists cover the grid.
        /// </summary>
        internal static bool Ready(LiquidVolume v)
        {
            bool r = v != null && TarPits.HeightsReady(v);
            if (RuleLog.IsOn()) ModLog.Every("PoolDebug.Ready", 2.0, "PoolDebug.Ready(v=" + v + "): returns " + r);
            return r;
        }

        /// <summary>
        /// The pool's grid lock, the same one every grid writer takes (TarPits.Hold); dispose it
        /// to release.
        /// </summary>
        internal static IDisposable Lock(LiquidVolume v)
        {
            return TarPits.Hold(v);
        }

        // the live lists, (width+1)^2 long, row-major; null when unreadable
        internal static List<float> DepthList(LiquidVolume v) { return TarPits.Depths(v); }
        internal static List<float> HeightList(LiquidVolume v) { return TarPits.Heights(v); }

        /// <summary>
        /// After a write to the lists: the mesh is rebuilt and the owner saves the depths.
        /// </summary>
        internal static void MarkChanged(LiquidVolume v)
        {
            if (v == null) return;
            TarPits.FDirty.SetValue(v, true);
            TarPits.FNeedsSaving.SetValue(v, true);
        }

        internal static TarPitStats.Budget BudgetFor(LiquidVolume v) { return TarPitStats.BudgetOf(v); }

        /// <summary>
        /// own: the ZDO revision the volume itself last loaded or saved (it moves when the pool
        /// reloads its depths); zdo: the ZDO's data revision now; bytes and hash: the size and an
        /// FNV-1a hash of the saved depths. Whatever cannot be read is -1 (hash 0 with no data).
        /// </summary>
        internal static void Revisions(LiquidVolume v, out long own, out long zdo, out int bytes, out int hash)
        {
            own = -1;
            zdo = -1;
            bytes = -1;
            hash = 0;
            if (v == null) return;
            if (FSeenRevision != null)
            {
                object seen = FSeenRevision.GetValue(v);
                if (seen != null) own = Convert.ToInt64(seen, CultureInfo.InvariantCulture);
            }
            ZNetView nv = TarPits.Nview(v);
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z == null) return;
            zdo = z.DataRevision;
            byte[] data = z.GetByteArray(ZLiquidData);
            bytes = data != null ? data.Length : 0;
            if (data != null)
            {
                uint hv = 2166136261u;
                foreach (byte b in data) hv = (hv ^ b) * 16777619u;
                hash = unchecked((int)hv);
            }
            if (RuleLog.IsOn()) ModLog.Every("PoolDebug.Revisions", 2.0, "PoolDebug.Revisions(v=" + v + "): own " + own + ", zdo " + zdo + ", " + bytes + " B, hash " + hash);
        }

        /// <summary>
        /// Every loaded pool of the liquid (LiquidType.All: of any liquid) rebuilds its mesh on its
        /// next update, so a changed look setting shows at once; returns how many were marked.
        /// </summary>
        internal static int MarkMeshDirty(LiquidType type)
        {
            int count = 0;
            foreach (LiquidVolume v in TarPits.All)
            {
                if (v == null || (type != LiquidType.All && v.m_liquidType != type)) continue;
                TarPits.FDirty.SetValue(v, true);
                count++;
            }
            ModLog.Verbose("PoolDebug: " + count + " " + type + " pool mesh(es) marked for a rebuild");
            return count;
        }

        /// <summary>
        /// `dtp cleanpools small [max]`: removes every pump pool whose liquid spans less than
        /// maxSize metres. The size is the wet extent, the longer side of the box round its wet
        /// points, each point standing for one cell of m_scale (3 wet points in a row at 0.25 m are
        /// 0.75 m); an empty pool has size 0. Pools still loading or waiting for a deposit stay.
        /// </summary>
        internal static List<string> RemoveSmallPumpPools(float maxSize)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolDebug.RemoveSmallPumpPools(maxSize=" + maxSize + ")");
            var lines = new List<string>();
            if (ZNetScene.instance == null) { lines.Add("cleanpools: no world loaded"); return lines; }
            int pumps = 0, removed = 0, bigger = 0, waiting = 0, unreadable = 0;
            // A copy: destroying a pool may take it out of TarPits.All while the loop runs.
            foreach (LiquidVolume v in new List<LiquidVolume>(TarPits.All))
            {
                if (v == null || !TarPits.IsPumpPool(v)) continue;
                pumps++;
                if (Waiting(v)) { waiting++; continue; }
                Grid g = Measure(v);
                // A grid that cannot be measured has no size; plain `dtp cleanpools` takes it.
                if (g.Broken != null) { unreadable++; continue; }
                if (g.Size >= maxSize) { bigger++; continue; }
                lines.Add(Remove(v, "liquid spans " + F(g.Size) + " m (< " + F(maxSize) + " m), " + F(g.Volume) + " m3"));
                removed++;
            }
            lines.Add("cleanpools small: removed " + removed + " of " + pumps + " pump pools smaller than " + F(maxSize) + " m; kept "
                + bigger + " as big or bigger, " + waiting + " still loading or waiting for a deposit"
                + (unreadable > 0 ? ", " + unreadable + " with an unreadable grid (plain 'dtp cleanpools' removes those)" : ""));
            return lines;
        }

        /// <summary>
        /// `dtp cleanpools`: removes the pump pools that can never serve as a pool. Junk is a pump
        /// pool whose grid geometry is unusable (width outside 1..512 or a bad cell size: the test
        /// PoolTarget.Find and TarPoolDiagnostics apply before a pool may take a pour), whose depth
        /// or height list is shorter than its (width+1)^2 grid (TarPoolDiagnostics.GridIsValid),
        /// whose depths hold NaN or infinity, or which is empty: no wet point left, so nothing to
        /// see, stand in or draw from (the stale empty pools PoolTests' help points here). Vanilla
        /// pools are never junk: they belong to the world. A pool whose heights are not measured
        /// yet, or that has deposits waiting for them, is left: it is new, not broken.
        /// </summary>
        internal static List<string> RemoveJunkPools()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolDebug.RemoveJunkPools()");
            var lines = new List<string>();
            if (ZNetScene.instance == null) { lines.Add("cleanpools: no world loaded"); return lines; }
            int pumps = 0, removed = 0, waiting = 0;
            foreach (LiquidVolume v in new List<LiquidVolume>(TarPits.All))
            {
                if (v == null || !TarPits.IsPumpPool(v)) continue;
                pumps++;
                string why = null;
                // Geometry first: such a grid is junk whether or not its heights ever arrive.
                if (!TarPoolDiagnostics.HasUsableGridGeometry(v))
                    why = "unusable grid " + v.m_width + "x" + v.m_width + " of " + v.m_scale.ToString("0.000", CultureInfo.InvariantCulture) + " m cells";
                else
                {
                    Grid g = Measure(v);
                    // The volume sizes its lists when it wakes, so short lists are a broken grid,
                    // not a loading one.
                    if (g.Broken != null) why = g.Broken;
                    else if (Waiting(v)) { waiting++; continue; }
                    else if (g.WetPoints == 0) why = "empty (no wet point)";
                }
                if (why == null) continue;
                lines.Add(Remove(v, why));
                removed++;
            }
            lines.Add("cleanpools: removed " + removed + " junk pool(s) of " + pumps + " pump pools"
                + (waiting > 0 ? "; " + waiting + " still loading or waiting for a deposit, left" : ""));
            return lines;
        }

        // what Measure reads off a pool's depths
        private struct Grid
        {
            public string Broken;    // why the grid is unreadable, else null
            public int WetPoints;
            public float Size;       // m, the longer side of the wet box
            public float Volume;     // m3
        }

        // The depths under the pool's lock: wet points, their extent and the volume.
        private static Grid Measure(LiquidVolume v)
        {
            var g = new Grid();
            int w = v.m_width;
            long n = (long)(w + 1) * (w + 1);
            using (TarPits.Hold(v))
            {
                List<float> d = TarPits.Depths(v);
                List<float> h = TarPits.Heights(v);
                if (w < 1 || d == null || h == null || d.Count < n || h.Count < n)
                {
                    g.Broken = "grid lists short (depths " + (d == null ? "none" : d.Count.ToString()) + ", heights "
                        + (h == null ? "none" : h.Count.ToString()) + ", need " + n + ")";
                    return g;
                }
                int stride = w + 1, minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                double sum = 0;
                for (int i = 0; i < n; i++)
                {
                    float dep = d[i];
                    if (float.IsNaN(dep) || float.IsInfinity(dep)) { g.Broken = "depth not a number at point " + i; return g; }
                    if (dep <= Wet) continue;
                    g.WetPoints++;
                    sum += dep;
                    int x = i % stride, y = i / stride;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
                if (g.WetPoints > 0) g.Size = Mathf.Max(maxX - minX + 1, maxY - minY + 1) * v.m_scale;
                g.Volume = (float)(sum * v.m_scale * v.m_scale);
            }
            return g;
        }

        // A pool not measured yet, or with deposits queued for its heights, is about to fill.
        private static bool Waiting(LiquidVolume v)
        {
            return !TarPits.HeightsReady(v) || TarPitDeposit.PendingDeposits.ContainsKey(v);
        }

        // Releases what stands in the pool, then destroys it with its ZDO; returns the report line.
        private static string Remove(LiquidVolume v, string why)
        {
            string line = "removed " + TarPits.LiquidOf(v).ToString().ToLowerInvariant() + " pump pool poolId=" + v.GetInstanceID()
                + " '" + v.name + "' @ " + v.transform.position.ToString("0.0") + ": " + why;
            foreach (string step in TarPitTracking.ReleaseAll(v)) ModLog.Info("Pool " + v.name + ": " + step);
            ZNetView nv = TarPits.Nview(v);
            // The scene ignores a destroy from a machine that does not own the pool.
            if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            ModLog.Info("cleanpools: " + line);
            // The network object is the one with the ZNetView; the volume may sit on a child.
            ZNetScene.instance.Destroy(nv != null ? nv.gameObject : v.gameObject);
            return line;
        }

        // two decimals with a dot, as the console prints them
        private static string F(float x) { return x.ToString("0.00", CultureInfo.InvariantCulture); }
    }
}
