using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // Repeated jumps at a pump pool's edge = a boost out of the pool. The configured number of
    // jump presses within 3 s, while the player stands in the pool under the liquid surface
    // with land close by, adds upward velocity kept up until they reach the target height or
    // the 1.5 s cap, plus a horizontal push towards the dry side, so the arc lands them ON the
    // edge, not back in the pool.
    internal static class PoolJump
    {
        private const float PressWindow = 3f;
        private const float EdgeReach = 2f;   // at least one of 8 dirs: dry land within 2 m
        private const float MinDepth = 0.3f;   // the volume under the body must be deep enough
        private const float Push = 2.5f;  // m/s horizontal kept towards the edge until the lift ends
        private const float MaxLift = 1.5f;   // s
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        private static readonly List<float> Presses = new List<float>();
        private static float _liftEnd = -1f;
        private static float _targetY;
        private static Vector3 _edgeDir;

        // SetControls prefix entry: count the jump, boost on the configured press, with reasons.
        internal static int Pressed(Player p)
        {
            // Only the local player's presses count, because the lift then sets that player's own
            // body velocity. A null setting (config not bound) turns the feature off.
            if (ModSettings.PoolJumpBoost == null || !ModSettings.PoolJumpBoost.Value || !ModSettings.PoolsOn
                || p == null || p != Player.m_localPlayer || p.IsDead())
                return 0;
            // The liquid surface must be at least 0.2 m above this point, and the volume under it
            // at least MinDepth deep, before a press counts.
            Vector3 at = p.transform.position;
            LiquidVolume v;
            float depth, top;
            // Only a pump pool deep enough, with the surface above the body.
            if (!DrainTarPit.Drain.TarPits.TrySample(at, out v, out depth, out top, LiquidType.All)
                || !DrainTarPit.Drain.TarPits.IsPumpPool(v) || depth < MinDepth || top < at.y + 0.2f)
            {
                // Any press outside a pump pool clears the series, so the presses must all land
                // while in the pool.
                if (Presses.Count > 0) ModLog.Verbose("PoolJump: jump outside a pump pool, count reset");
                Presses.Clear();
                return 0;
            }
            // Cell-grid dryness: a land cell within EdgeReach.
            Vector3 dir;
            int dryDirs = DryAround(v, at, out dir);
            if (dryDirs == 0)
            {
                if (Presses.Count > 0)
                    ModLog.Verbose($"PoolJump: jump in the middle of {v.name} (no edge within {EdgeReach} m), count reset");
                Presses.Clear();
                return 0;
            }
            float now = Time.time;
            Presses.Add(now);
            // The new press is added before pruning, so it always counts. With presses at 10.0,
            // 11.5 and 13.2 s, the 10.0 one is 3.2 s old at 13.2 and is dropped, leaving 2.
            Presses.RemoveAll(t => now - t > PressWindow);
            int need = ModSettings.PoolJumpPresses.Value;
            ModLog.Verbose($"PoolJump: jump {Presses.Count} of {need} at the edge of {v.name} ({DrainTarPit.Drain.TarPits.LiquidOf(v)}, {depth:0.0} m deep, {dryDirs} dry direction(s))");
            // With PoolJumpPresses at 1 or less, every counted press lifts.
            if (Presses.Count < need) return 0;
            // The series starts over after a boost, so the next boost needs a full new series.
            Presses.Clear();
            // The target is measured from the position at the triggering press.
            _targetY = at.y + ModSettings.PoolJumpHeight.Value;
            _edgeDir = dir;
            _liftEnd = now + MaxLift;
            ModLog.Info($"PoolJump: lift out of {v.name} from y {at.y:0.0} to {_targetY:0.0}, towards {dir:0.0}");
            return 1;
        }

        // Dryness at the pool edge: we walk the 8 compass dirs from 0.5 to 2 m off the body and
        // declare one dry when the cell grid shows land (no cell = outside the grid = land)
        // within EdgeReach. Returns how many of the 8 were dry; dir is their unit-sum, the
        // direction toward the terrain to push into.
        private static int DryAround(LiquidVolume v, Vector3 pos, out Vector3 dir)
        {
            dir = Vector3.zero;
            int dry = 0;
            for (int i = 0; i < 8; i++)
            {
                // Eight directions 45 degrees apart, starting at +x.
                float a = i * Mathf.PI * 0.25f;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Samples at 0.5, 1.0, 1.5 and 2.0 m. The 0.001 keeps 2.0 in range despite float
                // accumulation.
                for (float r = 0.5f; r <= EdgeReach + 0.001f; r += 0.5f)
                {
                    LiquidVolume v2;
                    float dep, top;
                    // No liquid cell here (outside the grid included): land, unless it is us.
                    if (!DrainTarPit.Drain.TarPits.TrySample(pos + d * r, out v2, out dep, out top, LiquidType.All) || v2 != v || dep <= 0.15f)
                    {
                        // Opposite dry directions cancel. Dry only to the east and west gives dry
                        // = 2 but a zero dir: the lift still fires, with no horizontal push.
                        dir += d;
                        dry++;
                        break;
                    }
                }
            }
            if (dry > 0)
            {
                dir.y = 0;
                // A near-zero sum becomes zero rather than normalising noise.
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.zero;
            }
            return dry;
        }

        // After Character.UpdateMotion: while the lift lasts, raise the vertical speed to what
        // reaches the target height, with the vanilla velocity as floor.
        internal static int Lift(Character c)
        {
            // A negative _liftEnd means no lift is active.
            if (_liftEnd < 0f || c == null || c != Player.m_localPlayer) return 0;
            Rigidbody rb = Body.Invoke(c);
            float now = Time.time;
            float missing = _targetY - c.transform.position.y;
            // The lift ends on timeout, a missing body, or once within 0.05 m of the target. The
            // end clears _liftEnd, so later frames return at once.
            if (rb == null || now > _liftEnd || missing < 0.05f)
            {
                ModLog.Verbose($"PoolJump: lift ended ({(rb == null ? "no body" : now > _liftEnd ? "time" : "height reached")}) at y {c.transform.position.y:0.0}");
                _liftEnd = -1f;
                return 0;
            }
            Vector3 v = rb.linearVelocity;
            // v^2_needed - v^2 = 2 g h, with the vanilla swim velocity as floor.
            float needed = Mathf.Sqrt(2f * Mathf.Abs(Physics.gravity.y) * missing);
            // This only raises the vertical speed and never slows a faster vanilla ascent.
            if (v.y < needed) v.y = needed;
            // Keep a horizontal push towards the edge until the boost ends.
            Vector3 h = new Vector3(v.x, 0f, v.z);
            // A zero _edgeDir makes both dot products 0, so the horizontal velocity stays as it
            // is.
            if (Vector3.Dot(h, _edgeDir) < Push)
            {
                // Strip the component along the edge direction, then set it to Push.
                h -= _edgeDir * Vector3.Dot(h, _edgeDir);
                h += _edgeDir * Push;
            }
            rb.linearVelocity = new Vector3(h.x, v.y, h.z);
            // Once out of the liquid the lift stops. The velocity set this frame carries the arc.
            if (!c.InLiquid())
            {
                ModLog.Verbose($"PoolJump: out of the liquid at y {c.transform.position.y:0.0}, speed up {v.y:0.0} m/s, the arc does the rest");
                _liftEnd = -1f;
            }
            return 1;
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Patch_SetControls
        {
            private static void Prefix(Player __instance, bool jump)
            {
                // Only calls with the jump input reach the press counter.
                if (!jump) return;
                try { PoolJump.Pressed(__instance); }
                catch (System.NullReferenceException ex)
                {
                    ModLog.VerboseWarn("PoolJump: pool lookup failed (" + ex.Message + "), jump not counted");
                }
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static class Patch_UpdateMotion
        {
            private static void Postfix(Character __instance)
            {
                // UpdateMotion runs for every character, so the cheap idle check comes before the
                // call.
                if (PoolJump._liftEnd < 0f) return;
                try { PoolJump.Lift(__instance); }
                catch (System.MissingFieldException ex)
                {
                    ModLog.Warn("PoolJump: Character.m_body missing in this game version (" + ex.Message + "), no lift");
                    // Clearing the lift stops the same exception from repeating every frame.
                    PoolJump._liftEnd = -1f;
                }
            }
        }
    }
}
