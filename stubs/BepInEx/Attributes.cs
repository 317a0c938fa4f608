// Stand-in for BepInEx's BepInPlugin and BepInDependency attributes: the plug-in's identity and
// what it needs loaded first; Chainloader reads them to order and check plug-ins.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = TryParseVersion(Version);
        }

        // "1.2" and "1.2.0" both parse; anything else is 0.0.0, as a plug-in without a version.
        internal static Version TryParseVersion(string v)
        {
            return System.Version.TryParse(v ?? "", out var parsed) ? parsed : new Version(0, 0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        // Null when any version will do.
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        // A version-constrained dependency is a hard one, as in BepInEx.
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
            : this(DependencyGUID, DependencyFlags.HardDependency)
        {
            MinimumVersion = BepInPlugin.TryParseVersion(MinimumDependencyVersion);
        }

        public bool IsHard => (Flags & DependencyFlags.HardDependency) != 0;
    }
}
