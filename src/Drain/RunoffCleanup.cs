/*
 * Tracks runoff pools and removes them once they are nearly empty. MarkRunoff sets the flag on a
 * volume's ZDO and stamps the time; Touched refreshes that stamp. Tick is called per frame per
 * volume but checks each volume at most once every CheckEvery seconds. On the ZDO owner, it
 * destroys a flagged volume untouched for Grace seconds, with ready heights and grid, that holds
 * under MinKeep. Forget clears both dictionaries for a volume. RunoffMath holds the pure decision
 * on whether a runoff hop goes on.
 */
using System.Collections.Generic;
using DrainTarPit;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools.Drain
{
    // the mod's runoff pools carry a ZDO flag; the owner checks them every few
    // seconds and removes one once it was not touched for Grace seconds and
    // holds less than MinKeep m3
    internal static class RunoffCleanup
    {
        /// <summary>
        /// ZDO key of the runoff flag.
        /// </summary>
        public const string ZRunoff = "DTP_runoff";
        // the old build's flag, still read
        public const string ZRunoffOld = "TPD_runoff";
        public const float MinKeep = 1.0f;          // m3 - below this, the runoff pool is gone
        public const float Grace = 60f;             // s since last touched
        private const float CheckEvery = 5f;

        /// <summary>
        /// Local Time.time stamps. They are not shared over the network, so an owner that never saw
        /// MarkRunoff starts the clock at its first check.
        /// </summary>
        private static readonly Dictionary<LiquidVolume, float> LastTouched = new Dictionary<LiquidVolume, float>();
        /// <summary>
        /// Earliest time of the next check per volume.
        /// </summary>
        private static readonly Dictionary<LiquidVolume, float> NextCheck = new Dictionary<LiquidVolume, float>();

        internal static void MarkRunoff(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Every("RunoffCleanup.MarkRunoff", 2.0, "RunoffCleanup.MarkRunoff(v=" + v + ")");
            ZNetView nv = v != null ? TarPits.Nview(v) : null;
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("RunoffCleanup.MarkRunoff:34", 2.0, "RunoffCleanup.MarkRunoff: returns (line 34) - inputs (v=" + v + ")");
                return;
            }
            // The flag is stored on the ZDO, so other clients read it too; the touched stamp stays
            // local.
            nv.GetZDO().Set(ZRunoff, true);
            LastTouched[v] = Time.time;
        }

        internal static void Touched(LiquidVolume v)
        {
            if (v != null) LastTouched[v] = Time.time;
        }

        internal static void Forget(LiquidVolume v)
        {
            LastTouched.Remove(v);
            NextCheck.Remove(v);
        }

        internal static void Tick(LiquidVolume v)
        {
            float now = Time.time;
            float next;
            if (NextCheck.TryGetValue(v, out next) && now < next)
            {
                if (RuleLog.IsOn()) ModLog.Every("RunoffCleanup.Tick:48", 2.0, "RunoffCleanup.Tick: returns (line 48) - inputs (v=" + v + ")");
                return;
            }
            // Scheduled before the owner and flag tests, so unowned and unflagged volumes are also
            // looked at only every 5 s.
            NextCheck[v] = now + CheckEvery;

            ZNetView nview = TarPits.Nview(v);
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || nview.GetZDO() == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("RunoffCleanup.Tick:51", 2.0, "RunoffCleanup.Tick: returns (line 51) - inputs (v=" + v + ")");
                return;
            }
            // Either the current key or ZRunoffOld marks a runoff pool.
            if (!ZdoKeys.Bool(nview.GetZDO(), ZRunoff, ZRunoffOld))
            {
                if (RuleLog.IsOn()) ModLog.Every("RunoffCleanup.Tick:51", 2.0, "RunoffCleanup.Tick: returns (line 51) - inputs (v=" + v + ")");
                return;
            }

            float last;
            // The first sight of a flagged pool starts its grace period. Example: first check at
            // 100 means no removal before 160; with the 5 s checks it comes at about 160 to 165.
            if (!LastTouched.TryGetValue(v, out last))
            {
                LastTouched[v] = now;
                if (RuleLog.IsOn()) ModLog.Every("RunoffCleanup.Tick:53", 2.0, "RunoffCleanup.Tick: returns (line 53) - inputs (v=" + v + ")");
                return;
            }
            // Waits for heights and a valid grid, so TotalVolume reads real data.
            if (now - last < Grace || !TarPits.HeightsReady(v) || !TarPoolDiagnostics.GridIsValid(v))
            {
                if (RuleLog.IsOn()) ModLog.Every("RunoffCleanup.Tick:54", 2.0, "RunoffCleanup.Tick: returns (line 54) - inputs (v=" + v + ")");
                return;
            }

            float vol = TarPits.TotalVolume(v);
            // A NaN volume keeps the pool.
            if (float.IsNaN(vol) || vol >= MinKeep)
            {
                if (RuleLog.IsOn()) ModLog.Every("RunoffCleanup.Tick:56", 2.0, "RunoffCleanup.Tick: returns (line 56) - inputs (v=" + v + ")");
                return;
            }

            // gone: endpoints first, then the pool
            foreach (string step in TarPitTracking.ReleaseAll(v)) ModLog.Info("Runoff pool " + v.name + ": " + step);
            ModLog.Info("Runoff pool " + v.name + " @ " + v.transform.position.ToString("0")
                + " removed: it kept only " + vol.ToString("0.00") + " m3 (< " + MinKeep + " m3) - the runoff vanished at the ground");
            // Forget runs before Destroy; the Destroyed hook calls it again, which is harmless on
            // missing keys.
            Forget(v);
            ZNetScene.instance.Destroy(v.gameObject);
        }
    }

    // the runoff pool's reach, pure: a runoff hop goes on unless it lands more
    // than MaxRunoffDistance from where it was poured, does not get further
    // from there than the previous hop by more than BackflowMargin, or has
    // reached the sea
    internal static class RunoffMath
    {
        // measured from where the first arc was poured, in metres - the reach
        // of a runoff pool
        public const float MaxRunoffDistance = 20f;
        // a hop that advances the pool by no more than this counts as backflow
        public const float BackflowMargin = 0.25f;

        /// <summary>
        /// Returns true when the hop goes on, with why empty. Otherwise why gives the reason.
        /// Checks run in order: reach, backflow, sea. The reachedSea callback is invoked only once
        /// the first two pass. Example: farPrev 8 and farInto 8.2 stop, since 8.2 ≤ 8.25. farInto
        /// 21 always stops. farInto 9 goes on to the sea test.
        /// </summary>
        public static bool Decide(float farInto, float farPrev, System.Func<bool> reachedSea, out string why)
        {
            if (RuleLog.IsOn()) RuleLog.Every("RunoffMath.Decide", 2.0, "RunoffMath.Decide(farInto=" + farInto + ", farPrev=" + farPrev
                + ", reachedSea=" + reachedSea + ")");
            if (farInto > MaxRunoffDistance)
            {
                why = "stops " + farInto.ToString("0.0") + " m from where it was poured (limit " + MaxRunoffDistance + " m) - vanishes at the ground";
                if (RuleLog.IsOn()) RuleLog.Every("RunoffMath.Decide:22", 2.0, "RunoffMath.Decide: returns false (line 22) - inputs (farInto=" + farInto + ", farPrev=" + farPrev
                + ", reachedSea=" + (reachedSea) + ")");
                return false;
            }
            if (farInto <= farPrev + BackflowMargin)
            {
                why = "would flow back towards where it was poured - vanishes here";
                if (RuleLog.IsOn()) RuleLog.Every("RunoffMath.Decide:23", 2.0, "RunoffMath.Decide: returns false (line 23) - inputs (farInto=" + farInto + ", farPrev=" + farPrev
                + ", reachedSea=" + (reachedSea) + ")");
                return false;
            }
            if (reachedSea != null && reachedSea())
            {
                why = "reached the sea / a river - joins it";
                if (RuleLog.IsOn()) RuleLog.Every("RunoffMath.Decide:24", 2.0, "RunoffMath.Decide: returns false (line 24) - inputs (farInto=" + farInto + ", farPrev=" + farPrev
                + ", reachedSea=" + (reachedSea) + ")");
                return false;
            }
            why = "";
            if (RuleLog.IsOn()) RuleLog.Every("RunoffMath.Decide:26", 2.0, "RunoffMath.Decide: returns true (line 26) - inputs (farInto=" + farInto + ", farPrev=" + farPrev
                + ", reachedSea=" + (reachedSea) + ")");
            return true;
        }
    }
}
