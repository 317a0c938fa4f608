// Pumped tar and water settling in pools: each through the plug-in as the host starts
// it, then the rules the jobs rest on (HeightField's fill, RunoffMath, the deposit request checks).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Drain;
using Xunit;

namespace WaterAndTarPools.Tests
{
    /// <summary>
    /// Every test builds a Game in a using block, drives it with script lines through g.Run, and
    /// checks the pools in TarPits.All and the text the run logged. Scripts that need the pool logs
    /// first switch on DebugLog/Enable, and some also Debug/DebugLog.
    /// </summary>
    public class PoolJobTests
    {
        /// <summary>
        /// Ordering by world x makes the result stable. In the ditch tests index 0 is the pool the
        /// pump made at x = 10, and index 1 is the pool further along +x that runoff fed.
        /// </summary>
        private static LiquidVolume[] Pools(PumpLiquid liquid)
        {
            return TarPits.All.Where(v => v != null && TarPits.LiquidOf(v) == liquid).OrderBy(v => v.transform.position.x).ToArray();
        }

        // The highest liquid surface in the pool (world y), over points at least 5 cm deep.
        private static float Level(LiquidVolume v)
        {
            // Heights and depths are parallel per-point lists, and the heights are relative to the
            // pool's transform, so the result is shifted by transform.position.y at the end.
            List<float> h = TarPits.Heights(v), d = TarPits.Depths(v);
            // If no point is deeper than 5 cm, top stays at negative infinity and so does the
            // returned level. That makes an empty pool fail any InRange or Equal check on its
            // level.
            float top = float.NegativeInfinity;
            // Example: a point at height -1.2 holding 0.4 m gives top = -0.8, and a pool whose
            // transform sits at y = 40 then reports a level of 39.2.
            for (int i = 0; i < d.Count; i++) if (d[i] > 0.05f) top = Mathf.Max(top, h[i] + d[i]);
            return v.transform.position.y + top;
        }

        // A ditch along +x from x = 10 to 34: overlapping bowls 2 m apart, each 10 cm deeper.
        private static string[] Ditch()
        {
            // i runs from 0 to 12, so the last line is "dig 34 0 2 2.2". The invariant format
            // keeps the decimal point as '.' whatever the machine's culture, so the script parser
            // always sees 1.1 and not 1,1.
            return Enumerable.Range(0, 13).Select(i => FormattableString.Invariant($"dig {10 + 2 * i} 0 2 {1 + 0.1f * i}")).ToArray();
        }

        /// <summary>
        /// The pump stands at (6, 40, 0) and aims down at (10, 38, 0), the shallow first bowl of
        /// the ditch. Both ditch tests pour from this spot.
        /// </summary>
        private static readonly string[] PourIntoDitch = { "at 6 40 0", "aim 10 38 0" };

        [Fact]
        public void PoolPrefabs_AreClonesOfTheGamesTarSizedByTheSettings()
        {
            // The callback writes the plug-in's config file into the config folder before the game
            // starts, so the pools are registered with a pool size of 8 and cells of 0.5 m.
            using (var g = new Game(cfg => File.WriteAllText(Path.Combine(cfg, "com.velvemex.WaterAndTarPools.cfg"), "[Pools]\nWaterPoolSize = 8\nLiquidCellSize = 0.5\n")))
            {
                // The registration log gives each prefab's cell count and cell size. For
                // DTP_WaterPool2, 16 cells of 0.5 m make the 8 m of WaterPoolSize.
                Assert.Contains("TarPool: 'DTP_TarPool3' registered (clone of vanilla 'TarLiquid', 16x16 cells of 0.5 m).", g.Log);
                Assert.Contains("TarPool: 'DTP_WaterPool2' registered (clone of vanilla 'TarLiquid', 16x16 cells of 0.5 m).", g.Log);
                Assert.Contains("TarPool: 'DTP_WaterPool' registered (clone of vanilla 'TarLiquid', 48x48 cells of 0.5 m).", g.Log);
                Assert.Contains("TarPool: 'DTP_TarPool' registered (clone of vanilla 'TarLiquid', 32x32 cells of 0.5 m).", g.Log);
                Assert.Contains("TarPool: 'DTP_TarPool2' registered (clone of vanilla 'TarLiquid', 48x48 cells of 0.5 m).", g.Log);
                // The true argument lets Unity also search inactive children of the prefab.
                var water = ZNetScene.instance.GetPrefab("DTP_WaterPool2").GetComponentInChildren<LiquidVolume>(true);
                Assert.Equal(LiquidType.Water, water.m_liquidType);
                Assert.Equal(12f, water.m_maxDepth);
                Assert.Equal(LiquidType.Tar, ZNetScene.instance.GetPrefab("DTP_TarPool3").GetComponentInChildren<LiquidVolume>(true).m_liquidType);
            }
        }

