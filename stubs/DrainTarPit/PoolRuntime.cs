// Replacement for DrainTarPit's TarPitHooks, TarPitFlow and TarPitTracking: which volumes carry
// the pool mod's RPCs, the short flow speed-up a pit gets after a deposit, and what (the local
// player, strainer tips) sits in which pool, so a pool that goes away can let go of it.
using System.Collections.Generic;
using System.Reflection;
using DrainTarPit.Building;
using HarmonyLib;
using UnityEngine;

namespace DrainTarPit.Drain
{
    public static class TarPitHooks
    {
        // Volumes whose VolumeRegister has been raised (each only once: a view takes an RPC name once).
        private static readonly HashSet<LiquidVolume> Registered = new HashSet<LiquidVolume>();

        internal static void Reset()
        {
            Registered.Clear();
        }

        internal static void Forget(LiquidVolume v)
        {
            Registered.Remove(v);
        }

        // True once the pool mod has had VolumeRegister for this volume. A volume that is not yet
        // registered is registered now if its view is valid and a pool mod listens.
        public static bool TryRegister(LiquidVolume v)
        {
            if (v == null) return false;
            if (Registered.Contains(v)) return true;
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid() || !PoolHooks.HasRegisterHandlers) return false;
            Registered.Add(v);
            PoolHooks.RaiseRegister(v, nv);
            DtpLog.Verbose("TarPitHooks: '" + v.name + "' registered with the pool mod");
            return true;
        }
    }

    public static class TarPitFlow
    {
        private static readonly FieldInfo FViscosity = AccessTools.Field(typeof(LiquidVolume), "m_viscocity");
        // The viscosity a pit flows with when not boosted, and when a boost ends.
        private static readonly Dictionary<LiquidVolume, float> Base = new Dictionary<LiquidVolume, float>();
        private static readonly Dictionary<LiquidVolume, float> BoostUntil = new Dictionary<LiquidVolume, float>();

        internal static void Reset()
        {
            Base.Clear();
            BoostUntil.Clear();
        }

        internal static void Forget(LiquidVolume v)
        {
            Base.Remove(v);
            BoostUntil.Remove(v);
        }

        internal static bool Boosted(LiquidVolume v)
        {
            return BoostUntil.ContainsKey(v);
        }

        // After a deposit the pit flows PitFlowBoost times faster for PitFlowBoostSeconds, so the
        // new liquid settles quickly; a new deposit restarts the time.
        public static void BoostFlow(LiquidVolume v)
        {
            if (v == null || FViscosity == null) return;
            float boost = ModSettings.PitFlowBoost != null ? ModSettings.PitFlowBoost.Value : 1f;
            float secs = ModSettings.PitFlowBoostSeconds != null ? ModSettings.PitFlowBoostSeconds.Value : 0f;
            float b;
            if (!Base.TryGetValue(v, out b)) Base[v] = b = (float)FViscosity.GetValue(v);
            if (boost <= 1f || secs <= 0f)
            {
                End(v);
                return;
            }
            FViscosity.SetValue(v, b * boost);
            BoostUntil[v] = Time.time + secs;
        }

        // The pit's own viscosity (absolute); a running boost stays on top of it.
        public static void SetBaseViscosity(LiquidVolume v, float mult)
        {
            if (v == null || FViscosity == null) return;
            Base[v] = mult;
            float boost = ModSettings.PitFlowBoost != null ? ModSettings.PitFlowBoost.Value : 1f;
            FViscosity.SetValue(v, Boosted(v) ? mult * boost : mult);
        }

        // Each frame of the volume: a boost whose time is up ends.
        internal static void Tick(LiquidVolume v)
        {
            float until;
            if (BoostUntil.TryGetValue(v, out until) && Time.time >= until) End(v);
        }

        private static void End(LiquidVolume v)
        {
            BoostUntil.Remove(v);
            float b;
            if (Base.TryGetValue(v, out b)) FViscosity.SetValue(v, b);
        }
    }

    public static class TarPitTracking
    {
        // What is in which pool: the local player and the tips of strainers.
        private static readonly Dictionary<Component, LiquidVolume> In = new Dictionary<Component, LiquidVolume>();
        private static float _next;

        internal static void Reset()
        {
            In.Clear();
            _next = 0f;
        }

        // Four times a second: where the player and every strainer tip are.
        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            Player p = Player.m_localPlayer;
            if (p != null) Track(p, p.transform.position);
            foreach (DtpPiece piece in DtpPiece.Live)
                if (piece != null && piece.Kind == DtpKind.Strainer) Track(piece, piece.TipPosition);
            // Things gone from the world are let go.
            var gone = new List<Component>();
            foreach (var kv in In)
                if (kv.Key == null || kv.Value == null) gone.Add(kv.Key);
            foreach (var c in gone) In.Remove(c);
        }

        private static void Track(Component who, Vector3 at)
        {
            LiquidVolume v;
            float depth, top;
            if (TarPits.TrySample(at, out v, out depth, out top, LiquidType.All)) In[who] = v;
            else In.Remove(who);
        }

        // One line on the local player and the liquid at their feet.
        public static string PlayerLiquidLine()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "player: none (no world loaded)";
            Vector3 at = p.transform.position;
            LiquidVolume v;
            float depth, top;
            string where = "player at " + at.ToString("0.00") + ": ";
            string inLiquid = " (InLiquid=" + p.InLiquid() + ")";
            if (!TarPits.TrySample(at, out v, out depth, out top, LiquidType.All))
                return where + "in no pool" + inLiquid;
            return where + "in " + TarPits.LiquidOf(v).ToString().ToLowerInvariant()
                + (TarPits.IsPumpPool(v) ? " pump pool '" : " pool '") + v.name + "', "
                + depth.ToString("0.00") + " m deep, surface y " + top.ToString("0.00")
                + ", feet " + (top - at.y).ToString("0.00") + " m under it" + inLiquid;
        }

        // Lets go of everything tracked in the pool (strainers first, then characters), one line each.
        public static IEnumerable<string> ReleaseAll(LiquidVolume v)
        {
            var lines = new List<string>();
            var held = new List<Component>();
            foreach (var kv in In)
                if (kv.Value == v) held.Add(kv.Key);
            held.Sort((a, b) => (a is DtpPiece ? 0 : 1).CompareTo(b is DtpPiece ? 0 : 1));
            foreach (Component c in held)
            {
                In.Remove(c);
                if (c == null) continue;
                lines.Add(c is DtpPiece
                    ? "strainer '" + c.name + "' released (it draws from no pool now)"
                    : "'" + c.name + "' released (no longer in the pool)");
            }
            return lines;
        }
    }
}
