/*
 * Logs pool-test snapshots. Sample measures one pool through PoolSnapshot.Take and writes one line
 * of totals and grid statistics to the test output. It also compares the reading with the state
 * kept in an Obs record to flag revision changes, saves and unexplained volume drops. The same Obs
 * must be passed to every sample of a run, since its fields carry the previous snapshot, pour
 * amount and revision values between calls. AllWater adds the total of all loaded water pools as
 * context.
 */
using System.Text;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;
using WaterAndTarPools.Drain;

namespace WaterAndTarPools.Debug
{
    /// <summary>
    /// Pool-test snapshot logging. Each sample reads the pool's own grid; nothing here writes
    /// game state.
    /// </summary>
    internal static class PoolObserver
    {
            // a volume drop (m3) between snapshots smaller than this is not reported as an event.
            private const float DropEvent = 0.3f;

            /// <summary>what one observation call knows about its run so far.</summary>
            internal sealed class Obs
            {
                public string Label;
                /// <summary>the pool under observation.</summary>
                public LiquidVolume V;

                /// <summary>the solid under test, or null for a snapshot without an obstacle.</summary>
                public PoolTankTests.Tank Tank;
                /// <summary>
                /// T0 is subtracted from the current game time for the t column. Poured is the
                /// cumulative amount the caller has poured so far.
                /// </summary>
                public float T0, Poured;
                /// <summary>
                /// NaN means no expected level is known, and the exp column is left out.
                /// </summary>
                public float Expected = float.NaN;
                public PoolSnapshot.Snap Last;
                /// <summary>the landing point, where one exists.</summary>
                public bool HasLand;
                public Vector3 Land;
                public float PouredAtLast;
                /// <summary>
                /// MinValue marks that no valid sample has set the revision baselines yet, so the
                /// first valid sample reports no revision events.
                /// </summary>
                public long PrevOwn = long.MinValue, PrevZdo = long.MinValue;
                public int PrevBytes = int.MinValue, PrevHash;
                /// <summary>
                /// Drops, Reloads and Saves count DROP, game-rev and saved-data events. Zdo-rev
                /// changes are logged but not counted.
                /// </summary>
                public int Drops, Reloads, Saves;
                public int InvalidSnapshots;
                /// <summary>
                /// Starting at MinValue lets the first valid level always become the maximum.
                /// </summary>
                public float MaxLevel = float.MinValue;
            }

            /// <summary>
            /// Measure the pool NOW and log one snapshot line. Events flag drops, reloads and
            /// saved-data changes.
            /// </summary>
            internal static PoolSnapshot.Snap Sample(Obs r)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("Obs.Sample(r=" + r + ")");

                PoolSnapshot.Snap s = PoolSnapshot.Take(r.V, r.Tank);

                // An otherwise valid snapshot is rejected when a landing point is set but lies
                // outside the pool's grid. Its figures are then not attributed to a pool that does
                // not contain the landing point.
                if (s.Valid && r.HasLand && !TarPoolDiagnostics.GridCoversPoint(r.V, r.Land))
                {
                    s.Valid = false;
                    s.InvalidReason = "the landing point is outside the observed pool's grid";
                }
                float t = UnityEngine.Time.time - r.T0;
                StringBuilder line = new StringBuilder();
                line.Append(r.Label).Append(" t=").Append(PoolTestOut.F2(t))
                    .Append(" poured=").Append(PoolTestOut.F2(r.Poured))
                    .Append(" observer{").Append(TarPoolDiagnostics.DescribeVolume(r.V)).Append("}");
                if (!s.Valid)
                {
                    // An invalid sample still becomes Last and advances PouredAtLast, but it
                    // leaves the revision baselines untouched. The next valid sample therefore
                    // compares revisions with the last valid one. Because the drop check needs
                    // Last.Valid, no drop is reported right after an invalid sample.
                    r.InvalidSnapshots++;
                    line.Append(" SNAPSHOT_INVALID reason=\"")
                        .Append(s.InvalidReason).Append("\"");
                    PoolTestOut.Out(line.ToString());
                    r.Last = s;
                    r.PouredAtLast = r.Poured;
                    if (RuleLog.IsOn())
                        ModLog.Verbose("Obs.Sample: returns " + s + " (line 52)");
                    return s;
                }
                // Revision changes of this pool since the previous snapshot are reported as events.
                PoolDebug.Revisions(r.V, out long own, out long zdo, out int bytes, out int hash);
                StringBuilder ev = new StringBuilder();
                if (r.PrevOwn != long.MinValue)
                {
                    if (own != r.PrevOwn)
                    { ev.Append(" EVT game-rev ").Append(r.PrevOwn).Append("->").Append(own); r.Reloads++; }
                    if (zdo != r.PrevZdo)
                        ev.Append(" EVT zdo-rev ").Append(r.PrevZdo).Append("->").Append(zdo);
                    // A change in either byte size or hash counts as a save, so a same-size
                    // rewrite with different content is still reported.
                    if (bytes != r.PrevBytes || hash != r.PrevHash)
                    { ev.Append(" EVT saved-data ").Append(r.PrevBytes).Append("B->").Append(bytes).Append("B"); r.Saves++; }
                }
                r.PrevOwn = own; r.PrevZdo = zdo; r.PrevBytes = bytes; r.PrevHash = hash;
                // A drop counts only when nothing was poured since the previous sample and the
                // total fell by more than DropEvent. For example, 5.00 to 4.60 m3 is -0.40 and is
                // reported, while 5.00 to 4.80 is not.
                if (r.Last != null && r.Last.Valid && r.Poured <= r.PouredAtLast && s.Total - r.Last.Total < -DropEvent)
                { r.Drops++; ev.Append(" EVT DROP ").Append(PoolTestOut.F2(s.Total - r.Last.Total)).Append(" m3 without a pour"); }
                if (s.Level > r.MaxLevel)
                    r.MaxLevel = s.Level;

