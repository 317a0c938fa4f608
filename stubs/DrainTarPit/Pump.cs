// Replacement for DrainTarPit's hand pump, as the host drives it: Pour(liquid, strokes) pumps one
// stroke every 0.5 s of game time from the local player's hand (eye height) towards the crosshair.
// Each stroke asks the pool mod for the water's colour, plays the splash clip where the stream
// comes down, and hands the stroke to PoolHooks.Deposit. Given a pump piece, the water goes through
// it (its intake hoses draw where their strainer sits) and the colour is asked for that pump.
using System.Collections;
using DrainTarPit.Building;
using UnityEngine;

namespace DrainTarPit.Drain
{
    public static class Pump
    {
        public const float StrokeInterval = 0.5f;

        // What the last strokes did, for the host and tests.
        public static int Strokes;
        public static int Splashes;
        public static WaterColour LastColour;

        private static Coroutine _running;

        internal static void Reset()
        {
            Strokes = 0;
            Splashes = 0;
            LastColour = null;
            _running = null;
        }

        // Starts pumping and says so, or says why it cannot. A new pour replaces one still running.
        // pump: the pump piece the water goes through, null for the hand pump.
        public static string Pour(PumpLiquid liquid, int strokes, DtpPiece pump = null)
        {
            var plugin = DrainTarPitPlugin.Instance;
            if (plugin == null) return "pump: DrainTarPit is not loaded";
            if (!ModSettings.On) return "pump: DrainTarPit is switched off ([General] Enable)";
            if (liquid != PumpLiquid.Tar && liquid != PumpLiquid.Water) return "pump: unknown liquid " + liquid;
            if (liquid == PumpLiquid.Water && (ModSettings.AllowWater == null || !ModSettings.AllowWater.Value))
                return "pump: water pumping is not allowed ([Water] AllowWater is off)";
            if (Player.m_localPlayer == null || Camera.main == null) return "pump: no player in a world";
            strokes = Mathf.Clamp(strokes, 1, 1000);
            if (_running != null) plugin.StopCoroutine(_running);
            _running = plugin.StartCoroutine(Run(liquid, strokes, pump));
            return "pump: " + strokes + " stroke(s) of " + liquid.ToString().ToLowerInvariant() + ", one every "
                + StrokeInterval.ToString("0.0") + " s, " + ModSettings.VolumePerStroke.Value.ToString("0.00") + " m3 each";
        }

        private static IEnumerator Run(PumpLiquid liquid, int strokes, DtpPiece pump)
        {
            for (int i = 0; i < strokes; i++)
            {
                if (i > 0) yield return new WaitForSeconds(StrokeInterval);
                if (!Stroke(liquid, pump)) break;
            }
            _running = null;
        }

        // One stroke; false when pumping has to stop (no player any more, switched off).
        private static bool Stroke(PumpLiquid liquid, DtpPiece pump)
        {
            Camera cam = Camera.main;
            if (Player.m_localPlayer == null || cam == null || !ModSettings.On) return false;
            if (liquid == PumpLiquid.Water && !ModSettings.AllowWater.Value) return false;
            Vector3 dir = cam.transform.forward;
            // The hand holds the nozzle a little in front of the eyes.
            Vector3 nozzle = cam.transform.position + dir * 0.4f;
            Vector3 landing = Arc(nozzle, dir);
            if (liquid == PumpLiquid.Water)
            {
                var colourFor = PoolHooks.WaterColourFor;
                if (colourFor != null)
                {
                    // The source end is left to the pool mod: it follows the pump's intake chain.
                    try { LastColour = colourFor(pump, null, landing); }
                    catch (System.Exception e) { DtpLog.Every("colour", 10f, "pump: water colour failed: " + e.Message); }
                }
                Splash(landing);
            }
            Strokes++;
            var deposit = PoolHooks.Deposit;
            if (deposit != null)
            {
                try { deposit(nozzle, dir, ModSettings.VolumePerStroke.Value, liquid); }
                catch (System.Exception e) { DtpLog.Every("deposit", 10f, "pump: deposit failed: " + e.Message); }
            }
            DtpLog.Verbose("pump: stroke " + Strokes + " of " + liquid + " from " + nozzle.ToString("0.00") + " lands near " + landing.ToString("0.00")
                + (LastColour != null && liquid == PumpLiquid.Water ? " (" + LastColour + ")" : ""));
            return true;
        }

        // Where the stream comes down: a ballistic path at NozzlePressure, cast against the world
        // in 0.02 s steps (the player's own colliders are passed through), else the ground.
        internal static Vector3 Arc(Vector3 from, Vector3 dir)
        {
            Vector3 v = dir.normalized * Mathf.Max(0.5f, ModSettings.NozzlePressure.Value);
            Vector3 p = from;
            Vector3 g = Physics.gravity;
            for (int step = 0; step < 250; step++)
            {
                Vector3 next = p + v * 0.02f + g * 0.0002f;
                Vector3 d = next - p;
                float len = d.magnitude;
                if (len > 0.0001f)
                {
                    RaycastHit[] hits = Physics.RaycastAll(p, d / len, len, ~0, QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue;
                    Vector3 at = next;
                    foreach (RaycastHit h in hits)
                    {
                        if (h.collider == null || h.distance >= best) continue;
                        if (h.collider.GetComponentInParent<Character>() != null) continue;
                        best = h.distance;
                        at = h.point;
                    }
                    if (best < float.MaxValue) return at;
                }
                v += g * 0.02f;
                p = next;
            }
            if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
            return p;
        }

        // The pool mod's splash clip, where the water comes down.
        private static void Splash(Vector3 at)
        {
            if (ModSettings.WaterSplashSound == null || !ModSettings.WaterSplashSound.Value || ModSettings.WaterSplashVolume.Value <= 0f) return;
            AudioClip clip;
            if (!PoolHooks.Clips.TryGetValue("water_splash", out clip) || clip == null) return;
            var go = new GameObject("DTP_WaterSplash");
            go.transform.position = at;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = ModSettings.WaterSplashVolume.Value;
            src.Play();
            UnityEngine.Object.Destroy(go, Mathf.Max(0.1f, clip.length) + 0.1f);
            Splashes++;
        }
    }
}
