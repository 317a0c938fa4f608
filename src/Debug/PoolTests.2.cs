/*
 * Handles the "dtp ptest" console subcommands. stop, out and help are answered at once and work
 * without a world. The other subcommands need no test to be running and a loaded local player and
 * scene. Coroutine tests go through Start, which sets _busy, clears Cancel and wraps the routine
 * in Guarded. Guarded steps the routine by hand so that an exception is reported and ends the run,
 * and it clears _busy when the routine finishes or fails.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using DrainTarPit;
using DrainTarPit.Drain;
using UnityEngine;
using static WaterAndTarPools.Debug.PoolTestOut;

namespace WaterAndTarPools.Debug
{
    /// <summary>
    /// Water and tar pool investigations (dtp ptest ...). Results go to {OutDir}/WaterAndTarPools.PoolTests.txt.
    /// </summary>
    internal static class PoolTests
    {
        internal const float SampleSeconds = 0.25f;  // sampling period for the observed tests
        internal const float DefaultPourInterval = 0.5f;  // run spacing for dtp ptest pour

        internal static bool _busy;                 // true while a coroutine test is running
        internal static bool Cancel;                // set by "dtp ptest stop"

        private const string Help =
            "dtp ptest watch [sec] | pour [n] [interval] | tank [R] [wallH] [n] [flood|inject]"
            + " | matrix | shape <closed|gap|mixed|pillars|island|inside> [water|tar] [rim0|rim1] [n]"
            + " | walls <open|thick|submerged|full|real> | suite | rim | fields | out [folder] | stop"
            + "   (report: DrainTarPit.PoolTests.txt; use dtp cleanpools for empty stale water pools)";

        internal static void Run(string[] args)
        {
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "help";

            if (sub == "stop") {
                Cancel = true;
                Say("ptest: stopping the running test.");
                return;
            }
            if (sub == "out") {
                // The words after "out" are joined again with spaces so that a folder path
                // containing blanks survives the console's argument splitting, and CleanPath then
                // tidies the result.
                if (args.Length > 1) ModSettings.TestOutDir.Value = CleanPath(string.Join(" ", args, 1, args.Length - 1));
                Say("ptest: report file = " + Path.Combine(OutDir(), "WaterAndTarPools.PoolTests.txt"));
                return;
            }
            if (sub == "help") {
                Say(Help);
                return;
            }

            // This check comes after stop, out and help, so those three still work while a test
            // runs.
            if (_busy) {
                Say("ptest: a test is already running (dtp ptest stop).");
                return;
            }
            if (Player.m_localPlayer == null || ZNetScene.instance == null) {
                Say("ptest: no world loaded.");
                return;
            }

            switch (sub) {
                case "fields": PoolProbe.Fields(); break;
                case "rim": PoolProbe.Rim(); break;
                case "watch": Start(PoolRunTests.Watch(Arg(args, 1, 60f))); break;
                case "pour": Start(PoolRunTests.Pour((int)Arg(args, 1, 10f), Arg(args, 2, DefaultPourInterval))); break;
                // Injection is chosen only when the fifth argument is exactly "inject". Any other
                // value, including "flood" or none, gives flood mode. With no arguments the
                // defaults are R 10, wallH 6 and n 8.
                case "tank": Start(PoolTankTests.TankTest((int)Arg(args, 1, 10f), Arg(args, 2, 6f),
                                 (int)Arg(args, 3, 8f), args.Length > 4 && args[4].ToLowerInvariant() == "inject")); break;
                case "matrix": Start(PoolTankTests.Matrix()); break;
                // Tar is used only for "tar" and rim1 only for "rim1"; any other value falls back
                // to water and rim0.
                case "shape": Start(PoolShapeTests.ShapeTest(args.Length > 1 ? args[1].ToLowerInvariant() : "closed",
                                 args.Length > 2 && args[2].ToLowerInvariant() == "tar" ? PumpLiquid.Tar : PumpLiquid.Water,
                                 args.Length > 3 && args[3].ToLowerInvariant() == "rim1", (int)Arg(args, 4, 6f))); break;
                case "walls": Start(PoolShapeTests.WallsTest(args.Length > 1 ? args[1].ToLowerInvariant() : "open")); break;
                case "suite": Start(PoolShapeTests.Suite()); break;
                default: Say(Help); break;
            }
        }

        /// <summary>Turns control characters that the console made out of backslash sequences back into
        /// their two-character escapes, then trims blanks and surrounding quotes.</summary>
        internal static string CleanPath(string p)
            => p.Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r")
                .Replace("\b", "\\b").Replace("\f", "\\f").Trim().Trim('"');

        /// <summary>
        /// Parsing uses the invariant culture, so "0.5" is read the same under any locale. A
        /// missing or unparsable argument yields def, so "pour 5 x" gets the interval 0.5. Callers
        /// cast with (int), which truncates, so "pour 3.9" makes 3 runs.
        /// </summary>
        internal static float Arg(string[] a, int i, float def)
            => a.Length > i && float.TryParse(a[i], NumberStyles.Float, Inv, out float v) ? v : def;

        internal static void Start(IEnumerator routine)
        {
            _busy = true;
            Cancel = false;
            Plugin.Instance.RunCoroutine(Guarded(routine));
        }

        /// <summary>
        /// A yield return may not stand inside a try block that has a catch. MoveNext is therefore
        /// called inside the try, and the current value is yielded outside it.
        /// </summary>
        internal static IEnumerator Guarded(IEnumerator inner)
        {
            while (true) {
                bool next;
                try {
                    next = inner.MoveNext();
                } catch (Exception e) {
                    Say("ptest: FAILED: " + e);
                    next = false;
                }
                if (!next) break;
                yield return inner.Current;
            }
            // This line is reached both after normal completion and after a caught exception, so a
            // test that throws still releases _busy.
            _busy = false;
        }
    }
}
