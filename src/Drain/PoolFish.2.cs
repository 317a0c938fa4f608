using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DrainTarPit.Drain;
using HarmonyLib;
using UnityEngine;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Drain;

// Keeps the game's fish inside pump pools. While a fish is in a pool's water, its water level comes from
// that pool, its swim targets are picked inside the pool's deep enough water, it is stopped at the rim
// when heading out, and it is put back into the water when it ends up outside. Outside a pool's water
// the game's own code runs untouched.
internal static class PoolFish
{
    private static readonly AccessTools.FieldRef<Fish, bool> HaveWaypoint = AccessTools.FieldRefAccess<Fish, bool>("m_haveWaypoint");
    private static readonly AccessTools.FieldRef<Fish, bool> IsJumping = AccessTools.FieldRefAccess<Fish, bool>("m_isJumping");
    private static readonly AccessTools.FieldRef<Fish, Vector3> Waypoint = AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");
    private static readonly AccessTools.FieldRef<Fish, Vector3> SpawnPoint = AccessTools.FieldRefAccess<Fish, Vector3>("m_spawnPoint");
    private static readonly AccessTools.FieldRef<Fish, Rigidbody> Body = AccessTools.FieldRefAccess<Fish, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Fish, ZNetView> Nview = AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Fish, int> Colliding = AccessTools.FieldRefAccess<Fish, int>("m_isColliding");
    private static readonly AccessTools.FieldRef<Fish, FishingFloat> WaypointFF = AccessTools.FieldRefAccess<Fish, FishingFloat>("m_waypointFF");
    private static readonly AccessTools.FieldRef<Fish, float> SwimTimer = AccessTools.FieldRefAccess<Fish, float>("m_swimTimer");
    private static readonly AccessTools.FieldRef<Fish, float> BlockChange = AccessTools.FieldRefAccess<Fish, float>("m_blockChange");
    /// <summary>
    /// The state is tied to the fish's lifetime, so it disappears with the fish and needs no
    /// cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Fish, State> States = new();
    private static readonly AccessTools.FieldRef<Fish, float> InWater = AccessTools.FieldRefAccess<Fish, float>("m_inWater");
    private static readonly AccessTools.FieldRef<Fish, WaterVolume> WaterVol = AccessTools.FieldRefAccess<Fish, WaterVolume>("m_waterVolume");

    private sealed class State
    {
        /// <summary>
        /// -10000 is the value this class writes as "no water" elsewhere; a state that has never
        /// found a pool keeps it.
        /// </summary>
        public float Surface = -10000f;
        public string Pool = "";
        /// <summary>
        /// A NaN x marks that no wet spot has been recorded yet; KeepIn checks it with float.IsNaN
        /// before using the spot.
        /// </summary>
        public Vector3 LastWet = new(float.NaN, 0, 0);
        public int Stops;
        public int Returns;
        public bool InPool;
        public int Countdown;
        public int Misses;
        public float NextReport;
        public float NextTry;

        // debug
        public int LevelAsks;
        public int DryAsks;
        public int WaypointTries;
        public int WaypointOk;
        public int Flees;
        public int GameCalls;
        public int Foreign;
        public int SeaOverrides;
        /// <summary>
        /// A NaN target never compares equal to a real waypoint, so no waypoint counts as picked
        /// here until PickTarget sets one.
        /// </summary>
        public Vector3 OurTarget = new(float.NaN, 0, 0);
        public string LastTry = "";
    }

    private const float MinWater = 0.05f;    // a pool's own water at the fish's position must be at least this deep
    private const float AboveSurface = 2f;   // how far below the fish the pool's water level may still be
    private const int RecheckEvery = 5;      // re-test the pool every this many updates
    private const int LeaveAfter = 4;        // the fish counts as out of the pool after that many misses in a row
    private const float ReportEvery = 3f;    // at most one debug line every this many seconds per fish
    private const int TargetTries = 8;       // candidate waypoints tried per pick
    private const float RetryAfter = 0.25f;  // no second waypoint pick sooner than this many seconds
    private const float EdgeLook = 0.35f;    // how far ahead the fish's own heading is pool-tested
    private const float InnerMargin = 0.6f;  // the fish's position in the water with this much room to each side
    private const float ReturnSearch = 6f;   // how far (m) a fish outside the water may be carried back