        [Fact]
        public void PourIntoDugBowl_KeepsItsVolume_AndKeepsItOverAReload_AndTarJoinsAVanillaPit()
        {
            using (var g = new Game())
            {
                // Each block digs a 4 m bowl, aims into it from 4 m away, pumps 4 and waits 4 s.
                // Water goes at x = 10 and tar at x = -10, so the two pools cannot meet.
                var said = g.Run("set DebugLog/Enable=true", "set Debug/DebugLog=true",
                    "dig 10 0 4 2", "at 6 40 0", "aim 10 38 0", "pump water 4", "wait 4",
                    "dig -10 0 4 2", "at -6 40 0", "aim -10 38 0", "pump tar 4", "wait 4");
                // Assert.Single both checks that exactly one pool of that liquid exists and
                // returns it.
                var water = Assert.Single(Pools(PumpLiquid.Water));
                var tar = Assert.Single(Pools(PumpLiquid.Tar));
                // 4 pumped gives 2 m3, which is 0.5 m3 each. That is the same per-stroke amount
                // the 0.506 cap further down implies.
                Assert.Equal(2f, TarPits.TotalVolume(water), 2);
                Assert.Equal(2f, TarPits.TotalVolume(tar), 2);
                // The surface must settle between the aim height of 38 and the pump height of 40.
                Assert.InRange(Level(water), 38f, 40f);
                Assert.Contains("TarPool: new Water pool at", said);
                Assert.Contains("TarPool: new Tar pool at", said);
                Assert.Contains("(existing pool)", said);
                // The ledger line must read BALANCED, and no line anywhere may read UNBALANCED.
                Assert.Contains("| BALANCED |", said);
                Assert.DoesNotContain("UNBALANCED", said);

                // The owner saved the grids it marked dirty: the pools come back with their liquid.
                StandInWorld.Reload();
                // After the reload the engine runs 3 s so the pools are respawned and their grids
                // loaded before they are counted.
                StandInEngine.RunSeconds(3f);
                Assert.Equal(2f, TarPits.TotalVolume(Assert.Single(Pools(PumpLiquid.Water))), 2);
                Assert.Equal(2f, TarPits.TotalVolume(Assert.Single(Pools(PumpLiquid.Tar))), 2);

                // Tar poured where a vanilla tar pit holds tar goes into that pit, not a new pool.
                g.Run("dig 30 0 4 2");
                // A vanilla TarLiquid is placed in the new bowl at x = 30. It runs for 2 s first,
                // and its volume is read after that, so any tar it already holds is part of inPit.
                var pit = StandInWorld.Spawn("TarLiquid", new Vector3(30f, 38f, 0f), Quaternion.identity).GetComponent<LiquidVolume>();
                StandInEngine.RunSeconds(2f);
                float inPit = TarPits.TotalVolume(pit);
                // The pump stands 4 m before the pit and pumps 4, so the pit must gain 2 m3 and no
                // new tar pool may be logged.
                said = g.Run("at 26 40 0", "aim 30 38 0", "pump tar 4", "wait 4");
                Assert.Equal(inPit + 2f, TarPits.TotalVolume(pit), 2);
                Assert.DoesNotContain("TarPool: new Tar pool at", said);
            }
        }

