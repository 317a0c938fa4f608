/*
 * Wires this mod's per-pool work into the volume events raised by PoolHooks and into
 * LiquidVolume.UpdateHeights. Install subscribes three handlers. The first registers the deposit
 * RPC on a volume's ZNetView. The second runs deferred deposits, ledger ticks, runoff cleanup,
 * mesh marking and film shedding on each update. The third drops the volume's entries from the
 * per-volume tables when it is destroyed. The Harmony patch holds the pool's cached state across
 * the game's height update, then applies walls and synthetic tank data.
 */
using System;
using System.Collections.Generic;
using DrainTarPit;
using DrainTarPit.Drain;
using HarmonyLib;
using UnityEngine;
using WaterAndTarPools.Debug;
using WaterAndTarPools.Logging;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools.Drain
{
    internal static class PoolVolumeHooks
    {
        internal static int Install()
        {
            PoolHooks.VolumeRegister += (vol, nv) =>
            {
                // The lambda captures vol, so a request arriving on this ZNetView always deposits
                // into this same pool.
                nv.Register<ZPackage>("DTP_Deposit", (sender, pkg) => TarPitDeposit.OnDepositRequest(vol, sender, pkg));
                ModLog.Verbose("PoolVolumeHooks: deposit RPC registered on '" + vol.name + "' @ " + vol.transform.position.ToString("0"));
            };
            PoolHooks.VolumeUpdate += vol =>
            {
                if (TarPitDeposit.PendingDeposits.Count > 0) TarPitDeposit.FlushDeposits(vol);
                if (TarPitLedger.Books.Count > 0) TarPitLedger.Tick(vol);
                if (ZNetScene.instance != null) RunoffCleanup.Tick(vol);
                if (vol.m_liquidType == LiquidType.Tar && TarPits.IsPumpPool(vol)) PoolMesh.MarkPumpPool(vol);
                // A volume with no timer yet reads 0, so it sheds on its first update with a 0.15
                // s gap.
                float nextShed; PoolFilms.ShedTimers.TryGetValue(vol, out nextShed);
                if (Time.time >= nextShed)
                {
                    // Continuous shedding every 0.15 s: the frame's real gap (at most
                    // 0.6 s) sheds the flow since the last run.
                    float gap = nextShed > 0f ? Mathf.Min(0.6f, Time.time - (nextShed - 0.15f)) : 0.15f;
                    PoolFilms.ShedTimers[vol] = Time.time + 0.15f;
                    PoolFilms.ShedFilms(vol, gap);
                }
            };
            PoolHooks.VolumeDestroyed += vol =>
            {
                // Each table keyed by volume drops its entry here; a new per-volume table needs
                // its own line, or it keeps destroyed volumes as keys.
                TarPitWalls.Memos.Remove(vol);
                TarPitDeposit.PendingDeposits.Remove(vol);
                PoolFilms.ShedTimers.Remove(vol);
                TarPitStats.Budgets.Remove(vol);
                TarPitLedger.Destroyed(vol);
                RunoffCleanup.Forget(vol);
                PoolMesh.Forget(vol);
            };
            ModLog.Verbose("PoolVolumeHooks: deposit RPC, per-frame pool work and clean-up hooked into DrainTarPit");
            return 3;
        }

        [HarmonyPatch(typeof(LiquidVolume), "UpdateHeights")]
        static class Patch_UpdateHeights
        {
            // Drain one cached body state instead of resnapshotting for every wall write.
            // Runs inside game UpdateHeights; Finalizer releases even if the body throws.
            static void Prefix(LiquidVolume __instance, out object __state)
            {
                __state = null;
                try
                {
                    if (PoolSettings.PoolWalls.Value && TarPits.IsLiquid(__instance) &&
                        TarPits.IsPumpPool(__instance))
                        __state = TarPits.Hold(__instance);
                }
                catch (Exception e) { ModLog.VerboseWarn("UpdateHeights lock: " + e.Message); }
            }

            /// <summary>
            /// Harmony runs finalizers after postfixes, so the hold from Prefix stays open during
            /// the wall writes below and is released even when the original or Postfix throws.
            /// </summary>
            static void Finalizer(object __state)
            {
                if (__state is IDisposable held) held.Dispose();
            }

            static void Postfix(LiquidVolume __instance)
            {
                try { TarPitWalls.FixMissedHeights(__instance); }
                catch (Exception e) { ModLog.VerboseWarn("FixMissedHeights: " + e.Message); }
                // Walls are skipped only for a synthetic tank that reports itself as not real.
                if (!PoolTankTests.IsSynthetic(__instance, out bool real) || real)
                {
                    try { TarPitWalls.ApplyWalls(__instance); }
                    catch (Exception e) { ModLog.VerboseWarn("ApplyWalls: " + e.Message); }
                }
                try { PoolTankTests.ApplySynthetic(__instance); }
                catch (Exception e) { ModLog.VerboseWarn("PoolTankTests.ApplySynthetic: " + e.Message); }
            }
        }
    }
}
