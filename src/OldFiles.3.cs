/*
 * Renames two files and one folder in the BepInEx config folder from their DrainTarPit names to
 * the WaterAndTarPools names, then logs and returns how many were renamed (0 to 3). Each item is
 * left alone when the old one is missing or the new name already exists, so settings kept under
 * the new name are never overwritten and a later call renames nothing.
 */
using System;
using System.IO;
using BepInEx;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools
{
    internal static class OldFiles
    {
        internal static int Carry()
        {
            int n = 0;
            n += Move("DrainTarPit.WaterLook.txt", "WaterAndTarPools.WaterLook.txt", false);
            n += Move("DrainTarPit.SignStyle.txt", "WaterAndTarPools.SignStyle.txt", false);
            n += Move("DrainTarPit.PoolStyles", "WaterAndTarPools.PoolStyles", true);
            ModLog.Verbose("OldFiles: " + n + " file(s) / folder(s) carried over from the DrainTarPit names");
            return n;
        }

        private static int Move(string oldName, string newName, bool folder)
        {
            string from = Path.Combine(Paths.ConfigPath, oldName);
            string to = Path.Combine(Paths.ConfigPath, newName);
            try
            {
                bool exists = folder ? Directory.Exists(from) : File.Exists(from);
                bool taken = folder ? Directory.Exists(to) : File.Exists(to);
                // Either case counts 0: there is nothing to carry over, or the item under the new
                // name is kept as it is.
                if (!exists || taken)
                    return 0;
                if (folder)
                    Directory.Move(from, to);
                else
                    File.Move(from, to);
                ModLog.Info("OldFiles: " + oldName + " renamed to " + newName);
                return 1;
            }
            catch (IOException ex)
            {
                ModLog.Warn("OldFiles: " + oldName + " could not be renamed to " + newName + ": " + ex.Message);
                return 0;
            }
            catch (UnauthorizedAccessException ex)
            {
                ModLog.Warn("OldFiles: no permission to rename " + oldName + ": " + ex.Message);
                return 0;
            }
        }
    }
}
