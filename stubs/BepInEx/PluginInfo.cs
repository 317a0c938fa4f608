// Stand-in for BepInEx's BepInEx.PluginInfo: what the loader knows about one loaded plug-in.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString()
        {
            return Metadata != null ? Metadata.Name + " " + Metadata.Version : "(no metadata)";
        }
    }
}
