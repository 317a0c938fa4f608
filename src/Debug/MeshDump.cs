/*
 * Implements a read-only diagnostic that samples one pump pool's terrain and water grid around the
 * crosshair. Run finds the hit point and the nearest pump pool whose grid covers it, then hands
 * both to Dump. Dump copies heights and depths under the pool's lock and works out a local level.
 * It appends one CSV row per grid point to a file in the test output folder and logs two character
 * maps. GameY supplies the game's own vertex height for each row by reflection. Write failures and
 * torn grid reads become console replies instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using DrainTarPit.Drain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;
using WaterAndTarPools.Drain;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools.Debug
{
    /// <summary>
    /// "meshdump" console command: writes, for a window of grid points around the crosshair,
    /// every ground height, depth, remembered wall top, the game's own surface height, the drawn
    /// surface and its difference to the local level. Results are appended to a text file in the
    /// test output folder; the maps also go to the log. This ONLY READS.
    /// </summary>
    internal static class MeshDump
    {
        /// <summary>
        /// Invariant culture keeps the decimal point a dot in the CSV whatever the player's locale,
        /// so the columns stay parseable.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private const string FileName = "WaterAndTarPools.MeshDump.txt";

        /// <summary>Dumps the grid around the crosshair point within the given grid radius.</summary>
        /// <returns>the one-line console reply.</returns>
        internal static string Run(int radius)
        {
            // A radius r gives a window of 2r+1 points per side, so a dump covers at most 49 by 49
            // points. Zero or negative requests become 1, a 3 by 3 window.
            radius = Mathf.Clamp(radius, 1, 24);
            Camera cam = Camera.main;
            if (cam == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("MeshDump.Run: returns \"meshdump: no camera\" (line 38) - inputs (radius=" + radius + ")");
                return "meshdump: no camera";
            }
            // Casts from the viewport centre up to 80 m on all layers and ignores trigger
            // colliders, so the hit is the solid surface under the crosshair.
            if (!Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0)), out RaycastHit hit, 80f, -1, QueryTriggerInteraction.Ignore))
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("MeshDump.Run: returns \"meshdump: the crosshair points at nothing within 80 m\" (line 41) - inputs (radius=" + radius + ")");
                return "meshdump: the crosshair points at nothing within 80 m";
            }
            // Nearest pump pool whose grid covers the hit point.
            LiquidVolume v = null;
            float best = float.MaxValue;
            foreach (LiquidVolume p in TarPits.All)
            {
                if (p == null || !DrainTarPit.Drain.TarPits.IsPumpPool(p) || !TarPits.InGrid(p, TarPits.ToGrid(p, hit.point)))
                    continue;
                // Distance is measured to each pool's transform position and compared squared.
                // Overlapping pools therefore resolve to the one whose origin is closest.
                float d = (p.transform.position - hit.point).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    v = p;
                }
            }
            if (v == null)
            {
                string noPool = "meshdump: no pump pool covers " + hit.point.ToString("0.00");
                if (RuleLog.IsOn())
                    ModLog.Verbose("MeshDump.Run: returns " + noPool + " (line 49)");
                return noPool;
            }
            // Only the dump itself is guarded. An I/O failure, an index out of range and any other
            // exception each give a distinct reply, and only the last is also logged as a warning.
            try
            {
                string dumped = Dump(v, hit.point, radius);
                if (RuleLog.IsOn())
                    ModLog.Verbose("MeshDump.Run: returns " + dumped + " (line 50)");
                return dumped;
            }
            catch (System.IO.IOException io)
            {
                string fileBusy = "meshdump: could not write " + FileName + " (" + io.Message + ") - is the file open in another program?";
                if (RuleLog.IsOn())
                    ModLog.Verbose("MeshDump.Run: returns " + fileBusy + " (line 51)");
                return fileBusy;
            }
            catch (ArgumentOutOfRangeException er)
            {
                // The grid may be rebuilt while we walk it - a torn read is a retry, not a bug.
                string changed = "meshdump: grid changed while reading (" + er.Message + ") - run it again";
                if (RuleLog.IsOn())
                    ModLog.Verbose("MeshDump.Run: returns " + changed + " (line 52)");
                return changed;
            }
            catch (Exception ex)
            {
                ModLog.Warn("meshdump failed: " + ex);
                return "meshdump failed: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        private static string Dump(LiquidVolume v, Vector3 at, int radius)
        {
            // Grid points run one past the cell count. Width 32 gives stride 33 points per row and
            // n = 1089 points, indexed as y * stride + x.
            int grid = v.m_width;
            int stride = grid + 1;
            int n = stride * stride;
            float cell = v.m_scale;
            // Point x lies at world o.x - half + x * cell. With 32 cells of 0.5 m, x = 0 is 8 m
            // west of the origin and x = 32 is 8 m east.
            float half = grid * cell * 0.5f;
            Vector3 o = v.transform.position;
            // The crosshair is rounded to the nearest grid point, which becomes the window's
            // centre. Near an edge, part of the window falls off the grid.
            Vector2 centre = TarPits.ToGrid(v, at);
            int cx = Mathf.RoundToInt(centre.x);
            int cy = Mathf.RoundToInt(centre.y);

            // Copy the grid under the pool's own sync lock.
            float[] height, depth, field;
            TarPitWalls.WallMemo m;
            // The lock is held only while copying and while PoolMesh.Explain reads the live lists.
            // Everything after that works from the copied arrays.
            using (TarPits.Hold(v))
            {
                List<float> hl = TarPits.Heights(v), dl = TarPits.Depths(v);
                if (hl == null || dl == null || hl.Count < n || dl.Count < n)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("MeshDump.Dump:67", 2.0, "MeshDump.Dump: returns \"meshdump: the pool's grid is not ready\" (line 67) - inputs (v=" + v + ", at=" + at + ", radius=" + radius + ")");
                    return "meshdump: the pool's grid is not ready";
                }
                height = hl.GetRange(0, n).ToArray();
                depth = dl.GetRange(0, n).ToArray();
                // The pool's surface field as the surface path will draw it.
                field = PoolMesh.Explain(v, dl, hl);
            }
            // Wall memo cells are keyed by point index. A pool without a memo gets an empty map,
            // so every point reads as having no wall.
            Dictionary<int, float> wr = TarPitWalls.Memos.TryGetValue(v, out m) ? m.Cells : new Dictionary<int, float>();

            // The level: the highest surface (ground + depth) of the deep points in the window.
            float level = float.NegativeInfinity;
            for (int y = cy - radius; y <= cy + radius; y++)
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    if (x < 0 || y < 0 || x > grid || y > grid)
                        continue;
                    int i = y * stride + x;
                    // Points with less than 0.1 m of water are skipped. If none remain, level
                    // stays negative infinity, the header prints none and every difference becomes
                    // 0.
                    if (depth[i] < 0.1f)
                        continue;
                    float s = height[i] + depth[i];
                    if (s > level)
                        level = s;
                }

            StringBuilder f = new StringBuilder();
            f.AppendLine("# DrainTarPit meshdump " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv)
                + " pool " + v.name + " id " + v.GetInstanceID()
                + " origin " + o.ToString("0.00") + " grid " + grid + "x" + grid + " @ " + cell.ToString("0.###", Inv) + " m, centre point (" + cx + "," + cy
                + "), level (deepest local surface, relative to origin) " + (float.IsNegativeInfinity(level) ? "none" : level.ToString("0.000", Inv)));
            f.AppendLine("gx,gy,worldX,worldZ,groundRel,depth,wallTopRel,gameY,drawnY,drawnMinusLevelCm");

            StringBuilder top = new StringBuilder();
            StringBuilder mesh = new StringBuilder();
            int expected = 0, written = 0;
            // rows from north (high y) to south
            for (int y = cy + radius; y >= cy - radius; y--)
            {
                top.Append("  ");
                mesh.Append("  ");
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    // Off-grid positions keep both maps rectangular and are not counted in
                    // expected. The '  ?? ' filler is five characters, the same width as the
                    // padded numbers.
                    if (x < 0 || y < 0 || x > grid || y > grid)
                    {
                        top.Append('?');
                        mesh.Append("  ?? ");
                        continue;
                    }
                    expected++;
                    int i = y * stride + x;
                    bool wall = wr.TryGetValue(i, out float wallTop);
                    float gameY = GameY(v, x, y);
                    // When the surface field is missing, too short or NaN at this point, drawnY
                    // repeats gameY. That value is itself NaN if the reflection call found
                    // nothing.
                    float drawn = field != null && i < field.Length && !float.IsNaN(field[i]) ? field[i] : gameY;
                    float diffCm = float.IsNegativeInfinity(level) ? 0f : (drawn - level) * 100f;
                    f.Append(x).Append(',').Append(y)
                        .Append(',').Append((o.x - half + x * cell).ToString("0.00", Inv))
                        .Append(',').Append((o.z - half + y * cell).ToString("0.00", Inv))
                        .Append(',').Append(height[i].ToString("0.000", Inv))
                        .Append(',').Append(depth[i].ToString("0.000", Inv))
                        .Append(',').Append(wall ? wallTop.ToString("0.000", Inv) : "")
                        .Append(',').Append(gameY.ToString("0.000", Inv))
                        .Append(',').Append(drawn.ToString("0.000", Inv))
                        .Append(',').Append(diffCm.ToString("0", Inv))
                        .AppendLine();
                    written++;
                    // Symbols are chosen in priority order. A remembered wall shows '#' at any
                    // depth, then '~' marks at least 0.1 m, '.' at least 1 mm, and blank means
                    // dry.
                    top.Append(wall ? '#' : depth[i] >= 0.1f ? '~' : depth[i] >= 0.001f ? '.' : ' ');
                    // Drawn minus level in cm; question marks mark off-grid points.
                    mesh.Append(Mathf.Clamp(Mathf.RoundToInt(diffCm), -999, 999)
                            .ToString(Inv).PadLeft(5));
                }
                top.AppendLine();
                mesh.AppendLine();
            }

            string path = System.IO.Path.Combine(PoolTestOut.OutDir(), FileName);
            // The extra newline leaves a blank line between successive dumps. AppendAllText
            // creates the file when it does not exist yet.
            System.IO.File.AppendAllText(path, f.ToString() + "\n");
            ModLog.Info("meshdump " + v.name + " around (" + cx + "," + cy + "), north = top, '#' wall, '~' deep, '.' thin, ' ' dry:\n" + top);
            ModLog.Info("meshdump drawn y minus level (cm):\n" + mesh);
            return "meshdump: " + written + " of " + expected + " points written (expected " + expected + ") to " + path + (written == expected ? "" : " - ROWS MISSING");
        }

        /// <summary>
        /// Resolved once when the class is first used. If the game type has no CalcVertex, this
        /// stays null and every GameY call returns NaN.
        /// </summary>
        private static readonly MethodInfo MCalcVertex = AccessTools.Method(typeof(LiquidVolume), "CalcVertex", null, null);

        /// <summary>LiquidVolume.CalcVertex(x, y, false) - the game's own surface vertex at a grid
        /// point, read by reflection (fail-soft).</summary>
        /// <returns>the vertex's y, or NaN.</returns>
        private static float GameY(LiquidVolume v, int x, int y)
        {
            if (RuleLog.IsOn())
                ModLog.Every("MeshDump.GameY", 2.0, "MeshDump.GameY(v=" + v + ", x=" + x + ", y=" + y + ")");
            if (MCalcVertex == null)
            {
                float reg = float.NaN;
                if (RuleLog.IsOn())
                    ModLog.Every("MeshDump.GameY:122", 2.0, "MeshDump.GameY: returns " + reg + " (line 122)");
                return reg;
            }
            object r = MCalcVertex.Invoke(v, new object[] { x, y, false });
            // A return value that is not a Vector3 is reported as NaN rather than failing the
            // dump.
            float result = r is Vector3 vv ? vv.y : float.NaN;
            if (RuleLog.IsOn())
                ModLog.Every("MeshDump.GameY:124", 2.0, "MeshDump.GameY: returns " + result + " (line 124)");
            return result;
        }
    }
}