    // Occasional debug line per fish in a pool: where it is, what the game asked in the meantime,
    // and what happened at the rim.
    private static void Report(Fish f, State st)
    {
        Rigidbody rb = Body(f);
        ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() + " in " + st.Pool +
                       ": y " + f.transform.position.y.ToString("0.00") + ", water " + st.Surface.ToString("0.00") +
                       ", gravity " + (rb != null && rb.useGravity) + ", speed " + (rb == null ? "?" : rb.linearVelocity.magnitude.ToString("0.00")) +
                       ", jumping " + IsJumping(f) +
                       ", waypoint " + (HaveWaypoint(f) ? Waypoint(f).ToString("0.0") : "none") + ", spawn " + SpawnPoint(f).ToString("0.0") +
                       ", minDepth " + f.m_minDepth.ToString("0.0") + ", swimRange " + f.m_swimRange.ToString("0") +
                       " | water level asks " + st.LevelAsks + " (" + st.DryAsks + " answered dry), swim targets " + st.WaypointOk + " of " + st.WaypointTries + " tries" +
                       (st.LastTry.Length > 0 ? ", last refused: " + st.LastTry : "") +
                       (st.Flees > 0 ? ", fled from a player " + st.Flees + " steps (land check skipped)" : "") +
                       " | owner " + (Nview(f) != null && Nview(f).IsOwner()) +
                       ", water level now " + InWater(f).ToString("0.00") + ", out of water " + f.IsOutOfWater() + ", swim timer " + SwimTimer(f).ToString("0.00") +
                       ", touching " + Colliding(f) + ", game asked for a target " + st.GameCalls + "x, foreign targets replaced " + st.Foreign +
                       ", sea water level overridden " + st.SeaOverrides + "x");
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

    // A pool's water depth under a world position, -1 when outside a pool's water or without ground.
    private static float PoolDepth(float x, float z, float surfaceHint, out float surface)
    {
        // The pool level is passed as the height so that PoolSurface judges the pool against its
        // own water level rather than the fish's depth.
        if (!PoolSurface(new Vector3(x, surfaceHint, z), out surface, out _))
        {
            return -1f;
        }
        // Depth is surface minus ground: a level of 10.0 over ground at 8.5 gives 1.5.
        return ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(new Vector3(x, surface, z), out float ground, 1) ? surface - ground : -1f;
    }

    // Picks a swim target around the fish's spawn point in pool water at least the fish's minimum depth
    // deep, also halfway there, and sets it the way the game sets its own waypoints.
    private static bool PickTarget(Fish f, State st, float timeNow)
    {
        st.WaypointTries++;
        if (IsJumping(f))
        {
            st.LastTry = "jumping";
            // No new pick happens mid-jump; the call counts as a success only if the current
            // waypoint is one picked here.
            return HaveWaypoint(f) && Waypoint(f) == st.OurTarget;
        }

        Vector3 me = f.transform.position;
        Vector3 spawn = SpawnPoint(f);
        for (int i = 0; i < TargetTries; i++)
        {
            // The candidate lies anywhere within the swim range of the spawn point; with a range
            // of 10 it can be up to 10 m away.
            Vector2 circle = UnityEngine.Random.insideUnitCircle * f.m_swimRange;
            float x = spawn.x + circle.x;
            float z = spawn.z + circle.y;
            float depth = PoolDepth(x, z, st.Surface, out float surface);
            if (depth < f.m_minDepth)
            {
                st.LastTry = "target (" + x.ToString("0.0") + ", " + z.ToString("0.0") + ") " +
                             (depth < 0 ? "outside the pool's water" : "only " + depth.ToString("0.00") + " m deep");
                continue;
            }
            // A single midpoint check rejects paths that cross a dry or shallow band between the
            // fish and the target.
            float halfway = PoolDepth((x + me.x) * 0.5f, (z + me.z) * 0.5f, st.Surface, out _);
            if (halfway < f.m_minDepth)
            {
                st.LastTry = "the way to (" + x.ToString("0.0") + ", " + z.ToString("0.0") + ") is only " +
                             halfway.ToString("0.00") + " m deep halfway";
                continue;
            }

            // Keep the dive within the water's depth at the target.
            float dive = Mathf.Min(f.m_maxDepth, depth - f.m_height);
            Vector3 upper = new(x, surface - UnityEngine.Random.Range(f.m_minDepth, Mathf.Max(f.m_minDepth, dive)), z);
            // Same fields the game sets when it picks one of its own waypoints: waypoint, fishing float,
            // a new swim timer and the next block change.
            Waypoint(f) = upper;
            WaypointFF(f) = null;
            HaveWaypoint(f) = true;
            SwimTimer(f) = UnityEngine.Random.Range(f.m_wpDurationMin, f.m_wpDurationMax);
            BlockChange(f) = timeNow + UnityEngine.Random.Range(f.m_blockChangeDurationMin, f.m_blockChangeDurationMax);
            st.OurTarget = upper;
            st.WaypointOk++;
            // The result is read back from the fields, so the game's caller sees exactly what was
            // stored.
            return HaveWaypoint(f) && Waypoint(f) == st.OurTarget;
        }

        // All tries failed, so the fish is left without a waypoint and false is returned.
        HaveWaypoint(f) = false;
        return HaveWaypoint(f);
    }

