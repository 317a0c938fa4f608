/*
 * Runs the two console test coroutines. Watch samples the water pool nearest the player every
 * quarter second for a set time. Pour deposits water at the crosshair one stroke at a time through
 * DebugPour, then keeps sampling for a fixed hold. Both pin one pool object into a
 * PoolObserver.Obs record that each Sample call updates (last snapshot, counters, max level), and
 * both read their results from that record at the end. The loops stop early when PoolTests.Cancel
 * is set or the pool object is destroyed. Detail lines go through PoolTestOut.Out, and the final
 * summary goes through Say, which points to the details file.
 */
using System.Collections;
using System.IO;
using System.Text;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using static WaterAndTarPools.Drain.TarPoolDebug;
using static WaterAndTarPools.Drain.TarPool;
using static WaterAndTarPools.Drain.TarPitStats;
using RuleLog = WaterAndTarPools.Core.RuleLog;
using DrainTarPitSettings = DrainTarPit.ModSettings;
using static WaterAndTarPools.Drain.TarPoolDiagnostics;

namespace WaterAndTarPools.Debug;

/// <summary>The runnable console tests: observe a pool, pour into one with the fixed deposit path.</summary>
internal static class PoolRunTests
{
    /// <summary>
    /// Seconds of extra sampling after the last stroke, so the report can show how much of the
    /// poured volume the pool still holds once it has settled.
    /// </summary>
    const float PoolHoldAfterPour = 60f;

