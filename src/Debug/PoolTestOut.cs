/*
 * Writes test report lines and builds the stamped lines the tests print. Out logs each line and
 * appends it, prefixed with the time of day, to the report file in OutDir; Say also prints it to
 * the game console. OutDir is re-read on every Out, so a changed TestOutDir takes effect on the
 * next line. The other helpers build the settings and environment lines, including a hash of the
 * running assembly, and pick test points: the crosshair hit or the nearest pump pool.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UI;
using WaterAndTarPools.Core;
using WaterAndTarPools.Drain;
using DrainTarPitSettings = DrainTarPit.ModSettings;

namespace WaterAndTarPools.Debug
{
    // Output helpers for the pool/pit tests: every line goes to the log AND to
    // WaterAndTarPools.PoolTests.txt in the test output folder (default the BepInEx config folder).
    internal static class PoolTestOut
    {
        internal const string ReportFile = "WaterAndTarPools.PoolTests.txt";

        /// <summary>
        /// Invariant culture keeps the decimal point a '.' in every number, whatever the machine's
        /// locale.
        /// </summary>
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Where the report goes (TestOutDir/WaterAndTarPools.PoolTests.txt, default the BepInEx config folder).
        internal static string OutDir()
        {
            string d = DrainTarPitSettings.TestOutDir.Value;
            try
            {
                // CreateDirectory also succeeds when the folder exists; an empty setting or a
                // failure falls through to the BepInEx config folder.
                if (!string.IsNullOrEmpty(d)) { Directory.CreateDirectory(d); if (RuleLog.IsOn()) ModLog.Every("PoolTestOut.OutDir:32", 2, $"PoolTestOut.OutDir: returns {d} (line 32)"); return d; }
            }
            catch (Exception ex) { ModLog.Warn("ptest: cannot use TestOutDir '" + d + "': " + ex.Message); }
            return Paths.ConfigPath;
        }
        internal static void Out(string line)
        {
            ModLog.Info("[ptest] " + line);
            // The file is opened and appended per line, so partial runs still leave their lines;
            // only the time of day is written, not the date.
            try { File.AppendAllText(Path.Combine(OutDir(), ReportFile), DateTime.Now.ToString("HH:mm:ss.fff", Inv) + " " + line + "\n"); }
            catch (Exception ex) { if (RuleLog.IsOn()) ModLog.Warn("ptest: report not written: " + ex.Message); }
        }
        internal static void Say(string line) { if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.Say(line={line})"); Out(line); if (Console.instance != null) Console.instance.Print(line); }
        /// <summary>
        /// F gives three decimals and F2 two, both invariant, e.g. 0.0734 becomes "0.073" and
        /// "0.07".
        /// </summary>
        internal static string F(float f) => f.ToString("0.000", Inv);
        internal static string F2(float f) => f.ToString("0.00", Inv);

        // The settings the pool/pit tests are tuned with, stamped into the report so a run explains itself.
        internal static string ConfigLine()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.ConfigLine: WaterFlow={ModSettings.WaterFlow.Value}");
            // One line of the current values of every setting the tests vary or depend on.
            return $"cfg: WaterFlow={F2(ModSettings.WaterFlow.Value)} PitFlowBoost={F2(DrainTarPitSettings.PitFlowBoost.Value)}/{F2(DrainTarPitSettings.PitFlowBoostSeconds.Value)}s"
                 + $" PoolWalls={ModSettings.PoolWalls.Value} PoolOverflow={ModSettings.PoolOverflow.Value} PoolRimDisappear={ModSettings.PoolRimDisappear.Value}"
                 + $" PoolShedFilm={ModSettings.PoolShedFilm.Value} PoolFilmDepth={F2(ModSettings.PoolFilmDepth.Value)} PoolFilmEvaporates={ModSettings.PoolFilmEvaporates.Value}"
                 + $" PoolRunoff={ModSettings.PoolRunoff.Value} VolumePerStroke={F2(DrainTarPitSettings.VolumePerStroke.Value)} cell={F2(ModSettings.LiquidCellSize.Value)} size={F2(ModSettings.WaterPoolSize.Value)}";
        }

        // The terrain at the test spot, the sea level (m_waterLevel on the game's ZoneSystem, 30 if
        // unavailable), and the running dll's fingerprint, stamped into the report.
        internal static string EnvLine(Vector3 at)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.EnvLine(at={at})");
            // Used when the field or the ZoneSystem instance is not available.
            float sea = 30f;
            // AccessTools.Field finds the field whatever its access level and returns null if it
            // does not exist.
            var f = AccessTools.Field(typeof(ZoneSystem), "m_waterLevel");
            if (f != null && ZoneSystem.instance != null) sea = (float)f.GetValue(ZoneSystem.instance);
            // Without a ZoneSystem the point's own height stands in for the ground.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.EnvLine: returns the env line (ground {ground}, sea {sea}, at {at})");
            return $"env: at {at.ToString("0.0")} terrain y {F2(ground)} sea level {F2(sea)} (terrain {F2(ground - sea)} m above the sea); {RuntimeDllLine()}";
        }
        internal static string RuntimeDllLine()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolTestOut.RuntimeDllLine: assembly " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string path = asm.Location;
            var name = asm.GetName();
            string version = name.Version != null ? name.Version.ToString() : "unknown";
            try
            {
                // Size and write time come from the file on disk at the assembly's location.
                var fi = new FileInfo(path);
                string hash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(path))
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                string result = $"runtimeDll path=\"{path}\" version={version} bytes={fi.Length} modified={fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", Inv)} sha256={hash}";
                if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.RuntimeDllLine: returns {result} (line 89)");
                return result;
            }
            catch (Exception ex) { string result = $"runtimeDll path=\"{path}\" version={version} fingerprintError={ex.GetType().Name}: {ex.Message}"; if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.RuntimeDllLine: returns {result} (line 93)"); return result; }
        }

        // Where you're looking, if anywhere within reach (else fall back to the player).
        internal static bool Crosshair(out Vector3 point)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.Crosshair: main camera present={Camera.main != null}");
            // The out value is zero whenever false is returned.
            point = Vector3.zero;
            Camera cam = Camera.main;
            if (cam == null) { if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.Crosshair: returns false (line 102) - when cam == null: cam={cam}"); return false; }
            // A ray through the screen centre, up to 80 m, on all layers (~0), ignoring trigger
            // colliders.
            if (!Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0)), out RaycastHit hit, 80f, ~0, QueryTriggerInteraction.Ignore)) { if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.Crosshair: returns false (line 104) - when !Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out hit, 8: hit={hit}, QueryTriggerInteraction.Ignore={QueryTriggerInteraction.Ignore}"); return false; }
            point = hit.point;
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.Crosshair: returns true (line 106), point={point}");
            return true;
        }

        // The pump pool (water) nearest a point.
        internal static LiquidVolume NearestPool(Vector3 p)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.NearestPool(p={p})");
            LiquidVolume best = null; float bd = float.MaxValue;
            foreach (LiquidVolume v in DrainTarPit.Drain.TarPits.All)
            {
                // Skips null, non-water and non-pump volumes, widths outside 1..512, and scales
                // that are not positive or not finite.
                if (v == null || v.m_liquidType != LiquidType.Water
                    || !DrainTarPit.Drain.TarPits.IsPumpPool(v)
                    || v.m_width <= 0 || v.m_width > 512 || v.m_scale <= 0 || float.IsNaN(v.m_scale) || float.IsInfinity(v.m_scale)) continue;
                // Squared distance orders candidates the same as distance without a square root;
                // null is returned when none qualifies.
                float d = (v.transform.position - p).sqrMagnitude;
                if (d < bd) { bd = d; best = v; }
            }
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolTestOut.NearestPool: returns {best} (line 122)");
            return best;
        }
    }
}
