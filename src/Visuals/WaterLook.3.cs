using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Visuals
{
    // -------------------------------------------------------------------------
    //  The pool water's look - one saved set of material settings for the whole
    //  world.
    //
    //  Two sources, best first:
    //    1. the user's own file at config/WaterAndTarPools.WaterLook.txt - written
    //       by Save; a saved look always wins;
    //    2. the look built into this DLL (embedded resource
    //       WaterAndTarPools.WaterLook.txt).
    //  When neither can be read, nothing is applied and the material keeps the
    //  game's look.
    //
    //  File format: comment lines start with '#'; values lines are
    //      float   <shader property> <value>
    //      color   <shader property> <r> <g> <b> <a>      (0..1 floats)
    //      vector  <shader property> <x> <y> <z> <w>
    //      tiling  <shader property> <scaleX> <scaleY> <offsetX> <offsetY>
    //      keyword <shader keyword>
    //      queue   <render queue number>
    //      depth   <0..1>     ([Drain] WaterDepthLook - applied only from the
    //                          user's own file, skipped in the built-in look)
    //  Missing properties are skipped; lines that do not parse are skipped with
    //  one verbose line each.
    // -------------------------------------------------------------------------
    internal static class WaterLook
    {
        /// <summary>The resource name inside the DLL (namespace + the txt name).</summary>
        internal const string BuiltInResource = "WaterAndTarPools.WaterLook.txt";

        /// <summary>
        /// The preset's full path (config/WaterAndTarPools.WaterLook.txt).
        /// </summary>
        public static string Path
        {
            // The file name is the resource name, so the saved file and the built-in look share
            // one name and format.
            get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, BuiltInResource); }
        }

        /// <summary>Round-trip-accurate float text, in invariant form.</summary>
        private static string F(float v) { return v.ToString("R", Inv); }

        // ---------------------------------------------------------------------
        //  Dump - the whole preset as text: the [Drain] WaterDepthLook setting,
        //  the render queue, every shader property and the enabled keywords.
        // ---------------------------------------------------------------------
        public static string Dump(Material m)
        {
            StringBuilder s = new StringBuilder();
            if (m == null)
            { 
                // A null material yields empty text, so Save then writes an empty file, which
                // Apply treats as a saved look with nothing in it.
                return "";
            }
            Shader shader = m.shader;
            s.AppendLine("# DrainTarPit water look - material '" + m.name + "', shader '"
                + (shader != null ? shader.name : "?") + "'");
            // Depth is written first from the setting, not the material; Apply reads it back only
            // from the user's file.
            s.AppendLine("depth " + F(PoolSettings.WaterDepthLook.Value));
            s.AppendLine("queue " + m.renderQueue);
            if (shader != null)
            {
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    string name = shader.GetPropertyName(i);
                    // Any type not listed, such as Float and Range, falls to the default case and
                    // is written as a float.
                    switch (shader.GetPropertyType(i))
                    {
                        case UnityEngine.Rendering.ShaderPropertyType.Color:
                            Color c = m.GetColor(name);
                            s.AppendLine("color " + name + " " + F(c.r) + " " + F(c.g) + " " + F(c.b) + " " + F(c.a));
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Vector:
                            Vector4 v = m.GetVector(name);
                            s.AppendLine("vector " + name + " " + F(v.x) + " " + F(v.y) + " " + F(v.z) + " " + F(v.w));
                            break;
                        // Only scale and offset of a texture are kept; the texture itself is never
                        // saved.
                        case UnityEngine.Rendering.ShaderPropertyType.Texture:
                            Vector2 scale = m.GetTextureScale(name);
                            Vector2 offset = m.GetTextureOffset(name);
                            s.AppendLine("tiling " + name + " " + F(scale.x) + " " + F(scale.y) + " " + F(offset.x) + " " + F(offset.y));
                            break;
                        default:
                            s.AppendLine("float " + name + " " + F(m.GetFloat(name)));
                            break;
                    }
                }
            }
            string[] keywords = m.shaderKeywords;
            // Only the keywords enabled now are written; Apply only enables keywords, so one saved
            // here is never turned off by loading.
            foreach (string keyword in keywords)
                s.AppendLine("keyword " + keyword);
            return s.ToString();
        }

        /// <summary>
        /// Writes the preset next to the config files. True when the file was
        /// written.
        /// </summary>
        public static bool Save(Material m)
        {
            try
            {
                // Overwrites any earlier preset; from then on Apply prefers this file to the
                // built-in look.
                System.IO.File.WriteAllText(Path, Dump(m));
                ModLog.Info("WaterLook: preset saved to " + Path);
                return true;
            }
            catch (Exception e)
            {
                ModLog.Warn("WaterLook: could not save the preset: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The lines of the look built into the DLL, one string per line,
        /// exactly as a saved config file would have them; null when the
        /// resource is missing from the DLL - a broken build, logged as a warning.
        /// </summary>
        private static string[] BuiltInLines()
        {
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BuiltInResource))
            {
                if (stream == null)
                {
                    ModLog.Warn("WaterLook: the built-in look (" + BuiltInResource + ") is missing from the DLL - the pools keep the game's ocean look");
                    return null;
                }
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                {
                    // Splitting on '\n' alone leaves a '\r' on each line of a CRLF resource;
                    // ApplyLines trims each line, so both endings parse.
                    return reader.ReadToEnd().Split('\n');
                }
            }
        }

        /// <summary>
        /// Applies the saved preset, else the built-in one - a missing property
        /// keeps the current value, no look at all applies nothing. Returns the
        /// number of values applied.
        /// </summary>
        public static int Apply(Material m)
        {
            if (m == null)
            {
                ModLog.Verbose("WaterLook: no material to apply the look to");
                return 0;
            }
            // The file is checked first, so a present but broken file still wins over the built-in
            // look unless reading it throws an IOException.
            bool fromFile = System.IO.File.Exists(Path);
            string[] lines;
            try
            {
                // Only IOException falls back to the built-in look; other read errors, such as a
                // denied access, reach the caller.
                lines = fromFile ? System.IO.File.ReadAllLines(Path) : BuiltInLines();
            }
            catch (System.IO.IOException e)
            {
                ModLog.Warn("WaterLook: the preset file could not be read (" + e.Message + "), the built-in look is used");
                fromFile = false;
                lines = BuiltInLines();
            }
            // Null only when the built-in resource is missing, which is already logged as a
            // warning.
            if (lines == null)
                return 0;
            ModLog.Verbose("WaterLook: applying the " + (fromFile ? "saved look from " + Path : "built-in look") + " (" + lines.Length + " lines)");
            // Depth is allowed only from the user's file, so the built-in look never changes the
            // user's setting.
            return ApplyLines(m, lines, fromFile ? Path : "the built-in look", fromFile);
        }

        /// <summary>
        /// Parses the lines, applies them to the material and reports the count.
        /// </summary>
        private static int ApplyLines(Material m, string[] lines, string source, bool allowDepth)
        {
            int applied = 0;
            try
            {
                foreach (string raw in lines)
                {
                    // Trimming removes a trailing '\r' and indentation before the comment check.
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#')
                        continue;
                    // Several spaces count as one separator; tabs do not split, so a tab-separated
                    // line is skipped.
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A lone word with no argument can never be applied, so it is skipped without
                    // a log line.
                    if (parts.Length < 2)
                        continue;
                    try
                    {
                        switch (parts[0])
                        {
                            case "float":
                                // A property the shader does not have is skipped without counting,
                                // so one look can serve several shaders.
                                if (parts.Length < 3 || !m.HasProperty(parts[1])) break;
                                m.SetFloat(parts[1], Parse(parts[2])); applied++;
                                break;
                            case "color":
                                if (parts.Length < 6 || !m.HasProperty(parts[1])) break;
                                m.SetColor(parts[1], new Color(Parse(parts[2]), Parse(parts[3]), Parse(parts[4]), Parse(parts[5]))); applied++;
                                break;
                            case "vector":
                                if (parts.Length < 6 || !m.HasProperty(parts[1])) break;
                                m.SetVector(parts[1], new Vector4(Parse(parts[2]), Parse(parts[3]), Parse(parts[4]), Parse(parts[5]))); applied++;
                                break;
                            case "tiling":
                                if (parts.Length < 6 || !m.HasProperty(parts[1])) break;
                                m.SetTextureScale(parts[1], new Vector2(Parse(parts[2]), Parse(parts[3])));
                                // Counted once for the pair; if the offset fails to parse the
                                // scale stays set but nothing is counted.
                                m.SetTextureOffset(parts[1], new Vector2(Parse(parts[4]), Parse(parts[5]))); applied++;
                                break;
                            case "keyword":
                                // Keywords are not checked against the shader; enabling an unknown
                                // one adds it to the material without an error.
                                m.EnableKeyword(parts[1]); applied++;
                                break;
                            case "queue":
                                // The value is parsed as a float and truncated, so "3000.9" gives
                                // 3000.
                                m.renderQueue = (int)Parse(parts[1]); applied++;
                                break;
                            case "depth":
                                if (!allowDepth)
                                {
                                    // the built-in look never overrides the user's depth setting
                                    ModLog.Verbose("WaterLook: depth " + parts[1] + " of the built-in look skipped ([Drain] WaterDepthLook keeps "
                                        + (PoolSettings.WaterDepthLook != null ? PoolSettings.WaterDepthLook.Value.ToString("0.00") : "?") + ")");
                                }
                                else if (PoolSettings.WaterDepthLook != null)
                                {
                                    // Clamped so a hand-edited file cannot set a depth outside
                                    // 0..1, for example 1.4 becomes 1.
                                    PoolSettings.WaterDepthLook.Value = Mathf.Clamp01(Parse(parts[1])); applied++;
                                }
                                break;
                            // unknown keywords are ignored
                        }
                    }
                    catch (FormatException e)
                    {
                        // One bad number skips only its line; the rest of the file is still
                        // applied.
                        ModLog.VerboseWarn("WaterLook: line skipped, a number could not be read '" + line + "': " + e.Message);
                    }
                    catch (Exception e)
                    {
                        ModLog.VerboseWarn("WaterLook: line skipped '" + line + "': " + e.Message);
                    }
                }
                ModLog.Info("WaterLook: " + applied + " values from " + source + " applied to the pool water.");
            }
            catch (Exception e)
            {
                // The outer catch keeps the values applied before the failure; the count returned
                // includes them.
                ModLog.Warn("WaterLook: could not apply the look from " + source + ": " + e.Message);
            }
            return applied;
        }

        /// <summary>
        /// Invariant culture, so "0.5" reads the same on a machine whose decimal separator is a
        /// comma.
        /// </summary>
        private static float Parse(string s) { return float.Parse(s, NumberStyles.Float, Inv); }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
