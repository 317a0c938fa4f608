// Replacement for KydlCore's KyPrefabs: waits for the game's prefabs and clones them into new
// prefabs. WhenVanillaAvailable runs an action once ZNetScene holds its prefabs (at once, or right
// after the next ZNetScene.Awake through KydlCore's own Harmony postfix). Clone copies a vanilla
// prefab under an inactive DontDestroyOnLoad container (so the copy wakes no scripts), renames it
// and registers it in the scene's m_prefabs / m_namedPrefabs, and again in every later scene.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace KydlCore.Common
{
    public static class KyPrefabs
    {
        public const string HarmonyId = "com.velvemex.KydlCore.prefabs";

        private static readonly List<Action> Pending = new List<Action>();
        private static readonly Dictionary<string, GameObject> Clones = new Dictionary<string, GameObject>();
        private static GameObject _container;
        private static Harmony _harmony;

        private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        // True while the scene exists and has its prefabs.
        public static bool VanillaReady => ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null && ZNetScene.instance.m_prefabs.Count > 0;

        public static void WhenVanillaAvailable(Action a)
        {
            if (a == null) return;
            Install();
            if (VanillaReady) Run(a);
            else lock (Pending) Pending.Add(a);
        }

        public static GameObject Clone(string name, string vanillaName)
        {
            if (Clones.TryGetValue(name, out var existing) && existing != null) return existing;
            var vanilla = FindInScene(vanillaName);
            if (vanilla == null)
            {
                ModLog.Warn("KyPrefabs: no vanilla prefab '" + vanillaName + "' to clone as '" + name + "'");
                return null;
            }
            var clone = UnityEngine.Object.Instantiate(vanilla, Container().transform);
            clone.name = name;
            Clones[name] = clone;
            Register(ZNetScene.instance, clone);
            return clone;
        }

        // A clone made here first, else the scene's own prefab of that name.
        public static GameObject Get(string name)
        {
            if (name == null) return null;
            if (Clones.TryGetValue(name, out var clone) && clone != null) return clone;
            return FindInScene(name);
        }

        // Puts a prefab in the scene's lists (by name and by stable hash of the name) and keeps it
        // for later scenes; KyItems uses it for contributed prefabs not made by Clone.
        public static void Keep(GameObject prefab)
        {
            if (prefab == null) return;
            Clones[prefab.name] = prefab;
            if (ZNetScene.instance != null) Register(ZNetScene.instance, prefab);
        }

        // Hooks ZNetScene.Awake once; the plug-in calls it at load and every entry point here
        // calls it too, so the hook is in place even without the plug-in.
        public static void Install()
        {
            if (_harmony != null) return;
            _harmony = new Harmony(HarmonyId);
            _harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(KyPrefabs), nameof(SceneAwakePostfix)));
        }

        // Undoes Install and forgets clones and waiting actions (between test games).
        public static void Reset()
        {
            if (_harmony != null) _harmony.UnpatchAll(HarmonyId);
            _harmony = null;
            lock (Pending) Pending.Clear();
            Clones.Clear();
            if (_container != null) UnityEngine.Object.DestroyImmediate(_container);
            _container = null;
        }

        private static void SceneAwakePostfix(ZNetScene __instance)
        {
            foreach (var pair in new List<KeyValuePair<string, GameObject>>(Clones))
            {
                if (pair.Value == null) Clones.Remove(pair.Key);
                else Register(__instance, pair.Value);
            }
            Loc.Teach();
            List<Action> run;
            lock (Pending)
            {
                run = new List<Action>(Pending);
                Pending.Clear();
            }
            foreach (var a in run) Run(a);
        }

        private static void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { ModLog.Error("KyPrefabs: a WhenVanillaAvailable action failed: " + e); }
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (scene == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            if (NamedPrefabs?.GetValue(scene) is Dictionary<int, GameObject> named)
                named[prefab.name.GetStableHashCode()] = prefab;
        }

        private static GameObject FindInScene(string name)
        {
            var scene = ZNetScene.instance;
            if (scene == null || name == null) return null;
            if (NamedPrefabs?.GetValue(scene) is Dictionary<int, GameObject> named
                && named.TryGetValue(name.GetStableHashCode(), out var byHash) && byHash != null)
                return byHash;
            foreach (var p in scene.m_prefabs)
                if (p != null && p.name == name) return p;
            return null;
        }

        private static GameObject Container()
        {
            if (_container == null)
            {
                _container = new GameObject("KydlCore_Prefabs");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            return _container;
        }
    }
}
