using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using HarmonyLib;
using UnityEngine;
using WaterAndTarPools.Logging;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools.Drain
{
    /// <summary>
    /// Pool prefabs cloned from the game's own tar LiquidVolume prefab, for tar and water.
    /// Pools saved by older versions stay resolvable under their old prefab names.
    ///
    /// Components hosted on the LiquidVolume's own GameObject are never deactivated,
    /// only disabled: the liquid, its surface and its renderer live there.
    /// </summary>
    internal static class TarPool
    {
        public const string PrefabName            = "DTP_TarPool3";
        public const string LegacyTar2PrefabName  = "DTP_TarPool2";
        public const string LegacyTarPrefabName   = "DTP_TarPool";
        public const string WaterPrefabName       = "DTP_WaterPool2";
        public const string LegacyWaterPrefabName = "DTP_WaterPool";
        public const string ZPool    = "DTP_pool";
        public const string ZPoolOld = "TPD_pool";

        // Grid widths of the legacy prefabs; LiquidVolume sizes itself once from m_width.
        private const int   TarGridWidth = 48;
        private const int   LegacyTarGridWidth = 32;
        private const float CellScale = 0.5f;
        private const float MaxDepth   = 12f;  // cap: the flat surface this high above ground
        // Runoff stops handing liquid on after this many hops.
        public  const int   MaxRunoffHops = 6;
        private static readonly FieldInfo FNamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly FieldInfo FViscosity    = AccessTools.Field(typeof(LiquidVolume), "m_viscocity");
        private static readonly RaycastHit[] LandHits = new RaycastHit[16];

        private const string VanillaPitName = "TarLiquid";
        private static GameObject _prefab;
        private static GameObject _waterPrefab;
        private static GameObject _legacyWaterPrefab, _legacyTarPrefab, _legacyTar2Prefab;
        private static GameObject _container;
        private static float _tarBaseVisc;

        private static GameObject Get(PumpLiquid liquid)
        {
            return liquid == PumpLiquid.Water ? _waterPrefab : _prefab;
        }

        // ---- registration into the game's prefab system ----
        // Runs as a postfix on ZNetScene.Awake (see Patch_ZNetSceneAwake).
        private static void RegisterIn(ZNetScene scene)
        {
            if (scene == null) return;

            try
            {
                var named = FNamedPrefabs != null
                    ? FNamedPrefabs.GetValue(scene) as Dictionary<int, GameObject>
                    : null;
                if (named == null)
                {
                    ModLog.Warn("TarPool: ZNetScene.m_namedPrefabs not found - the pumped liquid cannot be deposited.");
                    return;
                }

                // Current prefabs are built before legacy ones; a build only happens when no
                // prefab exists yet, so a later Awake reuses the earlier ones.
                RegisterOne(scene, named, PumpLiquid.Tar);
                RegisterOne(scene, named, PumpLiquid.Water);
                RegisterLegacy(scene, named, PumpLiquid.Water);
                RegisterLegacy(scene, named, PumpLiquid.Tar);
            }
            catch (Exception e)
            {
                ModLog.Error("TarPool.RegisterIn failed: " + e);
            }
        }

        private static void RegisterOne(
            ZNetScene scene,
            Dictionary<int, GameObject> named,
            PumpLiquid liquid)
        {
            var prefab = Get(liquid);
            if (prefab == null)
            {
                prefab = BuildPrefab(scene, liquid);
                if (liquid == PumpLiquid.Water) _waterPrefab = prefab;
                else                            _prefab     = prefab;
            }

            if (prefab == null)
            {
                return;
            }

            // The Contains check keeps a repeated Awake from adding the same prefab twice.
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            // Named key set manually so the prefab resolves by name right away.
            named[prefab.name.GetStableHashCode()] = prefab;
            ModLog.Verbose("TarPool: '" + prefab.name + "' registered in the ZNetScene.");
        }

        // The prefabs of past versions stay resolvable under their names so their
        // saved pools are rebound by name. Never spawned.
        private static void RegisterLegacy(
            ZNetScene scene,
            Dictionary<int, GameObject> named,
            PumpLiquid liquid)
        {
            var water = liquid == PumpLiquid.Water;
            // Water has one legacy prefab; tar has two, the older one on the default legacy grid
            // and the newer one on the wider grid.
            if (liquid == PumpLiquid.Water && _legacyWaterPrefab == null)
                _legacyWaterPrefab = BuildPrefab(scene, liquid, true);

            if (!water && _legacyTarPrefab == null)
                _legacyTarPrefab = BuildPrefab(scene, liquid, true);
            if (!water && _legacyTar2Prefab == null)
                _legacyTar2Prefab = BuildPrefab(
                    scene, liquid, true, LegacyTar2PrefabName, TarGridWidth);
            if (!water && _legacyTar2Prefab != null)
            {
                if (!scene.m_prefabs.Contains(_legacyTar2Prefab))
                    scene.m_prefabs.Add(_legacyTar2Prefab);
                named[_legacyTar2Prefab.name.GetStableHashCode()] = _legacyTar2Prefab;
            }
            var prefab = water ? _legacyWaterPrefab : _legacyTarPrefab;
            if (prefab == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            named[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>Clone of the game's own tar LiquidVolume prefab, renamed and resized.</summary>
        private static GameObject BuildPrefab(
            ZNetScene scene,
            PumpLiquid liquid,
            bool legacy = false,
            string legacyName = null,
            int legacyWidth = 0)
        {
            var water = liquid == PumpLiquid.Water;
            var vanilla = FindVanillaTarVolume(scene);
            if (vanilla == null)
            {
                ModLog.Warn(
                    "TarPool: no vanilla tar LiquidVolume prefab found " +
                    "- the pumped liquid cannot be deposited (it only pours out visually).");
                LogCandidates(scene);
                return null;
            }

            // The container stays inactive so cloned prefabs under it never run Awake or join the
            // world; it survives scene loads, so the clones are built once.
            if (_container == null)
            {
                _container = new GameObject("DTP_PrefabContainer");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }

            var go = UnityEngine.Object.Instantiate(vanilla, _container.transform, false);
            go.name =
                legacyName ??
                (water
                    ? (legacy ? LegacyWaterPrefabName : WaterPrefabName)
                    : (legacy ? LegacyTarPrefabName : PrefabName));

            var lv = go.GetComponentInChildren<LiquidVolume>(true);

            // Legacy prefabs keep their fixed cell and grid; current ones follow
            // the configured cell size and pool size.
            var scale = legacy ? CellScale : PoolSettings.LiquidCellSize.Value;
            // Current prefabs take pool size over cell size, rounded and clamped to 16..128 cells;
            // with a 24 m pool and 0.5 m cells this gives 48.
            var width = legacyWidth > 0
                ? legacyWidth
                : (legacy
                    ? (water ? TarGridWidth : LegacyTarGridWidth)
                    : Mathf.Clamp(
                        Mathf.RoundToInt(PoolSettings.WaterPoolSize.Value / scale),
                        16,
                        128));
            // These fields must be set before any instance exists, because each copy sizes its
            // grid once from m_width.
            Set(lv, "m_width",         width);
            Set(lv, "m_scale",         scale);
            Set(lv, "m_maxDepth",      MaxDepth);
            // A zero initial volume leaves a fresh pool empty until a deposit arrives.
            Set(lv, "m_initialVolume", 0f);

            var znv = go.GetComponent<ZNetView>();
            // Persistent pools are written into the save and restored under their prefab name.
            if (znv != null) znv.m_persistent = true;

            if (water) MakeWater(go, lv);

            ModLog.Info("TarPool: '" + go.name + "' registered (clone of vanilla '"
                + vanilla.name + "', " + width + "x" + width + " cells of " + scale + " m).");
            return go;
        }

        // ---- water variant ----
        // Reuses the vanilla liquid mechanics; only liquid type, flow pace,
        // surface look and sounds differ.
        private static void MakeWater(GameObject go, LiquidVolume lv)
        {
            lv.m_liquidType = LiquidType.Water;
            try
            {
                // Flow pace start value; ApplyWaterFlow updates it later
                // from the remembered tar base viscosity.
                if (FViscosity != null)
                {
                    // The tar viscosity is remembered before scaling so that later changes to the
                    // flow setting always scale from the tar value, never from an already scaled
                    // one.
                    var visc = (float)FViscosity.GetValue(lv);
                    // A zero or negative viscosity is left as it is and is not remembered, so
                    // ApplyWaterFlow then does nothing.
                    if (visc > 0f)
                    {
                        _tarBaseVisc = visc;
                        FViscosity.SetValue(lv, visc * PoolSettings.WaterFlow.Value);
                    }
                }
                // Practically no random tar effects on water.
                Set(lv, "m_randomEffectInterval", 1000000f);
                Set(lv, "m_castShadow", false);
            }
            catch (Exception e)
            {
                ModLog.Warn("TarPool: water tuning failed: " + e.Message);
            }

            Material baseMat = null;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // The first non-particle renderer that has a material supplies the base look for
                // the water.
                if (r is ParticleSystemRenderer
                    || r.sharedMaterial == null) continue;
                baseMat = r.sharedMaterial;
                break;
            }
            var mat = PoolWater.ClearLook(baseMat);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || mat == null) continue;
                // Every material slot gets the water material; a renderer with no slots still gets
                // one.
                var mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                for (var i = 0; i < mats.Length; i++)
                {
                    mats[i] = mat;
                }
                r.sharedMaterials = mats;
            }

            // Tar particle effects are switched off unless they share the liquid's object.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Objects that host the liquid are left active, since deactivating them would hide
                // the water itself.
                if (!HostsLiquid(ps.gameObject)) ps.gameObject.SetActive(false);
            }
            // Tar sounds are silenced on the water clone.
            foreach (var z in go.GetComponentsInChildren<ZSFX>(true)) Quiet(z.gameObject, z);
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) Quiet(a.gameObject, a);
        }

        /// <summary>Silences a component: disabled when its object hosts the liquid,
        /// otherwise the whole object is deactivated.</summary>
        private static void Quiet(GameObject host, Behaviour b)
        {
            if (HostsLiquid(host)) b.enabled = false;
            else host.SetActive(false);
        }

        private static bool HostsLiquid(GameObject host)
        {
            // A MeshRenderer counts as a host because the liquid's surface mesh is drawn through
            // one.
            return host.GetComponent<LiquidVolume>() != null
                || host.GetComponent<LiquidSurface>() != null
                || host.GetComponent<MeshRenderer>() != null;
        }

        /// <summary>Logs prefabs that carry a LiquidVolume or are named like tar, for diagnosis.</summary>
        private static void LogCandidates(ZNetScene scene)
        {
            var n = 0;
            foreach (var go in scene.m_prefabs)
            {
                if (go == null) continue;
                var lv = go.GetComponentInChildren<LiquidVolume>(true);
                var tarLike = go.name.IndexOf("tar", StringComparison.OrdinalIgnoreCase) >= 0;
                if (lv == null && !tarLike) continue;
                // The listing stops after 25 candidates to keep the log short.
                if (++n > 25) { ModLog.Info("TarPool: ... more candidates not listed"); break; }
                ModLog.Info("TarPool: candidate '" + go.name + "' LiquidVolume="
                    + (lv != null ? lv.m_liquidType.ToString() : "none")
                    + " ZNetView=" + (go.GetComponent<ZNetView>() != null));
            }
        }

        internal static void ApplyWaterFlow()
        {
            // Without a remembered tar viscosity there is no base to scale, so nothing is changed.
            if (_tarBaseVisc <= 0f || FViscosity == null) return;
            var v = _tarBaseVisc * PoolSettings.WaterFlow.Value;
            try
            {
                foreach (var prefab in new GameObject[] { _waterPrefab, _legacyWaterPrefab })
                {
                    var lv = prefab != null ? prefab.GetComponentInChildren<LiquidVolume>(true) : null;
                    if (lv != null) FViscosity.SetValue(lv, v);
                }
                // Existing water pools in the world are updated along with the prefabs, so a new
                // flow setting reaches pools already spawned.
                foreach (var lv in TarPits.All)
                {
                    if (lv != null && lv.m_liquidType == LiquidType.Water)
                        TarPitFlow.SetBaseViscosity(lv, v);
                }
            }
            catch (Exception e) { ModLog.VerboseWarn("TarPool.ApplyWaterFlow: " + e.Message); }
        }

        // ==== generic Set via reflection (vanilla fields, but private) ====
        private static void Set(object o, string field, object value)
        {
            var f = AccessTools.Field(o.GetType(), field);
            if (f == null) { ModLog.Warn("TarPool: LiquidVolume has no field " + field); return; }
            // ChangeType converts the boxed value to the field's own type, so an int width can go
            // into a float field or the reverse.
            f.SetValue(o, Convert.ChangeType(value, f.FieldType));
        }

        /// <summary>The game's own tar LiquidVolume prefab. The one named "TarLiquid" wins;
        /// any other networked tar volume is the fallback.</summary>
        private static GameObject FindVanillaTarVolume(ZNetScene scene)
        {
            GameObject fallback = null;
            foreach (var go in scene.m_prefabs)
            {
                if (go == null) continue;
                var lv = go.GetComponentInChildren<LiquidVolume>(true);
                if (lv == null || lv.m_liquidType != LiquidType.Tar) continue;
                if (go.GetComponent<ZNetView>() == null) continue;
                // The mod's own clones are also tar volumes with a ZNetView; the prefix test skips
                // them so a clone is never cloned again.
                if (go.name.StartsWith(LegacyTarPrefabName)
                    || go.name.StartsWith(LegacyWaterPrefabName)) continue; // our own pool prefabs
                ModLog.Verbose("TarPool: tar volume prefab candidate '" + go.name + "'");
                // An exact name match wins at once; otherwise the first qualifying prefab found is
                // used.
                if (go.name == VanillaPitName) return go;
                if (fallback == null) fallback = go;
            }
            return fallback;
        }

        /// <summary>Where a pour comes to rest: replays the flight (gravity + the nozzle's launch speed)
        /// until a walkable surface is struck. Terrain and placed pieces count; the mod's own pieces
        /// and characters are skipped.</summary>
        private static Vector3 Landing(Vector3 pos, Vector3 dir, out float time)
        {
            // Launch speed is at least 0.5 m/s, so a zero or negative pressure setting still gives
            // a forward direction for the raycasts.
            var s = dir.normalized * Mathf.Max(0.5f, DrainTarPit.ModSettings.NozzlePressure.Value);
            var v = pos;
            var g = new Vector3(0f, -9.81f, 0f);
            time = 0f;
            const float dt = 0.02f;
            // At most 250 steps of 0.02 s, so about 5 s of flight is replayed; a pour that never
            // strikes a surface lands at ground height under its final point.
            for (var i = 0; i < 250; i++)
            {
                // Each 0.02 s step advances the position by s*dt plus 0.5*g*dt², so the arc
                // matches constant-gravity motion inside the step, not only at its end.
                var next = v + s * dt + g * (0.5f * dt * dt);
                var seg = next - v;
                var len = seg.magnitude;
                if (len > 0.0001f)
                {
                    var n = UnityEngine.Physics.RaycastNonAlloc(
                        v, seg / len, LandHits, len, UnityEngine.Physics.AllLayers,
                        QueryTriggerInteraction.Ignore);
                    var best = float.MaxValue;
                    var bestPoint = Vector3.zero;
                    for (var j = 0; j < n; j++)
                    {
                        var hit = LandHits[j];
                        // RaycastNonAlloc returns hits in no set order, so the nearest accepted
                        // hit is chosen here; at most 16 hits fit in the shared buffer.
                        if (hit.collider == null || hit.distance >= best) continue;
                        if (hit.collider.GetComponentInParent<DtpPiece>() != null) continue;
                        if (hit.collider.GetComponentInParent<Character>() != null) continue;
                        // A normal with y below 0.3 is steeper than roughly 72 degrees from flat.
                        if (hit.normal.y < 0.3f) continue; // steep walls are not a landing
                        best = hit.distance;
                        bestPoint = hit.point;
                    }
                    if (best < float.MaxValue)
                    {
                        // Only the fraction of the last step up to the hit is added: a hit 0.3 m
                        // into a 0.6 m segment adds 0.01 s rather than the full 0.02 s.
                        time += dt * (best / len);
                        return bestPoint;
                    }
                }
                s += g * dt;
                v = next;
                time += dt;
            }
            if (ZoneSystem.instance != null) v.y = ZoneSystem.instance.GetGroundHeight(v);
            return v;
        }

        /// <summary>Highest terrain around the point, so a new pool sits at the rim.</summary>
        private static float RimHeight(Vector3 p)
        {
            if (ZoneSystem.instance == null) return p.y;
            var h = ZoneSystem.instance.GetGroundHeight(p);
            for (var i = 0; i < 8; i++)
            {
                // Eight samples 45 degrees apart on a 2.5 m circle; the highest one plus 0.2 m
                // becomes the pool height.
                var a = i * (float)Math.PI * 0.25f;
                h = Mathf.Max(h, ZoneSystem.instance.GetGroundHeight(p + new Vector3(
                    Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.5f));
            }
            return h + 0.2f;
        }

        // ---- deposit ----
        // Two-stage:
        //   immediately (pour moment): find the landing.
        //   delayed (liquid arrival): find/create the LiquidVolume and request the deposit.
        public static void DepositAtNozzle(
            Vector3 at, Vector3 dir, float volume, PumpLiquid liquid = PumpLiquid.Tar)
        {
            if (volume <= 0f || Plugin.Instance == null) return;
            try
            {
                float delay;
                // The landing is worked out at the moment of pouring, so a later movement of the
                // nozzle does not change where this pour ends up.
                var land = Landing(at, dir, out delay);
                Plugin.Instance.RunCoroutine(DepositAfter(delay, land, volume, liquid));
            }
            catch (Exception e) { ModLog.Warn("TarPool deposit failed: " + e.Message); }
        }

        private static IEnumerator DepositAfter(
            float delay, Vector3 land, float volume, PumpLiquid liquid)
        {
            // The wait is capped at 3 s even when the replayed flight took longer, so a deposit is
            // never held back further.
            yield return new WaitForSeconds(Mathf.Clamp(delay, 0f, 3f));
            try
            {
                // Water landing in existing water just joins it.
                if (liquid == PumpLiquid.Water
                    && Liquids.WaterDepthAt(land, out _, out _))
                    yield break;
                var pool = FindVolume(land, liquid);
                var spawned = pool == null;
                if (spawned) pool = Spawn(land, liquid);
                if (pool == null) yield break;

                ModLog.Verbose("TarPool: deposit " + volume.ToString("0.000", CultureInfo.InvariantCulture) + " m3 at " + land.ToString("0.00")
                    + " into " + TarPoolDiagnostics.DescribeVolume(pool)
                    + (spawned ? " (new pool)" : " (existing pool)"));
                TarPitDeposit.RequestDeposit(pool, land, volume);
            }
            catch (Exception e) { ModLog.Warn("TarPool deposit failed: " + e.Message); }
        }

        /// <summary>The receiving pool near p.</summary>
        internal static LiquidVolume FindVolume(Vector3 p, PumpLiquid liquid)
            => PoolTarget.Find(p, liquid);

        /// <summary>Test pour: finds or spawns the receiving pool and requests the deposit synchronously.</summary>
        internal static string DebugPour(Vector3 land, float volume, PumpLiquid liquid)
            => DebugPour(land, volume, liquid, out _);

        /// <summary>Same, and returns the volume the pour landed in.</summary>
        internal static string DebugPour(
            Vector3 land, float volume, PumpLiquid liquid, out LiquidVolume target)
        {
            target = null;
            if (ZNetScene.instance == null) return "no world loaded";
            if (liquid == PumpLiquid.Water
                && Liquids.WaterDepthAt(land, out _, out _))
                return "that point is in the sea / a lake: water just joins it";
            target = FindVolume(land, liquid);
            var spawned = target == null;
            if (spawned) target = Spawn(land, liquid);
            if (target == null) return "no pool prefab (see the log: TarPool ...)";
            TarPitDeposit.RequestDeposit(target, land, volume);
            return (spawned ? "new pool spawned, " : "existing pool, ")
                + volume.ToString("0.0", CultureInfo.InvariantCulture)
                + " m3 requested; receiver " + TarPoolDiagnostics.DescribeVolume(target);
        }

        private static LiquidVolume Spawn(
            Vector3 land, PumpLiquid liquid)
        {
            var prefab = Get(liquid);
            if (prefab == null || ZNetScene.instance == null) return null;
            // The pool is placed at the rim height rather than the landing height so the liquid
            // fills the hollow from its edge upward.
            var pos = new Vector3(land.x, RimHeight(land), land.z);
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var lv = go.GetComponentInChildren<LiquidVolume>(true);
            if (lv == null) return null;
            TarPits.MarkPool(lv);
            ModLog.Verbose("TarPool: new " + liquid + " pool at " + pos.ToString("0.0"));
            return lv;
        }

        /// <summary>Test entry: spawns a water pool.</summary>
        internal static LiquidVolume SpawnForTest(Vector3 land)
        {
            return Spawn(land, PumpLiquid.Water);
        }

        internal static LiquidVolume SpawnForTest(Vector3 land, PumpLiquid liquid)
            => Spawn(land, liquid);

        internal static void DestroyForTest(LiquidVolume v)
        {
            var nv = v != null ? TarPits.Nview(v) : null;
            if (nv == null || !nv.IsValid() || ZNetScene.instance == null) return;
            // Release everything tied to the pool first, then take ownership and destroy it.
            foreach (var left in TarPitTracking.ReleaseAll(v))
                ModLog.Info("Test pool " + v.name + ": " + left);
            // Ownership is claimed before destroying so that this peer is allowed to remove the
            // networked object.
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(v.gameObject);
        }

        /// <summary>Runoff: liquid spilling over a pool's edge continues into the next pool
        /// just beyond it, spawning one if none is there. Limited to MaxRunoffHops hops.
        /// Returns true when it handed the rest on.</summary>
        public static bool Continue(
            LiquidVolume from, Vector3 edge, float volume, int hop, Vector3 origin, Vector3 prevAt)
        {
            // Remainders below 0.05 m3 are dropped; the hop count is checked here, so hops 0
            // through MaxRunoffHops can still pass liquid on.
            if (from == null || volume < 0.05f || hop > MaxRunoffHops
                || ZNetScene.instance == null || !PoolSettings.PoolRunoff.Value) return false;
            try
            {
                var type = TarPits.LiquidOf(from);
                // 1.5 m past the measured pit edge = a clear step onto the land.
                var pos = from.transform.position;
                var d = edge - pos;
                d.y = 0f;
                // An edge within 0.1 m of the pool centre horizontally has no usable outward
                // direction.
                if (d.sqrMagnitude < 0.01f) return false;
                d.Normalize();
                var at = edge + d * 1.5f;

                string why;
                if (!RunoffRules.Allowed(at, origin, prevAt, out why))
                {
                    ModLog.Verbose("TarPool: runoff " + why);
                    return false;
                }

                var target = FindVolume(at, type);
                if (target == null)
                {
                    var prefab = Get(type);
                    var vol = prefab != null ? prefab.GetComponentInChildren<LiquidVolume>(true) : null;
                    if (vol == null) return false;
                    // The new pool's centre lies outward from the edge, by its half width less 4 m, at least 3 m.
                    var halfWidth = vol.m_width * vol.m_scale * 0.5f;
                    target = Spawn(
                        edge + d * Mathf.Max(3f, halfWidth - 4f), type);
                    RunoffCleanup.MarkRunoff(target);
                }
                // A lookup that returns the source pool itself would loop liquid back into it, so
                // nothing is handed on.
                if (target == null || target == from) return false;
                ModLog.Verbose("TarPool: " + volume.ToString("0.00", CultureInfo.InvariantCulture) + " m3 continues from "
                    + TarPoolDiagnostics.DescribeVolume(from) + " into next pool "
                    + TarPoolDiagnostics.DescribeVolume(target)
                    + " (hop " + hop + ")");
                // The hop and origin go with the deposit so that a further overflow can keep
                // counting hops and checking the runoff rules.
                TarPitDeposit.RequestDeposit(target, at, volume, hop, origin);
                return true;
            }
            catch (Exception e) { ModLog.Warn("TarPool runoff failed: " + e.Message); return false; }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Patch_ZNetSceneAwake
        {
            private static void Postfix(ZNetScene __instance)
            {
                RegisterIn(__instance);
            }
        }
    }
}
