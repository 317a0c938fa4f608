/*
 * The film rule of a pump pool (settings PoolShedFilm, PoolFilmEvaporates and the Tunable
 * PoolFilmDepth). PoolVolumeHooks calls ShedFilms for every volume about every 0.15 s, with the
 * time since the last call; ShedTimers holds each volume's next due time. A film is a wet grid
 * point thinner than PoolFilmDepth. A film whose ground falls away next to it (a slope, or the
 * outer face and top of a wall) slides to its lowest lower neighbour, one point per call, and
 * leaves the pool when that neighbour lies off the grid border. With PoolFilmEvaporates a film on
 * flat ground with nothing film-deep or deeper around it evaporates within 1.5 s, unless the wet
 * sheet it belongs to is held all round by higher ground (the first strokes into a flat-floored
 * basin are a shallow pool, not a film). Only the owner
 * of a loaded pump pool runs it, under TarPits.Hold; what leaves is booked in the pool's budget
 * (ShedEdge, Evap) and, while the ledger watches the pool, as a "film" checkpoint.
 */
using System.Collections.Generic;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    // thin liquid does not linger: films slide off slopes and walls, and lone
    // flat films evaporate
    internal static class PoolFilms
    {
        /// <summary>
        /// Time.time at which each volume sheds next; written and read by PoolVolumeHooks.Update,
        /// cleared by its Destroyed hook.
        /// </summary>
        internal static readonly Dictionary<LiquidVolume, float> ShedTimers = new Dictionary<LiquidVolume, float>();

        /// <summary>
        /// Ground falling by more than this to a neighbour makes a slope. 1 cm is the step that
        /// FixMissedHeights and the wall memo treat as no change; below it the ground counts as
        /// flat.
        /// </summary>
        private const float SlopeMin = 0.01f;
        /// <summary>
        /// A surface lower by no more than this is level: nothing slides for less.
        /// </summary>
        private const float LevelGap = 0.0005f;
        /// <summary>
        /// A film of the full film depth evaporates in this time; thinner films sooner. The
        /// setting promises "a second or two".
        /// </summary>
        private const float EvapSeconds = 1.5f;

        /// <summary>
        /// The depths as they stood when the call began: every decision reads these, so the order
        /// of the scan does not matter and no film slides twice in one call. Shared by all pools,
        /// since every call runs on the main thread.
        /// </summary>
        private static float[] _before;
        /// <summary>
        /// Per call: the wet sheet (4-connected wet points) each point belongs to, 0 = not looked
        /// at yet, and for each sheet whether it can still spread (see SheetOpen).
        /// </summary>
        private static int[] _sheet;
        private static readonly List<bool> _sheetOpen = new List<bool>();
        private static readonly Stack<int> _walk = new Stack<int>();

        private static readonly int[] Ox = { 1, -1, 0, 0 };
        private static readonly int[] Oy = { 0, 0, 1, -1 };

        /// <summary>
        /// One film pass over the pool, dt seconds after the previous one (PoolVolumeHooks caps it
        /// at 0.6). Sliding moves one grid point per call whatever dt is; evaporation takes dt
        /// into account.
        /// </summary>
        internal static void ShedFilms(LiquidVolume v, float dt)
        {
            if (RuleLog.IsOn()) ModLog.Every("PoolFilms.ShedFilms", 2.0, "PoolFilms.ShedFilms(v=" + v + ", dt=" + dt + ")");
            // Settings are null before Bind; the whole mod off leaves every grid alone as well.
            if (v == null || ModSettings.PoolShedFilm == null || !ModSettings.PoolShedFilm.Value || !ModSettings.On) return;
            float film = ModSettings.PoolFilmDepth.Value;
            // A film depth of 0 means nothing counts as a film.
            if (film <= 0f) return;
            // Vanilla tar pits keep the game's own behaviour: only the pools the pump made.
            if (!TarPits.IsLiquid(v) || !TarPits.IsPumpPool(v)) return;
            // Only the owner changes the grid; the others get the result with the saved depths.
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // Without ground heights there is no slope to read.
            if (!TarPits.HeightsReady(v)) return;
            bool evaporate = ModSettings.PoolFilmEvaporates != null && ModSettings.PoolFilmEvaporates.Value && dt > 0f;

            int w = v.m_width, stride = w + 1, n = stride * stride;
            if (w < 1) return;
            float cellArea = v.m_scale * v.m_scale;
            int slid = 0, ranOff = 0, dried = 0;
            float edge = 0f, evap = 0f;
            double before = 0.0, after = 0.0;
            bool ledgerOn = TarPitLedger.Active(v);
            using (TarPits.Hold(v))
            {
                List<float> h = TarPits.Heights(v);
                List<float> d = TarPits.Depths(v);
                if (h == null || d == null || h.Count < n || d.Count < n)
                {
                    if (RuleLog.IsOn()) ModLog.Every("PoolFilms.ShedFilms:short", 2.0, "PoolFilms.ShedFilms: returns, grid lists shorter than " + n + " - inputs (v=" + v + ")");
                    return;
                }
                if (_before == null || _before.Length < n) _before = new float[n];
                float[] d0 = _before;
                for (int i = 0; i < n; i++) d0[i] = d[i];
                if (_sheet == null || _sheet.Length < n) _sheet = new int[n];
                System.Array.Clear(_sheet, 0, n);
                _sheetOpen.Clear();
                if (ledgerOn) before = HeightWalls.Sum(d, n);
                // Evaporation per call: a film of the full film depth is gone after EvapSeconds,
                // e.g. 0.05 m over 1.5 s takes 0.005 m per 0.15 s call.
                float evapStep = evaporate ? film * Mathf.Min(dt, 0.6f) / EvapSeconds : 0f;

                for (int c = 0; c < n; c++)
                {
                    // A point only ever gives what it held at the start, and it may have gained
                    // since, so no depth goes below zero.
                    float dc = d0[c];
                    if (dc <= 0f || dc >= film) continue;
                    int cx = c % stride, cy = c / stride;
                    float hc = h[c];
                    float sc = hc + dc;
                    // The lowest neighbour surface among the neighbours whose ground lies lower:
                    // the way the film runs. Off the border the ground is continued in a straight
                    // line from the point inside (2·h[c] − h[inside]), with no liquid on it, so a
                    // film runs off only where the slope goes on outwards.
                    int to = -2;               // -2 none, -1 off the grid, else the point
                    float toSurface = sc - LevelGap;
                    bool slope = false;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = cx + Ox[k], ny = cy + Oy[k];
                        float gh, ns;
                        int nb;
                        if (nx < 0 || ny < 0 || nx > w || ny > w)
                        {
                            gh = 2f * hc - h[(cy - Oy[k]) * stride + (cx - Ox[k])];
                            ns = gh;
                            nb = -1;
                        }
                        else
                        {
                            nb = ny * stride + nx;
                            gh = h[nb];
                            ns = gh + d0[nb];
                        }
                        if (gh >= hc - SlopeMin) continue;
                        slope = true;
                        if (ns < toSurface) { toSurface = ns; to = nb; }
                    }

                    if (to == -1)
                    {
                        // runs off the grid: all of it, the ground outside keeps falling
                        d[c] -= dc;
                        edge += dc;
                        ranOff++;
                        continue;
                    }
                    if (to >= 0)
                    {
                        // Down to the lower point, at most until the two surfaces are level (half
                        // the gap, cells being equal): a film on ground 3 cm above an empty
                        // neighbour moves whole, one beside a shallow puddle only tops it up.
                        float m = Mathf.Min(dc, (sc - toSurface) * 0.5f);
                        d[c] -= m;
                        d[to] += m;
                        slid++;
                        continue;
                    }
                    // A film on a slope whose lower side is full for now waits for it to run on;
                    // it does not evaporate.
                    if (slope || evapStep <= 0f) continue;
                    // Flat: it evaporates unless film-deep liquid lies in the ring round it, which
                    // keeps the shallow rim of a real pool.
                    bool deeperNear = false;
                    for (int oy = -1; oy <= 1 && !deeperNear; oy++)
                    {
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int px = cx + ox, py = cy + oy;
                            if ((ox == 0 && oy == 0) || px < 0 || py < 0 || px > w || py > w) continue;
                            if (d0[py * stride + px] >= film) { deeperNear = true; break; }
                        }
                    }
                    if (deeperNear) continue;
                    // A sheet that higher ground holds on every side is a shallow pool: it stays.
                    if (_sheet[c] == 0) SheetOpen(c, h, d0, w);
                    if (!_sheetOpen[_sheet[c] - 1]) continue;
                    float e = Mathf.Min(dc, evapStep);
                    d[c] -= e;
                    evap += e;
                    dried++;
                }

                if (slid + ranOff + dried == 0)
                {
                    if (RuleLog.IsOn()) ModLog.Every("PoolFilms.ShedFilms:none", 2.0, "PoolFilms.ShedFilms: returns, no film moved - inputs (v=" + v + ")");
                    return;
                }
                // The mesh shows the new depths and the owner saves them.
                TarPits.FDirty.SetValue(v, true);
                TarPits.FNeedsSaving.SetValue(v, true);
                if (ledgerOn) after = HeightWalls.Sum(d, n);
            }

            if (edge > 0f || evap > 0f)
            {
                // Booked in m3, as the deposit books its losses: depth times the cell area.
                TarPitStats.Budget budget = TarPitStats.BudgetOf(v);
                budget.ShedEdge += edge * cellArea;
                budget.Evap += evap * cellArea;
                if (ledgerOn)
                    TarPitLedger.Checkpoint(v, "film", (float)(before * cellArea), (float)(after * cellArea),
                        "(films: ran off the grid border " + (edge * cellArea).ToString("0.000") + " m3, evaporated " + (evap * cellArea).ToString("0.000") + " m3)");
            }
            // One line per pool every few seconds at most: this runs about 7 times a second.
            ModLog.Every("PoolFilms:" + v.GetInstanceID(), 5.0, "Pit " + v.name + ": films - " + slid + " points slid down, "
                + ranOff + " ran off the grid border (" + (edge * cellArea).ToString("0.000") + " m3), "
                + dried + " evaporating (" + (evap * cellArea).ToString("0.000") + " m3)");
        }

        /// <summary>
        /// Marks the wet sheet round point s (4-connected points with liquid at the call's start)
        /// with a new number and records whether it can still spread: some point of it has a dry
        /// neighbour whose ground lies below that point's surface, or the grid border beyond it
        /// (ground continued as in ShedFilms). A sheet with walls round it cannot.
        /// </summary>
        private static void SheetOpen(int s, List<float> h, float[] d0, int w)
        {
            int stride = w + 1;
            _sheetOpen.Add(false);
            int id = _sheetOpen.Count;
            bool open = false;
            _sheet[s] = id;
            _walk.Clear();
            _walk.Push(s);
            while (_walk.Count > 0)
            {
                int c = _walk.Pop();
                int cx = c % stride, cy = c / stride;
                float sc = h[c] + d0[c];
                for (int k = 0; k < 4; k++)
                {
                    int nx = cx + Ox[k], ny = cy + Oy[k];
                    if (nx < 0 || ny < 0 || nx > w || ny > w)
                    {
                        if (2f * h[c] - h[(cy - Oy[k]) * stride + (cx - Ox[k])] < sc) open = true;
                        continue;
                    }
                    int nb = ny * stride + nx;
                    if (d0[nb] <= 0f)
                    {
                        if (h[nb] < sc) open = true;
                        continue;
                    }
                    if (_sheet[nb] != 0) continue;
                    _sheet[nb] = id;
                    _walk.Push(nb);
                }
            }
            _sheetOpen[id - 1] = open;
        }
    }
}
