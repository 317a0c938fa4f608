using System.Linq;
using HarmonyLib;
using Xunit;

namespace WaterAndTarPools.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartAndQuit_LoadsHooksAndUnpatches()
        {
            using (var g = new Game())
            {
                Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid));
                g.Run("quit");
                Assert.Contains("WaterAndTarPools 2.0.2 loaded", g.Log);
                Assert.Contains("Water bundle loaded from the DLL", g.Log);
                Assert.Contains("Hooked into DrainTarPit 2.0.2 (", g.Log);
                Assert.DoesNotContain("[Error", g.Log);
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid));
            }
        }
    }
}