        [Fact]
        public void PourThatIsNotStored_KeepsNothing()
        {
            using (var g = new Game())
            {
                // Three pours must each store nothing. The first is water with Water Storage off,
                // the second is tar with Enable Pools off, and the third is water aimed into the
                // sea. Each setting is switched back before the next pour.
                var said = g.Run("set DebugLog/Enable=true", "dig 10 0 4 2", "at 6 40 0", "aim 10 38 0",
                    "set General/Water Storage=false", "pump water 2", "wait 3",
                    "set General/Water Storage=true", "set General/Enable Pools=false", "pump tar 2", "wait 3",
                    "set General/Enable Pools=true",
                    // water landing in the sea joins it
                    "dig 40 0 10 20", "at 30 40 0", "aim 50 41.3 0", "pump water 2", "wait 4");
                // The log names the settings differently from the set commands ([General]
                // DepositWater for General/Water Storage). The assertion pins that wording as it
                // stands.
                Assert.Contains("Deposit: Water not deposited ([General] DepositWater off), it only pours out visually", said);
                Assert.Contains("Deposit: Tar not deposited, [General] Enable Mod or [Pools] Enable is off", said);
                Assert.DoesNotContain("TarPool: new", said);
                // The predicate checks that no live pool exists at all, so the pour into the sea
                // did not make one either.
                Assert.DoesNotContain(TarPits.All, v => v != null);
            }
        }

        [Fact]
        public void DepositRequests_AreCheckedAndCappedByThePoolOwner()
        {
            using (var g = new Game())
            {
                g.Run("set DebugLog/Enable=true", "dig 10 0 4 2", "at 6 40 0", "aim 10 38 0", "pump water 1", "wait 3");
                var pool = Assert.Single(Pools(PumpLiquid.Water));
                var nv = TarPits.Nview(pool);
                var at = pool.transform.position + new Vector3(1.5f, -1.5f, 0f);
                // This is the DTP_Deposit request layout: a point, a volume, a hop count and a
                // point again. Here the same point fills both point fields.
                Func<Vector3, float, int, ZPackage> pkg = (p, vol, hop) =>
                {
                    var z = new ZPackage();
                    z.Write(p); z.Write(vol); z.Write(hop); z.Write(p);
                    return z;
                };
                float before = TarPits.TotalVolume(pool);
                var nan = new Vector3(float.NaN, 0f, 0f);
                // This peer stands 100 m along x from the landing point.
                var far = StandInWorld.AddRemotePeer("far", at + new Vector3(100f, 0f, 0f), false);
                // Each request below breaks one rule and must be refused without changing the
                // volume. They are a NaN volume, a negative volume, hop 8, a NaN landing point, a
                // point 30 m away and off the grid, a sender id with no known peer, and a peer
                // more than 50 m away.
                nv.InvokeRPC("DTP_Deposit", pkg(at, float.NaN, 0));
                nv.InvokeRPC("DTP_Deposit", pkg(at, -1f, 1));
                nv.InvokeRPC("DTP_Deposit", pkg(at, 0.5f, 8));
                nv.InvokeRPC("DTP_Deposit", pkg(nan, 0.5f, 1));
                nv.InvokeRPC("DTP_Deposit", pkg(at + new Vector3(30f, 0f, 0f), 0.5f, 1));
                // 424242 was never added as a peer, so the owner cannot find who sent it.
                nv.StandInInvokeAsPeer(424242L, "DTP_Deposit", pkg(at, 0.5f, 1));
                nv.StandInInvokeAsPeer(far.m_uid, "DTP_Deposit", pkg(at, 0.5f, 1));
                // The tolerance is 3 decimals, so even a tiny deposit from any of the seven would
                // fail this check.
                Assert.Equal(before, TarPits.TotalVolume(pool), 3);
                var said = string.Join("\n", g.Lines);
                Assert.Contains("refused, bad volume NaN", said);
                Assert.Contains("refused, bad volume -1", said);
                Assert.Contains("(hop 8) refused, hop out of range", said);
                Assert.Contains("refused, landing point is NaN", said);
                Assert.Contains("is outside the grid", said);
                Assert.Contains("refused, unknown peer", said);
                Assert.Contains("refused, sender farther than 50 m", said);

                // A volume above one stroke is capped at VolumePerStroke x 1.01 + 0.001; a second
                // first-hop request from the same sender within 0.2 s is throttled.
                nv.InvokeRPC("DTP_Deposit", pkg(at, 10f, 0));
                // This is a second first-hop request from the same sender straight after the last
                // one, inside the 0.2 s window, so it adds nothing.
                nv.InvokeRPC("DTP_Deposit", pkg(at, 0.5f, 0));
                // The 10 m3 request is cut to 0.5 × 1.01 + 0.001 = 0.506, and the throttled 0.5
                // adds 0.
                Assert.Equal(before + 0.506f, TarPits.TotalVolume(pool), 3);
                Assert.Contains(" throttled (", string.Join("\n", g.Lines));
            }
        }

