// Stand-in for Unity's UnityEngine.Object: the base of every engine object. Keeps a registry of
// live objects (Resources.FindObjectsOfTypeAll, FindObjectsByType), makes destroyed objects compare
// equal to null, defers Destroy to the end of the frame (StandInEngine) and clones on Instantiate.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        static int s_nextInstanceId;
        // Registry in creation order; destroyed slots become null and are compacted at safe points.
        static readonly List<Object> s_live = new List<Object>();
        static int s_holes;

        internal int m_instanceId;
        internal int m_registryIndex = -1;
        internal bool m_destroyed;
        internal bool m_keepAcrossShutdown;
        internal string m_name = "";

        public Object()
        {
            InitAsNew();
        }

        // Gives a fresh identity to an object (constructed or copied without a constructor).
        internal void InitAsNew()
        {
            // Ids here count up from 1 in creation order and are always positive, unlike Unity,
            // where objects created at runtime get negative ids.
            m_instanceId = ++s_nextInstanceId;
            m_destroyed = false;
            m_registryIndex = s_live.Count;
            s_live.Add(this);
        }

        public string name
        {
            get { return GetNameInternal(); }
            set { SetNameInternal(value); }
        }

        internal virtual string GetNameInternal() { return m_name; }
        internal virtual void SetNameInternal(string value) { m_name = value ?? ""; }

        public int GetInstanceID() { return m_instanceId; }

        public override int GetHashCode() { return m_instanceId; }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && (object)o == null)
            {
                return false;
            }
            return this == o;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.m_destroyed;
            bool yNull = (object)y == null || y.m_destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists)
        {
            return (object)exists != null && !exists.m_destroyed;
        }

        // ---- registry -------------------------------------------------------------------------

        // Every live (not destroyed) object, assets included, in creation order.
        internal static IEnumerable<Object> AllLive()
        {
            for (int i = 0; i < s_live.Count; i++)
            {
                Object o = s_live[i];
                if ((object)o != null && !o.m_destroyed)
                {
                    yield return o;
                }
            }
        }

        internal static int RegistrySlotCount { get { return s_live.Count; } }
        internal static Object RegistrySlot(int i) { return s_live[i]; }

        // Marks an asset (shader table, built-in font...) to stay registered across StandInEngine.Shutdown.
        internal static void KeepAcrossShutdown(Object o)
        {
            if ((object)o != null)
            {
                o.m_keepAcrossShutdown = true;
            }
        }

        internal void MarkDestroyed()
        {
            if (m_destroyed)
            {
                return;
            }
            m_destroyed = true;
            Unregister();
        }

        internal void Unregister()
        {
            if (m_registryIndex >= 0 && m_registryIndex < s_live.Count && ReferenceEquals(s_live[m_registryIndex], this))
            {
                s_live[m_registryIndex] = null;
                s_holes++;
            }
            m_registryIndex = -1;
        }

        // Called by the engine between frames only (never while AllLive is being walked).
        internal static void CompactRegistry(bool force)
        {
            if (!force && (s_holes < 256 || s_holes * 4 < s_live.Count))
            {
                return;
            }
            int w = 0;
            for (int r = 0; r < s_live.Count; r++)
            {
                Object o = s_live[r];
                if ((object)o != null)
                {
                    o.m_registryIndex = w;
                    s_live[w++] = o;
                }
            }
            s_live.RemoveRange(w, s_live.Count - w);
            s_holes = 0;
        }

        // Shutdown: forget every object not marked to survive (the scene objects are destroyed first).
        internal static void ResetRegistry()
        {
            for (int i = 0; i < s_live.Count; i++)
            {
                Object o = s_live[i];
                if ((object)o != null && !o.m_keepAcrossShutdown)
                {
                    o.m_registryIndex = -1;
                    s_live[i] = null;
                    s_holes++;
                }
            }
            CompactRegistry(true);
        }

        // ---- destruction ----------------------------------------------------------------------

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!obj)
            {
                return;
            }
            StandInEngine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj)
            {
                return;
            }
            // allowDestroyingAssets is ignored here, so any object, asset or not, is destroyed;
            // Unity refuses to destroy an asset unless that flag is true.
            obj.DestroyNow();
        }

        // Does the destruction; GameObject and Component run their messages first.
        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if ((object)go == null && target is Component c)
            {
                go = c.gameObject;
            }
            if (!go)
            {
                return;
            }
            // Here the flag is set on the root of the given object's hierarchy, unlike Unity,
            // which only accepts a root GameObject (or a component on one) and warns for anything
            // else.
            go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }

        // ---- instantiation --------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)InstantiateCore(original, null, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)InstantiateCore(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)InstantiateCore(original, parent, worldPositionStays, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)InstantiateCore(original, null, true, true, position, rotation);
        }

        static Object InstantiateCore(Object original, Transform parent, bool worldSpace, bool placed, Vector3 position, Quaternion rotation)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject go)
            {
                return Cloner.CloneHierarchy(go, null, parent, worldSpace, placed, position, rotation);
            }
            if (original is Component comp)
            {
                return Cloner.CloneHierarchy(comp.gameObject, comp, parent, worldSpace, placed, position, rotation);
            }
            Object copy = original.InstantiateAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Copy of a non-scene object (material, mesh, ScriptableObject...); field by field by default,
        // containers copied. Presentation types may override it.
        internal virtual Object InstantiateAsset()
        {
            return Cloner.CopyAsset(this);
        }

        // ---- finding --------------------------------------------------------------------------

        internal static bool IsFindable(Object o, bool includeInactive)
        {
            if ((object)o == null || o.m_destroyed)
            {
                return false;
            }
            if (includeInactive)
            {
                return true;
            }
            if (o is GameObject g)
            {
                return g.activeInHierarchy;
            }
            if (o is Component c)
            {
                return (object)c.m_gameObject != null && c.m_gameObject.activeInHierarchy;
            }
            return true;
        }

        /// <summary>
        /// sortMode is ignored and results always come in registry order. Ids only grow, and
        /// compaction keeps that order, so the result is also in ascending instance id for both
        /// modes, whereas Unity guarantees no order for None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindAll<T>(false);
        }

        // Not in Unity without a sort mode; kept for callers written against the team contract.
        public static T[] FindObjectsByType<T>() where T : Object
        {
            return FindAll<T>(false);
        }

        public static T FindObjectOfType<T>() where T : Object { return FindFirst<T>(false); }

        internal static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            for (int i = 0; i < s_live.Count; i++)
            {
                if (s_live[i] is T t && IsFindable(t, includeInactive))
                {
                    result.Add(t);
                }
            }
            return result.ToArray();
        }

        static T FindFirst<T>(bool includeInactive) where T : Object
        {
            for (int i = 0; i < s_live.Count; i++)
            {
                if (s_live[i] is T t && IsFindable(t, includeInactive))
                {
                    return t;
                }
            }
            return null;
        }
    }
}
