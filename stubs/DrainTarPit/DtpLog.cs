// Replacement for DrainTarPit's own logging: lines go to the companion's BepInEx log source;
// Verbose only while [Debug] DebugLog is on, Every at most once per key per interval.
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace DrainTarPit
{
    internal static class DtpLog
    {
        internal static ManualLogSource Source;
        private static readonly Dictionary<string, float> Next = new Dictionary<string, float>();

        internal static void Info(string m)
        {
            if (Source != null) Source.LogInfo(m);
        }

        internal static void Warn(string m)
        {
            if (Source != null) Source.LogWarning(m);
        }

        internal static void Verbose(string m)
        {
            if (ModSettings.DebugLog != null && ModSettings.DebugLog.Value) Info(m);
        }

        // A warning at most once per key per `seconds` of unscaled time (per-frame paths).
        internal static void Every(string key, float seconds, string m)
        {
            float now = Time.unscaledTime;
            float next;
            if (Next.TryGetValue(key, out next) && now < next) return;
            Next[key] = now + seconds;
            Warn(m);
        }
    }
}
