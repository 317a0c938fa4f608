/*
 * Renames three leftover config entries from the companion's old names to this mod's names, and
 * returns how many were moved. Carry calls Move once per entry. Move skips an entry when the old
 * one is missing or the new one already exists, so an existing new file is never overwritten. It
 * reports IO and permission failures as warnings and returns 0 rather than throwing.
 */
using System.IO;
using KydlCore.Common;

namespace WaterAndTarPools
{
    // Files and folders in the config folder carried over from the old DrainTarPit names to this mod's names.
    internal static class OldFiles
    {
        internal static int Carry()
        {
            var moved = 0;
            moved += Move("DrainTarPit.WaterLook.txt", "WaterAndTarPools.WaterLook.txt", false);
            moved += Move("DrainTarPit.SignStyle.txt", "WaterAndTarPools.SignStyle.txt", false);
            // This entry is a folder, so the folder flag switches both the existence checks and
            // the move from File to Directory.
            moved += Move("DrainTarPit.PoolStyles", "WaterAndTarPools.PoolStyles", true);
            ModLog.Verbose("OldFiles: " + moved + " file(s) / folder(s) carried over from the DrainTarPit names");
            return moved;
        }

        private static int Move(string oldName, string newName, bool folder)
        {
            var oldPath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, oldName);
            var newPath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, newName);
            // After one successful move the old path is gone, so a second Carry returns 0 for that
            // entry.
            if (folder ? !Directory.Exists(oldPath) || Directory.Exists(newPath) : !File.Exists(oldPath) || File.Exists(newPath))
            {
                if (WaterAndTarPools.Core.RuleLog.IsOn()) ModLog.Verbose($"OldFiles.Move: returns 0 (line 30) - inputs (oldName={oldName}, newName={newName}, folder={folder})");
                return 0;
            }

            try
            {
                if (folder) Directory.Move(oldPath, newPath); else File.Move(oldPath, newPath);
                ModLog.Info("OldFiles: " + oldName + " renamed to " + newName);
                return 1;
            }
            catch (IOException ex)
            {
                ModLog.Warn("OldFiles: " + oldName + " could not be renamed to " + newName + ": " + ex.Message);
                return 0;
            }
            catch (System.UnauthorizedAccessException ex)
            {
                ModLog.Warn("OldFiles: no permission to rename " + oldName + ": " + ex.Message);
                return 0;
            }
        }
    }
}
