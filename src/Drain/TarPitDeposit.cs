/*
 * Carries pour requests to a pool's owning machine and applies them there. RequestDeposit sends a
 * DTP_Deposit RPC; if the pool's RPCs are not registered yet, a coroutine waits up to three
 * seconds for them. On the owner, OnDepositRequest validates and caps the request, checks the
 * sender's distance, throttles first-hop requests and calls DepositLocal. DepositLocal queues
 * deposits in PendingDeposits until the grid is ready, then fills the basin, passes spill-over
 * onward with hop+1, and updates budgets, the ledger and the logs. FlushDeposits replays the queue
 * once the grid is published.
 */
using System.Collections;
using System.Collections.Generic;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // How deposited liquid reaches the grid: every machine (client or pool owner) sends an RPC to the owner, the owner deposits locally.
    internal static class TarPitDeposit
    {
        // A deposit made before the pool's RPCs are registered waits this long for them instead of losing the volume.
        private const float RegisterWaitSeconds = 3f;

        /// <summary>
        /// hop counts how many pools this volume has already passed through. origin defaults to the
        /// landing point.
        /// </summary>
        public static void RequestDeposit(LiquidVolume v, Vector3 at, float volume, int hop = 0, Vector3? origin = null)
        {
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid()) { ModLog.Verbose("Deposit of " + volume.ToString("0.000") + " m3 not sent: the pool has no valid ZNetView"); return; }
            if (!TarPitHooks.TryRegister(v))
            {
                if (Plugin.Instance == null) { ModLog.Warn("Deposit of " + volume.ToString("0.000") + " m3 lost: pool RPCs not registered and no plugin to wait with"); return; }
                ModLog.Verbose("Pit " + v.name + ": RPCs not registered yet, deposit of " + volume.ToString("0.000") + " m3 waits for them");
                // origin is resolved here, so the waiting copy keeps the first landing point.
                Plugin.Instance.RunCoroutine(SendWhenRegistered(v, at, volume, hop, origin ?? at));
                return;
            }
            Send(nv, at, volume, hop, origin ?? at);
        }

        private static IEnumerator SendWhenRegistered(LiquidVolume v, Vector3 at, float volume, int hop, Vector3 origin)
        {
            float until = Time.time + RegisterWaitSeconds;
            int frames = 0;
            // Yields one frame per pass. The loop stops when the pool is destroyed, its RPCs
            // register, or the wait expires.
            while (v != null && !TarPitHooks.TryRegister(v) && Time.time < until) { frames++; yield return null; }
            ZNetView nv = v != null ? TarPits.Nview(v) : null;
            // All three exits of the loop lead here, so registration and the view are checked
            // again before sending.
            if (v == null || !TarPitHooks.TryRegister(v) || nv == null || !nv.IsValid()) { ModLog.Warn("Deposit of " + volume.ToString("0.000") + " m3 lost: the pool " + (v == null ? "was destroyed" : "never registered its RPCs") + " within " + RegisterWaitSeconds.ToString("0") + " s"); yield break; }
            ModLog.Verbose("Pit " + v.name + ": RPCs registered after " + frames + " frames, deposit of " + volume.ToString("0.000") + " m3 sent");
            Send(nv, at, volume, hop, origin);
        }

        private static void Send(ZNetView nv, Vector3 at, float volume, int hop, Vector3 origin)
        {
            ZPackage pkg = new ZPackage();
            // OnDepositRequest reads these fields back in this exact order: at, volume, hop,
            // origin.
            pkg.Write(at); pkg.Write(volume); pkg.Write(hop); pkg.Write(origin);
            nv.InvokeRPC("DTP_Deposit", pkg);
            ModLog.Verbose("Deposit of " + volume.ToString("0.000") + " m3 (hop " + hop + ") sent to the pool owner, landing " + at.ToString("0.0"));
        }

        /// <summary>
        /// Shared by every pool and consulted only for hop 0 requests.
        /// </summary>
        private static readonly SenderThrottle DepositThrottle = new SenderThrottle(0.2f);

        // A deposit that arrived before the pool's grid was ready.
        internal struct Dep { public Vector3 At; public Vector3 Origin; public float Volume; public int Hop; }
        /// <summary>
        /// Keyed by pool. FlushDeposits removes a pool's entry when it replays it.
        /// </summary>
        internal static readonly Dictionary<LiquidVolume, List<Dep>> PendingDeposits = new Dictionary<LiquidVolume, List<Dep>>();

        internal static void OnDepositRequest(LiquidVolume v, long sender, ZPackage pkg)
        {
            Vector3 at = pkg.ReadVector3();
            float volume = pkg.ReadSingle();
            int hop = pkg.ReadInt();
            Vector3 origin = pkg.ReadVector3();
            // Validate instead of trust: network input can carry garbage (NaN volume, out-of-range hop).
            string why = float.IsNaN(volume) || float.IsInfinity(volume) || volume <= 0f ? "bad volume " + volume.ToString() : hop < 0 || hop > 7 ? "hop out of range" : float.IsNaN(at.x) || float.IsNaN(at.y) || float.IsNaN(at.z) ? "landing point is NaN" : null;
            if (why == null)
            {
                // The origin is network input too.
                if (float.IsNaN(origin.x) || float.IsNaN(origin.z) || hop == 0) { origin = at; }
                // Caps the volume slightly above one stroke: with VolumePerStroke 2 the cap is
                // 2*1.01+0.001 = 2.021.
                volume = Mathf.Min(volume, DrainTarPit.ModSettings.VolumePerStroke.Value * 1.01f + 0.001f);
                if (!TarPits.InGrid(v, TarPits.ToGrid(v, at))) { why = at.ToString("0.0") + " is outside the grid"; }
            }
            // Only requests from connected machines are trusted: reject their landing points when they are implausibly far from the sender.
            if (why == null && (ZDOMan.instance == null || sender != ZDOMan.GetSessionID()))
            {
                // A sender with no peer entry is refused. Requests from this machine's own session
                // skip this whole check.
                ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                // The allowed distance grows with the chain length: with MaxChainPieces 10 it is
                // 10*2.5+25 = 50 m.
                float max = DrainTarPit.ModSettings.MaxChainPieces.Value * 2.5f + 25f;
                // Squared distances are compared, so 50 m becomes 2500.
                if (peer == null || (peer.m_refPos - at).sqrMagnitude > max * max) { why = peer == null ? "unknown peer" : "sender farther than " + max.ToString("0") + " m"; }
            }
            if (why != null)
            {
                ModLog.Verbose("Pit " + v.name + ": deposit request from " + sender + " (hop " + hop + ") refused, " + why);
                return;
            }
            // Only first-hop requests are throttled. Chained hops always pass.
            if (hop == 0)
            {
                bool allow = DepositThrottle.Allow(sender, Time.unscaledTime);
                ModLog.Verbose("Pit " + v.name + ": deposit request, " + DepositThrottle.LastReason + " (" + DepositThrottle.Count + " senders remembered)");
                if (!allow) { return; }
            }
            TarPitDeposit.DepositLocal(v, at, volume, hop, origin);
        }

        public static void DepositLocal(LiquidVolume v, Vector3 at, float volume, int hop = 0, Vector3? origin = null)
        {
            ZNetView nv = TarPits.Nview(v);
            // Only the owner applies deposits. Calls on other machines, or with a non-positive
            // volume, return silently.
            if (v == null || nv == null || !nv.IsValid() || !nv.IsOwner() || volume <= 0f) { return; }
            // Until the owner's scan has published the grid, the deposit is kept and applied by FlushDeposits.
            if (!TarPits.HeightsReady(v))
            {
                List<Dep> pend;
                if (!PendingDeposits.TryGetValue(v, out pend)) { PendingDeposits[v] = pend = new List<Dep>(); }
                pend.Add(new Dep { At = at, Origin = origin ?? at, Volume = volume, Hop = hop });
                return;
            }
            float before, after;
            HeightField.FillResult r;
            // Both totals are taken inside the same Hold as the fill, so after - before measures
            // just this deposit.
            using (TarPits.Hold(v))
            {
                before = TarPits.TotalVolume(v);
                r = TarPitFlood.FillBasin(v, at, volume);
                after = TarPits.TotalVolume(v);
            }
            // Called even when the fill returned null.
            RunoffCleanup.Touched(v);
            if (r == null)
            {
                ModLog.Warn("Pit " + v.name + ": deposit of " + volume.ToString("0.00") + " m3 skipped, the grid is not usable");
                return;
            }
            // Every fill result is in grid depth units, and multiplying by the cell area turns it
            // back into cubic metres.
            float cellArea = v.m_scale * v.m_scale;
            float kept = r.Kept * cellArea;
            float toEdge = r.ToEdge * cellArea;
            float rimRemoved = r.RimRemoved * cellArea;
            float thin = r.OverflowRemoved * cellArea;
            float unplaced = r.Unplaced * cellArea;
            // A negative EdgeCell means no edge cell was reported, so the spill-over starts from
            // the landing point.
            Vector3 edgeAt = r.EdgeCell >= 0 ? TarPitFlood.CellWorld(v, r.EdgeCell) : at;
            // Spill-over of 0.05 m3 or less never calls Continue and counts as discarded.
            bool continued = toEdge > 0.05f && TarPool.Continue(v, edgeAt, toEdge, hop + 1, origin ?? at, at);
            // The whole edge volume goes either to carried or to discarded, never split between
            // them.
            float carried = continued ? toEdge : 0f;
            float discarded = continued ? 0f : toEdge;
            TarPitStats.Budget budget = TarPitStats.BudgetOf(v);
            budget.Poured += volume;
            budget.Stayed += kept;
            budget.Inner += r.OtherBasins * cellArea;
            budget.OutsideRim += r.Outside * cellArea;
            budget.Edge += toEdge;
            budget.Thin += thin;
            budget.RimRemoved += rimRemoved;
            budget.Lost += unplaced;
            // The pool is flagged dirty and in need of saving only when some liquid stayed.
            if (kept > 0f)
            {
                TarPits.FDirty.SetValue(v, true);
                TarPits.FNeedsSaving.SetValue(v, true);
                TarPitFlow.BoostFlow(v);
            }
            TarPitLedger.Checkpoint(v, "deposit", before, after, "(poured " + volume.ToString("0.000") + " m3, hop " + hop + ")");
            // after - before is the grid's measured change, logged beside the computed amounts.
            TarPitLedger.Stroke(v, new TarPitLedger.StrokeAmounts(hop, volume, cellArea, carried, discarded, after - before), r);
            ModLog.Verbose("Pit " + v.name + ": " + kept.ToString("0.00") + " of " + volume.ToString("0.00") + " m3 stayed"
                + (toEdge > 0.01f ? ", " + toEdge.ToString("0.00") + " m3 reached the edge of the grid" + (continued ? " (continues into the next pool)" : " (discarded)") : "")
                + (rimRemoved > 0.01f ? ", " + rimRemoved.ToString("0.00") + " m3 removed at the rim" : "")
                + (thin > 0.01f ? ", " + thin.ToString("0.00") + " m3 ran over the rim (not tracked)" : ""));
            TarPitStats.LastDeposit = Time.time.ToString("0") + "s: " + kept.ToString("0.00") + " of " + volume.ToString("0.00") + " m3 stayed (landing basin " + (r.Retained * cellArea).ToString("0.00")
                + ", inner dips " + (r.OtherBasins * cellArea).ToString("0.00") + ", outside the rim " + (r.Outside * cellArea).ToString("0.00") + "), "
                + toEdge.ToString("0.00") + " m3 reached the grid edge, " + rimRemoved.ToString("0.00") + " m3 removed at the rim, "
                + thin.ToString("0.00") + " m3 ran over the rim (thin, not tracked), " + unplaced.ToString("0.00") + " m3 unplaced (hop " + hop + ")";
            // Copied now because the next fill overwrites TarPitFlood.Diag.
            TarPitStats.LastDiag = TarPitFlood.Diag;
            if (DrainTarPit.ModSettings.DebugLog.Value)
            {
                ModLog.Info("Pit " + v.name + " deposit: " + TarPitStats.LastDeposit + " | " + TarPitFlood.Diag);
            }
        }

        // Applies the deposits kept while the grid was not ready, once the owner has it.
        internal static void FlushDeposits(LiquidVolume v)
        {
            List<Dep> pend;
            // Returns without touching the queue when the grid is not ready or this machine is not
            // the owner. The entries wait for a later call.
            if (PendingDeposits.Count == 0 || !PendingDeposits.TryGetValue(v, out pend) || !TarPits.HeightsReady(v)) { return; }
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) { return; }
            // The entry is removed before replay, so a deposit that queues again goes into a fresh
            // list, not the one being enumerated.
            PendingDeposits.Remove(v);
            foreach (Dep d in pend)
            {
                DepositLocal(v, d.At, d.Volume, d.Hop, d.Origin);
            }
        }
    }
}
