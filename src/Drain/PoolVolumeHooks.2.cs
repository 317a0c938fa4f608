using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // The per-volume glue, hooked into DrainTarPit's pool events: a volume's ZNetView is
    // handed in (the deposit RPC registers here), the per-frame update drives the pool work,
    // and destruction cleans up. The LiquidVolume.UpdateHeights Harmony seam below is the
    // wall writer.
    internal static class PoolVolumeHooks
    {
        internal static int Install()
        {
            // Each call subscribes the handlers again, so Install must run once.
            DrainTarPit.PoolHooks.VolumeRegister += Register;
            DrainTarPit.PoolHooks.VolumeUpdate += Update;
            DrainTarPit.PoolHooks.VolumeDestroyed += Destroyed;
            ModLog.Verbose("PoolVolumeHooks: deposit RPC, per-frame pool work and clean-up hooked into DrainTarPit");
            return 3;
        }

        private static void Register(LiquidVolume vol, ZNetView nv)
        {
            // The RPC name must match the one Send invokes. The handler captures this volume.
            nv.Register<ZPackage>("DTP_Deposit", (sender, pkg) => TarPitDeposit.OnDepositRequest(vol, sender, pkg));
            ModLog.Verbose($"PoolVolumeHooks: deposit RPC registered on '{vol.name}' @ {vol.transform.position:0}");
        }

        // Per-frame pool work for a volume whose grid is up: deferred deposits, the debug
        // ledger, the runoff clean-up and the pump-pool marker.
        private static void Update(LiquidVolume v)
        {
            if (TarPitDeposit.PendingDeposits.Count > 0) TarPitDeposit.FlushDeposits(v);
            if (TarPitLedger.Books.Count > 0) TarPitLedger.Tick(v);
            // The clean-up destroys through ZNetScene, so it waits until one exists.
            if (ZNetScene.instance != null) RunoffCleanup.Tick(v);
            // Stamped every frame, so new pump pools show sides without a rebuild.
            if (v.m_liquidType == LiquidType.Tar && DrainTarPit.Drain.TarPits.IsPumpPool(v))
                Visuals.PoolMesh.MarkPumpPool(v);
            float next;
            // A missing timer leaves next at 0, giving the default 0.15 s share.
            if (!PoolFilms.ShedTimers.TryGetValue(v, out next) || Time.time >= next)
            {
                // The time since the last shed, capped at 0.6 s. For example, last run at 10.0
                // (next 10.15) and now 10.40 gives 0.40. After a 2 s stall it gives 0.6.
                float avail = next > 0f ? Mathf.Min(0.6f, Time.time - (next - 0.15f)) : 0.15f;
                PoolFilms.ShedTimers[v] = Time.time + 0.15f;
                PoolFilms.ShedFilms(v, avail);   // 0.15 s high-frequency ticker, capped refill
            }
        }

        // The volume is gone: drop every per-volume record.
        private static void Destroyed(LiquidVolume v)
        {
            // Every per-volume dictionary must be cleared here, or destroyed volumes stay
            // referenced.
            TarPitWalls.Memos.Remove(v);
            TarPitDeposit.PendingDeposits.Remove(v);
            PoolFilms.ShedTimers.Remove(v);
            TarPitStats.Budgets.Remove(v);
            TarPitLedger.Destroyed(v);
            RunoffCleanup.Forget(v);
            Visuals.PoolMesh.Forget(v);
        }

        // Our wall pass rides the end of vanilla's own UpdateHeights, under the grid lock so
        // both passes commit one consistent grid.
        [HarmonyPatch(typeof(LiquidVolume), "UpdateHeights")]
        private static class Patch_UpdateHeights
        {
            // The grid lock is taken here and released by the finalizer, so vanilla's grid
            // read runs under it.
            private static void Prefix(LiquidVolume __instance, out object __state)
            {
                // A null state means no lock was taken, and the finalizer then does nothing.
                __state = null;
                try
                {
                    // The lock is only taken for liquid pump pools with walls on. A throw here is
                    // logged and vanilla still runs.
                    if (ModSettings.PoolWalls.Value && DrainTarPit.Drain.TarPits.IsLiquid(__instance)
                        && DrainTarPit.Drain.TarPits.IsPumpPool(__instance))
                        __state = DrainTarPit.Drain.TarPits.Hold(__instance);
                }
                catch (System.Exception ex) { ModLog.VerboseWarn("UpdateHeights lock: " + ex.Message); }
            }

            /// <summary>
            /// Harmony runs finalizers after the postfixes and also on a throw, so the lock spans
            /// the wall pass and is released on every path.
            /// </summary>
            private static void Finalizer(object __state) { (__state as System.IDisposable)?.Dispose(); }

            // Postfix: one guard per step.
            private static void Postfix(LiquidVolume __instance)
            {
                // Each step has its own try, so one failing step does not skip the rest.
                try { TarPitWalls.FixMissedHeights(__instance); }
                catch (System.Exception ex) { ModLog.VerboseWarn("FixMissedHeights: " + ex.Message); }
                // Walls are skipped only when IsSynthetic answers and reports the pool as not
                // synthetic.
                if (!WaterAndTarPools.Debug.PoolTankTests.IsSynthetic(__instance, out bool synth) || synth)
                    try { TarPitWalls.ApplyWalls(__instance); }
                    catch (System.Exception ex) { ModLog.VerboseWarn("ApplyWalls: " + ex.Message); }
                try { WaterAndTarPools.Debug.PoolTankTests.ApplySynthetic(__instance); }
                catch (System.Exception ex) { ModLog.VerboseWarn("PoolTankTests.ApplySynthetic: " + ex.Message); }
            }
        }
    }
}
