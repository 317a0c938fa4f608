/*
 * Gives smoke tests a way to pour water or tar at a world point and read back a one-line report of
 * what happened. The pour tries an existing pool for the liquid first, spawns a new one only when
 * none is found, then hands the volume to TarPitDeposit. The two DebugPour overloads share that
 * one path, and the spawn and destroy hooks let a test make its own pool and remove it afterwards.
 */
using System.Globalization;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain {
	/// <summary>Pool helpers for smoke tests: pour, spawn and remove pools, returning a readable report.</summary>
	internal static class TarPoolDebug {
		/// <summary>Pour and return a report showing the pool used, the volume and the liquid.</summary>
		internal static string DebugPour(Vector3 land, float volume, PumpLiquid liquid) {
		if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDebug.DebugPour(land={land}, volume={volume}, liquid={liquid})"); }
			LiquidVolume unusedTarget;
			// The report-only overload calls the full one and throws away the pool it picked.
			var r = DebugPour(land, volume, liquid, out unusedTarget);
		if (RuleLog.IsOn()) { ModLog.Verbose("TarPoolDebug.DebugPour: returns " + r + " (line 343)"); }
			return r;
		}

		/// <summary>Like DebugPour, but also hands back the pool that received the pour.</summary>
		internal static string DebugPour(Vector3 land, float volume, PumpLiquid liquid, out LiquidVolume target) {
		if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDebug.DebugPour(land={land}, volume={volume}, liquid={liquid})"); }
			// Cleared first so that every early return hands the caller a null pool.
			target = null;
			if (ZNetScene.instance == null) {
			if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDebug.DebugPour: returns \"no world loaded\" (line 351) - inputs (land={land}, volume={volume}, liquid={liquid})"); }
				return "no world loaded";
			}
			// Only water takes this exit, and it happens before any pool lookup, so no pool is
			// spawned for a point that is already sea or lake.
			if (liquid == PumpLiquid.Water && Liquids.WaterDepthAt(land, out _, out _)) {
			if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDebug.DebugPour: returns \"that point is in the sea / a lake: water just joins it\" (line 355) - inputs (land={land}, volume={volume}, liquid={liquid})"); }
				return "that point is in the sea / a lake: water just joins it";
			}
			target = TarPool.FindVolume(land, liquid);
			// Recorded before the spawn replaces target, so the report can tell a reused pool from
			// a new one.
			bool made = target == null;
			if (made) target = TarPool.Spawn(land, liquid);
			// Spawn can also come back null, and then nothing is deposited.
			if (target == null) {
			if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDebug.DebugPour: returns \"no pool prefab (see the log: TarPool ...)\" (line 360) - inputs (land={land}, volume={volume}, liquid={liquid})"); }
				return "no pool prefab (see the log: TarPool ...)";
			}
			// The deposit is only requested here, so the report speaks of "requested" volume
			// rather than a finished fill.
			TarPitDeposit.RequestDeposit(target, land, volume, 0, default(Vector3?));
		if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDebug.DebugPour: returns the pour report (made={made}, volume={volume}, liquid={liquid})"); }
			// For example, made=true and volume=2.5 give "new pool spawned, 2.5 m3 requested;
			// receiver poolId=...". The invariant culture always writes a dot as the decimal
			// point.
			return (made ? "new pool spawned, " : "existing pool, ")
				+ volume.ToString("0.0", CultureInfo.InvariantCulture) + " m3 requested; receiver " + TarPoolDiagnostics.DescribeVolume(target);
		}

		/// <summary>Test hook: raw spawn (water).</summary>
		internal static LiquidVolume SpawnForTest(Vector3 land) { return TarPool.Spawn(land, PumpLiquid.Water); }
		internal static LiquidVolume SpawnForTest(Vector3 land, PumpLiquid liquid) { return TarPool.Spawn(land, liquid); }

		/// <summary>Test-pool cleanup: releases the tracking before destroying the pool, claiming ZDO ownership first so the destroy is not ignored.</summary>
		internal static void DestroyForTest(LiquidVolume v) {
			// A null pool gives a null view and the same silent return as an invalid one.
			var nview = v != null ? TarPits.Nview(v) : null;
			if (nview == null || !nview.IsValid() || ZNetScene.instance == null) {
				if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDebug.DestroyForTest: returns (line 388) - inputs (v={v})"); }
				return;
			}
			// Each line that ReleaseAll returns is logged against the pool's name while the object
			// still exists.
			foreach (var line in TarPitTracking.ReleaseAll(v)) {
				ModLog.Info("Test pool " + v.name + ": " + line);
			}
			nview.ClaimOwnership();
			ZNetScene.instance.Destroy(v.gameObject);
		}
	}
}
