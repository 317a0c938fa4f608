/*
 * Starts the mod under BepInEx and plugs it into DrainTarPit, which it requires alongside Jotunn.
 * Awake binds the settings first, then carries old config files over and loads the asset bundle,
 * and only then hands DrainTarPit its callbacks, the splash clip, the mod label and three console
 * commands through the static DtpPoolHooks members. The pool sign is registered later, once Jotunn
 * reports the vanilla prefabs, and the Harmony patches in this assembly are applied last. Update
 * ticks the pool registry and styles every frame and the two menus only while the mod is switched
 * on.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using WaterAndTarPools.Debug;
using WaterAndTarPools.Drain;
using WaterAndTarPools.Logging;
using DtpPoolHooks = DrainTarPit.PoolHooks;

namespace WaterAndTarPools
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.jotunn.jotunn")]
    [BepInDependency("com.velvemex.DrainTarPit")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id for the patches applied in Awake.
        /// </summary>
        public const string ModGuid = "com.velvemex.WaterAndTarPools";
        public const string ModName = "WaterAndTarPools";
        public const string ModVersion = "1.0.1";

        public const string BundleName = "waterandtarpools";
        /// <summary>
        /// Set in Awake; static code reaches it to start coroutines on this component through
        /// RunCoroutine.
        /// </summary>
        internal static Plugin Instance;
        internal static AssetBundle Bundle { get; private set; }

        private void Awake()
        {
            Instance = this;
            ModLog.Init(Logger);
            ModLog.Info(ModName + " " + ModVersion + " loaded (dll built " +
                File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");

            PoolSettings.Bind(Config);
            OldFiles.Carry();
            Bundle = LoadBundle();

            // Stays null when no bundle loaded, so DrainTarPit's water_splash entry is then left
            // unset.
            AudioClip splash = Bundle != null ? Bundle.LoadAsset<AudioClip>("assets/audio/water_splash.ogg") : null;
            if (splash != null)
                DtpPoolHooks.Clips["water_splash"] = splash;
            ModLog.Verbose("Water splash sound " + (splash != null ? "handed to DrainTarPit (" + splash.length.ToString("0.00") + " s)" : "not in the water bundle - water pours silently"));

            DtpPoolHooks.PoolsMod = ModName + " " + ModVersion;
            DtpPoolHooks.Deposit = Deposit;
            DtpPoolHooks.WaterColourFor = Visuals.WaterTint.ColourFor;
            PoolVolumeHooks.Install();

            // meshdump takes an optional cell reach: "meshdump 10" uses 10, while no argument or
            // "meshdump x" uses 6.
            DtpPoolHooks.Commands["ptest"] = args => PoolTests.Run(args);
            DtpPoolHooks.Commands["meshdump"] = args =>
            {
                int reach;
                DrainTarPit.Debug.DtpCommands.Print(MeshDump.Run(args.Length > 0 && int.TryParse(args[0], out reach) ? reach : 6));
            };
            DtpPoolHooks.Commands["cleanpools"] = CleanPools;

            // RegisterSign unsubscribes itself, so the sign is registered once even if the event
            // fires again.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterSign;
            new HarmonyLib.Harmony(ModGuid).PatchAll(Assembly.GetExecutingAssembly());
            ModLog.Info("Hooked into DrainTarPit 1.0.0 (deposits, water colour, pool volume hooks, dtp ptest / meshdump / cleanpools)");
        }

        /// <summary>
        /// Called by DrainTarPit for each deposit. Everything is refused while On is false, then
        /// the per-liquid switch is checked; a liquid other than Tar or Water falls through the
        /// ternary to true and is never deposited.
        /// </summary>
        private static void Deposit(Vector3 at, Vector3 dir, float volume, DrainTarPit.Drain.PumpLiquid liquid)
        {
            if (!PoolSettings.On)
            {
                ModLog.Verbose("Deposit: " + liquid + " not deposited, [General] EnableAll is off");
                return;
            }
            if (liquid == DrainTarPit.Drain.PumpLiquid.Tar ? !PoolSettings.DepositTar.Value :
                liquid == DrainTarPit.Drain.PumpLiquid.Water ? !PoolSettings.DepositWater.Value : true)
            {
                ModLog.Verbose("Deposit: " + liquid + " not deposited ([General] Deposit" + liquid + " off), it only pours out visually");
                return;
            }
            TarPool.DepositAtNozzle(at, dir, volume, liquid);
        }

        // "dtp cleanpools [small [MaxSize]]": without "small" removes the junk pools,
        // with "small" every pump pool below MaxSize (default 1 m).
        private static void CleanPools(string[] args)
        {
            float maxSize = 1f;
            bool small = args.Length > 0 && args[0].ToLowerInvariant() == "small";
            // A comma is read as a decimal point under the invariant culture, so "small 0,5" gives
            // 0.5; a value that does not parse falls back to 1 m.
            if (small && args.Length > 1 && !float.TryParse(args[1].Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out maxSize))
                maxSize = 1f;
            // The size is held at 0.01 m or more, so "small 0" or a negative size removes pools
            // below 0.01 m.
            string[] lines = small ? PoolDebug.RemoveSmallPumpPools(Mathf.Max(0.01f, maxSize)) : PoolDebug.RemoveJunkPools();
            foreach (string line in lines)
                DrainTarPit.Debug.DtpCommands.Print(line);
        }

        private static void RegisterSign()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSign;
            Signs.PoolSignPiece.Register();
            Signs.PoolSignPlacement.LogTargets();
        }

        private static AssetBundle LoadBundle()
        {
            Assembly self = Assembly.GetExecutingAssembly();
            foreach (string name in self.GetManifestResourceNames())
            {
                // Matches a resource named exactly after the bundle or ending in
                // ".waterandtarpools", the form an embedded file takes with a namespace prefix;
                // the first one that loads is returned.
                if (name != BundleName && !name.EndsWith("." + BundleName))
                    continue;
                using (Stream res = self.GetManifestResourceStream(name))
                using (MemoryStream mem = new MemoryStream())
                {
                    if (res != null) res.CopyTo(mem);
                    AssetBundle b = AssetBundle.LoadFromMemory(mem.ToArray());
                    if (b != null)
                    {
                        ModLog.Info("Water bundle loaded from the DLL (" + b.GetAllAssetNames().Length + " assets)");
                        return b;
                    }
                }
            }
            // fallback: the 'waterandtarpools' file beside the dll
            string path = Path.Combine(Path.GetDirectoryName(self.Location) ?? "", BundleName);
            if (File.Exists(path))
            {
                AssetBundle b = AssetBundle.LoadFromFile(path);
                if (b != null)
                {
                    ModLog.Info("Water bundle loaded from " + path);
                    return b;
                }
            }
            // Bundle stays null here; Awake checks for that before loading the splash clip.
            ModLog.Error("Water bundle '" + BundleName + "' not found: only the Game water style works (Tropical / Lake / Ashlands need it)");
            return null;
        }

        private void Update()
        {
            // The registry and styles tick even while the mod is off; the menus are shut on every
            // such frame instead of being ticked.
            Signs.PoolRegistry.Tick();
            Signs.PoolStyles.Tick();
            if (!PoolSettings.On)
            {
                Signs.PoolSignMenu.Shut("mod switched off");
                Signs.PoolMenu.Shut("mod switched off");
                return;
            }
            Signs.PoolSignMenu.Tick();
            Signs.PoolMenu.Tick();
        }

        internal void RunCoroutine(IEnumerator routine)
        {
            StartCoroutine(routine);
        }
    }
}
