/*
 * Collects the reporting and lookup helpers used by the pool tests. Out writes each line to the
 * mod log and appends it, time-stamped, to ReportFile in the folder OutDir picks; Say also prints
 * to the in-game console. F and F2 format numbers in the invariant culture. ConfigLine, EnvLine
 * and RuntimeDllLine build the header lines that record the settings, the terrain and sea level,
 * and the exact DLL behind a run. Crosshair and NearestPool choose where a test acts.
 */
using System;
using System.Globalization;
using ModSettings = DrainTarPit.ModSettings;

namespace WaterAndTarPools.Debug
{
    // Where the pool tests report: the log and a text file in TestOutDir or the config folder;
    // summaries also go to the in-game console.
    internal static class PoolTestOut
    {
        internal const string ReportFile = "WaterAndTarPools.PoolTests.txt";
        /// <summary>
        /// With the invariant culture, numbers always use a decimal point whatever the player's
        /// locale, for example "0.50" rather than "0,50".
        /// </summary>
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static string OutDir()
        {
            string dir = DrainTarPit.ModSettings.TestOutDir.Value;
            // TestOutDir is created if it is missing. When it is empty or cannot be created, the
            // BepInEx config folder is used instead. Because Out calls this for every line, a
            // failing folder logs a warning each time.
            try { if (!string.IsNullOrEmpty(dir)) { System.IO.Directory.CreateDirectory(dir); return dir; } } catch (Exception e) { Logging.ModLog.Warn("ptest: cannot use TestOutDir '" + dir + "': " + e.Message); }
            return BepInEx.Paths.ConfigPath;
        }

        internal static void Out(string line)
        {
            Logging.ModLog.Info("[ptest] " + line);
            // The file is opened and appended once per line. A failed write is only logged, so the
            // test itself keeps running.
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(OutDir(), ReportFile), DateTime.Now.ToString("HH:mm:ss.fff", Inv) + " " + line + "\n"); } catch (Exception e) { Logging.ModLog.VerboseWarn("ptest: report not written: " + e.Message); }
        }
        // A line for the console as well — for the final summary.
        internal static void Say(string line) { Out(line); if (Console.instance != null) Console.instance.Print(line); }

        /// <summary>
        /// F gives three decimals and F2 gives two. For example, 1.23456 becomes "1.235" and
        /// "1.23".
        /// </summary>
        internal static string F(float f) { return f.ToString("0.000", Inv); }
        internal static string F2(float f) { return f.ToString("0.00", Inv); }
        // The tuning config that explains a run, one line for the report.
        internal static string ConfigLine()
        {
            return "cfg: WaterFlow=" + F2(PoolSettings.WaterFlow.Value) + " PitFlowBoost=" + F2(ModSettings.PitFlowBoost.Value) + "/" + F2(ModSettings.PitFlowBoostSeconds.Value) + "s"
                + " PoolWalls=" + PoolSettings.PoolWalls.Value + " PoolOverflow=" + PoolSettings.PoolOverflow.Value + " PoolRimDisappear=" + PoolSettings.PoolRimDisappear.Value
                + " PoolShedFilm=" + PoolSettings.PoolShedFilm.Value + " PoolFilmDepth=" + F2(PoolSettings.PoolFilmDepth.Value) + " PoolFilmEvaporates=" + PoolSettings.PoolFilmEvaporates.Value + " PoolRunoff=" + PoolSettings.PoolRunoff.Value
                + " VolumePerStroke=" + F2(ModSettings.VolumePerStroke.Value)
                + " cell=" + F2(PoolSettings.LiquidCellSize.Value) + " size=" + F2(PoolSettings.WaterPoolSize.Value);
        }
        // Ground height, sea level and the running DLL, one line for the report.
        internal static string EnvLine(UnityEngine.Vector3 at)
        {
            // 30 is used when the field cannot be found by reflection or ZoneSystem has no
            // instance.
            float sea = 30f;
            var f = HarmonyLib.AccessTools.Field(typeof(ZoneSystem), "m_waterLevel");
            if (f != null && ZoneSystem.instance != null) sea = (float)f.GetValue(ZoneSystem.instance);
            // Without a ZoneSystem, the given point's own height stands in as the ground height.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            return "env: at " + at.ToString("0.0") + " terrain y " + F2(ground) + " sea level " + F2(sea) + " (terrain " + F2(ground - sea) + " m above the sea); " + RuntimeDllLine();
        }
        // The running DLL: path, assembly version, size, write time and SHA-256 checksum.
        internal static string RuntimeDllLine()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            // The version falls back to "unknown" when the assembly reports none.
            string file = asm.Location, embedded = asm.GetName().Version != null ? asm.GetName().Version.ToString() : "unknown";
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(file);
                string sha;
                // The hash is written as lowercase hex with the dashes removed. Any file error is
                // turned into a fingerprintError line, so this method does not throw for I/O
                // problems.
                using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
                using (System.IO.FileStream stream = System.IO.File.OpenRead(file))
                    sha = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                return "runtimeDll path=\"" + file + "\" version=" + embedded + " bytes=" + fi.Length + " modified=" + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", Inv) + " sha256=" + sha;
            }
            catch (Exception e)
            {
                return "runtimeDll path=\"" + file + "\" version=" + embedded + " fingerprintError=" + e.GetType().Name + ": " + e.Message;
            }
        }

        // Where the player looks (viewport centre, ray out to 80 m).
        internal static bool Crosshair(out UnityEngine.Vector3 point)
        {
            point = UnityEngine.Vector3.zero;
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return false;
            // Viewport (0.5, 0.5) is the screen centre. The ray checks all layers, ignores
            // triggers and stops at 80 m. With no camera or no hit, the method returns false and
            // point stays zero.
            UnityEngine.Ray ray = cam.ViewportPointToRay(new UnityEngine.Vector3(0.5f, 0.5f, 0f));
            UnityEngine.RaycastHit hit;
            if (!UnityEngine.Physics.Raycast(ray, out hit, 80f, UnityEngine.Physics.AllLayers, UnityEngine.QueryTriggerInteraction.Ignore)) return false;
            point = hit.point; return true;
        }
        // The closest water pump pool whose grid shape the snapshots can index.
        internal static LiquidVolume NearestPool(UnityEngine.Vector3 p)
        {
            LiquidVolume best = null;
            float bestDist = float.MaxValue;
            foreach (LiquidVolume v in DrainTarPit.Drain.TarPits.All)
            {
                // Only water pools that are also pump pools are considered.
                if (v == null || v.m_liquidType != LiquidType.Water || !DrainTarPit.Drain.TarPits.IsPumpPool(v)) continue;
                // Skip pools with an unusable width or cell scale.
                if (v.m_width <= 0 || v.m_width > 512 || v.m_scale <= 0f || float.IsNaN(v.m_scale) || float.IsInfinity(v.m_scale)) continue;
                // Squared distance keeps the same ordering without a square root. On a tie the
                // first pool found is kept, and null is returned when no pool qualifies.
                float d = (v.transform.position - p).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = v; }
            }
            return best;
        }
    }
}
