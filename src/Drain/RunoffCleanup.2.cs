using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // A pool spawned by our own runoff that still keeps less than MinKeep after the grace
    // period -> Destroy, instead of becoming a permanent decorative pool on the ground away
    // from where it was poured.
    internal static class RunoffCleanup
    {
        // The mark: one long-lived flag on a pool's own ZDO that a basin pour continued
        // into (the clean-up works off the ZDO).
        public const string ZRunoff = "DTP_runoff";
        // The pre-rename key: continued overflow pools spawned by older versions keep
        // carrying it, and the clean-up counts it as ours.
        public const string ZRunoffOld = "TPD_runoff";
        /// <summary>
        /// In m3.
        /// </summary>
        public const float MinKeep = 1f;       // below this a grace-old marked pool dries up
        /// <summary>
        /// In seconds since the mark, the last deposit, or the owner first seeing the pool.
        /// </summary>
        public const float Grace = 60f;         // kept runoff this old is the game's call
        private const float CheckEvery = 5f;
        /// <summary>
        /// Held in memory only, so after a reload the grace starts again.
        /// </summary>
        private static readonly Dictionary<LiquidVolume, float> LastTouched = new Dictionary<LiquidVolume, float>();
        private static readonly Dictionary<LiquidVolume, float> NextCheck = new Dictionary<LiquidVolume, float>();

        // The owner marks its own freshly spawned continuation pools.
        internal static void MarkRunoff(LiquidVolume v)
        {
            ZNetView nv = v != null ? DrainTarPit.Drain.TarPits.Nview(v) : null;
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return;
            // The flag lives on the ZDO, so it survives an owner change and a reload.
            nv.GetZDO().Set(ZRunoff, true);
            LastTouched[v] = Time.time;
        }

        /// <summary>
        /// Every deposit restarts the grace, so a pool that is still being fed is never removed.
        /// </summary>
        internal static void Touched(LiquidVolume v) { if (v != null) LastTouched[v] = Time.time; }
        internal static void Forget(LiquidVolume v) { LastTouched.Remove(v); NextCheck.Remove(v); }

        // Owner only, throttled, grace-guarded.
        internal static void Tick(LiquidVolume v)
        {
            float now = Time.time;
            // Each volume is checked at most every 5 s. The next check is set before the owner
            // test, so non-owners are throttled too.
            if (NextCheck.TryGetValue(v, out float next) && now < next) return;
            NextCheck[v] = now + CheckEvery;
            ZNetView nv = DrainTarPit.Drain.TarPits.Nview(v);
            // Only the owner destroys, and only pools carrying either runoff key.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || nv.GetZDO() == null
                || !DrainTarPit.Drain.ZdoKeys.Bool(nv.GetZDO(), ZRunoff, ZRunoffOld)) return;
            // The grace clock starts when the owner first sees the marked pool (a loaded save
            // waits out the grace once more).
            if (!LastTouched.TryGetValue(v, out float since)) { LastTouched[v] = now; return; }
            if (now - since < Grace || !DrainTarPit.Drain.TarPits.HeightsReady(v)) return;
            if (!TarPoolDiagnostics.GridIsValid(v)) return;
            // NaN compares false with everything: a busted grid would fail "keeps at least
            // MinKeep" and this grace-checked clean-up would then destroy a full pool.
            float keep = DrainTarPit.Drain.TarPits.TotalVolume(v);
            // For example, 0.4 m3 left after 60 s removes the pool, while 1.0 m3 keeps it.
            if (float.IsNaN(keep) || keep >= MinKeep) return;
            // Release before the destroy: decay-to-zero destroys never ran the ledger, so
            // the 'kept' split of every pour into this pool would stay open forever.
            foreach (string line in DrainTarPit.Drain.TarPitTracking.ReleaseAll(v))
                ModLog.Info($"Runoff pool {v.name}: {line}");
            ModLog.Info($"Runoff pool {v.name} @ {v.transform.position:0} removed: it kept only {keep:0.00} m3 (< {MinKeep} m3) - the runoff vanished at the ground");
            // Our records are dropped before the destroy; the Destroyed hook's own Forget then
            // finds nothing.
            Forget(v);
            ZNetScene.instance.Destroy(v.gameObject);
        }
    }
}
