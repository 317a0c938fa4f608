/*
 * Renames this mod's files and style folder in the BepInEx config folder from their DrainTarPit
 * names, then logs how many moved. Carry makes three Move calls, and each returns 1 or 0, so the
 * sum is the count. A rename runs only when the old entry exists and the new one does not. After
 * the first start it does nothing, and a file the user already made under the new name wins.
 */
using System.IO;
using BepInEx;
using KydlCore.Common;

namespace WaterAndTarPools
{
    /// <summary>
    /// Carries this mod's files over from their DrainTarPit names to the new names
    /// ("WaterAndTarPools.WaterLook.txt", "WaterAndTarPools.SignStyle.txt",
    /// the "WaterAndTarPools.PoolStyles" folder), never overwriting files that already exist under the new names.
    /// </summary>
    internal static class OldFiles
    {
        internal static int Carry()
        {
            int moved = 0;
            moved += Move("DrainTarPit.WaterLook.txt", "WaterAndTarPools.WaterLook.txt", false);
            moved += Move("DrainTarPit.SignStyle.txt", "WaterAndTarPools.SignStyle.txt", false);
            moved += Move("DrainTarPit.PoolStyles", "WaterAndTarPools.PoolStyles", true);
            ModLog.Verbose("OldFiles: " + moved + " file(s) / folder(s) carried over from the DrainTarPit names");
            return moved;
        }

        private static int Move(string oldName, string newName, bool folder)
        {
            string source = Path.Combine(Paths.ConfigPath, oldName);
            string target = Path.Combine(Paths.ConfigPath, newName);
            try
            {
                // The folder flag picks Directory or File checks. Example: no
                // DrainTarPit.SignStyle.txt, or an existing WaterAndTarPools.SignStyle.txt,
                // returns 0 untouched.
                if (folder ? !Directory.Exists(source) || Directory.Exists(target)
                          : !File.Exists(source) || File.Exists(target))
                    return 0;
                if (folder) Directory.Move(source, target);
                else File.Move(source, target);
                ModLog.Info("OldFiles: " + oldName + " renamed to " + newName);
                return 1;
            }
            catch (IOException e)
            {
                // IO and permission failures are logged and counted as 0, so one failed rename
                // stops neither the others nor plugin startup.
                ModLog.Warn("OldFiles: " + oldName + " could not be renamed to " + newName + ": " + e.Message);
                return 0;
            }
            catch (System.UnauthorizedAccessException e)
            {
                ModLog.Warn("OldFiles: no permission to rename " + oldName + ": " + e.Message);
                return 0;
            }
        }
    }
}
