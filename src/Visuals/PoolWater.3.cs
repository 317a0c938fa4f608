using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DrainTarPit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using WaterAndTarPools.Logging;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Visuals
{
    // WATER FOR THE POOLS.
    //
    // A water pool is drawn with the water style chosen for it: a material from the mod's
    // bundle, or, for the Game style, a copy of the game's own ocean material. While no ocean
    // material can be found, the plain translucent tint is used. Every pool remembers the look
    // generation it was drawn with and is redrawn whenever the generation changes.
    internal static class PoolWater
    {
        /// <summary>
        /// Owned here: destroyed by ResetLook and built again by GameWater.
        /// </summary>
        private static Material _vanilla; // a copy of the game's own ocean material; null while none is found
        private static Material _clear;   // the plain translucent tint

        /// <summary>
        /// Configure runs once per generation, not every frame.
        /// </summary>
        private static int _configuredGen; // the look generation _vanilla was last configured for
        private static float _nextSearch;
        /// <summary>
        /// Read and cleared when the next ocean copy is built.
        /// </summary>
        private static bool _skipPreset;   // the next ocean copy is left without the look preset

        private const string WaterShader = "Custom/Water";

        private static readonly FieldInfo FSurface = AccessTools.Field(typeof(WaterVolume), "m_waterSurface");
        private static readonly FieldInfo FWaterTime = AccessTools.Field(typeof(WaterVolume), "s_waterTime");
        private static readonly PropertyInfo PInstances = AccessTools.Property(typeof(WaterVolume), "Instances");
        /// <summary>
        /// Starts at 1, so a pool missing from Done never matches, and a new pool is drawn on its
        /// first Update.
        /// </summary>
        private static int _gen = 1;
        private static int _timeFrame = -1;
        /// <summary>
        /// The generation each pool was last drawn with; a pool whose value differs from _gen is
        /// drawn again.
        /// </summary>
        private static readonly Dictionary<LiquidVolume, int> Done = new Dictionary<LiquidVolume, int>();
        private static readonly Dictionary<WaterStyleOption, Material> StyleMats = new Dictionary<WaterStyleOption, Material>();
        /// <summary>
        /// Styles that failed to load, so the bundle is not searched again every frame; ResetStyle
        /// clears the entry.
        /// </summary>
        private static readonly HashSet<WaterStyleOption> StyleMissing = new HashSet<WaterStyleOption>();

        /// <summary>Call when a preset is applied: every pool is drawn again.</summary>
        public static void RequestRefresh() => _gen++;

        /// <summary>The water material of the current draw: the chosen style, else the game's ocean copy, else the plain tint.</summary>
        internal static Material Active
        {
            get
            {
                WaterStyleOption style = PoolSettings.WaterStyle != null ? PoolSettings.WaterStyle.Value : WaterStyleOption.Game;
                // A style that failed to load falls back to the ocean copy or the tint.
                if (style != WaterStyleOption.Game && StyleMats.TryGetValue(style, out Material m) && m != null) return m;
                return _vanilla != null ? _vanilla : _clear;
            }
        }

        /// <summary>Whether a copy of the game's ocean material exists.</summary>
        internal static bool IsOceanCopy => _vanilla != null;

        /// <summary>Drops the game ocean copy, so the next look is built from the game's surface afresh.</summary>
        internal static void ResetLook(bool withPreset)
        {
            if (_vanilla != null) UnityEngine.Object.Destroy(_vanilla);
            _vanilla = null; // next search rebuilds it
            // The next GameWater call searches at once, not two seconds later.
            _nextSearch = 0f;
            _skipPreset = !withPreset;
            // Makes every pool take the new material.
            _gen++;
        }

        internal static WaterStyleOption StyleInUse => PoolStyles.Default;

        internal static Material StyleLook() => StyleLook(StyleInUse);

        /// <summary>The bundle material of a style; null for the Game style.</summary>
        internal static Material StyleLook(WaterStyleOption s)
        {
            if (s != WaterStyleOption.Game) return StyleMaterial(s);
            return null;
        }

        /// <summary>Throws away the tuned copy of a style, so it is loaded from the bundle again.</summary>
        internal static int ResetStyle(WaterStyleOption style)
        {
            int dropped = 0;
            if (StyleMats.TryGetValue(style, out Material m))
            {
                StyleMats.Remove(style);
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                    dropped++;
                }
            }
            StyleMissing.Remove(style);
            // Pools are redrawn and load the style again on their next draw.
            _gen++;
            ModLog.Verbose("PoolWater: water style " + style + " reset to its shipped values (" + dropped + " tuned copy thrown away, look generation " + _gen + ")");
            return dropped;
        }

        /// <summary>The plain translucent tint, built once from the Standard shader or, failing that, from the tar material.</summary>
        public static Material ClearLook(Material tar)
        {
            // Built once; later calls return the same material whatever tar is given.
            if (_clear != null) return _clear;
            Color tint = new Color(0.2f, 0.5f, 0.62f, 0.38f);
            Material m = null;
            Shader standard = Shader.Find("Standard");
            if (standard != null)
            {
                m = new Material(standard);
                // _Mode 3 and the blend, ZWrite and keyword settings below together make the
                // Standard shader draw translucent; _Mode alone does not change how it renders.
                m.SetFloat("_Mode", 3f); // transparent
                m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.98f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            }
            else if (tar != null)
            {
                m = new Material(tar);
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0.15f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.98f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.98f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            }
            if (m == null) return null;
            // 3000 is Unity's Transparent queue, drawn after opaque geometry.
            m.renderQueue = 3000;
            m.name = "DTP_WaterClear";
            m.color = tint;
            // Kept across scene loads, like the other copies made here.
            UnityEngine.Object.DontDestroyOnLoad(m);
            return _clear = m;
        }

        // a copy of the surface material of the first ocean volume that has one
        private static Material BuildVanilla()
        {
            try
            {
                IEnumerable volumes = PInstances != null ? PInstances.GetValue(null, null) as IEnumerable : null;
                // With no readable list of ocean volumes, any loaded water material is searched
                // instead.
                if (volumes == null) return FromLoadedMaterials();
                foreach (object o in volumes)
                {
                    WaterVolume volume = o as WaterVolume;
                    MeshRenderer surface = volume != null && FSurface != null ? FSurface.GetValue(volume) as MeshRenderer : null;
                    Material src = surface != null ? surface.sharedMaterial : null;
                    if (src == null || src.shader == null) continue;
                    // A copy, so the settings changed here never reach the game's ocean.
                    Material copy = new Material(src) { name = "DTP_WaterVanilla" };
                    UnityEngine.Object.DontDestroyOnLoad(copy);
                    ModLog.Info("PoolWater: using a copy of the game's ocean material '" + src.name + "' (shader '" + src.shader.name + "') for water pools.");
                    return copy;
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("PoolWater: could not copy the ocean material: " + ex.Message);
            }
            return FromLoadedMaterials();
        }

        // a copy of any loaded material with the game's water shader, one named "water..." preferred
        private static Material FromLoadedMaterials()
        {
            try
            {
                Material best = null;
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    // Our own DTP_ copies are skipped, so a copy is never made from a copy.
                    if (m == null || m.shader == null || m.shader.name != WaterShader || m.name.StartsWith("DTP_")) continue;
                    // The first match is kept unless a later one starts with "water" and the kept
                    // one does not.
                    if (best == null || (m.name.ToLowerInvariant().StartsWith("water") && !best.name.ToLowerInvariant().StartsWith("water")))
                        best = m;
                }
                if (best == null)
                {
                    ModLog.Verbose("PoolWater: no ocean surface and no loaded 'Custom/Water' material yet, the plain tint is used for now");
                    return null;
                }
                Material copy = new Material(best) { name = "DTP_WaterVanilla" };
                UnityEngine.Object.DontDestroyOnLoad(copy);
                ModLog.Info("PoolWater: no ocean surface loaded, using a copy of the loaded game material '" + best.name + "' (shader 'Custom/Water') for water pools.");
                return copy;
            }
            catch (Exception ex)
            {
                ModLog.Warn("PoolWater: could not search the loaded materials: " + ex.Message);
                return null;
            }
        }

        private static void Configure(Material m)
        {
            float depth = Mathf.Clamp01(PoolSettings.WaterDepthLook.Value);
            // The same depth is written to all four entries of the shader's _depth array.
            m.SetFloatArray("_depth", new float[] { depth, depth, depth, depth });
            // Switched off, the game's global wind is not used for the pool water.
            m.SetFloat("_UseGlobalWind", 0f);
        }

        // the style's material from the bundle, copied once; a style that cannot be used is remembered
        private static Material StyleMaterial(WaterStyleOption style)
        {
            if (StyleMats.TryGetValue(style, out Material m) && m != null) return m;
            if (StyleMissing.Contains(style)) return null;
            string path = "assets/materials/water/dtp_water_" + style.ToString().ToLowerInvariant() + ".mat";
            try
            {
                Material src = Plugin.Bundle != null ? Plugin.Bundle.LoadAsset<Material>(path) : null;
                // A shader the card cannot run would draw wrong, so the style is marked missing
                // and the Game water is used.
                if (src == null || src.shader == null || !src.shader.isSupported)
                {
                    StyleMissing.Add(style);
                    ModLog.Warn("PoolWater: water style " + style + " is not usable ("
                        + (src == null ? "'" + path + "' not in the bundle" : "shader " + (src.shader == null ? "missing" : src.shader.name + " not supported on this graphics card"))
                        + ") - the Game water is used");
                    return null;
                }
                m = new Material(src) { name = "DTP_Water_" + style };
                UnityEngine.Object.DontDestroyOnLoad(m);
                StyleMats[style] = m;
                ModLog.Info("PoolWater: water style " + style + " loaded (material '" + src.name + "', shader '" + src.shader.name + "')");
                return m;
            }
            catch (Exception ex)
            {
                StyleMissing.Add(style);
                ModLog.Warn("PoolWater: water style " + style + " could not be loaded: " + ex.Message + " - the Game water is used");
                return null;
            }
        }

        private static Material Current(LiquidVolume v)
        {
            WaterStyleOption style = v != null ? PoolStyles.For(v) : StyleInUse;
            if (style != WaterStyleOption.Game)
            {
                Material m = StyleMaterial(style);
                if (m != null) return m;
            }
            return GameWater();
        }

        // the ocean copy, searched for at most every two seconds while there is none
        private static Material GameWater()
        {
            // The search reads the scene, so while nothing is found it runs at most every two
            // seconds.
            if (_vanilla == null && Time.unscaledTime >= _nextSearch)
            {
                _nextSearch = Time.unscaledTime + 2f;
                _vanilla = BuildVanilla();
                if (_vanilla != null)
                {
                    // A new copy changes the result of Current, so every pool is redrawn.
                    _gen++;
                    if (!_skipPreset) WaterLook.Apply(_vanilla);
                    _skipPreset = false;
                }
            }
            if (_vanilla != null)
            {
                if (_configuredGen != _gen)
                {
                    Configure(_vanilla);
                    _configuredGen = _gen;
                }
                return _vanilla;
            }
            return _clear;
        }

        // the ocean copy's wave time, once a frame, from the game's water clock when it can be read
        private static void FeedTime()
        {
            // The copy is shared by all pools, so the time is set once a frame, not once per pool.
            if (_vanilla == null || Time.frameCount == _timeFrame) return;
            _timeFrame = Time.frameCount;
            float t = Time.time;
            try
            {
                // Read by reflection, so pool waves keep time with the ocean; on failure Time.time
                // is used.
                if (FWaterTime != null) t = (float)FWaterTime.GetValue(null);
            }
            catch
            {
                // Time.time is used
            }
            _vanilla.SetFloat("_WaterTime", t);
        }

        private static void Tick(LiquidVolume v)
        {
            // Skipped without a graphics device, where there is nothing to draw.
            if (v == null || v.m_liquidType != LiquidType.Water || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // Searches for the ocean copy every frame while there is none, even for pools already
            // drawn.
            if (_vanilla == null) GameWater();
            if (Done.TryGetValue(v, out int drawnGen) && drawnGen == _gen)
            {
                FeedTime();
                return;
            }
            Material m = Current(v);
            // Neither an ocean copy nor a tint exists yet; the pool is not marked drawn and is
            // tried again next frame.
            if (m == null) return;
            if (m == _vanilla) FeedTime();
            // Marked before the renderers are set, so a throw below does not make the draw repeat
            // every frame.
            Done[v] = _gen;
            ModLog.Verbose("PoolWater: pool " + v.name + " at " + v.transform.position.ToString("0") + " drawn with '" + m.name + "' (look generation " + _gen + ")");
            foreach (Renderer r in v.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // At least one slot, so a renderer without materials still gets the water.
                Material[] mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) mats[i] = m;
                r.sharedMaterials = mats;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        [HarmonyPatch(typeof(LiquidVolume), "Update")]
        private static class Patch_Update
        {
            private static void Postfix(LiquidVolume __instance)
            {
                try { PoolWater.Tick(__instance); }
                catch (Exception ex) { ModLog.VerboseWarn("PoolWater.Tick: " + ex.Message); }
            }
        }

        // a destroyed pool is forgotten
        [HarmonyPatch(typeof(LiquidVolume), "OnDestroy")]
        private static class Patch_OnDestroy
        {
            private static void Prefix(LiquidVolume __instance)
            {
                // Without this, destroyed pools would stay as keys in Done.
                PoolWater.Done.Remove(__instance);
            }
        }
    }
}
