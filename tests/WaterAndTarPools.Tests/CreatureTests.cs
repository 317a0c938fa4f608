/*
 * Checks how pool fish and the pool jump behave in a dug, pumped pool. Pool builds each game, and
 * the tests drive it with host lines. They read positions back from the printed "where" lines with
 * regexes and judge them with TarPits.TrySample. PoolJump.Pressed is called directly. HarmonyLib's
 * AccessTools reaches PoolFish's private PickTarget, its State type and Fish's private fields.
 * Each test disposes its own Game through using.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DrainTarPit.Drain;
using HarmonyLib;
using UnityEngine;
using WaterAndTarPools.Drain;
using Xunit;

namespace WaterAndTarPools.Tests
{
    // Fish stay in pools, and a jump lifts the player out of a pool.
    public class CreatureTests
    {
        // A bowl of radius 6 and depth 3 at (10, 0) filled from its flat rim: surface about 38.8,
        // the water reaching about 3.4 m from the middle.
        private static Game Pool(string liquid)
        {
            // The caller owns the returned Game and must dispose it, as every test here does with
            // using.
            var g = new Game();
            // At the 0.5 m3 per stroke that Game writes into the config, 60 strokes pour 30 m3
            // into the bowl; the 35 s wait comes before any test reads the pool.
            g.Run("dig 10 0 6 3", "at 2 40 0", "aim 10 37 0", "pump " + liquid + " 60", "wait 35");
            return g;
        }

        private static Vector3 Vec(Match m, int first)
        {
            // Takes three consecutive capture groups as x, y, z; with first = 1 it reads groups 1
            // to 3 of a FishLine or waypoint match.
            return new Vector3(F(m.Groups[first].Value), F(m.Groups[first + 1].Value), F(m.Groups[first + 2].Value));
        }

        /// <summary>
        /// Uses the invariant culture so a printed "38.8" parses the same on any machine locale.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Matches an optional minus sign then digits and dots only, so a comma or an exponent
        /// would not match.
        /// </summary>
        private const string Num = @"(-?[\d.]+)";

        // The last "fish ... at (x, y, z) water W ..." line `where` printed.
        private static Match FishLine(string said)
        {
            // Groups 1 to 3 hold the position, group 4 the water value and group 5 the rest of the
            // line, where the first test looks for a waypoint.
            var all = Regex.Matches(said, @"fish Fish1\(Clone\) at \(" + Num + ", " + Num + ", " + Num + @"\) water " + Num + "(.*)");
            Assert.NotEmpty(all);
            // One Run can print several matching lines; the last match is the newest.
            return all[all.Count - 1];
        }

        private static bool InPoolWater(Vector3 p)
        {
            // True only for water that belongs to a pump pool, has positive depth and has p below
            // its top, so a fish on the bank or above the surface fails.
            return TarPits.TrySample(p, out LiquidVolume v, out float depth, out float top, LiquidType.Water)
                && TarPits.IsPumpPool(v) && depth > 0f && p.y < top;
        }

        private static void Throw(Fish f, Vector3 to)
        {
            f.transform.position = to;
            // Zeroing the velocity keeps the fish from carrying its old motion into the next
            // check.
            f.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        }

        [Fact]
        public void Fish_StaysInPoolWater_PutBackOnlyWithStayIn()
        {
            using (var g = Pool("water"))
            {
                g.Run("aim 11 38 0", "fish", "wait 60");
                var m = FishLine(g.Run("where"));
                var at = Vec(m, 1);
                Assert.DoesNotContain("OUT OF WATER", m.Value);
                Assert.True(InPoolWater(at), "fish at " + at + " after a minute");
                var wp = Regex.Match(m.Groups[5].Value, @"waypoint \(" + Num + ", " + Num + ", " + Num + @"\)");
                if (wp.Success) Assert.True(InPoolWater(Vec(wp, 1)), "waypoint " + wp.Value);

                // Out on the bank (as after a leap): KeepIn puts it back into the water at once.
                var fish = Object.FindObjectsByType<Fish>().Single();
                // x 16 is beyond the radius-6 bowl around x 10, just above the flat 40 m ground.
                var bank = new Vector3(16f, 40.2f, 0f);
                Throw(fish, bank);
                at = Vec(FishLine(g.Run("wait 1", "where")), 1);
                Assert.True(InPoolWater(at), "fish at " + at + " after the throw");

                // PoolFishStayIn off: it stays where it landed.
                g.Run("set Pools/PoolFishStayIn=false");
                // The same throw as before, but now the fish must still be out of water after 2 s.
                Throw(fish, bank);
                m = FishLine(g.Run("wait 2", "where"));
                Assert.Contains("OUT OF WATER", m.Value);
                Assert.False(InPoolWater(Vec(m, 1)));
            }
        }

        [Fact]
        public void Jump_ThreePressesAtEdgeLiftOut_TwoDoNot()
        {
            using (var g = Pool("water"))
            {
                // Two presses at the edge give no lift, and the last line reports the player still
                // in liquid.
                var said = g.Run("at 12.5 38.11 0", "jump 2");
                Assert.DoesNotContain("PoolJump: lift out", said);
                Assert.EndsWith("in liquid", said.Trim());

                // Waiting 4 s lets the earlier presses pass the 3 s window, so these three count
                // from zero.
                said = g.Run("wait 4", "at 12.5 38.11 0", "jump 3");
                var lift = Regex.Match(said, @"PoolJump: lift out of DTP_WaterPool\S* from y " + Num + " to " + Num);
                Assert.True(lift.Success, said);
                float from = F(lift.Groups[1].Value), to = F(lift.Groups[2].Value);
                // Compares to one decimal place, so the lift must be about 2 m.
                Assert.Equal(2f, to - from, 1);   // PoolJumpHeight

                // The player rises about that high, towards the edge (+x), out of the water.
                var top = new Vector3(0f, float.MinValue, 0f);
                // Samples ten times, 0.1 s apart, and keeps the highest position seen.
                for (var i = 0; i < 10; i++)
                {
                    var p = Regex.Match(g.Run("wait 0.1", "where"), @"player at \(" + Num + ", " + Num + ", " + Num + @"\)");
                    var v = Vec(p, 1);
                    if (v.y > top.y) top = v;
                }
                Assert.True(top.y > from + 1.6f, "highest " + top);
                Assert.True(top.x > 13.5f, "highest " + top);
                Assert.DoesNotContain("in liquid", g.Run("where"));
            }
        }

        [Fact]
        public void PoolJump_CountsOnlyUnbrokenPressesAtTheEdge()
        {
            using (var g = Pool("tar"))
            {
                var p = Player.m_localPlayer;
                var edge = new Vector3(12.5f, 38.11f, 0f);
                var middle = new Vector3(10f, 37f, 0f);
                var dry = new Vector3(2f, 40f, 0f);
                var results = new List<int>();
                // Each entry is what PoolJump.Pressed returned right after the player was moved to
                // that spot.
                void Press(Vector3 at) { p.StandAt(at); results.Add(PoolJump.Pressed(p)); }

                // The middle of the pool or dry ground resets the count.
                foreach (var at in new[] { middle, edge, edge, middle, edge, edge, dry, edge, edge })
                    Press(at);
                // A middle or dry press comes before every run of presses, and no run reaches
                // three edge presses in a row, so every result is 0.
                Assert.All(results, r => Assert.Equal(0, r));

                // Presses older than 3 s drop out.
                StandInEngine.RunSeconds(3.5f);
                results.Clear();
                foreach (var at in new[] { edge, edge, edge })
                    Press(at);
                // Only the third unbroken edge press returns 1.
                Assert.Equal(new[] { 0, 0, 1 }, results);
                StandInEngine.RunSeconds(2f);

                // PoolJumpBoost off: nothing counts.
                g.Run("set Pools/PoolJumpBoost=false");
                results.Clear();
                foreach (var at in new[] { edge, edge, edge })
                    Press(at);
                Assert.All(results, r => Assert.Equal(0, r));
            }
        }

        [Fact]
        public void PoolFish_PickTarget_DeepAtTargetAndHalfway()
        {
            using (var g = Pool("water"))
            {
                var pick = AccessTools.Method(typeof(PoolFish), "PickTarget");
                var stateType = AccessTools.Inner(typeof(PoolFish), "State");
                // FieldRefAccess returns a by-ref accessor, so lines like jumping(fish) = true
                // write the private field.
                var waypoint = AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");
                var haveWaypoint = AccessTools.FieldRefAccess<Fish, bool>("m_haveWaypoint");
                var jumping = AccessTools.FieldRefAccess<Fish, bool>("m_isJumping");
                Assert.True(PoolFish.PoolSurface(new Vector3(10f, 38f, 0f), out float surface, out _));
                object NewState()
                {
                    // Each NewState is a fresh State with only Surface set.
                    var st = System.Activator.CreateInstance(stateType);
                    AccessTools.Field(stateType, "Surface").SetValue(st, surface);
                    return st;
                }
                // Gives the pool surface at (x, z) minus the solid height found from 1 m above it,
                // or -1 where no pool surface is found.
                float Depth(float x, float z)
                {
                    if (!PoolFish.PoolSurface(new Vector3(x, surface, z), out float s, out _)) return -1f;
                    ZoneSystem.instance.GetSolidHeight(new Vector3(x, s, z), out float ground, 1);
                    return s - ground;
                }

                // Spawned in the middle, now at the waterline on the +x side: targets on that side
                // are deep enough but the way there is not.
                var fish = StandInWorld.SpawnFish(new Vector3(10f, surface - 1f, 0f));
                fish.m_swimRange = 4f;
                fish.transform.position = new Vector3(13.3f, surface - 0.1f, 0f);
                var state = NewState();
                // A fixed seed makes the 100 picks repeat the same way on every run.
                UnityEngine.Random.InitState(7);
                var picked = 0;
                for (var i = 0; i < 100; i++)
                {
                    if (!(bool)pick.Invoke(null, new object[] { fish, state, Time.time })) continue;
                    picked++;
                    var t = waypoint(fish);
                    // The range is measured from the spawn point (10, 0), not from the current x
                    // of 13.3.
                    Assert.True(new Vector2(t.x - 10f, t.z).magnitude <= fish.m_swimRange + 1e-3f, "target " + t);
                    float d = Depth(t.x, t.z);
                    Assert.True(d >= fish.m_minDepth, "target " + t + " only " + d + " m deep");
                    // The point halfway between the fish at (13.3, 0) and the target must also be
                    // at least m_minDepth deep.
                    Assert.True(Depth((t.x + 13.3f) * 0.5f, t.z * 0.5f) >= fish.m_minDepth, "halfway to " + t);
                    // The target's depth below the surface lies between m_minDepth and the larger
                    // of m_minDepth and the smaller of m_maxDepth and the local depth minus the
                    // fish's height.
                    Assert.InRange(surface - t.y, fish.m_minDepth - 1e-3f,
                        Mathf.Max(fish.m_minDepth, Mathf.Min(fish.m_maxDepth, d - fish.m_height)) + 1e-3f);
                }
                // More than 10 of the 100 calls must find a target.
                Assert.True(picked > 10, "picked " + picked);

                // While it jumps the target stays: true only for the one set here.
                var kept = waypoint(fish);
                jumping(fish) = true;
                // While jumping, only the state used for the loop's picks returns true; a fresh
                // state returns false, and the waypoint stays unchanged.
                Assert.True((bool)pick.Invoke(null, new object[] { fish, state, Time.time }));
                Assert.False((bool)pick.Invoke(null, new object[] { fish, NewState(), Time.time }));
                Assert.Equal(kept, waypoint(fish));
                jumping(fish) = false;

                // No pool water within its range: no target at all.
                var far = StandInWorld.SpawnFish(new Vector3(-20f, 40.3f, 20f));
                far.m_swimRange = 4f;
                // The flag is set beforehand so the test can show that a failed pick clears it.
                haveWaypoint(far) = true;
                Assert.False((bool)pick.Invoke(null, new object[] { far, NewState(), Time.time }));
                Assert.False(haveWaypoint(far));
            }
        }
    }
}
