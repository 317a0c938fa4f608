/*
 * Reads pump pools and reports on them without changing anything. HasUsableGridGeometry and
 * GridCoversPoint test a pool's width and cell scale and whether a point falls in its grid.
 * DescribeWaterSelection runs those checks over every water pool to explain the pour choice.
 * DescribeVolume and GridIsValid read the depth and height lists under PoolDebug's lock and
 * compare their counts with the expected (width+1)² cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain {
	/// <summary>Bounded diagnostics for pump <see cref="LiquidVolume"/> pools. Read-only.</summary>
	internal static class TarPoolDiagnostics {
		/// <summary>Describes every water pool seen at a pour point and why each one was, or was not, chosen. Read-only.</summary>
		internal static List<string> DescribeWaterSelection(Vector3 p, LiquidVolume selected) {
		if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDiagnostics.DescribeWaterSelection(p={p}, selected={selected})"); }
			var lines = new List<string>();
			// These counters are only known after the scan and feed the header line.
			int waterCandidates = 0, nonWater = 0;
			foreach (var pool in TarPits.All) {
				if (pool == null) continue;
				// Non-water volumes are counted but get no line of their own.
				if (pool.m_liquidType != LiquidType.Water) { nonWater++; continue; }
				waterCandidates++;
				bool isPump = TarPits.IsPumpPool(pool);
				// These are the same bounds as HasUsableGridGeometry: width from 1 to 512, and a
				// positive, finite cell scale.
				bool gridSane = pool.m_width > 0 && pool.m_width <= 512 && pool.m_scale > 0f && !float.IsNaN(pool.m_scale) && !float.IsInfinity(pool.m_scale);
				// Each check runs only when the one before it passed, so the flags short-circuit
				// in order.
				bool covers = gridSane && GridCoversPoint(pool, p);
				bool margin = covers && TarPits.Contains(pool, p, 1.5f);
				string decision;
				// The first failing check decides. For example, a non-pump pool whose grid misses
				// the point is reported as "outside grid", not as "non-pump".
				if (!gridSane) decision = "REJECT invalid grid geometry";
				else if (!covers) decision = "REJECT landing point outside grid";
				else if (!margin) decision = "REJECT landing point within " + 1.5f.ToString(CultureInfo.InvariantCulture) + "m edge safety margin";
				else if (!isPump) decision = "REJECT non-pump water pool";
				else if ((object)pool == selected) decision = "SELECTED";
				else decision = "ELIGIBLE but not selected (another eligible pool has a nearer centre)";
				lines.Add("pool selection candidate: poolId=" + pool.GetInstanceID() + " name=\"" + pool.name + "\""
					+ " pos=" + pool.transform.position.ToString("0.0")
					+ " pumpPool=" + isPump
					+ " grid=" + pool.m_width + "x" + pool.m_width
					+ " cell=" + pool.m_scale.ToString("0.000", CultureInfo.InvariantCulture)
					+ " coversPoint=" + covers
					+ " selectionMargin=" + margin
					+ " decision=\"" + decision + "\"");
			}
			// Put at index 0 after the loop, because the counts are only complete then.
			lines.Insert(0, "pool selection scan: landing=" + p.ToString("0.00")
				+ " waterCandidates=" + waterCandidates
				+ " nonWaterVolumesIgnored=" + nonWater
				+ " selected=" + (selected != null ? "poolId=" + selected.GetInstanceID() : "none (a fresh pump pool would be spawned unless the point is sea/lake water)"));
		if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDiagnostics.DescribeWaterSelection: returns {lines} (line 49)"); }
			return lines;
		}

		/// <summary>Is the pool's own grid geometry (width/scale) sane enough to test a landing point against?</summary>
		internal static bool HasUsableGridGeometry(LiquidVolume v) {
		// Throttled to one trace line per 2 seconds, since this may be called for many volumes in
		// turn.
		if (RuleLog.IsOn()) { ModLog.Every("TarPoolDiagnostics.HasUsableGridGeometry", 2.0, $"TarPoolDiagnostics.HasUsableGridGeometry(v={v})"); }
			return v != null && v.m_width > 0 && v.m_width <= 512 && v.m_scale > 0f && !float.IsNaN(v.m_scale) && !float.IsInfinity(v.m_scale);
		}

		/// <summary>True when the world position falls inside this pool's own grid rectangle.</summary>
		internal static bool GridCoversPoint(LiquidVolume v, Vector3 p) {
		if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDiagnostics.GridCoversPoint(v={v}, p={p})"); }
			// A bad width or scale returns false before any grid coordinate is computed.
			if (!HasUsableGridGeometry(v)) {
			if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDiagnostics.GridCoversPoint: returns false (line 62) - inputs (v={v}, p={p})"); }
				return false;
			}
			// The world point is converted to this pool's grid coordinates and then bounds-checked
			// by TarPits.InGrid.
			bool r = TarPits.InGrid(v, TarPits.ToGrid(v, p));
		if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDiagnostics.GridCoversPoint: returns {r} (line 63)"); }
			return r;
		}

		/// <summary>One bounded line about a pool: identity, grid geometry, cell counts and whether the grid is valid.</summary>
		internal static string DescribeVolume(LiquidVolume v) {
		if (RuleLog.IsOn()) { ModLog.Every("TarPoolDiagnostics.DescribeVolume", 2.0, $"TarPoolDiagnostics.DescribeVolume(v={v})"); }
			if (v == null) {
			if (RuleLog.IsOn()) { ModLog.Every("TarPoolDiagnostics.DescribeVolume:70", 2.0, $"TarPoolDiagnostics.DescribeVolume: returns \"pool=<none/destroyed>\" (line 70) - inputs (v={v})"); }
				return "pool=<none/destroyed>";
			}
			int width = v.m_width;
			// The grid has one more row and column of points than cells, so width 64 expects 65*65
			// = 4225 entries. The long keeps the product from overflowing, and a negative width
			// yields -1.
			long expected = width >= 0 ? (long)(width + 1) * (width + 1) : -1;
			// -1 stands for a list that is null or was never read, and the report prints it as
			// "null".
			int depthCount = -1, heightCount = -1;
			bool heightsReady = false;
			string error = null;
			// A failed read is captured as the exception's type name, so this method always
			// returns a line.
			try {
				heightsReady = PoolDebug.Ready(v);
				// Both lists are read under the pool's lock, and only their counts leave the
				// block.
				using (PoolDebug.Lock(v)) {
					var depth = PoolDebug.DepthList(v);
					var height = PoolDebug.HeightList(v);
					depthCount = depth != null ? depth.Count : -1;
					heightCount = height != null ? height.Count : -1;
				}
			} catch (Exception ex) {
				error = ex.GetType().Name;
				if (RuleLog.IsOn()) { ModLog.Verbose($"TarPoolDiagnostics: grid of {v} not readable: {ex.GetType().FullName}: {ex.Message}"); }
			}
			bool scaleOk = v.m_scale > 0f && !float.IsNaN(v.m_scale) && !float.IsInfinity(v.m_scale);
			// Every condition must hold. Width 0 gives expected = 1 but still fails on width > 0.
			bool gridValid = (heightsReady && width > 0) && scaleOk && expected > 0 && depthCount >= expected && heightCount >= expected && error == null;
			return "poolId=" + v.GetInstanceID()
				+ " name=\"" + v.name + "\""
				+ " pos=" + v.transform.position.ToString("0.00")
				+ " liquid=" + TarPits.LiquidOf(v)
				+ " pumpPool=" + TarPits.IsPumpPool(v)
				+ " grid=" + width + "x" + width
				+ " cell=" + v.m_scale.ToString("0.000", CultureInfo.InvariantCulture) + "m"
				+ " heightsReady=" + heightsReady
				+ " depthCells=" + (depthCount < 0 ? "null" : depthCount.ToString(CultureInfo.InvariantCulture))
				+ " heightCells=" + (heightCount < 0 ? "null" : heightCount.ToString(CultureInfo.InvariantCulture))
				+ " expectedCells=" + expected.ToString(CultureInfo.InvariantCulture)
				+ " gridValid=" + gridValid
				+ (error != null ? " gridError=" + error : "");
		}

		/// <summary>Internal gate for bounded tests: sane geometry, matching arrays under the pool lock, ready heights.</summary>
		internal static bool GridIsValid(LiquidVolume v) {
		if (RuleLog.IsOn()) { ModLog.Every("TarPoolDiagnostics.GridIsValid", 2.0, $"TarPoolDiagnostics.GridIsValid(v={v})"); }
			// Same geometry bounds as HasUsableGridGeometry, written inline.
			if (v == null || v.m_width <= 0 || v.m_width > 512 || v.m_scale <= 0f || float.IsNaN(v.m_scale) || float.IsInfinity(v.m_scale)) {
			if (RuleLog.IsOn()) { ModLog.Every("TarPoolDiagnostics.GridIsValid:99", 2.0, $"TarPoolDiagnostics.GridIsValid: returns false (line 99) - inputs (v={v})"); }
				return false;
			}
			// With width capped at 512, this comes to at most 513*513 = 263169.
			long expected = (long)(v.m_width + 1) * (v.m_width + 1);
			if (expected <= 0 || expected > int.MaxValue) {
			if (RuleLog.IsOn()) { ModLog.Every("TarPoolDiagnostics.GridIsValid:101", 2.0, $"TarPoolDiagnostics.GridIsValid: returns false (line 101) - inputs (v={v})"); }
				return false;
			}
			try {
				// Heights that are not ready return false before the lock is taken.
				if (!PoolDebug.Ready(v)) {
				if (RuleLog.IsOn()) { ModLog.Every("TarPoolDiagnostics.GridIsValid:104", 2.0, $"TarPoolDiagnostics.GridIsValid: returns false (line 104) - inputs (v={v})"); }
					return false;
				}
				// The using block releases the lock on both the return and an exception.
				using (var lock0 = PoolDebug.Lock(v)) {
					var d = PoolDebug.DepthList(v);
					var h = PoolDebug.HeightList(v);
					// Lists longer than expected are accepted, and only shorter ones fail.
					bool b = d != null && h != null && d.Count >= expected && h.Count >= expected;
				if (RuleLog.IsOn()) { ModLog.Every("TarPoolDiagnostics.GridIsValid:108", 2.0, $"TarPoolDiagnostics.GridIsValid: returns {b} (line 108)"); }
					return b;
				}
			} catch (Exception ex) {
			// Any exception while reading counts as an invalid grid rather than propagating.
			if (RuleLog.IsOn()) { ModLog.Every("TarPoolDiagnostics.GridIsValid:111", 2.0, $"TarPoolDiagnostics.GridIsValid: returns false (line 111) - inputs (v={v}), {ex.GetType().FullName}: {ex.Message}"); }
				return false;
			}
		}
	}
}
