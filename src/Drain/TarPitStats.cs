/*
 * Reads pool state for display. BudgetOf hands callers a per-pool Budget to accumulate into, and
 * BudgetText turns it into a sentence. Stats walks the pool's depth points inside TarPits.Hold,
 * counting wet and thin points and summing standing volume. Nearest picks the closest pool of a
 * given liquid type. Budgets, like the ledger's books, are keyed by the LiquidVolume object and
 * created on first use.
 */
using System.Collections.Generic;
using BepInEx;
using DrainTarPit.Drain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    /// <summary>
    ///     Read-only pool statistics and per-pool budget numbers. Both only observe finished
    ///     cells; no quantity travels back into the simulation.
    /// </summary>
    internal static class TarPitStats
    {
        /// <summary>
        /// Running totals for one pool, written by callers of BudgetOf; Clone makes a shallow copy,
        /// which for these value fields is an independent snapshot.
        /// </summary>
        internal sealed class Budget
        {
            public float Poured, Stayed, Inner, OutsideRim, Edge, Thin, RimRemoved, Lost;
            public float ShedEdge, Evap; // later: runoff off the grid border, evaporated
            public float WallPushed, WallLost, WallKept, WallRepeat; // later: wall pass
            public int WallPasses;

            internal Budget Clone()
            {
                return (Budget)MemberwiseClone();
            }
        }

        internal static string LastDiag = "-";

        /// <summary>
        ///     The most recent deposit stroke, in words.
        /// </summary>
        internal static string LastDeposit = "-";

        internal static readonly Dictionary<LiquidVolume, Budget> Budgets =
            new Dictionary<LiquidVolume, Budget>();

        /// <summary>
        ///     The pool's running budget, created on first use. Keyed by the LiquidVolume object.
        /// </summary>
        internal static Budget BudgetOf(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Every("Budget.BudgetOf", 2.0, $"Budget.BudgetOf(v={v})");
            // The pool must be non-null, since a null dictionary key throws.
            if (!Budgets.TryGetValue(v, out var b)) Budgets[v] = b = new Budget();
            var r = b;
            if (RuleLog.IsOn()) ModLog.Every("Budget.BudgetOf:38", 2.0, $"Budget.BudgetOf: returns {r} (line 38)");
            return r;
        }

        /// <summary>
        ///     The pool's budget in words.
        /// </summary>
        internal static string BudgetText(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Budget.BudgetText(v={v})");
            // A null pool, or one never passed to BudgetOf, gets a fixed message instead of zeros.
            if (v == null || !Budgets.TryGetValue(v, out var b)) { if (RuleLog.IsOn()) ModLog.Verbose($"Budget.BudgetText: returns \"nothing poured into this pool on this machine yet\" (line 45) - inputs (v={v})"); return "nothing poured into this pool on this machine yet"; }

            // Values use one decimal in the current culture's number format, unlike the ledger's
            // invariant formatting.
            return "poured " + b.Poured.ToString("0.0")
                   + " m3 -> stayed " + b.Stayed.ToString("0.0") + " (inner dips " + b.Inner.ToString("0.0")
                   + ", outside the rim " + b.OutsideRim.ToString("0.0") + "), reached the grid edge "
                   + b.Edge.ToString("0.0") + ", removed at the rim " + b.RimRemoved.ToString("0.0")
                   + ", ran over the rim (thin, not tracked) " + b.Thin.ToString("0.0")
                   + ", unplaced " + b.Lost.ToString("0.0")
                   + "   |   later: films run off the grid border " + b.ShedEdge.ToString("0.0")
                   + ", evaporated " + b.Evap.ToString("0.0")
                   + "   |   wall pass: displaced to open cells " + b.WallPushed.ToString("0.0")
                   + ", no open cell (stayed, not deleted) " + b.WallLost.ToString("0.0")
                   + ", moved again from the same cells " + b.WallRepeat.ToString("0.0")
                   + " in " + b.WallPasses + " passes";
        }

        /// <summary>
        /// Width is the grid width in cells, so there are (Width+1)^2 depth points; Max is the
        /// deepest wet point and Wet counts points deeper than 0.001.
        /// </summary>
        internal struct PoolStats
        {
            public int Width;
            public float Scale;
            public float Total; // m3, standing volume now
            public float Max;
            public int Wet;
            public int Thin;       // wet below the film depth setting
            public int WallCells;  // standing terrain cells inside the pool
            public bool Owner;     // this machine owns the pool's network view
            public bool Pump;      // counts as a pump pool
        }

        /// <summary>
        ///     The pool's current state, measured from its (width+1)^2 cells.
        /// </summary>
        internal static bool Stats(LiquidVolume v, out PoolStats s)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolStats.Stats(v={v})");
            s = new PoolStats();
            if (v == null) { if (RuleLog.IsOn()) ModLog.Verbose($"PoolStats.Stats: returns false (line 58) - inputs (v={v})"); return false; }

            var d = TarPits.Depths(v);
            int n = v.m_width;
            // E.g. width 32 gives 33 × 33 = 1089 points; a shorter depth list makes Stats return
            // false instead of reading past its end.
            int pointCount = (n + 1) * (n + 1);
            if (d == null || d.Count < pointCount) { if (RuleLog.IsOn()) ModLog.Verbose($"PoolStats.Stats: returns false (line 61) - inputs (v={v})"); return false; }

            float filmDepth = ModSettings.PoolFilmDepth.Value;
            float total = 0f;
            // The scan runs inside the using block, so the Hold is disposed when the loop ends,
            // even on an exception.
            using (TarPits.Hold(v))
            {
                for (int i = 0; i < pointCount; i++)
                {
                    float dep = d[i];
                    // Points at or below 0.001 count as dry and add nothing; a wet point shallower
                    // than the film depth also counts as thin.
                    if (dep <= PoolDebug.Wet) continue;
                    s.Wet++;
                    total += dep;
                    if (dep > s.Max) s.Max = dep;
                    if (dep < filmDepth) s.Thin++;
                }
            }

            s.Width = n;
            s.Scale = v.m_scale;
            // Summed depths are scaled by scale squared, the area each point stands for; e.g.
            // depths summing 40 at scale 0.5 give 10.
            s.Total = total * v.m_scale * v.m_scale;
            var nv = TarPits.Nview(v);
            // True only with a non-null, valid view that this machine owns.
            s.Owner = nv != null && nv.IsValid() && nv.IsOwner();
            s.Pump = TarPits.IsPumpPool(v);
            s.WallCells = TarPitWalls.WallCellCount(v);
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolStats.Stats: returns true (line 79) - inputs (v={v})");
            return true;
        }

        /// <summary>
        ///     The pool of the given liquid type nearest to the point, by horizontal distance.
        /// </summary>
        internal static LiquidVolume Nearest(Vector3 p, LiquidType type)
        {
            // Compares squared horizontal distance and ignores height, since ordering needs no
            // square root; only a strictly smaller distance replaces the best, so ties keep the
            // first pool found, and null comes back when no pool of the type exists.
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolStats.Nearest(p={p}, type={type})");
            LiquidVolume best = null;
            float bd = float.MaxValue;
            foreach (var v in TarPits.All)
            {
                if (v == null || v.m_liquidType != type) continue;
                var q = v.transform.position;
                float dx = q.x - p.x, dz = q.z - p.z;
                float d = dx * dx + dz * dz;
                if (d < bd)
                {
                    bd = d;
                    best = v;
                }
            }

            var r = best;
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolStats.Nearest: returns {r} (line 93)");
            return r;
        }
    }
}
