// Replacement for DrainTarPit's plugin (com.velvemex.DrainTarPit 2.0.2, needs KydlCore): binds its
// settings, gives the pool mod fresh PoolHooks, patches LiquidVolume (Awake, Update, OnDestroy)
// with its own Harmony id so every volume is reported to the pool mod, and registers the `dtp`
// console command.
using System;
using System.Collections.Generic;
using BepInEx;
using DrainTarPit.Building;
using DrainTarPit.Debug;
using DrainTarPit.Drain;
using HarmonyLib;

namespace DrainTarPit
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.velvemex.KydlCore", BepInDependency.DependencyFlags.HardDependency)]
    public class DrainTarPitPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.velvemex.DrainTarPit";
        public const string Name = "DrainTarPit";
        public const string Version = "2.0.2";

        internal static DrainTarPitPlugin Instance;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            DtpLog.Source = Logger;
            ModSettings.Bind(Config);
            PoolHooks.Reset();
            TarPits.Reset();
            TarPitHooks.Reset();
            TarPitFlow.Reset();
            TarPitTracking.Reset();
            Pump.Reset();
            _harmony = new Harmony(Guid);
            DtpPatches.Apply(_harmony);
            DtpConsole.Register();
            DtpLog.Info(Name + " " + Version + " loaded (pool hooks, LiquidVolume patches, console command 'dtp')");
        }

        private void Update()
        {
            TarPitTracking.Tick();
        }

        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchAll(Guid);
            _harmony = null;
            if (Instance == this) Instance = null;
        }
    }

    // The three LiquidVolume patches that report every volume to the pool mod.
    internal static class DtpPatches
    {
        internal static void Apply(Harmony h)
        {
            Patch(h, "Awake", nameof(AwakePostfix), false);
            Patch(h, "Update", nameof(UpdatePostfix), false);
            Patch(h, "OnDestroy", nameof(OnDestroyPrefix), true);
        }

        private static void Patch(Harmony h, string method, string patch, bool prefix)
        {
            var original = AccessTools.Method(typeof(LiquidVolume), method);
            if (original == null)
            {
                DtpLog.Warn("LiquidVolume." + method + " not found: volumes are not reported there");
                return;
            }
            var hm = new HarmonyMethod(AccessTools.Method(typeof(DtpPatches), patch));
            if (prefix) h.Patch(original, prefix: hm);
            else h.Patch(original, postfix: hm);
        }

        private static void AwakePostfix(LiquidVolume __instance)
        {
            TarPits.All.Add(__instance);
            TarPitHooks.TryRegister(__instance);
        }

        private static void UpdatePostfix(LiquidVolume __instance)
        {
            // Volumes that woke before the patches (or before their view was valid) catch up here.
            TarPits.All.Add(__instance);
            TarPitHooks.TryRegister(__instance);
            TarPitFlow.Tick(__instance);
            PoolHooks.RaiseUpdate(__instance);
        }

        private static void OnDestroyPrefix(LiquidVolume __instance)
        {
            PoolHooks.RaiseDestroyed(__instance);
            TarPits.Forget(__instance);
            TarPitHooks.Forget(__instance);
            TarPitFlow.Forget(__instance);
        }
    }

    // The `dtp` console command.
    internal static class DtpConsole
    {
        internal static void Register()
        {
            new Terminal.ConsoleCommand("dtp", "DrainTarPit: dtp <command> [args] (dtp alone lists the commands)", args =>
            {
                var words = new List<string>();
                // Args[0] is "dtp" itself.
                if (args != null && args.Args != null)
                    for (int i = 1; i < args.Args.Length; i++)
                        if (!string.IsNullOrEmpty(args.Args[i])) words.Add(args.Args[i]);
                DtpCommands.Run(words.ToArray());
            });
        }
    }
}
