// Replacement for the KydlCore library mod's plug-in class: loads first (mods depend on it), hooks
// ZNetScene.Awake for KyPrefabs, and on unload closes its windows and forgets hub pages, prefab
// clones and contributions, so a new game in the same process starts clean.
using BepInEx;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using KydlCore.Features.Items.Contracts;

namespace KydlCore
{
    [BepInPlugin(Guid, "KydlCore", Version)]
    public class KydlCorePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.velvemex.KydlCore";
        public const string Version = "1.2.0";

        private void Awake()
        {
            KyPrefabs.Install();
            Logger.LogInfo("KydlCore " + Version + " ready (prefabs, hub, items, network)");
        }

        private void OnDestroy()
        {
            KyUi.CloseAll();
            KyHub.Reset();
            KyItems.Reset();
            KyPrefabs.Reset();
        }
    }
}
