/*
 * Starts the pools add-on for DrainTarPit. Awake sets up logging, text and settings, renames old
 * files and loads the water asset bundle. It then hands DrainTarPit its delegates (deposit, water
 * colour, console commands, splash clip), installs features and applies Harmony patches last.
 * ModSettings binds every config entry and takes defaults for moved entries from the values saved
 * under their old keys. Its Sync copies the water switches into DrainTarPit's own settings
 * whenever they change. Update ticks the pool registry, styles and sign menu each frame, and
 * OnDestroy removes the installer and the patches again.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using DrainTarPit;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Jotunn.Managers;
using KydlCore.Common;
using KydlCore.Core;
using WaterAndTarPools.Bootstrap;
using WaterAndTarPools.Debug;
using WaterAndTarPools.Drain;
using WaterAndTarPools.Signs;
using WaterAndTarPools.Visuals;


namespace WaterAndTarPools
{
    /// <summary>
    /// Water and Tar Pools - the pools part of DrainTarPit: pumped liquid poured into real pools,
    /// the pool sign, fish staying in pools, jumping out of a pool, the water style.
    /// Entry point; loaded by BepInEx after DrainTarPit (hard dependency).
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.velvemex.KydlCore", "1.1.1")]
    [BepInDependency("com.velvemex.DrainTarPit", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony id, so UnpatchSelf in OnDestroy
        /// removes only the patches made under it.
        /// </summary>
        public const string ModGuid = "com.velvemex.WaterAndTarPools";
        public const string ModName = "WaterAndTarPools";
        public const string ModVersion = "2.0.1";

        /// <summary>
        /// LoadBundle matches this against embedded resource names, exactly or as the part after a
        /// dot, and against a file beside the DLL.
        /// </summary>
        public const string BundleName = "waterandtarpools";

        /// <summary>
        /// Set first in Awake so static code can reach the running plugin, for example to start
        /// coroutines through RunCoroutine.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Null when LoadBundle found no bundle; readers must check, as Awake does before loading
        /// the splash clip.
        /// </summary>
        internal static AssetBundle Bundle { get; private set; }

        private Harmony _harmony;
        private ModInstaller _installer;

        private void Awake()
        {
            Instance = this;
            // The debug predicate checks DebugLog for null because ModSettings.Bind runs only a
            // few lines later; until then verbose output counts as off.
            ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
            // Logs the DLL's file write time next to the version, so a log shows which build was
            // running.
            ModLog.Info("WaterAndTarPools " + ModVersion + " loaded (dll built " +
                File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");
            Loc.Register(WtpText.En);
            // Bind runs before OldFiles.Carry so Carry's verbose summary already obeys the
            // DebugLog setting.
            ModSettings.Bind(Config);
            OldFiles.Carry();

            Bundle = LoadBundle();
            // The clip is handed over only when both the bundle and the asset exist; otherwise the
            // "water_splash" key is never set in DrainTarPit's clip table.
            AudioClip waterSplash = Bundle != null ? Bundle.LoadAsset<AudioClip>("assets/audio/water_splash.ogg") : null;
            if (waterSplash != null) PoolHooks.Clips["water_splash"] = waterSplash;
            ModLog.Verbose("Water splash sound " + (waterSplash != null
                ? "handed to DrainTarPit (" + waterSplash.length.ToString("0.00") + " s)"
                : "not in the water bundle - water pours silently"));

            // Hooks into DrainTarPit.
            PoolHooks.PoolsMod = ModName + " " + ModVersion;
            // DrainTarPit calls these delegates, so every pump pour goes through the settings
            // checks in Deposit below before a pool is made.
            PoolHooks.Deposit = Deposit;
            PoolHooks.WaterColourFor = WaterTint.ColourFor;
            PoolVolumeHooks.Install();
            PoolHooks.Commands["ptest"] = args => PoolTests.Run(args);
            // meshdump takes an optional integer first argument and falls back to 6 when it is
            // missing or not a number. For example, "meshdump 3" passes 3 and "meshdump x" passes
            // 6.
            PoolHooks.Commands["meshdump"] = args => DrainTarPit.Debug.DtpCommands.Print(MeshDump.Run(args.Length > 0 && int.TryParse(args[0], out int meshLod) ? meshLod : 6));
            PoolHooks.Commands["cleanpools"] = CleanPools;
            // Sign registration has to wait until the game's prefabs exist.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterSign;

            // The config file's SettingChanged fires for any entry, so every edit refreshes the
            // installer. The null check covers edits after OnDestroy has cleared the field.
            _installer = new ModInstaller(Config);
            bool installed = _installer.Install();
            Config.SettingChanged += (s, e) =>
            {
                if (_installer != null) _installer.Refresh();
            };
            ModLog.Verbose("Plugin: ModInstaller " + (installed ? "installed" : "reported a problem"));

            // Patches come last, after settings and hooks exist, under this mod's id so OnDestroy
            // can remove exactly these.
            _harmony = new Harmony(ModGuid);
            PatchInstaller.Apply(_harmony, Assembly.GetExecutingAssembly());
            ModLog.Info("Hooked into DrainTarPit " + ModVersion + " (deposits, water colour, pool volume hooks, dtp ptest / meshdump / cleanpools)");
        }

        /// <summary>Pool building for a pump (DrainTarPit's PoolHooks.Deposit).</summary>
        private static void Deposit(Vector3 at, Vector3 dir, float volume, PumpLiquid liquid)
        {
            // PoolsOn needs this mod's Enable Mod and Enable Pools as well as DrainTarPit's own
            // master switch; any one off stops the deposit here.
            if (!ModSettings.PoolsOn)
            {
                ModLog.Verbose("Deposit: " + liquid + " not deposited, [General] Enable Mod or [Pools] Enable is off");
                return;
            }
            // Each liquid has its own storage switch: tar reads DepositTar, water reads
            // DepositWater, and any other liquid is never deposited. Example: water with Water
            // Storage off logs and returns, and the pour stays only visual.
            if (!(liquid == PumpLiquid.Tar ? ModSettings.DepositTar.Value : liquid == PumpLiquid.Water && ModSettings.DepositWater.Value))
            {
                ModLog.Verbose("Deposit: " + liquid + " not deposited ([General] Deposit" + liquid + " off), it only pours out visually");
                return;
            }
            // Nozzle position, direction, volume and liquid go on unchanged to the pool code.
            TarPool.DepositAtNozzle(at, dir, volume, liquid);
        }

        /// <summary>"dtp cleanpools [small [&lt;max m&gt;]]" - removes junk pools, or with "small" the small pump pools.</summary>
        private static void CleanPools(string[] args)
        {
            // This is the default cut-off in metres. It is set again when parsing fails, because a
            // failed TryParse leaves maxSmall at 0.
            float maxSmall = 1f;
            // The keyword is compared case-insensitively. Any other first word, or none, removes
            // junk pools and ignores further arguments.
            bool small = args.Length > 0 && args[0].ToLowerInvariant() == "small";
            // A decimal comma is turned into a dot and parsed with the invariant culture, so
            // "small 0,5" and "small 0.5" both give 0.5 under any system locale.
            if (small && args.Length > 1 && !float.TryParse(args[1].Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out maxSmall))
                maxSmall = 1f;
            // The limit is raised to at least 0.01 m, so "small 0" or a negative number still
            // gives a small positive limit. Each returned report line is printed to the console.
            foreach (string line in small ? PoolDebug.RemoveSmallPumpPools(Mathf.Max(0.01f, maxSmall)) : PoolDebug.RemoveJunkPools())
                DrainTarPit.Debug.DtpCommands.Print(line);
        }

        private static void RegisterSign()
        {
            // The handler removes itself first, so a later firing of the event adds no second sign
            // piece.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSign;
            PoolSignPiece.Register();
            PoolSignPlacement.LogTargets();
        }

        // ----- asset bundle -----

        private static AssetBundle LoadBundle()
        {
            // Preferred home: embedded in the DLL.
            Assembly asm = Assembly.GetExecutingAssembly();
            // Manifest resource names usually carry a namespace prefix, hence the match on the
            // exact name or on a dot followed by the name.
            foreach (string resource in asm.GetManifestResourceNames())
                if (resource == BundleName || resource.EndsWith("." + BundleName))
                {
                    // The stream is copied into memory because LoadFromMemory takes a byte array;
                    // a null stream leaves that array empty.
                    using (Stream source = asm.GetManifestResourceStream(resource))
                    using (MemoryStream copy = new MemoryStream())
                    {
                        if (source != null) source.CopyTo(copy);
                        AssetBundle embedded = AssetBundle.LoadFromMemory(copy.ToArray());
                        // If Unity cannot load these bytes, the loop goes on to the next matching
                        // resource and then falls back to the file beside the DLL.
                        if (embedded != null)
                        {
                            ModLog.Info("Water bundle loaded from the DLL (" + embedded.GetAllAssetNames().Length + " assets)");
                            return embedded;
                        }
                    }
                }
            // Fallback: a separate file next to the DLL.
            string path = Path.Combine(Path.GetDirectoryName(asm.Location) ?? "", BundleName);
            if (File.Exists(path))
            {
                AssetBundle fromFile = AssetBundle.LoadFromFile(path);
                if (fromFile != null)
                {
                    ModLog.Info("Water bundle loaded from " + path);
                    return fromFile;
                }
            }
            // Startup goes on with Bundle left null; anything that reads the bundle has to cope
            // with that.
            ModLog.Error("Water bundle '" + BundleName + "' not found: only the Game water style works (Tropical / Lake / Ashlands need it)");
            return null;
        }

        // ----- lifetime -----

        private void OnDestroy()
        {
            // Either field may still be null if Awake stopped before creating it, so both steps
            // are guarded. Clearing the installer also stops the settings handler from refreshing
            // it after uninstall.
            if (_installer != null)
            {
                _installer.Uninstall();
                _installer = null;
            }
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        private void Update()
        {
            // The registry and styles tick every frame, even with pools off. Only the sign menu
            // depends on PoolsOn, and while it is off, Shut is called every frame with its reason
            // text.
            PoolRegistry.Tick();
            PoolStyles.Tick();
            if (!ModSettings.PoolsOn)
            {
                PoolSignMenu.Shut("mod switched off");
                return;
            }
            PoolSignMenu.Tick();
        }

        /// <summary>
        /// Lets static classes without a MonoBehaviour of their own run coroutines on this plugin
        /// through Instance; Unity stops them when this object is destroyed.
        /// </summary>
        internal void RunCoroutine(IEnumerator routine)
        {
            StartCoroutine(routine);
        }
    }

    /// <summary>
    /// A BepInEx configuration manager reads this by field name and sorts entries by Order, higher
    /// first; null keeps its default order.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }

    internal static class ConfigOrder
    {
        /// <summary>
        /// 1000 puts an entry above the others of its section and -1000 below them; Bind uses First
        /// to put Enable Mod at the top of General.
        /// </summary>
        public const int FirstOrder = 1000;
        public const int LastOrder = -1000;

        public static ConfigDescription First(string description) =>
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder });
        public static ConfigDescription Last(string description) =>
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder });
    }

    internal static class ModSettings
    {
        public static ConfigEntry<bool> EnableMod, DepositTar, DepositWater, DebugLog;
        public static ConfigEntry<bool> EffectsEnable, WaterSplashSound, WaterSlugFlow;
        public static ConfigEntry<float> EffectsVolume;
        public static ConfigEntry<bool> PoolsEnable, PoolWalls, PoolOverflow, PoolRimDisappear,
            PoolRunoff, PoolShedFilm, PoolFilmEvaporates, PoolFishStayIn, PoolJumpBoost;
        public static ConfigEntry<float> MinWaterDepth, LiquidCellSize, WaterFlow, WaterPoolSize, PoolJumpHeight;
        public static ConfigEntry<int> PoolJumpPresses;
        public static ConfigEntry<bool> VisualsEnable;
        public static ConfigEntry<float> WaterDepthLook;

        /// <summary>General Enable Mod (this mod) plus DrainTarPit's own master switch.</summary>
        public static bool On => (EnableMod == null || EnableMod.Value) && DrainTarPit.ModSettings.On;
        /// <summary>The pool features themselves: make pools, pool menu, fish and the jump out of pools.</summary>
        public static bool PoolsOn => On && (PoolsEnable == null || PoolsEnable.Value);

        /// <summary>The saved value of a setting before an update, read from the orphaned entries of the config file (true if missing or unreadable).</summary>
        private static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            // OrphanedEntries holds values read from the file that no Bind has claimed yet. It is
            // fetched by reflection, including non-public members, and a missing property or map
            // leaves the result at true.
            PropertyInfo orphans = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            System.Collections.IDictionary map = orphans != null ? orphans.GetValue(c, null) as System.Collections.IDictionary : null;
            // Arguments are section/key pairs tried in order. The first pair that is present with
            // a parseable bool wins, a present but unparseable value moves on to the next pair,
            // and a trailing odd string is ignored. Example: Old(c, "General", "Enable mod",
            // "General", "EnableAll") with only EnableAll = false saved returns false.
            for (int i = 0; map != null && i + 1 < sectionAndKey.Length; i += 2)
            {
                ConfigDefinition definition = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                if (!map.Contains(definition)) continue;
                // The stored value is taken as a string; anything else counts as empty and fails
                // to parse, so the next pair is tried.
                if (bool.TryParse(((map[definition] as string) ?? "").Trim(), out bool value)) return value;
            }
            return true;
        }

        public static void Bind(ConfigFile c)
        {
            // Settings that moved to a new section or key take their default from the old saved
            // value. BepInEx uses a default only while the new key is absent from the file, so the
            // old choice carries over once and later edits stick.
            EnableMod = c.Bind("General", "Enable Mod", Old(c, "General", "Enable mod", "General", "EnableAll"), ConfigOrder.First(
                "Switches the whole mod on / off while playing. Off: pumped liquid only pours out visually, no water pumping, no pool menus or " +
                "sign editing, fish and the jump boost are left to the game. Pools already in the world stay."));
            DepositTar = c.Bind("General", "Tar Storage", Old(c, "General", "DepositTar"),
                "Pumped tar is poured into a real tar pool where the stream from the nozzle lands: it fills the lowest basin around that point " +
                "(a hole dug with the pickaxe, a dip enclosed by walls) up to its rim. The pool slows players, is saved in the world and can be " +
                "pumped again. Off = the tar only pours out visually.");
            DepositWater = c.Bind("General", "Water Storage", Old(c, "General", "DepositWater"),
                "Pumped water is poured into a real water pool where the stream from the nozzle lands (a hole, a moat, a dip enclosed by walls), " +
                "saved in the world and pumpable again. Water that lands in the sea or a lake just joins it. Off = the water only pours out visually.");
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Writes detailed lines about everything this mod does to the BepInEx log (for bug reports). Leave off while playing normally.");

            EffectsEnable = c.Bind("General", "Enable Effects", Old(c, "Effects", "Enable"),
                "Sounds and moving water effects of this mod (the water splash, the water slug in the hoses). Off = water pours silently and no slug is shown.");
            // The range goes into the entry's description, so BepInEx clamps values outside it; a
            // value of 1.5, for example, becomes 1.
            EffectsVolume = c.Bind("Effects", "EffectsVolume", 0.6f, new ConfigDescription(
                "Volume of the water splash (0 = silent). The pump sounds have their own volume in DrainTarPit.",
                new AcceptableValueRange<float>(0f, 1f)));
            WaterSplashSound = c.Bind("Effects", "WaterSplashSound", true,
                "Play a water splash where the pumped water comes down. Off = water pours silently.");
            WaterSlugFlow = c.Bind("Effects", "WaterSlugFlow", true,
                "Show a slug of water travelling through see-through hoses on every pump stroke (its speed is DrainTarPit's LiquidFlowSpeed).");

            PoolsEnable = c.Bind("General", "Enable Pools", Old(c, "Pools", "Enable"),
                "The pools: pumped liquid is poured into real pools, the pool sign menu, fish that stay in a water pool, the jump out of a pool. Off = none of these; pools already in the world stay as they are.");
            MinWaterDepth = c.Bind("Pools", "MinWaterDepth", 0.3f, new ConfigDescription(
                "Minimum water depth (m) at the strainer tip for it to count as 'in water'.",
                new AcceptableValueRange<float>(0.05f, 3f)));
            PoolWalls = c.Bind("Pools", "PoolWalls", true,
                "Built pieces (stone / wood walls, floors, ...) hold the liquid of the pools the pump makes, like terrain does: " +
                "a ring of walls fills up to the lowest point of its rim. Pieces of DrainTarPit, players and items are ignored; " +
                "a roof floating over the pool does not count.");
            PoolRimDisappear = c.Bind("Pools", "PoolRimDisappear", true,
                "The rim is the lowest point of the walls / ground around a pool. On: the liquid rises to the rim and never higher; whatever " +
                "would run over it disappears right there. Off: the liquid runs over the rim (see PoolOverflow).");
            PoolOverflow = c.Bind("Pools", "PoolOverflow", true,
                "Only with PoolRimDisappear off: liquid running over the rim fills whatever basin lies behind it (up to 3 more); " +
                "what finds no basin runs off. Off = it just runs off.");
            PoolRunoff = c.Bind("Pools", "PoolRunoff", true,
                "When the liquid reaches the edge of a pool's grid and the ground goes on downhill (a long moat, a ditch) it continues " +
                "into the next pool beyond the edge (at most 6 in a row), so a moat longer than one pool fills end to end. On flat ground it runs off.");
            PoolShedFilm = c.Bind("Pools", "PoolShedFilm", true,
                "Liquid thinner than 5 cm (a film) on the outside of walls or on a slope slides off quickly instead of lingering. Off = the game's own slow spreading.");
            PoolFilmEvaporates = c.Bind("Pools", "PoolFilmEvaporates", true,
                "With PoolShedFilm: a film lying flat with nothing deeper next to it evaporates in a second or two. Off = such films stay.");
            PoolFishStayIn = c.Bind("Pools", "PoolFishStayIn", true,
                "Fish in a water pool stay in its water: they turn back at the walls and cannot jump out. Fish in the sea / lakes are never touched.");
            PoolJumpBoost = c.Bind("Pools", "PoolJumpBoost", true,
                "Getting out of a pool (water or tar): close to its edge (within 2 m), pressing Jump PoolJumpPresses times within 3 seconds " +
                "lifts you PoolJumpHeight m up and towards the edge.");
            PoolJumpPresses = c.Bind("Pools", "PoolJumpPresses", 3, new ConfigDescription(
                "Jump presses within 3 seconds at the edge of a pool that give the lift (PoolJumpBoost).",
                new AcceptableValueRange<int>(1, 6)));
            PoolJumpHeight = c.Bind("Pools", "PoolJumpHeight", 2f, new ConfigDescription(
                "How high (m) the lift out of a pool takes your feet (PoolJumpBoost).",
                new AcceptableValueRange<float>(0.5f, 5f)));
            // WaterPoolSize and LiquidCellSize get no change handler below; their descriptions say
            // they are read when the world loads.
            WaterPoolSize = c.Bind("Pools", "WaterPoolSize", 24f, new ConfigDescription(
                "Side length (m) of one pool grid. Bigger pools hold longer moats in one piece but cost more simulation time. " +
                "Read when the world loads; pools that already exist keep their size.",
                new AcceptableValueRange<float>(8f, 48f)));
            LiquidCellSize = c.Bind("Pools", "LiquidCellSize", 0.25f, new ConfigDescription(
                "Size (m) of one grid cell of a pool (tar and water). The liquid surface ends at a grid point, so smaller = it reaches the walls " +
                "more closely, at more simulation time. Read when the world loads; pools that already exist keep their size.",
                new AcceptableValueRange<float>(0.15f, 0.5f)));
            WaterFlow = c.Bind("Pools", "WaterFlow", 4f, new ConfigDescription(
                "How freely water runs compared with tar: 1 = as thick as tar, 4 = about twice as fast, 16 = about four times.",
                new AcceptableValueRange<float>(1f, 64f)));

            VisualsEnable = c.Bind("General", "Enable Visuals", Old(c, "Visuals", "Enable"),
                "How pool water looks: uses the WaterDepthLook below. Off = pool water uses the built-in default look.");
            WaterDepthLook = c.Bind("Visuals", "WaterDepthLook", 0.15f, new ConfigDescription(
                "Game water style only: how deep the water looks (0 = shallow, calm and clear like the shore, 1 = open sea). Applies live.",
                new AcceptableValueRange<float>(0f, 1f)));

            // Hand the values to DrainTarPit and keep them in sync.
            Sync();
            // Enable Mod, MinWaterDepth and every effects setting re-run Sync, so DrainTarPit's
            // copies follow live edits. DepositTar and DepositWater need no handler because
            // Deposit reads them on each call.
            EnableMod.SettingChanged += (s, e) =>
            {
                Sync();
                ModLog.Info("Config: Enable Mod = " + EnableMod.Value);
            };
            MinWaterDepth.SettingChanged += (s, e) => Sync();
            EffectsEnable.SettingChanged += (s, e) => Sync();
            // Turning pools off closes an open sign menu at once. Water pumping is not tied to
            // this switch, since Sync copies On rather than PoolsOn.
            PoolsEnable.SettingChanged += (s, e) => { if (!PoolsOn) PoolSignMenu.Shut("pools switched off"); };
            // Visual settings only ask PoolWater for a redraw; nothing is copied to DrainTarPit.
            VisualsEnable.SettingChanged += (s, e) => PoolWater.RequestRefresh();
            WaterSplashSound.SettingChanged += (s, e) => Sync();
            EffectsVolume.SettingChanged += (s, e) => Sync();
            WaterSlugFlow.SettingChanged += (s, e) => Sync();
            WaterDepthLook.SettingChanged += (s, e) => PoolWater.RequestRefresh();
            // The Tunable fields are static readonly initialisers, which C# runs before Bind first
            // reads them, so these handlers attach to existing objects.
            WaterStyle.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: WaterStyle = " + WaterStyle.Value + ", water pools redraw");
                PoolWater.RequestRefresh();
            };
            PoolMeshFix.SettingChanged += (s, e) => PoolMesh.Refresh();
            PoolMeshReach.SettingChanged += (s, e) => PoolMesh.Refresh();
            // BrightnessChanged returns the number of signs redrawn, which goes into the log line.
            SignBoardBrightness.SettingChanged += (s, e) =>
                ModLog.Verbose("Config: SignBoardBrightness = " + SignBoardBrightness.Value + ", " +
                    PoolSign.BrightnessChanged() + " sign(s) redrawn");
            SignTextBrightness.SettingChanged += (s, e) =>
                ModLog.Verbose("Config: SignTextBrightness = " + SignTextBrightness.Value + ", " +
                    PoolSign.BrightnessChanged() + " sign(s) redrawn");
            // Changing WaterFlow is passed to the pool code as soon as it happens.
            WaterFlow.SettingChanged += (s, e) => TarPool.ApplyWaterFlow();
            // Applies the current mesh settings once, because their change handlers only fire on
            // later edits.
            PoolMesh.Refresh();
            ModLog.Verbose("ModSettings: bound (Enable Mod " + EnableMod.Value + ", debug log " + DebugLog.Value + ")");
        }

        /// <summary>Hands the mod's switches to DrainTarPit: water pumping switch, the depth filter and the effects. Returns 1 when water pumping is on, else 0.</summary>
        internal static int Sync()
        {
            // Water pumping follows On, which is this mod's switch plus DrainTarPit's master
            // switch, so turning off only Enable Pools still lets the pump draw water.
            DrainTarPit.ModSettings.AllowWater.Value = On;
            DrainTarPit.ModSettings.MinWaterDepth.Value = MinWaterDepth.Value;
            // Splash and slug are on only when both Enable Effects and their own switch are on;
            // Enable Effects off with WaterSplashSound on gives false. The log line below shows
            // the per-feature values, not these combined ones.
            DrainTarPit.ModSettings.WaterSplashSound.Value = EffectsEnable.Value && WaterSplashSound.Value;
            DrainTarPit.ModSettings.WaterSplashVolume.Value = EffectsVolume.Value;
            DrainTarPit.ModSettings.WaterSlugFlow.Value = EffectsEnable.Value && WaterSlugFlow.Value;
            ModLog.Verbose("ModSettings: DrainTarPit water values set (water pumping " + (On ? "on" : "off") +
                ", min depth " + MinWaterDepth.Value.ToString("0.00") + " m, splash " + WaterSplashSound.Value +
                " at " + EffectsVolume.Value.ToString("0.00") + ", water slug " + WaterSlugFlow.Value + ")");
            // Reads back the value just written to DrainTarPit rather than On and turns it into 1
            // or 0.
            return DrainTarPit.ModSettings.AllowWater.Value ? 1 : 0;
        }

        public static readonly Tunable<WaterStyleOption> WaterStyle = new Tunable<WaterStyleOption>("Visuals", "WaterStyle", WaterStyleOption.Game,
            "Water style of pools when no admin world style and no personal style is set.");
        public static readonly Tunable<bool> PoolMeshFix = new Tunable<bool>("Visuals", "PoolMeshFix", true,
            "Dry grid points near the water are put at the water level (no water sheet hanging on the walls).");
        public static readonly Tunable<int> PoolMeshReach = new Tunable<int>("Visuals", "PoolMeshReach", 6, 1, 20,
            "PoolMeshFix: how many grid cells away from a wet point a dry point is still put at the water level.");
        public static readonly Tunable<float> SignBoardBrightness = new Tunable<float>("Visuals", "SignBoardBrightness", 1.5f, 0.1f, 4f,
            "Pool sign: brightness of the wooden board.");
        public static readonly Tunable<float> SignTextBrightness = new Tunable<float>("Visuals", "SignTextBrightness", 1.2f, 0.1f, 4f,
            "Pool sign: brightness of the name's colours.");
        public static readonly Tunable<float> PoolFilmDepth = new Tunable<float>("Pools", "PoolFilmDepth", 0.05f, 0f, 1f,
            "Depth (m) below which liquid counts as a thin film for PoolShedFilm.");
    }
}
