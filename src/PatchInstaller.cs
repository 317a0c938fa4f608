/*
 * Applies every Harmony patch class in the given assembly, logs each method the Harmony instance
 * has patched, and returns true on success or false on failure.
 */
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;

namespace WaterAndTarPools
{
    // Applies this mod's Harmony patches (the water and pool ones) and logs each patched method.
    internal static class PatchInstaller
    {
        internal static bool Apply(Harmony harmony, Assembly assembly)
        {
            try
            {
                harmony.PatchAll(assembly);
                var n = 0;
                // GetPatchedMethods lists the methods patched under this Harmony instance's id, so
                // the count also includes patches it applied before this call.
                foreach (var method in harmony.GetPatchedMethods())
                {
                    n++;
                    ModLog.Verbose("PatchInstaller: patched " + method.DeclaringType + "." + method.Name);
                }
                ModLog.Verbose("PatchInstaller: Harmony patched " + n + " method(s)");
                return true;
            }
            catch (HarmonyException ex)
            {
                ModLog.Error("PatchInstaller: Harmony PatchAll failed. " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }
}