    // Makes sure this fish swims towards a waypoint picked here: one picked elsewhere is dropped, and a
    // new one is picked once the current one runs out, not sooner than RetryAfter after a failed pick.
    private static void DriveTarget(Fish f, State st)
    {
        ZNetView nview = Nview(f);
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
        {
            return; // waypoint state is owner-side
        }
        bool have = HaveWaypoint(f);
        bool ours = have && Waypoint(f) == st.OurTarget;
        if (have && !ours)
        {
            st.Foreign++;
        }
        // A target picked here is kept until fewer than two fixed steps remain on its timer, so
        // the next one is picked before the old one runs out.
        if (have && ours && SwimTimer(f) > Time.fixedDeltaTime * 2f)
        {
            return;
        }
        // A waypoint picked elsewhere is dropped even when the retry delay then blocks a new pick,
        // which leaves the fish without a waypoint until NextTry.
        if (!ours && have)
        {
            HaveWaypoint(f) = false;
        }
        if (Time.time < st.NextTry)
        {
            return;
        }
        // NextTry is also used by Rescue as its once-a-second throttle. Rescue only runs while the
        // fish is out of a pool, and this only runs while it is in one.
        if (!PickTarget(f, st, Time.time))
        {
            st.NextTry = Time.time + RetryAfter;
        }
    }

    // The pump pool whose water the given position is in, plus that pool's water level. A level up to
    // AboveSurface below the position still counts; a level at or above it is preferred.
    internal static bool PoolSurface(Vector3 p, out float surface, out string pool)
    {
        surface = -10000f;
        pool = "";
        LiquidVolume best = null;
        LiquidVolume above = null;
        float bestSurface = float.MaxValue;
        float aboveSurface = float.MinValue;
        foreach (LiquidVolume lv in TarPits.All)
        {
            if (lv == null || lv.m_liquidType != LiquidType.Water || !TarPits.IsPumpPool(lv))
            {
                continue;
            }
            Vector2 g = TarPits.ToGrid(lv, p);
            if (!TarPits.InGrid(lv, g))
            {
                continue;
            }
            float half;
            using (TarPits.Hold(lv))
            {
                List<float> levels = TarPits.Depths(lv);
                // The grid holds one value per corner, (width+1)²; width 8 needs 81 entries.
                if (levels == null || levels.Count < ((lv.m_width + 1) * (lv.m_width + 1)))
                {
                    continue; // depth grid not ready
                }
                half = TarPits.DepthAt(lv, levels, g.x, g.y);
            }
            if (half < MinWater)
            {
                continue; // no pool water at this point
            }
            float s = lv.GetSurface(p);
            // This rejects the no-surface value and levels more than 50 m above the point.
            if (s < -9999f || s > p.y + 50f)
            {
                continue;
            }
            // A level down to 0.4 below the point still counts as "at or above". Among these the
            // lowest is taken; among the lower levels, the highest.
            if (s >= p.y - 0.4f)
            {
                if (s < bestSurface)
                {
                    bestSurface = s;
                    best = lv;
                }
            }
            else if (s >= p.y - AboveSurface && s > aboveSurface)
            {
                aboveSurface = s;
                above = lv;
            }
        }
        // A level below the point is used only when no pool has one at or above it.
        if (best == null && above != null)
        {
            best = above;
            bestSurface = aboveSurface;
        }
        if (best == null)
        {
            return false;
        }
        surface = bestSurface;
        pool = best.name;
        return true;
    }

