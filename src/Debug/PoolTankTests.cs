/*
 * Builds synthetic square tanks on real pool volumes and pours liquid into them in timed strokes,
 * to measure how much stays and how far the level rises. TankRun spawns a volume and registers its
 * Tank in the shared Synth map. It waits until the volume has heights and ApplySynthetic has
 * written the floor and wall shape into them. It then pours by the real deposit or by the even
 * Inject, sampling an observer throughout. Matrix runs TankRun once per Variant, changing settings
 * before each run and restoring them after it and in a finally block. Every exit of TankRun
 * removes the volume from Synth and destroys it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;
using WaterAndTarPools.Drain;
using static WaterAndTarPools.Debug.PoolTankTests;
using DrainTarPitSettings = DrainTarPit.ModSettings;

namespace WaterAndTarPools.Debug
{
    // The standing pool's tests: a synthetic tank with known walls (known heights and dimensions),
    // driven by the real FloodPass so the trouble areas (overflow, film) can be studied.
    internal static class PoolTankTests
    {
        // How long a run keeps watching the pool after the last stroke (seconds).
        private const float HoldAfterPour = 25f;

        // One synthetic pool: a square tank of R cells around the centre, floor inside and the
        // wall top at the edge, optionally with a wall block kept in place every pass.
        internal sealed class Tank
        {
            /// <summary>
            /// Half-width in cells: the interior runs from -R to +R around the centre, so it is
            /// 2R+1 cells a side (R 10 gives 21 by 21).
            /// </summary>
            public int R;
            /// <summary>
            /// Floor height relative to the volume's origin; TankRun sets -1 and measures every
            /// level rise from p0.y + Floor.
            /// </summary>
            public float Floor = -1;
            /// <summary>
            /// Wall top relative to the origin; TankRun sets Floor plus the clamped wall height, so
            /// walls of 6 give a top of 5.
            /// </summary>
            public float Top;
            public int Ring = 3;
            /// <summary>
            /// Handed out by IsSynthetic; TankRun never sets it, so its tanks report false.
            /// </summary>
            public bool RealWalls;
            public string Shape = "closed";
            // The block's layout in pool coords (dx*1000+dz → height), for re-asserting the
            // walls/bottom after a pass (PoolShapes.BlockDictionary).
            public Dictionary<int, float> Block;
        }

        // The run's own summary line.
        internal sealed class Result
        {
            /// <summary>
            /// Every path TankRun finishes through overwrites this, so the default is only seen if
            /// none was reached.
            /// </summary>
            public string Summary = "(no result)";
        }

        // One variant of the matrix: a name plus any setting to change (null = leave as is).
        internal sealed class Variant
        {
            public string Name;
            /// <summary>
            /// True pours each stroke with the even Inject instead of TarPitDeposit.DepositLocal.
            /// </summary>
            public bool Inject;
            /// <summary>
            /// For these nullables, HasValue means Matrix writes the value into the matching
            /// setting before the run; null keeps whatever is current.
            /// </summary>
            public bool? Shed;
            public bool? Overflow;
            public bool? Runoff;
            /// <summary>
            /// Boost goes to PitFlowBoost and Flow to WaterFlow; 1 is what variants D and E use for
            /// "no boost" and "slow flow".
            /// </summary>
            public float? Boost;
            public float? Flow;
        }

        // The synthetic pools live here by their volumes, so they're recognised by identity.
        internal static readonly Dictionary<LiquidVolume, Tank> Synth = new Dictionary<LiquidVolume, Tank>();

        // Is this volume one of the synthetic test tanks (and does it have real walls)?
        internal static bool IsSynthetic(LiquidVolume v, out bool realWalls)
        {
            if (RuleLog.IsOn()) ModLog.Every("Tank.IsSynthetic", 2, $"Tank.IsSynthetic(v={v})");
            // An out parameter must be assigned on every path, so it is set before the early
            // return.
            realWalls = false;
            Tank t;
            // The empty-map test skips the lookup when no test runs; v == null uses Unity's
            // overloaded comparison, so a destroyed volume also counts as null and never reaches
            // TryGetValue.
            if (Synth.Count == 0 || v == null || !Synth.TryGetValue(v, out t)) {
                if (RuleLog.IsOn()) ModLog.Every("Tank.IsSynthetic:41", 2, $"Tank.IsSynthetic: returns false (line 41) - inputs (v={v})");
                return false;
            }
            realWalls = t.RealWalls;
            if (RuleLog.IsOn()) ModLog.Every("Tank.IsSynthetic:43", 2, $"Tank.IsSynthetic: returns true (line 43) - inputs (v={v})");
            return true;
        }

        // Overwrite a synthetic pool's heights with the formula, every pass (so nothing equalises them
        // away): square tank/sheet = floor inside, top at the edge; block = height(cell), bottom flat.
        internal static void ApplySynthetic(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Every("Tank.ApplySynthetic", 2, $"Tank.ApplySynthetic(v={v})");
            Tank t;
            // Volumes not in Synth are left untouched, so this is a no-op for every real pool.
            if (Synth.Count == 0 || !Synth.TryGetValue(v, out t)) {
                if (RuleLog.IsOn()) ModLog.Every("Tank.ApplySynthetic:52", 2, $"Tank.ApplySynthetic: returns (line 52) - inputs (v={v})");
                return;
            }
            List<float> hl = PoolDebug.HeightList(v);
            // Heights are a (w+1) by (w+1) row-major grid and c is its middle index; for w 64 that
            // is 65 columns, 4225 entries and centre index 32.
            int w = v.m_width, cols = w + 1, total = cols * cols, c = w / 2;
            // A missing or short list is skipped rather than partly written.
            if (hl == null || hl.Count < total) {
                if (RuleLog.IsOn()) ModLog.Every("Tank.ApplySynthetic:55", 2, $"Tank.ApplySynthetic: returns (line 55) - inputs (v={v})");
                return;
            }
            // The writes happen under the volume's lock and end with MarkChanged, the same pattern
            // Inject uses for depths.
            using (PoolDebug.Lock(v)) {
                for (int k = 0; k < total; k++)
                {
                    // col and row recover the 2D position from the flat index; subtracting c
                    // centres them, so index 0 maps to (-c, -c) and the middle entry to (0, 0).
                    int col = k % cols, row = k / cols;
                    hl[k] = PoolShapes.Height(t, col - c, row - c); // pool coords from the array coords
                }
                PoolDebug.MarkChanged(v);
                // A tank with a wall block gets its wall cells re-applied every pass.
                if (t.Block != null && t.Block.Count > 0) TarPitWalls.ApplyWallCells(v, t.Block);
            }
        }

        // The matrix of tank tests: each variant changes a few of the study settings, runs a fresh
        // tank test, and everything is put back afterwards.
        // A: the default flood. B: the same, using inject (no FloodPass: the volume spread evenly).
        // C-F: settings off.
        internal static IEnumerator Matrix()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolTankTests.Matrix: local player present={Player.m_localPlayer != null}");
            // Each variant only names what it changes; all run the same tank of R 10, 6 m walls
            // and 8 strokes.
            Variant[] variants = {
                new Variant{ Name = "A-default-flood" },
                new Variant{ Name = "B-default-inject", Inject = true },
                new Variant{ Name = "C-noshed-flood", Shed = false },
                new Variant{ Name = "D-noshed-noboost-flood", Shed = false, Boost = 1f },
                new Variant{ Name = "E-noshed-noboost-slowflow-inject", Shed = false, Boost = 1f, Flow = 1f, Inject = true },
                new Variant{ Name = "F-noshed-nooverflow-norunoff-flood", Shed = false, Overflow = false, Runoff = false },
            };
            PoolTestOut.Out($"=== MATRIX of {variants.Length} tank tests (R 10, walls 6 m, 8 strokes). Settings are put back afterwards.");
            var results = new List<string>();
            var cfg = Plugin.Instance.Config;
            // The save flag and every setting a variant can touch are captured first so they can
            // be put back.
            bool oldSave = cfg.SaveOnConfigSet;
            // The film flag is stored as 1 or 0 and turned back into a bool by the > 0.5 test when
            // restoring.
            float oShed = ModSettings.PoolShedFilm.Value ? 1f : 0f, oBoost = DrainTarPitSettings.PitFlowBoost.Value,
                oFlow = ModSettings.WaterFlow.Value;
            bool oOver = ModSettings.PoolOverflow.Value, oRun = ModSettings.PoolRunoff.Value;
            // With BepInEx's SaveOnConfigSet off, the temporary values are not written to the
            // config file each time one is set.
            cfg.SaveOnConfigSet = false;
            try
            {
                foreach (var v in variants)
                {
                    // A cancel stops the remaining variants; the finally block still restores
                    // everything.
                    if (PoolTests.Cancel) break;
                    if (v.Shed.HasValue) ModSettings.PoolShedFilm.Value = v.Shed.Value;
                    if (v.Boost.HasValue) DrainTarPitSettings.PitFlowBoost.Value = v.Boost.Value;
                    if (v.Flow.HasValue) ModSettings.WaterFlow.Value = v.Flow.Value;
                    if (v.Overflow.HasValue) ModSettings.PoolOverflow.Value = v.Overflow.Value;
                    if (v.Runoff.HasValue) ModSettings.PoolRunoff.Value = v.Runoff.Value;
                    var res = new Result();
                    // TankRun is stepped by hand so its yields pass straight through this
                    // coroutine and its Result is read once it ends.
                    IEnumerator run = TankRun(v.Name, 10, 6f, 8, v.Inject, res);
                    while (run.MoveNext()) yield return run.Current;
                    results.Add(res.Summary);
                    // put the knobs back (the run already restored its own flags)
                    ModSettings.PoolShedFilm.Value = oShed > 0.5f;
                    // Restoring after every run means each variant starts from the user's
                    // settings, not the previous variant's changes.
                    DrainTarPitSettings.PitFlowBoost.Value = oBoost;
                    ModSettings.WaterFlow.Value = oFlow;
                    ModSettings.PoolOverflow.Value = oOver;
                    ModSettings.PoolRunoff.Value = oRun;
                    // A one-second pause separates runs so the previous tank's cleanup has passed.
                    yield return new WaitForSeconds(1f);
                }
            }
            finally
            {
                // Runs on normal completion, on a cancel break, or if an exception leaves the
                // loop, restoring the settings and the save flag.
                ModSettings.PoolShedFilm.Value = oShed > 0.5f;
                DrainTarPitSettings.PitFlowBoost.Value = oBoost;
                ModSettings.WaterFlow.Value = oFlow;
                ModSettings.PoolOverflow.Value = oOver;
                ModSettings.PoolRunoff.Value = oRun;
                cfg.SaveOnConfigSet = oldSave;
            }
            // Results are printed together only after the settings are back.
            PoolTestOut.Out($"=== MATRIX RESULTS (kept = pool volume right after the last stroke / poured; final = after {PoolTestOut.F2(HoldAfterPour)} s more)");
            foreach (string r in results) PoolTestOut.Say(r);
        }

        // A known tank poured with a number of strokes, by the real FloodPass or by an even inject;
        // the summary goes to the report and the console.
        internal static IEnumerator TankTest(int radius, float wallH, int strokes, bool inject)
        {
            // Labels the run by mode, runs it with the given sizes and prints the summary also to
            // the game console via Say.
            if (RuleLog.IsOn()) ModLog.Verbose($"Result.TankTest(radius={radius}, wallH={wallH}, strokes={strokes}, inject={inject})");
            Result res = new Result();
            IEnumerator run = TankRun(inject ? "tank-inject" : "tank-flood", radius, wallH, strokes, inject, res);
            while (run.MoveNext()) yield return run.Current;
            PoolTestOut.Say(res.Summary);
        }

        // One fresh synthetic-tank stroke test: pour VolumePerStroke onto the centre every 0.5 s
        // until `strokes` of them, then watch the pool for HoldAfterPour; res.Summary = the
        // kept-per-pour line.
        internal static IEnumerator TankRun(string label, int radius, float wallH, int strokes, bool inject, Result res)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Result.TankRun(label={label}, radius={radius}, wallH={wallH}, strokes={strokes}, inject={inject}, res={res})");
            // Aims at the crosshair hit, else at a point 12 m in front of the local player.
            if (!PoolTestOut.Crosshair(out Vector3 at))
                at = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 12f;
            // Radius is clamped to 3..30 cells and walls to 1..10 m, so a request for R 50 becomes
            // R 30.
            radius = Mathf.Clamp(radius, 3, 30);
            float wall = Mathf.Clamp(wallH, 1f, 10f);
            // With the default 6 m walls this gives Floor -1 and Top 5.
            Tank t = new Tank { R = radius, Floor = -1f, Top = -1f + wall };
            LiquidVolume v = TarPoolDebug.SpawnForTest(at);
            if (v == null) { res.Summary = $"{label}: FAILED - no pool prefab (see the log)"; yield break; }
            // Registered before the waits so ApplySynthetic can shape it while TankRun waits.
            Synth[v] = t;
            // The square's width is (2R+1) cells times m_scale; R 10 at a scale of 0.5 gives 10.50
            // m.
            PoolTestOut.Out($"=== TANK {label}: R {radius} cells ({PoolTestOut.F2((2 * radius + 1) * v.m_scale)} m square), walls {PoolTestOut.F2(t.Top - t.Floor)} m high, {strokes} strokes of {PoolTestOut.F2(DrainTarPitSettings.VolumePerStroke.Value)} m3, mode {(inject ? "inject (even spread, no FloodPass)" : "flood (the real FloodPass)")}; synthetic tank observer={TarPoolDiagnostics.DescribeVolume(v)}");
            PoolTestOut.Out(PoolTestOut.EnvLine(at)); PoolTestOut.Out(PoolTestOut.ConfigLine());
            // Waits up to 15 s for the volume to report its ground heights.
            float t0 = Time.time;                                    // until ApplySynthetic has shaped it
            while (!PoolDebug.Ready(v) && Time.time < t0 + 15f && !PoolTests.Cancel) yield return null;
            // Each failure path destroys the volume and drops it from Synth so no synthetic entry
            // is left behind.
            if (!PoolDebug.Ready(v)) { res.Summary = $"{label}: FAILED - the pool never got its ground heights"; TarPoolDebug.DestroyForTest(v); Synth.Remove(v); yield break; }
            // Then up to 6 s, sampled every 0.5 s, until the centre reads Floor and the wall ring
            // reads Top within 0.01 m.
            t0 = Time.time;                                          // a few more passes so the block pins
            PoolSnapshot.Snap s = null;
            while (Time.time < t0 + 6f && !PoolTests.Cancel)
            {
                yield return new WaitForSeconds(0.5f);
                s = PoolSnapshot.Take(v, t);
                if (s.Valid && Mathf.Abs(s.CentreH - t.Floor) < 0.01f && Mathf.Abs(s.RingH - t.Top) < 0.01f) break;
            }
            PoolTestOut.Out($"tank heights in the pool: centre {PoolTestOut.F(s != null && s.Valid ? s.CentreH : float.NaN)} (want {PoolTestOut.F(t.Floor)}), wall {PoolTestOut.F(s != null && s.Valid ? s.RingH : float.NaN)} (want {PoolTestOut.F(t.Top)}); snapshot {(s != null && s.Valid ? "valid" : "INVALID " + (s != null ? s.InvalidReason : "missing"))}; observer={TarPoolDiagnostics.DescribeVolume(v)}");
            // s is still null if a cancel came before the first sample; that also counts as a
            // failure.
            if (s == null || !s.Valid || Mathf.Abs(s.CentreH - t.Floor) >= 0.01f || Mathf.Abs(s.RingH - t.Top) >= 0.01f)
            {
                res.Summary = $"{label}: FAILED - synthetic tank grid/heights were not valid and applied; {TarPoolDiagnostics.DescribeVolume(v)}";
                PoolTestOut.Out($"TANK RESULT {res.Summary}"); TarPoolDebug.DestroyForTest(v); Synth.Remove(v); yield break;
            }
            // The deposit point sits at floor height straight above the volume's origin.
            Vector3 p0 = v.transform.position, centre = new Vector3(p0.x, p0.y + t.Floor, p0.z);
            // Interior cell count: R 10 gives 21 × 21 = 441 cells.
            int interior = (2 * radius + 1) * (2 * radius + 1);
            // At a scale of 0.5 each cell is 0.25 m², so 441 cells give 110.25 m².
            float cell = v.m_scale * v.m_scale, areaIn = interior * cell;
            float vol = DrainTarPitSettings.VolumePerStroke.Value;
            var obs = new PoolObserver.Obs { Label = "T", V = v, Tank = t, T0 = Time.time };
            PoolObserver.Sample(obs);
            // next starts at the current time so the first stroke pours at once.
            float next = Time.time;
            int done = 0;
            // The loop polls every 0.25 s and pours once next has passed, so strokes land about
            // 0.5 s apart.
            while (done < strokes && !PoolTests.Cancel)
            {
                if (Time.time >= next)
                {
                    if (inject) Inject(v, t, vol);
                    else TarPitDeposit.DepositLocal(v, centre, vol);
                    obs.Poured += vol; done++; next = Time.time + 0.5f;
                    // E.g. 8 strokes of 1 m³ over 110.25 m² predict a rise of about 0.073 m above
                    // the floor.
                    obs.Expected = p0.y + t.Floor + obs.Poured / areaIn; // the evenly-spread prediction
                }
                PoolObserver.Sample(obs);
                yield return new WaitForSeconds(PoolTests.SampleSeconds);
            }
            // After the pouring the observer keeps sampling for HoldAfterPour.
            PoolSnapshot.Snap endPour = PoolObserver.Sample(obs);
            // The hold is timed from the snapshot taken right after the last stroke.
            float tEnd = Time.time;
            while (Time.time < tEnd + HoldAfterPour && !PoolTests.Cancel) { PoolObserver.Sample(obs); yield return new WaitForSeconds(PoolTests.SampleSeconds); }
            // Last is the observer's most recent sample, the end of the hold.
            PoolSnapshot.Snap last = obs.Last;
            if (!endPour.Valid || last == null || !last.Valid)
            {
                res.Summary = $"{label}: FAILED - invalid grid snapshot (after-pour={(endPour.Valid ? "valid" : endPour.InvalidReason)}, final={(last != null && last.Valid ? "valid" : (last != null ? last.InvalidReason : "missing"))}); observer={TarPoolDiagnostics.DescribeVolume(v)}";
                PoolTestOut.Out($"TANK RESULT {res.Summary}"); TarPoolDebug.DestroyForTest(v); Synth.Remove(v); yield break;
            }
            // Max keeps the ratio finite when nothing was poured, as after a cancel before the
            // first stroke.
            float keptAfter = endPour.Total / Mathf.Max(0.01f, obs.Poured);
            // The rise is measured from the floor's world height, matching how Expected is built.
            float riseAfter = endPour.Level - (p0.y + t.Floor);
            TarPitStats.Budget b = PoolDebug.BudgetFor(v);
            // "Elsewhere" is whatever the last sample holds that is neither inside the tank nor on
            // the wall cells.
            res.Summary = $"{label}: poured {PoolTestOut.F2(obs.Poured)} m3 -> after the last stroke {PoolTestOut.F2(endPour.Total)} in the pool ({PoolTestOut.F2(keptAfter * 100f)} %), final {PoolTestOut.F2(last.Total)} ({PoolTestOut.F2(last.Total / Mathf.Max(0.01f, obs.Poured) * 100f)} %); level rise {PoolTestOut.F2(riseAfter)} m (expected {PoolTestOut.F2(obs.Poured / areaIn)}, {PoolTestOut.F2(riseAfter / Mathf.Max(0.001f, obs.Poured / areaIn) * 100f)} %), final level rise {PoolTestOut.F2(last.Level - (p0.y + t.Floor))}, max level rise {PoolTestOut.F2(obs.MaxLevel - (p0.y + t.Floor))}; final: in tank {PoolTestOut.F2(last.TankIn)}, on wall cells {PoolTestOut.F2(last.Ring)}, elsewhere {PoolTestOut.F2(last.Total - last.TankIn - last.Ring)}, grid edge {PoolTestOut.F2(last.Border)}; reloads {obs.Reloads}, saves {obs.Saves}, drops {obs.Drops}; mod budget: stayed {PoolTestOut.F2(b.Stayed)} edge {PoolTestOut.F2(b.Edge)} thin {PoolTestOut.F2(b.Thin)} lost {PoolTestOut.F2(b.Lost)} shedEdge {PoolTestOut.F2(b.ShedEdge)} evap {PoolTestOut.F2(b.Evap)} wallPushed {PoolTestOut.F2(b.WallPushed)} wallDestroyed {PoolTestOut.F2(b.WallLost)} wallPasses {b.WallPasses}";
            PoolTestOut.Out($"TANK RESULT {res.Summary}");
            // The normal end cleans up the same way the failure paths do.
            TarPoolDebug.DestroyForTest(v); Synth.Remove(v);
        }

        // A whole volume spread evenly over the tank's interior square, WITHOUT the FloodPass.
        internal static void Inject(LiquidVolume v, Tank t, float volume)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Result.Inject(v={v}, t={t}, volume={volume})");
            int w = v.m_width, cols = w + 1, c = w / 2, interior = (2 * t.R + 1) * (2 * t.R + 1);
            // Depth added per cell, so that depth times the interior area equals the volume: 1 m³
            // over 110.25 m² adds about 0.0091 m per cell.
            float per = volume / (interior * v.m_scale * v.m_scale);
            // Depths share the heights' (w+1) column row-major indexing.
            List<float> depth = PoolDebug.DepthList(v);
            using (PoolDebug.Lock(v))
            {
                // Rows and columns c-R..c+R cover the same (2R+1) square that TankRun uses for its
                // interior area.
                for (int r = c - t.R; r <= c + t.R; r++)
                    for (int k = c - t.R; k <= c + t.R; k++) depth[r * cols + k] += per;
                PoolDebug.MarkChanged(v);
            }
        }
    }
}
