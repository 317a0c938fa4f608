/*
 * Carries poured liquid into a pool's height grid, routing it through the pool owner.
 * RequestDeposit sends a DTP_Deposit RPC right away when the pool's RPCs are registered. Otherwise
 * it starts a coroutine that waits up to RegisterWaitSeconds for registration. On the owner,
 * OnDepositRequest validates and caps the request. DepositLocal then fills the basin, hands liquid
 * that reaches the grid edge to TarPool.Continue, and records budgets and the ledger. Deposits
 * that arrive before the pool's heights are ready are queued in PendingDeposits and replayed by
 * FlushDeposits from the per-frame pool hook.
 */
using System.Collections;
using System.Collections.Generic;
using DrainTarPit;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Drain
{
    internal static class TarPitDeposit
    {
        // How long a deposit waits for the pool's RPCs to be registered.
        const float RegisterWaitSeconds = 3f;

        /// <summary>
        /// One queued deposit, holding the arguments DepositLocal needs to replay it.
        /// </summary>
        internal struct Dep { public Vector3 At, Origin; public float Volume; public int Hop; }
        internal static readonly Dictionary<LiquidVolume, List<Dep>> PendingDeposits = new Dictionary<LiquidVolume, List<Dep>>();
        /// <summary>
        /// A single throttle shared by all pools, so its per-sender memory spans every pool.
        /// </summary>
        static readonly SenderThrottle DepositThrottle = new SenderThrottle(0.2f);

        // hop = flow steps taken, origin = where the water started its spread chain.
        public static void RequestDeposit(LiquidVolume v, Vector3 at, float volume, int hop = 0, Vector3? origin = null)
        {
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid())
            {
                ModLog.Verbose("Deposit of " + volume.ToString("0.000") + " m3 not sent: the pool has no valid ZNetView");
                return;
            }
            // RPC registration is delegated to DrainTarPit.
            if (TarPitHooks.TryRegister(v))
                Send(nv, at, volume, hop, origin.GetValueOrDefault(at));
            else if (Plugin.Instance == null)
                ModLog.Warn("Deposit of " + volume.ToString("0.000") + " m3 lost: pool RPCs not registered and no plugin to wait with");
            else
            {
                ModLog.Verbose("Pit " + v.name + ": RPCs not registered yet, deposit of " + volume.ToString("0.000") + " m3 waits for them");
                // The coroutine captures the arguments now, with origin defaulted to the landing
                // point, and sends them only after registration.
                Plugin.Instance.RunCoroutine(SendWhenRegistered(v, at, volume, hop, origin.GetValueOrDefault(at)));
            }
        }

        static IEnumerator SendWhenRegistered(LiquidVolume v, Vector3 at, float volume, int hop, Vector3 origin)
        {
            float until = Time.time + RegisterWaitSeconds;
            int frames = 0;
            // Polls once per frame and stops early on registration or when the pool is destroyed,
            // which Unity reports as null.
            while (v != null && !TarPitHooks.TryRegister(v) && Time.time < until)
            { frames++; yield return null; }
            ZNetView nv = v != null ? TarPits.Nview(v) : null;
            // Rechecks everything after the loop, because it also ends on timeout or destruction.
            if (v == null || !TarPitHooks.TryRegister(v) || nv == null || !nv.IsValid())
            {
                ModLog.Warn("Deposit of " + volume.ToString("0.000") + " m3 lost: the pool " +
                            (v == null ? "was destroyed" : "never registered its RPCs") +
                            " within " + RegisterWaitSeconds + " s");
                yield break;
            }
            ModLog.Verbose("Pit " + v.name + ": RPCs registered after " + frames + " frames, deposit of " + volume.ToString("0.000") + " m3 sent");
            Send(nv, at, volume, hop, origin);
        }

        static void Send(ZNetView nv, Vector3 at, float volume, int hop, Vector3 origin)
        {
            // The write order at, volume, hop, origin must match the read order in
            // OnDepositRequest.
            ZPackage pkg = new ZPackage();
            pkg.Write(at);
            pkg.Write(volume);
            pkg.Write(hop);
            pkg.Write(origin);
            nv.InvokeRPC("DTP_Deposit", pkg);
            ModLog.Verbose("Deposit of " + volume.ToString("0.000") + " m3 (hop " + hop + ") sent to the pool owner, landing " + at.ToString("0.0"));
        }

        internal static void OnDepositRequest(LiquidVolume v, long sender, ZPackage pkg)
        {
            Vector3 at = pkg.ReadVector3();
            float volume = pkg.ReadSingle();
            int hop = pkg.ReadInt();
            Vector3 origin = pkg.ReadVector3();
            string refusal = "Pit " + v.name + ": deposit request from " + sender + " (hop " + hop + ") refused, ";
            // Boundary validation: routed RPCs come from untrusted senders.
            if (float.IsNaN(volume) || float.IsInfinity(volume) || volume <= 0f)
            { ModLog.Verbose(refusal + "bad volume " + volume); return; }
            // Requests deeper than hop 7 are refused, which bounds how far a single pour can
            // chain.
            if (hop < 0 || hop > 7)
            { ModLog.Verbose(refusal + "hop out of range"); return; }
            if (float.IsNaN(at.x) || float.IsNaN(at.y) || float.IsNaN(at.z))
            { ModLog.Verbose(refusal + "landing point is NaN"); return; }
            // A first-hop request, or one with a NaN origin, measures its spread from its own
            // landing point.
            if (float.IsNaN(origin.x) || float.IsNaN(origin.z) || hop == 0)
                origin = at;
            // Cap the volume at one stroke.
            volume = Mathf.Min(volume, ModSettings.VolumePerStroke.Value * 1.01f + 0.001f);
            if (!TarPits.InGrid(v, TarPits.ToGrid(v, at)))
            { ModLog.Verbose(refusal + at.ToString("0.0") + " is outside the grid"); return; }
            // Unless the sender is this session, the request must come from a known peer whose
            // reference position lies within maxReach of the landing point; e.g. MaxChainPieces 10
            // gives 50 m.
            if (ZDOMan.instance == null || sender != ZDOMan.GetSessionID())
            {
                ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                float maxReach = ModSettings.MaxChainPieces.Value * 2.5f + 25f;
                if (peer == null || (peer.m_refPos - at).sqrMagnitude > maxReach * maxReach)
                { ModLog.Verbose(refusal + (peer == null ? "unknown peer" : "sender farther than " + maxReach.ToString("0") + " m")); return; }
            }
            // Only first-hop requests are throttled per sender.
            if (hop == 0)
            {
                // Unscaled time keeps the throttle independent of Time.timeScale.
                bool allowed = DepositThrottle.Allow(sender, Time.unscaledTime);
                ModLog.Verbose("Pit " + v.name + ": deposit request, " + DepositThrottle.LastReason +
                               " (" + DepositThrottle.Count + " senders remembered)");
                if (!allowed) return;
            }
            DepositLocal(v, at, volume, hop, origin);
        }

        // Owner-side deposit: the whole amount enters the grid at the impact cell and the
        // pool's flow is boosted; whatever reaches the grid edge is handed to TarPool,
        // which continues it into the next pool or drops it.
        public static void DepositLocal(LiquidVolume v, Vector3 at, float volume, int hop = 0, Vector3? origin = null)
        {
            ZNetView nv = TarPits.Nview(v);
            // Only the owner writes the grid; a call on a non-owner returns without queuing
            // anything.
            if (v == null || nv == null || !nv.IsValid() || !nv.IsOwner() || volume <= 0f) return;
            if (!TarPits.HeightsReady(v))
            {
                List<Dep> pend;
                // Queued deposits keep their hop and origin, and FlushDeposits replays them
                // through this method once heights are ready.
                if (!PendingDeposits.TryGetValue(v, out pend)) PendingDeposits[v] = pend = new List<Dep>();
                pend.Add(new Dep { At = at, Origin = origin.GetValueOrDefault(at), Volume = volume, Hop = hop });
                return;
            }

            float before, after;
            HeightField.FillResult fill;
            // Measuring before and after inside one hold makes after − before the change caused by
            // this fill alone, which the ledger records.
            using (TarPits.Hold(v))
            {
                before = TarPits.TotalVolume(v);
                fill = TarPitFlood.FillBasin(v, at, volume);
                after = TarPits.TotalVolume(v);
            }
            // Every deposit restarts the runoff grace period, including one the fill could not
            // place.
            RunoffCleanup.Touched(v);
            if (fill == null)
            {
                ModLog.Warn("Pit " + v.name + ": deposit of " + volume.ToString("0.00") + " m3 skipped, the grid is not usable");
                return;
            }

            // Area of one grid cell.
            float areaPerCell = v.m_scale * v.m_scale;
            // Converts the fill's per-cell amounts to m3; e.g. m_scale 0.5 gives a cell area of
            // 0.25, so a Kept of 2 becomes 0.5 m3.
            float kept = fill.Kept * areaPerCell;
            float toEdge = fill.ToEdge * areaPerCell;
            float rim = fill.RimRemoved * areaPerCell;
            float overflow = fill.OverflowRemoved * areaPerCell;
            float unplaced = fill.Unplaced * areaPerCell;
            // When no edge cell was recorded, the continuation starts from the landing point.
            Vector3 edgeAt = fill.EdgeCell >= 0 ? TarPitFlood.CellWorld(v, fill.EdgeCell) : at;
            // Continuation needs more than 0.05 m3 at the edge, goes one hop further, and keeps
            // the chain's origin; any edge amount Continue does not take is counted as lost.
            bool picked = toEdge > 0.05f && TarPool.Continue(v, edgeAt, toEdge, hop + 1, origin.GetValueOrDefault(at), at);
            float excessPicked = picked ? toEdge : 0f;
            float excessLost = picked ? 0f : toEdge;
            // Budget fields accumulate over every deposit into this pool until the volume's entry
            // is removed on destruction.
            TarPitStats.Budget budget = TarPitStats.BudgetOf(v);
            budget.Poured += volume;
            budget.Stayed += kept;
            budget.Inner += fill.OtherBasins * areaPerCell;
            budget.OutsideRim += fill.Outside * areaPerCell;
            budget.Edge += toEdge;
            budget.Thin += overflow;
            budget.RimRemoved += rim;
            budget.Lost += unplaced;
            if (kept > 0f)
            {
                TarPits.FDirty.SetValue(v, true);                   // shaders recompute this pool
                TarPits.FNeedsSaving.SetValue(v, true);             // volume survives a logout
                TarPitFlow.BoostFlow(v);
            }
            TarPitLedger.Checkpoint(v, "deposit", before, after,
                "(poured " + volume.ToString("0.000") + " m3, hop " + hop + ")");
            TarPitLedger.Stroke(v, hop, volume, fill, areaPerCell, excessPicked, excessLost, after - before);
            ModLog.Verbose("Pit " + v.name + ": " + kept.ToString("0.00") + " of " + volume.ToString("0.00") + " m3 stayed" +
                           (toEdge > 0.01f ? ", " + toEdge.ToString("0.00") + " m3 reached the edge of the grid" +
                           (picked ? " (continues into the next pool)" : " (discarded)") : "") +
                           (rim > 0.01f ? ", " + rim.ToString("0.00") + " m3 removed at the rim" : "") +
                           (overflow > 0.01f ? ", " + overflow.ToString("0.00") + " m3 ran over the rim (not tracked)" : ""));
            TarPitStats.LastDeposit = Time.time.ToString("0") + "s: " + kept.ToString("0.00") + " of " + volume.ToString("0.00") + " m3 stayed " +
                "(landing basin " + (fill.Retained * areaPerCell).ToString("0.00") + ", inner dips " + (fill.OtherBasins * areaPerCell).ToString("0.00") +
                ", outside the rim " + (fill.Outside * areaPerCell).ToString("0.00") + "), " + toEdge.ToString("0.00") + " m3 reached the grid edge, " + rim.ToString("0.00") +
                " m3 removed at the rim, " + overflow.ToString("0.00") + " m3 ran over the rim (thin, not tracked), " + unplaced.ToString("0.00") +
                " m3 unplaced (hop " + hop + ")";
            TarPitStats.LastDiag = TarPitFlood.Diag;
            if (ModSettings.DebugLog.Value)
                ModLog.Info("Pit " + v.name + " deposit: " + TarPitStats.LastDeposit + " | " + TarPitFlood.Diag);
        }

        // Called from the per-frame pool hook: deposits that arrived before the pool's
        // heights were ready are written once they are.
        internal static void FlushDeposits(LiquidVolume v)
        {
            // Fast exit when no pool has anything queued.
            if (PendingDeposits.Count == 0) return;
            List<Dep> pend;
            if (!PendingDeposits.TryGetValue(v, out pend) || !TarPits.HeightsReady(v)) return;
            ZNetView nv = TarPits.Nview(v);
            // Non-owners leave the queue in place for a later update.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            // The entry is removed before replaying, so a deposit that DepositLocal queues again
            // goes into a fresh list rather than the one being iterated.
            PendingDeposits.Remove(v);
            foreach (Dep d in pend)
                DepositLocal(v, d.At, d.Volume, d.Hop, d.Origin);
        }
    }
}
