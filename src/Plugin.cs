/*
 * Sets up the pool half of the drain companion. Awake starts logging, text, settings and sync,
 * renames old config files and loads the water bundle. It then fills the companion's PoolHooks
 * with the deposit callback, the water colour function, the splash clip and three console
 * commands, and finally installs the volume hooks, the installer and the Harmony patches. Deposit
 * checks each pumped load against the pool and per-liquid settings before handing it to TarPool.
 * RuleLog lines from worker threads go through a bounded queue that Update empties on the main
 * thread. Update also ticks the pool registry, the pool styles and the sign menu, and OnDestroy
 * undoes the installer and the patches.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using DrainTarPit;
using DrainTarPit.Debug;
using DrainTarPit.Drain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Bootstrap;
using WaterAndTarPools.Debug;
using WaterAndTarPools.Drain;
using WaterAndTarPools.Signs;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools
{
    // WaterAndTarPools takes over the pool half of DrainTarPit, which is a hard dependency: it deposits pumped tar and
    // water, colours the water, installs the pool volume hooks, registers the pool sign and adds console commands.
    //
    // Console:
    //   dtp ptest                              pool tests
    //   dtp meshdump [count]                  mesh dump, count defaults to 6
    //   dtp cleanpools [small [max-size]]     removes pools; 'small' removes only those below [max-size] (default 1)
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.velvemex.KydlCore", "1.2.0")]
    [BepInDependency("com.velvemex.DrainTarPit", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.velvemex.WaterAndTarPools";
        public const string ModName = "WaterAndTarPools";
        public const string ModVersion = "2.0.2";

        // The water asset bundle, embedded in the DLL or lying next to it.
        public const string BundleName = "waterandtarpools";

        /// <summary>
        /// Set first thing in Awake, so code without its own MonoBehaviour can reach RunCoroutine
        /// through it.
        /// </summary>
        internal static Plugin Instance;
        internal static AssetBundle Bundle { get; private set; }

        /// <summary>
        /// Runs the routine on this plugin's component, so Unity stops it if the plugin is
        /// destroyed.
        /// </summary>
        internal void RunCoroutine(System.Collections.IEnumerator routine)
        {
            StartCoroutine(routine);
        }

        private HarmonyLib.Harmony _harmony;
        private ModInstaller _installer;

        // The sign piece is registered only once.
        private static bool _signRegistered;

        // A log entry raised on another thread is queued until a main thread tick comes round for it.
        private static readonly ConcurrentQueue<string> Deferred = new ConcurrentQueue<string>();

        /// <summary>
        /// Managed id of the thread that ran Awake, taken as Unity's main thread; LogFromAnyThread
        /// compares the current thread against it.
        /// </summary>
        private static int _mainThread;

        private void Awake()
        {
            Instance = this;
            // The debug check is a lambda evaluated at each log call, and it tests for null
            // because ModSettings.Bind only runs further down; until then, verbose output counts
            // as off.
            ModLog.Init(Logger, ModName, () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value);
            ModLog.Info("WaterAndTarPools " + ModVersion + " loaded (dll built "
                + System.IO.File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");
            // Recorded before RuleLog.Sink is assigned, so the sink's thread test has the right id
            // from its first call.
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            WaterAndTarPools.Core.RuleLog.Sink = LogFromAnyThread;
            WaterAndTarPools.Core.RuleLog.DebugOn = () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value;
            Loc.Register(WtpText.En);
            ModSettings.Bind(Config);
            ModSync.ShareAdminOnly(Config);
            OldFiles.Carry();

            // Null when neither the embedded resource nor the file next to the DLL loads; the
            // splash lookup below then yields null and no clip is registered.
            Bundle = LoadBundle();

            // The splash clip is handed to DrainTarPit's pool hooks.
            var splash = Bundle != null ? Bundle.LoadAsset<AudioClip>("assets/audio/water_splash.ogg") : null;
            if (splash != null) PoolHooks.Clips["water_splash"] = splash;
            ModLog.Verbose("Water splash sound " + (splash != null
                ? "handed to DrainTarPit (" + splash.length.ToString("0.00") + " s)"
                : "not in the water bundle - water pours silently"));

            PoolHooks.PoolsMod = ModName + " " + ModVersion;
            PoolHooks.Deposit = Deposit;
            PoolHooks.WaterColourFor = WaterTint.ColourFor;
            Drain.PoolVolumeHooks.Install();

            PoolHooks.Commands["ptest"] = args => WaterAndTarPools.Debug.PoolTests.Run(args);
            PoolHooks.Commands["meshdump"] = args =>
            {
                // For example, 'dtp meshdump 10' dumps 10. No argument, or a non-number such as
                // 'abc', falls back to 6. A negative number parses and is passed on as it is.
                var count = args.Length > 0 && int.TryParse(args[0], out var n) ? n : 6;
                DtpCommands.Print(Debug.MeshDump.Run(count));
            };
            PoolHooks.Commands["cleanpools"] = CleanPools;

            // RegisterSign guards itself with _signRegistered, so if this callback fires more than
            // once the piece is still registered only once.
            KyPrefabs.WhenVanillaAvailable(RegisterSign);

            _installer = new ModInstaller(Config);
            var installed = _installer.Install();
            // Refreshed on every settings change.
            Config.SettingChanged += (s, e) => { if (_installer != null) _installer.Refresh(); };
            ModLog.Verbose("Plugin: ModInstaller " + (installed ? "installed" : "reported a problem"));

            _harmony = new HarmonyLib.Harmony(ModGuid);
            // Patching comes last, after the hooks, commands and installer are already in place.
            PatchInstaller.Apply(_harmony, Assembly.GetExecutingAssembly());
            ModLog.Info("Hooked into DrainTarPit 2.0.2"
                + " (deposits, water colour, pool volume hooks, dtp ptest / meshdump / cleanpools)");
        }

        // DrainTarPit.PoolHooks.Deposit: deposits only when the settings allow it.
        private static void Deposit(Vector3 at, Vector3 dir, float volume, PumpLiquid liquid)
        {
            // Returning here leaves the load undeposited; per the log text it still pours out
            // visually.
            if (!ModSettings.PoolsOn) { ModLog.Verbose("Deposit: " + liquid + " not deposited, [General] Enable Mod or [Pools] Enable is off"); return; }
            // Tar needs DepositTar and Water needs DepositWater; any other PumpLiquid value makes
            // the test false and is rejected.
            if (!(liquid == PumpLiquid.Tar ? ModSettings.DepositTar.Value : liquid == PumpLiquid.Water && ModSettings.DepositWater.Value))
            { ModLog.Verbose("Deposit: " + liquid + " not deposited ([General] Deposit" + liquid + " off), it only pours out visually"); return; }
            Drain.TarPool.DepositAtNozzle(at, dir, volume, liquid);
        }

        // cleanpools: 'small' removes sizes below [max-size] (default 1 m).
        private static void CleanPools(string[] args)
        {
            if (WaterAndTarPools.Core.RuleLog.IsOn()) ModLog.Verbose($"Plugin.CleanPools(args={args})");
            // TryParse sets max to 0 when it fails, which is why the failure branch below puts it
            // back to 1.
            var max = 1f;
            var small = args.Length > 0 && args[0].ToLowerInvariant() == "small";
            // Commas become dots so '0,5' reads as 0.5 under the invariant culture; 'small x'
            // falls back to 1.
            if (small && args.Length > 1
                && !float.TryParse(args[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out max))
                max = 1f;

            // Mathf.Max sets a floor of 0.01, so 'small 0' or 'small -3' removes pools below 0.01.
            // Without 'small', junk pools are removed instead and any size argument is ignored.
            var removed = small ? Drain.PoolDebug.RemoveSmallPumpPools(Mathf.Max(0.01f, max)) : Drain.PoolDebug.RemoveJunkPools();
            foreach (var line in removed) DtpCommands.Print(line);
        }

        // RuleLog's sink: lines raised on a thread other than Unity's main one are queued and flushed by Update.
        private static void LogFromAnyThread(string message)
        {
            // On the main thread the line goes straight to the log.
            if (Thread.CurrentThread.ManagedThreadId == _mainThread) { ModLog.Verbose(message); return; }
            // Off the main thread ModLog is not called. The queue is held near 200 lines and
            // further lines are dropped until Update drains it; the count check and the enqueue
            // are separate steps, so the cap is approximate.
            if (Deferred.Count < 200) Deferred.Enqueue(message);
        }

        private static void RegisterSign()
        {
            if (WaterAndTarPools.Core.RuleLog.IsOn()) ModLog.Verbose($"Plugin.RegisterSign: sign already registered={_signRegistered}");
            if (_signRegistered) { if (WaterAndTarPools.Core.RuleLog.IsOn()) ModLog.Verbose($"Plugin.RegisterSign: returns (line 102) - when _signRegistered: _signRegistered={_signRegistered}"); return; }
            // The flag is set before the register calls, so a Register that throws is not retried
            // on a later callback.
            _signRegistered = true;
            PoolSignPiece.Register();
            PoolSignPlacement.LogTargets();
        }

        // The water bundle comes from an embedded resource, else from a file next to the DLL.
        private static AssetBundle LoadBundle()
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var res in asm.GetManifestResourceNames())
            {
                // Manifest resource names usually carry a namespace prefix, so a name ending in
                // '.' plus BundleName matches as well as the bare name.
                if (res != BundleName && !res.EndsWith("." + BundleName)) continue;
                using (var st = asm.GetManifestResourceStream(res))
                using (var ms = new MemoryStream())
                {
                    // A null stream leaves ms empty, and that empty array still goes to
                    // LoadFromMemory; only a non-null bundle ends the search.
                    if (st != null) st.CopyTo(ms);
                    var bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                    if (bundle != null)
                    {
                        ModLog.Info("Water bundle loaded from the DLL (" + bundle.GetAllAssetNames().Length + " assets)");
                        return bundle;
                    }
                }
            }
            // GetDirectoryName can return null, and the empty fallback then makes the path
            // relative to the working directory.
            var viaFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(asm.Location) ?? "", BundleName);
            if (File.Exists(viaFile))
            {
                var bundle = AssetBundle.LoadFromFile(viaFile);
                if (bundle != null)
                {
                    ModLog.Info("Water bundle loaded from " + viaFile);
                    return bundle;
                }
            }
            // With a null Bundle the splash clip is skipped and the bundle-based water styles have
            // nothing to load.
            ModLog.Error("Water bundle '" + BundleName + "' not found: only the Game water style works (Tropical / Lake / Ashlands need it)");
            return null;
        }

        private void OnDestroy()
        {
            if (WaterAndTarPools.Core.RuleLog.IsOn()) ModLog.Verbose($"Plugin.OnDestroy: installer present={_installer != null}, harmony present={_harmony != null}");
            // The installer is removed before the patches, the reverse of the order Awake set them
            // up in.
            if (_installer != null) { _installer.Uninstall(); _installer = null; }
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        private void Update()
        {
            if (WaterAndTarPools.Core.RuleLog.IsOn()) ModLog.Every("Plugin.Update", 2, $"Plugin.Update: pools on={ModSettings.PoolsOn}");
            string line;
            // Capped: a burst of worker messages must not turn this into an unbounded frame.
            for (var n = 0; n < 50 && Deferred.TryDequeue(out line); n++) ModLog.Verbose("(worker thread) " + line);

            // The registry and styles tick even while pools are off; only the sign menu stops, and
            // it is shut every frame while the mod is off.
            PoolRegistry.Tick();
            PoolStyles.Tick();
            if (!ModSettings.PoolsOn) { PoolSignMenu.Shut("mod switched off"); if (WaterAndTarPools.Core.RuleLog.IsOn()) ModLog.Every("Plugin.Update:145", 2, $"Plugin.Update: returns (line 145) - when !ModSettings.PoolsOn: ModSettings.PoolsOn={ModSettings.PoolsOn}"); return; }
            PoolSignMenu.Tick();
        }
    }
}
