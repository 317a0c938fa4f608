/*
 * Resolves the water style for each pool. For finds the pool's named sign through SignFor and asks
 * MineFor for the player's saved style; failing that it uses Default, which is the world's global
 * key, else the mod setting. Personal styles live in Mine, loaded lazily per world file and
 * rewritten whole by SetMine, while Tick polls the world key once a second. A world-key change and
 * SetMine both call PoolWater.RequestRefresh so the waters pick up the new style.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using KydlCore.Common;
using WaterAndTarPools.Core;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools.Signs
{
	/// <summary>
	/// A water style for each pool. Lookup order:
	///   the player's own style for the pool's named sign, saved per world in
	///   a file under the config folder;
	///   the world's water style ('dtp_waterstyle' among the world's global
	///   keys; anything that is not a WaterStyleOption name counts as not set);
	///   the mod's water-style setting.
	/// </summary>
	internal static class PoolStyles
	{
		/// <summary>signid -> WaterStyleOption, this world's personal ones.</summary>
		private static readonly Dictionary<string, DrainTarPit.WaterStyleOption> Mine = new Dictionary<string, DrainTarPit.WaterStyleOption>();
		/// <summary>The file Mine was last loaded from.</summary>
		private static string _loadedFor;
		/// <summary>The world's water style as last seen, "" = not set; see Tick.</summary>
		private static string _lastWorldKey = "";

		/// <summary>The local pool -> its named sign, cached per PoolSign.Generation. Null notes a pool without one.</summary>
		private static readonly Dictionary<LiquidVolume, PoolSign> SignOf = new Dictionary<LiquidVolume, PoolSign>();
		/// <summary>
		/// Generation last seen by SignFor; a different value empties SignOf.
		/// </summary>
		private static int _signGen = -1;

		/// <summary>
		/// The world's water style, from the 'dtp_waterstyle' global key, or
		/// null when there is no world yet, the key is not set or it is not a
		/// known style.
		/// </summary>
		internal static DrainTarPit.WaterStyleOption? World()
		{
			if (RuleLog.IsOn()) ModLog.Every("PoolStyles.World", 2d, $"PoolStyles.World: world state ready={ZoneSystem.instance != null}");

			// All three must hold: a world present, the key set, and its value parsing
			// case-insensitively as a WaterStyleOption; otherwise null.
			if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("dtp_waterstyle", out string v) && Enum.TryParse<DrainTarPit.WaterStyleOption>(v, true, out var g))
			{
				DrainTarPit.WaterStyleOption _r = g;
				if (RuleLog.IsOn()) ModLog.Every("PoolStyles.World:36", 2d, $"PoolStyles.World: returns {_r} (line 36)");
				return _r;
			}
			if (RuleLog.IsOn()) ModLog.Every("PoolStyles.World:37", 2d, $"PoolStyles.World: returns null (line 37), world state ready={ZoneSystem.instance != null}");
			return null;
		}

		/// <summary>The style of a pool without its own: the world's, else this player's setting.</summary>
		internal static DrainTarPit.WaterStyleOption Default { get => World() ?? (ModSettings.WaterStyle == null ? default(DrainTarPit.WaterStyleOption) : ModSettings.WaterStyle.Value); }

		/// <summary>
		/// Checks the world's style once a second and refreshes the waters
		/// when it has changed.
		/// </summary>
		private static float _nextWorldCheck;

		internal static void Tick()
		{
			// Uses unscaled time, so the once-a-second check keeps its pace when the game's time
			// scale changes.
			if (UnityEngine.Time.unscaledTime < _nextWorldCheck) { if (RuleLog.IsOn()) ModLog.Every("PoolStyles.Tick:53", 2d, $"PoolStyles.Tick: returns (line 53) - when Time.unscaledTime < _nextWorldCheck: Time.unscaledTime={UnityEngine.Time.unscaledTime}, _nextWorldCheck={_nextWorldCheck}"); return; }
			_nextWorldCheck = UnityEngine.Time.unscaledTime + 1f;

			DrainTarPit.WaterStyleOption? w = World();
			// The style becomes a string so 'not set' ("") and each style compare as plain keys.
			// Both start as "", so a world without the key causes no refresh.
			string key = w != null ? w.ToString() : "";
			if (key == _lastWorldKey) { if (RuleLog.IsOn()) ModLog.Every("PoolStyles.Tick:57", 2d, $"PoolStyles.Tick: returns (line 57) - when key == _lastWorldKey: key={key}, _lastWorldKey={_lastWorldKey}"); return; }

			ModLog.Verbose("PoolStyles: world water style " + (key.Length == 0 ? "not set (each PC's config)" : key) + " (was " + (_lastWorldKey.Length == 0 ? "not set" : _lastWorldKey) + ")");
			_lastWorldKey = key;

			PoolWater.RequestRefresh();
		}

		/// <summary>The personal styles file of the current world.</summary>
		private static string FileFor()
		{
			if (RuleLog.IsOn()) ModLog.Every("PoolStyles.FileFor", 2d, $"PoolStyles.FileFor: world present={ZNet.World != null}");
			var world = ZNet.World;
			// Name plus uid keeps same-named worlds apart; with no world every session shares
			// 'unknown'. Example: world 'A:B' with uid 7 becomes 'A_B_7.txt' where ':' is invalid
			// in file names.
			string name = world != null ? world.m_name + "_" + world.m_uid.ToString() : "unknown";
			foreach (char c in Path.GetInvalidFileNameChars())
				name = name.Replace(c, '_');

			string file = Path.Combine(Path.Combine(Paths.ConfigPath, "WaterAndTarPools.PoolStyles"), name + ".txt");
			if (RuleLog.IsOn()) ModLog.Every("PoolStyles.FileFor:70", 2d, "PoolStyles.FileFor: returns " + file + " (line 70)");
			return file;
		}

		/// <summary>Reads the current world's personal styles, once per file.</summary>
		private static void Load()
		{
			string file = FileFor();
			// Keyed by path, so joining another world reloads and repeated calls do nothing.
			// _loadedFor is set before reading and cleared again if the read fails, so a failed
			// read is retried on the next call.
			if (_loadedFor == file) { if (RuleLog.IsOn()) ModLog.Every("PoolStyles.Load:76", 2d, "PoolStyles.Load: returns (line 76) - when _loadedFor == file: _loadedFor=" + _loadedFor + ", file=" + file); return; }

			_loadedFor = file;
			Mine.Clear();
			try
			{
				if (File.Exists(file))
				{
					foreach (string line in File.ReadAllLines(file))
					{
						int eq = line.IndexOf('=');
						// Each line is 'id=Style', both sides trimmed. Lines with no '=', a
						// leading '=', or an unknown style are skipped, and a repeated id keeps
						// its last line.
						if (eq > 0 && Enum.TryParse<DrainTarPit.WaterStyleOption>(line.Substring(eq + 1).Trim(), true, out var style))
							Mine[line.Substring(0, eq).Trim()] = style;
					}
				}
				ModLog.Verbose("PoolStyles: " + Mine.Count + " personal pool style(s) loaded from " + file);
			}
			catch (IOException e) { _loadedFor = null; ModLog.Warn("PoolStyles: could not read " + file + ": " + e.Message); }
			catch (UnauthorizedAccessException e) { _loadedFor = null; ModLog.Warn("PoolStyles: no permission to read " + file + ": " + e.Message); }
		}

		/// <summary>This player's own style for a sign's pool, or null when none is set.</summary>
		internal static DrainTarPit.WaterStyleOption? MineFor(string signId) {
			if (RuleLog.IsOn()) ModLog.Every("PoolStyles.MineFor", 2d, $"PoolStyles.MineFor(signId={signId})");
			Load();
			// A null signId returns null without a lookup, since Dictionary keys cannot be null.
			DrainTarPit.WaterStyleOption w; DrainTarPit.WaterStyleOption? _r = signId != null && Mine.TryGetValue(signId, out w) ? (DrainTarPit.WaterStyleOption?)w : null; if (RuleLog.IsOn()) ModLog.Every("PoolStyles.MineFor:100", 2d, $"PoolStyles.MineFor: returns {_r} (line 100)");return _r;
		}

		/// <summary>Sets (or with null restores) a pool's own style and saves it. Returns how many the file now has.</summary>
		internal static int SetMine(string signId, DrainTarPit.WaterStyleOption? style)
		{
			// Load first so the change lands in the current world's map, not one left from another
			// world.
			Load();
			if (style != null) Mine[signId] = style.Value; else Mine.Remove(signId);

			string file = FileFor();
			try
			{
				if (_loadedFor != file) throw new IOException("existing styles could not be read, not overwriting");
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				var lines = new List<string>();
				// The whole file is rewritten from Mine, so after a successful save the file
				// matches memory exactly.
				foreach (var kv in Mine) lines.Add(kv.Key + "=" + kv.Value);

				File.WriteAllLines(file, lines.ToArray());

				ModLog.Verbose("PoolStyles: pool " + signId + " -> " + (style == null ? "world / default" : style.ToString()) + ", saved to " + file);
			}
			catch (IOException e) { ModLog.Warn("PoolStyles: could not save " + file + ": " + e.Message); }
			catch (UnauthorizedAccessException e) { ModLog.Warn("PoolStyles: no permission to save " + file + ": " + e.Message); }

			// Refresh runs even when saving failed, so the in-memory change still shows this
			// session.
			PoolWater.RequestRefresh();
			int _r = Mine.Count; if (RuleLog.IsOn()) ModLog.Every("PoolStyles.SetMine:120", 2d, $"PoolStyles.SetMine: returns {_r} (line 120)");return _r;
		}

		/// <summary>A pool's style: its sign's personal one, if set; else the default.</summary>
		internal static DrainTarPit.WaterStyleOption For(LiquidVolume v) {
			if (RuleLog.IsOn()) ModLog.Every("PoolStyles.For", 2d, $"PoolStyles.For(v={v})");
			PoolSign sign = SignFor(v);
			// No named sign and no personal entry both fall to Default.
			DrainTarPit.WaterStyleOption? m = sign != null ? MineFor(sign.Id) : null; DrainTarPit.WaterStyleOption _r = m != null ? m.Value : Default;
			if (RuleLog.IsOn()) ModLog.Every("PoolStyles.For:130", 2d, $"PoolStyles.For: returns {_r} (line 130)");return _r; }

		private static PoolSign SignFor(LiquidVolume v)
		{
			// The whole cache is dropped when PoolSign.Generation changes, so answers found before
			// the change are not reused.
			if (_signGen != PoolSign.Generation) { SignOf.Clear(); _signGen = PoolSign.Generation; }
			PoolSign hit;
			if (SignOf.TryGetValue(v, out hit)) { PoolSign _r = hit; if (RuleLog.IsOn()) ModLog.Every("PoolStyles.SignFor:138", 2d, $"PoolStyles.SignFor: returns {_r} (line 138)");return _r; }

			hit = null;
			foreach (var s in PoolSign.Loaded)
				if (s != null && !string.IsNullOrEmpty(s.SignName) && s.Pool() == v) { hit = s; break; }

			// Null is cached too, so a pool without a sign is not rescanned until Generation
			// changes.
			SignOf[v] = hit;
			ModLog.Verbose("PoolStyles: pool " + v.name + " at " + v.transform.position.ToString("0") + " has " + (hit != null ? "sign '" + hit.SignName + "' (" + hit.Id + ")" : "no named sign"));
			return hit;
		}
	}
}
