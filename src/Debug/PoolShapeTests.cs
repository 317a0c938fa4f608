/*
 * Runs in-game pool tests as Unity coroutines. Each entry point makes a Result, steps a scenario
 * enumerator by hand and prints the summary the scenario left in it. Both scenarios get their
 * volume from SpawnSynthetic through the shared static _spawned field, so they read it right after
 * the spawn enumerator ends and before another spawn can start. ShapeRun pours strokes into a tank
 * shape and compares what stayed and what was removed at the rim with the capacity and budget
 * changes. WallsRun drops a blocked region into a settled pool and checks that the wall pass keeps
 * the total and settles. Both override settings with saving off, then restore them and destroy the
 * volume in their finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using DrainTarPit.Drain;
using WaterAndTarPools.Drain;
using WaterAndTarPools.Core;
using KydlCore.Common;

namespace WaterAndTarPools.Debug
{
    /// <summary>Pool-shape controls: shapes for water with the rim switch off and on, tar parity, the
    /// rim-switch-off decision, and the wall-correction controls.</summary>
    internal static class PoolShapeTests
    {
        /// <summary>
        /// Also the timeout SpawnSynthetic allows for the new pool to become ready.
        /// </summary>
        private const float ShapeHold = 15f;                                    // per shape: fill the tank, then watch it settle, then check
        private const float WallsWatch = 6f;                                    // per wall case: the wall's second look + the settle after it

        /// <summary>
        /// Shared by every scenario and reset to null at each spawn, so runs must not overlap or
        /// one would read the other's volume.
        /// </summary>
        private static LiquidVolume _spawned;                                  // the synthetic volume from SpawnSynthetic

        // ---- Entry points (the console commands call these) ----
        internal static IEnumerator ShapeTest(string shape, PumpLiquid liquid, bool rim, int strokes)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapeTests.ShapeTest(shape={shape}, liquid={liquid}, rim={rim}, strokes={strokes})");
            var res = new PoolTankTests.Result();
            // Stepping the inner enumerator by hand passes each of its yields (waits, fixed
            // updates) on to Unity, so this coroutine waits exactly as the scenario does. The
            // summary is read only after the run ends, including early exits where the failure
            // path already set it.
            var run = ShapeRun(shape, liquid, rim, strokes, res);
            while (run.MoveNext()) yield return run.Current;
            PoolTestOut.Say(res.Summary);
        }

        internal static IEnumerator WallsTest(string kind)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolShapeTests.WallsTest(kind=" + kind + ")");
            var res = new PoolTankTests.Result();
            // Same pattern as ShapeTest: WallsRun checks the kind itself and writes a FAILED
            // summary for an unknown one.
            var run = WallsRun(kind, res);
            while (run.MoveNext()) yield return run.Current;
            PoolTestOut.Say(res.Summary);
        }

        internal static IEnumerator Suite()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolShapeTests.Suite: local player present=" + (Player.m_localPlayer != null));
            // Built as text specs so each run can be logged and its label matched; the Suite uses
            // "open", "thick", "submerged" and "full", while "real" runs only through WallsTest.
            var runs = new List<string>();                   // "shape bowl water rim1", "walls submerged" ...
            PoolTestOut.Out("=== SUITE (step 15): shapes for water with the rim switch off and on, tar parity, wall-correction controls. About 9 minutes; dtp ptest stop cancels.");
            // Every known shape runs twice for water, first with the rim switch off, then on; tar
            // covers only three shapes with the switch off plus one with it on.
            foreach (var rim in new[] { false, true })
                foreach (var s in PoolShapes.All) runs.Add("shape " + s + " water " + (rim ? "rim1" : "rim0"));
            foreach (var s in new[] { "closed", "gap", "inside" }) runs.Add("shape " + s + " tar rim0");
            runs.Add("shape closed tar rim1");
            foreach (var k in new[] { "open", "thick", "submerged", "full" }) runs.Add("walls " + k);
            var results = new List<string>();
            int pass = 0, fail = 0;
            foreach (var spec in runs)
            {
                // Cancel is checked only between runs; a run that is cancelled part-way still
                // ends, and its summary is still counted.
                if (PoolTests.Cancel) break;
                // Walls specs have two words (kind in part[1]); shape specs have four (shape,
                // liquid, rim flag), and every suite shape run uses 6 strokes.
                var part = spec.Split(' ');
                var res = new PoolTankTests.Result();
                IEnumerator run = part[0] == "walls"
                    ? WallsRun(part[1], res)
                    : ShapeRun(part[1], part[2] == "tar" ? PumpLiquid.Tar : PumpLiquid.Water, part[3] == "rim1", 6, res);
                while (run.MoveNext()) yield return run.Current;
                yield return new WaitForFixedUpdate();        // let Unity lay out the new volume's colliders before the scenario after it
                PoolTestOut.Out("after " + spec + ": " + TarPitTracking.PlayerLiquidLine());
                results.Add(res.Summary);
                // Any summary without ": PASS", including FAILED and runs cut short, counts as a
                // fail.
                if (res.Summary.Contains(": PASS")) pass++; else fail++;
                yield return new WaitForSeconds(1f);
            }
            PoolTestOut.Out("=== SUITE RESULTS: " + pass + " PASS, " + fail + " FAIL/INCOMPLETE of " + runs.Count + (PoolTests.Cancel ? " (cancelled)" : ""));
            foreach (var r in results) PoolTestOut.Say(r);
        }

        // ---- Scenarios ----
        internal static IEnumerator ShapeRun(string shape, PumpLiquid liquid, bool rim, int strokes, PoolTankTests.Result res)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapeTests.ShapeRun(shape={shape}, liquid={liquid}, rim={rim}, strokes={strokes}, res={res})");
            // Same form as the Suite specs, e.g. "shape closed tar rim1", so summaries can be
            // matched to their spec.
            string label = "shape " + shape + " " + liquid.ToString().ToLowerInvariant() + " rim" + (rim ? "1" : "0");
            // Checked before any setting is changed, so this exit has nothing to restore.
            if (!PoolShapes.Known(shape))
            {
                res.Summary = label + ": FAILED - unknown shape (" + string.Join(", ", PoolShapes.All) + ")";
                yield break;
            }
            // Every shape sits directly on the floor: a hump in a disc tank rests on the floor too, with
            // water around it on all sides (Floor 1 would float the hump and hide any error in sealing it).
            var tank = new PoolTankTests.Tank { R = 8, Floor = -1f, Top = 0f, Shape = shape };
            // The originals are saved first and restored in the finally block; SaveOnConfigSet is
            // off so the temporary test values are not written to the config file.
            ConfigFile cfg = Plugin.Instance.Config;
            bool oldSave = cfg.SaveOnConfigSet;
            bool oRim = ModSettings.PoolRimDisappear.Value, oRun = ModSettings.PoolRunoff.Value;
            cfg.SaveOnConfigSet = false;
            ModSettings.PoolRimDisappear.Value = rim;
            ModSettings.PoolRunoff.Value = false;         // the rim switch / the tank shape decide where the water goes; run-off would spread it
            // Declared outside the try so the finally block only destroys a volume that was
            // actually spawned.
            LiquidVolume v = null;
            try
            {
                var spawn = SpawnSynthetic(tank, liquid, label, res);
                while (spawn.MoveNext()) yield return spawn.Current;
                v = _spawned;
                // A failed spawn already wrote the summary and cleaned up its own volume; the
                // finally block still restores the settings.
                if (v == null) yield break;
                Vector3 o = v.transform.position;
                // m_scale squared: the area one grid cell covers, used to turn depths into cubic
                // metres.
                float a = v.m_scale * v.m_scale;
                float vol = DrainTarPit.ModSettings.VolumePerStroke.Value;
                float cap = PoolShapes.Capacity(tank, a);
                // NaN means the shape has no basin; the checks below branch on this.
                float rimY = PoolShapes.ExpectedRim(tank);
                PoolTestOut.Out("=== " + label.ToUpperInvariant() + ": R " + tank.R + ", H " + PoolTestOut.F2(tank.Top - tank.Floor) + " m, " + strokes + " strokes of " + PoolTestOut.F2(vol) +
                    " m3, capacity by construction " + PoolTestOut.F2(cap) + " m3 up to y " + (float.IsNaN(rimY) ? "n/a (no basin)" : PoolTestOut.F2(o.y + rimY)) +
                    "; PoolRimDisappear=" + rim + " PoolRunoff=False (test); " + TarPoolDiagnostics.DescribeVolume(v));
                PoolTestOut.Out(PoolTestOut.EnvLine(o));
                PoolTestOut.Out(PoolTestOut.ConfigLine());
                // Strokes land at the tank floor under the volume's origin, i.e. 1 m below it for
                // this tank.
                Vector3 centre = new Vector3(o.x, o.y + tank.Floor, o.z);
                var r = new PoolObserver.Obs { Label = "S", V = v, Tank = tank, T0 = Time.time };
                // A clone of the budget before the pour, so that Diff later gives only what this
                // test caused.
                TarPitStats.Budget b0 = Copy(PoolDebug.BudgetFor(v));
                PoolObserver.Sample(r);
                float next = Time.time;
                int done = 0;
                // Samples every 0.25 s but deposits at most once every 0.5 s, so a stroke lands
                // about every second pass; 6 strokes finish after about 2.5 s.
                while (done < strokes && !PoolTests.Cancel)
                {
                    // Poured is counted here rather than read from the budget, so it holds exactly
                    // the strokes this loop made.
                    if (Time.time >= next) { TarPitDeposit.DepositLocal(v, centre, vol, 0); r.Poured += vol; done++; next = Time.time + 0.5f; }
                    PoolObserver.Sample(r);
                    yield return new WaitForSeconds(PoolTests.SampleSeconds);
                }
                PoolSnapshot.Snap endPour = PoolObserver.Sample(r);   // right after the last stroke, before the settle ran to its end
                float tEnd = Time.time;
                // The settle lasts ShapeHold (15 s) from the end of the pour, or until cancel;
                // r.Last then holds the settled snapshot.
                while (Time.time < tEnd + ShapeHold && !PoolTests.Cancel) { PoolObserver.Sample(r); yield return new WaitForSeconds(PoolTests.SampleSeconds); }
                PoolSnapshot.Snap settled = r.Last;
                // Last can be null or invalid if no sample succeeded; a comparison against such a
                // snapshot would mean nothing.
                if (settled == null || !settled.Valid || !endPour.Valid)
                {
                    res.Summary = label + ": FAILED - invalid snapshot; " + TarPoolDiagnostics.DescribeVolume(v);
                    PoolTestOut.Out("SHAPE RESULT " + res.Summary);
                    yield break;
                }
                TarPitStats.Budget bd = Diff(PoolDebug.BudgetFor(v), b0);
                float onObstacle, level;
                // Read from the live grid after the settle, not from the snapshot.
                TankNumbers(v, tank, out onObstacle, out level);
                foreach (var ln in TarPitLedger.LinesSince(v, r.T0)) PoolTestOut.Out("LEDGER " + ln);
                TarPitLedger.Book led = TarPitLedger.Of(v);
                float poured = r.Poured;
                float inTank = settled.TankIn;
                // Example: capacity 4 m3 and 6 m3 poured give over = 2; with the rim switch on, at
                // least 1.6 removed at the rim and at most 0.2 thin overflow are needed.
                float over = Mathf.Max(0f, poured - cap);           // the over-fill at the end of the pour
                var mis = new List<string>();
                bool hasRim = !float.IsNaN(rimY);
                if (led.Unbalanced > 0) mis.Add(led.Unbalanced + " stroke(s) did not balance");
                if (hasRim)
                {
                    float want = Mathf.Min(poured, cap);
                    // Tolerance is the larger of 0.5 m3 and 5% of capacity: capacity 20 allows
                    // 1.0, while capacity 4 still allows 0.5.
                    if (Mathf.Abs(inTank - want) > Mathf.Max(0.5f, 0.05f * cap))
                        mis.Add("in tank " + PoolTestOut.F2(inTank) + " m3, want " + PoolTestOut.F2(want));
                    // Only an overfilled tank must stand at its rim; a part-filled one has no
                    // level to expect.
                    if (poured > cap && Mathf.Abs(level - (o.y + rimY)) > 0.05f)
                        mis.Add("level " + PoolTestOut.F2(level) + ", want the rim " + PoolTestOut.F2(o.y + rimY));
                    if (poured > cap && rim && bd.RimRemoved < 0.8f * over)
                        mis.Add("rim switch on: only " + PoolTestOut.F2(bd.RimRemoved) + " m3 removed at the rim, want about " + PoolTestOut.F2(over));
                    if (poured > cap && rim && bd.Thin > 0.1f * over)
                        mis.Add("rim switch on: " + PoolTestOut.F2(bd.Thin) + " m3 still ran over the rim");
                    // With the switch off, even 0.01 m3 removed at the rim fails.
                    if (!rim && bd.RimRemoved > 0.01f)
                        mis.Add("rim switch off: " + PoolTestOut.F2(bd.RimRemoved) + " m3 removed at the rim");
                }
                else
                {
                    // Without a basin the liquid must spread: at most 15% of what was poured may
                    // remain in the tank area.
                    if (inTank > 0.15f * poured) mis.Add("no basin, yet " + PoolTestOut.F2(inTank) + " m3 stayed around the landing point");
                    if (bd.RimRemoved > 0.01f) mis.Add("not enclosed, yet " + PoolTestOut.F2(bd.RimRemoved) + " m3 removed at a 'rim'");
                }
                // Applies with or without a basin: obstacle cells must stay dry.
                if (onObstacle > 0.01f) mis.Add(PoolTestOut.F2(onObstacle) + " m3 stands on the obstacle (it should flow around it)");
                // "Elsewhere in the grid" is what is left of the total once the tank and ring
                // amounts are taken away.
                res.Summary = label + ": " + (mis.Count == 0 ? "PASS" : "FAIL (" + string.Join("; ", mis.ToArray()) + ")") + " - poured " + PoolTestOut.F2(poured) + ", capacity " +
                    PoolTestOut.F2(cap) + ", in tank " + PoolTestOut.F2(inTank) + " (after the pour " + PoolTestOut.F2(endPour.TankIn) + "), on the ring " + PoolTestOut.F2(settled.Ring) + ", elsewhere in the grid " +
                    PoolTestOut.F2(settled.Total - settled.TankIn - settled.Ring) + ", level " + PoolTestOut.F2(level) + (hasRim ? " (rim " + PoolTestOut.F2(o.y + rimY) + ")" : "") +
                    ", on the obstacle " + PoolTestOut.F2(onObstacle) + "; budget: stayed " + PoolTestOut.F2(bd.Stayed) + " (inner " + PoolTestOut.F2(bd.Inner) + ", outside rim " +
                    PoolTestOut.F2(bd.OutsideRim) + "), rimRemoved " + PoolTestOut.F2(bd.RimRemoved) + ", overflow thin " + PoolTestOut.F2(bd.Thin) + ", edge " + PoolTestOut.F2(bd.Edge) +
                    ", unplaced " + PoolTestOut.F2(bd.Lost) + ", shedEdge " + PoolTestOut.F2(bd.ShedEdge) + ", evap " + PoolTestOut.F2(bd.Evap) + "; " + TarPitLedger.Summary(v);
                PoolTestOut.Out("SHAPE RESULT " + res.Summary);
            }
            finally
            {
                // Runs when the scenario ends, including early yield breaks, so the player's
                // settings come back and the test volume and its Synth entry go away.
                ModSettings.PoolRimDisappear.Value = oRim;
                ModSettings.PoolRunoff.Value = oRun;
                cfg.SaveOnConfigSet = oldSave;
                if (v != null) { TarPoolDebug.DestroyForTest(v); PoolTankTests.Synth.Remove(v); }
            }
        }

        internal static IEnumerator WallsRun(string kind, PoolTankTests.Result res)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapeTests.WallsRun(kind={kind}, res={res})");
            string label = "walls " + kind;
            // Radius 10, floor -1 and top 1 give the 2 m walls named in the output; only "real"
            // asks for real walls. Kinds are checked just below.
            var tank = new PoolTankTests.Tank { R = 10, Floor = -1f, Top = 1f, Shape = "closed", RealWalls = (kind == "real") }; // bowl interior; water settles ~0.9 m deep
            // Checked before any setting changes, so an unknown kind leaves nothing to restore.
            if (kind != "open" && kind != "thick" && kind != "submerged" && kind != "full" && kind != "real")
            {
                res.Summary = label + ": FAILED - use open | thick | submerged | full | real";
                yield break;
            }
            ConfigFile cfg = Plugin.Instance.Config;
            bool oldSave = cfg.SaveOnConfigSet;
            bool oShed = ModSettings.PoolShedFilm.Value, oRun = ModSettings.PoolRunoff.Value;
            cfg.SaveOnConfigSet = false;
            ModSettings.PoolShedFilm.Value = false;     // the drift must come from the wall pass alone
            ModSettings.PoolRunoff.Value = false;       // the observer needs a still, settled pool to be steady
            LiquidVolume v = null;
            try
            {
                var spawn = SpawnSynthetic(tank, PumpLiquid.Water, label, res);
                while (spawn.MoveNext()) yield return spawn.Current;
                v = _spawned;
                if (v == null) yield break;
                // Vertices per row are one more than m_width; c is the centre index. With an
                // m_width of 40, stride is 41, n is 1681 and c is 20.
                int stride = v.m_width + 1, n = stride * stride, c = v.m_width / 2;
                PoolTestOut.Out("=== " + label.ToUpperInvariant() + ": closed tank R " + tank.R + ", walls 2 m, 4 strokes injected evenly (about 0.87 m deep), then a synthetic piece is put into the water; " + TarPoolDiagnostics.DescribeVolume(v));
                PoolTestOut.Out(PoolTestOut.EnvLine(v.transform.position));
                PoolTestOut.Out(PoolTestOut.ConfigLine());
                TarPitLedger.Of(v).LastDeposit = Time.time;                  // the per-volume line count should start at the first deposit of this test
                // Injected directly over the tank rather than poured, so the pool settles evenly
                // before the baseline.
                for (int i = 0; i < 4; i++) PoolTankTests.Inject(v, tank, DrainTarPit.ModSettings.VolumePerStroke.Value);
                yield return new WaitForSeconds(3f);         // settle fully, then record the "before" baseline
                float before = TarPits.TotalVolume(v);
                TarPitStats.Budget b0 = Copy(PoolDebug.BudgetFor(v));
                // The wall stage's running sum before the piece exists; only the change after this
                // point counts.
                double wall0 = TarPitLedger.StageDelta(v, "wall");
                var block = new Dictionary<int, float>();
                // Open gives a 3x3 square (9 cells); thick gives a 9x9 square (81 cells).
                int rad = (kind == "open") ? 1 : 4;                          // a pillar about 0.2 m across; a bigger block for "thick"
                // Submerged tops out at y -0.7, below the roughly -0.13 water surface; open and
                // thick at 0.5, above it; full at 2, above the walls.
                float top = (kind == "submerged") ? (tank.Floor + 0.3f) : (kind == "full" ? (tank.Top + 1f) : (tank.Floor + 1.5f));
                if (kind == "full")
                {
                    for (int i = 0; i < n; i++) block[i] = top;              // no open cell anywhere
                }
                else if (kind != "real")
                {
                    // Square centred on the grid centre; "real" adds no cells, so its only walls
                    // are the colliders.
                    for (int y = c - rad; y <= c + rad; y++)
                        for (int x = c - rad; x <= c + rad; x++)
                            block[y * stride + x] = top;
                }
                // Set only after the baseline, so every wall push counted from b0 on comes from
                // this piece.
                tank.Block = block;
                PoolTestOut.Out("piece: " + (kind == "real" ? "none (real colliders around the tank are walls)" : (block.Count + " cells, top " + PoolTestOut.F2(v.transform.position.y + top))) + "; total before " + PoolTestOut.F(before) + " m3");
                float t0 = Time.time;
                while (PoolDebug.BudgetFor(v).WallPasses == b0.WallPasses && Time.time < t0 + 4f && !PoolTests.Cancel) yield return null;
                float firstPushed = PoolDebug.BudgetFor(v).WallPushed - b0.WallPushed;   // the first look: the water just squeezed onto open cells
                yield return new WaitForSeconds(WallsWatch);  // the second look and the settle after it
                float after = TarPits.TotalVolume(v);
                TarPitStats.Budget bd = Diff(PoolDebug.BudgetFor(v), b0);
                float later = bd.WallPushed - firstPushed;                   // anything that moved in the second look
                float standing = 0f;
                // Depths are read under the lock so the simulation cannot change them mid-read;
                // keys at or past n are skipped.
                using (PoolDebug.Lock(v))
                {
                    List<float> dep = PoolDebug.DepthList(v);
                    foreach (var kv in block) if (kv.Key < n) standing += dep[kv.Key];
                }
                // The summed depth of the blocked cells times the cell area gives the volume
                // standing on the piece.
                standing *= v.m_scale * v.m_scale;
                foreach (var ln in TarPitLedger.LinesSince(v, t0)) PoolTestOut.Out("LEDGER " + ln);
                float wallAc = (float)(TarPitLedger.StageDelta(v, "wall") - wall0);   // what the wall pass put on the stage book
                var mis = new List<string>();
                // The wall pass may only move liquid; a net change of more than 0.02 m3 in its
                // stage sum fails.
                if (Mathf.Abs(wallAc) > 0.02f) mis.Add("the wall pass changed the total by " + PoolTestOut.F(wallAc) + " m3");
                // Skipped for "full", where the film with nowhere to go drifts on its own; the
                // summary reports that part for information only.
                if (kind != "full" && Mathf.Abs(after - before) > 0.02f) mis.Add("total changed " + PoolTestOut.F(after - before) + " m3");
                if (later > 0.02f) mis.Add(PoolTestOut.F2(later) + " m3 moved again after the first pass (should settle)");
                if (bd.WallRepeat > 0.02f) mis.Add(PoolTestOut.F2(bd.WallRepeat) + " m3 moved again from the same cells");
                // With every cell blocked, the wall pass must report liquid that stayed because no
                // open cell was left.
                if (kind == "full" && bd.WallLost <= 0f) mis.Add("no open cell anywhere, yet nothing was reported as staying");
                if (kind == "submerged" && standing <= 0.01f) mis.Add("the water above the submerged piece was pushed away");
                // Only the pieces that stand out of the water must push some water aside at the
                // first pass.
                if (kind == "open" || kind == "thick") { if (firstPushed <= 0.01f) mis.Add("the piece displaced nothing"); }
                res.Summary = label + ": " + (mis.Count == 0 ? "PASS" : "FAIL (" + string.Join("; ", mis.ToArray()) + ")") + " - total " + PoolTestOut.F(before) + " -> " + PoolTestOut.F(after) + " m3 (wall pass " + PoolTestOut.F(wallAc) + (kind == "full" ? "; the rest is the game's drift of a film with no basin, info only" : "") + "), displaced at the first pass " + PoolTestOut.F2(firstPushed) + ", later " + PoolTestOut.F2(later) + ", repeat " + PoolTestOut.F2(bd.WallRepeat) + ", no open cell (stayed) " + PoolTestOut.F2(bd.WallLost) + ", standing on the piece " + PoolTestOut.F2(standing) + ", wall passes " + bd.WallPasses;
                PoolTestOut.Out("WALLS RESULT " + res.Summary);
            }
            finally
            {
                ModSettings.PoolShedFilm.Value = oShed;
                ModSettings.PoolRunoff.Value = oRun;
                cfg.SaveOnConfigSet = oldSave;
                if (v != null) { TarPoolDebug.DestroyForTest(v); PoolTankTests.Synth.Remove(v); }
            }
        }

        /// <summary>Spawn a pool of the given type in the local player's look (or 12 m ahead of the player),
        /// register its shape, wait for the pool to be usable, then check the synthetic heights.
        /// The volume comes back in _spawned; _spawned left null means failure.</summary>
        private static IEnumerator SpawnSynthetic(PoolTankTests.Tank tank, PumpLiquid liquid, string label, PoolTankTests.Result res)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapeTests.SpawnSynthetic(tank={tank}, liquid={liquid}, label={label}, res={res})");
            // Cleared first, so any early exit leaves the caller with null, which the caller reads
            // as failure.
            _spawned = null;
            Vector3 at;
            // Falls back to 12 m ahead of the player when the crosshair gives no point.
            if (!PoolTestOut.Crosshair(out at)) at = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 12f;
            LiquidVolume v = TarPoolDebug.SpawnForTest(at, liquid);
            if (v == null)
            {
                res.Summary = label + ": FAILED - no pool prefab for " + liquid + " (see the log)";
                yield break;
            }
            PoolTankTests.Synth[v] = tank;                 // seeded by ApplyLiquidDepth when the pool first gets heights
            float t0 = Time.time;
            while (!PoolDebug.Ready(v) && Time.time < t0 + ShapeHold && !PoolTests.Cancel) yield return null;
            int stride = v.m_width + 1, n = stride * stride, c = v.m_width / 2;
            bool ok = false;
            t0 = Time.time;
            // Then polls every 0.5 s for up to 6 s until every vertex height matches the shape
            // within 0.01.
            while (!ok && Time.time < t0 + 6f && !PoolTests.Cancel)
            {
                yield return new WaitForSeconds(0.5f);
                if (PoolDebug.Ready(v))
                {
                    ok = true;
                    using (PoolDebug.Lock(v))
                    {
                        List<float> hts = PoolDebug.HeightList(v);
                        if (hts == null || hts.Count < n) { ok = false; continue; }
                        for (int i = 0; i < n && ok; i++)
                            if (Mathf.Abs(hts[i] - PoolShapes.Height(tank, i % stride - c, i / stride - c)) > 0.01f) ok = false;
                    }
                }
            }
            // The caller never gets this volume, so it is destroyed and unregistered here instead
            // of in the caller's finally block.
            if (!ok)
            {
                res.Summary = label + ": FAILED - the synthetic heights were not applied; " + TarPoolDiagnostics.DescribeVolume(v);
                PoolTestOut.Out("RESULT " + res.Summary);
                TarPoolDebug.DestroyForTest(v);
                PoolTankTests.Synth.Remove(v);
                yield break;
            }
            _spawned = v;
        }

        /// <summary>From the live grid: what stands on the obstacle (m3) and the mean surface level
        /// (NaN when no cell is wet). Read under the lock.</summary>
        private static void TankNumbers(LiquidVolume v, PoolTankTests.Tank t, out float onObstacle, out float level)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapeTests.TankNumbers(v={v}, t={t})");
            // Both outputs get defaults first, so level stays NaN when no cell is wet.
            onObstacle = 0f; level = float.NaN;
            int stride = v.m_width + 1, center = v.m_width / 2;
            double sum = 0; int wet = 0;
            using (PoolDebug.Lock(v))
            {
                List<float> dep = PoolDebug.DepthList(v), hts = PoolDebug.HeightList(v);
                // Scans the (2R+1) x (2R+1) square of vertices around the grid centre, which
                // covers the tank.
                for (int y = -t.R; y <= t.R; y++)
                    for (int x = -t.R; x <= t.R; x++)
                    {
                        int i = (center + y) * stride + (center + x);
                        // Obstacle cells add depth only; other cells count toward the level only
                        // when deeper than 0.02, and then add ground height plus depth.
                        if (PoolShapes.IsObstacle(t, x, y)) onObstacle += dep[i];
                        else if (dep[i] > 0.02f) { sum += hts[i] + dep[i]; wet++; }
                    }
            }
            onObstacle *= v.m_scale * v.m_scale;
            // Example: two wet cells with surfaces 0.1 and 0.3 above the origin at y 50 give a
            // level of 50.2.
            if (wet > 0) level = v.transform.position.y + (float)(sum / wet);   // mean surface level, world y
        }

        private static TarPitStats.Budget Copy(TarPitStats.Budget b) { return b.Clone(); }

        /// <summary>
        /// Subtracts the baseline field by field, so RimRemoved 3.4 now against 1.2 at the baseline
        /// gives 2.2 for this test.
        /// </summary>
        private static TarPitStats.Budget Diff(TarPitStats.Budget a, TarPitStats.Budget b0)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolShapeTests.Diff(a={a}, b0={b0})");
            return new TarPitStats.Budget
            {
                Poured = a.Poured - b0.Poured, Stayed = a.Stayed - b0.Stayed, Inner = a.Inner - b0.Inner, OutsideRim = a.OutsideRim - b0.OutsideRim,
                Edge = a.Edge - b0.Edge, Thin = a.Thin - b0.Thin, RimRemoved = a.RimRemoved - b0.RimRemoved, Lost = a.Lost - b0.Lost,
                ShedEdge = a.ShedEdge - b0.ShedEdge, Evap = a.Evap - b0.Evap,
                WallPushed = a.WallPushed - b0.WallPushed, WallLost = a.WallLost - b0.WallLost, WallKept = a.WallKept,  // WallKept is this volume's running total — no diff
                WallRepeat = a.WallRepeat - b0.WallRepeat, WallPasses = a.WallPasses - b0.WallPasses
            };
        }
    }
}
