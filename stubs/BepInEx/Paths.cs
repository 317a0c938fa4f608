// Stand-in for BepInEx's BepInEx.Paths: the game root and the BepInEx folders under it. They start
// at the running program's folder; the stand-in-only SetGameRoot moves them (tests use a temp dir).
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths()
        {
            SetGameRoot(AppContext.BaseDirectory);
        }

        // Stand-in only: puts every path under dir and creates the folders, so the mod's files
        // (config, styles, test reports) land in a writable place.
        public static void SetGameRoot(string dir)
        {
            GameRootPath = Path.GetFullPath(dir);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}
