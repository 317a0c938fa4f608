using System.Collections;
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // Deposit requests are sent to the owner of the pit, over a small RPC carrying the landing
    // point, the volume, the runoff hop and the pour's origin.
    //
    // The handler is hardened for hostile peers: every field and the sender are validated,
    // the landing point must lie on the pool's grid, the sender must be near it, bare pours
    // are throttled per sender, and volumes are clamped to the per-stroke ration.
    internal static class TarPitDeposit
    {
        private const float RegisterWaitSeconds = 3f;

        public static void RequestDeposit(LiquidVolume v, Vector3 at, float volume,
            int hop = 0, Vector3? origin = null)
        {
            ZNetView nv = DrainTarPit.Drain.TarPits.Nview(v);
            if (nv == null || !nv.IsValid())
            {
                ModLog.Verbose($"Deposit of {volume:0.000} m3 not sent: the pool has no valid ZNetView");
                return;
            }
            if (!DrainTarPit.Drain.TarPitHooks.TryRegister(v))
            {
                // The RPCs may not be registered yet on a pit's first rendered frames: wait
                // up to RegisterWaitSeconds rather than losing the pour. Any owner check
                // runs again at the deferred send.
                if (Plugin.Instance == null)
                {
                    ModLog.Warn($"Deposit of {volume:0.000} m3 lost: pool RPCs not registered and no plugin to wait with");
                    return;
                }
                ModLog.Verbose($"Pit {v.name}: RPCs not registered yet, deposit of {volume:0.000} m3 waits for them");
                // The origin is resolved now, so the deferred send carries the same one.
                Plugin.Instance.RunCoroutine(SendWhenRegistered(v, at, volume, hop, origin ?? at));
                return;
            }
            Send(nv, at, volume, hop, origin ?? at);
        }

        private static IEnumerator SendWhenRegistered(
            LiquidVolume v, Vector3 at, float volume, int hop, Vector3 origin)
        {
            float until = Time.time + RegisterWaitSeconds;
            int frames = 0;
            // Each try waits one frame. A destroyed Unity object compares equal to null and ends
            // the wait.
            while (v != null && !DrainTarPit.Drain.TarPitHooks.TryRegister(v) && Time.time < until)
            { frames++; yield return null; }
            ZNetView nv = v != null ? DrainTarPit.Drain.TarPits.Nview(v) : null;
            // The loop also ends on timeout, so registration is tested again before sending.
            if (v == null || !DrainTarPit.Drain.TarPitHooks.TryRegister(v) || nv == null || !nv.IsValid())
            {
                ModLog.Warn($"Deposit of {volume:0.000} m3 lost: the pool " +
                    $"{(v == null ? "was destroyed" : "never registered its RPCs")} within {RegisterWaitSeconds} s");
                yield break;
            }
            ModLog.Verbose($"Pit {v.name}: RPCs registered after {frames} frames, deposit of {volume:0.000} m3 sent");
            Send(nv, at, volume, hop, origin);
        }

        private static void Send(ZNetView nv, Vector3 at, float volume, int hop, Vector3 origin)
        {
            // The write order (Vector3, float, int, Vector3) must match the read order in
            // OnDepositRequest.
            var pkg = new ZPackage();
            pkg.Write(at);
            pkg.Write(volume);
            pkg.Write(hop);
            pkg.Write(origin);
            nv.InvokeRPC("DTP_Deposit", pkg);
            ModLog.Verbose($"Deposit of {volume:0.000} m3 (hop {hop}) sent to the pool owner, landing {at:0.0}");
        }

        internal static void OnDepositRequest(LiquidVolume v, long sender, ZPackage pkg)
        {
            Vector3 at = pkg.ReadVector3();
            float volume = pkg.ReadSingle();
            int hop = pkg.ReadInt();
            Vector3 origin = pkg.ReadVector3();
            string reject = $"Pit {v.name}: deposit request from {sender} (hop {hop}) refused, ";
            if (float.IsNaN(volume) || float.IsInfinity(volume) || volume <= 0f)
            { ModLog.Verbose(reject + $"bad volume {volume}"); return; }
            // Hops are accepted from 0 to 7 only.
            if (hop < 0 || hop > 7) { ModLog.Verbose(reject + "hop out of range"); return; }
            if (float.IsNaN(at.x) || float.IsNaN(at.y) || float.IsNaN(at.z))
            { ModLog.Verbose(reject + "landing point is NaN"); return; }
            // A bare throw (hop 0), or one without a usable origin, measures from its own landing
            // point.
            if (float.IsNaN(origin.x) || float.IsNaN(origin.z) || hop == 0) origin = at;   // bare throw
            // The volume is capped at one stroke plus 1% and 0.001 m3. A stroke of 0.5 gives a cap
            // of 0.506.
            volume = Mathf.Min(volume, DrainTarPit.ModSettings.VolumePerStroke.Value * 1.01f + 0.001f);   // hostile sender
            if (!DrainTarPit.Drain.TarPits.InGrid(v, DrainTarPit.Drain.TarPits.ToGrid(v, at)))
            { ModLog.Verbose(reject + $"{at:0.0} is outside the grid"); return; }
            // Requests from other peers must come from near the landing point, not anywhere.
            bool fromOwner = ZDOMan.instance != null && sender == ZDOMan.GetSessionID();
            if (!fromOwner)
            {
                ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                // For example, MaxChainPieces 10 gives 10 * 2.5 + 25 = 50 m.
                float reach = DrainTarPit.ModSettings.MaxChainPieces.Value * 2.5f + 25f;
                if (peer == null || (peer.m_refPos - at).sqrMagnitude > reach * reach)
                { ModLog.Verbose(reject + (peer == null ? "unknown peer" : $"sender farther than {reach:0} m")); return; }
            }
            // Only bare pours are throttled; runoff hops (hop >= 1) pass.
            if (hop == 0)
            {
                bool take = DepositThrottle.Allow(sender, Time.unscaledTime);
                ModLog.Verbose($"Pit {v.name}: deposit request, {DepositThrottle.LastReason} ({DepositThrottle.Count} senders remembered)");
                if (!take) return;
            }
            DepositLocal(v, at, volume, hop, origin);
        }

        public static void DepositLocal(LiquidVolume v, Vector3 at, float volume, int hop = 0, Vector3? origin = null)
        {
            ZNetView nv = DrainTarPit.Drain.TarPits.Nview(v);
            // Only the owner writes the grid. Calls on other peers drop the pour silently.
            if (v == null || nv == null || !nv.IsValid() || !nv.IsOwner() || volume <= 0f) return;
            if (!DrainTarPit.Drain.TarPits.HeightsReady(v))
            {
                // Update hook has not seeded the grid yet (first frames after reconnect):
                // ~1 frame delay beats crashing the deposit with TotalVolume == 0.
                if (!PendingDeposits.TryGetValue(v, out var pending))
                    PendingDeposits[v] = pending = new List<Dep>();
                // The origin is resolved when queued, so the replay keeps it.
                pending.Add(new Dep { At = at, Origin = origin ?? at, Volume = volume, Hop = hop });
                return;
            }
            float ledBefore, ledAfter;
            HeightField.FillResult res;
            // The totals before and after and the fill run under one lock, so the ledger's
            // difference is this pour alone.
            using (DrainTarPit.Drain.TarPits.Hold(v))
            {
                ledBefore = DrainTarPit.Drain.TarPits.TotalVolume(v);
                res = TarPitFlood.FillBasin(v, at, volume);
                ledAfter = DrainTarPit.Drain.TarPits.TotalVolume(v);
            }
            // Touched even when the fill fails, which restarts the runoff grace.
            RunoffCleanup.Touched(v);
            if (res == null)
            {
                ModLog.Warn($"Pit {v.name}: deposit of {volume:0.00} m3 skipped, the grid is not usable");
                return;
            }

            // Everything below is m3 through the cell area.
            float m2 = v.m_scale * v.m_scale;
            float kept = res.Kept * m2;
            float toEdge = res.ToEdge * m2;
            float removed = res.RimRemoved * m2;
            float thin = res.OverflowRemoved * m2;
            float unplaced = res.Unplaced * m2;
            // An EdgeCell of -1 means no edge cell, so the landing point is used.
            Vector3 edgeAt = res.EdgeCell >= 0 ? TarPitFlood.CellWorld(v, res.EdgeCell) : at;
            // Continue only runs above 0.05 m3. hop + 1 and the first origin travel along, so
            // RunoffMath measures from the first pour.
            bool spawned = toEdge > 0.05f && TarPool.Continue(v, edgeAt, toEdge, hop + 1, origin ?? at, at);
            // m3 accounting per bucket: what stayed, the inner basins, outside the rim, the
            // grid-edge spill, the thin overflow, the rim removal and what was never placed.
            TarPitStats.Budget bud = TarPitStats.BudgetOf(v);
            bud.Poured += volume;
            bud.Stayed += kept;
            bud.Inner += res.OtherBasins * m2;
            bud.OutsideRim += res.Outside * m2;
            bud.Edge += toEdge;
            bud.Thin += thin;
            bud.RimRemoved += removed;
            bud.Lost += unplaced;
            if (kept > 0f)
            {
                // Let vanilla's UpdateHeights rebuild and save the grid, and speed up the flow.
                DrainTarPit.Drain.TarPits.FDirty.SetValue(v, true);
                DrainTarPit.Drain.TarPits.FNeedsSaving.SetValue(v, true);
                DrainTarPit.Drain.TarPitFlow.BoostFlow(v);
            }
            // The ledger sees the totals before and after the flood.
            TarPitLedger.Checkpoint(v, "deposit", ledBefore, ledAfter,
                $"(poured {volume:0.000} m3, hop {hop})");
            // The edge spill is booked as moved on when a pool was spawned, and as discarded
            // otherwise.
            TarPitLedger.Stroke(v, new TarPitLedger.StrokeAmounts(hop, volume, m2,
                spawned ? toEdge : 0f, spawned ? 0f : toEdge, ledAfter - ledBefore), res);
            ModLog.Verbose($"Pit {v.name}: {kept:0.00} of {volume:0.00} m3 stayed" +
                (toEdge > 0.01f ? $", {toEdge:0.00} m3 reached the edge of the grid" +
                    (spawned ? " (continues into the next pool)" : " (discarded)") : "") +
                (removed > 0.01f ? $", {removed:0.00} m3 removed at the rim" : "") +
                (thin > 0.01f ? $", {thin:0.00} m3 ran over the rim (not tracked)" : ""));
            TarPitStats.LastDeposit =
                $"{Time.time:0}s: {kept:0.00} of {volume:0.00} m3 stayed (landing basin " +
                $"{res.Retained * m2:0.00}, inner dips {res.OtherBasins * m2:0.00}, outside " +
                $"the rim {res.Outside * m2:0.00}), {toEdge:0.00} m3 reached the grid edge, " +
                $"{removed:0.00} m3 removed at the rim, {thin:0.00} m3 ran over the rim " +
                $"(thin, not tracked), {unplaced:0.00} m3 unplaced (hop {hop})";
            TarPitStats.LastDiag = TarPitFlood.Diag;
            if (DrainTarPit.ModSettings.DebugLog.Value)
                ModLog.Info($"Pit {v.name} deposit: {TarPitStats.LastDeposit} | {TarPitFlood.Diag}");
        }

        /// <summary>
        /// Keyed by volume and cleared in PoolVolumeHooks.Destroyed.
        /// </summary>
        internal static readonly Dictionary<LiquidVolume, List<Dep>> PendingDeposits =
            new Dictionary<LiquidVolume, List<Dep>>();
        // Bare pours are throttled per sender at intake, 0.2 s apart.
        private static readonly DrainTarPit.Drain.SenderThrottle DepositThrottle = new DrainTarPit.Drain.SenderThrottle(0.2f);

        internal struct Dep { public Vector3 At; public Vector3 Origin; public float Volume; public int Hop; }

        // Deposits deferred until the grid was seeded: flush once the heights exist, on the owner.
        internal static void FlushDeposits(LiquidVolume v)
        {
            if (PendingDeposits.Count == 0 || !PendingDeposits.TryGetValue(v, out var pending)) return;
            if (!DrainTarPit.Drain.TarPits.HeightsReady(v)) return;
            ZNetView nv = DrainTarPit.Drain.TarPits.Nview(v);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // The entry is removed before replaying, so nothing appends to the list while it is
            // iterated.
            PendingDeposits.Remove(v);
            foreach (Dep d in pending)
                DepositLocal(v, d.At, d.Volume, d.Hop, d.Origin);
        }
    }
}
