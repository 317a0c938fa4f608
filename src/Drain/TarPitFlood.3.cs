/*
 * Pours a volume of liquid into a pool's height grid at a world point, and maps grid cells back to
 * world positions. FillBasin checks that the depth and ground lists cover the (width+1)² vertex
 * grid. It converts the cubic-metre volume to cell-height units, picks the landing cell, hands
 * everything to HeightField.Fill and leaves a readable trace in Diag. CellWorld turns a flat index
 * back into a position using the same row-major stride.
 */
using System;

namespace WaterAndTarPools.Drain
{
    internal static class TarPitFlood
    {
        internal static string Diag = "";

        internal static HeightField.FillResult FillBasin(LiquidVolume v, UnityEngine.Vector3 at, float volume)
        {
            var heights = DrainTarPit.Drain.TarPits.Depths(v);
            var ground = DrainTarPit.Drain.TarPits.Heights(v);
            int width = v.m_width;
            int stride = width + 1;
            int expect = stride * stride;
            // Each list holds one value per grid vertex, so a width of 10 needs 11×11 = 121
            // entries; short lists or grids under 3 wide yield null instead of a fill.
            if (heights == null || ground == null || heights.Count < expect || ground.Count < expect || width < 3) return null;

            // Area of one cell; dividing the volume by it gives the depth the fill spreads, e.g. 2
            // m³ at scale 0.5 is 8 m over one cell.
            float cell2 = v.m_scale * v.m_scale;

            // Depth ceiling: the pool's max depth when known, else 4 m.
            float maxDepth = DrainTarPit.Drain.TarPits.FMaxDepth != null ? (float)DrainTarPit.Drain.TarPits.FMaxDepth.GetValue(v) : 4f;

            var options = new HeightField.FillOptions
            {
                Overflow = PoolSettings.PoolOverflow.Value,
                RimDisappear = PoolSettings.PoolRimDisappear != null && PoolSettings.PoolRimDisappear.Value,
                Buried = DrainTarPit.Drain.TarPits.IsPumpPool(v)
                    ? float.NegativeInfinity
                    : -maxDepth + 0.03f,
                MaxDepth = maxDepth,
            };

            // Start at the landing cell.
            UnityEngine.Vector2 g = DrainTarPit.Drain.TarPits.ToGrid(v, at);
            // The grid axes are swapped here (row from g.y, column from g.x) and clamped to
            // 1..width-1, so the start never sits on the outer border.
            int x0 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(g.y), 1, width - 1);
            int z0 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(g.x), 1, width - 1);
            int cell = x0 * stride + z0;

            float gr = ground[cell];
            float lv = heights[cell];
            var result = HeightField.Fill(heights, ground, width, cell, volume / cell2, options);
            Diag = "landing cell: ground y " + (v.transform.position.y + gr).ToString("0.00") +
                ", liquid " + lv.ToString("0.00") + " m deep; heights below are relative to the pool origin y " +
                v.transform.position.y.ToString("0.00") + "; rim switch " + (options.RimDisappear ? "ON (excess disappears at the rim)" : "OFF (fill, then over the rim)") +
                " | " + result.Path;
            return result;
        }

        // world position of a grid cell at its current level
        internal static UnityEngine.Vector3 CellWorld(LiquidVolume v, int cell)
        {
            int stride = v.m_width + 1;
            var o = v.transform.position;
            float half = v.m_width * v.m_scale * -0.5f;
            var heights = DrainTarPit.Drain.TarPits.Heights(v);
            float lvl = heights != null && cell >= 0 && cell < heights.Count ? heights[cell] : 0f;
            return new UnityEngine.Vector3(o.x + half + (cell % stride) * v.m_scale, o.y + lvl, o.z + half + (cell / stride) * v.m_scale);
        }
    }
}
