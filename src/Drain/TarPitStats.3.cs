/*
 * Gathers per-pool numbers for display: a running budget of where poured liquid ended up, a
 * snapshot of grid depth statistics, and a lookup of the nearest pool of a given liquid. BudgetOf
 * creates budgets on first use, and other code fills them. BudgetText formats a budget, and Stats
 * rescans the depth grid on each call.
 */
using System;
using System.Collections.Generic;

namespace WaterAndTarPools.Drain
{
    internal static class TarPitStats
    {
        internal static readonly System.Collections.Generic.Dictionary<LiquidVolume, Budget> Budgets =
            new System.Collections.Generic.Dictionary<LiquidVolume, Budget>();
        internal static string LastDiag = "-";
        internal static string LastDeposit = "-";

        internal sealed class Budget
        {
            public float Poured, Stayed, Inner, OutsideRim, Edge, Thin, RimRemoved, Lost,
                ShedEdge, Evap, WallPushed, WallLost, WallKept, WallRepeat;
            public int WallPasses;

            /// <summary>
            /// Every field is a value type, so the shallow copy is an independent snapshot of the
            /// budget.
            /// </summary>
            internal Budget Clone()
            {
                return (Budget)MemberwiseClone();
            }
        }

        internal static Budget BudgetOf(LiquidVolume v)
        {
            Budget b;
            if (!Budgets.TryGetValue(v, out b)) Budgets[v] = b = new Budget();
            return b;
        }

        internal static string BudgetText(LiquidVolume v)
        {
            Budget b;
            // Only a budget already created by BudgetOf is reported; this method never creates
            // one.
            if (v == null || !Budgets.TryGetValue(v, out b)) return "nothing poured into this pool on this machine yet";
            return "poured " + b.Poured.ToString("0.0") + " m3 -> stayed " + b.Stayed.ToString("0.0") +
                " (inner dips " + b.Inner.ToString("0.0") + ", outside the rim " + b.OutsideRim.ToString("0.0") + "), reached the grid edge " +
                b.Edge.ToString("0.0") + ", removed at the rim " +
                b.RimRemoved.ToString("0.0") + ", ran over the rim (thin, not tracked) " + b.Thin.ToString("0.0") +
                ", unplaced " + b.Lost.ToString("0.0") + "   |   later: films run off the grid border " + b.ShedEdge.ToString("0.0") +
                ", evaporated " + b.Evap.ToString("0.0") + "   |   wall pass: displaced to open cells " + b.WallPushed.ToString("0.0") +
                ", no open cell (stayed, not deleted) " + b.WallLost.ToString("0.0") +
                ", moved again from the same cells " + b.WallRepeat.ToString("0.0") + " in " + b.WallPasses + " passes";
        }

        internal struct PoolStats
        {
            public int Width;
            public float Scale, Total, Max;
            public int Wet, Thin, WallCells;
            public bool Owner, Pump;
        }

        internal static bool Stats(LiquidVolume v, out PoolStats s)
        {
            // On any false return, s stays default, with all counts zero.
            s = default(PoolStats);
            if (v == null) return false;
            var depths = DrainTarPit.Drain.TarPits.Depths(v);
            int width = v.m_width, expect = (width + 1) * (width + 1);
            if (depths == null || depths.Count < expect) return false;
            float filmDepth = PoolSettings.PoolFilmDepth.Value;
            float water = 0;
            using (DrainTarPit.Drain.TarPits.Hold(v))
            {
                for (int c = 0; c < expect; c++)
                {
                    float d = depths[c];
                    // Depths at or below 0.001 count as dry; wet cells below the film depth also
                    // count as thin, so Thin is a subset of Wet.
                    if (d <= 0.001f) continue;
                    s.Wet++;
                    water += d;
                    if (d > s.Max) s.Max = d;
                    if (d < filmDepth) s.Thin++;
                }
            }
            s.Width = width; s.Scale = v.m_scale;
            // Summed depths times the cell area give cubic metres, e.g. depths totalling 40 at
            // scale 0.5 make 10 m³.
            s.Total = water * v.m_scale * v.m_scale;
            var view = DrainTarPit.Drain.TarPits.Nview(v);
            // Owner is true only for a valid net view that this side owns.
            s.Owner = view != null && view.IsValid() && view.IsOwner();
            s.Pump = DrainTarPit.Drain.TarPits.IsPumpPool(v);
            s.WallCells = TarPitWalls.WallCellCount(v);
            return true;
        }

        // nearest drain-targeted pool to a world position (same liquid), null means none
        internal static LiquidVolume Nearest(UnityEngine.Vector3 p, LiquidType type)
        {
            LiquidVolume best = null; float bestSq = float.MaxValue;
            foreach (var v in DrainTarPit.Drain.TarPits.All)
            {
                if (v == null || v.m_liquidType != type) continue;
                var d = v.transform.position - p;
                // Only horizontal distance counts, so a pool far above or below can still win;
                // comparing squared values avoids a square root and keeps the same order.
                float sq = d.x * d.x + d.z * d.z;
                if (sq < bestSq) { bestSq = sq; best = v; }
            }
            // Null when no pool of that liquid type is listed.
            return best;
        }
    }
}
