/*
 * Runs in-game tank tests on a spawned test pool. TankRun spawns the pool at the crosshair (or 12
 * m ahead of the player) and registers it in Synth, which is what lets ApplySynthetic rewrite its
 * ground heights into a square floor with walls. It then pours a number of strokes, either through
 * the mod's real deposit or by spreading depth straight over the floor. PoolObserver samples
 * PoolSnapshot readings during and after the pour, and a one-line summary compares the volume kept
 * and the level rise with what was poured. Matrix repeats TankRun under six setting overrides and
 * puts the original settings back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using WaterAndTarPools.Drain;
using ModSettings = DrainTarPit.ModSettings;

namespace WaterAndTarPools.Debug
{
    internal static class PoolTankTests
    {
        // The tank's geometry: R is the half-width of the floor square in cells, Floor and Top the
        // heights of floor and wall tops, Ring the width of the wall band in cells.
        internal sealed class Tank { public int R; public float Floor = -1f, Top; public string Shape = "closed"; public bool RealWalls; public int Ring = 3;
            // Wall-cell heights to apply with the shape, cell index -> world height.
            public Dictionary<int, float> Block; }
        // The result of one tank run.
        internal sealed class Result { public string Summary = "(no result)"; }
        // The volumes a synthetic tank is rigged into; an entry lives only while its run is active.
        internal static readonly Dictionary<LiquidVolume, Tank> Synth = new Dictionary<LiquidVolume, Tank>();
        // True while v is one of our synthetic tanks (Synth above).
        internal static bool IsSynthetic(LiquidVolume v, out bool realWalls)
        {
            realWalls = false;
            Tank t;
            // The cast makes Unity's overloaded equality apply, which counts a destroyed object as
            // null. The Count test skips the lookup entirely when no tank run is active.
            if (Synth.Count == 0 || (UnityEngine.Object)v == (UnityEngine.Object)null || !Synth.TryGetValue(v, out t)) return false;
            realWalls = t.RealWalls; return true;
        }
        // Writes the tank shape into a synthetic tank's height grid, then its wall cells.
        // No-op for every other volume.
        internal static void ApplySynthetic(LiquidVolume v)
        {
            Tank t;
            if (Synth.Count == 0 || !Synth.TryGetValue(v, out t)) return;
            // The height grid holds (w+1)² points with a row stride of w+1, and cell is the centre
            // index. For example, w = 64 gives stride 65, n = 4225 and centre 32. A grid shorter
            // than n is left untouched.
            List<float> height = WaterAndTarPools.Drain.PoolDebug.HeightList(v); int w = v.m_width, stride = w + 1, n = stride * stride, cell = w / 2;
            if (height == null || height.Count < n) return;
            using (WaterAndTarPools.Drain.PoolDebug.Lock(v))
            {
                // x and z are offsets from the centre, so PoolShapes.Height sees the tank centred
                // on 0,0. Every point of the grid is overwritten, not only the tank area.
                for (int i = 0; i < n; i++) { int x = i % stride - cell, z = i / stride - cell; height[i] = PoolShapes.Height(t, x, z); }
                WaterAndTarPools.Drain.PoolDebug.MarkChanged(v);
                // Wall cells are applied after the whole shape is written and while the same lock
                // is still held.
                if (t.Block != null && t.Block.Count > 0) WaterAndTarPools.Drain.TarPitWalls.ApplyWallCells(v, t.Block);
            }
        }

        // Seconds to keep watching the pool after the last stroke.
        private const float HoldAfterPour = 25f;

        // One matrix run: its label and the settings it overrides.
        internal sealed class Variant { public string Name; public bool Inject; public bool? Shed, Overflow, Runoff; public float? Boost, Flow; }
        // Runs the tank test under six setting variants; settings go back afterwards.
        internal static IEnumerator Matrix()
        {
            // An unset (null) override keeps the current setting. Inject switches a run from the
            // real deposit to the even spread done by Inject.
            Variant[] matrix = new Variant[]
            {
                new Variant { Name = "A-default-flood" },
                new Variant { Name = "B-default-inject", Inject = true },
                new Variant { Name = "C-noshed-flood", Shed = false },
                new Variant { Name = "D-noshed-noboost-flood", Shed = false, Boost = 1f },
                new Variant { Name = "E-noshed-noboost-slowflow-inject", Shed = false, Boost = 1f, Flow = 1f, Inject = true },
                new Variant { Name = "F-noshed-nooverflow-norunoff-flood", Shed = false, Overflow = false, Runoff = false },
            };
            PoolTestOut.Out("=== MATRIX of " + matrix.Length + " tank tests (R 10, walls 6 m, 8 strokes). Settings are put back afterwards.");
            List<string> results = new List<string>();
            var cfg = Plugin.Instance.Config;
            // With SaveOnConfigSet off, the temporary values set below are not saved to the config
            // file. The originals are captured before any override is applied; the shed flag is
            // kept as 1/0 and read back with > 0.5.
            bool oldSave = cfg.SaveOnConfigSet;
            float oShed = PoolSettings.PoolShedFilm.Value ? 1f : 0f, oBoost = ModSettings.PitFlowBoost.Value, oFlow = PoolSettings.WaterFlow.Value; bool oOver = PoolSettings.PoolOverflow.Value, oRun = PoolSettings.PoolRunoff.Value;
            cfg.SaveOnConfigSet = false;
            try
            {
                foreach (Variant v in matrix)
                {
                    // Cancel is only checked between variants. A run that is already going
                    // finishes its own cleanup inside TankRun.
                    if (PoolTests.Cancel) break;
                    if (v.Shed.HasValue) PoolSettings.PoolShedFilm.Value = v.Shed.Value;
                    if (v.Boost.HasValue) ModSettings.PitFlowBoost.Value = v.Boost.Value;
                    if (v.Flow.HasValue) PoolSettings.WaterFlow.Value = v.Flow.Value;
                    if (v.Overflow.HasValue) PoolSettings.PoolOverflow.Value = v.Overflow.Value;
                    if (v.Runoff.HasValue) PoolSettings.PoolRunoff.Value = v.Runoff.Value;
                    var res = new Result();
                    // The nested enumerator is stepped by hand so its waits pass through to the
                    // outer coroutine. res is filled in by the time MoveNext returns false.
                    IEnumerator run = TankRun(v.Name, 10, 6f, 8, v.Inject, res);
                    while (run.MoveNext()) yield return run.Current;
                    results.Add(res.Summary);
                    // Settings are restored after every variant, so each variant starts from the
                    // originals rather than from the previous overrides.
                    PoolSettings.PoolShedFilm.Value = oShed > 0.5f; ModSettings.PitFlowBoost.Value = oBoost; PoolSettings.WaterFlow.Value = oFlow; PoolSettings.PoolOverflow.Value = oOver; PoolSettings.PoolRunoff.Value = oRun;
                    yield return new WaitForSeconds(1f);
                }
            }
            finally
            {
                // The finally restores the settings again when the loop breaks or the enumerator
                // is disposed early, and then re-enables config saving.
                PoolSettings.PoolShedFilm.Value = oShed > 0.5f; ModSettings.PitFlowBoost.Value = oBoost; PoolSettings.WaterFlow.Value = oFlow; PoolSettings.PoolOverflow.Value = oOver; PoolSettings.PoolRunoff.Value = oRun;
                cfg.SaveOnConfigSet = oldSave;
            }
            // Results are printed only after all runs have ended or the matrix was cancelled. Say
            // also shows them on the console.
            PoolTestOut.Out("=== MATRIX RESULTS (kept = pool volume right after the last stroke / poured; final = after " + PoolTestOut.F2(HoldAfterPour) + " s more)");
            foreach (string line in results) PoolTestOut.Say(line);
        }
        internal static IEnumerator TankTest(int radius, float wallH, int strokes, bool inject)
        {
            var res = new Result();
            IEnumerator run = TankRun(inject ? "tank-inject" : "tank-flood", radius, wallH, strokes, inject, res);
            while (run.MoveNext()) yield return run.Current;
            PoolTestOut.Say(res.Summary);
        }

        internal static IEnumerator TankRun(string label, int radius, float wallH, int strokes, bool inject, Result res)
        {
            Vector3 p;
            if (!PoolTestOut.Crosshair(out p))
                p = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 12f;
            // The radius is kept to 3..30 cells and the wall height to 1..10 m.
            radius = Mathf.Clamp(radius, 3, 30);
            // Floor is fixed at -1 (local) and Top is Floor plus the clamped wall height. For
            // example, wallH 6 gives Top 5, and wallH 20 is clamped to 10, giving Top 9.
            Tank tank = new Tank { R = radius, Floor = -1f, Top = -1f + Mathf.Clamp(wallH, 1f, 10f) };
            LiquidVolume v = TarPool.SpawnForTest(p);
            if (v == null) { res.Summary = label + ": FAILED - no pool prefab (see the log)"; yield break; }
            // From here on, every exit path destroys the pool and removes this entry from Synth.
            Synth[v] = tank;
            PoolTestOut.Out("=== TANK " + label + ": R " + radius + " cells (" + PoolTestOut.F2((2 * radius + 1) * v.m_scale) + " m square), walls " + PoolTestOut.F2(tank.Top - tank.Floor) + " m high, " + strokes + " strokes of " + PoolTestOut.F2(ModSettings.VolumePerStroke.Value) + " m3, mode " + (inject ? "inject (even spread, no FloodPass)" : "flood (the real FloodPass)") + "; synthetic tank observer=" + TarPoolDiagnostics.DescribeVolume(v));
            PoolTestOut.Out(PoolTestOut.EnvLine(p));
            PoolTestOut.Out(PoolTestOut.ConfigLine());
            float t0 = Time.time;
            while (!PoolDebug.Ready(v) && Time.time < t0 + 15f && !PoolTests.Cancel) yield return null;
            if (!PoolDebug.Ready(v)) { res.Summary = label + ": FAILED - the pool never got its ground heights"; TarPool.DestroyForTest(v); Synth.Remove(v); yield break; }
            // Wait up to 6 s for the tank shape to show up in the pool's heights.
            t0 = Time.time;
            PoolSnapshot.Snap shape = null;
            while (Time.time < t0 + 6f && !PoolTests.Cancel)
            {
                yield return new WaitForSeconds(0.5f);
                // The shape counts as applied when the centre height matches Floor and the first
                // wall point (R+1 cells from the centre) matches Top, both within 1 cm.
                shape = PoolSnapshot.Take(v, tank);
                if (shape.Valid && Mathf.Abs(shape.CentreH - tank.Floor) < 0.01f && Mathf.Abs(shape.RingH - tank.Top) < 0.01f) break;
            }
            PoolTestOut.Out("tank heights in the pool: centre " + PoolTestOut.F(shape != null && shape.Valid ? shape.CentreH : float.NaN) + " (want " + PoolTestOut.F(tank.Floor) + "), wall " + PoolTestOut.F(shape != null && shape.Valid ? shape.RingH : float.NaN) + " (want " + PoolTestOut.F(tank.Top) + "); snapshot " + (shape != null && shape.Valid ? "valid" : "INVALID " + (shape != null ? shape.InvalidReason : "missing")) + "; observer=" + TarPoolDiagnostics.DescribeVolume(v));
            // shape stays null when the run was cancelled before the first sample. That case fails
            // here along with a shape that never matched within the 6 s.
            if (shape == null || !shape.Valid || Mathf.Abs(shape.CentreH - tank.Floor) >= 0.01f || Mathf.Abs(shape.RingH - tank.Top) >= 0.01f)
            {
                res.Summary = label + ": FAILED - synthetic tank grid/heights were not valid and applied; " + TarPoolDiagnostics.DescribeVolume(v);
                PoolTestOut.Out("TANK RESULT " + res.Summary);
                TarPool.DestroyForTest(v);
                Synth.Remove(v);
                yield break;
            }

            // PoolSnapshot's Pass formula places the transform's x and z over the centre cell, so
            // this point is the middle of the tank floor at floor height.
            Vector3 corner = v.transform.position, centre = new Vector3(corner.x, corner.y + tank.Floor, corner.z);
            // The floor square is (2R+1)² cells. For example, R 10 gives 441 cells, and with a
            // cell scale of 0.5 that is 110.25 m².
            int cells = (2 * radius + 1) * (2 * radius + 1);
            // the tank floor's area in m2
            float areaIn = cells * (v.m_scale * v.m_scale);

            float vol = ModSettings.VolumePerStroke.Value;
            var o = new PoolObserver.Obs { Label = "T", V = v, Tank = tank, T0 = Time.time };
            PoolObserver.Sample(o);
            float next = Time.time;
            int done = 0;
            // One stroke is poured at most every 0.5 s, and the pool is sampled every 0.25 s in
            // between.
            while (done < strokes && !PoolTests.Cancel)
            {
                if (Time.time >= next)
                {
                    if (inject) Inject(v, tank, vol);
                    else TarPitDeposit.DepositLocal(v, centre, vol, 0, null);
                    o.Poured += vol; done += 1; next = Time.time + 0.5f;
                    // Expected is the floor height plus poured volume divided by floor area. For
                    // example, 2 m³ over 110.25 m² gives a rise of about 0.018 m.
                    o.Expected = corner.y + tank.Floor + o.Poured / areaIn;
                }
                PoolObserver.Sample(o);
                yield return new WaitForSeconds(0.25f);
            }
            // endPour is the reading right after the last stroke. The loop below keeps sampling
            // for HoldAfterPour seconds, and o.Last then holds the final reading.
            PoolSnapshot.Snap endPour = PoolObserver.Sample(o); float tEnd = Time.time;
            while (Time.time < tEnd + HoldAfterPour && !PoolTests.Cancel) { PoolObserver.Sample(o); yield return new WaitForSeconds(0.25f); }
            PoolSnapshot.Snap end = o.Last;
            if (!endPour.Valid || end == null || !end.Valid)
            {
                res.Summary = label + ": FAILED - invalid grid snapshot (after-pour=" + (endPour.Valid ? "valid" : endPour.InvalidReason) + ", final=" + (end != null && end.Valid ? "valid" : end != null ? end.InvalidReason : "missing") + "); observer=" + TarPoolDiagnostics.DescribeVolume(v);
                PoolTestOut.Out("TANK RESULT " + res.Summary);
                TarPool.DestroyForTest(v); Synth.Remove(v);
                yield break;
            }
            // Max guards against dividing by zero when nothing was poured, for example with zero
            // strokes or a cancel before the first stroke. riseOf is measured from the tank
            // floor's world height.
            float keptPct = endPour.Total / Mathf.Max(0.01f, o.Poured), riseOf = endPour.Level - (corner.y + tank.Floor);
            TarPitStats.Budget mod = PoolDebug.BudgetFor(v);
            res.Summary = label + ": poured " + PoolTestOut.F2(o.Poured) + " m3 -> after the last stroke " + PoolTestOut.F2(endPour.Total) + " in the pool (" + PoolTestOut.F2(keptPct * 100f) + " %), final " + PoolTestOut.F2(end.Total)
                + " (" + PoolTestOut.F2(end.Total / Mathf.Max(0.01f, o.Poured) * 100f) + " %); level rise " + PoolTestOut.F2(riseOf) + " m (expected " + PoolTestOut.F2(o.Poured / areaIn)
                + ", " + PoolTestOut.F2(riseOf / Mathf.Max(0.001f, o.Poured / areaIn) * 100f) + " %), final level rise " + PoolTestOut.F2(end.Level - (corner.y + tank.Floor)) + ", max level rise " + PoolTestOut.F2(o.MaxLevel - (corner.y + tank.Floor))
                + "; final: in tank " + PoolTestOut.F2(end.TankIn) + ", on wall cells " + PoolTestOut.F2(end.Ring) + ", elsewhere " + PoolTestOut.F2(end.Total - end.TankIn - end.Ring) + ", grid edge " + PoolTestOut.F2(end.Border)
                + "; reloads " + o.Reloads + ", saves " + o.Saves + ", drops " + o.Drops
                + "; mod budget: stayed " + PoolTestOut.F2(mod.Stayed) + " edge " + PoolTestOut.F2(mod.Edge) + " thin " + PoolTestOut.F2(mod.Thin) + " lost " + PoolTestOut.F2(mod.Lost) + " shedEdge " + PoolTestOut.F2(mod.ShedEdge) + " evap " + PoolTestOut.F2(mod.Evap) + " wallPushed " + PoolTestOut.F2(mod.WallPushed) + " wallDestroyed " + PoolTestOut.F2(mod.WallLost) + " wallPasses " + mod.WallPasses;
            PoolTestOut.Out("TANK RESULT " + res.Summary);
            TarPool.DestroyForTest(v); Synth.Remove(v);
        }
        // Adds the volume evenly over the tank's floor cells, without a flood pass — measures how
        // the level settles, not the pour.
        internal static void Inject(LiquidVolume v, Tank t, float volume)
        {
            int w = v.m_width, stride = w + 1, cell = w / 2;
            int cells = (2 * t.R + 1) * (2 * t.R + 1);
            // Per-cell depth is the volume divided by the floor area. For example, 1 m³ over 441
            // cells at scale 0.5 adds about 0.0091 m to each cell.
            float add = volume / (cells * v.m_scale * v.m_scale);
            List<float> depth = PoolDebug.DepthList(v);
            using (PoolDebug.Lock(v))
            {
                // The loops cover exactly the (2R+1)² floor cells around the centre, the same
                // square used for the expected-rise area.
                for (int x = cell - t.R; x <= cell + t.R; x++)
                    for (int z = cell - t.R; z <= cell + t.R; z++)
                        depth[z * stride + x] += add;
                PoolDebug.MarkChanged(v);
            }
        }
    }
}
