using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WaterAndTarPools.Visuals
{
    // Closes the dry gaps some pools are drawn with (settings: Pool Mesh fix, Pool Mesh reach).
    //
    // Before the game builds a pool's surface mesh, a height map is built from the cell depths
    // and heights: drawn cells (deep enough to show) keep the game's own vertex, dry cells are
    // put at the lowest water surface within reach, a hair under their own ground, or pushed
    // well under the pool so they never show. CalcVertex then reads the map for every vertex of
    // that pool. After the mesh is built, dry cells next to drawn water are made opaque so no
    // hole is left in the surface.
    internal static class PoolMesh
    {
        /// <summary>
        /// Cells with less water than this are dry: they are not drawn, and the map may move their
        /// vertex.
        /// </summary>
        private const float DrawDepth = 0.05f;
        private const float UnderTop = DrawDepth;
        /// <summary>
        /// A drawn cell's surface is counted at least this high above its ground, so a cell at 0.06
        /// depth sits as high as one at 0.1.
        /// </summary>
        private const float DeepDraw = 0.1f; // the least water column a drawn cell is counted with

        /// <summary>
        /// ThreadStatic, because Prefix builds the map and CalcVertex reads it on the same thread
        /// during one mesh build.
        /// </summary>
        [System.ThreadStatic] private static float[] _fix; // _fix[y * (width+1) + x] = world y to push the vertex up to (NaN leaves CalcVertex alone)
        /// <summary>
        /// CalcVertex writes heights only while this equals its own volume; it is null outside a
        /// build.
        /// </summary>
        [System.ThreadStatic] private static LiquidVolume _fixFor; // the volume the _fix values were built for
        // the pass buffers are their own so _fix keeps its values while the passes run
        [System.ThreadStatic] private static float[] _bufA;
        [System.ThreadStatic] private static float[] _bufB;

        // Tar pools that are drawn as pools too (taken in by MarkPumpPool, dropped by Forget).
        private static readonly ConcurrentDictionary<LiquidVolume, byte> PumpPools = new ConcurrentDictionary<LiquidVolume, byte>();

        // Switched off, the game's own vertices come back untouched.
        private static volatile bool _enabled = true;
        /// <summary>
        /// The square reach (7 by 7 cells) in which a shallow cell looks for deep water.
        /// </summary>
        private const int EdgeReach = 3;
        /// <summary>
        /// Cells of reach in the dry-gap search; Refresh clamps it to 1..24.
        /// </summary>
        private static volatile int _reach = 6;

        /// <summary>
        /// Builds the height map for a water pool or a marked tar pool before its mesh is built,
        /// and closes the holes next to drawn water once it is built.
        /// </summary>
        [HarmonyPatch(typeof(LiquidVolume), "PrebuildMesh")]
        private static class Patch_PrebuildMesh
        {
            private static void Prefix(LiquidVolume __instance, List<float> ___m_depths, List<float> ___m_heights)
            {
                // Cleared first, so a volume that is skipped or fails never gets a map left by an
                // earlier volume.
                _fixFor = null;
                // Only water pools and marked tar pools are changed; other liquids keep the game's
                // mesh.
                if (!_enabled || (__instance.m_liquidType != LiquidType.Water && !PumpPools.ContainsKey(__instance))) return;
                try
                {
                    _fixFor = __instance;
                    Build(__instance, ___m_depths, ___m_heights);
                }
                catch (Exception)
                {
                    // A failed build leaves CalcVertex alone, so the game's own vertices are used.
                    _fixFor = null;
                }
            }

            private static void Postfix(LiquidVolume __instance, List<float> ___m_depths, List<Color32> ___m_tempColors)
            {
                // a dry cell with drawn water in the ring round it is made opaque, so the surface
                // has no hole there
                if (_fixFor != __instance || ___m_depths == null || ___m_tempColors == null) return;
                try
                {
                    int w = __instance.m_width; int n = w + 1;
                    int total = n * n;
                    List<float> d = ___m_depths; List<Color32> col = ___m_tempColors;
                    // Too few values for this width means the lists do not belong to this mesh;
                    // nothing is changed.
                    if (d.Count < total || col.Count < total) return;
                    for (int y = 0; y < n; y++)
                    {
                        for (int x = 0; x < n; x++)
                        {
                            int idx = y * n + x;
                            // Drawn cells, and cells that are already opaque, need nothing.
                            if (d[idx] >= DrawDepth || col[idx].a == 255) continue;
                            bool ringWater = false;
                            for (int oz = -1; oz <= 1 && !ringWater; oz++)
                            {
                                for (int ox = -1; ox <= 1; ox++)
                                {
                                    int px = x + ox, py = y + oz;
                                    // Only the border is checked; a cell on the edge has fewer
                                    // neighbours.
                                    if (px < 0 || py < 0 || px > w || py > w) continue;
                                    if (d[py * n + px] >= DrawDepth) { ringWater = true; break; }
                                }
                            }
                            if (!ringWater) continue;
                            Color32 c = col[idx];
                            c.a = 255;
                            col[idx] = c;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Runs even if PrebuildMesh throws, so no later CalcVertex call outside a build reads
            /// the map.
            /// </summary>
            private static void Finalizer()
            {
                _fixFor = null;
            }
        }

        /// <summary>
        /// Replaces the height of every vertex of the pool the map was built for, unless the map leaves it alone.
        /// </summary>
        [HarmonyPatch(typeof(LiquidVolume), "CalcVertex")]
        private static class Patch_CalcVertex
        {
            private static void Postfix(LiquidVolume __instance, int __0, int __1, bool __2, ref Vector3 __result)
            {
                // __2 is passed on as the game gives it: when true, the vertex is left as the game
                // built it.
                if (__2 || _fixFor != __instance) return;
                float[] fix = _fix;
                int idx = __1 * (__instance.m_width + 1) + __0;
                // The index is checked against the map, which can be longer than this pool's grid
                // because it is reused between pools.
                if (fix == null || idx < 0 || idx >= fix.Length) return;
                float v = fix[idx];
                // NaN marks a drawn cell, which keeps the game's height.
                if (!float.IsNaN(v)) __result.y = v;
            }
        }

        /// <summary>Takes a tar pool in, so its surface is fixed like a water pool's.</summary>
        internal static void MarkPumpPool(LiquidVolume v)
        {
            if (v != null && v.m_liquidType == LiquidType.Tar) PumpPools.TryAdd(v, 0);
        }

        internal static void Forget(LiquidVolume v) { if (v != null) { PumpPools.TryRemove(v, out _); } }

        /// <summary>Re-reads the settings and marks the water pool meshes for a rebuild.</summary>
        public static void Refresh()
        {
            // Null settings, before the config is bound, leave the current values.
            if (ModSettings.PoolMeshFix != null) _enabled = ModSettings.PoolMeshFix.Value;
            if (ModSettings.PoolMeshReach != null) _reach = Mathf.Clamp(ModSettings.PoolMeshReach.Value, 1, 24);
            // The new values only show once the meshes are built again.
            WaterAndTarPools.Drain.PoolDebug.MarkMeshDirty(LiquidType.Water);
        }

        /// <summary>Builds the height map for a volume and returns a copy of it.
        /// <paramref name="d"/> and <paramref name="h"/> are the cell depths and heights.</summary>
        internal static float[] Explain(LiquidVolume v, List<float> d, List<float> h)
        {
            // Build writes into the shared thread buffer; the copy keeps the result after the next
            // build.
            Build(v, d, h);
            int count = (v.m_width + 1) * (v.m_width + 1);
            // Build returns early on short lists and leaves the buffer short or null; then no map
            // is returned.
            if (_fix == null || _fix.Length < count) return null;
            float[] copy = new float[count];
            Array.Copy(_fix, copy, count);
            return copy;
        }

        private static void Build(LiquidVolume v, List<float> d, List<float> h)
        {
            int width = v.m_width;
            int edge = width + 1;
            int count = edge * edge;
            // Short lists also clear _fixFor, so a bad call leaves no half-built map in use.
            if (d == null || h == null || d.Count < count || h.Count < count) { _fixFor = null; return; }
            // The buffers are only ever grown and then reused, so they may be longer than count.
            if (_fix == null || _fix.Length < count) { _fix = new float[count]; _bufA = new float[count]; _bufB = new float[count]; }
            int r = _reach;
            float[] cur = _bufA;
            float[] tmp = _bufB;

            float bottomHint;

            // the water surface of every drawn cell, then the lowest of them within reach
            // (a row pass, then a column pass)
            for (int i = 0; i < count; i++)
                cur[i] = d[i] >= DrawDepth ? h[i] + (d[i] > DeepDraw ? d[i] : DeepDraw) : float.PositiveInfinity;
            // The minimum over a square of side 2r+1 is split into a row pass and a column pass,
            // r*2+1 reads each instead of (2r+1)^2; with r=6, 26 reads instead of 169.
            for (int y = 0; y < edge; y++)
            {
                int row = y * edge;
                for (int x = 0; x < edge; x++)
                {
                    int minx = x - r < 0 ? 0 : x - r; int maxx = x + r > width ? width : x + r;
                    float m = float.PositiveInfinity;
                    for (int xx = minx; xx <= maxx; xx++) { float v0 = cur[row + xx]; if (v0 < m) m = v0; }
                    tmp[row + x] = m;
                }
            }
            for (int y = 0; y < edge; y++)
            {
                int miny = y - r < 0 ? 0 : y - r; int maxy = y + r > width ? width : y + r;
                for (int x = 0; x < edge; x++)
                {
                    float m = float.PositiveInfinity;
                    for (int yy = miny; yy <= maxy; yy++) { float v0 = tmp[yy * edge + x]; if (v0 < m) m = v0; }
                    cur[y * edge + x] = m;
                }
            }

            // a metre under the lowest ground of the volume
            {
                float lowest = float.PositiveInfinity;
                for (int i = 0; i < count; i++) { if (h[i] < lowest) lowest = h[i]; }
                // The lowest ground minus one metre lies under all ground of the volume, so a
                // vertex put there is hidden.
                bottomHint = lowest - 1f;
            }
            for (int i = 0; i < count; i++)
            {
                if (d[i] >= DrawDepth)
                { _fix[i] = float.NaN; continue; }
                float m = cur[i];
                // Say water in reach at 10.2 and a dry cell's ground at 10.5: the vertex goes to
                // min(10.2, 10.45) = 10.2. Ground at 9.8 is below that water, so the cell is sent
                // to bottomHint.
                _fix[i] = m < float.PositiveInfinity && h[i] >= m
                    ? Mathf.Min(m, h[i] - DrawDepth) // a dry cell at or above the water in reach: a hair under its own ground
                    : bottomHint; // a dry cell below the water in reach, or with none in reach, is put out of sight
                // tmp now marks the dry cells sent under because their ground is below the water;
                // the pass below lowers their neighbours.
                tmp[i] = m < float.PositiveInfinity && h[i] < m ? 1f : 0f;
            }
            // a dry cell next to one put out of sight is lowered to it, so no wall is left standing
            for (int y = 0; y < edge; y++)
            {
                for (int x = 0; x < edge; x++)
                {
                    int i = y * edge + x;
                    // Drawn cells are skipped, as are the sent-under cells themselves.
                    if (d[i] >= DrawDepth || tmp[i] > 0f || float.IsNaN(_fix[i])) continue;
                    float m = float.PositiveInfinity;
                    for (int oz = -1; oz <= 1; oz++)
                    {
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int px = x + ox, py = y + oz;
                            if (px < 0 || py < 0 || px > width || py > width) continue;
                            int j = py * edge + px;
                            if (tmp[j] > 0f && _fix[j] < m) m = _fix[j];
                        }
                    }
                    if (m < _fix[i]) _fix[i] = m;
                }
            }

            // a shallow cell near deep water: under the water it is raised to the highest deep
            // surface in reach (never a cell without any water), above it it is kept a hair under
            // its own ground unless a dry neighbour lies below the water
            for (int y = 0; y < edge; y++)
            {
                for (int x = 0; x < edge; x++)
                {
                    int i = y * edge + x;
                    // Cells with 0.1 or more water keep the height they got above.
                    if (d[i] >= DeepDraw) continue;
                    float top = float.NegativeInfinity;
                    for (int oz = -EdgeReach; oz <= EdgeReach; oz++)
                    {
                        for (int ox = -EdgeReach; ox <= EdgeReach; ox++)
                        {
                            int px = x + ox, py = y + oz;
                            if (px < 0 || py < 0 || px > width || py > width) continue;
                            int j = py * edge + px;
                            if (d[j] < DeepDraw) continue;
                            // The water surface of a deep neighbour; the highest one in reach is
                            // used.
                            float w = h[j] + d[j];
                            if (w > top) top = w;
                        }
                    }
                    if (top == float.NegativeInfinity) continue;
                    // Ground more than a hair under the deep surface: the cell is lifted to that
                    // surface, but only if it holds some water (0.001).
                    if (h[i] < top - DrawDepth)
                    { if (d[i] >= 0.001f) _fix[i] = top; }
                    else
                    {
                        bool blocked = false;
                        for (int oz = -1; oz <= 1 && !blocked; oz++)
                            for (int ox = -1; ox <= 1; ox++)
                            {
                                int px = x + ox, py = y + oz;
                                if (px < 0 || py < 0 || px > width || py > width) continue;
                                int j = py * edge + px;
                                // A dry neighbour under the water means lowering this cell would
                                // open a view below the surface, so the cell keeps its height.
                                if (d[j] < 0.001f && h[j] < top - DrawDepth) { blocked = true; break; }
                            }
                        if (!blocked) _fix[i] = Mathf.Min(top, h[i] - DrawDepth);
                    }
                }
            }
        }
    }
}
