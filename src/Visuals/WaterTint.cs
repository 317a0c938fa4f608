/*
 * Chooses the colour of the liquid shown in a pump's hoses. ColourFor picks where to look: with a
 * known source it asks StyleFor, otherwise ForPump walks the pump's intake chain to the strainer
 * tip and then asks StyleFor. StyleFor prefers the pump water pool at the source, then the
 * destination, then the style in use. Current turns that style's material into body and glow
 * colours through Derive, and falls back to the fixed blue. Note logs each new result once,
 * keeping the last one in shared static state.
 */
using System;
using DrainTarPit.Drain;
using UnityEngine;
using KydlCore.Common;
using WaterAndTarPools.Core;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Visuals
{
	// The colour of the liquid a pump's hoses carry, taken from the water
	// style of the pool the pump draws from or pours into.
	internal static class WaterTint
	{
		// The fixed blue used when a style has no usable material.
		internal static readonly Color GameBody = new Color(0.30f, 0.55f, 0.72f, 1f);

		// The colours of the water style currently in use.
		internal static DrainTarPit.WaterStyleOption Current(out Color body, out Color glow)
		{
			return Current(PoolWater.StyleInUse, out body, out glow);
		}

		// The colours of the wanted style's material, or the fixed blue
		// when it has none; returns the style the colours belong to.
		internal static DrainTarPit.WaterStyleOption Current(DrainTarPit.WaterStyleOption wanted,
			out Color body, out Color glow)
		{
			if (RuleLog.IsOn()) ModLog.Every("WaterTint.Current", 2.0, $"WaterTint.Current(wanted={wanted})");
			DrainTarPit.WaterStyleOption o;
			// Both outputs are set before the material lookup, so the fallback path hands back the
			// fixed blue with a black glow.
			body = GameBody;
			glow = Color.black;
			Material m = PoolWater.StyleLook(wanted);
			if (m == null)
			{
				Note("Game", GameBody, Color.black, "fixed blue (" +
					wanted + " style" + (wanted == DrainTarPit.WaterStyleOption.Simple ? "" :
					", its material is not usable") + ")");
				// The result is Simple whatever style was wanted, so callers that key on it see
				// the fallback rather than the requested style.
				o = DrainTarPit.WaterStyleOption.Simple;
				if (RuleLog.IsOn()) ModLog.Every("WaterTint.Current:33", 2.0, $"WaterTint.Current: returns {o} (line 33)");
				return o;
			}
			Derive(m, out body, out glow);
			DrainTarPit.WaterStyleOption o2 = wanted;
			if (RuleLog.IsOn()) ModLog.Every("WaterTint.Current:36", 2.0, $"WaterTint.Current: returns {o2} (line 36)");
			return o2;
		}

		// Which pool's style a pump pushes around its hoses, worked out
		// from both ends of the pump. The source end is the strainer end of
		// its intake chain; the destination end is only asked when there is
		// no pump pool at the source. An end with no pump water pool does
		// not vote.
		internal static DrainTarPit.WaterStyleOption StyleFor(Vector3? source, Vector3? dest)
		{
			// The destination is sampled only when the source found nothing, so a pool at the
			// source always wins. For example, a strainer in one pool and a nozzle over another
			// gives the strainer pool's style.
			LiquidVolume fromSource = source.HasValue ? WaterPoolAt(source.Value) : null;
			LiquidVolume fromDest = fromSource == null && dest.HasValue ? WaterPoolAt(dest.Value) : null;
			LiquidVolume pool = fromSource ?? fromDest;
			// With no pool at either end, including when both ends are null, the style in use is
			// returned.
			DrainTarPit.WaterStyleOption style = pool != null
				? PoolStyles.For(pool) : PoolWater.StyleInUse;
			ModLog.Verbose("WaterTint: pump water style " + style + " (" +
				(fromSource != null
					? "from the pool the strainer is in, " + fromSource.name
					: fromDest != null
						? "from the pool under the nozzle, " + fromDest.name
						: "no pump water pool at either end: default") + ")");
			return style;
		}

		// What a pump's hoses are coloured for one route. Without a known
		// source end the pump's own intake chain is walked to find it.
		internal static DrainTarPit.WaterColour ColourFor(DrainTarPit.Building.DtpPiece pump,
			Vector3? source, Vector3? dest)
		{
			if (RuleLog.IsOn()) ModLog.Verbose($"WaterTint.ColourFor(pump={pump}, source={source}, dest={dest})");
			UnityEngine.Color body;
			UnityEngine.Color glow;
			// The intake chain is walked only when the source is unknown and both the pump and the
			// destination exist. An unknown source with no destination goes to StyleFor, which
			// then falls back to the style in use.
			DrainTarPit.WaterStyleOption style = Current(!source.HasValue && pump != null && dest.HasValue
					? ForPump(pump, dest.Value)
					: StyleFor(source, dest),
				out body,
				out glow);
			DrainTarPit.WaterColour o = new DrainTarPit.WaterColour { Key = style.ToString(), Body = body, Glow = glow };
			if (RuleLog.IsOn()) ModLog.Verbose($"WaterTint.ColourFor: returns {o} (line 60)");
			return o;
		}

		// The style for one pump, from the strainer end of its own intake
		// chain and the nozzle. When the chain cannot be followed, only the
		// nozzle end is used.
		internal static DrainTarPit.WaterStyleOption ForPump(
			DrainTarPit.Building.DtpPiece pump, Vector3 nozzle)
		{
			Vector3? source = null;
			try
			{
				HoseWalk walk = pump != null ? HoseNetwork.Walk(pump, "intake",
						DrainTarPit.Building.DtpKind.Pump) : null;
				// A null walk, a walk that is not Ok, or one without a terminal leaves source
				// null, so StyleFor uses only the nozzle.
				if (walk != null && walk.Ok && walk.Terminal != null)
				{
					source = walk.Terminal.StrainerTip;
				}
				else
				{
					ModLog.Verbose("WaterTint: pump intake chain " + (walk == null ? "unknown (no pump)" :
						"not complete (" + walk.Reason + ")") + ", only the nozzle end is used");
				}
			}
			catch (MissingReferenceException e)
			{
				// A hose removed during the walk is treated the same as an incomplete chain.
				if (RuleLog.IsOn()) ModLog.Warn("WaterTint: a hose was removed while its chain was followed (" + e.Message + "), only the nozzle end is used");
			}
			return StyleFor(source, nozzle);
		}

		private static LiquidVolume WaterPoolAt(Vector3 p)
		{
			if (RuleLog.IsOn()) ModLog.Verbose($"WaterTint.WaterPoolAt(p={p})");
			LiquidVolume volume;
			// An end counts only if sampling finds water there and that water is a pump pool. Any
			// other liquid or pool gives null, so that end does not vote.
			LiquidVolume o = DrainTarPit.Drain.TarPits.TrySample(p, out volume, out _, out _, LiquidType.Water) && DrainTarPit.Drain.TarPits.IsPumpPool(volume) ? volume : null;
			if (RuleLog.IsOn()) ModLog.Verbose($"WaterTint.WaterPoolAt: returns {o} (line 82)");
			return o;
		}

		// The body is what a 1 m sheet of the style's absorption lets
		// through, mixed with its scatter colour and scaled so its brightest
		// channel is 0.6, always opaque. The glow is the style's emission,
		// doubled.
		private static void Derive(Material style, out Color body, out Color glow)
		{
			if (RuleLog.IsOn()) ModLog.Every("WaterTint.Derive", 2.0, $"WaterTint.Derive(style={style})");
			// When the material lacks these properties, the fixed absorption and scatter colours
			// given here are used instead.
			Color absorption = style.HasProperty("_Absorption")
				? style.GetColor("_Absorption") : new Color(0.30f, 0.10f, 0.05f);
			Color scatter = style.HasProperty("_ScatterColor")
				? style.GetColor("_ScatterColor") : new Color(0.05f, 0.30f, 0.33f);
			Color through = new Color(
				Mathf.Exp(-absorption.r * 4f),
				Mathf.Exp(-absorption.g * 4f),
				Mathf.Exp(-absorption.b * 4f));
			Color mix = through * 0.6f + scatter * 0.6f;
			// The floor prevents a division by zero, so an all-black mix stays black.
			float brightest = Mathf.Max(mix.maxColorComponent, 0.001f);
			// With both fallback colours, the through-colour is about (0.30, 0.67, 0.82). The
			// 0.6-weighted sum is about (0.21, 0.58, 0.69), and scaling by 0.6/0.69 gives roughly
			// (0.18, 0.51, 0.60).
			body = mix * (0.6f / brightest);
			body.a = 1f;
			glow = style.HasProperty("_Emission")
				? style.GetColor("_Emission") * 2f : Color.black;
			// Alpha is reset after the doubling, which also doubled the emission's alpha.
			glow.a = 1f;
			Note(style.name, body, glow, "absorption " + absorption + ", scatter " + scatter + ", through 1 m " + through);
		}

		private static string _lastKey = "";
		private static void Note(string from, Color body, Color glow, string how)
		{
			// The key joins the source name and both colours, so only back-to-back identical
			// results are skipped. Two styles that alternate are logged every time.
			string key = string.Concat(from, body.ToString(), glow.ToString());
			if (key == _lastKey)
			{
				if (RuleLog.IsOn()) ModLog.Every("WaterTint.Note:104", 2.0, $"WaterTint.Note: returns (line 104) - inputs (from={from}, body={body}, glow={glow}, how={how})");
				return;
			}
			_lastKey = key;
			ModLog.Verbose("WaterTint: water effects colour from '" + from + "': body " + body + ", glow " + glow + " (" + how + ")");
		}
	}
}
