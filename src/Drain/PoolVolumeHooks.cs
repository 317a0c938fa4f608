/*
 * Hooks per-volume work into DrainTarPit's PoolHooks events and patches
 * LiquidVolume.UpdateHeights. Register adds the deposit RPC to each volume's ZNetView. Update runs
 * deposit flushes, ledger ticks, runoff clean-up, pump-pool marking and film shedding every frame.
 * Destroyed removes the volume from every per-volume dictionary, so none of them keeps a dead key.
 * The UpdateHeights patch takes the volume's lock in a Prefix and releases it in a Finalizer. In
 * between, it runs height fixes, walls and synthetic volumes, each caught separately so one
 * failure does not stop the others.
 */
using System.Collections.Generic;
using DrainTarPit;
using DrainTarPit.Drain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools.Drain
{
    // the prefab-volume half of the hook set: every LiquidVolume gets the
    // deposit RPC, a per-frame tick and a clean-up when destroyed. Install
    // hands these to DrainTarPit.PoolHooks as callbacks.
    internal static class PoolVolumeHooks
    {
        /// <summary>
        /// Subscribes the three handlers and returns their count, 3, for the caller's log.
        /// </summary>
        internal static int Install()
        {
            PoolHooks.VolumeRegister += Register;
            PoolHooks.VolumeUpdate += Update;
            PoolHooks.VolumeDestroyed += Destroyed;

            int handlers = 3; // deposit RPC + pool/film work + drain-side clean-up
            ModLog.Verbose("PoolVolumeHooks.Install: deposit RPC, per-frame pool work and clean-up hooked into DrainTarPit, returns " + handlers);
            return handlers;
        }

        private static void Register(LiquidVolume vol, ZNetView nv)
        {
            // The handler captures vol, so each volume's RPC forwards requests together with that
            // volume.
            nv.Register<ZPackage>("DTP_Deposit", (sender, pkg) => TarPitDeposit.OnDepositRequest(vol, sender, pkg));
            ModLog.Verbose("PoolVolumeHooks: deposit RPC registered on '" + vol.name + "' @ " + vol.transform.position.ToString("0"));
        }

        private static void Update(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Every("PoolVolumeHooks.Update", 2.0, "PoolVolumeHooks.Update(v=" + v + ")");
            // Apply local delayed deposits
            if (TarPitDeposit.PendingDeposits.Count > 0) TarPitDeposit.FlushDeposits(v);
            if (TarPitLedger.Books.Count > 0) TarPitLedger.Tick(v);
            // the runoff clean-up: only in a world
            if (ZNetScene.instance != null) RunoffCleanup.Tick(v);
            // a tar pump pool gets its look from here as well
            if (v.m_liquidType == LiquidType.Tar && TarPits.IsPumpPool(v)) PoolMesh.MarkPumpPool(v);
            // sliding films: shed every 0.15 s
            float nextShed;
            // For a volume seen for the first time, TryGetValue leaves nextShed at 0, so shedding
            // runs on its first frame.
            PoolFilms.ShedTimers.TryGetValue(v, out nextShed);
            if (Time.time >= nextShed)
            {
                // nextShed − 0.15 is when the last shed ran, so dt is the real time since then,
                // capped at 0.6 after a long gap. Example: last shed at 10.00 (nextShed 10.15) and
                // now 10.20 give dt 0.20. The first shed uses 0.15.
                float dt = nextShed > 0f ? Mathf.Min(0.6f, Time.time - (nextShed - 0.15f)) : 0.15f;
                PoolFilms.ShedTimers[v] = Time.time + 0.15f;
                PoolFilms.ShedFilms(v, dt);
            }
        }

        // drops every per-volume record of the destroyed volume
        private static void Destroyed(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolVolumeHooks.Destroyed(v=" + v + ")");
            TarPitWalls.Memos.Remove(v);
            TarPitDeposit.PendingDeposits.Remove(v);
            PoolFilms.ShedTimers.Remove(v);
            TarPitStats.Budgets.Remove(v);
            TarPitLedger.Destroyed(v);
            RunoffCleanup.Forget(v);
            PoolMesh.Forget(v);
        }

        // a pump pool's height update runs under the volume's lock; afterwards
        // missed heights are fixed, the walls applied and synthetic volumes carved
        [HarmonyPatch(typeof(LiquidVolume), "UpdateHeights")]
        private static class Patch_UpdateHeights
        {
            /// <summary>
            /// A null __state tells the Finalizer that no lock is held. Exceptions are caught, so
            /// UpdateHeights still runs.
            /// </summary>
            private static void Prefix(LiquidVolume __instance, out System.IDisposable __state)
            {
                __state = null;
                try
                {
                    if (ModSettings.PoolWalls.Value && TarPits.IsLiquid(__instance) && TarPits.IsPumpPool(__instance))
                        __state = TarPits.Hold(__instance);
                }
                catch (System.Exception e) { if (RuleLog.IsOn()) ModLog.Warn("UpdateHeights lock: " + e.Message); }
            }
            // the lock is released even when UpdateHeights throws
            private static void Finalizer(System.IDisposable __state) { if (RuleLog.IsOn()) ModLog.Verbose("Patch_UpdateHeights.Finalizer(__state=" + __state + ")"); if (__state != null) __state.Dispose(); }

            /// <summary>
            /// Harmony runs the Postfix before the Finalizer, so when the Prefix took the lock,
            /// these steps also run under it.
            /// </summary>
            private static void Postfix(LiquidVolume __instance)
            {
                try { TarPitWalls.FixMissedHeights(__instance); }
                catch (System.Exception e) { if (RuleLog.IsOn()) ModLog.Warn("FixMissedHeights: " + e.Message); }
                bool realWalls;
                // Walls are skipped only when IsSynthetic returns true with realWalls false.
                if (!WaterAndTarPools.Debug.PoolTankTests.IsSynthetic(__instance, out realWalls) || realWalls)
                    try { TarPitWalls.ApplyWalls(__instance); } catch (System.Exception e) { if (RuleLog.IsOn()) ModLog.Warn("ApplyWalls: " + e.Message); }
                // synthetic test volumes: their heights are applied after the real pass
                try { WaterAndTarPools.Debug.PoolTankTests.ApplySynthetic(__instance); } catch (System.Exception e) { if (RuleLog.IsOn()) ModLog.Warn("PoolTankTests.ApplySynthetic: " + e.Message); }
            }
        }
    }
}
