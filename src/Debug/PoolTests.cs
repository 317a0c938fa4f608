//-----------------------------------------------------------------------------
// Debug/PoolTests.cs - the opt-in pool test runner behind the dtp ptest console
// command.  It reads the sub-command and refuses to start while a test is
// running or no world is loaded.  Otherwise it starts the chosen test as a
// guarded coroutine.  dtp ptest stop cancels the running test, and
// dtp ptest out <folder> moves the report file.
//-----------------------------------------------------------------------------
using System;
using System.Collections;
using System.Globalization;
using KydlCore.Common;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Debug {
    /// <summary>
    /// Parses a ptest sub-command and either answers it at once or starts one test routine. stop,
    /// out and help are handled before the busy and world checks, so they work while a test runs or
    /// with no world loaded. fields and rim run immediately and never set the busy flag. Every
    /// other test goes through Start, which sets the shared _busy flag, clears Cancel and hands the
    /// routine to the plugin's coroutine runner wrapped in Guarded. Guarded clears _busy again when
    /// the routine ends or throws. Numeric arguments come from Arg, which falls back to a
    /// per-position default.
    /// </summary>
    internal static class PoolTests {
        internal const float SampleSeconds = 0.25f;
        /// <summary>
        /// Used as the pour test's interval when its second argument is absent or does not parse.
        /// </summary>
        internal const float DefaultPourInterval = 0.5f;
        /// <summary>
        /// True from Start until Guarded's loop ends; while it is set, Run refuses to start another
        /// test.
        /// </summary>
        internal static bool _busy;
        /// <summary>
        /// Set by stop and cleared again by Start, so a stop typed between runs does not cancel the
        /// next run; Guarded itself never reads it.
        /// </summary>
        internal static bool Cancel;
        private const string Help = "dtp ptest watch [sec] | pour [n] [interval] | tank [R] [wallH] [n] [flood|inject] | matrix | shape <closed|gap|mixed|pillars|island|inside> [water|tar] [rim0|rim1] [n] | walls <open|thick|submerged|full|real> | suite | rim | fields | out [folder] | stop   (report: WaterAndTarPools.PoolTests.txt; use dtp cleanpools for empty stale water pools)";

        internal static void Run(string[] args) {
            if (RuleLog.IsOn())
                ModLog.Verbose(string.Format("PoolTests.Run(args={0})", (object)args));
            // With no arguments this falls back to help; only the sub-command is lowered here, and
            // later words are lowered just where they are compared.
            string sub = args.Length != 0 ? args[0].ToLowerInvariant() : "help";
            // stop comes before the busy guard, so it is accepted while a test runs; it only
            // raises the flag and does not wait for the routine to end.
            if (sub == "stop") {
                Cancel = true;
                PoolTestOut.Say("ptest: stopping the running test.");
                if (RuleLog.IsOn())
                    ModLog.Verbose(string.Format("PoolTests.Run: returns (line 57) - inputs (args={0})", (object)args));
                return;
            }
            if (sub == "out") {
                // Every word after out is joined back with single spaces, so a folder name split
                // at its spaces is put together again; with no folder the current report path is
                // only reported.
                if (args.Length > 1)
                    DrainTarPit.ModSettings.TestOutDir.Value = CleanPath(string.Join(" ", args, 1, args.Length - 1));
                PoolTestOut.Say("ptest: report file = " + System.IO.Path.Combine(PoolTestOut.OutDir(), "WaterAndTarPools.PoolTests.txt"));
                if (RuleLog.IsOn())
                    ModLog.Verbose(string.Format("PoolTests.Run: returns (line 62) - inputs (args={0})", (object)args));
                return;
            }
            if (sub == "help") {
                PoolTestOut.Say(Help);
                if (RuleLog.IsOn())
                    ModLog.Verbose(string.Format("PoolTests.Run: returns (line 64) - inputs (args={0})", (object)args));
                return;
            }
            if (_busy) {
                PoolTestOut.Say("ptest: a test is already running (dtp ptest stop).");
                if (RuleLog.IsOn())
                    ModLog.Verbose(string.Format("PoolTests.Run: returns (line 65) - inputs (args={0})", (object)args));
                return;
            }
            if (Player.m_localPlayer == null || ZNetScene.instance == null) {
                PoolTestOut.Say("ptest: no world loaded.");
                if (RuleLog.IsOn())
                    ModLog.Verbose(string.Format("PoolTests.Run: returns (line 66) - inputs (args={0})", (object)args));
                return;
            }
            // Only the commands below need a loaded world and a free runner.
            switch (sub) {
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
                // Counts are parsed as floats and cut by the cast, so pour 3.9 pours 3 times; the
                // defaults are 10 pours at 0.5.
                Start(PoolRunTests.Pour((int)Arg(args, 1, 10f), Arg(args, 2, DefaultPourInterval)));
                return;
            case "tank":
                // The defaults are R 10, wall height 6 and count 8; only the exact word inject in
                // fifth place gives true, so flood or any other word gives false.
                Start(PoolTankTests.TankTest((int)Arg(args, 1, 10f), Arg(args, 2, 6f), (int)Arg(args, 3, 8f),
                    args.Length > 4 && args[4].ToLowerInvariant() == "inject"));
                return;
            case "matrix":
                Start(PoolTankTests.Matrix());
                return;
            case "shape":
                // The defaults are closed and water (any word but tar), the rim flag is true only
                // for rim1, and the count is 6.
                Start(PoolShapeTests.ShapeTest(
                    args.Length > 1 ? args[1].ToLowerInvariant() : "closed",
                    args.Length > 2 && args[2].ToLowerInvariant() == "tar" ? DrainTarPit.Drain.PumpLiquid.Tar : DrainTarPit.Drain.PumpLiquid.Water,
                    args.Length > 3 && args[3].ToLowerInvariant() == "rim1",
                    (int)Arg(args, 4, 6f)));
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

        // control characters typed into the folder argument are shown escaped; quotes are dropped
        internal static string CleanPath(string p) {
            if (RuleLog.IsOn())
                ModLog.Verbose("PoolTests.CleanPath(p=" + p + ")");
            return p.Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r")
                .Replace("\b", "\\b").Replace("\f", "\\f").Trim().Trim('"');
        }

        /// <summary>
        /// Returns a[i] parsed in PoolTestOut.Inv, or def when i is past the end or the text does
        /// not parse; for example Arg({"pour", "x"}, 1, 10) gives 10.
        /// </summary>
        internal static float Arg(string[] a, int i, float def) {
            if (RuleLog.IsOn())
                ModLog.Verbose(string.Format("PoolTests.Arg(a={0}, i={1}, def={2})", (object)a, i, def));
            float parsed;
            float value = a.Length > i && float.TryParse(a[i], NumberStyles.Float, PoolTestOut.Inv, out parsed) ? parsed : def;
            if (RuleLog.IsOn())
                ModLog.Verbose(string.Format("PoolTests.Arg: returns {0} (line 99)", value));
            return value;
        }

        /// <summary>
        /// _busy is set before the coroutine is queued, so a second command that comes before the
        /// coroutine's first step is still refused.
        /// </summary>
        internal static void Start(IEnumerator routine) {
            if (RuleLog.IsOn())
                ModLog.Verbose(string.Format("PoolTests.Start(routine={0})", routine));
            _busy = true;
            Cancel = false;
            Plugin.Instance.RunCoroutine(Guarded(routine));
        }

        // runs the test step by step; a step that throws ends the run and frees the runner
        internal static IEnumerator Guarded(IEnumerator inner) {
            if (RuleLog.IsOn())
                ModLog.Verbose(string.Format("PoolTests.Guarded(inner={0})", inner));
            while (true) {
                bool more;
                try {
                    more = inner.MoveNext();
                } catch (Exception e) {
                    PoolTestOut.Say("ptest: FAILED: " + e);
                    more = false;
                    ModLog.Error("PoolTests: a test step threw " + e.GetType().FullName + ": " + e.Message + " - the run stops here");
                }
                if (!more) break;
                yield return inner.Current;
            }
            // Reached on both normal completion and failure, since both leave the loop by the
            // break.
            _busy = false;
        }
    }
}
