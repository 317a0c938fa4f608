using DrainTarPit;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using UnityEngine;
using KydlCore.Common;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Visuals
{
    /// <summary>
    /// The liquid effects colours of a pump: derived from the material of the water
    /// style the pump draws from (the pool its strainer is in, else the pool under its
    /// nozzle, else the default style), with the game's fixed blue where the style is
    /// the game's water or its material is not usable.
    /// </summary>
    internal static class WaterTint
    {
        // The game's own body colour of the pump water.
        internal static readonly Color GameBody = new Color(0.30f, 0.55f, 0.72f, 1f);

        // The colours of the style in use.
        internal static WaterStyleOption Current(out Color body, out Color glow)
        {
            return Current(PoolWater.StyleInUse, out body, out glow);
        }

        // The colours of a style: derived from its own material, else the game's colours
        // (and the game's style is returned).
        internal static WaterStyleOption Current(WaterStyleOption wanted, out Color body, out Color glow)
        {
            // Both outs are set first, so every return path leaves game colours unless Derive
            // replaces them.
            body = GameBody; glow = Color.black;
            Material m = PoolWater.StyleLook(wanted);
            if (m == null)
            {
                Note("Game", body, glow, "fixed blue (" + wanted + " style"
                     + (wanted == WaterStyleOption.Game
                        ? "" : ", its material is not usable") + ")");
                // A style whose material is unusable reports Game, so the returned key matches the
                // colours actually used.
                return WaterStyleOption.Game;
            }
            Derive(m, out body, out glow);
            return wanted;
        }

        // The style the pump water is made of: the water pool at the source end, else
        // the one at the destination end, else the default.
        internal static WaterStyleOption StyleFor(Vector3? source, Vector3? dest)
        {
            LiquidVolume poolIn = source.HasValue ? WaterPoolAt(source.Value) : null;
            // The destination end is only sampled when no pool was found at the source end.
            LiquidVolume poolOut = poolIn == null && dest.HasValue ? WaterPoolAt(dest.Value) : null;
            LiquidVolume pump = poolIn ?? poolOut;
            WaterStyleOption s = pump != null ? PoolStyles.For(pump) : PoolWater.StyleInUse;
            ModLog.Verbose("WaterTint: pump water style " + s + " ("
                + (poolIn != null ? "from the pool the strainer is in, " + poolIn.name
                   : poolOut != null ? "from the pool under the nozzle, " + poolOut.name
                   : "no pump water pool at either end: default") + ")");
            return s;
        }

        // The colour set of a pump's effects. Without a source end, the pump's own
        // intake chain is followed to find it.
        internal static WaterColour ColourFor(DtpPiece pump, Vector3? source, Vector3? dest)
        {
            Color body, glow;
            // The intake chain is walked only when the source end is unknown and both a pump and a
            // nozzle position are given.
            WaterStyleOption s = Current(!source.HasValue && pump != null && dest.HasValue
                                 ? ForPump(pump, dest.Value) : StyleFor(source, dest),
                                 out body, out glow);
            return new WaterColour { Key = s.ToString(), Body = body, Glow = glow };
        }

        // The style for a pump: its intake chain's strainer end, else the nozzle end.
        internal static WaterStyleOption ForPump(DtpPiece pump, Vector3 nozzle)
        {
            Vector3? strainer = null;
            try
            {
                HoseWalk chain = pump != null ? HoseNetwork.Walk(pump, "intake", DtpKind.Pump) : null;
                if (chain != null && chain.Ok && chain.Terminal != null) strainer = chain.Terminal.StrainerTip;
                else ModLog.Verbose("WaterTint: pump intake chain "
                    + (chain == null ? "unknown (no pump)" : "not complete (" + chain.Reason + ")")
                    + ", only the nozzle end is used");
            }
            catch (UnityEngine.MissingReferenceException e)
            {
                // A hose destroyed during the walk leaves strainer null, so only the nozzle end is
                // tried.
                ModLog.VerboseWarn("WaterTint: a hose was removed while its chain was followed ("
                                   + e.Message + "), only the nozzle end is used");
            }
            return StyleFor(strainer, nozzle);
        }

        private static LiquidVolume WaterPoolAt(Vector3 p)
        {
            LiquidVolume v;
            float d, h;
            // Only water pools that TarPits counts as pump pools qualify.
            return TarPits.TrySample(p, out v, out d, out h, LiquidType.Water) && TarPits.IsPumpPool(v) ? v : null;
        }

        // Effects colours derived from a water style's own material: the body is the
        // transmission through 1 m of its _Absorption plus its _ScatterColor, scaled to a
        // brightest channel of 0.6; the glow is its _Emission doubled.
        private static void Derive(Material style, out Color body, out Color glow)
        {
            // These defaults are used when the material lacks the property; absorption alone would
            // give the body in the example below.
            Color absorption = style.HasProperty("_Absorption")
                ? style.GetColor("_Absorption") : new Color(0.30f, 0.10f, 0.05f);
            Color scatter = style.HasProperty("_ScatterColor")
                ? style.GetColor("_ScatterColor") : new Color(0.05f, 0.30f, 0.33f);
            // Absorption (0.30, 0.10, 0.05) gives exp(-1.2, -0.4, -0.2) = (0.301, 0.670, 0.819).
            Color transmit = new Color(Mathf.Exp(-absorption.r * 4), Mathf.Exp(-absorption.g * 4),
                                           Mathf.Exp(-absorption.b * 4));
            // With the default scatter, 0.6 × (0.351, 0.970, 1.149) = (0.211, 0.582, 0.689).
            Color through = transmit * 0.6f + scatter * 0.6f;
            float max = Mathf.Max(through.maxColorComponent, 0.001f);
            // Scaled so the brightest channel is 0.6: (0.211, 0.582, 0.689) × 0.871 = (0.184,
            // 0.507, 0.600). The 0.001 floor above keeps a black result from dividing by zero.
            body = through * (0.6f / max);
            body.a = 1f;
            glow = style.HasProperty("_Emission") ? style.GetColor("_Emission") * 2f : Color.black;
            glow.a = 1f;

            string key = style.name;
            Color b = body, g = glow;
            var comps = new[] {
                "absorption " + absorption, ", scatter " + scatter,
                ", through 1 m " + transmit,
            };
            Note(key, b, g, string.Concat(comps));
        }

        // Logs which colours the pump effects use, once per (source, body, glow).
        private static string _lastKey = "";
        private static void Note(string from, Color body, Color glow, string how)
        {
            // Only the last key is remembered, so two pumps alternating between colours log on
            // every switch.
            string key = from + body + glow;
            if (key == _lastKey) return;
            _lastKey = key;
            ModLog.Verbose("WaterTint: water effects colour from '" + from + "': body " + body
                + ", glow " + glow + " (" + how + ")");
        }
    }
}