    // While the fish is in a pool's water and its heading leads out of it, its horizontal velocity is
    // removed. Once it is outside the water, it is put back at its last good spot in the water, or at
    // the closest water found within ReturnSearch. Returns 1 for a stop at the rim, 2 for a fish put back.
    private static int KeepIn(Fish f, State st)
    {
        if (PoolSettings.PoolFishStayIn == null || !PoolSettings.PoolFishStayIn.Value || !PoolSettings.On)
        {
            return 0;
        }
        ZNetView nview = Nview(f);
        Rigidbody rb = Body(f);
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || rb == null)
        {
            return 0;
        }
        Vector3 pos = rb.position;
        // The pool is tested at its water level, not at the fish's height, so a fish diving deep
        // still counts as in the pool.
        if (PoolSurface(new Vector3(pos.x, st.Surface, pos.z), out _, out _))
        {
            // A spot is recorded only when it is under the surface and has margin on all sides, so
            // a fish is never put back on the rim.
            if (pos.y <= st.Surface + MinWater && Inner(pos, st.Surface))
            {
                st.LastWet = pos; // a spot to put the fish back to later
            }

            Vector3 drift = rb.linearVelocity;
            Vector3 heading = new(drift.x, 0, drift.z);
            if (heading.sqrMagnitude < 0.0001f)
            {
                return 0; // not moving sideways
            }

            Vector3 ahead = pos + heading.normalized * EdgeLook;
            if (PoolSurface(new Vector3(ahead.x, st.Surface, ahead.z), out _, out _))
            {
                return 0;
            }

            // Heading out of the pool: the horizontal velocity is removed.
            rb.linearVelocity = new Vector3(0, drift.y, 0);
            if (HaveWaypoint(f) && Waypoint(f) == st.OurTarget)
            {
                // With the timer at 0, DriveTarget picks a new target on the next update.
                SwimTimer(f) = 0f; // a new waypoint is picked
            }
            st.Stops++;
            // Stops is reset each time the report is written, so this logs the first stop in each
            // report window.
            if (st.Stops == 1) // start of a holding spell, not every update of it
            {
                ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() + " stopped at the edge of " + st.Pool +
                               " at " + pos.ToString("0.0") + " (heading out " + heading.ToString("0.0") + ")");
            }
            return 1;
        }

        Vector3 wet = st.LastWet;
        // The recorded spot can stop being usable after the pool's water changes shape or level.
        if (float.IsNaN(wet.x) || !Inner(wet, st.Surface))
        {
            // The last wet spot is not usable: search the closest point inside the pool's water.
            float d = FindWater(pos, st.Surface, ReturnSearch, out wet);
            if (d < 0)
            {
                ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() + " is outside the water of " + st.Pool +
                               " and no water within " + ReturnSearch + " m to put it back into: the game takes over");
                return 0;
            }
            ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() + ": its last point in the water is not usable, the closest water well inside the pool is " + d.ToString("0.0") + " m away");
            st.LastWet = wet;
        }
        // Both the body and the transform are set so the move takes effect in this step.
        rb.position = wet;
        f.transform.position = wet;
        rb.linearVelocity = Vector3.zero;
        // Clearing the waypoint makes the next target get picked from the new spot.
        HaveWaypoint(f) = false;
        st.Returns++;
        ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() + " was outside the water of " + st.Pool +
                       " at " + pos.ToString("0.0") + ", put back at " + wet.ToString("0.0"));
        return 2;
    }

    private static bool Inner(Vector3 p, float surfaceHint)
    {
        Vector3 c = new(p.x, surfaceHint, p.z);
        return PoolSurface(c, out _, out _) &&
               PoolSurface(c + Vector3.right * InnerMargin, out _, out _) && PoolSurface(c - Vector3.right * InnerMargin, out _, out _) &&
               PoolSurface(c + Vector3.forward * InnerMargin, out _, out _) && PoolSurface(c - Vector3.forward * InnerMargin, out _, out _);
    }

    // The closest point of pool water - InnerMargin room in all directions and at least 0.2 m deep,
    // searched in rings half a metre apart - within the search radius. The point lies half the water's
    // depth below its surface, 1 m at most. -1 with none found.
    private static float FindWater(Vector3 p, float surfaceHint, float radius, out Vector3 at)
    {
        at = p;
        // Rings run from 0.5 m out to the radius. The 0.001 lets the last ring be reached despite
        // float sums. A radius of 6 gives 12 rings of 16 points, and each point costs up to five
        // PoolSurface calls.
        for (float r = 0.5f; r <= radius + 0.001f; r += 0.5f)
        {
            for (int i = 0; i < 16; i += 1)
            {
                // Sixteen directions, 22.5° apart.
                float a = i * Mathf.PI / 8f;
                Vector3 c = new(p.x + Mathf.Cos(a) * r, surfaceHint, p.z + Mathf.Sin(a) * r);
                if (!Inner(c, surfaceHint))
                {
                    continue;
                }
                float depth = PoolDepth(c.x, c.z, surfaceHint, out float surface);
                if (depth < 0.2f)
                {
                    continue;
                }
                // Water 3 m deep gives a point 1 m down; water 0.6 m deep gives 0.3 m down.
                at = new Vector3(c.x, surface - Mathf.Min(1f, depth * 0.5f), c.z);
                return r;
            }
        }
        return -1f;
    }

    // A fish out of water that spawned in a pool's water nearby is put back into that pool's water,
    // at most once a second. Returns 1 when the fish was moved.
    private static int Rescue(Fish f, State st)
    {
        // This only acts when the game has no water volume for the fish and the fish itself
        // reports being out of water.
        if (PoolSettings.PoolFishStayIn == null || !PoolSettings.PoolFishStayIn.Value || !PoolSettings.On || WaterVol(f) != null || !f.IsOutOfWater())
        {
            return 0;
        }
        ZNetView nview = Nview(f);
        Rigidbody rb = Body(f);
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || rb == null || Time.time < st.NextTry)
        {
            return 0;
        }
        // The throttle is set before the searches, so failed searches are also limited to once a
        // second.
        st.NextTry = Time.time + 1f;
        Vector3 spawn = SpawnPoint(f);
        if (!PoolSurface(spawn, out float surface, out string pool) ||
            (new Vector2(spawn.x, spawn.z) - new Vector2(rb.position.x, rb.position.z)).magnitude > 20f)
        {
            return 0;
        }
        // The search first looks around the fish within ReturnSearch, then within 3 m of the spawn
        // point.
        if (FindWater(rb.position, surface, ReturnSearch, out Vector3 wet) < 0f && FindWater(spawn, surface, 3f, out wet) < 0f)
        {
            return 0;
        }
        Vector3 from = rb.position;
        rb.position = wet;
        f.transform.position = wet;
        rb.linearVelocity = Vector3.zero;
        HaveWaypoint(f) = false;
        ModLog.Verbose("Fish " + f.name + " @" + f.GetInstanceID() + " lay outside pump pool " + pool + " at " + from.ToString("0.0") +
                       " (spawned in it), put back into the water at " + wet.ToString("0.0"));
        return 1;
    }

    // The game's target picker: replaced for a fish in a pool's water outside the game's own water volume.
    [HarmonyPatch(typeof(Fish), "RandomizeWaypoint")]
    private static class Patch_RandomizeWaypoint
    {
        private static bool Prefix(Fish __instance, float timeNow, ref bool __result)
        {
            try
            {
                // Returning true lets the game's own picker run.
                if (__instance == null || WaterVol(__instance) != null || !States.TryGetValue(__instance, out State st) || !st.InPool)
                {
                    return true;
                }
                st.GameCalls++;
                __result = PickTarget(__instance, st, timeNow);
                // Returning false skips the game's picker; __result becomes its return value.
                return false;
            }
            catch (MissingFieldException ex)
            {
                ModLog.Warn("PoolFish: a Fish field is missing in this game version (" + ex.Message + "), the game's own swim targets are used");
                return true;
            }
            catch (Exception ex)
            {
                ModLog.VerboseWarn("PoolFish waypoint: " + ex.Message + " (the game's own code runs)");
                return true;
            }
        }
    }

    // Start of the fish's own fixed update: the pool state is kept fresh, the game's water volume is
    // removed for a fish in a pool, its water level is set to the pool's and its target is driven.
    [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
    private static class Patch_FixedUpdate
    {
        private static void Prefix(Fish __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                State st = States.GetOrCreateValue(__instance);
                // Countdown starts at 0, so a new fish is checked on its first update.
                if (--st.Countdown <= 0)
                {
                    st.Countdown = RecheckEvery;
                    bool found = PoolSurface(__instance.transform.position, out float surface, out string pool);
                    // Misses count consecutive failed rechecks: the first three are bridged and
                    // the fourth leaves the pool. That is roughly 4 × RecheckEvery updates after
                    // the last hit.
                    if (!found && st.InPool && ++st.Misses < LeaveAfter)
                    {
                        found = true;
                        surface = st.Surface; // a few misses in a row are bridged with the last state
                        pool = st.Pool;
                    }
                    else if (found)
                    {
                        st.Misses = 0;
                    }
                    if (found != st.InPool)
                    {
                        ModLog.Verbose("Fish " + __instance.name + (found ? " is in pump pool " + pool + ", water level " + surface.ToString("0.00") : " left pump pool " + st.Pool + ", handed back to the game") + " at " + __instance.transform.position.ToString("0.0"));
                    }
                    // The water level is reset only if it still holds the pool's value, so a level
                    // the game has set itself is left alone.
                    if (!found && st.InPool && Mathf.Approximately(InWater(__instance), st.Surface))
                    {
                        InWater(__instance) = -10000f; // back out of water
                    }
                    st.InPool = found;
                    // When no pool was found, this stores -10000 and an empty pool name.
                    st.Surface = surface;
                    st.Pool = pool;
                    if (!found)
                    {
                        Rescue(__instance, st);
                    }
                }
                // This runs on every update, not only on rechecks, because the game can assign a
                // water volume again at any time.
                if (st.InPool && WaterVol(__instance) != null)
                {
                    WaterVol(__instance) = null; // the game's sea water would decide this fish's water level otherwise
                    st.SeaOverrides++;
                }
                if (st.InPool)
                {
                    // This is set on every update, before the game's update reads it.
                    InWater(__instance) = st.Surface;
                    DriveTarget(__instance, st);
                }
            }
            catch (MissingFieldException ex)
            {
                ModLog.Warn("PoolFish: a Fish field is missing in this game version (" + ex.Message + "), fish in pools are not helped");
            }
            catch (Exception ex)
            {
                ModLog.VerboseWarn("PoolFish: " + ex.Message);
            }
        }

        // End of the update: a fish in a pool's water is kept in it, and the debug report is written.
        private static void Postfix(Fish __instance)
        {
            try
            {
                // InPool here already reflects this update's prefix.
                if (__instance == null || !States.TryGetValue(__instance, out State st) || !st.InPool)
                {
                    return;
                }
                KeepIn(__instance, st);
                if (Time.time < st.NextReport)
                {
                    return;
                }
                st.NextReport = Time.time + ReportEvery;
                if (st.Stops + st.Returns > 0)
                {
                    ModLog.Verbose("Fish " + __instance.name + " @" + __instance.GetInstanceID() + " held in " + st.Pool + ": stopped at the edge " + st.Stops + " steps, put back into the water " + st.Returns + "x");
                }
                st.Stops = 0;
                st.Returns = 0;
                Report(__instance, st);
            }
            catch (Exception ex)
            {
                ModLog.VerboseWarn("PoolFish report: " + ex.Message);
            }
        }
    }

    // A fish in a pool's water outside the game's own water volume swims without the game's land avoidance.
    [HarmonyPatch(typeof(Fish), "SwimDirection")]
    private static class Patch_SwimDirection
    {
        private static void Prefix(Fish __instance, ref bool avoidLand)
        {
            // It only acts when the game asks for land avoidance, so calls with avoidance already
            // off are not counted.
            if (!avoidLand || __instance == null)
            {
                return;
            }
            if (States.TryGetValue(__instance, out State st) && st.InPool && WaterVol(__instance) == null)
            {
                avoidLand = false;
                st.Flees++;
            }
        }
    }

    // The water level the game asks for is answered from the pool's water while the fish is in a pool.
    [HarmonyPatch(typeof(Fish), "GetWaterLevel")]
    private static class Patch_GetWaterLevel
    {
        private static void Postfix(Fish __instance, Vector3 point, ref float __result)
        {
            try
            {
                if (__instance == null || WaterVol(__instance) != null)
                {
                    return;
                }
                if (!States.TryGetValue(__instance, out State st) || !st.InPool)
                {
                    return;
                }
                st.LevelAsks++;
                // Only x and z of the asked point are used; the height tested is the pool's level.
                bool found = PoolSurface(new Vector3(point.x, st.Surface, point.z), out float surface, out _);
                if (!found)
                {
                    st.DryAsks++;
                }
                // The fish is answered as dry with the same -10000 used as "no water" in this
                // class.
                __result = found ? surface : -10000f;
            }
            catch (Exception ex)
            {
                ModLog.VerboseWarn("PoolFish water level: " + ex.Message);
            }
        }
    }
}
