/*
 * Grid helpers of the wall pass, pure maths on the flat (w+1)^2 lists that HeightField works on
 * (index y*(w+1)+x). NearestOpenCells gives every raised cell the open cell its liquid goes to when
 * all four of its neighbours are raised too: a breadth-first wave from the raised cells that touch
 * open ground, spreading inwards through raised cells only. Sum adds up depths in double, for the
 * ledger's before and after totals around a wall pass. Both were HeightField members in 2.0.1;
 * they touch no game state, so they log only through RuleLog.
 */
using System.Collections.Generic;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    // the wall pass's grid helpers: where liquid on a walled-in cell goes, and
    // the summed depth of a grid
    internal static class HeightWalls
    {
        /// <summary>
        /// For every raised cell, the open cell nearest to it across raised cells, or -1. The wave
        /// starts at the raised cells with an open neighbour, each landing on its first open
        /// neighbour in the order +x, -x, +y, -y, and moves one raised cell per step, so the
        /// fewest steps across raised ground win. Example, w = 4 (stride 5): a raised row 10..14
        /// (y = 2) lands each cell on the open cell at +y, 15..19. Open cells stay -1, and so do
        /// raised cells the wave cannot reach (only when no open cell is left to reach).
        /// </summary>
        internal static int[] NearestOpenCells(bool[] isRaised, List<int> raisedCells, int w)
        {
            if (RuleLog.IsOn())
                RuleLog.Every("HeightWalls.NearestOpenCells", 2d, string.Format("HeightWalls.NearestOpenCells(isRaised={0}, raisedCells={1}, w={2})", isRaised, raisedCells == null ? "null" : raisedCells.Count.ToString(), w));
            int stride = w + 1, n = stride * stride;
            var landing = new int[n];
            for (int i = 0; i < n; i++) landing[i] = -1;
            // A plain list with a read index is the queue: cells are never removed, so the list
            // also records the order in which the wave reached them.
            var queue = new List<int>();
            int head = 0;
            int[] ox = { 1, -1, 0, 0 };
            int[] oy = { 0, 0, 1, -1 };
            // Seeds: raised cells with an open neighbour, each landing on the first such
            // neighbour in the fixed direction order.
            foreach (int cell in raisedCells)
            {
                int x = cell % stride, y = cell / stride;
                for (int k = 0; k < 4; k++)
                {
                    int nx = x + ox[k], ny = y + oy[k];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                    int nc = ny * stride + nx;
                    if (isRaised[nc]) continue;
                    landing[cell] = nc;
                    queue.Add(cell);
                    break;
                }
            }
            // The wave spreads only through raised cells; each takes the landing of the cell that
            // reached it first, which is never farther than any other.
            while (head < queue.Count)
            {
                int cell = queue[head++];
                int x = cell % stride, y = cell / stride;
                for (int k = 0; k < 4; k++)
                {
                    int nx = x + ox[k], ny = y + oy[k];
                    if (nx < 0 || ny < 0 || nx > w || ny > w) continue;
                    int nc = ny * stride + nx;
                    if (!isRaised[nc] || landing[nc] >= 0) continue;
                    landing[nc] = landing[cell];
                    queue.Add(nc);
                }
            }
            if (RuleLog.IsOn())
                RuleLog.Every("HeightWalls.NearestOpenCells:done", 2d, string.Format("HeightWalls.NearestOpenCells: returns landings for {0} of {1} raised cells", queue.Count, raisedCells.Count));
            return landing;
        }

        /// <summary>
        /// The sum of the first n depths. Accumulated in double, so the rounding stays far below
        /// the ledger's 0.001 m3 tolerance even over 129^2 cells; the caller multiplies by the cell
        /// area for m3.
        /// </summary>
        internal static double Sum(List<float> d, int n)
        {
            double s = 0;
            for (int i = 0; i < n; i++) s += d[i];
            if (RuleLog.IsOn())
                RuleLog.Every("HeightWalls.Sum", 2d, string.Format("HeightWalls.Sum(n={0}): returns {1:0.000}", n, s));
            return s;
        }
    }
}
