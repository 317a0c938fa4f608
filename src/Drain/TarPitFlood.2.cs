using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
 
namespace WaterAndTarPools.Drain;
 
/// <summary>
/// Basin filling for tar pits: a pour is levelled across the basin from its landing cell by
/// the height-field fill, using the grid read off the pool.
/// </summary>
internal static class TarPitFlood
{
    /// <summary>
    /// The basin fill procedure. A pool without a usable grid (missing or short depth or
    /// height lists, or fewer than three cells wide) returns null and leaves the vanilla
    /// additive untouched.
    /// </summary>
    internal static HeightField.FillResult FillBasin(LiquidVolume v, Vector3 at, float volume)
    {
        var depths = TarPits.Depths(v);
        var heights = TarPits.Heights(v);
        var width = v.m_width;
        // The grid has width + 1 vertices per side, so the lists are read as n * n entries in
        // row-major order.
        var n = width + 1;
        if (depths == null || heights == null || depths.Count < n * n || heights.Count < n * n
            || width < 3)
            return null;
 
        // Divides the volume by the cell area to give a depth: 2 m³ at scale 0.5 is 2 / 0.25 = 8.
        var area = v.m_scale * v.m_scale;
        // Falls back to 4 when the max-depth field accessor is unavailable.
        var maxDepth = TarPits.FMaxDepth != null ? (float)TarPits.FMaxDepth.GetValue(v) : 4f;
        // A pump pool may be buried without limit; any other pool stops just short of its
        // maximum depth.
        var opts = new HeightField.FillOptions {
            Overflow = ModSettings.PoolOverflow.Value,
            RimDisappear = ModSettings.PoolRimDisappear != null && ModSettings.PoolRimDisappear.Value,
            Buried = TarPits.IsPumpPool(v) ? float.NegativeInfinity : -maxDepth + 0.03f,
            MaxDepth = maxDepth,
        };
 
        // The landing cell: the grid cell nearest the addition xz, clamped off the outer
        // border.
        var pg = TarPits.ToGrid(v, at);
        // The clamp to 1..width-1 keeps the landing cell off the border row and column; with width
        // 10 the range is 1..9.
        var ox = Mathf.Clamp(Mathf.RoundToInt(pg.x), 1, width - 1);
        var oz = Mathf.Clamp(Mathf.RoundToInt(pg.y), 1, width - 1);
        // Row-major index: with width 10 (n 11), ox 3 and oz 2 give 2 * 11 + 3 = 25.
        var start = oz * n + ox;
        var floorAt = depths[start];
        var heightAt = heights[start];
 
        var fill = HeightField.Fill(depths, heights, width, start, volume / area, opts);
        // Diag holds only the most recent fill, whichever pool it was for.
        Diag = $"landing cell: ground y {v.transform.position.y + heightAt:0.00}, liquid {floorAt:0.00} m deep; heights below are relative to the pool origin y {v.transform.position.y:0.00}; rim switch {(opts.RimDisappear ? "ON (excess disappears at the rim)" : "OFF (fill, then over the rim)")} | {fill.Path}";
        return fill;
    }
 
    /// <summary>
    /// Static and shared by all pools; each FillBasin call overwrites it.
    /// </summary>
    internal static string Diag = "";
 
    /// <summary>World position of grid cell <paramref name="cell"/>: the cell's spacing from
    /// the grid's centred origin, raised by the cell's height.</summary>
    internal static Vector3 CellWorld(LiquidVolume v, int cell)
    {
        var n = v.m_width + 1;
        var origin = v.transform.position;
        // Offset that centres the grid on the transform: width 10 at scale 1 starts at -5.
        var c = v.m_width * v.m_scale * -0.5f;
        var heights = TarPits.Heights(v);
        // With no height list, or a cell out of range, the point sits at the origin y.
        var h = heights != null && cell >= 0 && cell < heights.Count ? heights[cell] : 0f;
        // Column (cell % n) maps to x and row (cell / n) maps to z, both stepped by m_scale.
        return new Vector3(origin.x + c + (cell % n) * v.m_scale, origin.y + h,
            origin.z + c + (cell / n) * v.m_scale);
    }
}
