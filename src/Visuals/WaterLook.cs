/*
 * Converts a material's shader values to and from a line-based text preset. Dump walks the
 * shader's properties and enabled keywords into lines, and Save writes them to the file beside the
 * config. Apply reads that file, or the preset embedded in the assembly when the file is absent or
 * cannot be read, and passes the lines to ApplyLines. ApplyLines sets each recognised line on the
 * material if the property exists, skips bad lines one by one, and counts what took effect. Depth
 * is the one value written to a setting instead of the material, and only a preset from the file
 * may change it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Rendering;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Visuals
{
    /// <summary>
    /// A pool water look as a text preset: one value per line
    /// (float NAME v | color NAME r g b a | vector NAME x y z w | tiling NAME sx sy ox oy | keyword NAME | queue n | depth d),
    /// blank lines and lines starting with '#' skipped. A file beside the config wins over the look built into the DLL.
    /// The look is only ever applied to a private copy of a material.
    /// </summary>
    internal static class WaterLook
    {
        /// <summary>
        /// The invariant culture makes numbers read and write with a '.' decimal point in every
        /// locale, so files written under a comma-decimal locale still load.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Where the saved preset lives.</summary>
        public static string Path => System.IO.Path.Combine(Paths.ConfigPath, "WaterAndTarPools.WaterLook.txt");

        /// <summary>
        /// The "R" format keeps enough digits for the float to parse back to the same value.
        /// </summary>
        static string F(float v) => v.ToString("R", Inv);

        /// <summary>The material's current values (float, color, vector, tiling, and which keywords are on).</summary>
        public static string Dump(Material m)
        {
            if (RuleLog.IsOn()) { ModLog.Every("WaterLook.Dump", 2.0, $"WaterLook.Dump(m={m})"); }
            var sb = new StringBuilder();
            // A null material gives an empty text, which Save still writes to the file.
            if (m == null) { if (RuleLog.IsOn()) { ModLog.Every("WaterLook.Dump:37", 2.0, $"WaterLook.Dump: returns \"\" (line 37) - inputs (m={m})"); } return ""; }
            Shader sh = m.shader;
            sb.AppendLine("# DrainTarPit water look - material '" + m.name + "', shader '" + (sh != null ? sh.name : "?") + "'");
            // Depth is read from the setting rather than the material, so loading the file
            // restores the setting.
            sb.AppendLine("depth " + F(ModSettings.WaterDepthLook.Value));
            sb.AppendLine("queue " + m.renderQueue);
            if (sh != null)
            {
                int count = sh.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    string key = sh.GetPropertyName(i);
                    // Every property type not handled by name, such as Float and Range, falls to
                    // the default branch and is written as a float line.
                    switch (sh.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Color:
                            Color c = m.GetColor(key);
                            sb.AppendLine("color " + key + " " + F(c.r) + " " + F(c.g) + " " + F(c.b) + " " + F(c.a));
                            break;
                        case ShaderPropertyType.Vector:
                            Vector4 v = m.GetVector(key);
                            sb.AppendLine("vector " + key + " " + F(v.x) + " " + F(v.y) + " " + F(v.z) + " " + F(v.w));
                            break;
                        case ShaderPropertyType.Texture:
                            // Only a texture's scale and offset are saved, not the texture itself.
                            Vector2 s = m.GetTextureScale(key), o = m.GetTextureOffset(key);
                            sb.AppendLine("tiling " + key + " " + F(s.x) + " " + F(s.y) + " " + F(o.x) + " " + F(o.y));
                            break;
                        default:
                            sb.AppendLine("float " + key + " " + F(m.GetFloat(key)));
                            break;
                    }
                }
            }
            // Only keywords that are on are listed; ApplyLines can enable keywords but never turns
            // one off.
            foreach (string kw in m.shaderKeywords) { sb.AppendLine("keyword " + kw); }
            { string r = sb.ToString(); if (RuleLog.IsOn()) { ModLog.Every("WaterLook.Dump:69", 2.0, "WaterLook.Dump: returns " + r + " (line 69)"); } return r; }
        }

        /// <summary>Writes the material's current values to the preset file.</summary>
        public static bool Save(Material m)
        {
            try
            {
                // Overwrites any existing preset file.
                File.WriteAllText(Path, Dump(m));
                ModLog.Info("WaterLook: preset saved to " + Path);
                return true;
            }
            catch (Exception e)
            {
                ModLog.Warn("WaterLook: could not save the preset: " + e.Message);
                return false;
            }
        }

        /// <summary>The built-in look: WaterAndTarPools.WaterLook.txt compiled into the mod DLL, so pool water has a look
        /// with no file beside the config. Null only if the resource is missing.</summary>
        internal const string BuiltInResource = "WaterAndTarPools.WaterLook.txt";
        static string[] BuiltInLines()
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(BuiltInResource))
            {
                if (s == null) { ModLog.Warn("WaterLook: the built-in look (WaterAndTarPools.WaterLook.txt) is missing from the DLL - the pools keep the game's ocean look"); return null; }
                // Splitting on '\n' leaves a '\r' at the end of Windows lines; ApplyLines trims
                // each line, which removes it.
                using (var reader = new StreamReader(s)) { return reader.ReadToEnd().Split('\n'); }
            }
        }

        /// <summary>Applies the saved preset, or the built-in look when there is no file or it cannot be read.</summary>
        /// <param name="m">The material to apply the look to.</param>
        /// <returns>The number of values applied (0 when there is no material or no look).</returns>
        public static int Apply(Material m)
        {
            if (m == null) { ModLog.Verbose("WaterLook.Apply: returns 0 (line 97), no material to apply the look to (file " + Path + ")"); return 0; }
            // A file beside the config takes priority over the built-in look.
            bool fromFile = File.Exists(Path);
            string[] lines;
            try
            {
                lines = fromFile ? File.ReadAllLines(Path) : BuiltInLines();
            }
            catch (IOException e)
            {
                ModLog.Warn("WaterLook: the preset file could not be read (" + e.Message + "), the built-in look is used");
                // fromFile is cleared so that the built-in look's depth line is ignored.
                fromFile = false;
                lines = BuiltInLines();
            }
            // Null lines mean the built-in resource is missing, so nothing is applied.
            if (lines == null) { return 0; }
            ModLog.Verbose("WaterLook: applying the " + (fromFile ? "saved look from " + Path : "built-in look") + " (" + lines.Length + " lines)");
            // fromFile doubles as allowDepth, so only a user's file may change the depth setting.
            return ApplyLines(m, lines, fromFile ? Path : "the built-in look", fromFile);
        }

        static int ApplyLines(Material m, string[] lines, string source, bool allowDepth)
        {
            int applied = 0;
            try
            {
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') { continue; }
                    // Tokens are split on spaces with empty entries removed, so runs of spaces are
                    // fine, but tabs do not separate tokens.
                    string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A line needs a kind and at least one argument; "queue" on its own is
                    // skipped.
                    if (p.Length < 2) { continue; }
                    // Each line has its own try, so a bad number skips only that line; the outer
                    // try covers failures of the loop itself.
                    try
                    {
                        switch (p[0])
                        {
                            // Properties the shader lacks are skipped without being counted, so a
                            // preset from another shader applies only where the names match.
                            case "float": if (p.Length < 3 || !m.HasProperty(p[1])) { break; } m.SetFloat(p[1], Parse(p[2])); applied++; break;
                            case "color": if (p.Length < 6 || !m.HasProperty(p[1])) { break; } m.SetColor(p[1], new Color(Parse(p[2]), Parse(p[3]), Parse(p[4]), Parse(p[5]))); applied++; break;
                            case "vector": if (p.Length < 6 || !m.HasProperty(p[1])) { break; } m.SetVector(p[1], new Vector4(Parse(p[2]), Parse(p[3]), Parse(p[4]), Parse(p[5]))); applied++; break;
                            case "tiling": if (p.Length < 6 || !m.HasProperty(p[1])) { break; } m.SetTextureScale(p[1], new Vector2(Parse(p[2]), Parse(p[3]))); m.SetTextureOffset(p[1], new Vector2(Parse(p[4]), Parse(p[5]))); applied++; break;
                            // keyword and queue have no HasProperty check, and any tokens after
                            // their first argument are ignored.
                            case "keyword": m.EnableKeyword(p[1]); applied++; break;
                            // The queue is parsed as a float and truncated, so "3000.7" becomes
                            // 3000.
                            case "queue": m.renderQueue = (int)Parse(p[1]); applied++; break;
                            // The built-in look's depth line is skipped, so the user's depth setting is kept.
                            case "depth": if (!allowDepth) { ModLog.Verbose("WaterLook: depth " + p[1] + " of the built-in look skipped ([Drain] WaterDepthLook keeps " + (ModSettings.WaterDepthLook != null ? ModSettings.WaterDepthLook.Value.ToString("0.00") : "?") + ")"); } else if (ModSettings.WaterDepthLook != null) { ModSettings.WaterDepthLook.Value = Mathf.Clamp01(Parse(p[1])); applied++; } break;
                        }
                    }
                    catch (FormatException e) { if (RuleLog.IsOn()) { ModLog.Warn("WaterLook: line skipped, a number could not be read '" + line + "': " + e.Message); } }
                    catch (Exception e) { if (RuleLog.IsOn()) { ModLog.Warn("WaterLook: line skipped '" + line + "': " + e.Message); } }
                }
                ModLog.Info("WaterLook: " + applied + " values from " + source + " applied to the pool water.");
            }
            catch (Exception e)
            {
                ModLog.Warn("WaterLook: could not apply the look from " + source + ": " + e.Message);
            }
            // The count includes every value set before any failure in the outer loop.
            return applied;
        }

        /// <summary>
        /// NumberStyles.Float accepts signs, decimal points and exponents such as 1e-3, but not
        /// thousands separators.
        /// </summary>
        static float Parse(string s) { return float.Parse(s, NumberStyles.Float, Inv); }
    }
}
