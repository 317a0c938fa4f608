/*
 * Declares every config entry for the pool, effect and visual switches, binds them to the BepInEx
 * config file and keeps the pump add-on's water settings in step with them. Bind must run once
 * with the mod's ConfigFile. It binds the entries, seeding renamed switches from their old
 * orphaned values through Old. It then calls Sync to copy the water values into
 * DrainTarPit.ModSettings, and hooks SettingChanged handlers so later edits re-sync or redraw
 * pools, meshes and signs. The On and PoolsOn gates read these entries together with DrainTarPit's
 * own switch.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using KydlCore.Common;
using WaterAndTarPools.Core;
using WaterAndTarPools.Drain;
using WaterAndTarPools.Signs;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools
{
    // Pools, visuals, effects - and the water values handed on to DrainTarPit.
    internal static class ModSettings
    {
        /// <summary>
        /// Before Bind, EnableMod is null and counts as on, so only DrainTarPit's switch decides;
        /// after Bind both must be on. Example: Enable Mod true with DrainTarPit off gives false.
        /// </summary>
        public static bool On => (EnableMod == null || EnableMod.Value) && DrainTarPit.ModSettings.On;
        /// <summary>
        /// A null PoolsEnable also counts as on, because null != false. Pools need On as well, so
        /// turning off the mod or DrainTarPit turns pools off without touching this entry.
        /// </summary>
        public static bool PoolsOn => On && PoolsEnable?.Value != false;

        // --- general ---

        public static ConfigEntry<bool> EnableMod;                     // the whole mod on / off
        public static ConfigEntry<bool> DepositTar;                    // pumped tar goes into a real tar pool
        public static ConfigEntry<bool> DepositWater;                  // pumped water goes into a real water pool
        public static ConfigEntry<bool> DebugLog;                      // detailed lines in the BepInEx log

        // --- effects ---

        public static ConfigEntry<bool> EffectsEnable;                 // the mod's own sounds and moving water
        public static ConfigEntry<float> EffectsVolume;                // volume of the water splash (0 = silent)
        public static ConfigEntry<bool> WaterSplashSound;
        public static ConfigEntry<bool> WaterSlugFlow;                 // slug of water through see-through hoses

        // --- pools ---

        // Whether pumped liquid is poured into real pools: the pool sign menu, fish
        // staying in a pool and the jump out of a pool follow this switch; pools already
        // built stay as they are. Switching it off closes an open sign menu.
        public static ConfigEntry<bool> PoolsEnable;
        // How deep (m) the water at the strainer tip has to be for it to count as "in water".
        public static ConfigEntry<float> MinWaterDepth;
        public static ConfigEntry<bool> PoolWalls;                    // built pieces hold pool liquid
        public static ConfigEntry<bool> PoolOverflow;                 // liquid over the rim fills a basin behind it; off = runs off
        public static ConfigEntry<bool> PoolRimDisappear;             // liquid never rises above the rim: whatever would run over disappears
        public static ConfigEntry<bool> PoolRunoff;                   // any overflowing liquid continues into the next pool beyond an edge (a long moat etc.)

        public static ConfigEntry<bool> PoolShedFilm;                  // thin liquid on walls / slopes slides off fast
        public static ConfigEntry<bool> PoolFilmEvaporates;            // a film alone, with nothing deeper, disappears in a second or two
        public static ConfigEntry<bool> PoolFishStayIn;                // fish inside a water pool's box turn back / stay in it
        public static ConfigEntry<bool> PoolJumpBoost;                 // jump near the edge while in a pool: lifts you out
        public static ConfigEntry<int> PoolJumpPresses;                // Jump presses at the edge for the lift
        public static ConfigEntry<float> PoolJumpHeight;               // height of the lift

        // --- pool simulation tunables ---

        public static ConfigEntry<float> LiquidCellSize;               // size (m) of one grid cell of a pool
        // How freely water runs compared with tar: 1 = as thick as tar, 4 = about twice
        // as fast, 16 = about four times.
        public static ConfigEntry<float> WaterFlow;
        public static ConfigEntry<float> WaterPoolSize;                // side length (m) of one pool grid

        // --- visuals ---

        public static ConfigEntry<bool> VisualsEnable;                 // pool water look; off = built-in default look
        public static ConfigEntry<float> WaterDepthLook;               // game water pools only: how deep the water looks (0 = shallow calm, 1 = sea)

        /// <summary>
        /// The Tunable entries are built by the static initialiser, so they already exist when Bind
        /// attaches its handlers. Each takes a section, a key, a default, for numbers a minimum and
        /// maximum, and a description. WaterStyle defaults to the enum's zero value.
        /// </summary>
        public static readonly Tunable<DrainTarPit.WaterStyleOption> WaterStyle = new Tunable<DrainTarPit.WaterStyleOption>("Visuals", "WaterStyle", default(DrainTarPit.WaterStyleOption), "Water style of pools when no admin world style and no personal style is set.");
        public static readonly Tunable<bool> PoolMeshFix = new Tunable<bool>("Visuals", "PoolMeshFix", true, "Dry grid points near the water are put at the water level (no water sheet hanging on the walls).");
        /// <summary>
        /// Reach counts grid cells, 1 to 20, default 6. It only matters while PoolMeshFix is on,
        /// and changing either one triggers PoolMesh.Refresh.
        /// </summary>
        public static readonly Tunable<int> PoolMeshReach = new Tunable<int>("Visuals", "PoolMeshReach", 6, 1, 20, "PoolMeshFix: how many grid cells away from a wet point a dry point is still put at the water level.");
        public static readonly Tunable<float> SignBoardBrightness = new Tunable<float>("Visuals", "SignBoardBrightness", 1.5f, 0.1f, 4f, "Pool sign: brightness of the wooden board.");
        public static readonly Tunable<float> SignTextBrightness = new Tunable<float>("Visuals", "SignTextBrightness", 1.2f, 0.1f, 4f, "Pool sign: brightness of the name's colours.");
        /// <summary>
        /// The default 0.05 m is the same 5 cm that PoolShedFilm's description states; that text is
        /// fixed and does not follow this value.
        /// </summary>
        public static readonly Tunable<float> PoolFilmDepth = new Tunable<float>("Pools", "PoolFilmDepth", 0.05f, 0f, 1f, "Depth (m) below which liquid counts as a thin film for PoolShedFilm.");

        // The value a switch had under an older section / key (pairs of section and key),
        // read from the entries the config file no longer binds; true when none is found.
        private static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            // The check keeps the interpolated string from being built when rule logging is off.
            if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.Old(c={c})");
            // Reflection with both public and non-public flags finds the property whatever its
            // access. If the property is absent, the dictionary stays null, the loop never runs
            // and the result is true.
            var orphanedProperty = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var orphaned = orphanedProperty != null ? orphanedProperty.GetValue(c, null) as IDictionary : null;
            // Walks the arguments two at a time. The first pair with a readable value wins, so
            // earlier pairs have priority. An odd last argument is ignored because it has no key.
            for (var i = 0; orphaned != null && i + 1 < sectionAndKey.Length; i += 2)
            {
                var definition = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                // A value that is not a string becomes empty. Like any text other than true or
                // false (case ignored, spaces trimmed), it fails to parse and the search moves on.
                // Example: " False " returns false.
                if (orphaned.Contains(definition) && bool.TryParse((orphaned[definition] as string ?? "").Trim(), out var value))
                {
                    if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.Old: returns {value} (line 84)");
                    return value;
                }
            }
            if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.Old: returns true (line 88) - inputs (c={c})");
            // With no old value, every switch seeded through Old starts on in a fresh config.
            return true;
        }

        /// <summary>
        /// Must be called once, before anything reads Value on these entries. Until then the static
        /// fields are null, which On and PoolsOn treat as on.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Old only supplies the default handed to Bind, which BepInEx uses only when the new
            // key is not yet in the file. So a value already saved under Enable Mod wins over any
            // orphaned one. Here General/Enable mod is tried before General/EnableAll.
            EnableMod = c.Bind("General", "Enable Mod", Old(c, "General", "Enable mod", "General", "EnableAll"), ConfigOrder.First("Switches the whole mod on / off while playing. Off: pumped liquid only pours out visually, no water pumping, no pool menus or sign editing, fish and the jump boost are left to the game. Pools already in the world stay."));
            // Tar Storage takes its first value from the orphaned General/DepositTar entry, the
            // same pattern the other renamed switches follow.
            DepositTar = c.Bind("General", "Tar Storage", Old(c, "General", "DepositTar"), "Pumped tar is poured into a real tar pool where the stream from the nozzle lands: it fills the lowest basin around that point (a hole dug with the pickaxe, a dip enclosed by walls) up to its rim. The pool slows players, is saved in the world and can be pumped again. Off = the tar only pours out visually.");
            DepositWater = c.Bind("General", "Water Storage", Old(c, "General", "DepositWater"), "Pumped water is poured into a real water pool where the stream from the nozzle lands (a hole, a moat, a dip enclosed by walls), saved in the world and pumpable again. Water that lands in the sea or a lake just joins it. Off = the water only pours out visually.");
            DebugLog = c.Bind("DebugLog", "Enable", false, "Writes detailed lines about everything this mod does to the BepInEx log (for bug reports). Leave off while playing normally.");
            // Effects/Enable moved to the General section, so its old value is looked up under the
            // old section and key.
            EffectsEnable = c.Bind("General", "Enable Effects", Old(c, "Effects", "Enable"), "Sounds and moving water effects of this mod (the water splash, the water slug in the hoses). Off = water pours silently and no slug is shown.");
            EffectsVolume = c.Bind("Effects", "EffectsVolume", 0.6f, new ConfigDescription("Volume of the water splash (0 = silent). The pump sounds have their own volume in DrainTarPit.", new AcceptableValueRange<float>(0f, 1f)));
            WaterSplashSound = c.Bind("Effects", "WaterSplashSound", true, "Play a water splash where the pumped water comes down. Off = water pours silently.");
            WaterSlugFlow = c.Bind("Effects", "WaterSlugFlow", true, "Show a slug of water travelling through see-through hoses on every pump stroke (its speed is DrainTarPit's LiquidFlowSpeed).");
            PoolsEnable = c.Bind("General", "Enable Pools", Old(c, "Pools", "Enable"), "The pools: pumped liquid is poured into real pools, the pool sign menu, fish that stay in a water pool, the jump out of a pool. Off = none of these; pools already in the world stay as they are.");
            // Range 0.05 to 3 m. The value reaches the pump only through Sync, which this entry's
            // handler calls.
            MinWaterDepth = c.Bind("Pools", "MinWaterDepth", 0.3f, new ConfigDescription("Minimum water depth (m) at the strainer tip for it to count as 'in water'.", new AcceptableValueRange<float>(0.05f, 3f)));
            PoolWalls = c.Bind("Pools", "PoolWalls", true, "Built pieces (stone / wood walls, floors, ...) hold the liquid of the pools the pump makes, like terrain does: a ring of walls fills up to the lowest point of its rim. Pieces of DrainTarPit, players and items are ignored; a roof floating over the pool does not count.");
            PoolRimDisappear = c.Bind("Pools", "PoolRimDisappear", true, "The rim is the lowest point of the walls / ground around a pool. On: the liquid rises to the rim and never higher; whatever would run over it disappears right there. Off: the liquid runs over the rim (see PoolOverflow).");
            PoolOverflow = c.Bind("Pools", "PoolOverflow", true, "Only with PoolRimDisappear off: liquid running over the rim fills whatever basin lies behind it (up to 3 more); what finds no basin runs off. Off = it just runs off.");
            PoolRunoff = c.Bind("Pools", "PoolRunoff", true, "When the liquid reaches the edge of a pool's grid and the ground goes on downhill (a long moat, a ditch) it continues into the next pool beyond the edge (at most 6 in a row), so a moat longer than one pool fills end to end. On flat ground it runs off.");
            PoolShedFilm = c.Bind("Pools", "PoolShedFilm", true, "Liquid thinner than 5 cm (a film) on the outside of walls or on a slope slides off quickly instead of lingering. Off = the game's own slow spreading.");
            PoolFilmEvaporates = c.Bind("Pools", "PoolFilmEvaporates", true, "With PoolShedFilm: a film lying flat with nothing deeper next to it evaporates in a second or two. Off = such films stay.");
            PoolFishStayIn = c.Bind("Pools", "PoolFishStayIn", true, "Fish in a water pool stay in its water: they turn back at the walls and cannot jump out. Fish in the sea / lakes are never touched.");
            PoolJumpBoost = c.Bind("Pools", "PoolJumpBoost", true, "Getting out of a pool (water or tar): close to its edge (within 2 m), pressing Jump PoolJumpPresses times within 3 seconds lifts you PoolJumpHeight m up and towards the edge.");
            PoolJumpPresses = c.Bind("Pools", "PoolJumpPresses", 3, new ConfigDescription("Jump presses within 3 seconds at the edge of a pool that give the lift (PoolJumpBoost).", new AcceptableValueRange<int>(1, 6)));
            PoolJumpHeight = c.Bind("Pools", "PoolJumpHeight", 2f, new ConfigDescription("How high (m) the lift out of a pool takes your feet (PoolJumpBoost).", new AcceptableValueRange<float>(0.5f, 5f)));
            // With the defaults, one 24 m grid side holds 24 / 0.25 = 96 cells of LiquidCellSize;
            // at the limits, 48 / 0.15 gives 320. Neither entry gets a SettingChanged handler
            // below, so a change takes effect only where the value is next read.
            WaterPoolSize = c.Bind("Pools", "WaterPoolSize", 24f, new ConfigDescription("Side length (m) of one pool grid. Bigger pools hold longer moats in one piece but cost more simulation time. Read when the world loads; pools that already exist keep their size.", new AcceptableValueRange<float>(8f, 48f)));
            LiquidCellSize = c.Bind("Pools", "LiquidCellSize", 0.25f, new ConfigDescription("Size (m) of one grid cell of a pool (tar and water). The liquid surface ends at a grid point, so smaller = it reaches the walls more closely, at more simulation time. Read when the world loads; pools that already exist keep their size.", new AcceptableValueRange<float>(0.15f, 0.5f)));
            // Range 1 to 64 relative to tar. Its handler calls TarPool.ApplyWaterFlow on every
            // change.
            WaterFlow = c.Bind("Pools", "WaterFlow", 4f, new ConfigDescription("How freely water runs compared with tar: 1 = as thick as tar, 4 = about twice as fast, 16 = about four times.", new AcceptableValueRange<float>(1f, 64f)));
            VisualsEnable = c.Bind("General", "Enable Visuals", Old(c, "Visuals", "Enable"), "How pool water looks: uses the WaterDepthLook below. Off = pool water uses the built-in default look.");
            WaterDepthLook = c.Bind("Visuals", "WaterDepthLook", 0.15f, new ConfigDescription("Game water style only: how deep the water looks (0 = shallow, calm and clear like the shore, 1 = open sea). Applies live.", new AcceptableValueRange<float>(0f, 1f)));

            // Sync reads MinWaterDepth, EffectsEnable, WaterSplashSound, EffectsVolume and
            // WaterSlugFlow, so it must come after all of them are bound; called earlier, it would
            // dereference null entries. It pushes the starting values before any handler exists.
            Sync();

            // Every entry that Sync copies has a handler calling Sync, so a change to any of them
            // is passed on to DrainTarPit. Enable Mod also logs its new value at info level.
            EnableMod.SettingChanged += (s, e) =>
            {
                Sync();
                ModLog.Info("Config: Enable Mod = " + EnableMod.Value);
            };
            MinWaterDepth.SettingChanged += (s, e) => Sync();
            EffectsEnable.SettingChanged += (s, e) => Sync();
            PoolsEnable.SettingChanged += (s, e) =>
            {
                // PoolsOn is checked rather than the new value alone, so the menu closes only when
                // pools end up off. Switching pools back on reopens nothing.
                if (!PoolsOn) PoolSignMenu.Shut("pools switched off");
            };
            VisualsEnable.SettingChanged += (s, e) => PoolWater.RequestRefresh();
            WaterSplashSound.SettingChanged += (s, e) => Sync();
            EffectsVolume.SettingChanged += (s, e) => Sync();
            WaterSlugFlow.SettingChanged += (s, e) => Sync();
            WaterDepthLook.SettingChanged += (s, e) => PoolWater.RequestRefresh();
            WaterStyle.SettingChanged += (s, e) =>
            {
                ModLog.Verbose("Config: WaterStyle = " + WaterStyle.Value + ", water pools redraw");
                PoolWater.RequestRefresh();
            };
            // Both mesh tunables re-run PoolMesh.Refresh, the same call Bind makes at its end for
            // the starting values.
            PoolMeshFix.SettingChanged += (s, e) => PoolMesh.Refresh();
            PoolMeshReach.SettingChanged += (s, e) => PoolMesh.Refresh();
            // The redraw is done by PoolSign.BrightnessChanged, called while the log text is
            // built. Its return value is the number of redrawn signs shown in that line.
            SignBoardBrightness.SettingChanged += (s, e) =>
                ModLog.Verbose("Config: SignBoardBrightness = " + SignBoardBrightness.Value + ", " + PoolSign.BrightnessChanged() + " sign(s) redrawn");
            SignTextBrightness.SettingChanged += (s, e) =>
                ModLog.Verbose("Config: SignTextBrightness = " + SignTextBrightness.Value + ", " + PoolSign.BrightnessChanged() + " sign(s) redrawn");
            WaterFlow.SettingChanged += (s, e) => TarPool.ApplyWaterFlow();

            // Applies the starting mesh settings once, because the handlers above fire only on
            // later changes.
            PoolMesh.Refresh();
            ModLog.Verbose("ModSettings: bound (Enable Mod " + EnableMod.Value + ", debug log " + DebugLog.Value + ")");
        }

        // Hands the water values on to DrainTarPit; returns 1 when water pumping is allowed.
        internal static int Sync()
        {
            // AllowWater mirrors On, so turning off either this mod or DrainTarPit stops water
            // pumping.
            DrainTarPit.ModSettings.AllowWater.Value = On;
            DrainTarPit.ModSettings.MinWaterDepth.Value = MinWaterDepth.Value;
            // EffectsEnable masks the two effect switches: with effects off, splash and slug are
            // sent as false whatever their own values are. The volume is passed unmasked.
            DrainTarPit.ModSettings.WaterSplashSound.Value = EffectsEnable.Value && WaterSplashSound.Value;
            DrainTarPit.ModSettings.WaterSplashVolume.Value = EffectsVolume.Value;
            DrainTarPit.ModSettings.WaterSlugFlow.Value = EffectsEnable.Value && WaterSlugFlow.Value;
            ModLog.Verbose($"ModSettings: DrainTarPit water values set (water pumping {(On ? "on" : "off")}, min depth {MinWaterDepth.Value:0.00} m, splash {WaterSplashSound.Value} at {EffectsVolume.Value:0.00}, water slug {WaterSlugFlow.Value})");
            // Reads the flag back from DrainTarPit's entry instead of reusing On, giving 1 when
            // water pumping is allowed and 0 otherwise.
            var allowed = DrainTarPit.ModSettings.AllowWater.Value ? 1 : 0;
            if (RuleLog.IsOn()) ModLog.Verbose($"ModSettings.Sync: returns {allowed} (line 178)");
            return allowed;
        }
    }
}
