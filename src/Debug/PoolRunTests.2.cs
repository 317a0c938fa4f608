/*
 * Runs two coroutine tests against a live water pool and writes their findings through
 * PoolTestOut. Watch picks the pool nearest the player and samples it every 0.25 s through a
 * PoolObserver, then reports how the total and level changed from the first valid snapshot to the
 * last one. Pour deposits strokes at the crosshair through TarPool.DebugPour and pins the observer
 * to whichever pool received the first stroke. It stops pouring if a later stroke lands in a
 * different pool, then keeps sampling for PoolHoldAfterPour seconds. Both loops stop early when
 * PoolTests.Cancel is set, and Pour ends by logging the pool's budget and ledger.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Drain;

namespace WaterAndTarPools.Debug
{
    /// <summary>
    /// The pool tests that run against the real, loaded water pool and, for <c>ptest pour</c>, the real deposit path.
    /// <list type="bullet">
    /// <item><c>ptest watch [seconds]</c>: observe the nearest water pool.</item>
    /// <item><c>ptest pour [strokes] [interval]</c>: pour the configured stroke volume at the crosshair, each through <c>TarPool.DebugPour</c>,
    /// and watch the receiving pool.</item>
    /// </list>
    /// Every run first logs the observed pool, the environment and the configuration.
    /// </summary>
    internal static class PoolRunTests
    {
        /// <summary>How long <c>ptest pour</c> additionally watches after the last stroke.</summary>
        private const float PoolHoldAfterPour = 60f;

        /// <summary>
        /// Samples the water pool nearest the player for the given number of seconds and reports
        /// its total volume and level from the first valid snapshot to the last one.
        /// </summary>
        internal static IEnumerator Watch(float seconds)
        {
            Vector3 pp = Player.m_localPlayer.transform.position;
            // NearestPool gives null when no water pool is loaded, and the test then ends before
            // anything is logged.
            LiquidVolume target = PoolTestOut.NearestPool(pp);
            if (target == null)
            {
                PoolTestOut.Say("ptest watch: no water pool is loaded.");
                yield break;
            }
            // The header, environment and configuration are written before sampling starts, so
            // every run's output begins with its context.
            PoolTestOut.Out("=== WATCH " + PoolTestOut.F2(seconds) + " s of the selected water pool (" + PoolTestOut.F2(Vector3.Distance(target.transform.position, pp)) + " m from player): "
                + TarPoolDiagnostics.DescribeVolume(target));
            PoolTestOut.Out(PoolTestOut.EnvLine(pp));
            PoolTestOut.Out(PoolTestOut.ConfigLine());

            PoolObserver.Obs o = new PoolObserver.Obs { Label = "W", V = target, T0 = Time.time };
            float end = Time.time + seconds;
            // Stays null until a sample has a valid grid, so a pool whose grid is not ready at
            // first takes its baseline from the earliest valid sample.
            PoolSnapshot.Snap first = null;
            // Samples four times a second and ends at the deadline, on cancel, or once the pool is
            // destroyed, since Unity's overloaded == makes a destroyed object equal null.
            while (Time.time < end && !PoolTests.Cancel && target != null)
            {
                PoolSnapshot.Snap s = PoolObserver.Sample(o);
                if (first == null && s.Valid) first = s;
                yield return new WaitForSeconds(0.25f);
            }
            // A pool destroyed during the run ends the coroutine without a final report.
            if (target == null) yield break;
            PoolSnapshot.Snap last = o.Last;
            // The report compares the first and last totals and levels, so both must exist and the
            // last must be valid; a null last snapshot is reported as "missing".
            if (first == null || last == null || !last.Valid)
            {
                string reason = last != null ? last.InvalidReason : "missing";
                PoolTestOut.Say("WATCH INVALID: no valid baseline or the final snapshot has an invalid grid; first="
                    + (first != null ? "valid" : "no valid sample") + ", last=" + reason + "; invalid samples=" + o.InvalidSnapshots + ". See "
                    + Path.Combine(PoolTestOut.OutDir(), "WaterAndTarPools.PoolTests.txt"));
                yield break;
            }
            PoolTestOut.Say("WATCH done: pool " + TarPoolDiagnostics.DescribeVolume(target) + "; total " + PoolTestOut.F2(first.Total) + " -> " + PoolTestOut.F2(last.Total) + " m3, level "
                + PoolTestOut.F(first.Level) + " -> " + PoolTestOut.F(last.Level) + ", " + o.Reloads + " reload(s) of the game revision, "
                + o.Saves + " save(s), " + o.Drops + " drop(s) without a pour, " + o.InvalidSnapshots + " invalid snapshot(s). Details: " + Path.Combine(PoolTestOut.OutDir(), "WaterAndTarPools.PoolTests.txt"));
        }

        /// <summary>
        /// Pours up to the given number of strokes at the crosshair, one every interval seconds,
        /// then watches the receiving pool for PoolHoldAfterPour more seconds.
        /// </summary>
        internal static IEnumerator Pour(int strokes, float interval)
        {
            Vector3 land;
            // Without a crosshair hit there is no landing point, so nothing is poured.
            if (!PoolTestOut.Crosshair(out land))
            {
                PoolTestOut.Say("ptest pour: the crosshair points at nothing within 80 m.");
                yield break;
            }
            Vector3 pp = Player.m_localPlayer.transform.position;
            float vol = DrainTarPit.ModSettings.VolumePerStroke.Value;
            PoolTestOut.Out("=== POUR " + strokes + " strokes of " + PoolTestOut.F2(vol) + " m3 every " + PoolTestOut.F2(interval) + " s at the crosshair "
                + land.ToString("0.00") + " (the real deposit path), then " + PoolTestOut.F2(PoolHoldAfterPour) + " s of watching");
            PoolTestOut.Out(PoolTestOut.EnvLine(land));
            PoolTestOut.Out(PoolTestOut.ConfigLine());
            // Listed before the first stroke so it can be compared with the same listing written
            // after the hold.
            PoolTestOut.Out("pools whose grid covers the landing point / target-selection decisions (before): " + PoolsAt(land));

            LiquidVolume observed = TarPool.FindVolume(land, PumpLiquid.Water);
            // The baseline is 0 when no pool exists yet, because the stroke will create an empty
            // one, and NaN when the found pool's grid is not valid.
            float before = observed == null ? 0f : (TarPoolDiagnostics.GridIsValid(observed) ? TarPits.TotalVolume(observed) : float.NaN);
            LiquidVolume target;
            // DebugPour is the real runtime path, so a newly-created pool is acceptable here: pin the observer to that new receiver.
            string firstResult = TarPool.DebugPour(land, vol, PumpLiquid.Water, out target);
            PoolTestOut.Out("first stroke result: " + firstResult);
            PoolTestOut.Out("first stroke receiver: " + TarPoolDiagnostics.DescribeVolume(target));
            // The baseline was measured on the pre-selected pool, so if the stroke went to another
            // pool it describes the wrong pool and is set to NaN; targetChanged carries this into
            // the final verdict.
            bool initialTargetMismatch = observed != null && observed != target;
            if (initialTargetMismatch)
            {
                before = float.NaN;
                PoolTestOut.Out("ERROR: pre-selection was " + TarPoolDiagnostics.DescribeVolume(observed) + "; actual first-stroke receiver was "
                                + TarPoolDiagnostics.DescribeVolume(target) + "; baseline invalidated");
            }
            // Waits one frame after the first stroke before checking the receiver and starting the
            // observer.
            yield return null;
            if (target == null)
            {
                PoolTestOut.Say("ptest pour: no valid receiving pool after the first stroke; result=" + firstResult);
                yield break;
            }

            // Poured starts at one stroke because the first stroke has already been deposited.
            PoolObserver.Obs o = new PoolObserver.Obs { Label = "P", V = target, T0 = Time.time, Poured = vol, HasLand = true, Land = land };
            // The ledger read at the end starts 5 s back, so entries written around the first
            // stroke, one frame before the observer's T0, fall inside the window.
            float ledgerFrom = Time.time - 5f;
            PoolTestOut.Out("observer pinned to receiver: " + TarPoolDiagnostics.DescribeVolume(target) + "; volume before="
                + (float.IsNaN(before) ? "INVALID (grid not ready)" : PoolTestOut.F2(before)) + " m3");
            float next = Time.time + interval;
            int done = 1;
            float requestedTotal = vol;
            bool targetChanged = initialTargetMismatch;
            // Stays NaN until the first valid snapshot with wet cells, and that snapshot's level
            // becomes the starting level.
            float levelStart = float.NaN;
            // With strokes = 3 and interval = 2, stroke 2 goes out on the first 0.25 s check at or
            // after 2 s and stroke 3 about 2 s later, and the loop ends when done reaches 3.
            while (done < strokes && !PoolTests.Cancel)
            {
                PoolSnapshot.Snap s = PoolObserver.Sample(o);
                if (s.Valid && float.IsNaN(levelStart) && s.Wet > 0) levelStart = s.Level;
                if (Time.time >= next)
                {
                    LiquidVolume nextTarget;
                    string result = TarPool.DebugPour(land, vol, PumpLiquid.Water, out nextTarget);
                    requestedTotal += vol;
                    PoolTestOut.Out("stroke " + (done + 1) + " result: " + result + "; receiver=" + TarPoolDiagnostics.DescribeVolume(nextTarget));
                    // A different receiver breaks out before Poured and done are updated, so the
                    // diverted stroke counts only in requestedTotal and the two totals then differ
                    // by one stroke.
                    if (nextTarget != target)
                    {
                        targetChanged = true;
                        PoolTestOut.Out("ERROR: pour receiver changed from observed " + TarPoolDiagnostics.DescribeVolume(target) + " to "
                                        + TarPoolDiagnostics.DescribeVolume(nextTarget) + "; stopping additional strokes so volumes cannot be misattributed");
                        break;
                    }
                    o.Poured += vol;
                    done++;
                    next = Time.time + interval;
                }
                yield return new WaitForSeconds(0.25f);
            }
            // This snapshot, taken right after the last stroke, feeds the retention and basin
            // figures, and the hold that follows only adds samples to the observer.
            PoolSnapshot.Snap endPour = PoolObserver.Sample(o);
            float tPourEnd = Time.time;
            while (Time.time < tPourEnd + PoolHoldAfterPour && !PoolTests.Cancel)
            {
                PoolObserver.Sample(o);
                yield return new WaitForSeconds(0.25f);
            }
            PoolSnapshot.Snap endHold = o.Last;
            // m_scale squared is the area per cell here, so 120 cells at scale 0.5 give 30 m2.
            float basinArea = endPour.Valid ? endPour.Region * target.m_scale * target.m_scale : 0f;
            string sp = endPour.Valid ? PoolTestOut.F2(endPour.Total) : "INVALID(" + endPour.InvalidReason + ")";
            // The hold result is the observer's last snapshot and is reported as invalid when it
            // is null or its grid is invalid.
            string eh = endHold != null && endHold.Valid ? PoolTestOut.F2(endHold.Total) : "INVALID(" + (endHold != null ? endHold.InvalidReason : "missing snapshot") + ")";
            string invalidation = float.IsNaN(before) ? "INVALID" : PoolTestOut.F2(before);
            // Retained volume is the growth over the baseline divided by the matched poured
            // volume: before 2, total 5.5 and poured 4 give 3.5 m3 / 87.5 %. The 0.01 floor keeps
            // the division finite.
            string stayed = endPour.Valid && !float.IsNaN(before)
                ? PoolTestOut.F2(endPour.Total - before) + " m3 / " + PoolTestOut.F2((endPour.Total - before) / Mathf.Max(0.01f, o.Poured) * 100f) + " %"
                : "not calculable";
            // The verdict is INVALID whenever the receiver differed at the first or a later
            // stroke, and a MaxLevel still at float.MinValue means no level was recorded and
            // prints n/a.
            PoolTestOut.Say("POUR " + (targetChanged ? "INVALID (receiver changed)" : "done") + ": requested overall " + PoolTestOut.F2(requestedTotal) + " m3; " + PoolTestOut.F2(o.Poured) + " m3 requested in " + done + " stroke(s) whose receiver matched the observed pool; receiver " + TarPoolDiagnostics.DescribeVolume(target)
                            + "; pool total " + invalidation + " -> " + sp + " right after the last observed stroke (retained " + stayed + "), " + eh + " after "
                            + PoolTestOut.F2(PoolHoldAfterPour) + " s more; level "
                            + (float.IsNaN(levelStart) ? "n/a" : PoolTestOut.F(levelStart)) + " -> " + (endPour.Valid ? PoolTestOut.F(endPour.Level) : "n/a") + " -> " + (endHold != null && endHold.Valid ? PoolTestOut.F(endHold.Level) : "n/a")
                            + " (max " + (o.MaxLevel == float.MinValue ? "n/a" : PoolTestOut.F(o.MaxLevel)) + "), basin "
                            + (endPour.Valid ? endPour.Region.ToString(PoolTestOut.Inv) : "n/a") + " cells = " + (endPour.Valid ? PoolTestOut.F2(basinArea) : "n/a") + " m2, spill level "
                            + (endPour.Valid ? PoolTestOut.F(endPour.Spill4) : "n/a") + "; " + o.Reloads + " reload(s), " + o.Saves + " save(s), " + o.Drops + " drop(s), "
                            + o.InvalidSnapshots + " invalid snapshot(s)");
            PoolTestOut.Out("pools whose grid covers the landing point / target-selection decisions (after " + PoolTestOut.F2(PoolHoldAfterPour) + " s): " + PoolsAt(land));
            // The pool can be destroyed during the hold, and then its budget and ledger cannot be
            // read.
            if (target == null)
            {
                PoolTestOut.Out("mod budget unavailable: observed pool was destroyed during the test");
                yield break;
            }
            TarPitStats.Budget budget = TarPitStats.BudgetOf(target);
            PoolTestOut.Out("mod budget of the measured pool: poured " + PoolTestOut.F2(budget.Poured) + " stayed " + PoolTestOut.F2(budget.Stayed) + " edge " + PoolTestOut.F2(budget.Edge)
                + " thin " + PoolTestOut.F2(budget.Thin) + " lost " + PoolTestOut.F2(budget.Lost) + " shedEdge " + PoolTestOut.F2(budget.ShedEdge) + " wallPushed " + PoolTestOut.F2(budget.WallPushed)
                + " wallStayed(no room) " + PoolTestOut.F2(budget.WallLost) + " wallKeptOnPieces(last pass) " + PoolTestOut.F2(budget.WallKept)
                + " wallRepeat " + PoolTestOut.F2(budget.WallRepeat) + " wallPasses " + budget.WallPasses + " innerDips " + PoolTestOut.F2(budget.Inner)
                + " outsideRim " + PoolTestOut.F2(budget.OutsideRim) + " rimRemoved " + PoolTestOut.F2(budget.RimRemoved));
            // Only ledger entries from ledgerFrom onward are written, which keeps earlier activity
            // of the same pool out of the report.
            foreach (string line in TarPitLedger.LinesSince(target, ledgerFrom)) PoolTestOut.Out("LEDGER " + line);
            PoolTestOut.Out("LEDGER SUMMARY " + TarPitLedger.Summary(target));
        }

        /// <summary>
        /// Logs which water pool the deposit would pick (<see cref="TarPool.FindVolume"/>) and lists the water pools whose grid covers the point.
        /// </summary>
        private static string PoolsAt(Vector3 p)
        {
            // The selection diagnostics go straight to the output line by line, while the returned
            // string carries the overlap list and the deposit target.
            LiquidVolume selected = TarPool.FindVolume(p, PumpLiquid.Water);
            foreach (string line in TarPoolDiagnostics.DescribeWaterSelection(p, selected)) PoolTestOut.Out(line);
            StringBuilder sb = new StringBuilder();
            int c = 0;
            foreach (LiquidVolume v in TarPits.All)
            {
                // Counts only live water pools whose actual grid covers the point, whether or not
                // FindVolume would choose them.
                if (v == null || TarPits.LiquidOf(v) != PumpLiquid.Water || !TarPoolDiagnostics.GridCoversPoint(v, p)) continue;
                c++;
                // A pool with an invalid grid is still listed, but its volume shows as INVALID
                // instead of a total.
                sb.Append("[").Append(TarPoolDiagnostics.DescribeVolume(v)).Append(" vol=")
                    .Append(TarPoolDiagnostics.GridIsValid(v) ? PoolTestOut.F2(TarPits.TotalVolume(v)) : "INVALID")
                    .Append(" walls=").Append(TarPitWalls.WallCellCount(v)).Append("] ");
            }
            return "actual-grid overlaps=" + c + "; overlapping-pool details=" + (sb.Length == 0 ? null : sb.ToString())
                + "; deposit target = " + DescribeTarget(p);
        }

        private static string DescribeTarget(Vector3 p)
        {
            // A null result means no existing pool would take a deposit here, so the deposit would
            // create a new pool.
            LiquidVolume v = TarPool.FindVolume(p, PumpLiquid.Water);
            return v == null ? "none (a new pool would be spawned)" : TarPoolDiagnostics.DescribeVolume(v);
        }
    }
}
