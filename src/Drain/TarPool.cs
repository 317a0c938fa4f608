/*
 * Clones the game's tar LiquidVolume prefab into current tar and water pool prefabs, plus legacy
 * variants, and registers them in the ZNetScene after each Awake so pools resolve by their name
 * hash. At runtime DepositAtNozzle traces the stream's ballistic arc to a landing point and waits
 * out the flight time in a coroutine. It then fills a nearby pool or spawns one at rim height and
 * requests the deposit. Continue carries overflow from a pool's edge outward into a next pool,
 * spawning one if needed, with each hand-off numbered and capped. The cached prefabs and the tar
 * base viscosity are static state that only registration fills, so depositing, spawning and flow
 * updates depend on it having run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DrainTarPit;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using HarmonyLib;
using UnityEngine;
using KydlCore.Common;
using WaterAndTarPools.Core;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools.Drain
{
    /// <summary>
    /// The pools the pumped liquid settles in. Each is a clone of the game's tar LiquidVolume prefab, as tar or as
    /// water, registered in the ZNetScene. A pool is spawned where the pour lands, or a nearby one is filled, and
    /// overflow can run on into further pools.
    /// </summary>
    internal static class TarPool
    {
        /// <summary>Prefab names of the current and legacy pools.</summary>
        public const string PrefabName = "DTP_TarPool3";
        public const string LegacyTar2PrefabName = "DTP_TarPool2";
        /// <summary>
        /// FindVanillaTarVolume skips names that start with this or with LegacyWaterPrefabName.
        /// Because "DTP_TarPool" is a prefix of "DTP_TarPool2" and "DTP_TarPool3", and
        /// "DTP_WaterPool" a prefix of "DTP_WaterPool2", that prefix test excludes every pool
        /// prefab built here.
        /// </summary>
        public const string LegacyTarPrefabName = "DTP_TarPool";
        public const string WaterPrefabName = "DTP_WaterPool2";
        public const string LegacyWaterPrefabName = "DTP_WaterPool";

        public const string ZPool = "DTP_pool";
        public const string ZPoolOld = "TPD_pool";

        // Grid widths of the legacy pools, at 0.5 m cells.
        private const int TarGridWidth = 48;
        /// <summary>
        /// With CellScale the legacy grids span 32 x 0.5 = 16 m for the old tar pool and 48 x 0.5 =
        /// 24 m for the legacy water and DTP_TarPool2 pools.
        /// </summary>
        private const int LegacyTarGridWidth = 32;
        private const float CellScale = 0.5f;
        /// <summary>
        /// Written into m_maxDepth of every clone, legacy or current, regardless of settings.
        /// </summary>
        private const float MaxDepth = 12f;
        /// <summary>
        /// Continue rejects any hop greater than this, so a hop value of 6 is still handed on and 7
        /// is not.
        /// </summary>
        public const int MaxRunoffHops = 6;

        // Vanilla prefab the pools are cloned from. Its size is overridden for our pools.
        private const string VanillaPitName = "TarLiquid";

        /// <summary>
        /// Looked up once by name. If a lookup yields null, registration warns and stops, or water
        /// viscosity tuning and ApplyWaterFlow are skipped.
        /// </summary>
        private static readonly FieldInfo FNamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly FieldInfo FViscosity = AccessTools.Field(typeof(LiquidVolume), "m_viscocity");

        /// <summary>
        /// Built once and reused on every later ZNetScene Awake. They stay null if no vanilla
        /// source was found, so the next Awake tries the build again.
        /// </summary>
        private static GameObject _prefab;
        private static GameObject _waterPrefab;
        private static GameObject _legacyWaterPrefab;
        private static GameObject _legacyTarPrefab;
        private static GameObject _legacyTar2Prefab;
        /// <summary>
        /// Inactive, persistent parent for all clones, created lazily by the first BuildPrefab
        /// call.
        /// </summary>
        private static GameObject _container;

        // Tar's base viscosity, for flow scaling.
        private static float _tarBaseVisc;

        /// <summary>
        /// Any liquid other than Water maps to the tar prefab. Both are null until RegisterIn has
        /// run.
        /// </summary>
        private static GameObject Get(PumpLiquid liquid) => liquid == PumpLiquid.Water ? _waterPrefab : _prefab;

        /// <summary>
        /// Runs after every ZNetScene Awake; the prefab cache makes repeated Awakes re-register
        /// rather than rebuild.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Patch_ZNetSceneAwake
        {
            private static void Postfix(ZNetScene __instance) => RegisterIn(__instance);
        }

        // ---------------- registration ----------------

        private static void RegisterIn(ZNetScene scene)
        {
            // A null scene returns before anything is cached.
            if (scene == null) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.RegisterIn: returns (line 67) - inputs (scene={scene})"); return; }
            try
            {
                // The dictionary is keyed by the stable hash of each prefab name. Putting the
                // clones there is what lets a pool object be resolved from its name hash.
                var named = FNamedPrefabs != null
                    ? FNamedPrefabs.GetValue(scene) as System.Collections.Generic.Dictionary<int, GameObject>
                    : null;
                if (named == null)
                {
                    ModLog.Warn($"TarPool: ZNetScene.m_namedPrefabs not found (field known={FNamedPrefabs != null}) - the pumped liquid cannot be deposited.");
                    return;
                }
                // Current prefabs are registered before legacy ones, all cloned from the same
                // vanilla source. An exception in any step skips the remaining steps and is only
                // logged.
                RegisterOne(scene, named, PumpLiquid.Tar);
                RegisterOne(scene, named, PumpLiquid.Water);
                // Legacy clones, registered only so an old ZDO can deserialize into a known prefab. They are never spawned.
                RegisterLegacy(scene, named, PumpLiquid.Water);
                RegisterLegacy(scene, named, PumpLiquid.Tar);
            }
            catch (Exception e) { ModLog.Error("TarPool.RegisterIn failed: " + e); }
        }

        private static void RegisterOne(ZNetScene scene, System.Collections.Generic.Dictionary<int, GameObject> named, PumpLiquid liquid)
        {
            // The first call per liquid builds and caches the prefab; later calls reuse it.
            var cached = Get(liquid);
            if (cached == null)
            {
                cached = BuildPrefab(scene, liquid);
                if (liquid == PumpLiquid.Water) _waterPrefab = cached; else _prefab = cached;
            }
            if (cached == null) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.RegisterOne: returns (line 88) - inputs (scene={scene}, named={named}, liquid={liquid})"); return; }
            // The Contains check keeps m_prefabs free of duplicates across repeated Awakes. The
            // indexer overwrites any existing hash entry instead of throwing.
            if (!scene.m_prefabs.Contains(cached)) scene.m_prefabs.Add(cached);
            named[StringExtensionMethods.GetStableHashCode(cached.name)] = cached;
            ModLog.Verbose($"TarPool: '{cached.name}' registered in the ZNetScene.");
        }
        private static void RegisterLegacy(ZNetScene scene, System.Collections.Generic.Dictionary<int, GameObject> named, PumpLiquid liquid)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.RegisterLegacy(scene={scene}, named={named}, liquid={liquid})");
            // The water path builds only DTP_WaterPool, 48 cells wide. The tar path builds
            // DTP_TarPool at 32 cells and DTP_TarPool2 at 48 cells, all at 0.5 m.
            bool water = liquid == PumpLiquid.Water;
            if (liquid == PumpLiquid.Water && _legacyWaterPrefab == null)
                _legacyWaterPrefab = BuildPrefab(scene, liquid, legacy: true);
            if (!water && _legacyTarPrefab == null)
                _legacyTarPrefab = BuildPrefab(scene, liquid, legacy: true);
            // The intermediate 48 x 0.5 clone is registered independently, so a DTP_TarPool2 ZDO still
            // deserializes to itself instead of falling back to the current grid.
            if (!water && _legacyTar2Prefab == null)
                _legacyTar2Prefab = BuildPrefab(scene, liquid, legacy: true, legacyName: LegacyTar2PrefabName, legacyWidth: TarGridWidth);
            // DTP_TarPool2 is registered before the null check on the main legacy prefab, using
            // the same duplicate-free rules as RegisterOne.
            if (!water && _legacyTar2Prefab != null)
            {
                if (!scene.m_prefabs.Contains(_legacyTar2Prefab)) scene.m_prefabs.Add(_legacyTar2Prefab);
                named[StringExtensionMethods.GetStableHashCode(_legacyTar2Prefab.name)] = _legacyTar2Prefab;
            }
            var cached = water ? _legacyWaterPrefab : _legacyTarPrefab;
            // A legacy build that failed leaves nothing to register; a later Awake retries because
            // the field stays null.
            if (cached == null) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.RegisterLegacy: returns (line 103) - inputs (scene={scene}, named={named}, liquid={liquid})"); return; }
            if (!scene.m_prefabs.Contains(cached)) scene.m_prefabs.Add(cached);
            named[StringExtensionMethods.GetStableHashCode(cached.name)] = cached;
        }

        /// <summary>
        /// Clone the complete vanilla tar prefab and change the volume's grid.
        /// Source discovery: prefer the prefab named "TarLiquid"; otherwise, among prefabs with a LiquidVolume whose
        /// m_liquidType is Tar and that have a ZNetView, take the first match, so a vanilla rename degrades rather than
        /// breaking. If no source is found, nothing is built and the candidates are logged.
        /// </summary>
        private static GameObject BuildPrefab(ZNetScene scene, PumpLiquid liquid, bool legacy = false, string legacyName = null, int legacyWidth = 0)
        {
            var water = liquid == PumpLiquid.Water;
            // Each call rescans m_prefabs, so every clone is taken from whatever tar prefab is
            // present at that moment.
            var vanilla = FindVanillaTarVolume(scene);
            if (vanilla == null)
            {
                ModLog.Warn($"TarPool: no vanilla tar LiquidVolume prefab found for {liquid} - the pumped liquid cannot be deposited (it only pours out visually).");
                LogCandidates(scene);
                if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.BuildPrefab: returns null (line 116) - inputs (scene={scene}, liquid={liquid}, legacy={legacy}, legacyName={legacyName}, legacyWidth={legacyWidth})");
                return null;
            }

            // Clones parented to an inactive object stay dormant as prefabs. Each clone keeps its
            // own active flag, so instances spawned from it come out active.
            if (_container == null)
            {
                _container = new GameObject("DTP_PrefabContainer");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            // Instantiate as a child of the inactive container, then rename BEFORE it goes live, so the first Awake
            // already sees our name if anything keys on it.
            var go = UnityEngine.Object.Instantiate(vanilla, _container.transform, false);
            // An explicit legacyName wins. Otherwise water with legacy gives DTP_WaterPool, water
            // without legacy gives DTP_WaterPool2, and tar gives DTP_TarPool or DTP_TarPool3.
            go.name = legacyName ?? (water ? (legacy ? LegacyWaterPrefabName : WaterPrefabName) : (legacy ? LegacyTarPrefabName : PrefabName));

            // The true argument includes inactive children, which matters because the clone sits
            // under the inactive container.
            var lv = go.GetComponentInChildren<LiquidVolume>(true);
            // Current pools take the cell size from settings. WaterPoolSize sets the pool width
            // for tar as well as water.
            var scale = legacy ? CellScale : ModSettings.LiquidCellSize.Value;
            // Square grid. Legacy clones use their persisted width and the 0.5 m scale, independent of the
            // current settings.
            var width = legacyWidth > 0 ? legacyWidth :
                        legacy ? (water ? TarGridWidth : LegacyTarGridWidth) :
                        Mathf.Clamp(Mathf.RoundToInt(ModSettings.WaterPoolSize.Value / scale), 16, 128);
            // Assigned through reflection with type conversion, so the int or float literals fit
            // whatever type each field declares.
            Set(lv, "m_width", width);
            Set(lv, "m_scale", scale);
            Set(lv, "m_maxDepth", MaxDepth);
            // A zero initial volume makes every new pool start empty, so only deposits fill it.
            Set(lv, "m_initialVolume", 0f);

            var zn = go.GetComponent<ZNetView>();
            // Only a ZNetView on the root object is marked persistent; one on a child is not
            // touched.
            if (zn != null) zn.m_persistent = true;

            // Water tuning runs after the grid is set, so water clones share the tar grid rules.
            if (water) MakeWater(go, lv);

            ModLog.Info($"TarPool: '{go.name}' registered (clone of vanilla '{vanilla.name}', {width}x{width} cells of {scale} m).");
            return go;
        }

        // ---------------- water ----------------

        private static void MakeWater(GameObject go, LiquidVolume lv)
        {
            // From here on the clone no longer counts as a tar LiquidVolume in
            // FindVanillaTarVolume's type filter.
            lv.m_liquidType = LiquidType.Water;

            // Water's viscosity is the tar base scaled by the flow setting.
            try
            {
                if (FViscosity != null)
                {
                    // The clone copied the vanilla tar value, so this is tar's viscosity. For
                    // example, a base of 2 with a WaterFlow of 0.5 stores 1. A base of zero or
                    // less is left unchanged and not recorded.
                    var v = (float)FViscosity.GetValue(lv);
                    if (v > 0f)
                    {
                        _tarBaseVisc = v;                    // reference for live flow-scale changes
                        FViscosity.SetValue(lv, v * ModSettings.WaterFlow.Value);
                    }
                }
                // Sets an interval of a million seconds between random effects and turns off
                // shadow casting on the volume.
                Set(lv, "m_randomEffectInterval", 1000000f);
                Set(lv, "m_castShadow", false);
            }
            catch (Exception e) { ModLog.Warn("TarPool: water tuning failed: " + e.Message); }

            // Water look derived from the original tar material, applied to every non-particle renderer.
            Material tarMaterial = null;
            // The first non-particle renderer that has a material supplies the source. The search
            // stays null if no renderer qualifies.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer) && r.sharedMaterial != null) { tarMaterial = r.sharedMaterial; break; }
            var mat = PoolWater.ClearLook(tarMaterial);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // If ClearLook yields no material, every renderer keeps its tar material.
                if (mat == null) continue;
                // Every material slot gets the same material, with at least one slot even for a
                // renderer that had none.
                var arr = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                for (int i = 0; i < arr.Length; i++) arr[i] = mat;
                r.sharedMaterials = arr;
            }

            // Silence particles and sounds.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (!HostsLiquid(ps.gameObject)) ps.gameObject.SetActive(false);
            foreach (var sfx in go.GetComponentsInChildren<ZSFX>(true)) Quiet(sfx.gameObject, sfx);
            foreach (var asrc in go.GetComponentsInChildren<AudioSource>(true)) Quiet(asrc.gameObject, asrc);
        }

        /// <summary>Re-apply the flow multiplier to the water prefabs and to water pools already in the world, for live slider changes.</summary>
        internal static void ApplyWaterFlow()
        {
            // Before any water prefab is built there is no base to scale from, so the call does
            // nothing.
            if (_tarBaseVisc <= 0f || FViscosity == null) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.ApplyWaterFlow: returns (line 183) - when _tarBaseVisc <= 0f || FViscosity == null: _tarBaseVisc={_tarBaseVisc}, FViscosity={FViscosity}"); return; }
            // The absolute viscosity, the tar base times the current setting, not a factor to apply
            // again.
            float viscosity = _tarBaseVisc * ModSettings.WaterFlow.Value;
            try
            {
                // Updating the prefabs makes future spawns start at the new value. Only water
                // pools among TarPits.All are changed in the world.
                foreach (var p in new[] { _waterPrefab, _legacyWaterPrefab })
                {
                    var lv = p != null ? p.GetComponentInChildren<LiquidVolume>(true) : null;
                    if (lv != null) FViscosity.SetValue(lv, viscosity);
                }
                foreach (var pit in TarPits.All)
                    if (pit != null && pit.m_liquidType == LiquidType.Water) TarPitFlow.SetBaseViscosity(pit, viscosity);
            }
            catch (Exception e) { if (RuleLog.IsOn()) ModLog.Warn("TarPool.ApplyWaterFlow: " + e.Message); }
        }

        // A host that carries a LiquidVolume, LiquidSurface or MeshRenderer stays active; only the behaviour is disabled.
        private static void Quiet(GameObject host, Behaviour b)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.Quiet(host={host}, b={b})");
            // On a liquid-bearing object only the sound or effect component is disabled. Otherwise
            // the whole object is deactivated.
            if (HostsLiquid(host)) { b.enabled = false; if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.Quiet: returns (line 202) - inputs (host={host}, b={b})"); return; }
            host.SetActive(false);
        }
        private static bool HostsLiquid(GameObject host)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.HostsLiquid(host={host})");
            // Any one of the three components is enough to count as hosting the liquid.
            var result = host.GetComponent<LiquidVolume>() != null || host.GetComponent<LiquidSurface>() != null || host.GetComponent<MeshRenderer>() != null;
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.HostsLiquid: returns {result} (line 209)");
            return result;
        }

        /// <summary>
        /// Bounded candidate dump for when the source cannot be identified.
        /// </summary>
        private static void LogCandidates(ZNetScene scene)
        {
            // A prefab qualifies if it carries a LiquidVolume or its name contains "tar" in any
            // case. The 26th qualifier stops the loop, so at most 25 are listed.
            int n = 0;
            foreach (var p in scene.m_prefabs)
            {
                if (p == null) continue;
                var carrier = p.GetComponentInChildren<LiquidVolume>(true);
                bool tarLike = p.name.IndexOf("tar", StringComparison.OrdinalIgnoreCase) >= 0;
                if (carrier == null && !tarLike) continue;
                if (++n > 25) { ModLog.Info($"TarPool: ... more candidates not listed (the first 25 of at least {n} were shown)"); break; }
                ModLog.Info($"TarPool: candidate '{p.name}' LiquidVolume={(carrier != null ? carrier.m_liquidType.ToString() : "none")} ZNetView={p.GetComponent<ZNetView>() != null}");
            }
        }

        private static void Set(object o, string field, object value)
        {
            // The field is looked up on the runtime type. A missing field only warns and keeps the
            // vanilla value. A failed conversion throws into the caller's catch.
            var f = AccessTools.Field(o.GetType(), field);
            if (f == null) { ModLog.Warn("TarPool: LiquidVolume has no field " + field); return; }
            f.SetValue(o, System.Convert.ChangeType(value, f.FieldType));
        }

        // Prefer vanilla's TarLiquid; otherwise fall back to the first prefab carrying a tar LiquidVolume, so a
        // vanilla rename degrades to 'another vanilla tar prefab' instead of breaking.
        private static GameObject FindVanillaTarVolume(ZNetScene scene)
        {
            GameObject fallback = null;
            // Scanned in m_prefabs order. The exact vanilla name returns at once; otherwise the
            // first qualifying prefab is kept, and null means none qualified.
            foreach (var p in scene.m_prefabs)
            {
                if (p == null) continue;
                var lv = p.GetComponentInChildren<LiquidVolume>(true);
                if (lv == null || lv.m_liquidType != LiquidType.Tar) continue;
                // The ZNetView must be on the root object, even though the LiquidVolume may sit on
                // a child.
                if (p.GetComponent<ZNetView>() == null) continue;
                if (p.name.StartsWith(LegacyTarPrefabName)) { continue; }   // never clone our own tar prefabs
                if (p.name.StartsWith(LegacyWaterPrefabName)) { continue; }  // never clone our own water prefabs
                ModLog.Verbose($"TarPool: tar volume prefab candidate '{p.name}'");
                if (p.name == VanillaPitName) return p;   // exact source preferred
                if (fallback == null) fallback = p;
            }
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.FindVanillaTarVolume: returns {fallback} (line 249)");
            return fallback;     // vanilla rename: first match
        }

        // ---------------- deposit ----------------

        private static readonly RaycastHit[] LandHits = new RaycastHit[16];

        /// <summary>
        /// Predict where the liquid off the nozzle lands. The path is stepped ballistically in 0.02 second steps and
        /// each step is raycast against the world, ignoring our own pieces, characters and steep surfaces. If nothing
        /// is hit, the last point is dropped onto the ground height.
        /// </summary>
        private static Vector3 Landing(Vector3 pos, Vector3 dir, out float time)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.Landing(pos={pos}, dir={dir})");
            // Launch speed is the nozzle pressure, at least 0.5.
            var velocity = dir.normalized * Mathf.Max(0.5f, DrainTarPit.ModSettings.NozzlePressure.Value);
            var previous = pos;
            var acceleration = new Vector3(0f, -9.81f, 0f);
            time = 0f;
            // 250 steps of 0.02 s cap the simulated flight at 5 s.
            for (int step = 0; step < 250; step++)
            {
                // Constant-acceleration step: p + v·dt + a·dt²/2, where dt²/2 = 0.0004 / 2 =
                // 0.0002. Velocity is updated only after the step.
                var next = previous + velocity * 0.02f + acceleration * 0.0002f;
                var delta = next - previous;
                float length = delta.magnitude;
                if (length > 0.0001f)
                {
                    // Casts along this segment on all layers, ignoring triggers, and keeps up to
                    // 16 hits in the shared buffer.
                    int hitCount = Physics.RaycastNonAlloc(previous, delta / length, LandHits, length, ~0,
                        QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue;
                    Vector3 bestPoint = Vector3.zero;
                    for (int i = 0; i < hitCount; i++)
                    {
                        var hit = LandHits[i];
                        // Of the accepted hits the nearest wins. Surfaces with normal.y below 0.3
                        // are steeper than about 72 degrees and are passed through.
                        if (hit.collider == null || hit.distance >= best) continue;
                        if (hit.collider.GetComponentInParent<DtpPiece>() != null) continue;
                        if (hit.collider.GetComponentInParent<Character>() != null) continue;
                        if (hit.normal.y < 0.3f) continue;
                        best = hit.distance;
                        bestPoint = hit.point;
                    }
                    if (best < float.MaxValue)
                    {
                        // Flight time is interpolated within the step: a hit halfway along the
                        // segment adds 0.01 s.
                        time += 0.02f * (best / length);
                        if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.Landing: returns {bestPoint} (line 279)");
                        return bestPoint;
                    }
                }
                velocity += acceleration * 0.02f;
                previous = next;
                time += 0.02f;
            }
            // Without a hit in 5 s the last point is dropped to the ground height. If there is no
            // ZoneSystem, the airborne point is returned as is.
            if (ZoneSystem.instance != null) previous.y = ZoneSystem.instance.GetGroundHeight(previous);
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.Landing: returns {previous} (line 284)");
            return previous;
        }

        /// <summary>
        /// Height for a new pool: the highest ground at the point and on a 2.5 m ring around it, plus 0.2 m.
        /// </summary>
        private static float RimHeight(Vector3 p)
        {
            if (RuleLog.IsOn()) ModLog.Every("TarPool.RimHeight", 2.0, $"TarPool.RimHeight(p={p})");
            // Without a ZoneSystem the point's own height is used and no 0.2 m is added.
            if (ZoneSystem.instance == null) { if (RuleLog.IsOn()) ModLog.Every("TarPool.RimHeight:291", 2.0, $"TarPool.RimHeight: returns {p.y} (line 291)"); return p.y; }
            float ground = ZoneSystem.instance.GetGroundHeight(p);
            for (int i = 0; i < 8; i++)
            {
                // Eight samples 45 degrees apart. Worked: ground 10 m at the centre and 11 m at
                // one ring point gives a rim of 11.2 m.
                float a = i * Mathf.PI * 0.25f;
                ground = Mathf.Max(ground, ZoneSystem.instance.GetGroundHeight(p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.5f));
            }
            float result = ground + 0.2f;
            if (RuleLog.IsOn()) ModLog.Every("TarPool.RimHeight:298", 2.0, $"TarPool.RimHeight: returns {result} (line 298)");
            return result;
        }

        /// <summary>Create a pool where the pour lands, or fill a nearby one.</summary>
        public static void DepositAtNozzle(Vector3 at, Vector3 dir, float volume, PumpLiquid liquid = PumpLiquid.Tar)
        {
            // Zero or negative volumes, and calls made before the plugin instance exists, are
            // ignored.
            if (volume <= 0f || Plugin.Instance == null) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPool.DepositAtNozzle: returns (line 305) - inputs (at={at}, dir={dir}, volume={volume}, liquid={liquid})"); return; }
            try
            {
                float delay;
                // The landing point is computed now, from the nozzle's current pose; only the
                // deposit waits for the flight time.
                Vector3 land = Landing(at, dir, out delay);
                Plugin.Instance.RunCoroutine(DepositAfter(delay, land, volume, liquid));
            }
            catch (Exception e) { ModLog.Warn("TarPool deposit failed: " + e.Message); }
        }

        private static IEnumerator DepositAfter(float delay, Vector3 land, float volume, PumpLiquid liquid)
        {
            // Wait for the flight time, at most 3 seconds, before depositing.
            yield return new WaitForSeconds(Mathf.Clamp(delay, 0f, 3f));
            try
            {
                // Water that lands in existing water is not pooled.
                if (liquid == PumpLiquid.Water && Liquids.WaterDepthAt(land, out _, out _)) yield break;
                var target = FindVolume(land, liquid);
                bool fresh = target == null;
                // If no pool is found and spawning fails, the volume is lost.
                if (fresh) target = Spawn(land, liquid);
                if (target == null) yield break;

                ModLog.Verbose($"TarPool: deposit {volume.ToString("0.000", CultureInfo.InvariantCulture)} m3 at {land:0.00} into {TarPoolDiagnostics.DescribeVolume(target)}{(fresh ? " (new pool)" : " (existing pool)")}");
                // Hop 0 starts a new chain; Continue carries its own hop value through to later
                // deposits.
                TarPitDeposit.RequestDeposit(target, land, volume, 0);
            }
            catch (Exception e) { ModLog.Warn("TarPool deposit failed: " + e.Message); }
        }

        internal static LiquidVolume FindVolume(Vector3 p, PumpLiquid liquid) => PoolTarget.Find(p, liquid);

        internal static LiquidVolume Spawn(Vector3 land, PumpLiquid liquid)
        {
            var prefab = Get(liquid);
            // Returns null until the prefab for this liquid is registered, or when no ZNetScene
            // exists.
            if (prefab == null || ZNetScene.instance == null) { if (RuleLog.IsOn()) ModLog.Every("TarPool.Spawn:368", 2.0, $"TarPool.Spawn: returns null (line 368) - inputs (land={land}, liquid={liquid})"); return null; }
            // The pool is placed at rim height over the landing point, not at the landing height.
            var rim = new Vector3(land.x, RimHeight(land), land.z);
            var go = UnityEngine.Object.Instantiate(prefab, rim, Quaternion.identity);
            var lv = go.GetComponentInChildren<LiquidVolume>(true);
            if (lv == null) { if (RuleLog.IsOn()) ModLog.Every("TarPool.Spawn:372", 2.0, $"TarPool.Spawn: returns null (line 372) - inputs (land={land}, liquid={liquid})"); return null; }
            // No PlacePiece and no TerrainModify or TerrainComp call, so no terrain instance is requested or modified.
            TarPits.MarkPool(lv);
            ModLog.Verbose($"TarPool: new {liquid} pool at {rim:0.0}");
            return lv;
        }

        // ---------------- runoff (pool to pool) ----------------
        //
        // Liquid that overflows a pool's edge continues outward, in the direction from the pool's centre to that
        // edge, into the next pool there; if there is none, a new pool is spawned past the edge.
        /// <summary>
        /// True if the overflow was handed on to a next pool. origin/prevAt are where this chain started and where the
        /// previous pool landed; RunoffRules decides whether the target point is allowed. The chain is capped at
        /// MaxRunoffHops.
        /// </summary>
        public static bool Continue(LiquidVolume from, Vector3 edge, float volume, int hop, Vector3 origin, Vector3 prevAt)
        {
            // The call refuses when there is no source pool, less than 0.05 m3 to carry, the hop
            // cap is exceeded, there is no scene, or runoff is turned off in settings.
            if (from == null || volume < 0.05f || hop > MaxRunoffHops || ZNetScene.instance == null || !ModSettings.PoolRunoff.Value) { if (RuleLog.IsOn()) ModLog.Every("TarPool.Continue:405", 2.0, $"TarPool.Continue: returns false (line 405) - inputs (from={from}, edge={edge}, volume={volume}, hop={hop}, origin={origin}, prevAt={prevAt})"); return false; }
            try
            {
                var liquid = TarPits.LiquidOf(from);
                var fromPos = from.transform.position;
                // Only the horizontal direction from the pool's centre to the edge counts. An edge
                // less than 0.1 m from the centre gives no usable direction.
                var drive = new Vector3(edge.x - fromPos.x, 0f, edge.z - fromPos.z);
                if (drive.sqrMagnitude < 0.01f) { if (RuleLog.IsOn()) ModLog.Every("TarPool.Continue:411", 2.0, $"TarPool.Continue: returns false (line 411) - inputs (from={from}, edge={edge}, volume={volume}, hop={hop}, origin={origin}, prevAt={prevAt})"); return false; }
                drive.Normalize();
                // This point 1.5 m past the edge is used for the rule check, the pool search and
                // the deposit position.
                var at = edge + drive * 1.5f;
                string reason;
                if (!RunoffRules.Allowed(at, origin, prevAt, out reason))
                {
                    ModLog.Verbose("TarPool: runoff " + reason); return false;
                }
                var to = FindVolume(at, liquid);
                if (to == null)
                {
                    var pf = Get(liquid);
                    var lv = pf != null ? pf.GetComponentInChildren<LiquidVolume>(true) : null;
                    if (lv == null) { if (RuleLog.IsOn()) ModLog.Every("TarPool.Continue:421", 2.0, $"TarPool.Continue: returns false (line 421) - inputs (from={from}, edge={edge}, volume={volume}, hop={hop}, origin={origin}, prevAt={prevAt})"); return false; }
                    // Half the prefab's span in metres. Worked: 48 cells of 0.5 m give a half of
                    // 12, so the new pool is centred 8 m past the edge; 16 cells give 4, so the 3
                    // m minimum applies.
                    float half = lv.m_width * lv.m_scale * 0.5f;
                    to = Spawn(edge + drive * Mathf.Max(3f, half - 4f), liquid);
                    // Pools spawned by runoff are marked, unlike pools spawned at a nozzle.
                    RunoffCleanup.MarkRunoff(to);
                }
                // If the point past the edge still lies in the source pool, the overflow is not
                // sent back into it.
                if (to == null || to == from) { if (RuleLog.IsOn()) ModLog.Every("TarPool.Continue:426", 2.0, $"TarPool.Continue: returns false (line 426) - inputs (from={from}, edge={edge}, volume={volume}, hop={hop}, origin={origin}, prevAt={prevAt})"); return false; }
                ModLog.Verbose($"TarPool: {volume.ToString("0.00", CultureInfo.InvariantCulture)} m3 continues from {TarPoolDiagnostics.DescribeVolume(from)} into next pool {TarPoolDiagnostics.DescribeVolume(to)} (hop {hop})");
                // The hop number is forwarded unchanged together with the chain's origin.
                TarPitDeposit.RequestDeposit(to, at, volume, hop, origin);
                if (RuleLog.IsOn()) ModLog.Every("TarPool.Continue:430", 2.0, $"TarPool.Continue: returns true (line 430) - inputs (from={from}, edge={edge}, volume={volume}, hop={hop}, origin={origin}, prevAt={prevAt})"); return true;
            }
            catch (Exception e) { ModLog.Warn("TarPool runoff failed: " + e.Message); return false; }
        }
    }
}
