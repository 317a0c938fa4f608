using System.Collections.Generic;
using System.Linq;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Drain;
using Xunit;

namespace WaterAndTarPools.Tests
{
    // The classes written for the build: PoolFilms, PoolDebug's size rule, HeightWalls.
    public class OwnCodeTests
    {
        // An empty pump pool centred at (x, z) on the stand-in ground, its heights measured.
        private static LiquidVolume Pool(Game g, float x, float z)
        {
            var v = TarPoolDebug.SpawnForTest(new Vector3(x, 40f, z));
            g.Run("wait 0.5");
            Assert.True(PoolDebug.Ready(v));
            return v;
        }

        // The grid point nearest to a world point (x, z).
        private static int Cell(LiquidVolume v, float x, float z)
        {
            var p = TarPits.ToGrid(v, new Vector3(x, 0f, z));
            return Mathf.RoundToInt(p.y) * (v.m_width + 1) + Mathf.RoundToInt(p.x);
        }

        [Fact]
        public void ShedFilms_SlopeFilmSlidesToLowerCell_LoneFlatFilmEvaporatesOnlyWhenSwitchedOn()
        {
            using (var g = new Game())
            {
                g.Run("dig 6 0 2 1");
                var v = Pool(g, 0f, 0f);
                var d = PoolDebug.DepthList(v);
                var h = PoolDebug.HeightList(v);
                int slope = Cell(v, 7.5f, 0f), lower = slope - 1, flat = Cell(v, -6f, 0f);
                Assert.True(h[lower] < h[slope] - 0.05f);

                d[slope] = 0.02f;
                d[flat] = 0.02f;
                PoolFilms.ShedFilms(v, 0.6f);
                Assert.Equal(0f, d[slope], 4);
                Assert.Equal(0.02f, d[lower], 4);
                Assert.Equal(0f, d[flat], 4);
                Assert.True(TarPitStats.BudgetOf(v).Evap > 0f);

                g.Run("set Pools/PoolFilmEvaporates=false");
                d[flat] = 0.02f;
                PoolFilms.ShedFilms(v, 0.6f);
                Assert.Equal(0.02f, d[flat], 4);
            }
        }

        [Fact]
        public void RemoveSmallPumpPools_RemovesOnlyPoolsBelowTheSize()
        {
            using (var g = new Game())
            {
                var one = Pool(g, 0f, 0f);
                var two = Pool(g, 40f, 0f);
                // 0.3 m deep: one wet point spans 0.25 m; two in a column span 0.5 m.
                PoolDebug.DepthList(one)[Cell(one, 0f, 0f)] = 0.3f;
                var d = PoolDebug.DepthList(two);
                d[Cell(two, 40f, 0f)] = 0.3f;
                d[Cell(two, 40f, 0.25f)] = 0.3f;

                var lines = PoolDebug.RemoveSmallPumpPools(0.5f);
                g.Run("wait 0.1");
                Assert.Equal(2, lines.Count);
                Assert.Contains("liquid spans 0.25 m (< 0.50 m)", lines[0]);
                Assert.StartsWith("cleanpools small: removed 1 of 2 pump pools smaller than 0.50 m; kept 1 as big or bigger", lines[1]);
                Assert.DoesNotContain(one, TarPits.All);
                Assert.Contains(two, TarPits.All);
            }
        }

        [Fact]
        public void NearestOpenCells_RaisedCellsLandOnTheOpenCellFewestStepsAway()
        {
            // w = 4: 5 x 5 points, index y * 5 + x; a raised 3 x 3 block at x, y = 1..3.
            var raised = new bool[25];
            var cells = new List<int> { 6, 7, 8, 11, 12, 13, 16, 17, 18 };
            foreach (var c in cells) raised[c] = true;
            var to = HeightWalls.NearestOpenCells(raised, cells, 4);
            Assert.Equal(5, to[6]);     // first open neighbour in the order +x, -x, +y, -y
            Assert.Equal(2, to[7]);
            Assert.Equal(14, to[13]);
            Assert.Equal(22, to[17]);
            Assert.Equal(2, to[12]);    // walled in: two steps, via the first cell reaching it
            Assert.Equal(-1, to[0]);    // open cells have no landing

            // Nothing open: no landing anywhere.
            var all = Enumerable.Range(0, 25).ToList();
            Assert.All(HeightWalls.NearestOpenCells(Enumerable.Repeat(true, 25).ToArray(), all, 4), t => Assert.Equal(-1, t));
        }
    }
}
