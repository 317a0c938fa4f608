// Replacement for KydlCore's ModLog: one static logger for the mod that last called Init. Info,
// Warn and Error always write; Verbose writes only while the debugOn check says so; Every writes a
// Verbose line at most once per key per that many seconds of Time.unscaledTime.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace KydlCore.Common
{
    public static class ModLog
    {
        private static ManualLogSource _log;
        private static Func<bool> _debugOn;
        private static readonly Dictionary<string, double> LastEvery = new Dictionary<string, double>();

        public static string ModName { get; private set; } = "KydlCore";

        public static void Init(ManualLogSource logger, string modName, Func<bool> debugOn)
        {
            _log = logger;
            ModName = modName ?? ModName;
            _debugOn = debugOn;
            lock (LastEvery) LastEvery.Clear();
        }

        // A check that throws (settings half torn down) counts as off.
        public static bool DebugOn
        {
            get
            {
                try { return _debugOn != null && _debugOn(); }
                catch { return false; }
            }
        }

        public static void Info(string m) => Write(LogLevel.Info, m);
        public static void Warn(string m) => Write(LogLevel.Warning, m);
        public static void Error(string m) => Write(LogLevel.Error, m);

        public static void Verbose(string m)
        {
            if (DebugOn) Write(LogLevel.Info, m);
        }

        public static void Every(string key, double seconds, string m)
        {
            if (!DebugOn) return;
            double now = Time.unscaledTime;
            lock (LastEvery)
            {
                // A clock that went back (a new game in the same process) counts as time passed.
                if (LastEvery.TryGetValue(key ?? "", out var last) && now >= last && now - last < seconds) return;
                LastEvery[key ?? ""] = now;
            }
            Write(LogLevel.Info, m);
        }

        private static void Write(LogLevel level, string m)
        {
            if (_log == null) _log = BepInEx.Logging.Logger.CreateLogSource(ModName);
            _log.Log(level, m ?? "(null)");
        }
    }
}
