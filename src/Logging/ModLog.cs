using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Logging;

namespace WaterAndTarPools.Logging
{
    /// <summary>
    /// The mod's logger: BepInEx's own log source, nothing else.
    ///
    ///   * Every line is wall-clock timestamped: "2026-07-09 14:03:12.482 - msg".
    ///   * Info / Warn / Error log unconditionally.
    ///   * Verbose / VerboseWarn are debug-only, gated on PoolSettings.DebugLog.
    ///   * A message repeated at the same level within a short window is dropped;
    ///     errors are never dropped.
    /// </summary>
    internal static class ModLog
    {
        /// <summary>
        /// Invariant culture gives the same timestamp shape on every locale, e.g. "2026-07-09
        /// 14:03:12.482".
        /// </summary>
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        const string LineFormat = "{0} - {1}";

        /// <summary>
        /// Session banner, written once when the logger is initialised, as an
        /// ordinary Info entry.
        /// </summary>
        const string SessionText = "NEW LOG SESSION STARTS HERE";

        static BepInEx.Logging.ManualLogSource _source;
        static bool _sessionStarted;
        /// <summary>
        /// A message at the same level is dropped if it was last written less than this many
        /// seconds ago.
        /// </summary>
        const double RepeatWindowSeconds = 2.5;

        public static void Init(BepInEx.Logging.ManualLogSource source)
        {
            _source = source;
            // The banner is written only on the first Init; a second Init swaps the source but
            // writes no new banner.
            StartSession();
        }

        static void StartSession()
        {
            if (_sessionStarted) return;
            _sessionStarted = true;
            Info(SessionText);
        }

        static BepInEx.Logging.ManualLogSource Source
        {
            get
            {
                // Logging before Init still works, through a source created on first use.
                if (_source == null) _source = BepInEx.Logging.Logger.CreateLogSource("WaterAndTarPools");
                return _source;
            }
        }

        static string Line(string message)
        {
            return string.Format(CultureInfo.InvariantCulture, LineFormat,
                DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture),
                message ?? "(null)");
        }

        public static void Info(string message)      => Write(LogLevel.Info, message);
        public static void Warn(string message)      => Write(LogLevel.Warning, message);
        public static void Error(string message)     => Write(LogLevel.Error, message);

        /// <summary>
        /// Forgets which messages have already been logged, so the next one is
        /// written even if it repeats an earlier line.
        /// </summary>
        internal static bool ResetRepeats()
        {
            lock (RepeatLock)
            {
                LastWritten.Clear();
                // Always true once cleared under the lock.
                return LastWritten.Count == 0;
            }
        }

        /// <summary>
        /// True when the same message at the same level has been logged recently,
        /// so the writer skips it. Errors never qualify, and the eviction keeps a
        /// long session from accumulating distinct lines.
        /// </summary>
        internal static bool IsRepeat(LogLevel level, string message)
        {
            if (level == LogLevel.Error) return false;

            // The level is part of the key, so the same text as Info and as Warning is tracked
            // separately.
            string key = ((int)level) + "|" + message;
            double now = Clock.Elapsed.TotalSeconds;
            lock (RepeatLock)
            {
                bool repeat = LastWritten.TryGetValue(key, out double before) && now - before < RepeatWindowSeconds;
                // A suppressed repeat does not refresh the time, so a message repeated
                // continuously is written again once per window.
                if (!repeat) LastWritten[key] = now;
                // Above 4000 keys, entries older than the window are evicted; recent ones stay, so
                // the count can remain above 4000.
                if (LastWritten.Count > 4000)
                {
                    var stale = new List<string>();
                    foreach (var pair in LastWritten) if (now - pair.Value >= RepeatWindowSeconds) stale.Add(pair.Key);
                    foreach (string k in stale) LastWritten.Remove(k);
                }
                return repeat;
            }
        }

        static void Write(LogLevel level, string message)
        {
            try
            {
                if (IsRepeat(level, message)) return;
                // The suppression check comes before formatting, so a dropped line costs no
                // timestamp work.
                Source.Log(level, Line(message));
            }
            catch (ObjectDisposedException)
            {
                // The log is being torn down; the line is lost.
            }
            catch { /* a log line must never be what fails */ }
        }

        public static void Verbose(string message)
        {
            // A null setting counts as off, so verbose lines before settings exist are skipped.
            if (DebugOn) Info(message);
        }

        public static void VerboseWarn(string message)
        {
            if (DebugOn) Warn(message);
        }

        static bool DebugOn => PoolSettings.DebugLog != null && PoolSettings.DebugLog.Value;

        // -- Repeat suppression bookkeeping -------------------------------

        static readonly Dictionary<string, double> LastWritten = new Dictionary<string, double>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly object RepeatLock = new object();
    }
}