        [Fact]
        public void Runoff_ContinuesPastTheGridEdgeIntoTheNextPool_UnlessTurnedOff()
        {
            using (var g = new Game())
            {
                // The ditch is dug in its own run so the debug log captured in said covers only
                // the pour.
                g.Run(Ditch());
                var said = g.Run(new[] { "set DebugLog/Enable=true" }.Concat(PourIntoDitch).Concat(new[] { "pump water 2", "wait 4" }).ToArray());
                var pools = Pools(PumpLiquid.Water);
                // Pumping 2 gives 1 m3. Nearly all of it must leave the pump's pool over the grid
                // edge and settle in one further pool down the ditch.
                Assert.Equal(2, pools.Length);
                Assert.InRange(TarPits.TotalVolume(pools[0]), 0f, 0.05f);
                Assert.InRange(TarPits.TotalVolume(pools[1]), 0.95f, 1f);
                // Only the pool created by runoff carries the DTP_runoff flag in its ZDO. The
                // pump's pool does not.
                Assert.True(TarPits.Nview(pools[1]).GetZDO().GetBool("DTP_runoff"));
                Assert.False(TarPits.Nview(pools[0]).GetZDO().GetBool("DTP_runoff"));
                Assert.Contains("reached the edge of the grid (continues into the next pool)", said);
                Assert.Contains("(hop 1)", said);
                // a chain is cut after hop 6
                Assert.False(TarPool.Continue(pools[0], pools[0].transform.position + new Vector3(12f, 0f, 0f), 1f, TarPool.MaxRunoffHops + 1, Vector3.zero, Vector3.zero));

                // Once runoff is off, liquid reaching the edge is thrown away, so the second pool
                // keeps its volume and no third pool appears.
                float next = TarPits.TotalVolume(pools[1]);
                said = g.Run("set Pools/PoolRunoff=false", "pump water 2", "wait 4");
                Assert.Contains("reached the edge of the grid (discarded)", said);
                Assert.Equal(next, TarPits.TotalVolume(pools[1]), 2);
                Assert.Equal(2, Pools(PumpLiquid.Water).Length);
            }
        }

        [Fact]
        public void TinyRunoffPool_IsRemovedAfterItsGraceTime()
        {
            using (var g = new Game())
            {
                g.Run(Ditch());
                // Pumping 1 sends 0.5 m3 down the ditch. After 30 s the runoff pool still exists,
                // so the grace time has not yet run out.
                g.Run(new[] { "set DebugLog/Enable=true" }.Concat(PourIntoDitch).Concat(new[] { "pump water 1", "wait 30" }).ToArray());
                var pools = Pools(PumpLiquid.Water);
                Assert.Equal(2, pools.Length);
                // 40 s more must remove the runoff pool, because it holds 0.50 m3, which is below
                // the 1 m3 it needs to stay.
                var said = g.Run("wait 40");
                Assert.Contains("removed: it kept only 0.50 m3 (< 1 m3)", said);
                // the pool the pump made stays, however little it holds
                Assert.Equal(pools[0], Assert.Single(Pools(PumpLiquid.Water)));
            }
        }

