using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using DrainTarPit;
using HarmonyLib;
using UnityEngine;
using KydlCore.Common;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Visuals
{
    /// <summary>
    /// The look of a water pool in an EXISTING LiquidVolume.
    ///
    /// Every water volume draws with the material of its pool style (a material asset in
    /// the plugin's bundle, copied once per game session). A pool in the game's water style
    /// draws with a copy of the game's ocean material, with the WaterLook preset applied
    /// over it; while no such material can be found, the clear fallback is used.
    ///
    ///   * Update() aims every renderer of the volume at the right material. The search
    ///     for the game water runs every 2 s at most and only until it is found; a pool
    ///     is only drawn again when the look generation changes.
    ///   * liquid types other than Water are left alone.
    ///   * The game's material and the shader are NEVER touched: the materials are copied,
    ///     the originals stay untouched.
    /// </summary>
    internal static class PoolWater
    {
        // WaterVolume keeps its live surface and its clock PRIVATE; WaterVolume.Instances
        // is the live list.
        private static readonly FieldInfo FSurface   = AccessTools.Field (typeof(WaterVolume), "m_waterSurface");
        /// <summary>
        /// s_waterTime is read as a static field (GetValue(null)); WaterVolume.Instances below is a
        /// static property read the same way.
        /// </summary>
        private static readonly FieldInfo FWaterTime = AccessTools.Field (typeof(WaterVolume), "s_waterTime");
        private static readonly PropertyInfo PInstances = AccessTools.Property(typeof(WaterVolume), "Instances");
        private const string WaterShader = "Custom/Water";

        // ---- The look the pool copies from (found once, per game session) ----
        private static Material _vanilla;         // copy of the game's ocean material
        private static Material _clear;           // clear water fallback

        // Bumped whenever the pools need to take a new look.
        private static int _gen = 1;
        // The gen the ocean copy is currently configured for.
        private static int _configuredGen;

        /// <summary>
        /// Every pool shares one ocean copy, so the clock only needs feeding once per frame however
        /// many pools Update.
        /// </summary>
        private static int _timeFrame = -1;                              // Time.frameCount the clock was last fed on
        // The look generation each pool was last drawn with.
        private static readonly Dictionary<LiquidVolume, int> Done = new Dictionary<LiquidVolume,int>();

        // Re-evaluate every pool's look on its next Update.
        public static void RequestRefresh() { _gen++; }

        // One material per used style, copied from the bundle once per game session.
        private static readonly Dictionary<WaterStyleOption,Material> StyleMats =
            new Dictionary<WaterStyleOption,Material>();
        /// <summary>
        /// A style that failed to load is not retried on every Update; only ResetStyle takes it off
        /// this list.
        /// </summary>
        private static readonly HashSet<WaterStyleOption> StyleMissing = new HashSet<WaterStyleOption>();
        private static float _nextSearch;
        /// <summary>
        /// Read and then cleared by the next successful ocean copy in GameWater, so it affects one
        /// copy only.
        /// </summary>
        private static bool  _skipPreset;         // keep the look the material already carries

        internal static Material Active
        {
            get
            {
                // The chosen style's own material, else the game's water (or the clear fallback).
                WaterStyleOption scheme = ModSettings.WaterStyle != null
                    ? ModSettings.WaterStyle.Value : WaterStyleOption.Game;
                Material style;
                if (scheme != WaterStyleOption.Game && StyleMats.TryGetValue(scheme, out style) && style != null)
                    return style;

                return _vanilla != null ? _vanilla : _clear;
            }
        }

        internal static bool IsOceanCopy { get { return _vanilla != null; } }

        // All pools re-take their look on the next Update, with the WaterLook preset
        // applied over a fresh copy (withPreset=true) or without it (withPreset=false).
        internal static void ResetLook(bool withPreset)
        {
            // The pools still point at the destroyed copy until their next Update, when the
            // generation bump makes each one redraw.
            if (_vanilla != null) UnityEngine.Object.Destroy(_vanilla);
            _vanilla = null;
            // Zero lets GameWater search again at once instead of waiting out the 2 s throttle.
            _nextSearch = 0f;
            _skipPreset = !withPreset;
            _gen++;
        }

        // ---- The style a pool is made of (PoolStyles) ----

        internal static WaterStyleOption StyleInUse { get { return PoolStyles.Default; } }

        // The material a style draws with; null for the game's water or a style whose
        // material is not usable.
        internal static Material StyleLook() { return StyleLook(StyleInUse); }

        internal static Material StyleLook(WaterStyleOption s)
        {
            return s != WaterStyleOption.Game ? StyleMaterial(s) : null;
        }

        // Throws a style's loaded copy away, so the next pool drawn in that style takes a
        // fresh copy from the bundle; every pool recolours on its next Update.
        internal static int ResetStyle(WaterStyleOption style)
        {
            int restored = 0;
            Material mat;
            if (StyleMats.TryGetValue(style, out mat))
            {
                StyleMats.Remove(style);
                if (mat != null)
                {
                    UnityEngine.Object.Destroy(mat);
                    restored++;
                }
            }
            // The style may have been marked missing; clearing that lets the bundle be tried
            // again.
            StyleMissing.Remove(style);
            // Pools already recorded under the old generation are drawn again and pick up the
            // fresh copy.
            _gen++;
            ModLog.Verbose("PoolWater: water style " + style + " reset to its shipped values (" + restored
                           + " tuned copy thrown away, look generation " + _gen + ")");
            return restored;
        }

        // Shared translucent clear water look: a transparent Standard material, else a
        // calmed copy of the given tar material. NEVER touches the game's own material.
        public static Material ClearLook(Material tar)
        {
            // Built once; a later call with a different tar material still returns the first
            // result.
            if (_clear != null) return _clear;

            // Pale water glass.
            var bodyTint = new Color(0.20f, 0.50f, 0.62f, 0.38f);

            Material m = null;
            Shader standard = Shader.Find("Standard");
            if (standard != null)
            {
                m = new Material(standard);
                // Setting _Mode alone does not switch the Standard shader, so the blend, ZWrite
                // and keywords below do it by hand.
                m.SetFloat("_Mode", 3f);               // transparent
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.98f);
                if (m.HasProperty("_Metallic"))   m.SetFloat("_Metallic", 0f);
            }
            else if (tar != null)
            {
                // no Standard to base on: clone tar and calm it down
                m = new Material(tar);
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0.15f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.98f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.98f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            }
            // No Standard shader and no tar material: no fallback exists and callers get null.
            if (m == null) return null;

            // 3000 is Unity's Transparent queue, so the glass draws after opaque geometry.
            m.renderQueue = 3000;
            m.name = "DTP_WaterClear";
            m.color = bodyTint;
            // Kept across scene loads, like the other copies made here, so the cache fields never
            // point at an unloaded object.
            UnityEngine.Object.DontDestroyOnLoad(m);
            return _clear = m;
        }

        // ---- A copy of the game's ocean water material ----

        // One copy of the game material.
        private static Material BuildVanilla()
        {
            // A live, loaded surface first - the material it really renders with.
            try
            {
                var instances = PInstances != null ? PInstances.GetValue(null, null) as IEnumerable : null;
                if (instances != null)
                    foreach (var o in instances)
                    {
                        WaterVolume wv = o as WaterVolume;
                        MeshRenderer surface = wv != null && FSurface != null
                            ? FSurface.GetValue(wv) as MeshRenderer : null;
                        Material gm = surface != null ? surface.sharedMaterial : null;
                        // Surfaces that have no material or shader yet are skipped, and the first
                        // usable one wins.
                        if (gm == null || gm.shader == null) continue;

                        var copy = new Material(gm);
                        copy.name = "DTP_WaterVanilla";      // our copy, not the game's asset
                        UnityEngine.Object.DontDestroyOnLoad(copy);
                        ModLog.Info("PoolWater: using a copy of the game's ocean material '" + gm.name + "' (shader '" + gm.shader.name + "') for water pools.");
                        return copy;
                    }
            }
            catch (Exception e) { ModLog.Warn("PoolWater: could not copy the ocean material: " + e.Message); }

            // No loaded ocean: any loaded material WITH the water shader - prefers one
            // whose name starts with "water".
            return FromLoadedMaterials();
        }

        // The game's own water material when no live ocean can be found.
        private static Material FromLoadedMaterials()
        {
            try
            {
                Material best = null;
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null || m.shader == null || m.shader.name != WaterShader) continue;
                    // Our own copies also carry the water shader and are returned by
                    // FindObjectsOfTypeAll; without this, a copy of our own copy could be picked.
                    if (m.name.StartsWith("DTP_")) continue;                 // ours, not the game's
                    // The first match is kept unless a later one starts with "water" and the kept
                    // one does not. For example, "Ocean" then "water_a" then "water_b" ends with
                    // water_a.
                    if (best == null || (m.name.ToLowerInvariant().StartsWith("water")
                                         && !best.name.ToLowerInvariant().StartsWith("water")))
                        best = m;                                            // prefer the surface
                }
                if (best == null)
                {
                    ModLog.Verbose("PoolWater: no ocean surface and no loaded '" + WaterShader + "' material yet, the plain tint is used for now");
                    return null;
                }

                var copy = new Material(best);
                copy.name = "DTP_WaterVanilla";
                UnityEngine.Object.DontDestroyOnLoad(copy);
                ModLog.Info("PoolWater: no ocean surface loaded, using a copy of the loaded game material '" + best.name + "' (shader '" + WaterShader + "') for water pools.");
                return copy;
            }
            catch (Exception e) { ModLog.Warn("PoolWater: could not search the loaded materials: " + e.Message); return null; }
        }

        private static void Configure(Material m)
        {
            // While visuals are off, the setting's default is used instead of the tuned value;
            // either is clamped to 0-1.
            float d = Mathf.Clamp01(ModSettings.VisualsEnable.Value
                                      ? ModSettings.WaterDepthLook.Value
                                      : (float)ModSettings.WaterDepthLook.DefaultValue);
            // One material serves every pool, so a uniform depth look is used.
            m.SetFloatArray("_depth", new float[] { d, d, d, d });
            // No global wind on the pools.
            m.SetFloat("_UseGlobalWind", 0f);
        }

        // A style's own material asset from the bundle, copied once per game session -
        // usable as long as its shader is supported on this graphics card.
        private static Material StyleMaterial(WaterStyleOption style)
        {
            Material s;
            // A destroyed copy compares equal to null in Unity, so it is loaded again.
            if (StyleMats.TryGetValue(style, out s) && s != null) return s;
            if (StyleMissing.Contains(style)) return null;            // asked for, not there

            // The bundle names a style's own material after the style.
            string matName = "assets/materials/water/dtp_water_" + style.ToString().ToLowerInvariant() + ".mat";
            try
            {
                Material src = Plugin.Bundle != null ? Plugin.Bundle.LoadAsset<Material>(matName) : null;
                // An unsupported shader would draw wrongly, so such a style counts as missing and
                // falls back to the game water.
                if (src == null || src.shader == null || !src.shader.isSupported)
                {
                    StyleMissing.Add(style);
                    ModLog.Warn("PoolWater: water style " + style + " is not usable ("
                        + (src == null ? "'" + matName + "' not in the bundle"
                           : "shader " + (src.shader == null ? "missing" : src.shader.name + " not supported on this graphics card"))
                        + ") - the Game water is used");
                    return null;
                }
                // One copy for the game session: the bundled asset stays untouched.
                Material st = new Material(src);
                st.name = "DTP_Water_" + style;
                s = st;
                UnityEngine.Object.DontDestroyOnLoad(s);
                StyleMats[style] = s;
                ModLog.Info("PoolWater: water style " + style + " loaded (material '" + src.name + "', shader '" + src.shader.name + "')");
                return s;
            }
            catch (Exception e)
            {
                StyleMissing.Add(style);
                ModLog.Warn("PoolWater: water style " + style + " could not be loaded: " + e.Message + " - the Game water is used");
                return null;
            }
        }

        // What a pool is drawn with: the style it is set to (its own material), else the
        // game's water.
        private static Material Current(LiquidVolume v)
        {
            // Without a volume the default style is used.
            WaterStyleOption scheme = v != null ? PoolStyles.For(v) : StyleInUse;
            if (scheme != WaterStyleOption.Game)
            {
                Material style = StyleMaterial(scheme);
                if (style != null) return style;                    // its own material
            }
            return GameWater();
        }

        // The game's water: search, copy once (and apply the look over the copy), else
        // the clear fallback while no game material has been found.
        private static Material GameWater()
        {
            // Unscaled time, so the search also goes on while the game is paused. The throttle
            // stops FindObjectsOfTypeAll from running every frame.
            if (_vanilla == null && Time.unscaledTime >= _nextSearch)
            {
                _nextSearch = Time.unscaledTime + 2f;
                _vanilla = BuildVanilla();
                if (_vanilla != null)
                {
                    // Pools already drawn with the clear fallback under the current generation
                    // redraw with the new ocean copy.
                    _gen++;
                    // The preset is applied once per copy. Configure then sets _depth and wind
                    // over it on every generation change.
                    if (!_skipPreset) WaterLook.Apply(_vanilla);
                    _skipPreset = false;
                }
            }
            if (_vanilla != null)
            {
                // RequestRefresh bumps _gen, so a changed WaterDepthLook setting reaches the
                // shared copy here.
                if (_configuredGen != _gen) { Configure(_vanilla); _configuredGen = _gen; }
                return _vanilla;
            }
            return _clear;
        }

        // The water shader reads _WaterTime: the ocean copy gets the game's own water
        // clock once per frame, else the game clock.
        private static void FeedTime()
        {
            // Only the ocean copy takes the clock; style materials are left as they are.
            if (_vanilla == null || Time.frameCount == _timeFrame) return;
            _timeFrame = Time.frameCount;
            float t = Time.time;
            try
            {
                // If the field is missing or its value is not a float, the catch keeps Time.time.
                if (FWaterTime != null) t = (float)FWaterTime.GetValue(null);
            }
            catch { /* game clock it is */ }
            _vanilla.SetFloat("_WaterTime", t);
        }

        private static void Tick(LiquidVolume v)
        {
            if (v == null || v.m_liquidType != LiquidType.Water) return;   // other liquids untouched
            // With no graphics device (a headless server) there is nothing to draw.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;   // headless

            // Keep searching for the game's water.
            if (_vanilla == null) GameWater();

            int gen;
            // Already drawn in this generation: only the clock advances.
            if (Done.TryGetValue(v, out gen) && gen == _gen) { FeedTime(); return; }

            Material pick = Current(v);
            // Nothing usable yet (no ocean copy and no clear look built). The pool is left
            // unrecorded, so it is retried on the next Update.
            if (pick == null) return;
            if (pick == _vanilla) FeedTime();

            // Recorded before the renderers are set. If an exception is thrown below, the pool is
            // not drawn again until the generation changes.
            Done[v] = _gen;
            ModLog.Verbose("PoolWater: pool " + v.name + " at " + v.transform.position.ToString("0") + " drawn with '" + pick.name + "' (look generation " + _gen + ")");
            foreach (Renderer r in v.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;               // particles keep their look
                // A renderer with no material slots still gets one, so it draws with the pool
                // water.
                var mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) mats[i] = pick;
                // sharedMaterials assigns the shared material without a per-renderer instance, so
                // later changes to it show on every pool at once.
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        [HarmonyPatch(typeof(LiquidVolume), "OnDestroy")]
        private static class Patch_OnDestroy
        {
            private static void Prefix(LiquidVolume __instance)
            {
                // Removing the entry stops Done from growing with pools that no longer exist.
                Done.Remove(__instance);
            }
        }

        [HarmonyPatch(typeof(LiquidVolume), "Update")]
        private static class Patch_Update
        {
            private static void Postfix(LiquidVolume __instance)
            {
                // An exception here is logged and swallowed so the game's own Update is
                // unaffected.
                try { Tick(__instance); }
                catch (Exception e) { ModLog.VerboseWarn("PoolWater.Tick: " + e.Message); }
            }
        }
    }
}
