// Replacement for DrainTarPit's small drain types: PumpLiquid, Liquids (is a point in the sea?),
// ZdoKeys (ZDO flags under a current and an old key) and SenderThrottle (a per-sender rate limit
// for network requests).
using System.Collections.Generic;
using UnityEngine;

namespace DrainTarPit.Drain
{
    public enum PumpLiquid
    {
        Tar = 0,
        Water = 1
    }

    public static class Liquids
    {
        // Sea water at a point: the ground there lies below the world's water level, the point is
        // not above the surface, and the water is at least MinWaterDepth deep. Depth and surface
        // are given whenever there is water under the point at all.
        public static bool WaterDepthAt(Vector3 p, out float depth, out float surface)
        {
            depth = 0f;
            surface = float.NegativeInfinity;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            float level = zs.m_waterLevel;
            float ground = zs.GetGroundHeight(p);
            if (ground >= level) return false;
            depth = level - ground;
            surface = level;
            float min = ModSettings.MinWaterDepth != null ? ModSettings.MinWaterDepth.Value : 0.3f;
            // A little above the surface still counts: the stream comes down onto it.
            return p.y <= level + 0.5f && depth >= min;
        }
    }

    public static class ZdoKeys
    {
        // A flag set under either the current key or the key an older build wrote.
        public static bool Bool(ZDO z, string key, string oldKey)
        {
            if (z == null) return false;
            if (z.GetBool(key, false)) return true;
            return !string.IsNullOrEmpty(oldKey) && z.GetBool(oldKey, false);
        }
    }

    public class SenderThrottle
    {
        // How many senders are remembered, and why the last call was allowed or refused.
        public int Count;
        public string LastReason = "";

        private readonly float _seconds;
        private readonly Dictionary<long, float> _last = new Dictionary<long, float>();

        public SenderThrottle(float seconds)
        {
            _seconds = seconds;
        }

        // One request per sender per `seconds`; senders quiet for a minute are forgotten.
        public bool Allow(long sender, float now)
        {
            if (_last.Count > 64)
            {
                var stale = new List<long>();
                foreach (var kv in _last)
                    if (now - kv.Value > 60f) stale.Add(kv.Key);
                foreach (long s in stale) _last.Remove(s);
            }
            float last;
            bool allow = !_last.TryGetValue(sender, out last) || now - last >= _seconds || now < last;
            if (allow)
            {
                _last[sender] = now;
                LastReason = "sender " + sender + " allowed";
            }
            else
            {
                LastReason = "sender " + sender + " throttled (" + (now - last).ToString("0.00") + " s after the last, minimum " + _seconds.ToString("0.00") + " s)";
            }
            Count = _last.Count;
            return allow;
        }
    }
}
