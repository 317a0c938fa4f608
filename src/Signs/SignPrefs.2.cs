/*
 * Keeps one preferred sign style as text in a single file in the config folder, shared by every
 * world. Save serializes the style and writes it, and Load reads and parses the same path, so what
 * one writes the other reads. IO and permission errors are logged, not thrown: Save then returns 0
 * and Load returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Signs
{
    /// <summary>The preferred sign style, kept in a file of its own in the config folder.</summary>
    internal static class SignPrefs
    {
        internal static string Path => System.IO.Path.Combine(Paths.ConfigPath, "WaterAndTarPools.SignStyle.txt");

        /// <summary>Writes the preferred style; returns the length of what was saved, 0 on failure.</summary>
        internal static int Save(SignStyle style)
        {
            // Serialized outside the try, so an exception from Serialize is not caught here.
            string text = style.Serialize();
            try
            {
                // WriteAllText replaces any earlier file whole.
                File.WriteAllText(Path, text);
                ModLog.Info("SignPrefs: preferred sign style saved to " + Path + " (" + text + ")");
                return text.Length;
            }
            catch (IOException ex) { ModLog.Warn("SignPrefs: could not save the preferred style: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { ModLog.Warn("SignPrefs: no permission to save the preferred style: " + ex.Message); }
            return 0;
        }

        internal static SignStyle Load()
        {
            // A missing file is the normal first-run case, so it is logged only as verbose.
            if (!File.Exists(Path)) { ModLog.Verbose("SignPrefs: no preferred style saved yet (" + Path + ")"); return null; }
            try
            {
                var warnings = new List<string>();
                // Trim drops surrounding whitespace and line breaks. Problems Parse reports into
                // warnings are only logged, and the parsed style is still returned.
                SignStyle style = SignStyle.Parse(File.ReadAllText(Path).Trim(), warnings);
                ModLog.Verbose("SignPrefs: preferred style loaded (" + style + ")" + (warnings.Count > 0 ? ", problems: " + string.Join("; ", warnings) : ""));
                return style;
            }
            catch (IOException ex) { ModLog.Warn("SignPrefs: could not read the preferred style: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { ModLog.Warn("SignPrefs: no permission to read the preferred style: " + ex.Message); }
            return null;
        }
    }
}
