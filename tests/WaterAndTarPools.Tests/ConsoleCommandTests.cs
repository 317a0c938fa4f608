// The console commands Plugin hands to DrainTarPit's `dtp`: dtp ptest, dtp meshdump
// and dtp cleanpools, typed as a player would, plus the argument rules they read.
using System.IO;
using System.Linq;
using DrainTarPit.Drain;
using Xunit;

namespace WaterAndTarPools.Tests
{
    public class ConsoleCommandTests
    {
        private static int PumpPools() => TarPits.All.Count(v => v != null && TarPits.IsPumpPool(v));

        // A water pump pool in a dug bowl at (10, 0), poured from flat ground beside it.
        private static void BowlPool(Game g, int strokes)
        {
            g.Run("dig 10 0 4 2", "at 4 40 0", "aim 10 38 0", "pump water " + strokes, "wait " + (strokes * 0.5f + 2f));
        }

        [Fact]
        public void PtestShapeGap_KeepsThePourWritesTheReportAndRemovesItsTank()
        {
            using (var g = new Game())
            {
                var said = g.Run("dtp ptest shape gap", "dtp ptest shape gap", "wait 25");
                Assert.Contains("ptest: a test is already running", said);
                // 6 strokes of 0.5 m3 spread thin over the tank's flat floor: a shallow pool the
                // walls hold, not a film that evaporates.
                Assert.Contains("shape gap water rim0: PASS - poured 3.00, capacity 7.22, in tank 3.00", said);
                Assert.Contains("evap 0.00", said);
                var report = File.ReadAllText(Path.Combine(g.ConfigDir, "WaterAndTarPools.PoolTests.txt"));
                Assert.Contains("=== SHAPE GAP WATER RIM0", report);
                Assert.Contains("SHAPE RESULT shape gap water rim0: PASS", report);
                Assert.Equal(0, PumpPools());
                Assert.DoesNotContain("ptest: FAILED", g.Log);
            }
        }

        [Fact]
        public void Meshdump_WritesTheGridAroundTheCrosshairOrSaysWhatIsMissing()
        {
            using (var g = new Game())
            {
                BowlPool(g, 6);
                var said = g.Run("dtp meshdump 2");
                var file = Path.Combine(g.ConfigDir, "WaterAndTarPools.MeshDump.txt");
                Assert.Contains("meshdump: 25 of 25 points written (expected 25) to " + file, said);
                var lines = File.ReadAllLines(file);
                Assert.StartsWith("# DrainTarPit meshdump ", lines[0]);
                Assert.Equal("gx,gy,worldX,worldZ,groundRel,depth,wallTopRel,gameY,drawnY,drawnMinusLevelCm", lines[1]);
                Assert.Equal(25, lines.Skip(2).Count(l => l.Length > 0));
                Assert.Contains("meshdump: no pump pool covers", g.Run("aim 40 40 0", "dtp meshdump"));
                Assert.Contains("meshdump: the crosshair points at nothing within 80 m", g.Run("aim 4 45 40", "dtp meshdump"));
            }
        }

        [Fact]
        public void Cleanpools_RemovesJunkPoolsThenSmallPumpPools()
        {
            using (var g = new Game())
            {
                // One stroke on flat open ground: the lone film evaporates and leaves an empty pool.
                g.Run("aim 0 40 8", "pump water 1", "wait 3");
                g.Run("dig -20 0 1.5 0.6", "at -20 40 -4", "aim -20 39.5 0", "pump water 1", "wait 3");
                Assert.Equal(2, PumpPools());
                var junk = g.Run("dtp cleanpools");
                Assert.Contains("empty (no wet point)", junk);
                Assert.Contains("cleanpools: removed 1 junk pool(s) of 2 pump pools", junk);
                var small = g.Run("dtp cleanpools small 3");
                Assert.Contains("liquid spans 2.00 m (< 3.00 m), 0.50 m3", small);
                Assert.Contains("cleanpools small: removed 1 of 1 pump pools smaller than 3.00 m", small);
                Assert.Equal(0, PumpPools());
            }
        }

        [Fact]
        public void Arguments_PtestArgMeshdumpCountAndCleanpoolsSize()
        {
            // ptest: invariant floats, anything else (a comma, a word, nothing) the default.
            Assert.Equal(2.5f, WaterAndTarPools.Debug.PoolTests.Arg(new[] { "pour", "2.5" }, 1, 10f));
            Assert.Equal(10f, WaterAndTarPools.Debug.PoolTests.Arg(new[] { "pour", "0,5" }, 1, 10f));
            Assert.Equal(10f, WaterAndTarPools.Debug.PoolTests.Arg(new[] { "pour", "x" }, 1, 10f));
            Assert.Equal(0.5f, WaterAndTarPools.Debug.PoolTests.Arg(new[] { "pour" }, 2, 0.5f));
            using (var g = new Game())
            {
                Assert.Contains("dtp ptest watch [sec] | pour [n] [interval]", g.Run("dtp ptest bogus"));
                Assert.Contains("shape blob water rim0: FAILED - unknown shape (closed, gap, mixed, pillars, island, inside)", g.Run("dtp ptest shape blob", "wait 1"));
                Assert.Contains("walls blob: FAILED - use open | thick | submerged | full | real", g.Run("dtp ptest walls blob", "wait 1"));
                BowlPool(g, 4);
                // meshdump: no number gives 6 (13 x 13), below 1 gives 1, above 24 gives 24.
                Assert.Contains("meshdump: 169 of 169 points written (expected 169)", g.Run("dtp meshdump abc"));
                Assert.Contains("meshdump: 9 of 9 points written (expected 9)", g.Run("dtp meshdump -5"));
                Assert.Contains("meshdump: 2401 of 2401 points written (expected 2401)", g.Run("dtp meshdump 30"));
                // cleanpools small: a comma reads as a dot, a bad size is 1, the floor is 0.01.
                Assert.Contains("smaller than 0.50 m", g.Run("dtp cleanpools small 0,5"));
                Assert.Contains("smaller than 1.00 m", g.Run("dtp cleanpools small abc"));
                Assert.Contains("smaller than 0.01 m", g.Run("dtp cleanpools SMALL -3"));
                Assert.Equal(1, PumpPools());
            }
        }
    }
}
