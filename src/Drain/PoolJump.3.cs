/*
 * Lets the local player climb out of a pump pool by pressing jump repeatedly near its edge. A
 * Harmony prefix on Player.SetControls passes each jump press to Pressed. Pressed keeps the times
 * of recent presses and, once enough have collected, arms a lift by setting _liftEnd, _targetY and
 * _edgeDir. A postfix on Character.UpdateMotion then calls Lift on each motion update while
 * _liftEnd is non-negative. Lift overrides the rigidbody velocity until the target height, the
 * time limit or leaving the liquid ends it. All state is static, so only one lift can be armed at
 * a time.
 */
using System;
using System.Collections.Generic;
using DrainTarPit.Drain;
using HarmonyLib;
using UnityEngine;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Drain
{
    internal static class PoolJump
    {
        /// <summary>
        /// Example: presses at 10.0, 11.0 and 12.5 followed by one at 13.5 leave three counted,
        /// since 13.5 − 10.0 exceeds 3.
        /// </summary>
        const float PressWindow = 3f;
        const float EdgeReach = 2f;
        const float MinDepth = 0.3f;
        /// <summary>
        /// Minimum horizontal speed, in m/s, along _edgeDir that Lift enforces on each update.
        /// </summary>
        const float Push = 2.5f;
        const float MaxLift = 1.5f;

        /// <summary>
        /// Reads Character's private m_body rigidbody, whose velocity Lift overwrites.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        static readonly List<float> Presses = new List<float>();
        /// <summary>
        /// A negative _liftEnd means no lift is armed; both patches and Lift check this before
        /// doing any work.
        /// </summary>
        static float _liftEnd = -1f, _targetY;
        static Vector3 _edgeDir;

        // Counts jumps pressed near the edge of a pump pool while standing in it; the
        // configured number of jumps within PressWindow seconds lifts the player out and
        // pushes him towards the dry side. In the middle of the pool or outside one, the
        // count resets.
        internal static int Pressed(Player p)
        {
            if (PoolSettings.PoolJumpBoost == null || !PoolSettings.PoolJumpBoost.Value ||
                !PoolSettings.On || p == null || p != Player.m_localPlayer || p.IsDead())
                return 0;
            Vector3 feet = p.transform.position;
            // The press counts only when the sample finds a pump pool at least MinDepth deep whose
            // surface is at least 0.2 m above the feet; any other result clears the count.
            if (!TarPits.TrySample(feet, out LiquidVolume v, out float depth, out float surface, LiquidType.All) ||
                !TarPits.IsPumpPool(v) || depth < MinDepth || surface < feet.y + 0.2f)
            {
                if (Presses.Count > 0)
                    ModLog.Verbose("PoolJump: jump outside a pump pool, count reset");
                Presses.Clear();
                return 0;
            }
            Vector3 dir;
            int dry = DryAround(v, feet, out dir);
            if (dry == 0)
            {
                if (Presses.Count > 0)
                    ModLog.Verbose("PoolJump: jump in the middle of " + v.name + " (no edge within " +
                                   EdgeReach + " m), count reset");
                Presses.Clear();
                return 0;
            }
            float now = Time.time;
            Presses.Add(now);
            // The new press is added before old ones are pruned, so the count always includes the
            // current press.
            Presses.RemoveAll(t => now - t > PressWindow);
            int need = PoolSettings.PoolJumpPresses.Value;
            ModLog.Verbose("PoolJump: jump " + Presses.Count + " of " + need + " at the edge of " + v.name +
                           " (" + TarPits.LiquidOf(v) + ", " + depth.ToString("0.0") + " m deep, " + dry +
                           " dry direction(s))");
            if (Presses.Count < need)
                return 0;
            Presses.Clear();
            _targetY = feet.y + PoolSettings.PoolJumpHeight.Value;
            _edgeDir = dir;
            _liftEnd = now + MaxLift;
            ModLog.Info("PoolJump: lift out of " + v.name + " from y " + feet.y.ToString("0.0") + " to " +
                        _targetY.ToString("0.0") + ", towards " + dir.ToString("0.0"));
            return 1;
        }

        /// <summary>
        /// Probes eight directions 45° apart at radii 0.5, 1, 1.5 and 2 m. A direction counts as
        /// dry at the first radius where the sample finds no liquid, a different volume, or a depth
        /// of 0.15 m or less. The dry unit vectors are summed and normalised. If they cancel, as
        /// with dry ground exactly east and west, dir stays zero and the lift only rises.
        /// </summary>
        static int DryAround(LiquidVolume v, Vector3 pos, out Vector3 dir)
        {
            dir = Vector3.zero;
            int n = 0;
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 0.25f;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (float r = 0.5f; r <= EdgeReach + 1e-4f; r += 0.5f)
                {
                    if (!TarPits.TrySample(pos + d * r, out LiquidVolume w, out float dep, out _, LiquidType.All) ||
                        w != v || dep <= 0.15f)
                    {
                        dir += d;
                        n++;
                        break;
                    }
                }
            }
            if (n > 0)
            {
                dir.y = 0f;
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.zero;
            }
            return n;
        }

        // Ballistic rise until the player has his legs out and a firm push over the
        // edge; ends on height reached, on out of the liquid or after MaxLift seconds.
        internal static int Lift(Character c)
        {
            if (_liftEnd < 0f || c == null || c != Player.m_localPlayer)
                return 0;
            Rigidbody body = Body(c);
            float now = Time.time;
            float remaining = _targetY - c.transform.position.y;
            if (body == null || now > _liftEnd || remaining < 0.05f)
            {
                ModLog.Verbose("PoolJump: lift ended (" + (body == null ? "no body" : now > _liftEnd ? "time" : "height reached")
                               + ") at y " + c.transform.position.y.ToString("0.0"));
                _liftEnd = -1f;
                return 0;
            }
            Vector3 v = body.linearVelocity;
            // Upward speed that reaches the remaining height under gravity alone, v = sqrt(2·g·h);
            // with g = 9.81 and 1 m left it is about 4.43 m/s. It only raises v.y, never lowers
            // it.
            float need = Mathf.Sqrt(2f * Mathf.Abs(Physics.gravity.y) * remaining);
            if (v.y < need) v.y = need;
            Vector3 h = new Vector3(v.x, 0f, v.z);
            // Replaces a too-small component along _edgeDir with Push and keeps the sideways part;
            // e.g. h = (1, 0, 0) with _edgeDir = (0, 0, 1) becomes (1, 0, 2.5).
            if (Vector3.Dot(h, _edgeDir) < Push)
                h = h - _edgeDir * Vector3.Dot(h, _edgeDir) + _edgeDir * Push;
            body.linearVelocity = new Vector3(h.x, v.y, h.z);
            if (!c.InLiquid())
            {
                // Ballistic: the arc alone puts the feet over the edge, landing on
                // the dry ground outside the pool.
                ModLog.Verbose("PoolJump: out of the liquid at y " + c.transform.position.y.ToString("0.0") +
                               ", speed up " + v.y.ToString("0.0") + " m/s, the arc does the rest");
                _liftEnd = -1f;
            }
            return 1;
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        static class Patch_SetControls
        {
            static void Prefix(Player __instance, bool jump)
            {
                if (!jump) return;
                try { Pressed(__instance); }
                catch (NullReferenceException e)
                {
                    ModLog.VerboseWarn("PoolJump: pool lookup failed (" + e.Message + "), jump not counted");
                }
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        static class Patch_UpdateMotion
        {
            static void Postfix(Character __instance)
            {
                if (_liftEnd < 0f) return;
                try { Lift(__instance); }
                catch (MissingFieldException e)
                {
                    ModLog.Warn("PoolJump: Character.m_body missing in this game version (" + e.Message + "), no lift");
                    // Disarming stops the same exception from recurring on every later update.
                    _liftEnd = -1f;
                }
            }
        }
    }
}
