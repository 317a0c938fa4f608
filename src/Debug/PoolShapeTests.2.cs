/*
 * Runs scripted pool tests as coroutines: it spawns a pool whose bed heights come from a
 * registered synthetic tank, pours or injects liquid, samples the pool over time and writes a PASS
 * or FAIL summary built from measured numbers. ShapeTest and WallsTest forward each step of
 * ShapeRun or WallsRun to the caller's coroutine and then print the summary, while Suite builds
 * spec strings and parses them back into the same runs. SpawnSynthetic hands its pool back through
 * the shared static _spawned field, so a caller reads that field right after draining the spawn
 * enumerator. Both runs change config settings with SaveOnConfigSet off and restore them in
 * finally blocks, where the test pool is also destroyed and unregistered.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Drain;
using Budget = WaterAndTarPools.Drain.TarPitStats.Budget;

namespace WaterAndTarPools.Debug
{
  /// <summary>
  /// The step-15 harness.  Each test spawns a pool with a synthetic bed heightfield (PoolShapes),
  /// POURS into it at a known rate, lets the surface settle, and reports what it found out
  /// in numbers: where the water stands, how full the basin is against the capacity by construction,
  /// how much stands on obstacles, and the TarPitStats.Budget of the grid's pool passes
  /// (PoolDebug.BudgetFor): stayed, inner, outside the rim, rimRemoved (the PoolRimDisappear switch),
  /// and what overflow did (thin over the rim, pushed to an open edge, or unplaced).
  /// Run one at a time, or the whole table with the suite (about nine minutes, cancelled by
  /// dtp ptest stop).
  /// The walls tests build a CLOSED basin and put a synthetic piece of obstacle into the water,
  /// after which the water over the piece is displaced by the wall pass.
  /// </summary>
  internal static class PoolShapeTests
  {
    /// <summary>
    /// Also used by SpawnSynthetic as the time limit for the pool to become ready.
    /// </summary>
    private const float ShapeHold = 15f;   // settle after the last stroke, for the overflow to finish moving
    /// <summary>
    /// Counted from the moment the first wall pass after the piece has gone in is seen, or from its
    /// four-second timeout.
    /// </summary>
    private const float WallsWatch = 6f;   // watch the walls that long after the synthetic piece is in

    /// <summary>
    /// Output slot of SpawnSynthetic: it is set to null at the start and holds the pool only when
    /// the synthetic heights were confirmed.
    /// </summary>
    private static LiquidVolume _spawned;

    // ---- one shape, one liquid, one rim setting ----

    internal static IEnumerator ShapeTest(string shape, PumpLiquid liquid, bool rim, int strokes)
    {
      // Forwarding each yielded value lets the outer coroutine runner honour every wait inside
      // ShapeRun; the summary is printed only after the run has finished.
      var res = new PoolTankTests.Result();
      var run = ShapeRun(shape, liquid, rim, strokes, res);
      while (run.MoveNext())
        yield return run.Current;
      PoolTestOut.Say(res.Summary);
    }

    // ---- the walls behaviour ----

    internal static IEnumerator WallsTest(string kind)
    {
      var res = new PoolTankTests.Result();
      var run = WallsRun(kind, res);
      while (run.MoveNext())
        yield return run.Current;
      PoolTestOut.Say(res.Summary);
    }

    // ---- the whole table ----

    /// <summary>
    /// The agreed checks.  Water with the rim switch off and with it on, for every shape;
    /// tar with the shapes that can hold tar, off and on; then the walls controls.
    /// Each run has its own snapshots, table lines and budget.
    /// </summary>
    internal static IEnumerator Suite()
    {
      // Each spec is a space-separated string that is split again in the loop below, e.g. "shape
      // gap tar rim0" or "walls thick". Water gets two specs per shape in PoolShapes.All, tar gets
      // four specs and walls gets four.
      var runs = new List<string>();
      PoolTestOut.Out("=== SUITE (step 15): shapes for water with the rim switch off and on, tar parity, wall-correction controls. About 9 minutes; dtp ptest stop cancels.");
      foreach (var rim in new[] { false, true })
        foreach (var shape in PoolShapes.All)
          runs.Add("shape " + shape + " water " + (rim ? "rim1" : "rim0"));
      foreach (var shape in new[] { "closed", "gap", "inside" })
        runs.Add("shape " + shape + " tar rim0");
      runs.Add("shape closed tar rim1");
      foreach (var kind in new[] { "open", "thick", "submerged", "full" })
        runs.Add("walls " + kind);

      var results = new List<string>();
      var pass = 0;
      var fail = 0;
      foreach (var spec in runs)
      {
        if (PoolTests.Cancel)
          break;
        // For "shape closed tar rim1", parts[1] is the shape, parts[2] the liquid and parts[3] the
        // rim flag; walls specs use only parts[1]. Suite always pours 6 strokes.
        var parts = spec.Split(' ');
        var res = new PoolTankTests.Result();
        var run = parts[0] == "walls"
          ? WallsRun(parts[1], res)
          : ShapeRun(parts[1], parts[2] == "tar" ? PumpLiquid.Tar : PumpLiquid.Water, parts[3] == "rim1", 6, res);
        while (run.MoveNext())
          yield return run.Current;
        // Waits one physics step after the run before the player's liquid line is logged.
        yield return new WaitForFixedUpdate();
        PoolTestOut.Out("after " + spec + ": " + TarPitTracking.PlayerLiquidLine());
        results.Add(res.Summary);
        // Only a summary containing ": PASS" counts as a pass, so FAILED, FAIL and a run stopped
        // early by cancellation all fall under FAIL/INCOMPLETE.
        if (res.Summary.Contains(": PASS"))
          pass++;
        else
          fail++;
        // One-second gap before the next run spawns its pool.
        yield return new WaitForSeconds(1f);
      }
      PoolTestOut.Out("=== SUITE RESULTS: " + pass + " PASS, " + fail + " FAIL/INCOMPLETE of " + runs.Count + (PoolTests.Cancel ? " (cancelled)" : ""));
      foreach (var line in results)
        PoolTestOut.Say(line);
    }

    // ---- the run ----

    /// <summary>One labelled shape run; the result goes to res.Summary and a SHAPE RESULT line.</summary>
    internal static IEnumerator ShapeRun(string shape, PumpLiquid liquid, bool rim, int strokes, PoolTankTests.Result res)
    {
      // The label matches the Suite spec text, e.g. water with rim on gives "shape closed water
      // rim1".
      var label = "shape " + shape + " " + liquid.ToString().ToLowerInvariant() + " rim" + (rim ? "1" : "0");
      if (!PoolShapes.Known(shape))
      {
        res.Summary = label + ": FAILED - unknown shape (" + string.Join(", ", PoolShapes.All) + ")";
        yield break;
      }
      // The bed is 8 cells in radius, with the floor 1 m below the pool origin and the top at the
      // origin height.
      var tank = new PoolTankTests.Tank { R = 8, Floor = -1f, Top = 0f, Shape = shape };
      var cfg = Plugin.Instance.Config;
      var oldSave = cfg.SaveOnConfigSet;
      var oRim = PoolSettings.PoolRimDisappear.Value;
      var oRun = PoolSettings.PoolRunoff.Value;
      // With SaveOnConfigSet off, the temporary values below are not written to the config file;
      // runoff is forced off so it cannot carry liquid away during the run.
      cfg.SaveOnConfigSet = false;
      PoolSettings.PoolRimDisappear.Value = rim;
      PoolSettings.PoolRunoff.Value = false;
      LiquidVolume v = null;
      try
      {
        var spawn = SpawnSynthetic(tank, liquid, label, res);
        while (spawn.MoveNext())
          yield return spawn.Current;
        v = _spawned;
        if (v == null)
          yield break;
        var origin = v.transform.position;
        // Area of one grid cell in square metres; PoolShapes.Capacity uses it to turn the
        // heightfield into cubic metres.
        var area = v.m_scale * v.m_scale;
        var vol = DrainTarPit.ModSettings.VolumePerStroke.Value;
        var cap = PoolShapes.Capacity(tank, area);
        var rimY = PoolShapes.ExpectedRim(tank);  // nan when the shape falls open inside the footprint
        PoolTestOut.Out("=== " + label.ToUpperInvariant() + ": R " + tank.R + ", H " + PoolTestOut.F2(tank.Top - tank.Floor) + " m, " + strokes + " strokes of " + PoolTestOut.F2(vol)
          + " m3, capacity by construction " + PoolTestOut.F2(cap) + " m3 up to y " + (float.IsNaN(rimY) ? "n/a (no basin)" : PoolTestOut.F2(origin.y + rimY))
          + "; PoolRimDisappear=" + rim + " PoolRunoff=False (test); " + TarPoolDiagnostics.DescribeVolume(v));
        PoolTestOut.Out(PoolTestOut.EnvLine(origin));
        PoolTestOut.Out(PoolTestOut.ConfigLine());
        // Pour point: the bed floor directly under the pool origin.
        var centre = new Vector3(origin.x, origin.y + tank.Floor, origin.z);

        var r = new PoolObserver.Obs { Label = "S", V = v, Tank = tank, T0 = Time.time };
        // Baseline of the pool's running budget; Diff later subtracts it so that only this run's
        // passes are reported.
        var b0 = Copy(PoolDebug.BudgetFor(v));
        PoolObserver.Sample(r);

        // At most one stroke every half second, with a sample every quarter second in between, so
        // six strokes take about three seconds.
        var next = Time.time;
        var done = 0;
        while (done < strokes && !PoolTests.Cancel)
        {
          if (Time.time >= next)
          {
            TarPitDeposit.DepositLocal(v, centre, vol);
            r.Poured += vol;
            done++;
            next = Time.time + 0.5f;
          }
          PoolObserver.Sample(r);
          yield return new WaitForSeconds(0.25f);
        }
        // The snapshot taken at the end of the pour supplies the "after the pour" figure and must
        // be valid too.
        var endPour = PoolObserver.Sample(r);
        var tEnd = Time.time;
        while (Time.time < tEnd + ShapeHold && !PoolTests.Cancel)
        {
          PoolObserver.Sample(r);
          yield return new WaitForSeconds(0.25f);
        }

        var f = r.Last;
        if (f == null || !f.Valid || !endPour.Valid)
        {
          res.Summary = label + ": FAILED - invalid snapshot; " + TarPoolDiagnostics.DescribeVolume(v);
          PoolTestOut.Out("SHAPE RESULT " + res.Summary);
          yield break;
        }

        // Only the budget accumulated since b0 counts.
        var bd = Diff(PoolDebug.BudgetFor(v), b0);
        TankNumbers(v, tank, out var onStep, out var level);
        foreach (var line in TarPitLedger.LinesSince(v, r.T0))
          PoolTestOut.Out("LEDGER " + line);
        var lg = TarPitLedger.Of(v);
        var poured = r.Poured;
        var inTank = f.TankIn;
        // Volume beyond the capacity, e.g. 6 m3 poured into a 4.5 m3 basin gives a spill of 1.5.
        var spill = Mathf.Max(0f, poured - cap);
        var fails = new List<string>();
        var hasRim = !float.IsNaN(rimY);
        if (lg.Unbalanced > 0)
          fails.Add(lg.Unbalanced + " stroke(s) did not balance");
        if (hasRim)
        {
          var wantIn = Mathf.Min(poured, cap);
          // The tolerance is the larger of 0.5 m3 and 5% of capacity, e.g. 1.0 m3 for a 20 m3
          // basin.
          if (Mathf.Abs(inTank - wantIn) > Mathf.Max(0.5f, 0.05f * cap))
            fails.Add("in tank " + PoolTestOut.F2(inTank) + " m3, want " + PoolTestOut.F2(wantIn));
          // The level is held to the rim, within 5 cm, only when the basin was overfilled.
          if (poured > cap && Mathf.Abs(level - (origin.y + rimY)) > 0.05f)
            fails.Add("level " + PoolTestOut.F2(level) + ", want the rim " + PoolTestOut.F2(origin.y + rimY));
          // With the switch on, at least 80% of the spill must be removed at the rim, and no more
          // than 10% may run over it thin.
          if (poured > cap && rim && bd.RimRemoved < 0.8f * spill)
            fails.Add("rim switch on: only " + PoolTestOut.F2(bd.RimRemoved) + " m3 removed at the rim, want about " + PoolTestOut.F2(spill));
          if (poured > cap && rim && bd.Thin > 0.1f * spill)
            fails.Add("rim switch on: " + PoolTestOut.F2(bd.Thin) + " m3 still ran over the rim");
          if (!rim && bd.RimRemoved > 0.01f)
            fails.Add("rim switch off: " + PoolTestOut.F2(bd.RimRemoved) + " m3 removed at the rim");
        }
        else
        {
          // Without a basin, at most 15% of the poured volume may remain near the landing point.
          if (inTank > 0.15f * poured)
            fails.Add("no basin, yet " + PoolTestOut.F2(inTank) + " m3 stayed around the landing point");
          if (bd.RimRemoved > 0.01f)
            fails.Add("not enclosed, yet " + PoolTestOut.F2(bd.RimRemoved) + " m3 removed at a 'rim'");
        }
        // Applies to every shape, with or without a basin.
        if (onStep > 0.01f)
          fails.Add(PoolTestOut.F2(onStep) + " m3 stands on the obstacle (it should flow around it)");
        // The summary is built for both outcomes and always carries the full budget breakdown and
        // the ledger summary.
        res.Summary = label + ": " + (fails.Count == 0 ? "PASS" : "FAIL (" + string.Join("; ", fails.ToArray()) + ")")
          + " - poured " + PoolTestOut.F2(poured) + ", capacity " + PoolTestOut.F2(cap) + ", in tank " + PoolTestOut.F2(inTank) + " (after the pour " + PoolTestOut.F2(endPour.TankIn) + ")"
          + ", on the ring " + PoolTestOut.F2(f.Ring) + ", elsewhere in the grid " + PoolTestOut.F2(f.Total - f.TankIn - f.Ring) + ", level " + PoolTestOut.F2(level)
          + (hasRim ? " (rim " + PoolTestOut.F2(origin.y + rimY) + ")" : "") + ", on the obstacle " + PoolTestOut.F2(onStep)
          + "; budget: stayed " + PoolTestOut.F2(bd.Stayed) + " (inner " + PoolTestOut.F2(bd.Inner) + ", outside rim " + PoolTestOut.F2(bd.OutsideRim) + "), rimRemoved " + PoolTestOut.F2(bd.RimRemoved)
          + ", overflow thin " + PoolTestOut.F2(bd.Thin) + ", edge " + PoolTestOut.F2(bd.Edge) + ", unplaced " + PoolTestOut.F2(bd.Lost)
          + ", shedEdge " + PoolTestOut.F2(bd.ShedEdge) + ", evap " + PoolTestOut.F2(bd.Evap)
          + "; " + TarPitLedger.Summary(v);
        PoolTestOut.Out("SHAPE RESULT " + res.Summary);
      }
      finally
      {
        // Runs however the body ends, including the early breaks, restoring the settings and
        // SaveOnConfigSet.
        PoolSettings.PoolRimDisappear.Value = oRim;
        PoolSettings.PoolRunoff.Value = oRun;
        cfg.SaveOnConfigSet = oldSave;
        if (v != null)
        {
          // Removing the pool from Synth as well drops its synthetic tank registration.
          TarPool.DestroyForTest(v);
          PoolTankTests.Synth.Remove(v);
        }
      }
    }

    // ---- walls ----

    internal static IEnumerator WallsRun(string kind, PoolTankTests.Result res)
    {
      var label = "walls " + kind;
      // The walls are 2 m high, from a floor at -1 to a top at +1; RealWalls is set only for kind
      // "real".
      var tank = new PoolTankTests.Tank { R = 10, Floor = -1f, Top = 1f, Shape = "closed", RealWalls = kind == "real" };
      if (kind != "open" && kind != "thick" && kind != "submerged" && kind != "full" && kind != "real")
      {
        res.Summary = label + ": FAILED - use open | thick | submerged | full | real";
        yield break;
      }
      var cfg = Plugin.Instance.Config;
      var oldSave = cfg.SaveOnConfigSet;
      var oShed = PoolSettings.PoolShedFilm.Value;
      var oRun = PoolSettings.PoolRunoff.Value;
      cfg.SaveOnConfigSet = false;
      PoolSettings.PoolShedFilm.Value = false;  // nothing must leave the field by the shed film either
      PoolSettings.PoolRunoff.Value = false;
      LiquidVolume v = null;
      try
      {
        var spawn = SpawnSynthetic(tank, PumpLiquid.Water, label, res);
        while (spawn.MoveNext())
          yield return spawn.Current;
        v = _spawned;
        if (v == null)
          yield break;
        // Grid vertices are stored row by row with n+1 per row, so cell (ix, iz) is at
        // iz*stride+ix and mid is the centre index.
        var n = v.m_width;
        var stride = n + 1;
        var n2 = stride * stride;
        var mid = n / 2;
        PoolTestOut.Out("=== " + label.ToUpperInvariant() + ": closed tank R " + tank.R + ", walls 2 m, 4 strokes injected evenly (about 0.87 m deep), then a synthetic piece is put into the water; " + TarPoolDiagnostics.DescribeVolume(v));
        PoolTestOut.Out(PoolTestOut.EnvLine(v.transform.position));
        PoolTestOut.Out(PoolTestOut.ConfigLine());
        // mark the pool as just deposited into before injecting
        TarPitLedger.Of(v).LastDeposit = Time.time;
        // The four strokes are injected directly rather than poured, then given three seconds to
        // settle before the baseline is read.
        for (var i = 0; i < 4; i++)
          PoolTankTests.Inject(v, tank, DrainTarPit.ModSettings.VolumePerStroke.Value);
        yield return new WaitForSeconds(3f);

        var before = TarPits.TotalVolume(v);
        var b0 = Copy(PoolDebug.BudgetFor(v));
        // Ledger baseline of the "wall" stage, compared after the watch period.
        var wall0 = TarPitLedger.StageDelta(v, "wall");
        var block = new Dictionary<int, float>();
        // Half-width of the piece: "open" covers 3×3 cells and the others 9×9 (81 cells). The
        // heights are relative: open and thick at +0.5, submerged at -0.7, full at +2.
        var r = kind == "open" ? 1 : 4;
        // "submerged": the piece stays under the water; "full": the piece covers the whole grid
        var pieceY = kind == "submerged" ? tank.Floor + 0.3f : kind == "full" ? tank.Top + 1f : tank.Floor + 1.5f;
        if (kind == "full")
        {
          // "full" blocks every vertex of the grid, so no open cell is left for displaced water.
          for (var i = 0; i < n2; i++)
            block[i] = pieceY;
        }
        else if (kind != "real")
        {
          // Only "real" leaves the block empty and relies on the colliders around the tank.
          for (var ix = mid - r; ix <= mid + r; ix++)
            for (var iz = mid - r; iz <= mid + r; iz++)
              block[iz * stride + ix] = pieceY;
        }
        // The piece is attached to the tank description only after the pool has settled.
        tank.Block = block;
        PoolTestOut.Out("piece: " + (kind == "real" ? "none (real colliders around the tank are walls)" : block.Count + " cells, top " + PoolTestOut.F2(v.transform.position.y + pieceY)) + "; total before " + PoolTestOut.F(before) + " m3");

        // watch for the first wall pass after the piece is in
        var t0 = Time.time;
        // Polls every frame until the WallPasses counter moves past its baseline, giving up after
        // four seconds.
        while (PoolDebug.BudgetFor(v).WallPasses == b0.WallPasses && Time.time < t0 + 4f && !PoolTests.Cancel)
          yield return null;
        // Water moved by the first wall pass seen, or whatever moved before the timeout.
        var firstPushed = PoolDebug.BudgetFor(v).WallPushed - b0.WallPushed;

        // give the pool time to move again - there must be none
        yield return new WaitForSeconds(WallsWatch);
        var after = TarPits.TotalVolume(v);
        var bAfter = Diff(PoolDebug.BudgetFor(v), b0);
        // Anything pushed after the first pass means the surface kept moving.
        var later = bAfter.WallPushed - firstPushed;
        float stays = 0f;
        // The depth list is read under the pool lock; the index check skips keys beyond the grid,
        // and the sum is scaled by the cell area into cubic metres.
        using (PoolDebug.Lock(v))
        {
          var depths = PoolDebug.DepthList(v);
          foreach (var cell in block)
            if (cell.Key < n2)
              stays += depths[cell.Key];
        }
        stays *= v.m_scale * v.m_scale;
        foreach (var line in TarPitLedger.LinesSince(v, t0))
          PoolTestOut.Out("LEDGER " + line);
        // Change in the ledger's "wall" stage since wall0; displacement should move water, not
        // create or remove it.
        var wall = (float)(TarPitLedger.StageDelta(v, "wall") - wall0);
        var fails = new List<string>();
        if (Mathf.Abs(wall) > 0.02f)
          fails.Add("the wall pass changed the total by " + PoolTestOut.F(wall) + " m3");
        // "full" is left out here because a film with no basin drifts on its own; the summary
        // marks that drift as information only.
        if (kind != "full" && Mathf.Abs(after - before) > 0.02f)
          fails.Add("total changed " + PoolTestOut.F(after - before) + " m3");
        if (later > 0.02f)
          fails.Add(PoolTestOut.F2(later) + " m3 moved again after the first pass (should settle)");
        if (bAfter.WallRepeat > 0.02f)
          fails.Add(PoolTestOut.F2(bAfter.WallRepeat) + " m3 moved again from the same cells");
        // When every cell is blocked, the displaced water should be reported under WallLost.
        if (kind == "full" && bAfter.WallLost <= 0f)
          fails.Add("no open cell anywhere, yet nothing was reported as staying");
        // A piece under the surface should leave water standing above it.
        if (kind == "submerged" && stays <= 0.01f)
          fails.Add("the water above the submerged piece was pushed away");
        if (kind == "open" || kind == "thick")
        {
          // Only a piece above the water is expected to push some of it aside.
          if (firstPushed <= 0.01f)
            fails.Add("the piece displaced nothing");
        }
        res.Summary = label + ": " + (fails.Count == 0 ? "PASS" : "FAIL (" + string.Join("; ", fails.ToArray()) + ")")
          + " - total " + PoolTestOut.F(before) + " -> " + PoolTestOut.F(after) + " m3 (wall pass " + PoolTestOut.F(wall) + (kind == "full" ? "; the rest is the game's drift of a film with no basin, info only" : "") + "), displaced at the first pass " + PoolTestOut.F2(firstPushed) + ", later " + PoolTestOut.F2(later) + ", repeat " + PoolTestOut.F2(bAfter.WallRepeat)
          + ", no open cell (stayed) " + PoolTestOut.F2(bAfter.WallLost) + ", standing on the piece " + PoolTestOut.F2(stays) + ", wall passes " + bAfter.WallPasses;
        PoolTestOut.Out("WALLS RESULT " + res.Summary);
      }
      finally
      {
        // Restores the shed-film and runoff settings and SaveOnConfigSet, whatever ended the body.
        PoolSettings.PoolShedFilm.Value = oShed;
        PoolSettings.PoolRunoff.Value = oRun;
        cfg.SaveOnConfigSet = oldSave;
        if (v != null)
        {
          TarPool.DestroyForTest(v);
          PoolTankTests.Synth.Remove(v);
        }
      }
    }

    // ---- helpers ----

    private static IEnumerator SpawnSynthetic(PoolTankTests.Tank tank, PumpLiquid liquid, string label, PoolTankTests.Result res)
    {
      // Cleared first so that every failure path leaves callers with null.
      _spawned = null;
      // Falls back to a point 12 m ahead of the local player when there is no crosshair hit.
      if (!PoolTestOut.Crosshair(out var at))
        at = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 12f;
      var v = TarPool.SpawnForTest(at, liquid);
      if (v == null)
      {
        res.Summary = label + ": FAILED - no pool prefab for " + liquid + " (see the log)";
        yield break;
      }
      // The tank is registered before the pool is ready, so its heights can be taken from the
      // shape.
      PoolTankTests.Synth[v] = tank;
      // wait for the pool to be ready, then until its heights match the synthetic shape;
      // measurements start once they do
      var t0 = Time.time;
      // Two waits: up to ShapeHold for the pool to be ready, then up to six more seconds, checked
      // every half second, for the heights to match.
      while (!PoolDebug.Ready(v) && Time.time < t0 + ShapeHold && !PoolTests.Cancel)
        yield return null;
      var n = v.m_width;
      var stride = n + 1;
      var n2 = stride * stride;
      var mid = n / 2;
      var ok = false;
      t0 = Time.time;
      while (!ok && Time.time < t0 + 6f && !PoolTests.Cancel)
      {
        yield return new WaitForSeconds(0.5f);
        // ok is still false here, so a pool that is not ready just waits for the next check.
        if (!PoolDebug.Ready(v))
          continue;
        ok = true;
        using (PoolDebug.Lock(v))
        {
          var depths = PoolDebug.HeightList(v);
          if (depths == null || depths.Count < n2)
          {
            ok = false;
            continue;
          }
          for (var i = 0; i < n2 && ok; i++)
          {
            // The index maps to a cell offset from the centre, e.g. with n = 32 (stride 33, mid
            // 16), i = 0 gives (-16, -16) and i = 34 gives (-15, -15); every height must be within
            // 1 cm.
            var expect = PoolShapes.Height(tank, i % stride - mid, i / stride - mid);
            if (Mathf.Abs(depths[i] - expect) > 0.01f)
              ok = false;
          }
        }
      }
      // On failure the pool is destroyed and unregistered here, because callers see only a null
      // _spawned.
      if (!ok)
      {
        res.Summary = label + ": FAILED - the synthetic heights were not applied; " + TarPoolDiagnostics.DescribeVolume(v);
        PoolTestOut.Out("RESULT " + res.Summary);
        TarPool.DestroyForTest(v);
        PoolTankTests.Synth.Remove(v);
        yield break;
      }
      _spawned = v;
    }

    /// <summary>Water standing on obstacle cells, and the surface level outside the footprint.</summary>
    private static void TankNumbers(LiquidVolume v, PoolTankTests.Tank t, out float onObstacle, out float level)
    {
      // Scans the square of ±R cells around the centre. Obstacle cells add their depth to
      // onObstacle, while other cells deeper than 2 cm add their surface height to an average that
      // becomes level in world y.
      onObstacle = 0f;
      level = float.NaN;
      var n = v.m_width;
      var stride = n + 1;
      var mid = n / 2;
      var sum = 0d;
      var area = 0;
      using (PoolDebug.Lock(v))
      {
        var depths = PoolDebug.DepthList(v);
        var heights = PoolDebug.HeightList(v);
        for (var dz = -t.R; dz <= t.R; dz++)
          for (var dx = -t.R; dx <= t.R; dx++)
          {
            var i = (mid + dz) * stride + (mid + dx);
            if (PoolShapes.IsObstacle(t, dx, dz))
            {
              onObstacle += depths[i];
              continue;
            }
            if (depths[i] <= 0.02f)
              continue;
            sum += heights[i] + depths[i];  // the surface y (cell floor + depth), in metres
            area++;
          }
      }
      // Depth sum times cell area gives cubic metres.
      onObstacle *= v.m_scale * v.m_scale;
      // level stays NaN when no cell in the scan is wet.
      if (area > 0)
        level = v.transform.position.y + (float)(sum / area);
    }

    private static Budget Copy(Budget b)
    {
      // The baseline is a clone, a separate object from the live budget.
      return b.Clone();
    }

    /// <summary>
    /// Subtracts b0 field by field, except WallKept, which is taken from a as it stands.
    /// </summary>
    private static Budget Diff(Budget a, Budget b0)
    {
      return new Budget
      {
        Poured = a.Poured - b0.Poured,
        Stayed = a.Stayed - b0.Stayed,
        Inner = a.Inner - b0.Inner,
        OutsideRim = a.OutsideRim - b0.OutsideRim,
        Edge = a.Edge - b0.Edge,
        Thin = a.Thin - b0.Thin,
        RimRemoved = a.RimRemoved - b0.RimRemoved,
        Lost = a.Lost - b0.Lost,
        ShedEdge = a.ShedEdge - b0.ShedEdge,
        Evap = a.Evap - b0.Evap,
        WallPushed = a.WallPushed - b0.WallPushed,
        WallLost = a.WallLost - b0.WallLost,
        WallKept = a.WallKept,
        WallRepeat = a.WallRepeat - b0.WallRepeat,
        WallPasses = a.WallPasses - b0.WallPasses,
      };
    }
  }
}
