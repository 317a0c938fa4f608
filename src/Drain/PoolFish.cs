/*
 * Keeps fish in water pump pools by patching the game's Fish class with Harmony, holding one State
 * per fish in a weak table. A fixed-update prefix checks every few passes whether the fish is over
 * a water pump pool and caches that pool's surface and name. While the fish counts as in the pool,
 * the prefix clears the game's water volume, sets the fish's water level to the cached surface
 * and, on the owner, drives swim targets through PickTarget. The other patches answer water-level
 * queries from the pool, replace the game's own target choice and skip its land check. A
 * fixed-update postfix runs KeepIn after the game has moved the fish, then logs counters every few
 * seconds through Report. A fish that has left the pool is handed to Rescue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    // Fish in the pump pools stay in. The game only knows water from its own water
    // volumes, so a fish in a pump pool would count as out of water. Here the pump pool's
    // own surface is the fish's water level. Swim targets are picked from the pool itself:
    // deep enough at the target and halfway there. A fish heading out over the edge is
    // stopped, and a fish that got outside is put back into the water.
    internal static class PoolFish
    {
        /// <summary>
        /// Least grid depth for a pool cell to count, and also how far above the surface a body may
        /// sit while still counting as under water in KeepIn.
        /// </summary>
        const float MinWater = 0.05f;
        /// <summary>
        /// A surface up to 2 m below the point is used only when no surface lies at or above 0.4 m
        /// below it.
        /// </summary>
        const float AboveSurface = 2f;
        /// <summary>
        /// Pool membership is rechecked every fifth fixed update.
        /// </summary>
        const int RecheckEvery = 5;
        /// <summary>
        /// Misses go 1, 2, 3 with the fish kept in the pool; the fourth failed recheck in a row
        /// (about 20 passes) hands the fish back to the game.
        /// </summary>
        const int LeaveAfter = 4;
        /// <summary>
        /// TargetTries is the number of samples per pick, RetryAfter the wait after a failed pick,
        /// EdgeLook the look-ahead distance, InnerMargin the side clearance Inner asks for, and
        /// ReturnSearch the search radius for putting a fish back.
        /// </summary>
        const float ReportEvery = 3f;
        const int TargetTries = 8;
        const float RetryAfter = 0.25f;
        const float EdgeLook = 0.35f;
        const float InnerMargin = 0.6f;
        const float ReturnSearch = 6f;

        /// <summary>
        /// These refs read and write private Fish fields in place, so an assignment such as
        /// HaveWaypoint(f) = false changes the fish itself.
        /// </summary>
        static readonly AccessTools.FieldRef<Fish, bool> HaveWaypoint =
            AccessTools.FieldRefAccess<Fish, bool>("m_haveWaypoint");
        static readonly AccessTools.FieldRef<Fish, bool> IsJumping =
            AccessTools.FieldRefAccess<Fish, bool>("m_isJumping");
        static readonly AccessTools.FieldRef<Fish, Vector3> Waypoint =
            AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");
        static readonly AccessTools.FieldRef<Fish, Vector3> SpawnPoint =
            AccessTools.FieldRefAccess<Fish, Vector3>("m_spawnPoint");
        static readonly AccessTools.FieldRef<Fish, Rigidbody> Body =
            AccessTools.FieldRefAccess<Fish, Rigidbody>("m_body");
        static readonly AccessTools.FieldRef<Fish, ZNetView> Nview =
            AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<Fish, int> Colliding =
            AccessTools.FieldRefAccess<Fish, int>("m_isColliding");
        static readonly AccessTools.FieldRef<Fish, FishingFloat> WaypointFF =
            AccessTools.FieldRefAccess<Fish, FishingFloat>("m_waypointFF");
        static readonly AccessTools.FieldRef<Fish, float> SwimTimer =
            AccessTools.FieldRefAccess<Fish, float>("m_swimTimer");
        static readonly AccessTools.FieldRef<Fish, float> BlockChange =
            AccessTools.FieldRefAccess<Fish, float>("m_blockChange");

        /// <summary>
        /// Entries are keyed weakly and go away with their fish. Only the fixed-update prefix
        /// creates them; the other patches do nothing for a fish that has no entry yet.
        /// </summary>
        static readonly ConditionalWeakTable<Fish, State> States =
            new ConditionalWeakTable<Fish, State>();

        /// <summary>
        /// InWater holds the level the fish treats as its water. A non-null WaterVol means the
        /// game's own water handles the fish, and most patches then step aside.
        /// </summary>
        static readonly AccessTools.FieldRef<Fish, float> InWater =
            AccessTools.FieldRefAccess<Fish, float>("m_inWater");
        static readonly AccessTools.FieldRef<Fish, WaterVolume> WaterVol =
            AccessTools.FieldRefAccess<Fish, WaterVolume>("m_waterVolume");

        /// <summary>
        /// Called only from the fixed-update postfix, about every ReportEvery seconds. The caller
        /// resets Stops and Returns.
        /// </summary>
        static void Report(Fish f, State st)
        {
            Rigidbody body = Body(f);
            ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() +
                " in " + st.Pool + ": y " + f.transform.position.y.ToString("0.00") +
                ", water " + st.Surface.ToString("0.00") +
                ", gravity " + (body != null && body.useGravity) +
                ", speed " + (body == null ? "?" : body.linearVelocity.magnitude.ToString("0.00")) +
                ", jumping " + IsJumping(f) +
                ", waypoint " + (HaveWaypoint(f) ? Waypoint(f).ToString("0.0") : "none") +
                ", spawn " + SpawnPoint(f).ToString("0.0") +
                ", minDepth " + f.m_minDepth.ToString("0.0") +
                ", swimRange " + f.m_swimRange.ToString("0") +
                " | water level asks " + st.LevelAsks + " (" + st.DryAsks + " answered dry)" +
                ", swim targets " + st.WaypointOk + " of " + st.WaypointTries + " tries" +
                (st.LastTry.Length > 0 ? ", last refused: " + st.LastTry : "") +
                (st.Flees > 0 ? ", fled from a player " + st.Flees + " steps (land check skipped)" : "") +
                " | owner " + (Nview(f) != null && Nview(f).IsOwner()) +
                ", water level now " + InWater(f).ToString("0.00") +
                ", out of water " + f.IsOutOfWater() +
                ", swim timer " + SwimTimer(f).ToString("0.00") +
                ", touching " + Colliding(f) +
                ", game asked for a target " + st.GameCalls + "x, foreign targets replaced " + st.Foreign +
                ", sea water level overridden " + st.SeaOverrides + "x");
            // Zeroing here makes each report cover only the interval since the previous one.
            st.LevelAsks = 0;
            st.DryAsks = 0;
            st.WaypointTries = 0;
            st.WaypointOk = 0;
            st.Flees = 0;
            st.GameCalls = 0;
            st.Foreign = 0;
            st.SeaOverrides = 0;
            st.LastTry = "";
        }

        // depth of the pump pool's water above the solid ground at (x, z), -1 outside the water
        static float PoolDepth(float x, float z, float surfaceHint, out float surface)
        {
            // The hint is used as the query height so PoolSurface picks the layer at the current
            // pool level. For example, a surface of 30.0 over ground at 28.5 gives 1.5 m. Without
            // a pool, a zone system or a solid height the result is -1.
            if (!PoolSurface(new Vector3(x, surfaceHint, z), out surface, out _)) return -1f;
            if (ZoneSystem.instance == null ||
                !ZoneSystem.instance.GetSolidHeight(new Vector3(x, surface, z), out float ground, 1))
                return -1f;
            return surface - ground;
        }

        // a swim target around the spawn point, deep enough at the target and halfway there
        static bool PickTarget(Fish f, State st, float timeNow)
        {
            // The result goes either to the game as RandomizeWaypoint's result or to DriveTarget's
            // retry timing. During a jump no new target is set, and the call only counts as
            // success while the current waypoint is still the one this code set.
            st.WaypointTries++;
            if (IsJumping(f))
            {
                st.LastTry = "jumping";
                return HaveWaypoint(f) && Waypoint(f) == st.OurTarget;
            }
            // Targets are sampled around the spawn point, while pos serves only for the midpoint
            // check from where the fish is now.
            Vector3 pos = f.transform.position;
            Vector3 spawn = SpawnPoint(f);
            for (int i = 0; i < TargetTries; i++)
            {
                // With m_swimRange 10, a target lies up to 10 m from spawn in x and z.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * f.m_swimRange;
                float x = spawn.x + offset.x;
                float z = spawn.z + offset.y;
                float depth = PoolDepth(x, z, st.Surface, out float surface);
                // A -1 from PoolDepth fails this test for any minimum depth above -1.
                if (depth < f.m_minDepth)
                {
                    st.LastTry = "target (" + x.ToString("0.0") + ", " + z.ToString("0.0") + ") " +
                        (depth < 0f ? "outside the pool's water" : "only " + depth.ToString("0.00") + " m deep");
                    continue;
                }
                float halfway = PoolDepth((x + pos.x) * 0.5f, (z + pos.z) * 0.5f, st.Surface, out _);
                if (halfway < f.m_minDepth)
                {
                    st.LastTry = "the way to (" + x.ToString("0.0") + ", " + z.ToString("0.0") +
                        ") is only " + halfway.ToString("0.00") + " m deep halfway";
                    continue;
                }
                // The target sits between minDepth and the smaller of m_maxDepth and water depth
                // minus fish height below the surface. With depth 2, height 0.5, minDepth 0.5 and
                // maxDepth 3, this gives surface minus 0.5 to 1.5. If the cap falls under
                // minDepth, Max pins the target at exactly minDepth.
                float maxDepth = Mathf.Min(f.m_maxDepth, depth - f.m_height);
                Vector3 target = new Vector3(x,
                    surface - UnityEngine.Random.Range(f.m_minDepth, Mathf.Max(f.m_minDepth, maxDepth)), z);
                // The waypoint fields are set together: the fishing-float target is cleared, the
                // swim timer sets how long the fish follows the target, and BlockChange counts
                // from timeNow.
                Waypoint(f) = target;
                WaypointFF(f) = null;
                HaveWaypoint(f) = true;
                SwimTimer(f) = UnityEngine.Random.Range(f.m_wpDurationMin, f.m_wpDurationMax);
                BlockChange(f) = timeNow +
                    UnityEngine.Random.Range(f.m_blockChangeDurationMin, f.m_blockChangeDurationMax);
                // Remembering the target lets DriveTarget and KeepIn tell it apart from one the
                // game set.
                st.OurTarget = target;
                st.WaypointOk++;
                return true;
            }
            // When all tries fail, the fish is left with no waypoint.
            HaveWaypoint(f) = false;
            return false;
        }

        // on the owner: a target the game set itself is dropped, and a new one is picked
        // when the fish has none or its own is about to run out
        static void DriveTarget(Fish f, State st)
        {
            ZNetView nv = Nview(f);
            // Only the owning instance drives targets.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            bool have = HaveWaypoint(f);
            bool ours = have && Waypoint(f) == st.OurTarget;
            if (have && !ours) st.Foreign++;
            // Our own target is kept until its timer is within two fixed steps of running out, so
            // a new one is chosen before the game's own code would pick.
            if (ours && SwimTimer(f) > Time.fixedDeltaTime * 2f) return;
            // A target the game chose is dropped even while the retry wait still runs.
            if (have && !ours) HaveWaypoint(f) = false;
            // NextTry is shared with Rescue. The two never compete, because DriveTarget runs only
            // while the fish is in a pool and Rescue only after it left.
            if (Time.time < st.NextTry) return;
            if (!PickTarget(f, st, Time.time)) st.NextTry = Time.time + RetryAfter;
        }

        /// <summary>
        /// Per-fish data. Stops and Returns are counted by KeepIn, the remaining counters feed
        /// Report, and Countdown and Misses pace the pool recheck.
        /// </summary>
        sealed class State
        {
            public int Stops;
            public int Returns;
            public bool InPool;
            public int Countdown;
            public int Misses;
            public float NextReport;
            public float NextTry;
            public int LevelAsks;
            public int DryAsks;
            public int WaypointTries;
            public int WaypointOk;
            public int Flees;
            public int GameCalls;
            public int Foreign;
            public int SeaOverrides;
            /// <summary>
            /// A NaN x marks "none". Since comparisons with NaN are false, the unset OurTarget
            /// never equals a real waypoint, and an unset LastWet is caught by float.IsNaN.
            /// </summary>
            public Vector3 LastWet = new Vector3(float.NaN, 0f, 0f);
            /// <summary>
            /// -10000 is the "no water" level also used by GetWaterLevel and PoolSurface.
            /// </summary>
            public float Surface = -10000f;
            public string Pool = "";
            public Vector3 OurTarget = new Vector3(float.NaN, 0f, 0f);
            public string LastTry = "";
        }

        [HarmonyPatch(typeof(Fish), "RandomizeWaypoint")]
        static class Patch_RandomizeWaypoint
        {
            static bool Prefix(Fish __instance, float timeNow, ref bool __result)
            {
                try
                {
                    // Returning true lets the game's own method run; this happens when the game's
                    // water holds the fish or when it is not in a pump pool.
                    if (__instance == null || WaterVol(__instance) != null) return true;
                    if (!States.TryGetValue(__instance, out State st) || !st.InPool) return true;
                    st.GameCalls++;
                    // timeNow is passed through so BlockChange counts from the game's own clock.
                    __result = PickTarget(__instance, st, timeNow);
                    // Returning false skips the original, and __result carries PickTarget's
                    // answer.
                    return false;
                }
                catch (MissingFieldException e)
                {
                    ModLog.Warn("PoolFish: a Fish field is missing in this game version (" +
                        e.Message + "), the game's own swim targets are used");
                    return true;
                }
                catch (Exception e)
                {
                    if (RuleLog.IsOn()) ModLog.Warn("PoolFish waypoint: " + e.Message +
                        " (the game's own code runs)");
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
        static class Patch_FixedUpdate
        {
            /// <summary>
            /// Runs before the game's fixed update, so the game's code in that pass already sees
            /// the pool level and the cleared water volume.
            /// </summary>
            static void Prefix(Fish __instance)
            {
                try
                {
                    if (__instance == null) return;
                    State st = States.GetOrCreateValue(__instance);
                    // A new State starts with Countdown 0, so a fish's first pass checks at once.
                    if (--st.Countdown <= 0)
                    {
                        st.Countdown = RecheckEvery;
                        // Membership is tested at the fish's real position; later queries use the
                        // cached surface height.
                        bool inPool = PoolSurface(__instance.transform.position,
                            out float surface, out string pool);
                        // keep a fish that was in this pool for a few more passes
                        // before handing it back
                        if (!inPool && st.InPool && ++st.Misses < LeaveAfter)
                        {
                            inPool = true;
                            surface = st.Surface;
                            pool = st.Pool;
                        }
                        else if (inPool) st.Misses = 0;
                        if (inPool != st.InPool)
                            ModLog.Verbose("Fish " + __instance.name + (inPool
                                ? " is in pump pool " + pool + ", water level " + surface.ToString("0.00")
                                : " left pump pool " + st.Pool +
                                    ", handed back to the game") +
                                " at " + __instance.transform.position.ToString("0.0"));
                        // When the fish leaves while its water level still holds the pool surface
                        // set here, that level is reset to -10000 so the game does not keep using
                        // it.
                        if (!inPool && st.InPool &&
                            Mathf.Approximately(InWater(__instance), st.Surface))
                            InWater(__instance) = -10000f;
                        st.InPool = inPool;
                        st.Surface = surface;
                        st.Pool = pool;
                        // Rescue is tried on each recheck while the fish is out, every fifth pass,
                        // and it throttles itself further.
                        if (!inPool) Rescue(__instance, st);
                    }
                    // every pass: a fish in a pump pool gets no water volume of the game's
                    if (st.InPool && WaterVol(__instance) != null)
                    {
                        // This is done every pass because the game may assign a volume again
                        // between rechecks.
                        WaterVol(__instance) = null;
                        st.SeaOverrides++;
                    }
                    // level up front for the game's own calls
                    if (st.InPool) InWater(__instance) = st.Surface;
                    // Target driving follows the level update so PickTarget's depth checks use the
                    // current surface.
                    if (st.InPool) DriveTarget(__instance, st);
                }
                catch (MissingFieldException e)
                {
                    ModLog.Warn("PoolFish: a Fish field is missing in this game version (" +
                        e.Message + "), fish in pools are not helped");
                }
                catch (Exception e)
                {
                    if (RuleLog.IsOn()) ModLog.Warn("PoolFish: " + e.Message);
                }
            }

            /// <summary>
            /// Runs after the game has moved the fish, so KeepIn corrects the position and speed of
            /// this pass.
            /// </summary>
            static void Postfix(Fish __instance)
            {
                try
                {
                    if (__instance == null || !States.TryGetValue(__instance, out State st) ||
                        !st.InPool) return;
                    KeepIn(__instance, st);
                    // Reports are spaced ReportEvery seconds apart, per fish.
                    if (Time.time < st.NextReport) return;
                    st.NextReport = Time.time + ReportEvery;
                    // stops and returns are counted between reports and logged with them
                    if (st.Stops + st.Returns > 0)
                        ModLog.Verbose("Fish " + __instance.name + " @" + __instance.GetInstanceID() +
                            " held in " + st.Pool + ": stopped at the edge " + st.Stops +
                            " steps, put back into the water " + st.Returns + "x");
                    st.Stops = 0;
                    st.Returns = 0;
                    Report(__instance, st);
                }
                catch (Exception e)
                {
                    if (RuleLog.IsOn()) ModLog.Warn("PoolFish report: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Fish), "SwimDirection")]
        static class Patch_SwimDirection
        {
            static void Prefix(Fish __instance, ref bool avoidLand)
            {
                // the game's land check is left out for fish in a pump pool
                if (!avoidLand || __instance == null) return;
                // Turning off avoidance is counted as a flee, because the game asks for the land
                // check while fleeing.
                if (States.TryGetValue(__instance, out State st) && st.InPool &&
                    WaterVol(__instance) == null)
                {
                    avoidLand = false;
                    st.Flees++;
                }
            }
        }

        // with no water volume the fish gets the pool level for spots the pool covers
        // and -10000 everywhere else
        [HarmonyPatch(typeof(Fish), "GetWaterLevel")]
        static class Patch_GetWaterLevel
        {
            static void Postfix(Fish __instance, Vector3 point, ref float __result)
            {
                try
                {
                    // The game's own level stands when its water volume is set or the fish is not
                    // in a pool.
                    if (__instance == null || WaterVol(__instance) != null) return;
                    if (!States.TryGetValue(__instance, out State st) || !st.InPool) return;
                    st.LevelAsks++;
                    // The query uses the cached surface height instead of point.y, so a point
                    // asked far above or below still finds the pool layer at its current level.
                    bool hit = PoolSurface(new Vector3(point.x, st.Surface, point.z),
                        out float surface, out _);
                    if (!hit) st.DryAsks++;
                    // Spots the pool does not cover read as dry, which keeps the fish away from
                    // them.
                    __result = hit ? surface : -10000f;
                }
                catch (Exception e)
                {
                    if (RuleLog.IsOn())
                        ModLog.Warn("PoolFish water level: " + e.Message);
                }
            }
        }

        // Water level and name of the pump pool at a point: the lowest water surface not
        // more than 0.4 m below the point, otherwise the highest one within two metres
        // below it. Only water pump pools with enough water in the grid cell count.
        internal static bool PoolSurface(Vector3 p, out float surface, out string pool)
        {
            // On a miss the outputs stay at -10000 and an empty name.
            surface = -10000f;
            pool = "";
            LiquidVolume under = null;
            LiquidVolume above = null;
            float underSurface = float.MaxValue;
            float aboveSurface = float.MinValue;
            // Only water-filled pump pools whose grid covers the point are considered.
            foreach (LiquidVolume v in TarPits.All)
            {
                if (v == null || v.m_liquidType != LiquidType.Water ||
                    !TarPits.IsPumpPool(v)) continue;
                Vector2 g = TarPits.ToGrid(v, p);
                if (!TarPits.InGrid(v, g)) continue;
                float depth;
                // The depth list is read only inside Hold and must hold the full grid; width 8
                // needs 81 entries.
                using (TarPits.Hold(v))
                {
                    List<float> depths = TarPits.Depths(v);
                    if (depths == null || depths.Count < (v.m_width + 1) * (v.m_width + 1)) continue;
                    depth = TarPits.DepthAt(v, depths, g.x, g.y);
                }
                if (depth < MinWater) continue;
                float s = v.GetSurface(p);
                // Surfaces that read as none (below -9999) or lie more than 50 m above the point
                // are skipped.
                if (s < -9999f || s > p.y + 50f) continue;
                // At p.y 10, surfaces at 10.2 and 12 both qualify and 10.2 wins as the lowest. A
                // surface at 9 qualifies only as the fallback.
                if (s >= p.y - 0.4f)
                {
                    if (s < underSurface) { underSurface = s; under = v; }
                }
                else if (s >= p.y - AboveSurface && s > aboveSurface)
                {
                    aboveSurface = s; above = v;
                }
            }
            // The fallback surface is used only when no surface lies near or above the point.
            if (under == null && above != null)
            {
                under = above;
                underSurface = aboveSurface;
            }
            if (under == null) return false;
            surface = underSurface;
            pool = under.name;
            return true;
        }

        // On the owner: a fish heading out over the pool's edge loses its horizontal
        // speed, and a fish that is outside the water is put back at its last point well
        // inside the water, or at the nearest such water.
        static int KeepIn(Fish f, State st)
        {
            // Returns 0 for no action, 1 when stopped at the edge and 2 when put back; the postfix
            // ignores the value. It runs only with the setting on, pools on, and on the owner.
            if (ModSettings.PoolFishStayIn == null || !ModSettings.PoolFishStayIn.Value)
                return 0;
            if (!ModSettings.PoolsOn) return 0;
            ZNetView nv = Nview(f);
            Rigidbody body = Body(f);
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || body == null) return 0;
            Vector3 p = body.position;
            // The body's x and z are tested at the pool level, so a fish jumping above the water
            // still counts as over it.
            if (PoolSurface(new Vector3(p.x, st.Surface, p.z), out _, out _))
            {
                // remember the last point under the surface and well clear of the edge
                if (p.y <= st.Surface + MinWater && Inner(p, st.Surface))
                    st.LastWet = p;
                Vector3 vel = body.linearVelocity;
                Vector3 h = new Vector3(vel.x, 0f, vel.z);
                // A horizontal speed below 0.01 m/s is left alone.
                if (h.sqrMagnitude < 0.0001f) return 0;
                // look a little way ahead, at the pool's level
                Vector3 probe = p + h.normalized * EdgeLook;
                // As long as the point ahead is still over pool water, the fish keeps moving.
                if (PoolSurface(new Vector3(probe.x, st.Surface, probe.z),
                        out _, out _)) return 0;
                // keep only the vertical speed
                body.linearVelocity = new Vector3(0f, vel.y, 0f);
                // Zeroing the timer expires our target, so DriveTarget picks a new one in the next
                // pass.
                if (HaveWaypoint(f) && Waypoint(f) == st.OurTarget) SwimTimer(f) = 0f;
                // Only the first stop in each report interval is logged; the rest are counted.
                if (st.Stops++ == 0) ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() +
                    " stopped at the edge of " + st.Pool + " at " + p.ToString("0.0") +
                    " (heading out " + h.ToString("0.0") + ")");
                return 1;
            }
            // last point in the water and well clear of the edge; without one, the
            // closest water well inside the pool
            Vector3 at = st.LastWet;
            // A saved point may no longer be inner once the pool's water has changed.
            if (float.IsNaN(at.x) || !Inner(at, st.Surface))
            {
                float near = FindWater(p, st.Surface, ReturnSearch, out at);
                if (near < 0f)
                {
                    ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() +
                        " is outside the water of " + st.Pool +
                        " and no water within " + ReturnSearch + " m to put it back into: " +
                        "the game takes over");
                    return 0;
                }
                ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() + ": its last " +
                    "point in the water is not usable, the closest water well inside " +
                    "the pool is " + near.ToString("0.0") + " m away");
                // The found point is saved so later returns reuse it.
                st.LastWet = at;
            }
            // Body and transform are both moved and the speed cleared. Dropping the waypoint makes
            // DriveTarget choose a fresh target from the new spot.
            body.position = at;
            f.transform.position = at;
            body.linearVelocity = Vector3.zero;
            HaveWaypoint(f) = false;
            st.Returns++;
            ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() + " was outside the water of " +
                st.Pool + " at " + p.ToString("0.0") + ", put back at " + at.ToString("0.0"));
            return 2;
        }

        // a point in the pool's water at the given level, with water on all four sides around it
        static bool Inner(Vector3 p, float surfaceHint)
        {
            // All five probes run at the given level; a point counts as inner only if the pool
            // covers it and each point 0.6 m to its sides.
            Vector3 layer = new Vector3(p.x, surfaceHint, p.z);
            return PoolSurface(layer, out _, out _) &&
                PoolSurface(layer + Vector3.right * InnerMargin, out _, out _) &&
                PoolSurface(layer - Vector3.right * InnerMargin, out _, out _) &&
                PoolSurface(layer + Vector3.forward * InnerMargin, out _, out _) &&
                PoolSurface(layer - Vector3.forward * InnerMargin, out _, out _);
        }

        // the closest point (searched at the given level, on rings around p up to radius,
        // inner points only) with at least 0.2 m of water; returns its distance, or -1
        static float FindWater(Vector3 p, float surfaceHint, float radius, out Vector3 at)
        {
            // When no water is found, at stays at p and the result is -1.
            at = p;
            // Rings lie 0.5 m apart, and the 0.001 lets the radius itself be tested despite float
            // steps. A radius of 6 gives 12 rings of 16 points 22.5 degrees apart.
            for (float r = 0.5f; r <= radius + 0.001f; r += 0.5f)
            {
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8f;
                    Vector3 c = new Vector3(p.x + Mathf.Cos(a) * r, surfaceHint,
                        p.z + Mathf.Sin(a) * r);
                    if (!Inner(c, surfaceHint)) continue;
                    float depth = PoolDepth(c.x, c.z, surfaceHint, out float surface);
                    if (depth < 0.2f) continue;
                    // The point sits half the depth below the surface but at most 1 m, so 3 m of
                    // water gives 1 m and 0.6 m gives 0.3 m. The returned ring radius is the exact
                    // distance to it.
                    at = new Vector3(c.x, surface - Mathf.Min(1f, depth * 0.5f), c.z);
                    return r;
                }
            }
            return -1f;
        }

        // A fish outside the water whose spawn point is in a pump pool within 20 m is put
        // back into the nearest water with enough depth, tried at most once a second.
        static int Rescue(Fish f, State st)
        {
            if (ModSettings.PoolFishStayIn == null || !ModSettings.PoolFishStayIn.Value)
                return 0;
            if (!ModSettings.PoolsOn) return 0;
            // It acts only when the game's water is not holding the fish and the game itself
            // reports it out of water.
            if (WaterVol(f) != null || !f.IsOutOfWater()) return 0;
            ZNetView nv = Nview(f);
            Rigidbody body = Body(f);
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || body == null ||
                Time.time < st.NextTry) return 0;
            // The once-a-second throttle is set before the other checks, so failed attempts are
            // spaced too.
            st.NextTry = Time.time + 1f;
            Vector3 spawn = SpawnPoint(f);
            if (!PoolSurface(spawn, out float surface, out string pool)) return 0;
            // spawn point too far from where the fish is: the water is not this pool's
            if ((new Vector2(spawn.x, spawn.z) - new Vector2(body.position.x, body.position.z))
                    .magnitude > 20f) return 0;
            // The search runs first within 6 m of the fish, then within 3 m of the spawn point,
            // and in both cases at the spawn pool's level.
            if (FindWater(body.position, surface, ReturnSearch, out Vector3 at) < 0f &&
                FindWater(spawn, surface, 3f, out at) < 0f) return 0;
            Vector3 was = body.position;
            body.position = at;
            f.transform.position = at;
            body.linearVelocity = Vector3.zero;
            // As in KeepIn, the waypoint is dropped so a new target is chosen once the fish counts
            // as in the pool again.
            HaveWaypoint(f) = false;
            ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() +
                " lay outside pump pool " + pool + " at " + was.ToString("0.0") +
                " (spawned in it), put back into the water at " + at.ToString("0.0"));
            return 1;
        }
    }
}
