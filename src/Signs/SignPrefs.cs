/*
 * Saves and restores a single preferred SignStyle as one line of text in a fixed file, with
 * SignStyle.Serialize and SignStyle.Parse as the format. In both directions a file-system error
 * becomes a warning and a neutral result rather than an exception.
 */
using System.Collections.Generic;
using BepInEx;
using KydlCore.Common;

namespace WaterAndTarPools.Signs
{
    internal static class SignPrefs
    {
        // One file per install in the BepInEx config folder: not per world, so signing
        // a second pool stamps it with the same look.
        internal static string Path { get { return System.IO.Path.Combine(Paths.ConfigPath, "WaterAndTarPools.SignStyle.txt"); } }

        /// <summary>
        /// Returns the number of characters written, or 0 when an IO or permission error stopped
        /// the write.
        /// </summary>
        internal static int Save(SignStyle style)
        {
            string data = style.Serialize();
            try
            {
                System.IO.File.WriteAllText(Path, data);
                ModLog.Info("SignPrefs: preferred sign style saved to " + Path + " (" + data + ")");
                return data.Length;
            }
            catch (System.IO.IOException ex)
            {
                ModLog.Warn("SignPrefs: could not save the preferred style: " + ex.Message);
            }
            catch (System.UnauthorizedAccessException ex)
            {
                ModLog.Warn("SignPrefs: no permission to save the preferred style: " + ex.Message);
            }
            return 0;
        }

        internal static SignStyle Load()
        {
            // Null means there is no preference, either because the file is absent or because it
            // could not be read; callers then keep their own default.
            if (!System.IO.File.Exists(Path)) { ModLog.Verbose("SignPrefs: no preferred style saved yet (" + Path + ")"); return null; }
            try
            {
                List<string> problems = new List<string>();
                // Trim drops a trailing newline; parse problems never fail the load, they only
                // show up in the log next to the partly restored style.
                SignStyle st = SignStyle.Parse(System.IO.File.ReadAllText(Path).Trim(), problems);
                ModLog.Verbose("SignPrefs: preferred style loaded (" + st + ")"
                    + (problems.Count > 0 ? ", problems: " + string.Join("; ", problems) : ""));
                return st;
            }
            catch (System.IO.IOException ex) { ModLog.Warn("SignPrefs: could not read the preferred style: " + ex.Message); }
            catch (System.UnauthorizedAccessException ex) { ModLog.Warn("SignPrefs: no permission to read the preferred style: " + ex.Message); }
            return null;
        }
    }
}
