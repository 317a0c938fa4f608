/*
 * Swaps the materials of water-type liquid volumes for a pool look, driven by a postfix on each
 * LiquidVolume's Update. Each tick picks a material per pool: the pool's sign style from the
 * bundle (loaded once and cached in StyleMats, or marked in StyleMissing), else a permanent copy
 * of the game's ocean material, else a shared clear tint. A generation counter, _gen, is bumped by
 * every reset and by each new ocean copy. Done records the generation each pool was last drawn
 * with, so renderers are only rewritten after a bump. The ocean copy gets the WaterLook preset
 * once per new copy, Configure's depth and wind values once per generation, and the game's water
 * clock once per frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Rendering;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Visuals
{
    /// <summary>
    /// The look of the pool water in the pit: the selected WaterStyle or the game's ocean.
    ///
    /// The WaterStyle options are materials from the mod's bundle
    /// (assets/materials/water/dtp_water_&lt;style&gt;.mat); a pool takes the style of its own sign,
    /// the default one otherwise. The style 'Game' uses a COPY of the game's ocean material (the live
    /// water surface's, else a loaded 'Custom/Water' material), never the game's own instance:
    ///   - _depth is set to the 0..1 level from [Drain] WaterDepthLook,
    ///   - _UseGlobalWind is set to 0,
    ///   - _WaterTime is fed each frame from the game's shared water clock, so the waves keep moving.
    /// No WaterVolume is created for a pool.
    /// </summary>
    internal static class PoolWater
    {
        /// <summary>
        /// Shader name that FromLoadedMaterials requires before a loaded material counts as an
        /// ocean material.
        /// </summary>
        const string WaterShader = "Custom/Water";

        /// <summary>
        /// Reflection handles into WaterVolume. Each one may be null, and every use checks for
        /// that, falling back to the loaded-material search or to Time.time.
        /// </summary>
        static readonly FieldInfo FSurface = AccessTools.Field(typeof(WaterVolume), "m_waterSurface");
        static readonly FieldInfo FWaterTime = AccessTools.Field(typeof(WaterVolume), "s_waterTime");
        static readonly PropertyInfo PInstances = AccessTools.Property(typeof(WaterVolume), "Instances");

        /// <summary>
        /// _gen starts at 1, while _configuredGen starts at the default 0, so the first copy
        /// GameWater returns is always configured first.
        /// </summary>
        static int _gen = 1;
        /// <summary>
        /// Frame count at which the clock was last fed; -1 never equals Time.frameCount, so the
        /// first feed always runs.
        /// </summary>
        static int _timeFrame = -1;
        /// <summary>
        /// Maps each pool to the look generation it was last drawn with; Patch_OnDestroy removes
        /// the entry when the volume goes away.
        /// </summary>
        static readonly Dictionary<LiquidVolume, int> Done = new Dictionary<LiquidVolume, int>();

        /// <summary>Asks every pool to re-read the look on its next tick (called when the scene loads).</summary>
        public static void RequestRefresh() { _gen++; }

        // ---------------------------------------------------------------- lifetime of the look
        static Material _vanilla;   // copy of the ocean material (for the Game style)
        static Material _clear;     // a modest clear tint, used while no 'Custom/Water' material is loaded
        /// <summary>
        /// The generation at which Configure last ran on the ocean copy; a mismatch with _gen makes
        /// GameWater run it again.
        /// </summary>
        static int _configuredGen;
        /// <summary>
        /// Unscaled-time deadline that throttles BuildVanilla to one search every 2 seconds; 0
        /// allows an immediate search.
        /// </summary>
        static float _nextSearch;
        static bool _skipPreset;    // true after a reset without preset: the next copy skips WaterLook

        /// <summary>The material the pool water uses when no pool is at hand: the loaded material of the
        /// WaterStyle setting, else the ocean copy, else the clear tint.</summary>
        internal static Material Active
        {
            get
            {
                // When ModSettings.WaterStyle is null, the Game style is assumed.
                DrainTarPit.WaterStyleOption style = ModSettings.WaterStyle != null ? ModSettings.WaterStyle.Value : DrainTarPit.WaterStyleOption.Game;
                // A non-Game style counts only if it is already cached in StyleMats; this getter
                // never loads anything from the bundle.
                if (style != DrainTarPit.WaterStyleOption.Game && StyleMats.TryGetValue(style, out Material m) && m != null) { return m; }
                // Returns null when neither the ocean copy nor ClearLook's material has been built
                // yet.
                return _vanilla != null ? _vanilla : _clear;
            }
        }

        /// <summary>True while a copy of the game's ocean material exists.</summary>
        internal static bool IsOceanCopy => _vanilla != null;

        /// <summary>Throws away the copy of the game's ocean look, so the next use re-reads it from the game;
        /// the style setting itself is left alone.</summary>
        /// <param name="withPreset">false skips WaterLook on the next copy.</param>
        internal static void ResetLook(bool withPreset)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"PoolWater.ResetLook(withPreset={withPreset})"); }
            // Every pool loses the copy at once. Setting _nextSearch to 0 lets the next GameWater
            // call search straight away instead of waiting out the 2-second throttle.
            if (_vanilla != null) { UnityEngine.Object.Destroy(_vanilla); }
            _vanilla = null;
            _nextSearch = 0f;
            // GameWater reads this flag and clears it after the next successful copy, so only that
            // one copy skips the preset.
            _skipPreset = !withPreset;
            // The bump makes every pool pick its material again on its next tick, so each gets the
            // new copy or the clear tint.
            _gen++;
        }

        /// <summary>The default WaterStyle of the pools.</summary>
        internal static DrainTarPit.WaterStyleOption StyleInUse => Signs.PoolStyles.Default;

        /// <summary>The material of the default style, null for 'Game'.</summary>
        internal static Material StyleLook() => StyleLook(StyleInUse);

        /// <summary>The bundle material of a WaterStyle option, null for 'Game' or when it cannot be loaded.</summary>
        internal static Material StyleLook(DrainTarPit.WaterStyleOption style)
        {
            // Game has no bundle material; callers get null and fall back to the ocean copy.
            if (style == DrainTarPit.WaterStyleOption.Game) { return null; }
            return StyleMaterial(style);
        }

        /// <summary>Throws away a WaterStyle's material copy, so its next use loads it from the bundle again. Returns how many copies were destroyed.</summary>
        internal static int ResetStyle(DrainTarPit.WaterStyleOption style)
        {
            int destroyed = 0;
            if (StyleMats.TryGetValue(style, out Material m))
            {
                // The entry is removed before the material is destroyed so that StyleMaterial
                // loads a fresh copy. A null entry is removed without being counted.
                StyleMats.Remove(style);
                if (m != null) { UnityEngine.Object.Destroy(m); destroyed++; }
            }
            StyleMissing.Remove(style);  // a missing bundle asset is tried again
            // Pools still drawn with the destroyed material are redrawn on their next tick because
            // their Done generation no longer matches.
            _gen++;
            ModLog.Verbose("PoolWater: water style " + style + " reset to its shipped values (" + destroyed + " tuned copy thrown away, look generation " + _gen + ")");
            return destroyed;
        }

        /// <summary>A neutral clear-water material: light tint, glossy, see-through. Built once, shared by every pool.</summary>
        /// <param name="tar">The material the clear look starts from when the Standard shader is not found. Null then gives no material.</param>
        public static Material ClearLook(Material tar)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"PoolWater.ClearLook(tar={tar})"); }
            if (_clear != null) { Material r102 = _clear; if (RuleLog.IsOn()) { ModLog.Verbose($"PoolWater.ClearLook: returns {r102} (line 102)"); } return r102; }
            // Under the Standard branch's SrcAlpha/OneMinusSrcAlpha blend, alpha 0.38 mixes 38% of
            // this colour over 62% of whatever lies behind.
            Color tint = new Color(0.2f, 0.5f, 0.62f, 0.38f);

            Material m = null;
            // Shader.Find returns null when Standard is not available at runtime, which sends the
            // code to the tar fallback.
            Shader standard = Shader.Find("Standard");
            if (standard != null)
            {
                // A plain Standard material switched to transparent.
                m = new Material(standard);
                // Setting _Mode from script does not reconfigure a Standard material by itself, so
                // the blend factors, depth write and keywords it reads are set by hand below.
                m.SetFloat("_Mode", 3f);             // transparent
                m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                // No depth write, as usual for alpha-blended surfaces.
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                if (m.HasProperty("_Glossiness")) { m.SetFloat("_Glossiness", 0.98f); }
                if (m.HasProperty("_Metallic")) { m.SetFloat("_Metallic", 0f); }
            }
            else if (tar != null)
            {
                // The tar's own material with a weak normal map and a glossy surface.
                m = new Material(tar);
                // The tar material's shader is not known here, so each value is set only if the
                // property exists; both _Glossiness and _Smoothness are tried to cover either
                // name.
                if (m.HasProperty("_BumpScale")) { m.SetFloat("_BumpScale", 0.15f); }
                if (m.HasProperty("_Glossiness")) { m.SetFloat("_Glossiness", 0.98f); }
                if (m.HasProperty("_Smoothness")) { m.SetFloat("_Smoothness", 0.98f); }
                if (m.HasProperty("_Metallic")) { m.SetFloat("_Metallic", 0f); }
            }
            // Reached only when Standard is missing and no tar material was passed. _clear stays
            // null, so a later call tries again.
            if (m == null) { if (RuleLog.IsOn()) { ModLog.Verbose($"PoolWater.ClearLook: returns null (line 127) - inputs (tar={tar})"); } return null; }

            // The Transparent queue draws the tint after opaque geometry, so the blend shows what
            // lies underneath.
            m.renderQueue = (int)RenderQueue.Transparent;
            m.name = "DTP_WaterClear";
            m.color = tint;
            // Kept alive across scene loads, because _clear caches it for the rest of the session.
            UnityEngine.Object.DontDestroyOnLoad(m);
            Material r = _clear = m; if (RuleLog.IsOn()) { ModLog.Verbose($"PoolWater.ClearLook: returns {r} (line 132)"); } return r;
        }

        /// <summary>A copy of the game's ocean material (never the shared instance).</summary>
        static Material BuildVanilla()
        {
            try
            {
                // The live water surfaces first.
                IEnumerable volumes = PInstances != null ? PInstances.GetValue(null, null) as IEnumerable : null;
                // If Instances cannot be read, or is not enumerable, the loaded-material search is
                // the only source.
                if (volumes == null) { var r141 = FromLoadedMaterials(); if (RuleLog.IsOn()) { ModLog.Every("PoolWater.BuildVanilla:141", 2.0, $"PoolWater.BuildVanilla: returns {r141} (line 141)"); } return r141; }
                foreach (object instance in volumes)
                {
                    var volume = instance as WaterVolume;
                    MeshRenderer surface = volume != null && FSurface != null ? FSurface.GetValue(volume) as MeshRenderer : null;
                    Material shared = surface != null ? surface.sharedMaterial : null;
                    // Volumes without a surface renderer, material or shader are skipped; the
                    // first usable one wins.
                    if (shared == null || shared.shader == null) { continue; }
                    // new Material(shared) makes a copy, so later SetFloat calls on it leave the
                    // ocean's own material untouched.
                    var m = new Material(shared);
                    m.name = "DTP_WaterVanilla";
                    UnityEngine.Object.DontDestroyOnLoad(m);
                    ModLog.Info("PoolWater: using a copy of the game's ocean material '" + shared.name + "' (shader '" + shared.shader.name + "') for water pools.");
                    return m;
                }
            }
            catch (Exception e)
            {
                // After any failure here, control falls through to the loaded-material search
                // below.
                ModLog.Warn("PoolWater: could not copy the ocean material: " + e.Message);
            }
            // No ocean surface right now: pick a loaded 'Custom/Water' material instead.
            return FromLoadedMaterials();
        }

        /// <summary>The first loaded material that uses the 'Custom/Water' shader, preferring names that start with "water", copied and made permanent (null if none is loaded yet).</summary>
        static Material FromLoadedMaterials()
        {
            try
            {
                Material pick = null;
                // FindObjectsOfTypeAll also returns loaded materials that no scene object uses.
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null || m.shader == null) { continue; }
                    if (m.shader.name != WaterShader) { continue; }
                    if (m.name.StartsWith("DTP_")) { continue; }  // our own copies never count
                    // The first match is taken, and a later one replaces it only if its name
                    // starts with "water" and the held one's does not. For example, with
                    // 'OceanFoam', 'WaterDeep' and 'WaterB' in that order, 'WaterDeep' is kept.
                    if (pick == null || (m.name.ToLowerInvariant().StartsWith("water") && !pick.name.ToLowerInvariant().StartsWith("water")))
                    {
                        pick = m;
                    }
                }
                // A null result leaves _vanilla null, and GameWater tries again after its 2-second
                // wait.
                if (pick == null) { ModLog.Verbose("PoolWater: no ocean surface and no loaded 'Custom/Water' material yet, the plain tint is used for now"); return null; }
                var m2 = new Material(pick);
                m2.name = "DTP_WaterVanilla";
                UnityEngine.Object.DontDestroyOnLoad(m2);
                ModLog.Info("PoolWater: no ocean surface loaded, using a copy of the loaded game material '" + pick.name + "' (shader 'Custom/Water') for water pools.");
                return m2;
            }
            catch (Exception e)
            {
                ModLog.Warn("PoolWater: could not search the loaded materials: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets the per-generation values on the ocean copy; GameWater calls it whenever _gen has
        /// moved since the last run.
        /// </summary>
        static void Configure(Material m)
        {
            if (RuleLog.IsOn()) { ModLog.Every("PoolWater.Configure", 2.0, $"PoolWater.Configure(m={m})"); }
            // Every depth channel gets the same level.
            var level = Mathf.Clamp01(ModSettings.VisualsEnable.Value ? ModSettings.WaterDepthLook.Value : (float)ModSettings.WaterDepthLook.DefaultValue);
            // With visuals off, the setting's default replaces its value. The level is clamped to
            // 0..1 (for example 1.4 becomes 1) and the same level fills all four entries of the
            // array.
            m.SetFloatArray("_depth", new[] { level, level, level, level });
            m.SetFloat("_UseGlobalWind", 0f);  // a pool does not follow the global wind
        }

        /// <summary>
        /// Style copies stay cached until ResetStyle. StyleMissing remembers failed styles so the
        /// bundle is not queried again on every tick.
        /// </summary>
        static readonly Dictionary<DrainTarPit.WaterStyleOption, Material> StyleMats =
            new Dictionary<DrainTarPit.WaterStyleOption, Material>();
        static readonly HashSet<DrainTarPit.WaterStyleOption> StyleMissing = new HashSet<DrainTarPit.WaterStyleOption>();

        /// <summary>A style's bundle material: kept alive across scenes, null (with a miss mark) when the bundle asset is missing or its shader is not supported.</summary>
        static Material StyleMaterial(DrainTarPit.WaterStyleOption style)
        {
            // A cached copy that has been destroyed compares equal to null under Unity's
            // overloaded ==, so it falls through to a reload.
            if (StyleMats.TryGetValue(style, out Material have) && have != null) { Material r196 = have; if (RuleLog.IsOn()) { ModLog.Every("PoolWater.StyleMaterial:196", 2.0, $"PoolWater.StyleMaterial: returns {r196} (line 196)"); } return r196; }
            if (StyleMissing.Contains(style)) { if (RuleLog.IsOn()) { ModLog.Every("PoolWater.StyleMaterial:197", 2.0, $"PoolWater.StyleMaterial: returns null (line 197) - inputs (style={style})"); } return null; }
            // The enum name is lower-cased into the asset path, so a style named Blue would load
            // assets/materials/water/dtp_water_blue.mat.
            string path = "assets/materials/water/dtp_water_" + style.ToString().ToLowerInvariant() + ".mat";
            try
            {
                Material src = Plugin.Bundle != null ? Plugin.Bundle.LoadAsset<Material>(path) : null;
                // isSupported is false when the current graphics device cannot run the shader.
                // Such a style stays marked missing until ResetStyle clears the mark.
                if (src == null || src.shader == null || !src.shader.isSupported)
                {
                    StyleMissing.Add(style);
                    ModLog.Warn("PoolWater: water style " + style + " is not usable (" + (src == null ? "'" + path + "' not in the bundle" : "shader " + (src.shader == null ? "missing" : src.shader.name + " not supported on this graphics card")) + ") - the Game water is used");
                    return null;
                }
                // The bundle asset is copied, so tuning the copy never changes the asset itself.
                var m = new Material(src);
                m.name = "DTP_Water_" + style;
                UnityEngine.Object.DontDestroyOnLoad(m);
                StyleMats[style] = m;
                ModLog.Info("PoolWater: water style " + style + " loaded (material '" + src.name + "', shader '" + src.shader.name + "')");
                return m;
            }
            catch (Exception e)
            {
                StyleMissing.Add(style);
                ModLog.Warn("PoolWater: water style " + style + " could not be loaded: " + e.Message + " - the Game water is used");
                return null;
            }
        }

        /// <summary>The material for a pool's water: the pool's own style, else the default, else the game's ocean look.</summary>
        static Material Current(LiquidVolume v) { if (RuleLog.IsOn()) { ModLog.Every("PoolWater.Current", 2.0, $"PoolWater.Current(v={v})"); } DrainTarPit.WaterStyleOption style = v != null ? Signs.PoolStyles.For(v) : StyleInUse; if (style != DrainTarPit.WaterStyleOption.Game) { Material m = StyleMaterial(style); if (m != null) { Material r225 = m; if (RuleLog.IsOn()) { ModLog.Every("PoolWater.Current:225", 2.0, $"PoolWater.Current: returns {r225} (line 225)"); } return r225; } } Material r227 = GameWater(); if (RuleLog.IsOn()) { ModLog.Every("PoolWater.Current:227", 2.0, $"PoolWater.Current: returns {r227} (line 227)"); } return r227; }

        /// <summary>Style 'Game': the copy of the game's ocean material, searched at most every 2 seconds until found, or the clear tint meanwhile.</summary>
        static Material GameWater()
        {
            if (RuleLog.IsOn()) { ModLog.Every("PoolWater.GameWater", 2.0, $"PoolWater.GameWater: vanilla material cached={_vanilla != null}"); }

            // The copy is taken once an ocean material exists. Until then the clear tint is used.
            if (_vanilla == null && Time.unscaledTime >= _nextSearch)
            {
                // The deadline is set before searching, so a failed search waits 2 seconds: a miss
                // at 10.0 s allows the next try at 12.0 s.
                _nextSearch = Time.unscaledTime + 2f;
                _vanilla = BuildVanilla();
                if (_vanilla != null)
                {
                    _gen++;  // every pool re-reads its look
                    if (!_skipPreset) { WaterLook.Apply(_vanilla); }  // the saved or built-in look, once per new copy
                    // The skip applies to this one copy only; later copies get the preset again
                    // unless another ResetLook(false) sets the flag.
                    _skipPreset = false;
                }
            }

            if (_vanilla != null)
            {
                // Configure runs once per generation instead of on every call. A new copy has just
                // bumped _gen, so a fresh copy is always configured before it is returned.
                if (_configuredGen != _gen)
                {
                    Configure(_vanilla);
                    _configuredGen = _gen;
                }
                Material r247 = _vanilla; if (RuleLog.IsOn()) { ModLog.Every("PoolWater.GameWater:247", 2.0, $"PoolWater.GameWater: returns {r247} (line 247)"); } return r247;
            }
            // Until a copy exists, the clear tint is returned; it is null if ClearLook has not
            // built it yet.
            Material r249 = _clear; if (RuleLog.IsOn()) { ModLog.Every("PoolWater.GameWater:249", 2.0, $"PoolWater.GameWater: returns {r249} (line 249)"); } return r249;
        }

        // ---------------------------------------------------------------- time feed

        /// <summary>Feeds the game's shared water clock (WaterVolume.s_waterTime) to the ocean copy once per frame, so its waves keep moving. Fallback: Time.time.</summary>
        static void FeedTime()
        {
            if (RuleLog.IsOn()) { ModLog.Every("PoolWater.FeedTime", 2.0, $"PoolWater.FeedTime: vanilla cached={_vanilla != null}, frame {Time.frameCount}"); }
            // Every pool's Tick calls this, but the frame check lets the clock be written at most
            // once per frame.
            if (_vanilla == null || Time.frameCount == _timeFrame) { if (RuleLog.IsOn()) { ModLog.Every("PoolWater.FeedTime:256", 2.0, $"PoolWater.FeedTime: returns (line 256) - when _vanilla == null || Time.frameCount == _timeFrame: _vanilla={_vanilla}, Time.frameCount={Time.frameCount}, _timeFrame={_timeFrame}"); } return; }
            _timeFrame = Time.frameCount;
            // Time.time is used when the static field is missing or cannot be read.
            float t = Time.time;
            try
            {
                // The field is static, so GetValue takes null. A value that is not a float fails
                // the cast and lands in the catch below.
                if (FWaterTime != null) { t = (float)FWaterTime.GetValue(null); }
            }
            catch (Exception e)
            {
                if (RuleLog.IsOn()) { ModLog.Every("PoolWater.FeedTime:259", 2.0, "PoolWater.FeedTime: _WaterTime not readable, Time.time used: " + e.GetType().FullName + ": " + e.Message); }
            }
            // Every pool drawn with the shared copy gets the new clock value at once.
            _vanilla.SetFloat("_WaterTime", t);
        }

        // ---------------------------------------------------------------- swap

        static void Tick(LiquidVolume v)
        {
            // Only water volumes are handled, and nothing runs on a Null graphics device, for
            // example when rendering is turned off.
            if (v == null || v.m_liquidType != LiquidType.Water || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { if (RuleLog.IsOn()) { ModLog.Every("PoolWater.Tick:265", 2.0, $"PoolWater.Tick: returns (line 265) - inputs (v={v})"); } return; }
            // Starts the throttled ocean search even for pools that use their own style, so Active
            // and IsOceanCopy see a copy as soon as one exists.
            if (_vanilla == null) { GameWater(); }

            // A pool already drawn in this generation only needs the clock, so the renderer
            // rewrite is skipped.
            if (Done.TryGetValue(v, out int seen) && seen == _gen)
            {
                FeedTime();
                if (RuleLog.IsOn()) { ModLog.Every("PoolWater.Tick:269", 2.0, $"PoolWater.Tick: returns (line 269) - inputs (v={v})"); } return;
            }

            Material look = Current(v);
            // A null look leaves the pool unmarked in Done, so the next tick tries again.
            if (look == null) { if (RuleLog.IsOn()) { ModLog.Every("PoolWater.Tick:271", 2.0, $"PoolWater.Tick: returns (line 271) - inputs (v={v})"); } return; }
            // Feeding the clock here keeps the waves current on the first frame a pool is drawn
            // with the copy.
            if (look == _vanilla) { FeedTime(); }
            Done[v] = _gen;  // the look is set once per look generation

            ModLog.Verbose("PoolWater: pool " + v.name + " at " + v.transform.position.ToString("0") + " drawn with '" + look.name + "' (look generation " + _gen + ")");

            // Passing true includes inactive children, so renderers that are switched off now
            // already hold the look when they are enabled.
            foreach (Renderer r in v.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) { continue; }  // particle effects keep their own material
                // Every slot gets the same look, and a renderer with no materials still gets one
                // slot: 3 slots hold the look three times, 0 slots become 1.
                var mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) { mats[i] = look; }
                // Assigning sharedMaterials creates no per-renderer instances, so all pools share
                // the one material and its clock.
                r.sharedMaterials = mats;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// The postfix runs after every LiquidVolume.Update, so each volume checks its look once
        /// per frame.
        /// </summary>
        [HarmonyPatch(typeof(LiquidVolume), "Update")]
        static class Patch_Update
        {
            static void Postfix(LiquidVolume __instance)
            {
                // Any exception is caught, so a failure in the look never breaks the game's own
                // Update; it is logged only while RuleLog is on.
                try { PoolWater.Tick(__instance); }
                catch (Exception e) { if (RuleLog.IsOn()) { ModLog.Warn("PoolWater.Tick: " + e.Message); } }
            }
        }

        /// <summary>Forgets a pool once the game destroys its volume.</summary>
        [HarmonyPatch(typeof(LiquidVolume), "OnDestroy")]
        static class Patch_OnDestroy
        {
            /// <summary>
            /// Removes the entry so the dictionary does not keep destroyed volumes as keys.
            /// </summary>
            static void Prefix(LiquidVolume __instance) { Done.Remove(__instance); }
        }
    }
}
