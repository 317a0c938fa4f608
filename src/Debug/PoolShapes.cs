/*
 * Defines the test tank terrain as a height for each cell offset from the tank centre, and derives
 * from the same shapes the level each tank should fill to and the volume it should hold. Height
 * picks a shape-specific height and otherwise falls back to a flat floor inside radius R, a wall
 * of height Top in the ring of width Ring around it, and low ground beyond. ExpectedRim gives the
 * level set by the lowest wall opening. Capacity integrates that level over the floor square using
 * Height. IsObstacle names the raised blocks that stand inside the water.
 */
using System;
using UnityEngine;
using KydlCore.Common;
using RuleLog = WaterAndTarPools.Core.RuleLog;

namespace WaterAndTarPools.Debug;

/// <summary>The tank shapes the tank tests build - shared between the runner and the expectations so they cannot drift apart.</summary>
internal static class PoolShapes
{
    /// <summary>
    /// Names accepted by Known; "closed" and any name outside the switch get the plain walled tank
    /// in Height and the Top level in ExpectedRim.
    /// </summary>
    internal static readonly string[] All = { "closed", "gap", "mixed", "pillars", "island", "inside" };

    internal static bool Known(string s) => Array.IndexOf(All, s) >= 0;

    /// <summary>The ground height of cell (dx,dy) of the square tank's generator.</summary>
    internal static float Height(PoolTankTests.Tank t, int dx, int dy)
    {
        if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height", 2.0, $"PoolShapes.Height(t={t}, dx={dx}, dy={dy})");
        var d = t.Top - t.Floor;
        var outsideGround = t.Floor - 0.5f;
        var ax = Mathf.Abs(dx);
        var ay = Mathf.Abs(dy);
        // Square distance: cells with max(|dx|,|dy|) <= R form the floor, and the next Ring cells
        // out form the wall; e.g. with R 5 and Ring 2, cell (6,-3) has r 6 and is wall.
        var r = Mathf.Max(ax, ay);
        var inside = r <= t.R;
        var ring = !inside && r <= t.R + t.Ring;
        switch (t.Shape)
        {
            case "gap":
                // gap: a three-cell-wide notch in the +x wall, lowered to 40 % of the depth d,
                // which sets the level ExpectedRim returns.
                if (ring && dx > t.R && ay <= 1)
                {
                    var gh = t.Floor + 0.4f * d;
                    if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height:38", 2.0, $"PoolShapes.Height: returns {gh} (line 38)");
                    return gh;
                }
                break;
            case "mixed":
                if (ring)
                {
                    // mixed: each side has its own wall height (+x at Top, -x at 85 %, +y at 70 %,
                    // -y at 50 % of d), and corners take the lower of their two sides, so the -y
                    // side overflows first; e.g. Floor 0, Top 2 gives a -y wall of 1.
                    var hx = dx > 0 ? t.Top : t.Floor + 0.85f * d;
                    var hy = dy > 0 ? t.Floor + 0.7f * d : t.Floor + 0.5f * d;
                    if (ax > t.R && ay > t.R) { var rh = Mathf.Min(hx, hy); if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height:45", 2.0, $"PoolShapes.Height: returns {rh} (line 45)"); return rh; }
                    var ch = ax > t.R ? hx : hy;
                    if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height:46", 2.0, $"PoolShapes.Height: returns {ch} (line 46)");
                    return ch;
                }
                break;
            case "pillars":
                if (ring)
                {
                    // pillars: the coordinate running along the wall is shifted by 1000 so % stays
                    // non-negative, and every third wall cell drops to Floor; e.g. dy -4 gives
                    // 996, which is 0 mod 3 and stays Top, while dy 1 gives 1001, which is 2 mod 3
                    // and drops to Floor.
                    var p = ax >= ay ? (dy + 1000) : (dx + 1000);
                    var ph = p % 3 == 2 ? t.Floor : t.Top;
                    if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height:53", 2.0, $"PoolShapes.Height: returns {ph} (line 53)");
                    return ph;
                }
                break;
            case "island":
            {
                // island: no walls at all. A raised 3x3 block at dx 4 to 6 stands on ground that
                // drops 0.02 per cell towards +x, so water runs off and no level is expected.
                if (dx >= 4 && dx <= 6 && ay <= 1) { var ih = t.Top; if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height:57", 2.0, $"PoolShapes.Height: returns {ih} (line 57)"); return ih; }
                var sh = t.Floor - 0.02f * dx;
                if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height:58", 2.0, $"PoolShapes.Height: returns {sh} (line 58)");
                return sh;
            }
            case "inside":
            {
                // inside: within the floor square, a Top-high block at dx 3 to 5 and a shelf 0.2
                // above the floor at dx -6 to -2, |dy| <= 2; the walls stay closed, so the tank
                // fills to Top.
                if (inside && dx >= 3 && dx <= 5 && ay <= 1) { var ih = t.Top; if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height:60", 2.0, $"PoolShapes.Height: returns {ih} (line 60)"); return ih; }
                if (inside && dx >= -6 && dx <= -2 && ay <= 2) { var ih = t.Floor + 0.2f; if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height:61", 2.0, $"PoolShapes.Height: returns {ih} (line 61)"); return ih; }
                break;
            }
        }
        // outsideGround lies half a unit below Floor, so ground outside the wall is lower than the
        // tank floor.
        var fallback = inside ? t.Floor : (ring ? t.Top : outsideGround);
        if (RuleLog.IsOn()) ModLog.Every("PoolShapes.Height:64", 2.0, $"PoolShapes.Height: returns {fallback} (line 64)");
        return fallback;
    }

    /// <summary>The level the grid should settle on per shape (NaN where a tank has no single expected level).</summary>
    internal static float ExpectedRim(PoolTankTests.Tank t)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.ExpectedRim(t={t})");
        // Each value is the height of the lowest gap in that shape's wall: the notch at 40 % for
        // gap, the -y side at 50 % for mixed, and Top for closed and inside.
        var d = t.Top - t.Floor;
        switch (t.Shape)
        {
            case "gap":
            {
                var a = t.Floor + 0.4f * d;
                if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.ExpectedRim: returns {a} (line 74)");
                return a;
            }
            case "mixed":
            {
                var b = t.Floor + 0.5f * d;
                if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.ExpectedRim: returns {b} (line 75)");
                return b;
            }
            case "pillars":
            case "island":
                {
                    // Pillars leak through their floor-level cuts and island has no walls, so NaN
                    // marks them as having no single level.
                    float c = float.NaN;
                    if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.ExpectedRim: returns {c} (line 76)");
                    return c;
                }
        }
        var d2 = t.Top;
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.ExpectedRim: returns {d2} (line 77)");
        return d2;
    }

    /// <summary>Cell volume below the rim level summed over the inner square of the shape.</summary>
    internal static float Capacity(PoolTankTests.Tank t, float cellArea)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.Capacity(t={t}, cellArea={cellArea})");
        var rim = ExpectedRim(t);
        // Shapes without an expected level report zero capacity.
        if (float.IsNaN(rim)) { if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.Capacity: returns 0f (line 86) - inputs (t={t}, cellArea={cellArea})"); return 0f; }
        double c = 0;
        // Sums rim minus ground over the (2R+1)^2 floor cells, with cells at or above the rim
        // adding nothing; e.g. closed, Floor 0, Top 1, R 2: 25 cells x 1 = 25, times cellArea.
        for (var dy = -t.R; dy <= t.R; dy++)
        for (var dx = -t.R; dx <= t.R; dx++)
            c += Mathf.Max(0f, rim - Height(t, dx, dy));
        var res = (float)c * cellArea;
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.Capacity: returns {res} (line 90)");
        return res;
    }

    /// <summary>Is (dx,dy) a raised obstacle block of the shape?</summary>
    internal static bool IsObstacle(PoolTankTests.Tank t, int dx, int dy)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.IsObstacle(t={t}, dx={dx}, dy={dy})");
        // Matches the Top-high blocks that Height places for island and inside; the lower shelf of
        // inside is not counted as an obstacle.
        var ay = Mathf.Abs(dy);
        if (t.Shape == "island")
        {
            var r = dx >= 4 && dx <= 6 && ay <= 1;
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.IsObstacle: returns {r} (line 98)");
            return r;
        }
        if (t.Shape == "inside")
        {
            var r = dx >= 3 && dx <= 5 && ay <= 1;
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.IsObstacle: returns {r} (line 99)");
            return r;
        }
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapes.IsObstacle: returns false (line 100) - inputs (t={t}, dx={dx}, dy={dy})");
        return false;
    }
}