        [Fact]
        public void PoolUpkeep_ShedsFilmsKeepsTheLedger_AndForgetsADestroyedPool()
        {
            using (var g = new Game())
            {
                // On flat ground the pour spreads into a film that evaporates.
                var said = g.Run("set DebugLog/Enable=true", "set Debug/DebugLog=true", "at 6 40 0", "aim 10 38 0", "pump water 1", "wait 6");
                // On undug ground the whole 0.5 m3 spreads thin, slides off or evaporates within 6
                // s, leaving 0.
                var pool = Assert.Single(Pools(PumpLiquid.Water));
                Assert.Equal(0f, TarPits.TotalVolume(pool), 3);
                // The last count must be at least 1, so some points must really evaporate.
                Assert.Matches(@"films - \d+ points slid down, \d+ ran off the grid border \([0-9.]+ m3\), [1-9]\d* evaporating", said);
                Assert.Contains("CHECKPOINT film total", said);
                Assert.Contains(": SERIES total", said);

                // "cleanpools small 1" removes pump pools smaller than 1 m. The dry pool
                // qualifies.
                said = g.Run("dtp cleanpools small 1", "wait 1");
                Assert.Empty(Pools(PumpLiquid.Water));
                Assert.Contains("pool destroyed / unloaded while active", said);
                // Each per-pool table, the shed timers, budgets, wall memos, ledger books and
                // pending deposits, must drop the destroyed pool so none of them keeps an entry
                // for it.
                Assert.False(PoolFilms.ShedTimers.ContainsKey(pool));
                Assert.False(TarPitStats.Budgets.ContainsKey(pool));
                Assert.False(TarPitWalls.Memos.ContainsKey(pool));
                Assert.False(TarPitLedger.Books.ContainsKey(pool));
                Assert.False(TarPitDeposit.PendingDeposits.ContainsKey(pool));
            }
        }

        [Fact]
        public void WallRing_HoldsLiquidUpToItsTop_AndMissedRaysGetTheGround()
        {
            using (var g = new Game())
            {
                // Each stroke is 2 m3 here. The bowl is 2 m wide and 0.5 m deep, and the negative
                // depth raises a 15 m mound at x = 19 inside the grid.
                var lines = new List<string> { "set DebugLog/Enable=true", "set Pump/VolumePerStroke=2", "dig 10 0 2 0.5",
                    // a 15 m mound in the grid: rays from above the pool start inside it and miss
                    "dig 19 0 1.5 -15" };
                // Stone walls (2 x 1 x 1 m) round the bowl, built from above so no wall is in the way.
                foreach (var xz in new[] { "8 -2.5", "10 -2.5", "12 -2.5", "8 2.5", "10 2.5", "12 2.5",
                    "7.5 -1.5", "7.5 -0.5", "7.5 0.5", "7.5 1.5", "12.5 -1.5", "12.5 -0.5", "12.5 0.5", "12.5 1.5" })
                    lines.AddRange(new[] { "at 10 46 0", "aim " + xz.Replace(" ", " 40 "), "build stone_wall_2x1" });
                // Pumping 12 gives 24 m3, far more than the walled bowl holds, so the rest must be
                // removed at the rim.
                lines.AddRange(new[] { "at 9 40 0", "aim 11 39.6 0", "pump water 12", "wait 10" });
                var said = g.Run(lines.ToArray());
                // All 14 wall pieces must be placed. Each pair becomes an aim at y = 40, for
                // example "8 -2.5" becomes "aim 8 40 -2.5".
                Assert.Equal(14, said.Split('\n').Count(l => l.StartsWith("placed stone_wall_2x1")));
                var pool = Assert.Single(Pools(PumpLiquid.Water));
                // The surface stops at 41, which is the height the walls' tops give.
                Assert.Equal(41f, Level(pool), 2);
                Assert.Contains("m3 removed at the rim", said);
                Assert.Matches(@"\d+ cells raised by built pieces", said);
                Assert.Matches(@"\d+ of \d+ missed-ray ground heights corrected", said);
                // A non-empty DTP_walls string shows the wall memo was written to the pool's ZDO.
                Assert.NotEqual("", TarPits.Nview(pool).GetZDO().GetString("DTP_walls"));

                // The wall memo comes back from the pool's ZDO with the world.
                var from = g.Lines.Count;
                StandInWorld.Reload();
                StandInEngine.RunSeconds(3f);
                Assert.Matches(@"[1-9]\d* remembered wall cells restored", string.Join("\n", g.Lines.Skip(from)));
                Assert.Equal(41f, Level(Assert.Single(Pools(PumpLiquid.Water))), 2);
            }
        }

