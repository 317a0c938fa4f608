/*
 * Keeps a cumulative water budget per pool, keyed by the pool object, and takes a snapshot of a
 * pool's depth grid: wet cells, total volume, deepest cell and thin-film cells, plus ownership,
 * pump and wall-cell flags. BudgetOf creates a budget on first use, while BudgetText only reads
 * and reports when none exists. Nearest picks the pool of a given liquid type whose origin is
 * closest in the horizontal plane.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using DrainTarPit.Drain;
 
namespace WaterAndTarPools.Drain;
 
/// <summary>
/// Observable statistics for a tar-pit volume, plus its cumulative water budget.
/// </summary>
internal static class TarPitStats
{
    internal sealed class Budget
    {
        public float Poured, Stayed, Inner, OutsideRim, Edge, Thin, RimRemoved, Lost;
        public float ShedEdge, Evap;
        public float WallPushed, WallLost, WallKept, WallRepeat;
        public int WallPasses;
 
        /// <summary>
        /// The copy is a shallow member copy; all fields are floats or ints, so it shares no state
        /// with the original.
        /// </summary>
        internal Budget Clone() => (Budget)MemberwiseClone();
    }
    internal static readonly Dictionary<LiquidVolume, Budget> Budgets = new Dictionary<LiquidVolume, Budget>();
    internal static Budget BudgetOf(LiquidVolume v)
    {
        // An empty budget is added on first use, so callers can accumulate into it without a null
        // check.
        if (!Budgets.TryGetValue(v, out var b)) Budgets[v] = b = new Budget();
        return b;
    }
 
    /// <summary>One-line budget for the status text and the log.</summary>
    internal static string BudgetText(LiquidVolume v)
    {
        if (v == null || !Budgets.TryGetValue(v, out var b)) return "nothing poured into this pool on this machine yet";
        return $"poured {b.Poured:0.0} m3 -> stayed {b.Stayed:0.0} (inner dips {b.Inner:0.0}, outside the rim {b.OutsideRim:0.0}), reached the grid edge {b.Edge:0.0}, removed at the rim {b.RimRemoved:0.0}, ran over the rim (thin, not tracked) {b.Thin:0.0}, unplaced {b.Lost:0.0}" +
               $"   |   later: films run off the grid border {b.ShedEdge:0.0}, evaporated {b.Evap:0.0}" +
               $"   |   wall pass: displaced to open cells {b.WallPushed:0.0}, no open cell (stayed, not deleted) {b.WallLost:0.0}, moved again from the same cells {b.WallRepeat:0.0} in {b.WallPasses} passes";
    }
 
    internal static string LastDiag = "-", LastDeposit = "-";
 
    internal struct PoolStats
    {
        public int Width;
        public float Scale;
        public float Total;
        public float Max;
        public int Wet;
        public int Thin;
        public int WallCells;
        public bool Owner;
        public bool Pump;
    }
 
    internal static bool Stats(LiquidVolume v, out PoolStats s)
    {
        s = default;
        if (v == null) return false;
        var depths = TarPits.Depths(v);
        var width = v.m_width;
        // The depth grid has width+1 points per side; width 32 gives 33 × 33 = 1089 entries.
        var n = (width + 1) * (width + 1);
        if (depths == null || depths.Count < n) return false;
        var film = ModSettings.PoolFilmDepth.Value;
        float sum = 0;
        using (TarPits.Hold(v))
        {
            for (var i = 0; i < n; i++)
            {
                var d = depths[i];
                // Depths at or below 1 mm count as dry and add nothing to Wet, Total, Max or Thin.
                if (d <= 0.001f) continue;
                s.Wet++;
                sum += d;
                if (d > s.Max) s.Max = d;
                // A thin cell is still counted in Wet and in the total.
                if (d < film) s.Thin++;
            }
        }
        s.Width = width;
        s.Scale = v.m_scale;
        // Summed depth times cell area gives volume; summed depth 10 m at scale 2 gives 40 m³.
        s.Total = sum * v.m_scale * v.m_scale;
        var nv = TarPits.Nview(v);
        s.Owner = nv != null && nv.IsValid() && nv.IsOwner();
        s.Pump = TarPits.IsPumpPool(v);
        s.WallCells = TarPitWalls.WallCellCount(v);
        return true;
    }
 
    internal static LiquidVolume Nearest(Vector3 p, LiquidType type)
    {
        LiquidVolume best = null;
        var bestD = float.MaxValue;
        foreach (var v in TarPits.All)
        {
            if (v == null || v.m_liquidType != type) continue;
            var t = v.transform.position;
            var dx = t.x - p.x; var dz = t.z - p.z;
            // Squared xz distance, height ignored; ties keep the earlier pool, and no match
            // returns null.
            var d = dx * dx + dz * dz;
            if (d >= bestD) continue;
            bestD = d; best = v;
        }
        return best;
    }
}