    /// <summary>ptest watch - observe a pre-existing water pool.</summary>
    internal static IEnumerator Watch(float seconds)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolRunTests.Watch(seconds={seconds})");
        var p = Player.m_localPlayer.transform.position;
        var v = PoolTestOut.NearestPool(p);
        if (v == null) { PoolTestOut.Say("ptest watch: no water pool is loaded."); yield break; }
        PoolTestOut.Out($"=== WATCH {PoolTestOut.F2(seconds)} s of the selected water pool ({PoolTestOut.F2(Vector3.Distance(v.transform.position, p))} m from player): {DescribeVolume(v)}");
        PoolTestOut.Out(PoolTestOut.EnvLine(p));
        PoolTestOut.Out(PoolTestOut.ConfigLine());
        var o = new PoolObserver.Obs { Label = "W", V = v, T0 = Time.time };
        var end = Time.time + seconds;
        // The first valid snapshot is the baseline, and invalid samples are skipped, so the total
        // and level deltas always compare two usable grids.
        PoolSnapshot.Snap first = null;
        // The v != null test uses Unity's overloaded null check, so the loop also ends when the
        // pool object is destroyed mid-watch; the check after the loop then exits without any
        // report.
        while (Time.time < end && !PoolTests.Cancel && v != null)
        {
            var s = PoolObserver.Sample(o);
            if (first == null && s.Valid) first = s;
            yield return new WaitForSeconds(PoolTests.SampleSeconds);
        }
        if (v == null) yield break;
        var last = o.Last;
        // The watch is only reported as done when both ends are valid; otherwise the count of
        // invalid samples shows why no delta is given.
        if (first == null || last == null || !last.Valid)
            PoolTestOut.Say($"WATCH INVALID: no valid baseline or the final snapshot has an invalid grid; first={(first != null ? "valid" : "no valid sample")}, last={(last != null ? last.InvalidReason : "missing")}; invalid samples={o.InvalidSnapshots}. See {Path.Combine(PoolTestOut.OutDir(), "WaterAndTarPools.PoolTests.txt")}");
        else
            PoolTestOut.Say($"WATCH done: pool {DescribeVolume(v)}; total {PoolTestOut.F2(first.Total)} -> {PoolTestOut.F2(last.Total)} m3, level {PoolTestOut.F(first.Level)} -> {PoolTestOut.F(last.Level)}, {o.Reloads} reload(s) of the game revision, {o.Saves} save(s), {o.Drops} drop(s) without a pour, {o.InvalidSnapshots} invalid snapshot(s). Details: {Path.Combine(PoolTestOut.OutDir(), "WaterAndTarPools.PoolTests.txt")}");
    }

    /// <summary>ptest pour - pour into a pool with the fixed deposit path, observing the same one the whole time.</summary>
    internal static IEnumerator Pour(int strokes, float interval)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolRunTests.Pour(strokes={strokes}, interval={interval})");
        if (!PoolTestOut.Crosshair(out var land)) { PoolTestOut.Say("ptest pour: the crosshair points at nothing within 80 m."); yield break; }
        _ = Player.m_localPlayer.transform.position;
        var vol = DrainTarPitSettings.VolumePerStroke.Value;
        PoolTestOut.Out($"=== POUR {strokes} strokes of {PoolTestOut.F2(vol)} m3 every {PoolTestOut.F2(interval)} s at the crosshair {land:0.00} (the real deposit path), then {PoolTestOut.F2(PoolHoldAfterPour)} s of watching");
        PoolTestOut.Out(PoolTestOut.EnvLine(land));
        PoolTestOut.Out(PoolTestOut.ConfigLine());
        PoolTestOut.Out($"pools whose grid covers the landing point / target-selection decisions (before): {PoolsAt(land)}");
        // Baseline from the pool the deposit lookup would pick before pouring: 0 when there is
        // none yet (the stroke would spawn one), NaN when its grid is not valid, so retention is
        // never computed from an unusable grid.
        var preTarget = FindVolume(land, PumpLiquid.Water);
        var before = preTarget == null ? 0f : GridIsValid(preTarget) ? DrainTarPit.Drain.TarPits.TotalVolume(preTarget) : float.NaN;
        var first = DebugPour(land, vol, PumpLiquid.Water, out var v);
        PoolTestOut.Out($"first stroke result: {first}");
        PoolTestOut.Out($"first stroke receiver: {DescribeVolume(v)}");
        // If the first stroke went to a different pool than the pre-selection, the baseline
        // belongs to another pool, so it is dropped and the run is marked as target-changed.
        var initialTargetMismatch = preTarget != null && preTarget != v;
        if (initialTargetMismatch)
        {
            before = float.NaN;
            PoolTestOut.Out($"ERROR: pre-selection was {DescribeVolume(preTarget)}; actual first-stroke receiver was {DescribeVolume(v)}; baseline invalidated");
        }
        // Yields one frame, then checks the receiver with Unity's null check, which also catches a
        // pool destroyed in that frame.
        yield return null;
        if (v == null) { PoolTestOut.Say($"ptest pour: no valid receiving pool after the first stroke; result={first}"); yield break; }
        var o = new PoolObserver.Obs { Label = "P", V = v, T0 = Time.time, Poured = vol, HasLand = true, Land = land };
        // Ledger lines are printed from five seconds back, which covers the first stroke made a
        // frame earlier.
        var ledgerFrom = Time.time - 5f;
        PoolTestOut.Out($"observer pinned to receiver: {DescribeVolume(v)}; volume before={(float.IsNaN(before) ? "INVALID (grid not ready)" : PoolTestOut.F2(before))} m3");
        var next = Time.time + interval;
        // The first stroke has already run, so the count starts at 1 and the loop makes strokes 2
        // to strokes; o.Poured likewise starts at vol.
        var done = 1;
        var requestedTotal = vol;
        var targetChanged = initialTargetMismatch;
        var levelStart = float.NaN;
        // Sampling ticks every 0.25 s, and a stroke fires on the first tick after the interval has
        // passed; e.g. interval 1 gives about one stroke every fourth sample.
        while (done < strokes && !PoolTests.Cancel)
        {
            var s = PoolObserver.Sample(o);
            // The start level comes from the first valid sample with Wet above zero, so it is
            // never read from a dry grid.
            if (s.Valid && float.IsNaN(levelStart) && s.Wet > 0) levelStart = s.Level;
            if (Time.time >= next)
            {
                var r = DebugPour(land, vol, PumpLiquid.Water, out var selected);
                requestedTotal += vol;
                PoolTestOut.Out($"stroke {done + 1} result: {r}; receiver={DescribeVolume(selected)}");
                // A stroke that reached another pool still counts in requestedTotal but not in
                // o.Poured or done, and it ends pouring, so retention covers only strokes the
                // observed pool received.
                if (selected != v)
                {
                    targetChanged = true;
                    PoolTestOut.Out($"ERROR: pour receiver changed from observed {DescribeVolume(v)} to {DescribeVolume(selected)}; stopping additional strokes so volumes cannot be misattributed");
                    break;
                }
                o.Poured += vol; done++; next = Time.time + interval;
            }
            yield return new WaitForSeconds(PoolTests.SampleSeconds);
        }
        // Retention is measured here, at the end of pouring. The last sample of the hold then
        // gives the settled total and level.
        var endPour = PoolObserver.Sample(o);
        var tPourEnd = Time.time;
        while (Time.time < tPourEnd + PoolHoldAfterPour && !PoolTests.Cancel) { PoolObserver.Sample(o); yield return new WaitForSeconds(PoolTests.SampleSeconds); }
        var last = o.Last;
        // Region counts cells; it is multiplied by m_scale squared for the area shown in m2, e.g.
        // 40 cells at m_scale 0.5 gives 10.
        var holdArea = endPour.Valid ? endPour.Region * v.m_scale * v.m_scale : 0f;
        var totAfterPour = endPour.Valid ? PoolTestOut.F2(endPour.Total) : $"INVALID({endPour.InvalidReason})";
        var totAfter = last != null && last.Valid ? PoolTestOut.F2(last.Total) : $"INVALID({(last != null ? last.InvalidReason : "missing snapshot")})";
        var beforeText = float.IsNaN(before) ? "INVALID" : PoolTestOut.F2(before);
        // Gain since the baseline as a share of what the observed pool received, e.g. before 2,
        // end 5, poured 4 gives 3 m3 / 75 %; the 0.01 floor keeps the division finite.
        var retained = endPour.Valid && !float.IsNaN(before) ? $"{PoolTestOut.F2(endPour.Total - before)} m3 / {PoolTestOut.F2(((endPour.Total - before) / Mathf.Max(0.01f, o.Poured)) * 100f)} %" : "not calculable";
        PoolTestOut.Say($"POUR {(targetChanged ? "INVALID (receiver changed)" : "done")}: requested overall {PoolTestOut.F2(requestedTotal)} m3; {PoolTestOut.F2(o.Poured)} m3 requested in {done} stroke(s) whose receiver matched the observed pool; receiver {DescribeVolume(v)}; pool total {beforeText} -> {totAfterPour} right after the last observed stroke (retained {retained}), {totAfter} after {PoolTestOut.F2(PoolHoldAfterPour)} s more; level {(float.IsNaN(levelStart) ? "n/a" : PoolTestOut.F(levelStart))} -> {(endPour.Valid ? PoolTestOut.F(endPour.Level) : "n/a")} -> {(last != null && last.Valid ? PoolTestOut.F(last.Level) : "n/a")} (max {(o.MaxLevel <= float.MinValue ? "n/a" : PoolTestOut.F(o.MaxLevel))}), basin {(endPour.Valid ? endPour.Region.ToString(PoolTestOut.Inv) : "n/a")} cells = {(endPour.Valid ? PoolTestOut.F2(holdArea) : "n/a")} m2, spill level {(endPour.Valid ? PoolTestOut.F(endPour.Spill4) : "n/a")}; {o.Reloads} reload(s), {o.Saves} save(s), {o.Drops} drop(s), {o.InvalidSnapshots} invalid snapshot(s)");
        PoolTestOut.Out($"pools whose grid covers the landing point / target-selection decisions (after {PoolTestOut.F2(PoolHoldAfterPour)} s): {PoolsAt(land)}");
        // Budget and ledger are looked up by the pool object, so a pool destroyed during the hold
        // ends the report here.
        if (v == null) { PoolTestOut.Out("mod budget unavailable: observed pool was destroyed during the test"); yield break; }
        var stats = BudgetOf(v);
        PoolTestOut.Out($"mod budget of the measured pool: poured {PoolTestOut.F2(stats.Poured)} stayed {PoolTestOut.F2(stats.Stayed)} edge {PoolTestOut.F2(stats.Edge)} thin {PoolTestOut.F2(stats.Thin)} lost {PoolTestOut.F2(stats.Lost)} shedEdge {PoolTestOut.F2(stats.ShedEdge)} wallPushed {PoolTestOut.F2(stats.WallPushed)} wallStayed(no room) {PoolTestOut.F2(stats.WallLost)} wallKeptOnPieces(last pass) {PoolTestOut.F2(stats.WallKept)} wallRepeat {PoolTestOut.F2(stats.WallRepeat)} wallPasses {stats.WallPasses} innerDips {PoolTestOut.F2(stats.Inner)} outsideRim {PoolTestOut.F2(stats.OutsideRim)} rimRemoved {PoolTestOut.F2(stats.RimRemoved)}");
        foreach (var l in WaterAndTarPools.Drain.TarPitLedger.LinesSince(v, ledgerFrom)) PoolTestOut.Out($"LEDGER {l}");
        PoolTestOut.Out($"LEDGER SUMMARY {WaterAndTarPools.Drain.TarPitLedger.Summary(v)}");
    }

    /// <summary>
    /// Writes the target-selection trace for the point directly. It returns a one-line summary of
    /// every water pool whose grid covers the point, so any overlapping pool that could take a
    /// stroke shows up in the report.
    /// </summary>
    static string PoolsAt(Vector3 p)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolRunTests.PoolsAt(p={p})");
        var selected = FindVolume(p, PumpLiquid.Water);
        foreach (var line in DescribeWaterSelection(p, selected)) PoolTestOut.Out(line);
        var sb = new StringBuilder();
        var n = 0;
        foreach (var v in DrainTarPit.Drain.TarPits.All)
        {
            // Skips null entries, other liquids and pools whose grid does not reach the point.
            if (v == null || DrainTarPit.Drain.TarPits.LiquidOf(v) != PumpLiquid.Water || !GridCoversPoint(v, p)) continue;
            n++;
            sb.Append($"[{DescribeVolume(v)} vol={(GridIsValid(v) ? PoolTestOut.F2(DrainTarPit.Drain.TarPits.TotalVolume(v)) : "INVALID")} walls={WaterAndTarPools.Drain.TarPitWalls.WallCellCount(v)}] ");
        }
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolRunTests.PoolsAt: returns the overlap report (overlaps={n}, point {p})");
        return $"actual-grid overlaps={n}; overlapping-pool details={sb}; deposit target = {DescribeTarget(p)}";
    }

    /// <summary>
    /// Names the pool a water deposit at p would pick, or says a new one would be spawned when the
    /// lookup finds none.
    /// </summary>
    static string DescribeTarget(Vector3 p)
    {
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolRunTests.DescribeTarget(p={p})");
        var v = FindVolume(p, PumpLiquid.Water);
        var s = v == null ? "none (a new pool would be spawned)" : DescribeVolume(v);
        if (RuleLog.IsOn()) ModLog.Verbose($"PoolRunTests.DescribeTarget: returns {s} (line 154)");
        return s;
    }
}
