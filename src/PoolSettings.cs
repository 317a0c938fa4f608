/*
 * Declares the mod's settings, binds them to the BepInEx config file and mirrors the water values
 * into DrainTarPit's ModSettings. Bind must run once before anything reads the ConfigEntry fields,
 * which stay null until then; Plugin.Awake calls it first. The Tunable fields are created with the
 * class and are not bound in Bind, only given change handlers there. After binding, change
 * handlers keep DrainTarPit in step through Sync or redraw pools, meshes and signs.
 */
using BepInEx.Configuration;
using DrainTarPit;
using UnityEngine;
using WaterAndTarPools.Logging;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools
{
    internal static class PoolSettings
    {
        /// <summary>
        /// Master switch; On combines it with DrainTarPit's own switch.
        /// </summary>
        public static ConfigEntry<bool> EnableAll;
        /// <summary>
        /// Read by Plugin.Deposit on every deposit, so a change applies to the next pour without
        /// any handler.
        /// </summary>
        public static ConfigEntry<bool> DepositTar;
        public static ConfigEntry<bool> DepositWater;
        public static ConfigEntry<bool> DebugLog;

        // Effects - water splash sound
        public static ConfigEntry<float> EffectsVolume;
        public static ConfigEntry<bool> WaterSplashSound;
        public static ConfigEntry<bool> WaterSlugFlow;

        // Pools
        public static ConfigEntry<float> MinWaterDepth;
        public static ConfigEntry<bool> PoolWalls;
        public static ConfigEntry<bool> PoolOverflow;
        public static ConfigEntry<bool> PoolRimDisappear;
        public static ConfigEntry<bool> PoolRunoff;
        public static ConfigEntry<bool> PoolShedFilm;
        public static ConfigEntry<bool> PoolFilmEvaporates;
        public static ConfigEntry<bool> PoolFishStayIn;
        public static ConfigEntry<bool> PoolJumpBoost;
        /// <summary>
        /// Limited to 1 to 6 presses by its acceptable range.
        /// </summary>
        public static ConfigEntry<int> PoolJumpPresses;
        public static ConfigEntry<float> PoolJumpHeight;
        public static ConfigEntry<float> LiquidCellSize;
        public static ConfigEntry<float> WaterFlow;
        public static ConfigEntry<float> WaterPoolSize;

        // Visuals
        public static ConfigEntry<float> WaterDepthLook;
        /// <summary>
        /// Defaults to F9; the description names None as the way to have no menu.
        /// </summary>
        public static ConfigEntry<KeyCode> PoolMenuKey;

        /// <summary>
        /// A change redraws the water pools through PoolWater.RequestRefresh, with a verbose log
        /// line.
        /// </summary>
        public static readonly Tunable<WaterStyleOption> WaterStyle = new Tunable<WaterStyleOption>("Visuals", "WaterStyle", WaterStyleOption.Game,
            "Water style of pools when no admin world style and no personal style is set.");
        public static readonly Tunable<bool> PoolMeshFix = new Tunable<bool>("Visuals", "PoolMeshFix", true,
            "Dry grid points near the water are put at the water level (no water sheet hanging on the walls).");
        /// <summary>
        /// Default reach is 6 cells; a change of this or of PoolMeshFix reruns PoolMesh.Refresh.
        /// </summary>
        public static readonly Tunable<int> PoolMeshReach = new Tunable<int>("Visuals", "PoolMeshReach", 6,
            "PoolMeshFix: how many grid cells away from a wet point a dry point is still put at the water level.");
        /// <summary>
        /// Both brightness changes redraw the signs through PoolSign.BrightnessChanged and log how
        /// many were redrawn.
        /// </summary>
        public static readonly Tunable<float> SignBoardBrightness = new Tunable<float>("Visuals", "SignBoardBrightness", 1.5f,
            "Pool sign: brightness of the wooden board.");
        public static readonly Tunable<float> SignTextBrightness = new Tunable<float>("Visuals", "SignTextBrightness", 1.2f,
            "Pool sign: brightness of the name's colours.");
        /// <summary>
        /// The description's 5 cm film in PoolShedFilm matches this 0.05 m default; Bind attaches
        /// no change handler to it.
        /// </summary>
        public static readonly Tunable<float> PoolFilmDepth = new Tunable<float>("Pools", "PoolFilmDepth", 0.05f,
            "Depth (m) below which liquid counts as a thin film for PoolShedFilm.");

        public static bool On
        {
            // A null EnableAll, before Bind has run, counts as enabled, so early callers depend
            // only on ModSettings.On; after Bind both must be true, e.g. EnableAll true with
            // ModSettings.On false gives false.
            get { return (EnableAll == null || EnableAll.Value) && ModSettings.On; }
        }

        /// <summary>
        /// Binds every ConfigEntry field, syncs DrainTarPit once, then attaches the change handlers
        /// and refreshes the pool meshes. Handlers are added on each call, so a second call would
        /// run each of them twice per change.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            EnableAll = c.Bind("General", "EnableAll", true,
                "Switches the whole mod on / off while playing. Off: pumped liquid only pours out visually, no water pumping, "
              + "no pool menus or sign editing, fish and the jump boost are left to the game. Pools already in the world "
              + "stay.");
            DepositTar = c.Bind("General", "DepositTar", true,
                "Pumped tar is poured into a real tar pool where the stream from the nozzle lands: it fills the "
              + "lowest basin around that point (a hole dug with the pickaxe, a dip enclosed by walls) up to its "
              + "rim. The pool slows players, is saved in the world and can be pumped again. Off = the tar only "
              + "pours out visually.");
            DepositWater = c.Bind("General", "DepositWater", true,
                "Pumped water is poured into a real water pool where the stream from the nozzle lands (a hole, a "
              + "moat, a dip enclosed by walls), saved in the world and pumpable again. Water that lands in the "
              + "sea or a lake just joins it. Off = the water only pours out visually.");
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Writes detailed lines about everything this mod does to the BepInEx log (for bug reports). "
              + "Leave off while playing normally.");

            // Values outside 0 to 1 are clamped by the acceptable range.
            EffectsVolume = c.Bind("Effects", "EffectsVolume", 0.6f, new ConfigDescription(
                "Volume of the water splash (0 = silent). The pump sounds have their own volume in DrainTarPit.",
                new AcceptableValueRange<float>(0f, 1f)));
            WaterSplashSound = c.Bind("Effects", "WaterSplashSound", true,
                "Play a water splash where the pumped water comes down. Off = water pours silently.");
            WaterSlugFlow = c.Bind("Effects", "WaterSlugFlow", true,
                "Show a slug of water travelling through see-through hoses on every pump stroke (its speed is DrainTarPit's LiquidFlowSpeed).");

            // The range keeps the depth between 0.05 and 3 m before Sync hands it to DrainTarPit.
            MinWaterDepth = c.Bind("Pools", "MinWaterDepth", 0.3f, new ConfigDescription(
                "Minimum water depth (m) at the strainer tip for it to count as 'in water'.",
                new AcceptableValueRange<float>(0.05f, 3f)));

            PoolWalls = c.Bind("Pools", "PoolWalls", true,
                "Built pieces (stone / wood walls, floors, ...) hold the liquid of the pools the pump makes, like "
              + "terrain does: a ring of walls fills up to the lowest point of its rim. Pieces of DrainTarPit, "
              + "players and items are ignored; a roof floating over the pool does not count.");
            PoolRimDisappear = c.Bind("Pools", "PoolRimDisappear", true,
                "The rim is the lowest point of the walls / ground around a pool. On: the liquid rises to the rim and never "
              + "higher; whatever would run over it disappears right there. Off: the liquid runs over the rim (see PoolOverflow).");
            PoolOverflow = c.Bind("Pools", "PoolOverflow", true,
                "Only with PoolRimDisappear off: liquid running over the rim fills whatever basin lies behind it (up to 3 more); "
              + "what finds no basin runs off. Off = it just runs off.");
            PoolRunoff = c.Bind("Pools", "PoolRunoff", true,
                "When the liquid reaches the edge of a pool's grid and the ground goes on downhill (a long moat, a ditch) "
              + "it continues into the next pool beyond the edge (at most 6 in a row), so a moat longer than one pool "
              + "fills end to end. On flat ground it runs off.");
            PoolShedFilm = c.Bind("Pools", "PoolShedFilm", true,
                "Liquid thinner than 5 cm (a film) on the outside of walls or on a slope slides off quickly instead of "
              + "lingering. Off = the game's own slow spreading.");
            PoolFilmEvaporates = c.Bind("Pools", "PoolFilmEvaporates", true,
                "With PoolShedFilm: a film lying flat with nothing deeper next to it evaporates in a second or two. "
              + "Off = such films stay.");
            PoolFishStayIn = c.Bind("Pools", "PoolFishStayIn", true,
                "Fish in a water pool stay in its water: they turn back at the walls and cannot jump out. "
              + "Fish in the sea / lakes are never touched.");
            PoolJumpBoost = c.Bind("Pools", "PoolJumpBoost", true,
                "Getting out of a pool (water or tar): close to its edge (within 2 m), pressing Jump "
              + "PoolJumpPresses times within 3 seconds lifts you PoolJumpHeight m up and towards the edge.");
            PoolJumpPresses = c.Bind("Pools", "PoolJumpPresses", 3, new ConfigDescription(
                "Jump presses within 3 seconds at the edge of a pool that give the lift (PoolJumpBoost).",
                new AcceptableValueRange<int>(1, 6)));
            PoolJumpHeight = c.Bind("Pools", "PoolJumpHeight", 2f, new ConfigDescription(
                "How high (m) the lift out of a pool takes your feet (PoolJumpBoost).",
                new AcceptableValueRange<float>(0.5f, 5f)));
            // No change handler is attached to this or to LiquidCellSize, in line with both being
            // read when the world loads.
            WaterPoolSize = c.Bind("Pools", "WaterPoolSize", 24f, new ConfigDescription(
                "Side length (m) of one pool grid. Bigger pools hold longer moats in one piece but cost more simulation "
              + "time. Read when the world loads; pools that already exist keep their size.",
                new AcceptableValueRange<float>(8f, 48f)));
            LiquidCellSize = c.Bind("Pools", "LiquidCellSize", 0.25f, new ConfigDescription(
                "Size (m) of one grid cell of a pool (tar and water). The liquid surface ends at a grid point, so "
              + "smaller = it reaches the walls more closely, at more simulation time. Read when the world loads; "
              + "pools that already exist keep their size.",
                new AcceptableValueRange<float>(0.15f, 0.5f)));
            // Unlike the two sizes, a change applies at once through TarPool.ApplyWaterFlow.
            WaterFlow = c.Bind("Pools", "WaterFlow", 4f, new ConfigDescription(
                "How freely water runs compared with tar: 1 = as thick as tar, 4 = about twice as fast, 16 = about four times.",
                new AcceptableValueRange<float>(1f, 64f)));

            // When changed it only redraws water through PoolWater.RequestRefresh; it is not
            // passed to DrainTarPit.
            WaterDepthLook = c.Bind("Visuals", "WaterDepthLook", 0.15f, new ConfigDescription(
                "Game water style only: how deep the water looks (0 = shallow, calm and clear like the shore, 1 = open sea). "
              + "Applies live.",
                new AcceptableValueRange<float>(0f, 1f)));
            PoolMenuKey = c.Bind("Visuals", "PoolMenuKey", KeyCode.F9,
                "Opens / closes the pool menu: the world water style (server admins), and every pool with a named pool "
              + "sign (position, closest portal) with your own water style for it (only on your screen). None = no menu.");

            // The first Sync runs before any handler exists, so DrainTarPit starts from this mod's
            // values rather than its own.
            Sync();
            // EnableAll needs a Sync because DrainTarPit's AllowWater is derived from On.
            EnableAll.SettingChanged += (s, e) => { Sync(); ModLog.Info("Config: EnableAll = " + EnableAll.Value); };
            // Each value copied by Sync re-syncs on change; the pool switches such as PoolWalls or
            // PoolRunoff get no handler here.
            MinWaterDepth.SettingChanged += (s, e) => Sync();
            WaterSplashSound.SettingChanged += (s, e) => Sync();
            EffectsVolume.SettingChanged += (s, e) => Sync();
            WaterSlugFlow.SettingChanged += (s, e) => Sync();
            WaterDepthLook.SettingChanged += (s, e) => PoolWater.RequestRefresh();
            WaterStyle.SettingChanged += (s, e) => { ModLog.Verbose("Config: WaterStyle = " + WaterStyle.Value + ", water pools redraw"); PoolWater.RequestRefresh(); };
            PoolMeshFix.SettingChanged += (s, e) => Visuals.PoolMesh.Refresh();
            PoolMeshReach.SettingChanged += (s, e) => Visuals.PoolMesh.Refresh();
            SignBoardBrightness.SettingChanged += (s, e) => ModLog.Verbose("Config: SignBoardBrightness = " + SignBoardBrightness.Value + ", " + Signs.PoolSign.BrightnessChanged() + " sign(s) redrawn");
            SignTextBrightness.SettingChanged += (s, e) => ModLog.Verbose("Config: SignTextBrightness = " + SignTextBrightness.Value + ", " + Signs.PoolSign.BrightnessChanged() + " sign(s) redrawn");
            WaterFlow.SettingChanged += (s, e) => Drain.TarPool.ApplyWaterFlow();
            // Runs PoolMesh.Refresh once so the mesh settings take effect from the start, not only
            // after a change.
            Visuals.PoolMesh.Refresh();
            ModLog.Verbose("PoolSettings: bound (EnableAll " + EnableAll.Value + ", debug log " + DebugLog.Value + ")");
        }

        // writes the water values into DrainTarPit's own settings; returns 1 while water pumping is allowed
        internal static int Sync()
        {
            // AllowWater follows On, so EnableAll off or DrainTarPit's own switch off stops water
            // pumping.
            ModSettings.AllowWater.Value = On;
            ModSettings.MinWaterDepth.Value = MinWaterDepth.Value;
            ModSettings.WaterSplashSound.Value = WaterSplashSound.Value;
            ModSettings.WaterSplashVolume.Value = EffectsVolume.Value;
            ModSettings.WaterSlugFlow.Value = WaterSlugFlow.Value;
            ModLog.Verbose("PoolSettings: DrainTarPit water values set (water pumping " + (On ? "on" : "off")
                + ", min depth " + MinWaterDepth.Value.ToString("0.00") + " m, splash "
                + WaterSplashSound.Value + " at " + EffectsVolume.Value.ToString("0.00") + ", water slug "
                + WaterSlugFlow.Value + ")");
            // The result is read back from DrainTarPit: with On false AllowWater is false and 0
            // comes back, otherwise 1.
            return ModSettings.AllowWater.Value ? 1 : 0;
        }
    }
}
