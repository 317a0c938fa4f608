// Replacement for DrainTarPit's ModSettings, WaterStyleOption and WaterColour: the companion's own
// settings, bound to its own .cfg (BepInEx/config/com.velvemex.DrainTarPit.cfg) when its plugin
// wakes. WaterAndTarPools reads them and writes the water values into them (its Sync).
using BepInEx.Configuration;
using UnityEngine;

namespace DrainTarPit
{
    public static class ModSettings
    {
        // The companion's master switch, mirrored from [General] Enable so callers read a plain bool.
        public static bool On = true;
        public static ConfigEntry<bool> Enable;

        public static ConfigEntry<bool> AllowWater;
        public static ConfigEntry<float> MinWaterDepth;
        public static ConfigEntry<bool> WaterSplashSound;
        public static ConfigEntry<float> WaterSplashVolume;
        public static ConfigEntry<bool> WaterSlugFlow;

        public static ConfigEntry<float> VolumePerStroke;
        public static ConfigEntry<float> NozzlePressure;
        public static ConfigEntry<int> MaxChainPieces;

        public static ConfigEntry<float> PitFlowBoost;
        public static ConfigEntry<float> PitFlowBoostSeconds;

        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<string> TestOutDir;

        internal static void Bind(ConfigFile c)
        {
            Enable = c.Bind("General", "Enable", true, "Master switch of DrainTarPit: off stops the pump and the pools it feeds.");
            On = Enable.Value;
            Enable.SettingChanged += (s, e) => On = Enable.Value;

            AllowWater = c.Bind("Water", "AllowWater", true, "Allow pumping water (a pool mod such as WaterAndTarPools turns this on and off).");
            MinWaterDepth = c.Bind("Water", "MinWaterDepth", 0.3f, new ConfigDescription("Minimum water depth (m) for a point to count as in water.", new AcceptableValueRange<float>(0.05f, 3f)));
            WaterSplashSound = c.Bind("Water", "WaterSplashSound", true, "Play a splash where pumped water comes down.");
            WaterSplashVolume = c.Bind("Water", "WaterSplashVolume", 0.6f, new ConfigDescription("Volume of the water splash (0 = silent).", new AcceptableValueRange<float>(0f, 1f)));
            WaterSlugFlow = c.Bind("Water", "WaterSlugFlow", true, "Show a slug of water travelling through see-through hoses on every stroke.");

            VolumePerStroke = c.Bind("Pump", "VolumePerStroke", 6f, new ConfigDescription("Liquid moved by one pump stroke (m3).", new AcceptableValueRange<float>(0.05f, 20f)));
            NozzlePressure = c.Bind("Pump", "NozzlePressure", 6f, new ConfigDescription("Speed of the stream leaving the nozzle (m/s).", new AcceptableValueRange<float>(0.5f, 30f)));
            MaxChainPieces = c.Bind("Pump", "MaxChainPieces", 10, new ConfigDescription("Longest hose chain a pump can follow (pieces).", new AcceptableValueRange<int>(1, 64)));

            PitFlowBoost = c.Bind("Pits", "PitFlowBoost", 3f, new ConfigDescription("Flow speed-up of a pit right after a deposit (1 = none).", new AcceptableValueRange<float>(1f, 16f)));
            PitFlowBoostSeconds = c.Bind("Pits", "PitFlowBoostSeconds", 4f, new ConfigDescription("How long the flow speed-up lasts (s).", new AcceptableValueRange<float>(0f, 60f)));

            DebugLog = c.Bind("Debug", "DebugLog", false, "Write trace lines to the log.");
            TestOutDir = c.Bind("Debug", "TestOutDir", "", "Folder for test reports (empty = the BepInEx config folder).");
        }
    }

    // Water looks a pool can take; Game is the game's own ocean look.
    public enum WaterStyleOption
    {
        Game = 0,
        Simple,
        Tropical,
        Lake,
        Ashlands
    }

    // The colour of the water a pump route carries: Body tints the hoses and stream, Glow lights them.
    public class WaterColour
    {
        public string Key = "";
        public Color Body = new Color(0.30f, 0.55f, 0.72f, 1f);
        public Color Glow = Color.black;

        public override string ToString()
        {
            return Key + " body " + Body + " glow " + Glow;
        }
    }
}
