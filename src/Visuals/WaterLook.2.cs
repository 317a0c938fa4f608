/*
 * Reads and writes a water look as lines of text. Dump writes out the render queue, each shader
 * property, the enabled keywords and the current WaterDepthLook setting. Save stores that text in
 * the config folder. Apply reads that file when it exists, else the text embedded in the assembly,
 * and ApplyLines sets each recognised line on the material. Numbers are written and read with the
 * invariant culture, so a saved look reads back the same on any system locale.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using KydlCore.Common;

namespace WaterAndTarPools.Visuals
{
    /// <summary>
    /// The water LOOK as a plain text file in the config folder:
    /// BepInEx/config/WaterAndTarPools.WaterLook.txt, else the built-in copy shipped in the dll.
    /// Format, one line each, '#' comments:
    ///   float  &lt;shader property&gt; &lt;value&gt;              e.g. "float _RefractStrength 0"
    ///   color  &lt;property&gt; &lt;r&gt; &lt;g&gt; &lt;b&gt; &lt;a&gt;         reals 0-1
    ///   vector &lt;property&gt; &lt;x&gt; &lt;y&gt; &lt;z&gt; &lt;w&gt;      reals
    ///   tiling &lt;texture&gt; &lt;scale x&gt; &lt;scale y&gt; &lt;offset x&gt; &lt;offset y&gt;
    ///   keyword &lt;shader keyword&gt;
    ///   queue &lt;number&gt;                          (3000 transparent, 2500 opaque)
    ///   depth &lt;0-1&gt;                             (the pool's depth look, [Drain] WaterDepthLook)
    /// Properties are only applied where the material carries them.
    /// </summary>
    internal static class WaterLook
    {
        /// <summary>
        /// The same name serves as the manifest resource name and as the file name in the config
        /// folder.
        /// </summary>
        internal const string BuiltInResource = "WaterAndTarPools.WaterLook.txt";

        public static string Path
        {
            get { return System.IO.Path.Combine(Paths.ConfigPath, BuiltInResource); }
        }

        /// <summary>
        /// "R" round-trips the float, so 0.1f is written in a form that parses back to the same
        /// float, always with '.' as the decimal point to match Parse.
        /// </summary>
        private static string F(float v) { return v.ToString("R", Inv); }

        // A material's whole look as the text file reads it.
        public static string Dump(Material m)
        {
            var sb = new StringBuilder();
            // A null material dumps as empty text.
            if (m == null) return "";
            Shader sh = m.shader;
            sb.AppendLine("# DrainTarPit water look - material '" + m.name + "', shader '"
                          + (sh != null ? sh.name : "?") + "'");
            // The depth line comes from the setting, not from the material; Apply reads it back
            // only from a saved file.
            sb.AppendLine("depth " + F(ModSettings.WaterDepthLook.Value));
            sb.AppendLine("queue " + m.renderQueue);
            if (sh != null)
            {
                // Properties are written in the shader's own order, one line each.
                int n = sh.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    string pn = sh.GetPropertyName(i);
                    switch (sh.GetPropertyType(i))
                    {
                        case UnityEngine.Rendering.ShaderPropertyType.Color:
                        {
                            Color c = m.GetColor(pn);
                            sb.AppendLine("color " + pn + " " + F(c.r) + " " + F(c.g) + " " + F(c.b) + " " + F(c.a));
                            break;
                        }
                        case UnityEngine.Rendering.ShaderPropertyType.Vector:
                        {
                            Vector4 v = m.GetVector(pn);
                            sb.AppendLine("vector " + pn + " " + F(v.x) + " " + F(v.y) + " " + F(v.z) + " " + F(v.w));
                            break;
                        }
                        case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        {
                            Vector2 scale = m.GetTextureScale(pn), off = m.GetTextureOffset(pn);
                            sb.AppendLine("tiling " + pn + " " + F(scale.x) + " " + F(scale.y)
                                + " " + F(off.x) + " " + F(off.y));
                            break;
                        }
                        // Every other property type, such as Float and Range, is written as a
                        // float line.
                        default:
                            sb.AppendLine("float " + pn + " " + F(m.GetFloat(pn)));
                            break;
                    }
                }
            }
            // Only the keywords currently enabled are listed; ApplyLines enables them but never
            // disables others, so applying a saved look adds keywords and removes none.
            foreach (string kw in m.shaderKeywords)
                sb.AppendLine("keyword " + kw);
            return sb.ToString();
        }

        // Writes the material's current look to the preset file.
        public static bool Save(Material m)
        {
            try
            {
                // Overwrites the whole file; from then on Apply reads this file instead of the
                // built-in look.
                File.WriteAllText(Path, Dump(m));
                ModLog.Info("WaterLook: preset saved to " + Path);
                return true;
            }
            catch (Exception e) { ModLog.Warn("WaterLook: could not save the preset: " + e.Message); return false; }
        }

        // The look shipped with the dll.
        private static string[] BuiltInLines()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BuiltInResource))
            {
                if (stream == null)
                {
                    ModLog.Warn("WaterLook: the built-in look (WaterAndTarPools.WaterLook.txt) is missing from the DLL - the pools keep the game's ocean look");
                    return null;
                }
                using (var reader = new StreamReader(stream))
                {
                    // Splitting on '\n' leaves a '\r' at the end of lines with Windows line
                    // endings; ApplyLines trims it away.
                    return reader.ReadToEnd().Split(new char[] { '\n' }, StringSplitOptions.None);
                }
            }
        }

        // Applies the saved preset file, else the built-in look. Only the saved file may
        // set the depth look.
        public static int Apply(Material m)
        {
            if (m == null) { ModLog.Verbose("WaterLook: no material to apply the look to"); return 0; }
            // Whether the file exists decides the source. If reading it throws an IOException, the
            // built-in lines are used and the depth line is no longer allowed.
            bool saved = File.Exists(Path);
            string[] lines;
            try
            {
                lines = saved ? File.ReadAllLines(Path) : BuiltInLines();
            }
            catch (IOException e)
            {
                ModLog.Warn("WaterLook: the preset file could not be read (" + e.Message + "), the built-in look is used");
                saved = false;
                lines = BuiltInLines();
            }
            // Lines are null only when the built-in resource is absent; the material is then left
            // as it is.
            if (lines == null) return 0;
            ModLog.Verbose("WaterLook: applying the " + (saved ? "saved look from " + Path : "built-in look") + " (" + lines.Length + " lines)");
            return ApplyLines(m, lines, saved ? Path : "the built-in look", saved);
        }

        /// <summary>
        /// Each line is handled on its own, so a bad line is skipped without stopping the rest. The
        /// result counts only the values actually set.
        /// </summary>
        private static int ApplyLines(Material m, string[] lines, string source, bool allowDepth)
        {
            int applied = 0;
            try
            {
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    // Runs of spaces collapse: "float  _RefractStrength 0" splits into three
                    // tokens. Tabs are not separators.
                    string[] s = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A line with only a verb has nothing to apply.
                    if (s.Length < 2) continue;
                    try
                    {
                        switch (s[0])
                        {
                            case "float":
                                if (s.Length < 3) break;
                                // A property the material lacks is skipped and not counted, so one
                                // file can serve several water shaders.
                                if (!m.HasProperty(s[1])) break;
                                m.SetFloat(s[1], Parse(s[2])); applied++;
                                break;
                            case "color":
                                if (s.Length < 6) break;
                                if (!m.HasProperty(s[1])) break;
                                m.SetColor(s[1], new Color(Parse(s[2]), Parse(s[3]), Parse(s[4]), Parse(s[5]))); applied++;
                                break;
                            case "vector":
                                if (s.Length < 6) break;
                                if (!m.HasProperty(s[1])) break;
                                m.SetVector(s[1], new Vector4(Parse(s[2]), Parse(s[3]), Parse(s[4]), Parse(s[5]))); applied++;
                                break;
                            case "tiling":
                                if (s.Length < 6) break;
                                if (!m.HasProperty(s[1])) break;
                                // Tiling needs six tokens: texture name, scale x and y, offset x
                                // and y.
                                m.SetTextureScale(s[1], new Vector2(Parse(s[2]), Parse(s[3])));
                                m.SetTextureOffset(s[1], new Vector2(Parse(s[4]), Parse(s[5]))); applied++;
                                break;
                            case "keyword":
                                // Keywords are not checked against the shader and are always
                                // counted.
                                m.EnableKeyword(s[1]); applied++;
                                break;
                            case "queue":
                                // The value is truncated: "2999.7" gives queue 2999.
                                m.renderQueue = (int)Parse(s[1]); applied++;
                                break;
                            // Depth writes the setting itself, not the material.
                            // PoolWater.Configure reads it next time it configures the ocean copy.
                            case "depth":
                                if (!allowDepth)
                                {
                                    ModLog.Verbose("WaterLook: depth " + s[1] + " of the built-in look skipped ([Drain] WaterDepthLook keeps " + (ModSettings.WaterDepthLook != null ? ModSettings.WaterDepthLook.Value.ToString("0.00") : "?") + ")");
                                    break;
                                }
                                if (ModSettings.WaterDepthLook != null)
                                {
                                    // Out-of-range values are clamped: "1.4" becomes 1 and "-0.2"
                                    // becomes 0.
                                    ModSettings.WaterDepthLook.Value = Mathf.Clamp01(Parse(s[1]));
                                    applied++;
                                }
                                break;
                        }
                    }
                    catch (FormatException e)
                    {
                        // A value such as "0,5" fails under the invariant culture, so only that
                        // line is dropped.
                        ModLog.VerboseWarn("WaterLook: line skipped, a number could not be read '" + line + "': " + e.Message);
                    }
                    catch (Exception e) { ModLog.VerboseWarn("WaterLook: line skipped '" + line + "': " + e.Message); }
                }
                // Lines with an unknown verb fall through the switch silently and are not counted.
                ModLog.Info("WaterLook: " + applied + " values from " + source + " applied to the pool water.");
            }
            catch (Exception e) { ModLog.Warn("WaterLook: could not apply the look from " + source + ": " + e.Message); }
            return applied;
        }

        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point and an exponent such as "1e-3", but
        /// not thousands separators.
        /// </summary>
        private static float Parse(string s) { return float.Parse(s, NumberStyles.Float, Inv); }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
