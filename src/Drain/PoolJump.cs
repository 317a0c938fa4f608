/*
 * Counts the local player's jump presses in a pump pool and, once enough of them fall within the
 * press window at the pool's edge, starts a timed lift. The SetControls prefix passes each press
 * to Pressed. Pressed samples the liquid under the player and probes eight directions with
 * DryAround. When the count is reached, it stores the target height, the edge direction and the
 * end time in static fields. While _liftEnd is not negative, the UpdateMotion postfix calls Lift
 * every frame, which overrides the rigidbody's velocity until the lift ends. All state is static
 * and shared, so at most one lift runs at a time.
 */
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    // The pool jump: the swim jump is too weak to climb out of a pump pool. So:
    // after the configured number of jump presses within a few seconds at the
    // edge of a pump pool (a place that is no pump pool, or the middle of the
    // pool, resets the count), the player is lifted for at most MaxLift seconds
    // towards the edge, up to the configured height. Once out of the liquid the
    // lift is over and the normal arc takes the player along.
    internal static class PoolJump
    {
        /// <summary>
        /// Accessor for Character's private m_body. Lift reads it to get the rigidbody whose
        /// velocity it overwrites.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>
        /// Time.time stamps of the counted presses. After each add, it holds only those within
        /// PressWindow seconds of the newest. It is cleared on any reset and when a lift starts.
        /// </summary>
        private static readonly List<float> Presses = new List<float>();
        /// <summary>
        /// Seconds a press stays in the count.
        /// </summary>
        private const float PressWindow = 3f;
        // how far from the player the liquid must run out for a jump to count
        private const float EdgeReach = 2.0f;
        // the jump counts where there is real liquid over where the player
        // stands: a thin film is not a take-off point, and the surface must be
        // above the player
        private const float MinDepth = 0.3f;

        /// <summary>
        /// End time of the running lift; -1 means no lift. The postfix tests this first, so frames
        /// without a lift cost one comparison.
        /// </summary>
        private static float _liftEnd = -1f;
        /// <summary>
        /// Absolute world height the lift aims for: the take-off y plus PoolJumpHeight.
        /// </summary>
        private static float _targetY;
        /// <summary>
        /// Unit horizontal vector from DryAround. It is zero when the dry directions cancel out,
        /// and then Lift adds no push.
        /// </summary>
        private static Vector3 _edgeDir;
        private const float Push = 2.5f;                // m/s of horizontal speed towards the edge
        private const float MaxLift = 1.5f;             // s - never lifts longer than this

        // every press of the game's jump action is counted; the press itself is
        // handed on to the game unchanged
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Patch_SetControls
        {
            /// <summary>
            /// Returns nothing, so the game's SetControls always runs afterwards. Only a
            /// NullReferenceException from the pool lookup is caught; the press is then simply not
            /// counted.
            /// </summary>
            private static void Prefix(Player __instance, bool jump)
            {
                if (!jump)
                {
                    if (RuleLog.IsOn()) ModLog.Every("Patch_SetControls.Prefix:22", 2.0, "Patch_SetControls.Prefix: returns (line 22) - inputs (__instance="
                        + __instance + ", jump=" + jump + ")");
                    return;
                }
                try { Pressed(__instance); }
                catch (System.NullReferenceException e)
                {
                    if (WaterAndTarPools.Core.RuleLog.IsOn())
                        ModLog.Warn("PoolJump: pool lookup failed (" + e.Message + "), jump not counted");
                }
            }
        }

        /// <summary>
        /// Returns 1 only when this press starts a lift, otherwise 0. A press that fails the liquid
        /// test or lands in the middle of the pool also clears the count, so the presses must come
        /// in an unbroken series at the edge.
        /// </summary>
        internal static int Pressed(Player p)
        {
            if (ModSettings.PoolJumpBoost == null || !ModSettings.PoolJumpBoost.Value || !ModSettings.PoolsOn
                || p == null || p != Player.m_localPlayer || p.IsDead())
            {
                if (RuleLog.IsOn()) ModLog.Every("PoolJump.Pressed:38", 2.0, "PoolJump.Pressed: returns 0 (line 38) - inputs (p=" + p + ")");
                return 0;
            }

            Vector3 pos = p.transform.position;
            // A press counts as a take-off only if a volume is sampled, it is a pump pool, it is
            // at least MinDepth deep, and its surface is at least 0.2 m above the feet. With feet
            // at y 10 and the surface at 10.1, the press resets the count.
            if (!TarPits.TrySample(pos, out LiquidVolume v, out float depth, out float top, LiquidType.All) || !TarPits.IsPumpPool(v)
                || depth < MinDepth || top < pos.y + 0.2f)
            {
                if (Presses.Count > 0)
                    ModLog.Verbose("PoolJump.Pressed: returns 0 (line 42): jump outside a pump pool, count reset (presses=" + Presses.Count + ")");
                Presses.Clear();
                return 0;
            }

            // dry is how many of the eight directions reach a dry spot within EdgeReach. Zero
            // means liquid stays deep all around.
            int dry = DryAround(v, pos, out Vector3 dir);
            if (dry == 0)        // middle of the pool: no count
            {
                if (Presses.Count > 0)
                    ModLog.Verbose("PoolJump: jump in the middle of " + v.name + " (no edge within " + EdgeReach + " m), count reset");
                Presses.Clear();
                return 0;
            }

            float now = Time.time;
            Presses.Add(now);
            // The new press is added before the old ones are trimmed, so it always survives.
            // Example: presses at 1.0, 2.5 and 4.2, now 4.6; 1.0 is 3.6 s old and is dropped,
            // leaving three.
            Presses.RemoveAll(t => now - t > PressWindow);
            int need = ModSettings.PoolJumpPresses.Value;
            ModLog.Verbose("PoolJump: jump " + Presses.Count + " of " + need + " at the edge of " + v.name
                + " (" + TarPits.LiquidOf(v) + ", " + depth.ToString("0.0") + " m deep, "
                + dry + " dry direction(s))");
            // A setting of 1 or less lifts on the first edge press.
            if (Presses.Count < need) return 0;

            // Cleared so the next lift needs a complete new series.
            Presses.Clear();
            // Example: take-off y 12 with a height of 3 gives a target of 15.
            _targetY = pos.y + ModSettings.PoolJumpHeight.Value;
            _edgeDir = dir;
            _liftEnd = now + MaxLift;
            ModLog.Info("PoolJump: lift out of " + v.name + " from y " + pos.y.ToString("0.0")
                + " to " + _targetY.ToString("0.0") + ", towards " + dir.ToString("0.0"));
            return 1;
        }

        // the 8 horizontal directions from the player; dry ones (no sample, a
        // different volume, or shallow liquid within EdgeReach) are the edge's
        // outer side - the sum points away from the pool
        private static int DryAround(LiquidVolume v, Vector3 pos, out Vector3 dir)
        {
            if (RuleLog.IsOn()) ModLog.Every("PoolJump.DryAround", 2.0, "PoolJump.DryAround(v=" + v + ", pos=" + pos + ")");
            dir = Vector3.zero;
            int dry = 0;
            for (int i = 0; i < 8; i++)
            {
                // The angle steps 45°: i = 0 points along +x, i = 2 along +z.
                float ang = i * Mathf.PI * 0.25f;
                Vector3 d = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // Probes at 0.5, 1.0, 1.5 and 2.0 m. The extra 0.01 keeps the 2.0 probe despite
                // float steps.
                for (float r = 0.5f; r <= EdgeReach + 0.01f; r += 0.5f)
                {
                    // A probe is dry when there is no sample, another volume, or a depth not above
                    // 0.15. NaN counts as dry too, because of the negated comparison. break counts
                    // each direction at most once.
                    if (!TarPits.TrySample(pos + d * r, out LiquidVolume sv, out float sDepth, out float sTop, LiquidType.All)
                        || sv != v || !(sDepth > 0.15f))
                    {
                        dir += d; dry++;
                        break;
                    }
                }
            }
            if (dry > 0)
            {
                dir.y = 0f;
                // Opposite dry directions cancel. Example: dry at 0°, 45° and 315° sums to (2.414,
                // 0, 0) and normalizes to (1, 0, 0). Dry east and west alone sum to zero, which
                // gives no push.
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.zero;
            }
            if (RuleLog.IsOn()) ModLog.Every("PoolJump.DryAround:80", 2.0, "PoolJump.DryAround: returns " + dry + " (line 80)");
            return dry;
        }

        // every frame of the lift: the player is lifted towards the target
        // height and pushed towards the edge, until the time is up, the height
        // is reached or the player is out of the liquid
        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static class Patch_UpdateMotion
        {
            /// <summary>
            /// Runs after UpdateMotion for every character, not only the player; Lift filters out
            /// all but the local player. A missing field ends the lift.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (_liftEnd < 0f)
                {
                    if (RuleLog.IsOn()) ModLog.Every("Patch_UpdateMotion.Postfix:33", 2.0, "Patch_UpdateMotion.Postfix: returns (line 33) - inputs (__instance="
                        + __instance + ")");
                    return;
                }
                try { Lift(__instance); }
                catch (System.MissingFieldException e)
                {
                    ModLog.Warn("PoolJump: Character.m_body missing in this game version (" + e.Message + "), no lift");
                    _liftEnd = -1f;
                }
            }
        }

        /// <summary>
        /// Returns 1 on each frame it sets the velocity.
        /// </summary>
        internal static int Lift(Character c)
        {
            if (_liftEnd < 0f || c == null || c != Player.m_localPlayer)
            {
                if (RuleLog.IsOn()) ModLog.Every("PoolJump.Lift:86", 2.0, "PoolJump.Lift: returns 0 (line 86) - inputs (c=" + c + ")");
                return 0;
            }

            Rigidbody body = Body(c);
            float now = Time.time;
            // A remaining height below 0.05, which includes being above the target, ends the lift.
            float remaining = _targetY - c.transform.position.y;
            if (body == null || now > _liftEnd || remaining < 0.05f)
            {
                ModLog.Verbose("PoolJump: lift ended (" + (body == null ? "no body" : now > _liftEnd ? "time" : "height reached")
                    + ") at y " + c.transform.position.y.ToString("0.0"));
                _liftEnd = -1f;
                return 0;
            }

            Vector3 vel = body.linearVelocity;
            // This is the upward speed that would carry the body to the target under gravity
            // alone, v = sqrt(2·g·h). With g 9.81 and 2 m remaining, that is about 6.26 m/s. The
            // speed is only ever raised, never lowered.
            float need = Mathf.Sqrt(2f * Mathf.Abs(Physics.gravity.y) * remaining);
            if (vel.y < need) vel.y = need;
            Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
            // The velocity component along _edgeDir is raised to Push; the sideways part is kept.
            // Example: horiz (1,0,0) with _edgeDir (0,0,1) becomes (1,0,2.5). Motion already
            // faster than Push towards the edge is left as it is.
            if (Vector3.Dot(horiz, _edgeDir) < Push)
                horiz = horiz - _edgeDir * Vector3.Dot(horiz, _edgeDir) + _edgeDir * Push;
            body.linearVelocity = new Vector3(horiz.x, vel.y, horiz.z);

            // The velocity for this frame has already been set, so the last push still applies
            // before the lift ends.
            if (!c.InLiquid())
            {
                ModLog.Verbose("PoolJump: out of the liquid at y " + c.transform.position.y.ToString("0.0")
                    + ", speed up " + vel.y.ToString("0.0") + " m/s, the arc does the rest");
                _liftEnd = -1f;
            }
            if (RuleLog.IsOn()) ModLog.Every("PoolJump.Lift:105", 2.0, "PoolJump.Lift: returns 1 (line 105) - inputs (c=" + c + ")");
            return 1;
        }
    }
}
