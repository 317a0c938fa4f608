/*
 * Removes runoff pools that end up holding almost nothing. MarkRunoff flags a volume's ZDO and
 * starts its grace period, and Touched restarts that period on each deposit. Tick runs from the
 * per-frame pool hook, checks each volume at most every CheckEvery seconds, and acts only on the
 * owner. It destroys a flagged pool whose total stays under MinKeep once the grace period has
 * passed.
 */
using System.Collections.Generic;
using DrainTarPit.Drain;
using HarmonyLib;
using UnityEngine;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Drain
{
    internal static class RunoffCleanup
    {
        public const string ZRunoff = "DTP_runoff";
        /// <summary>
        /// Tick passes both keys to the flag lookup, so pools flagged under this name are still
        /// handled.
        /// </summary>
        public const string ZRunoffOld = "TPD_runoff";

        // A pour that barely registers is gone, not a standing pool on the ground.
        public const float MinKeep = 1f;

        // Fresh pours get time to flow and settle before cleanup may remove them.
        public const float Grace = 60f;

        const float CheckEvery = 5f;

        internal static void MarkRunoff(LiquidVolume v)
        {
            ZNetView nv = (v != null) ? TarPits.Nview(v) : null;
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return;
            nv.GetZDO().Set(ZRunoff, true);
            LastTouched[v] = Time.time;
        }

        internal static void Touched(LiquidVolume v) { if (v != null) LastTouched[v] = Time.time; }
        internal static void Forget(LiquidVolume v) { LastTouched.Remove(v); NextCheck.Remove(v); }

        static readonly Dictionary<LiquidVolume, float> LastTouched = new Dictionary<LiquidVolume, float>();
        static readonly Dictionary<LiquidVolume, float> NextCheck = new Dictionary<LiquidVolume, float>();

        internal static void Tick(LiquidVolume v)
        {
            float now = Time.time;
            float next;
            // NextCheck is set before any other test, so even non-owner or unflagged volumes are
            // examined only once every CheckEvery seconds.
            if (NextCheck.TryGetValue(v, out next) && now < next) return;
            NextCheck[v] = now + CheckEvery;

            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || nv.GetZDO() == null ||
                !ZdoKeys.Bool(nv.GetZDO(), ZRunoff, ZRunoffOld))
                return;
            float t;
            // A flagged pool with no recorded touch starts its grace period here rather than being
            // removed at once.
            if (!LastTouched.TryGetValue(v, out t)) { LastTouched[v] = now; return; }
            // Example: a deposit touching the pool at 100 s means no removal before 160 s, and
            // then only once its heights and grid are usable.
            if (now - t < Grace || !TarPits.HeightsReady(v) || !TarPoolDiagnostics.GridIsValid(v))
                return;
            float total = TarPits.TotalVolume(v);
            // A NaN total keeps the pool.
            if (float.IsNaN(total) || total >= MinKeep)
                return;

            // The runoff reached the ground and vanished there: release its tracking
            // entries and remove the pool.
            foreach (string line in TarPitTracking.ReleaseAll(v))
                ModLog.Info("Runoff pool " + v.name + ": " + line);
            ModLog.Info("Runoff pool " + v.name + " @ " + v.transform.position.ToString("0") +
                        " removed: it kept only " + total.ToString("0.00") + " m3 (< " + MinKeep +
                        " m3) - the runoff vanished at the ground");
            // Forget runs before Destroy so neither table keeps an entry for the removed volume.
            Forget(v);
            ZNetScene.instance.Destroy(v.gameObject);
        }
    }
}
