/*
 * Two read-only console probes for pump water pools. Rim maps the crosshair to a grid point and
 * walks downhill to the basin floor over a height copy held in PoolSnapshot's shared scratch
 * arrays. It asks PoolSnapshot for the overflow level with 4- and 8-neighbour connectivity, then
 * prints HeightField.FindBasin's answer for the same floor point beside it. Fields writes every
 * declared field and method of LiquidVolume and its child LiquidSurface to the test output through
 * Dump. Dump reads values by reflection and turns read failures into text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;
using WaterAndTarPools.Drain;

namespace WaterAndTarPools.Debug
{
    /// <summary>
    /// Read-only investigation probes for pools: the rim probe and the field inventory.
    /// </summary>
    internal static class PoolProbe
    {
        // ---- rim probe ----

        /// <summary>Report the basin around the crosshair: its floor, the level at which water
        /// overflows (4- and 8-neighbour), the lowest wall cell, and the deposit rule's own answer
        /// for the same basin.</summary>
        internal static void Rim()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("PoolProbe.Rim: local player present=" + (Player.m_localPlayer != null));
            Vector3 pp = Player.m_localPlayer.transform.position;
            // Without a crosshair hit, the player's own position is used as the target point.
            Vector3 to = PoolTestOut.Crosshair(out Vector3 a) ? a : pp;
            LiquidVolume v = TarPool.FindVolume(to, PumpLiquid.Water);
            if (v == null)
            {
                PoolTestOut.Say("ptest rim: the crosshair is not inside a valid pump water pool; aim inside the intended pool and try again.");
                if (RuleLog.IsOn())
                    ModLog.Verbose("PoolProbe.Rim: returns (line 33) - when v == null: v=" + v);
                return;
            }
            if (!TarPoolDiagnostics.GridIsValid(v))
            {
                PoolTestOut.Say("ptest rim: invalid or not-yet-initialized pool grid: " + TarPoolDiagnostics.DescribeVolume(v));
                if (RuleLog.IsOn())
                    ModLog.Verbose("PoolProbe.Rim: returns (line 34) - when !TarPoolDiagnostics.GridIsValid(v): v=" + v);
                return;
            }
            int w = v.m_width, stride = w + 1, n = stride * stride;
            int basinCell, wallCell, wallCellDiag;
            float spill, spillDiag;
            List<float> hl = PoolDebug.HeightList(v);
            if (hl == null || hl.Count < n)
            {
                PoolTestOut.Say("ptest rim: invalid height grid for " + TarPoolDiagnostics.DescribeVolume(v));
                if (RuleLog.IsOn())
                    ModLog.Verbose("PoolProbe.Rim: returns (line 37) - when hl == null || hl.Count < n: hl=" + hl + ", n=" + n);
                return;
            }
            // The scratch arrays belong to PoolSnapshot, and all four are replaced together. They
            // only ever grow, so buffers sized for a larger grid seen earlier are reused.
            if (PoolSnapshot._d.Length < n)
            { PoolSnapshot._d = new float[n]; PoolSnapshot._h = new float[n]; PoolSnapshot._seen = new bool[n]; PoolSnapshot._q = new int[n]; }
            using (PoolDebug.Lock(v))
            {
                // copy under the grid's own lock
                hl.CopyTo(0, PoolSnapshot._h, 0, n);
            }
            Vector3 o = v.transform.position;
            // Turns a point index into a world position. The column is at % stride and the row is
            // at / stride, both offset from the centre by w / 2 and scaled by the cell size, with
            // the ground height added to the origin's y. Example: with w 32 and stride 33, index
            // 34 is column 1, row 1, so x is o.x - 15 * m_scale. A negative index prints none.
            string P(int at)
            {
                string text = at >= 0
                    ? "(" + PoolTestOut.F2(o.x + ((at % stride) - w / 2) * v.m_scale) + ", "
                        + PoolTestOut.F2(o.y + PoolSnapshot._h[at]) + ", "
                        + PoolTestOut.F2(o.z + ((at / stride) - w / 2) * v.m_scale) + ")"
                    : "none";
                if (RuleLog.IsOn())
                    ModLog.Verbose("PoolProbe.Rim: returns " + text + " (line 60)");
                return text;
            }
            // The target is converted to a grid point and clamped to 1..w-1, keeping the start off
            // the outer ring. With w 32 and 1 m cells, a target at the origin's x maps to column
            // 16.
            int ex = Mathf.Clamp(Mathf.RoundToInt((to.x - (o.x - w * v.m_scale * 0.5f)) / v.m_scale), 1, w - 1);
            int ey = Mathf.Clamp(Mathf.RoundToInt((to.z - (o.z - w * v.m_scale * 0.5f)) / v.m_scale), 1, w - 1);
            basinCell = ey * stride + ex;
            // Steepest descent: each step moves to the lowest of the eight inner neighbours that
            // lies more than 0.5 mm below the best found so far. It stops at a point with no such
            // neighbour or after 80 steps, so near-flat ground does not make it wander.
            for (int steps = 0; steps < 80; steps++)
            {
                int cx = basinCell % stride, cy = basinCell / stride, nb = basinCell;
                for (int i = 0; i < 8; i++)
                {
                    int x = cx + PoolSnapshot.Ox[i], y = cy + PoolSnapshot.Oy[i];
                    if (x < 1 || y < 1 || x > w - 1 || y > w - 1)
                        continue;
                    int nidx = y * stride + x;
                    if (PoolSnapshot._h[nidx] < PoolSnapshot._h[nb] - 0.0005f)
                        nb = nidx;
                }
                if (nb == basinCell)
                    break;
                basinCell = nb;
            }
            // Both overflow levels and the floor are heights relative to the origin, so the
            // reported water depth is the spill level minus the floor height.
            spill = PoolSnapshot.SpillLevel(basinCell, w, stride, false, out wallCell);
            spillDiag = PoolSnapshot.SpillLevel(basinCell, w, stride, true, out wallCellDiag);
            PoolTestOut.Say("RIM: basin around the crosshair has its floor at y "
                + PoolTestOut.F2(o.y + PoolSnapshot._h[basinCell]) + ". Water overflows at y "
                + PoolTestOut.F2(o.y + spill) + " (4-neighbour) / y " + PoolTestOut.F2(o.y + spillDiag)
                + " (8-neighbour, diagonal) - that is " + PoolTestOut.F2(spill - PoolSnapshot._h[basinCell])
                + " m / " + PoolTestOut.F2(spillDiag - PoolSnapshot._h[basinCell]) + " m of water. Lowest wall cell near "
                + P(wallCell) + " (diagonal: " + P(wallCellDiag)
                + "). Pool: " + TarPoolDiagnostics.DescribeVolume(v)
                + ", wall cells remembered: " + TarPitWalls.WallCellCount(v)
                + (spill >= 12.49f ? ". The basin is closed up to the top of the grid's height range." : ""));
            // the deposit rule's own answer for the same basin
            HeightField.Basin ruleBasin;
            // FindBasin gets the live depth and height lists under the lock, not the copy, and
            // starts from the same floor point. An infinite rim prints as closed with a dash for
            // depth, and the area is cells times the cell size squared.
            using (PoolDebug.Lock(v)) ruleBasin = HeightField.FindBasin(PoolDebug.DepthList(v), PoolDebug.HeightList(v), w, basinCell, float.NegativeInfinity);
            PoolTestOut.Say("RIM (deposit rule): " + (ruleBasin.Enclosed ? "ENCLOSED pool" : "NOT a pool (a dent / slope: liquid just runs downhill)")
                + ", floor y " + PoolTestOut.F2(o.y + ruleBasin.Floor) + ", rim y "
                + (float.IsInfinity(ruleBasin.Rim) ? "closed" : PoolTestOut.F2(o.y + ruleBasin.Rim)) + " ("
                + (float.IsInfinity(ruleBasin.Rim) ? "-" : PoolTestOut.F2(ruleBasin.Depth)) + " m), "
                + ruleBasin.Cells + " cells inside = " + PoolTestOut.F2(ruleBasin.Cells * v.m_scale * v.m_scale)
                + " m2; lowest rim point " + P(ruleBasin.RimCell)
                + "; [Drain] PoolRimDisappear=" + ModSettings.PoolRimDisappear.Value);
        }

        // ---- field inventory ----

        /// <summary>Dump the pool nearest the player and its surface - field by field and method
        /// by method - to the test output, so the mod's list of game fields is checked against the
        /// actual items.</summary>
        internal static void Fields()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("PoolProbe.Fields: local player present=" + (Player.m_localPlayer != null));
            LiquidVolume v = PoolTestOut.NearestPool(Player.m_localPlayer.transform.position);
            if (v == null)
            {
                PoolTestOut.Say("ptest fields: no valid pump water pool is loaded; run dtp pits to inspect loaded pools.");
                if (RuleLog.IsOn())
                    ModLog.Verbose("PoolProbe.Fields: returns (line 78) - when v == null: v=" + v);
                return;
            }
            PoolTestOut.Out("=== FIELDS of LiquidVolume / LiquidSurface (names are what the game has; "
                + "instance being inspected: " + TarPoolDiagnostics.DescribeVolume(v) + ")");
            Dump(typeof(LiquidVolume), v);
            // Passing true includes inactive children. A missing surface is passed as null, so its
            // instance fields print as (no instance) while its static fields are still read.
            LiquidSurface sf = v != null ? v.GetComponentInChildren<LiquidSurface>(true) : null;
            Dump(typeof(LiquidSurface), sf);
            PoolTestOut.Say("FIELDS written to " + System.IO.Path.Combine(PoolTestOut.OutDir(), "WaterAndTarPools.PoolTests.txt"));
        }

        internal static void Dump(Type t, object inst)
        {
            if (RuleLog.IsOn())
                ModLog.Every("PoolProbe.Dump", 2.0, "PoolProbe.Dump(t=" + t + ", inst=" + inst + ")");
            // DeclaredOnly lists only the members the type itself declares, public or not, static
            // or instance; inherited members are left out.
            foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly
                | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                string val = "-";
                try
                {
                    // Static fields are read without an instance; instance fields are read only
                    // when one was given.
                    object o = f.IsStatic ? f.GetValue(null) : (inst != null ? f.GetValue(inst) : null);
                    if (inst == null && !f.IsStatic)
                        val = "(no instance)";
                    else if (o == null)
                        val = "null";
                    else if (o is Array ar)
                        val = "Array[" + ar.Length + "]";
                    else if (o is System.Collections.ICollection c)
                        val = "Count=" + c.Count;
                    else
                        val = o.ToString();
                    // Arrays show only their length and other collections their count. All text is
                    // cut to 90 characters, so each field stays on one line.
                    if (val.Length > 90)
                        val = val.Substring(0, 90);
                }
                catch (Exception ex)
                {
                    // A field whose read throws is shown by the exception's type name, so one
                    // unreadable field does not stop the listing.
                    val = "(" + ex.GetType().Name + ")";
                    if (RuleLog.IsOn())
                        ModLog.Verbose("PoolProbe.Fields: field " + f.Name + " of " + t.Name + " not readable: " + ex.GetType().FullName + ": " + ex.Message);
                }
                PoolTestOut.Out(t.Name + " field " + (f.IsStatic ? "static " : "") + f.FieldType.Name + " " + f.Name + " = " + val);
            }
            List<string> ms = new List<string>();
            // Methods appear as name and parameter count, so overloads show as separate entries
            // with the same name.
            foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly
                | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                ms.Add(m.Name + "(" + m.GetParameters().Length + ")");
            PoolTestOut.Out(t.Name + " methods: " + string.Join(", ", ms.ToArray()));
        }
    }
}
