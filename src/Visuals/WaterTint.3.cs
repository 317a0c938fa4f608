using DrainTarPit;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Visuals
{
    /// <summary>
    /// The colours of the pool water's effects: a style's body and glow
    /// colours, derived from that style's material, and which style the water
    /// of a pump uses - the pool its strainer is in, else the pool under its
    /// nozzle, else the world's style in use.
    /// </summary>
    internal static class WaterTint
    {
        /// <summary>The game's fixed blue, used when a style has no usable material.</summary>
        internal static readonly Color GameBody = new Color(0.3f, 0.55f, 0.72f, 1f);

        /// <summary>
        /// The last reported colours, so a report goes out only when they change.
        /// </summary>
        private static string _lastKey = "";

        /// <summary>
        /// The colours of the style in use.
        /// </summary>
        internal static WaterStyleOption Current(out Color body, out Color glow)
        {
            // Reads the style in use at the time of each call; nothing is cached here.
            return Current(PoolWater.StyleInUse, out body, out glow);
        }

        /// <summary>
        /// The colours of {wanted}: derived from its material when it has a
        /// usable one, otherwise the game's fixed blue (and the Game style).
        /// </summary>
        internal static WaterStyleOption Current(WaterStyleOption wanted, out Color body, out Color glow)
        {
            // Set before the lookup so both outs hold the fallback on the early return.
            body = GameBody;
            glow = Color.black;
            Material style = PoolWater.StyleLook(wanted);
            if (style == null)
            {
                Note("Game", body, glow, "fixed blue (" + wanted + " style" + (wanted == WaterStyleOption.Game ? "" : ", its material is not usable") + ")");
                // Returns Game, not the wanted style, so the key matches the colours actually
                // given.
                return WaterStyleOption.Game;
            }
            Derive(style, out body, out glow);
            return wanted;
        }

        /// <summary>
        /// Which style the pump's water uses - the pool at {source} (the
        /// strainer), else the pool at {dest} (the nozzle), else the style in
        /// use.
        /// </summary>
        internal static WaterStyleOption StyleFor(Vector3? source, Vector3? dest)
        {
            LiquidVolume pool = source.HasValue ? WaterPoolAt(source.Value) : null;
            // The nozzle end is sampled only when the strainer end found no pump pool.
            LiquidVolume pool2 = pool == null && dest.HasValue ? WaterPoolAt(dest.Value) : null;
            LiquidVolume pool3 = pool ?? pool2;
            // A pool found at either end decides by its own style; with none, the style in use
            // applies.
            WaterStyleOption style = pool3 != null ? WaterAndTarPools.Signs.PoolStyles.For(pool3) : PoolWater.StyleInUse;
            ModLog.Verbose("WaterTint: pump water style " + style + " (" + (pool != null ? "from the pool the strainer is in, " + pool.name : pool2 != null ? "from the pool under the nozzle, " + pool2.name : "no pump water pool at either end: default") + ")");
            return style;
        }

        /// <summary>
        /// The style key and colours of a pump's water. With no strainer
        /// position given, the pump's intake chain is followed to find it.
        /// </summary>
        internal static WaterColour ColourFor(DtpPiece pump, Vector3? source, Vector3? dest)
        {
            Color body;
            Color glow;
            // The intake chain is walked only with no strainer position, a pump and a nozzle;
            // otherwise both ends are taken as given.
            WaterStyleOption style = Current(!source.HasValue && pump != null && dest.HasValue ? ForPump(pump, dest.Value) : StyleFor(source, dest), out body, out glow);
            return new WaterColour { Key = style.ToString(), Body = body, Glow = glow };
        }

        /// <summary>
        /// The style of the pump's water: the strainer at the end of its intake
        /// chain when the chain is complete, the pool at {nozzle} otherwise.
        /// </summary>
        internal static WaterStyleOption ForPump(DtpPiece pump, Vector3 nozzle)
        {
            Vector3? vector = null;
            try
            {
                // A chain ending other than at a strainer leaves vector null, so only the nozzle
                // is checked.
                HoseWalk hoseWalk = pump != null ? HoseNetwork.Walk(pump, "intake", DtpKind.ElectricString) : null;
                if (hoseWalk != null && hoseWalk.Ok && hoseWalk.Terminal != null)
                    vector = hoseWalk.Terminal.StrainerTip; // the strainer at the end of the intake chain
                else
                    ModLog.Verbose("WaterTint: pump intake chain " + ((hoseWalk == null) ? "unknown (no pump)" : "not complete (" + hoseWalk.Reason + ")") + ", only the nozzle end is used");
            }
            catch (UnityEngine.MissingReferenceException e) // a hose removed mid-walk is "not readable", not a crash
            {
                ModLog.VerboseWarn("WaterTint: a hose was removed while its chain was followed (" + e.Message + "), only the nozzle end is used");
            }
            return StyleFor(vector, nozzle);
        }

        /// <summary>
        /// The pump pool the point is in, or null when it is in none.
        /// </summary>
        private static LiquidVolume WaterPoolAt(Vector3 p)
        {
            float num;
            float num2;
            LiquidVolume pool;
            bool flag = TarPits.TrySample(p, out pool, out num, out num2, LiquidType.Water);
            // Only pump pools count; water of any other pool falls through as if none were there.
            if (!flag || !TarPits.IsPumpPool(pool))
            {
                return null;
            }
            return pool;
        }

        /// <summary>
        /// The colours derived from a style's material: body = the light left
        /// after the material's `_Absorption` over the depth, plus its
        /// `_ScatterColor`, normalised so the brightest channel is 0.6;
        /// glow = the material's `_Emission` doubled, black when it has none.
        /// </summary>
        private static void Derive(Material style, out Color body, out Color glow)
        {
            bool hasA = style.HasProperty("_Absorption");
            // Fallback absorption when the material lacks the property; the scatter fallback below
            // works the same way.
            Color col = hasA ? style.GetColor("_Absorption") : new Color(0.30f, 0.10f, 0.05f);
            Color col2 = style.HasProperty("_ScatterColor") ? style.GetColor("_ScatterColor") : new Color(0.05f, 0.3f, 0.33f);
            // Light left after 4 units of absorption per channel, for example exp(-0.30*4) is
            // about 0.30 for red.
            Color col3 = new Color(Mathf.Exp(-col.r * 4f), Mathf.Exp(-col.g * 4f), Mathf.Exp(-col.b * 4f));
            Color col4 = col3 * 0.6f + col2 * 0.6f;
            // The floor of 0.001 keeps an all-black mix from a division by zero.
            float num = Mathf.Max(col4.maxColorComponent, 0.001f);
            // Scaled so the brightest channel is 0.6; a mix of (0.2, 0.4, 0.3) becomes (0.3, 0.6,
            // 0.45).
            body = col4 * (0.6f / num);
            body.a = 1f;
            glow = style.HasProperty("_Emission") ? (style.GetColor("_Emission") * 2f) : Color.black;
            // Alpha forced to 1 because doubling the emission also doubles its alpha.
            glow.a = 1f;
            Note(style.name, body, glow, "absorption " + col + ", scatter " + col2 + ", through 1 m " + col3);
        }

        /// <summary>
        /// Logs the colours in use, by source - only when they changed since
        /// the previous report.
        /// </summary>
        private static void Note(string from, Color body, Color glow, string how)
        {
            // The key joins source name and both colours, so the same colours from a different
            // material still log once.
            string text = from + body + glow;
            if (text == _lastKey)
            {
                return;
            }
            _lastKey = text;
            ModLog.Verbose(string.Concat("WaterTint: water effects colour from '", from, "': body ", body, ", glow ", glow, " (", how, ")"));
        }
    }
}