                line.Append(" snapshot=").Append(s.State).Append(" total=").Append(PoolTestOut.F2(s.Total))
                    .Append(" level=").Append(PoolTestOut.F(s.Level));
                if (!float.IsNaN(r.Expected))
                    line.Append(" exp=").Append(PoolTestOut.F(r.Expected));
                line.Append(" basin=").Append(PoolTestOut.F2(s.Inside))
                    .Append(" elsewhere=").Append(PoolTestOut.F2(s.Outside))
                    .Append(" gridedge=").Append(PoolTestOut.F2(s.Border));
                if (r.Tank != null)
                    line.Append(" tankIn=").Append(PoolTestOut.F2(s.TankIn))
                        .Append(" onWalls=").Append(PoolTestOut.F2(s.Ring));
                line.Append(" cells=").Append(s.Region)
                    .Append(" spread=").Append(PoolTestOut.F(s.Spread))
                    .Append(" spill4=").Append(PoolTestOut.F(s.Spill4))
                    .Append(" spill8=").Append(PoolTestOut.F(s.Spill8))
                    .Append(" wet=").Append(s.Wet)
                    .Append(" walls=").Append(s.Walls)
                    .Append(" grid=").Append(s.Width).Append("x").Append(s.Width)
                    .Append(" cell=").Append(PoolTestOut.F(s.CellScale))
                    .Append(" depthCells=").Append(s.DepthCount)
                    .Append(" heightCells=").Append(s.HeightCount);
                // Snapshots without a tank also log the sum over all loaded water pools, as
                // background for the balance of this one.
                if (r.Tank == null)
                    line.Append(" allWaterPools=").Append(PoolTestOut.F2(AllWater()));
                line.Append(ev);
                PoolTestOut.Out(line.ToString());
                // Last and PouredAtLast move forward on every sample, so the next drop check
                // compares against this reading.
                r.Last = s;
                r.PouredAtLast = r.Poured;
                if (RuleLog.IsOn())
                    ModLog.Verbose("Obs.Sample: returns " + s + " (line 80)");
                return s;
            }

            /// <summary>
            /// Total volume (m3) of all loaded water pools with a valid grid - background context
            /// for water-balance samples.
            /// </summary>
            /// <returns>the sum in m3 (0 if there is no such pool)</returns>
            internal static float AllWater()
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("Obs.AllWater: local player present="
                        + (Player.m_localPlayer != null));
                // Summing in double keeps rounding small across many pools before the single
                // conversion to float.
                double total = 0;
                foreach (LiquidVolume v in TarPits.All)
                    if (v != null && v.m_liquidType == LiquidType.Water
                        && TarPoolDiagnostics.GridIsValid(v))
                        total += TarPits.TotalVolume(v);
                float sum = (float)total;
                if (RuleLog.IsOn())
                    ModLog.Verbose("Obs.AllWater: returns " + sum + " (line 90)");
                return sum;
            }
    }
}
