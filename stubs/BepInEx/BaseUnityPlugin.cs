// Stand-in for BepInEx's BepInEx.BaseUnityPlugin: the plug-in's MonoBehaviour base. Constructing
// it (AddComponent) reads its [BepInPlugin], makes its log source (named by the plug-in's Name),
// its config file Paths.ConfigPath/<GUID>.cfg (saved at once) and its PluginInfo, which is entered
// in Chainloader.PluginInfos if the loader did not put it there already.
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ConfigFile _config;
        private ManualLogSource _logger;

        protected BaseUnityPlugin()
        {
            Init();
        }

        public ConfigFile Config { get { Init(); return _config; } }
        public ManualLogSource Logger { get { Init(); return _logger; } }

        // Also reached from the properties, in case the engine made the component without running
        // its constructor.
        private void Init()
        {
            if (_info != null) return;
            var type = GetType();
            var meta = MetadataOf(type);
            _logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || (info.Instance != null && info.Instance != this))
            {
                info = new PluginInfo
                {
                    Metadata = meta
                };
                Chainloader.PluginInfos[meta.GUID] = info;
            }
            info.Instance = this;
            _info = info;
            _config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        // A plug-in class without the attribute is named after its type.
        internal static BepInPlugin MetadataOf(System.Type type)
        {
            var meta = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();
            return meta ?? new BepInPlugin(type.FullName, type.Name, "0.0.0");
        }
    }
}