        [Fact]
        public void HeightField_FillsTheBasinToItsRim_ThenRemovesOrHandsOnTheRest()
        {
            // 8 x 8 cells: a pit 1 m deep inside the two-cell border, 25 points; one border point
            // lower (a notch) at 0.1 m below the rest.
            const int w = 8, s = w + 1;
            // Each case gets a new list because the buried case changes the centre height.
            Func<List<float>> heights = () =>
            {
                // Point i sits at x = i % s and y = i / s. Points with x and y both in 2..6 are
                // the pit at -1, which is 5 × 5 = 25 points.
                var h = Enumerable.Range(0, s * s).Select(i => i % s >= 2 && i % s <= 6 && i / s >= 2 && i / s <= 6 ? -1f : 0f).ToList();
                // 4 × 9 + 1 = 37 is point x = 1, y = 4, a border point next to the pit.
                h[4 * s + 1] = -0.1f;
                return h;
            };
            // Point 40 is x = 4, y = 4, the middle of the pit.
            int centre = 4 * s + 4;
            var zero = Enumerable.Repeat(0f, s * s).ToList();

            // The rim is set by the notch, the lowest point around the pit, and is raised by
            // MinSpillDepth.
            var basin = HeightField.FindBasin(zero, heights(), w, centre, float.NegativeInfinity);
            Assert.Equal(-0.1f + HeightField.MinSpillDepth, basin.Rim, 4);
            Assert.Equal(25, basin.Cells);
            Assert.True(basin.Enclosed);

            // within the basin: all kept, one level
            var h1 = heights(); var d1 = zero.ToList();
            // 10 m3 poured at point 30 (x = 3, y = 3) spreads to one level. 10 / 25 = 0.4 m, so
            // each point counts as 1 m2 here.
            var r = HeightField.Fill(d1, h1, w, 3 * s + 3, 10f, new HeightField.FillOptions { RimDisappear = true });
            Assert.Equal(10f, r.Retained, 4);
            Assert.Equal(0.4f, d1[centre], 4);
            Assert.Equal(0.4f, d1[6 * s + 6], 4);

            // over the rim, walled mode: full to the rim, the rest removed
            r = HeightField.Fill(d1, h1, w, centre, 30f, new HeightField.FillOptions { RimDisappear = true });
            Assert.Equal(-0.06f, h1[centre] + d1[centre], 3);
            Assert.True(r.RimRemoved > 10f);
            Assert.Equal(0f, r.ToEdge);
            Assert.Equal(r.Poured, r.Accounted, 3);

            // open mode: the rest runs to the grid edge at the notch, for the next pool
            var h2 = heights(); var d2 = zero.ToList();
            // In open mode the same overflow of roughly 16.5 leaves through the notch and is
            // reported there, with nothing removed at the rim.
            r = HeightField.Fill(d2, h2, w, centre, 40f, new HeightField.FillOptions { RimDisappear = false });
            Assert.True(r.ToEdge > 10f);
            Assert.Equal(4 * s + 1, r.EdgeCell);
            Assert.Equal(0f, r.RimRemoved);
            Assert.Equal(r.Poured, r.Accounted, 3);

            // buried points hold nothing: a landing on one moves to the nearest open point
            var h3 = heights(); var d3 = zero.ToList();
            // At -20 the centre is below Buried (-5), so it holds nothing and the 1 m3 must start
            // at another point and be kept in full.
            h3[centre] = -20f;
            r = HeightField.Fill(d3, h3, w, centre, 1f, new HeightField.FillOptions { Buried = -5f });
            Assert.NotEqual(centre, r.Start);
            Assert.Equal(0f, d3[centre]);
            Assert.Equal(1f, r.Kept, 4);
        }

        [Fact]
        public void RunoffMath_StopsFarAwayBackflowAndTheSea()
        {
            // The counter shows when Decide asks about the sea. It stays 0 through both refusals,
            // so the sea is asked about only once the distance and flow-back checks have passed.
            int seaAsked = 0;
            Func<bool> sea = () => { seaAsked++; return false; };
            string why;
            Assert.False(RunoffMath.Decide(20.5f, 10f, sea, out why));
            Assert.StartsWith("stops 20.5 m from where it was poured", why);
            Assert.False(RunoffMath.Decide(8.2f, 8f, sea, out why));
            Assert.Contains("flow back", why);
            Assert.Equal(0, seaAsked);
            // 8.3 against 8 passes where 8.2 against 8 did not, and a run that continues leaves
            // why empty.
            Assert.True(RunoffMath.Decide(8.3f, 8f, sea, out why));
            Assert.Equal("", why);
            Assert.False(RunoffMath.Decide(9f, 1f, () => true, out why));
            Assert.Contains("reached the sea", why);
        }
    }
}
