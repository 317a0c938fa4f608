// Replacement for DrainTarPit's PoolHooks: the seam a pool mod plugs into. The pool mod fills the
// delegates and dictionaries (deposit, water colour, clips, console words) and subscribes to the
// three volume events, which this companion raises for every LiquidVolume from its own Harmony
// patches (DtpPatches). Each handler runs on its own, so one that throws does not stop the others.
using System;
using System.Collections.Generic;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using UnityEngine;

namespace DrainTarPit
{
    public static class PoolHooks
    {
        // Sounds a pool mod hands over, by name ("water_splash" is played under pumped water).
        public static Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        // dtp <word> args... runs Commands[word](args); words match whatever their case.
        public static Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

        // Called for every pump stroke: nozzle position, stream direction, volume (m3), liquid.
        public static Action<Vector3, Vector3, float, PumpLiquid> Deposit;

        // Name and version of the pool mod that took the hooks, for the help line.
        public static string PoolsMod;

        // Colour of a water route: pump piece (null for the hand pump), source end, destination end.
        public static Func<DtpPiece, Vector3?, Vector3?, WaterColour> WaterColourFor;

        public static event Action<LiquidVolume, ZNetView> VolumeRegister;
        public static event Action<LiquidVolume> VolumeUpdate;
        public static event Action<LiquidVolume> VolumeDestroyed;

        // A fresh start: what a previous load of the pool mod left here is dropped.
        internal static void Reset()
        {
            Clips = new Dictionary<string, AudioClip>();
            Commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
            Deposit = null;
            PoolsMod = null;
            WaterColourFor = null;
            VolumeRegister = null;
            VolumeUpdate = null;
            VolumeDestroyed = null;
        }

        internal static bool HasRegisterHandlers
        {
            get { return VolumeRegister != null; }
        }

        internal static void RaiseRegister(LiquidVolume v, ZNetView nv)
        {
            var all = VolumeRegister;
            if (all == null) return;
            foreach (Action<LiquidVolume, ZNetView> h in all.GetInvocationList())
            {
                try { h(v, nv); }
                catch (Exception e) { DtpLog.Every("reg:" + e.GetType().Name, 10f, "PoolHooks.VolumeRegister handler failed: " + e); }
            }
        }

        internal static void RaiseUpdate(LiquidVolume v)
        {
            var all = VolumeUpdate;
            if (all == null) return;
            foreach (Action<LiquidVolume> h in all.GetInvocationList())
            {
                try { h(v); }
                catch (Exception e) { DtpLog.Every("upd:" + e.GetType().Name, 10f, "PoolHooks.VolumeUpdate handler failed: " + e); }
            }
        }

        internal static void RaiseDestroyed(LiquidVolume v)
        {
            var all = VolumeDestroyed;
            if (all == null) return;
            foreach (Action<LiquidVolume> h in all.GetInvocationList())
            {
                try { h(v); }
                catch (Exception e) { DtpLog.Every("des:" + e.GetType().Name, 10f, "PoolHooks.VolumeDestroyed handler failed: " + e); }
            }
        }
    }
}
