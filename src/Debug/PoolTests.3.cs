/*
 * Handles the dtp ptest console command and runs at most one pool test coroutine at a time. Run
 * answers stop, out and help at once, refuses to start while a test is busy or no world is loaded,
 * then turns each other subcommand and its numeric words into a routine from PoolRunTests,
 * PoolTankTests or PoolShapeTests. Start sets the shared _busy flag, clears Cancel, and hands the
 * routine to the plugin wrapped in Guarded, which clears _busy when the routine ends or throws.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using DrainTarPit;
using DrainTarPit.Drain;
using UnityEngine;
using static DrainTarPit.ModSettings;

namespace WaterAndTarPools.Debug
{
    /// <summary>
    /// dtp ptest: console-driven pool checks (watch, pour, tank, shape, walls, suite, probes).
    /// Report goes to the console and to WaterAndTarPools.PoolTests.txt in the test output folder.
    /// Coroutine-based (world-space waits).
    /// </summary>
    internal static class PoolTests
    {
        internal const float SampleSeconds = 0.25f;
        internal const float DefaultPourInterval = 0.5f;
        /// <summary>
        /// Set by Start and cleared only at the end of Guarded; Run refuses a new test while it is
        /// true.
        /// </summary>
        internal static bool _busy;
        /// <summary>
        /// Set by the stop subcommand and reset to false by every Start; stop does not touch _busy.
        /// </summary>
        internal static bool Cancel;

        private const string Help =
            "dtp ptest watch [sec] | pour [n] [interval] | tank [R] [wallH] [n] [flood|inject] | matrix" +
            " | shape <closed|gap|mixed|pillars|island|inside> [water|tar] [rim0|rim1] [n]" +
            " | walls <open|thick|submerged|full|real> | suite | rim | fields | out [folder] | stop" +
            "   (report: DrainTarPit.PoolTests.txt; use dtp cleanpools for empty stale water pools)";

        internal static void Run(string[] args)
        {
            // With no words at all the command falls through to help; lowercasing makes
            // subcommands case-insensitive.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "help";
            if (sub == "stop")
            {
                Cancel = true;
                PoolTestOut.Say("ptest: stopping the running test.");
                return;
            }
            if (sub == "out")
            {
                if (args.Length > 1)
                {
                    // Rejoins every remaining word with single spaces so a folder split at its
                    // spaces comes back whole, e.g. out My Tests gives "My Tests".
                    TestOutDir.Value = CleanPath(string.Join(" ", args, 1, args.Length - 1));
                }
                PoolTestOut.Say("ptest: report file = " + Path.Combine(PoolTestOut.OutDir(), "WaterAndTarPools.PoolTests.txt"));
                return;
            }
            if (sub == "help")
            {
                PoolTestOut.Say(Help);
                return;
            }
            // stop, out and help are handled above this check, so they work while a test runs and
            // before a world loads.
            if (_busy)
            {
                PoolTestOut.Say("ptest: a test is already running (dtp ptest stop).");
                return;
            }
            if (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                PoolTestOut.Say("ptest: no world loaded.");
                return;
            }
            switch (sub)
            {
                case "fields":
                    PoolProbe.Fields();
                    return;
                case "rim":
                    PoolProbe.Rim();
                    return;
                case "watch":
                    Start(PoolRunTests.Watch(Arg(args, 1, 60f)));
                    return;
                case "pour":
                    // Counts are truncated by the int cast, so pour 3.9 runs 3; a missing or
                    // unparsable count gives 10.
                    Start(PoolRunTests.Pour((int)Arg(args, 1, 10f), Arg(args, 2, DefaultPourInterval)));
                    return;
                case "tank":
                    // Defaults are R 10, wallH 6 and n 8; only a fifth word equal to inject sets
                    // the flag, so flood, any other word or none passes false.
                    Start(PoolTankTests.TankTest((int)Arg(args, 1, 10f), Arg(args, 2, 6f), (int)Arg(args, 3, 8f),
                        args.Length > 4 && args[4].ToLowerInvariant() == "inject"));
                    return;
                case "matrix":
                    Start(PoolTankTests.Matrix());
                    return;
                case "shape":
                    // Only the word tar selects (PumpLiquid)1; water, any other word or a missing
                    // one selects (PumpLiquid)2, and only rim1 sets the rim flag.
                    Start(PoolShapeTests.ShapeTest(args.Length > 1 ? args[1].ToLowerInvariant() : "closed",
                        args.Length > 2 && args[2].ToLowerInvariant() == "tar" ? (PumpLiquid)1 : (PumpLiquid)2,
                        args.Length > 3 && args[3].ToLowerInvariant() == "rim1", (int)Arg(args, 4, 6f)));
                    return;
                case "walls":
                    Start(PoolShapeTests.WallsTest(args.Length > 1 ? args[1].ToLowerInvariant() : "open"));
                    return;
                case "suite":
                    Start(PoolShapeTests.Suite());
                    return;
                default:
                    PoolTestOut.Say(Help);
                    return;
            }
        }

        internal static string CleanPath(string p)
        {
            // Turns tab, newline, carriage return, backspace and form feed back into two-character
            // backslash pairs, then trims whitespace before quotes, so "  \"D:\\out\"  " becomes
            // D:\out.
            return p.Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\b", "\\b")
                .Replace("\f", "\\f").Trim().Trim('"');
        }

        internal static float Arg(string[] a, int i, float def)
        {
            float v;
            // Falls back to def when index i is past the end or the word does not parse, e.g.
            // ptest pour x gives Arg(args, 1, 10) = 10.
            return a.Length > i && float.TryParse(a[i], NumberStyles.Float, PoolTestOut.Inv, out v) ? v : def;
        }

        internal static void Start(IEnumerator routine)
        {
            // Set before the coroutine starts, so a second Run call issued right away is refused.
            _busy = true;
            Cancel = false;
            Plugin.Instance.RunCoroutine(Guarded(routine));
        }

        internal static IEnumerator Guarded(IEnumerator inner)
        {
            while (true)
            {
                bool more;
                try
                {
                    // MoveNext sits alone inside the try because C# forbids yield return inside a
                    // try that has a catch; a thrown exception is reported and ends the loop, so
                    // _busy is still cleared.
                    more = inner.MoveNext();
                }
                catch (Exception e)
                {
                    PoolTestOut.Say("ptest: FAILED: " + e);
                    more = false;
                }
                if (!more)
                {
                    break;
                }
                // Passes the inner routine's yielded value through unchanged, so its waits still
                // apply.
                yield return inner.Current;
            }
            _busy = false;
        }
    }
}
