// Stand-in for BepInEx's BepInEx.Bootstrap.Chainloader: loads plug-in DLLs as BepInEx does at game
// start. It finds the [BepInPlugin] classes, puts dependencies first, skips (with an error line) a
// plug-in whose hard dependency is missing or too old, and adds each plug-in to one
// DontDestroyOnLoad "BepInEx_Manager" GameObject, so its Awake runs. Reset undoes it between
// test games.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        private static readonly List<BaseUnityPlugin> Loaded = new List<BaseUnityPlugin>();
        private static ManualLogSource _log;
        private static ManualLogSource Log => _log ?? (_log = BepInEx.Logging.Logger.CreateLogSource("BepInEx"));

        public static List<BaseUnityPlugin> LoadPlugins(IEnumerable<string> dllPaths)
        {
            var found = new List<KeyValuePair<Type, string>>();
            foreach (var path in dllPaths)
            {
                Assembly asm;
                try { asm = LoadAssembly(path); }
                catch (Exception e)
                {
                    Log.LogError("Could not load assembly " + path + ": " + e.Message);
                    continue;
                }
                foreach (var t in PluginTypes(asm)) found.Add(new KeyValuePair<Type, string>(t, Path.GetFullPath(path)));
            }
            return Load(found);
        }

        // Destroys the plug-ins (last loaded first, so a plug-in goes before what it depends on)
        // and the manager, and forgets every PluginInfo.
        public static void Reset()
        {
            for (int i = Loaded.Count - 1; i >= 0; i--)
            {
                if (Loaded[i] != null) UnityEngine.Object.DestroyImmediate(Loaded[i]);
            }
            Loaded.Clear();
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            PluginInfos.Clear();
        }

        // An assembly already in the process (same simple name) is used as it is; loading it again
        // from another path would give a second copy of every type.
        private static Assembly LoadAssembly(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            return loaded ?? Assembly.LoadFrom(path);
        }

        private static IEnumerable<Type> PluginTypes(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttributes(typeof(BepInPlugin), true).Length > 0);
        }

        private static List<BaseUnityPlugin> Load(List<KeyValuePair<Type, string>> found)
        {
            var result = new List<BaseUnityPlugin>();
            foreach (var pair in Order(found))
            {
                var type = pair.Key;
                var meta = BaseUnityPlugin.MetadataOf(type);
                var deps = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray();
                if (PluginInfos.TryGetValue(meta.GUID, out var existing) && existing.Instance != null)
                {
                    Log.LogWarning("Skipping [" + meta.Name + " " + meta.Version + "] because a plugin with the same GUID is already loaded");
                    continue;
                }
                var missing = deps.Where(d => d.IsHard && !Satisfied(d)).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: "
                        + string.Join(", ", missing.Select(d => d.DependencyGUID + (d.MinimumVersion != null ? " (v" + d.MinimumVersion + " or newer)" : ""))));
                    continue;
                }
                if (ManagerObject == null)
                {
                    ManagerObject = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    info.Instance = plugin;
                    Loaded.Add(plugin);
                    result.Add(plugin);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    Log.LogError("Error loading [" + meta.Name + " " + meta.Version + "]: " + e);
                }
            }
            return result;
        }

        private static bool Satisfied(BepInDependency d)
        {
            if (!PluginInfos.TryGetValue(d.DependencyGUID, out var info) || info.Instance == null) return false;
            return d.MinimumVersion == null || info.Metadata.Version >= d.MinimumVersion;
        }

        // Dependencies (hard or soft) that are among the found plug-ins come first; otherwise the
        // found order is kept. A cycle is broken by loading the rest in found order.
        private static List<KeyValuePair<Type, string>> Order(List<KeyValuePair<Type, string>> found)
        {
            var byGuid = new Dictionary<string, KeyValuePair<Type, string>>();
            foreach (var p in found)
            {
                var guid = BaseUnityPlugin.MetadataOf(p.Key).GUID;
                if (!byGuid.ContainsKey(guid)) byGuid[guid] = p;
            }
            var ordered = new List<KeyValuePair<Type, string>>();
            var state = new Dictionary<string, int>();
            void Visit(string guid)
            {
                if (state.TryGetValue(guid, out var s) && s != 0) return;
                state[guid] = 1;
                var p = byGuid[guid];
                foreach (BepInDependency d in p.Key.GetCustomAttributes(typeof(BepInDependency), true))
                {
                    if (byGuid.ContainsKey(d.DependencyGUID) && !(state.TryGetValue(d.DependencyGUID, out var ds) && ds == 1))
                        Visit(d.DependencyGUID);
                }
                state[guid] = 2;
                ordered.Add(p);
            }
            foreach (var guid in byGuid.Keys.ToList()) Visit(guid);
            return ordered;
        }
    }
}
