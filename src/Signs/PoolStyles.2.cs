using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using DrainTarPit;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Signs
{
    /// <summary>Which water each pool uses: this PC's own choice for the pool's sign, else the
    /// world's shared choice, else this PC's configured water style.</summary>
    internal static class PoolStyles
    {
        /// <summary>This PC's choices for the current world, keyed by sign id, read from one file
        /// per world.</summary>
        private static readonly Dictionary<string, WaterStyleOption> Mine = new Dictionary<string, WaterStyleOption>();
        /// <summary>
        /// This holds the file path whose list is in Mine. A different path, such as a different
        /// world, makes Load reread.
        /// </summary>
        private static string _loadedFor;

        private static string _lastWorldKey = "";
        private static float _nextWorldCheck;

        /// <summary>The water every pool uses right now: the world's shared choice, else this
        /// PC's configured style ("score" when that is unset too). Not cached.</summary>
        internal static WaterStyleOption Default => World() ?? (PoolSettings.WaterStyle == null ? WaterStyleOption.score : PoolSettings.WaterStyle.Value);

        /// <summary>The world-key choice, when the current world carries one.</summary>
        internal static WaterStyleOption? World()
        {
            string key;
            // The value is parsed case-insensitively. A key that is missing or unparseable counts
            // as unset, and each PC's own config applies.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("dtp_waterstyle", out key) &&
                Enum.TryParse(key, true, out WaterStyleOption style))
                return style;
            return null;
        }

        /// <summary>Re-reads the world key once a second and refreshes the pools when the world's
        /// choice appears, changes or goes away.</summary>
        internal static void Tick()
        {
            // Unscaled time is used so the check keeps running while the game is paused or time
            // scale is zero.
            if (UnityEngine.Time.unscaledTime < _nextWorldCheck) return;
            _nextWorldCheck = UnityEngine.Time.unscaledTime + 1f;
            WaterStyleOption? w = World();
            // An empty string stands for unset, matching the initial _lastWorldKey, so nothing
            // refreshes until a world style first appears.
            string key = w.HasValue ? w.Value.ToString() : "";
            if (key == _lastWorldKey) return;
            ModLog.Verbose("PoolStyles: world water style " + (key.Length == 0 ? "not set (each PC's config)" : key) + " (was " + (_lastWorldKey.Length == 0 ? "not set" : _lastWorldKey) + ")");
            _lastWorldKey = key;
            Visuals.PoolWater.RequestRefresh();
        }

        /// <summary>This PC's list for the world, one file per world in the config folder.</summary>
        private static string FileFor()
        {
            World w = ZNet.World;
            // The name and uid together keep two worlds with the same name apart. With no world
            // loaded, choices go to a shared "unknown" file.
            string id = w != null ? w.m_name + "_" + w.m_uid : "unknown";
            // Characters that are invalid in a file name are replaced, so a world name cannot
            // break the path.
            foreach (char c in Path.GetInvalidFileNameChars()) id = id.Replace(c, '_');
            return Path.Combine(Path.Combine(Paths.ConfigPath, "WaterAndTarPools.PoolStyles"), id + ".txt");
        }
        private static void Load()
        {
            string file = FileFor();
            if (_loadedFor == file) return;
            _loadedFor = file;
            Mine.Clear();
            try
            {
                if (File.Exists(file))
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int eq = line.IndexOf('=');
                        // Each line reads "signId=style". Lines with no id, no '=', or an unknown
                        // style are skipped, and later duplicates overwrite earlier ones.
                        if (eq > 0 && Enum.TryParse(line.Substring(eq + 1).Trim(), true, out WaterStyleOption style))
                            Mine[line.Substring(0, eq).Trim()] = style;
                    }
                }
                ModLog.Verbose("PoolStyles: " + Mine.Count + " personal pool style(s) loaded from " + file);
            }
            catch (IOException ex) { _loadedFor = null; ModLog.Warn("PoolStyles: could not read " + file + ": " + ex.Message); }
            catch (UnauthorizedAccessException ex) { _loadedFor = null; ModLog.Warn("PoolStyles: no permission to read " + file + ": " + ex.Message); }
        }
        /// <summary>This PC's own choice for a sign id, when it has one.</summary>
        internal static WaterStyleOption? MineFor(string signId)
        {
            Load();
            // A null id has no choice; TryGetValue would throw on it.
            return signId != null && Mine.TryGetValue(signId, out WaterStyleOption style) ? style : (WaterStyleOption?)null;
        }

        /// <summary>Sets (or clears, for <c>null</c>) this PC's choice for a sign id, writes the
        /// list back and refreshes the pools. Returns how many pools carry a choice.</summary>
        internal static int SetMine(string signId, WaterStyleOption? style)
        {
            Load();
            // A null signId would throw here, because the dictionary rejects null keys.
            if (style != null) Mine[signId] = style.Value;
            else Mine.Remove(signId);
            string file = FileFor();
            try
            {
                if (_loadedFor != file) throw new IOException("existing styles could not be read, not overwriting");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var lines = new System.Collections.Generic.List<string>();
                foreach (KeyValuePair<string, WaterStyleOption> kv in Mine) lines.Add(kv.Key + "=" + kv.Value);
                // The whole list is rewritten each time. If the save fails, the in-memory choice
                // still applies for this session.
                File.WriteAllLines(file, lines.ToArray());
                ModLog.Verbose("PoolStyles: pool " + signId + " -> " + (style != null ? style.ToString() : "world / default") + ", saved to " + file);
            }
            catch (IOException ex) { ModLog.Warn("PoolStyles: could not save " + file + ": " + ex.Message); }
            catch (UnauthorizedAccessException ex) { ModLog.Warn("PoolStyles: no permission to save " + file + ": " + ex.Message); }
            Visuals.PoolWater.RequestRefresh();
            return Mine.Count;
        }

        /// <summary>The water in one pool: this PC's choice for the pool's sign if it has one,
        /// otherwise the default choice in force.</summary>
        internal static WaterStyleOption For(LiquidVolume v)
        {
            PoolSign sign = SignFor(v);
            WaterStyleOption? own = sign != null ? MineFor(sign.Id) : null;
            return own ?? Default;
        }

        private static readonly Dictionary<LiquidVolume, PoolSign> SignOf = new Dictionary<LiquidVolume, PoolSign>();
        private static int _signGen = -1;

        /// <summary>The named sign of a pool: a scan of the loaded signs the first time, a
        /// dictionary read after that until the signs change.</summary>
        private static PoolSign SignFor(LiquidVolume v)
        {
            // The cache is dropped whenever PoolSign.Generation changes, so added or removed signs
            // are picked up.
            if (_signGen != PoolSign.Generation) { SignOf.Clear(); _signGen = PoolSign.Generation; }
            PoolSign s;
            if (SignOf.TryGetValue(v, out s)) return s;
            s = null;
            foreach (PoolSign p in PoolSign.Loaded)
                if (p != null && !string.IsNullOrEmpty(p.SignName) && p.Pool() == v) { s = p; break; }
            SignOf[v] = s;
            ModLog.Verbose("PoolStyles: pool " + v.name + " at " + v.transform.position.ToString("0") + " has " + (s != null ? "sign '" + s.SignName + "' (" + s.Id + ")" : "no named sign"));
            return s;
        }
    }
}
