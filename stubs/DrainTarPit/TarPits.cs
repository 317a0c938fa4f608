// Replacement for DrainTarPit's TarPits: the pool model over the game's LiquidVolume grid. The
// grid has (m_width+1)^2 points, row-major (index = y*(w+1)+x), m_scale metres apart and centred
// on the volume's position; m_heights holds the ground and m_depths the liquid of each point, both
// read here from the volume's private fields by reflection (live lists, not copies). Hold is the
// lock every reader and writer of those lists takes; pump pools are marked on their ZDO.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace DrainTarPit.Drain
{
    public static class TarPits
    {
        // Every live LiquidVolume (vanilla pits, lakes and pump pools alike).
        public static readonly HashSet<LiquidVolume> All = new HashSet<LiquidVolume>();

        public static readonly FieldInfo FDirty = AccessTools.Field(typeof(LiquidVolume), "m_dirty");
        public static readonly FieldInfo FNeedsSaving = AccessTools.Field(typeof(LiquidVolume), "m_needsSaving");
        public static readonly FieldInfo FMaxDepth = AccessTools.Field(typeof(LiquidVolume), "m_maxDepth");

        private static readonly FieldInfo FDepths = AccessTools.Field(typeof(LiquidVolume), "m_depths");
        private static readonly FieldInfo FHeights = AccessTools.Field(typeof(LiquidVolume), "m_heights");
        private static readonly FieldInfo FHaveHeights = AccessTools.Field(typeof(LiquidVolume), "m_haveHeights");
        private static readonly FieldInfo FNview = AccessTools.Field(typeof(LiquidVolume), "m_nview");
        private static readonly FieldInfo FRevision = FindRevisionField();

        // ZDO flag of a pool the pump made (the old build wrote the TPD_ key).
        internal const string ZPool = "DTP_pool";
        internal const string ZPoolOld = "TPD_pool";

        // Pools marked on this machine, also before their ZDO exists.
        private static readonly HashSet<LiquidVolume> Marked = new HashSet<LiquidVolume>();

        // One lock object per volume; Monitor makes the lock re-entrant for its thread.
        private static readonly ConditionalWeakTable<LiquidVolume, object> Gates = new ConditionalWeakTable<LiquidVolume, object>();

        internal static void Reset()
        {
            All.Clear();
            Marked.Clear();
        }

        internal static void Forget(LiquidVolume v)
        {
            All.Remove(v);
            Marked.Remove(v);
        }

        public static List<float> Depths(LiquidVolume v)
        {
            return (object)v == null || FDepths == null ? null : FDepths.GetValue(v) as List<float>;
        }

        public static List<float> Heights(LiquidVolume v)
        {
            return (object)v == null || FHeights == null ? null : FHeights.GetValue(v) as List<float>;
        }

        private static int PointCount(LiquidVolume v)
        {
            int hw = v.m_width + 1;
            return hw * hw;
        }

        // The game has measured the ground under every point and both lists cover the grid.
        public static bool HeightsReady(LiquidVolume v)
        {
            if (v == null || v.m_width < 1) return false;
            if (FHaveHeights != null && !(bool)FHaveHeights.GetValue(v)) return false;
            var h = Heights(v);
            var d = Depths(v);
            int n = PointCount(v);
            return h != null && d != null && h.Count >= n && d.Count >= n;
        }

        // A lock on the volume's grid lists, released by Dispose; the same thread may take it again.
        public static IDisposable Hold(LiquidVolume v)
        {
            if ((object)v == null) return new Holder(null);
            object gate = Gates.GetValue(v, _ => new object());
            Monitor.Enter(gate);
            return new Holder(gate);
        }

        private sealed class Holder : IDisposable
        {
            private object _gate;

            internal Holder(object gate)
            {
                _gate = gate;
            }

            public void Dispose()
            {
                // A second Dispose does nothing.
                object g = Interlocked.Exchange(ref _gate, null);
                if (g != null) Monitor.Exit(g);
            }
        }

        // World position to grid coordinates in points (x along world x, y along world z).
        public static Vector2 ToGrid(LiquidVolume v, Vector3 p)
        {
            Vector3 o = v.transform.position;
            float s = v.m_scale;
            float half = v.m_width * s * 0.5f;
            return new Vector2((p.x - (o.x - half)) / s, (p.z - (o.z - half)) / s);
        }

        public static bool InGrid(LiquidVolume v, Vector2 g)
        {
            int w = v.m_width;
            return g.x >= 0f && g.y >= 0f && g.x <= w && g.y <= w;
        }

        // The list's value at fractional grid coordinates, bilinear between the four points around.
        public static float DepthAt(LiquidVolume v, List<float> d, float gx, float gy)
        {
            int w = v.m_width;
            int hw = w + 1;
            if (d == null || w < 1 || d.Count < hw * hw || float.IsNaN(gx) || float.IsNaN(gy)) return 0f;
            gx = Mathf.Clamp(gx, 0f, w);
            gy = Mathf.Clamp(gy, 0f, w);
            int x0 = Mathf.Min((int)gx, w - 1);
            int y0 = Mathf.Min((int)gy, w - 1);
            float fx = gx - x0, fy = gy - y0;
            float a = d[y0 * hw + x0], b = d[y0 * hw + x0 + 1];
            float c = d[(y0 + 1) * hw + x0], e = d[(y0 + 1) * hw + x0 + 1];
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, e, fx), fy);
        }

        // The point lies at least `margin` inside the grid's square and within its reach in height
        // (the grid spans the position's height plus or minus the pool's maximum depth).
        public static bool Contains(LiquidVolume v, Vector3 p, float margin)
        {
            if (v == null) return false;
            Vector3 o = v.transform.position;
            float half = v.m_width * v.m_scale * 0.5f - margin;
            if (half < 0f || Mathf.Abs(p.x - o.x) > half || Mathf.Abs(p.z - o.z) > half) return false;
            float reach = v.m_maxDepth + Mathf.Max(0f, margin);
            return p.y >= o.y - reach && p.y <= o.y + reach;
        }

        // Liquid in the pool (m3): every point stands for one cell of scale x scale.
        public static float TotalVolume(LiquidVolume v)
        {
            if (v == null) return float.NaN;
            using (Hold(v))
            {
                var d = Depths(v);
                int n = PointCount(v);
                if (d == null || d.Count < n) return float.NaN;
                double sum = 0;
                for (int i = 0; i < n; i++)
                    if (d[i] > 0f) sum += d[i];
                return (float)(sum * v.m_scale * v.m_scale);
            }
        }

        public static bool IsTar(LiquidVolume v)
        {
            return v != null && v.m_liquidType == LiquidType.Tar;
        }

        // A volume of a liquid the pump moves (tar or water).
        public static bool IsLiquid(LiquidVolume v)
        {
            return v != null && (v.m_liquidType == LiquidType.Tar || v.m_liquidType == LiquidType.Water);
        }

        public static PumpLiquid LiquidOf(LiquidVolume v)
        {
            return v != null && v.m_liquidType == LiquidType.Water ? PumpLiquid.Water : PumpLiquid.Tar;
        }

        public static ZNetView Nview(LiquidVolume v)
        {
            if (v == null) return null;
            ZNetView nv = FNview != null ? FNview.GetValue(v) as ZNetView : null;
            return nv != null ? nv : v.GetComponentInParent<ZNetView>();
        }

        // A pool the pump made: marked here, flagged on its ZDO, or one of the pump pool prefabs.
        public static bool IsPumpPool(LiquidVolume v)
        {
            if (v == null) return false;
            if (Marked.Contains(v)) return true;
            ZNetView nv = Nview(v);
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo != null && ZdoKeys.Bool(zdo, ZPool, ZPoolOld)) return true;
            string name = nv != null ? nv.gameObject.name : v.gameObject.name;
            return name.StartsWith("DTP_TarPool", StringComparison.Ordinal) || name.StartsWith("DTP_WaterPool", StringComparison.Ordinal);
        }

        public static void MarkPool(LiquidVolume v)
        {
            if (v == null) return;
            Marked.Add(v);
            ZNetView nv = Nview(v);
            if (nv != null && nv.IsValid() && nv.GetZDO() != null) nv.GetZDO().Set(ZPool, true);
        }

        // After the owner wrote its own ZDO, the volume must not take that write for news from
        // another machine and reload its depths from the ZDO: its seen revision is moved up.
        public static void SyncRevision(LiquidVolume v)
        {
            if (v == null || FRevision == null) return;
            ZNetView nv = Nview(v);
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return;
            FRevision.SetValue(v, Convert.ChangeType(zdo.DataRevision, FRevision.FieldType));
        }

        private static FieldInfo FindRevisionField()
        {
            FieldInfo f = AccessTools.Field(typeof(LiquidVolume), "m_lastDataRevision");
            if (f != null) return f;
            foreach (FieldInfo c in typeof(LiquidVolume).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                bool numeric = c.FieldType == typeof(uint) || c.FieldType == typeof(int) || c.FieldType == typeof(long) || c.FieldType == typeof(ulong);
                if (numeric && c.Name.IndexOf("revision", StringComparison.OrdinalIgnoreCase) >= 0) return c;
            }
            return null;
        }

        // The liquid at a point: the volume of that type (All = any) whose grid holds the point with
        // liquid there, its depth and its world surface height. Of several, the one whose liquid
        // column is nearest the point in height wins, then the deeper.
        public static bool TrySample(Vector3 p, out LiquidVolume v, out float depth, out float top, LiquidType type)
        {
            v = null;
            depth = 0f;
            top = float.NegativeInfinity;
            float bestGap = float.MaxValue;
            foreach (LiquidVolume c in All)
            {
                if (c == null || (type != LiquidType.All && c.m_liquidType != type)) continue;
                if (c.m_width < 1 || !(c.m_scale > 0f)) continue;
                Vector2 g = ToGrid(c, p);
                if (!InGrid(c, g)) continue;
                float d, h;
                using (Hold(c))
                {
                    var dl = Depths(c);
                    var hl = Heights(c);
                    int n = PointCount(c);
                    if (dl == null || hl == null || dl.Count < n || hl.Count < n) continue;
                    d = DepthAt(c, dl, g.x, g.y);
                    h = DepthAt(c, hl, g.x, g.y);
                }
                if (!(d > 0.001f)) continue;
                float bottom = c.transform.position.y + h;
                float surface = bottom + d;
                // A point well below the floor or high above the surface is not in this liquid.
                if (p.y < bottom - 1f || p.y > surface + 2f) continue;
                float gap = p.y < bottom ? bottom - p.y : p.y > surface ? p.y - surface : 0f;
                if (gap < bestGap - 0.001f || (Mathf.Abs(gap - bestGap) <= 0.001f && d > depth))
                {
                    bestGap = gap;
                    v = c;
                    depth = d;
                    top = surface;
                }
            }
            return v != null;
        }
    }
}
