using System;
using UnityEngine;

namespace WaterAndTarPools.Debug
{
    /// <summary>
    /// The synthetic bowls the pool tests pour into.
    /// Heights are given per cell so the same tank carries all six geometries used by the tests.
    /// </summary>
    internal static class PoolShapes
    {
        /// <summary>
        /// The order fixes the list of shape names that Known accepts.
        /// </summary>
        internal static readonly string[] All = { "closed", "gap", "mixed", "pillars", "island", "inside" };

        internal static bool Known(string s)
        {
            return Array.IndexOf(All, s) >= 0;
        }

        /// <summary>
        /// Height (metres) of the tank's cell <c>(dx, dy)</c>, centred on the tank: the floor inside,
        /// the wall ring around it and ordinary ground beyond the ring.
        /// </summary>
        internal static float Height(PoolTankTests.Tank t, int dx, int dy)
        {
            // Per-shape cases override only their special cells. All others fall through to the
            // plain floor, ring and outside ground below.
            float dh = t.Top - t.Floor;     // depth of the bowl interior
            // Outside the ring the ground lies 0.5 m below the floor, so water crossing the rim
            // runs away rather than pooling.
            float pal = t.Floor - 0.5f;     // ordinary ground outside the ring
            int ax = Mathf.Abs(dx), ay = Mathf.Abs(dy);
            bool inTank = Mathf.Max(ax, ay) <= t.R;
            bool inRing = !inTank && Mathf.Max(ax, ay) <= t.R + t.Ring;
            switch (t.Shape)
            {
                case "island":
                    // The island shape has no ring at all. Its ground slopes down by 0.02 m per
                    // cell toward positive x, so at dx = 10 it is 0.2 m below the floor.
                    if (dx >= 4 && dx <= 6 && ay <= 1) return t.Top; // raised block
                    return t.Floor - 0.02f * dx;          // slight slope
                case "inside":
                    if (inTank && dx >= 3 && dx <= 5 && ay <= 1) return t.Top; // island raised INSIDE the tank
                    if (inTank && dx >= -6 && dx <= -2 && ay <= 2) return t.Floor + 0.2f;   // raised shelf
                    break;
                case "gap":
                    // A low sill in the ring on the positive-x side: 40 % of the depth above the floor.
                    if (inRing && dx > t.R && ay <= 1) return t.Floor + 0.4f * dh;
                    break;
                case "mixed":
                    if (inRing)
                    {
                        // The end walls are 85 % of the depth high on the negative-x side and full height on the
                        // positive-x side; the side walls are 70 % (positive y) or 50 % (negative y) high.
                        // Corners take the lower of the two.
                        float gh = dx <= 0 ? t.Floor + 0.85f * dh : t.Top;
                        float lh = dy > 0 ? t.Floor + 0.7f * dh : t.Floor + 0.5f * dh;
                        // Both coordinates beyond R means the cell is in a corner of the ring,
                        // where an end wall and a side wall meet.
                        if (ax > t.R && ay > t.R) return Mathf.Min(gh, lh); // an outer corner
                        if (ax <= t.R) return lh;                           // side wall
                        return gh;                                          // end wall
                    }
                    break;
                case "pillars":
                    // The wall ring is broken by a low gap in every 3rd cell along it.
                    if (inRing)
                        return (ax < ay ? dx + 1000 : dy + 1000) % 3 != 2 ? t.Top : t.Floor;
                    break;
            }
            if (inTank) return t.Floor;
            return inRing ? t.Top : pal;
        }

        /// <summary>
        /// Waterline the shape can hold in its tank: the lowest point of its rim.
        /// NaN for pillars and island, which have no single rim height.
        /// </summary>
        internal static float ExpectedRim(PoolTankTests.Tank t)
        {
            float dh = t.Top - t.Floor;
            switch (t.Shape)
            {
                case "gap": return t.Floor + 0.4f * dh;  // the sill
                // The lowest wall of the mixed shape is the 50 % side wall on the negative-y side,
                // so the water can rise no higher than that.
                case "mixed": return t.Floor + 0.5f * dh;
                case "pillars":
                case "island":
                    return float.NaN;
                default:
                    // The closed and inside shapes hold water up to the full wall height.
                    return t.Top;
            }
        }

        /// <summary>How much the tank can hold below the rim; 0 for shapes without a rim height.</summary>
        internal static float Capacity(PoolTankTests.Tank t, float cellArea)
        {
            float rim = ExpectedRim(t);
            if (float.IsNaN(rim)) return 0f;
            // Sums the depth below the rim over the tank interior only, in double precision.
            // Raised cells above the rim contribute 0. For example, R = 2 gives 25 cells; at 0.5 m
            // depth and a 0.25 m2 cell area that is 3.125 m3.
            double dips = 0;
            for (int y = -t.R; y <= t.R; y++)
                for (int x = -t.R; x <= t.R; x++)
                    dips += Mathf.Max(0f, rim - Height(t, x, y));
            return (float)dips * cellArea;
        }

        /// <summary>
        /// Only the raised blocks of island and inside count as obstacles. The shelf and the walls
        /// do not.
        /// </summary>
        internal static bool IsObstacle(PoolTankTests.Tank t, int dx, int dy)
        {
            int ay = Mathf.Abs(dy);
            if (t.Shape == "island") return dx >= 4 && dx <= 6 && ay <= 1;
            if (t.Shape == "inside") return dx >= 3 && dx <= 5 && ay <= 1;
            return false;
        }
    }
}
