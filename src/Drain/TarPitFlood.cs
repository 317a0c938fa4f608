/*
 * Turns a poured volume into a fill of one pool's height grid. FillBasin picks the landing cell,
 * builds fill options from the mod settings and the pool's depth limit, and passes the work to
 * HeightField.Fill. It then overwrites the shared Diag string with a description of that fill,
 * which the caller reads right afterwards. CellWorld maps a grid cell index back to a world
 * position.
 */
using System;
using System.Collections.Generic;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // How deposited liquid spreads across a tar or water pool.
    internal static class TarPitFlood
    {
        // The fill is in HeightField. Here: which basin, what the result was, and the map for the diagnostics.
        internal static HeightField.FillResult FillBasin(LiquidVolume v, Vector3 at, float volume)
        {
            List<float> depths = TarPits.Depths(v);
            List<float> heights = TarPits.Heights(v);
            int w = v.m_width;
            int hw = w + 1;
            int count = hw * hw;
            // The grid has (w+1)×(w+1) points, so both lists must hold at least that many entries.
            // A null result tells the caller the grid is unusable.
            if (depths == null || heights == null || depths.Count < count || heights.Count < count || w < 3) { return null; }
            float cellArea = v.m_scale * v.m_scale;
            // Falls back to 4 when the max-depth field is unavailable.
            float maxDepth = TarPits.FMaxDepth != null ? (float)TarPits.FMaxDepth.GetValue(v) : 4f;
            HeightField.FillOptions opt = new HeightField.FillOptions
            {
                Overflow = ModSettings.PoolOverflow.Value,
                RimDisappear = ModSettings.PoolRimDisappear != null && ModSettings.PoolRimDisappear.Value,
                // A pump pool has no depth limit; other pools are capped at their maximum depth.
                Buried = TarPits.IsPumpPool(v) ? float.NegativeInfinity : -maxDepth + 0.03f,
                MaxDepth = maxDepth
            };
            // The cell the deposit landed on is the basin the volume is allocated to.
            Vector2 g = TarPits.ToGrid(v, at);
            // Row-major index over rows of hw points, clamped to 1..w-1 on both axes so the
            // landing point never sits on the border. Example: w=10, hw=11, grid (3.4, 12.7) gives
            // column 3 and row 9 (clamped from 13), so cell = 9*11+3 = 102.
            int cell = Mathf.Clamp(Mathf.RoundToInt(g.y), 1, w - 1) * hw + Mathf.Clamp(Mathf.RoundToInt(g.x), 1, w - 1);
            // Read before Fill so Diag reports the cell as it was before the fill.
            float cellDepth = depths[cell], cellHeight = heights[cell];
            // Dividing by the cell area turns cubic metres into grid depth units. With scale 0.5
            // the area is 0.25, so 1 m3 becomes 4.
            HeightField.FillResult r = HeightField.Fill(depths, heights, w, cell, volume / cellArea, opt);
            Diag = "landing cell: ground y " + ((v.transform.position.y + cellHeight).ToString("0.00")) + ", liquid " + cellDepth.ToString("0.00") + " m deep; heights below are relative to the pool origin y " + v.transform.position.y.ToString("0.00") + "; rim switch " + (opt.RimDisappear ? "ON (excess disappears at the rim)" : "OFF (fill, then over the rim)") + " | " + r.Path;
            return r;
        }

        // World position of a grid cell, at the ground height stored for that cell.
        internal static Vector3 CellWorld(LiquidVolume v, int cell)
        {
            int hw = v.m_width + 1;
            Vector3 o = v.transform.position;
            float half = v.m_width * v.m_scale * 0.5f;
            List<float> heights = TarPits.Heights(v);
            float cellH = heights != null && cell >= 0 && cell < heights.Count ? heights[cell] : 0f;
            // Inverse of the row-major index: cell % hw is the column and cell / hw is the row.
            // The grid is centred on the pool position, so with width 10 and scale 1, cell 0 lies
            // 5 m left and 5 m back of it.
            return new Vector3(o.x - half + cell % hw * v.m_scale, o.y + cellH, o.z - half + cell / hw * v.m_scale);
        }

        internal static string Diag = "";
    }
}
