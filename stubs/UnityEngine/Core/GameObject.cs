// Stand-in for Unity's UnityEngine.GameObject: a named, layered, tagged holder of components with a
// Transform; SetActive drives Awake/OnEnable/OnDisable through the hierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_activeInHierarchy;
        internal bool m_dontDestroyOnLoad;
        internal bool m_beingDestroyed;
        int m_layer;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            AttachNew(m_transform);
            m_activeInHierarchy = true;
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null)
            {
                return;
            }
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        // Clone path: no activation yet (the cloner activates the finished hierarchy).
        internal GameObject(string name, bool inactiveShell)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            AttachNew(m_transform);
            m_activeInHierarchy = false;
        }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }

        public int layer
        {
            get { return m_layer; }
            set
            {
                if (value < 0 || value > 31)
                {
                    StandInEngine.Log("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                m_layer = value;
            }
        }

        public string tag
        {
            get { return m_tag; }
            set { m_tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool CompareTag(string tag) { return m_tag == tag; }

        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy { get { return m_activeInHierarchy; } }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value)
            {
                return;
            }
            m_activeSelf = value;
            RefreshActive();
        }

        // Recomputes activeInHierarchy from the parent and runs the messages of what changed.
        internal void RefreshActive()
        {
            if (m_destroyed || m_beingDestroyed)
            {
                return;
            }
            Transform parent = m_transform.m_parent;
            bool now = m_activeSelf && ((object)parent == null || parent.m_gameObject.m_activeInHierarchy);
            if (now == m_activeInHierarchy)
            {
                return;
            }
            m_activeInHierarchy = now;
            // Snapshots: the messages may add, remove or re-parent things.
            Component[] comps = m_components.ToArray();
            for (int i = 0; i < comps.Length; i++)
            {
                if (m_destroyed || m_activeInHierarchy != now)
                {
                    return;
                }
                Component c = comps[i];
                if (c.m_destroyed)
                {
                    continue;
                }
                if (now)
                {
                    c.OnHierarchyActivated();
                }
                else
                {
                    c.OnHierarchyDeactivated();
                }
            }
            Transform[] children = m_transform.m_children.ToArray();
            for (int i = 0; i < children.Length; i++)
            {
                if (m_destroyed || m_activeInHierarchy != now)
                {
                    return;
                }
                if (ReferenceEquals(children[i].m_parent, m_transform))
                {
                    children[i].m_gameObject.RefreshActive();
                }
            }
        }

        void AttachNew(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            c.OnAttach();
        }

        // ---- components -----------------------------------------------------------------------

        public T AddComponent<T>() where T : Component
        {
            return AddComponent(typeof(T)) as T;
        }

        public Component AddComponent(Type componentType)
        {
            if (m_destroyed)
            {
                StandInEngine.Log("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
                return null;
            }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                StandInEngine.Log("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                EnsureComponent(req.m_Type0);
                EnsureComponent(req.m_Type1);
                EnsureComponent(req.m_Type2);
            }
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                StandInEngine.LogException(e.InnerException ?? e);
                return null;
            }
            AttachNew(c);
            if (m_activeInHierarchy)
            {
                c.OnHierarchyActivated();
            }
            return c;
        }

        void EnsureComponent(Type t)
        {
            if (t != null && t != typeof(Transform) && GetComponent(t) == null)
            {
                AddComponent(t);
            }
        }

        // Cloner path: attach without messages.
        internal Component AddComponentForClone(Type componentType)
        {
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (MissingMethodException)
            {
                c = (Component)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(componentType);
                c.InitAsNew();
            }
            AttachNew(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            m_components.Remove(c);
        }

        public T GetComponent<T>()
        {
            for (int i = 0; i < m_components.Count; i++)
            {
                if (m_components[i] is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            for (int i = 0; i < m_components.Count; i++)
            {
                if (type.IsInstanceOfType(m_components[i]))
                {
                    return m_components[i];
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            for (int i = 0; i < m_components.Count; i++)
            {
                if (m_components[i] is T t)
                {
                    results.Add(t);
                }
            }
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            for (int i = 0; i < m_components.Count; i++)
            {
                if (type.IsInstanceOfType(m_components[i]))
                {
                    list.Add(m_components[i]);
                }
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return FindInChildren<T>(this, includeInactive);
        }

        static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.m_activeInHierarchy)
            {
                return default(T);
            }
            T own = go.GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            List<Transform> children = go.m_transform.m_children;
            for (int i = 0; i < children.Count; i++)
            {
                T found = FindInChildren<T>(children[i].m_gameObject, includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !m_activeInHierarchy)
            {
                return null;
            }
            Component own = GetComponent(type);
            if (own != null)
            {
                return own;
            }
            List<Transform> children = m_transform.m_children;
            for (int i = 0; i < children.Count; i++)
            {
                Component found = children[i].m_gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectInChildren(this, includeInactive, result);
        }

        public void GetComponentsInChildren<T>(List<T> result)
        {
            GetComponentsInChildren(false, result);
        }

        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.m_activeInHierarchy)
            {
                return;
            }
            for (int i = 0; i < go.m_components.Count; i++)
            {
                if (go.m_components[i] is T t)
                {
                    into.Add(t);
                }
            }
            List<Transform> children = go.m_transform.m_children;
            for (int i = 0; i < children.Count; i++)
            {
                CollectInChildren(children[i].m_gameObject, includeInactive, into);
            }
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            CollectInChildren(this, includeInactive, list);
            list.RemoveAll(c => !type.IsInstanceOfType(c));
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.m_activeInHierarchy)
                {
                    continue;
                }
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.m_activeInHierarchy)
                {
                    continue;
                }
                Component found = go.GetComponent(type);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.m_activeInHierarchy)
                {
                    continue;
                }
                for (int i = 0; i < go.m_components.Count; i++)
                {
                    if (go.m_components[i] is T c)
                    {
                        list.Add(c);
                    }
                }
            }
            return list.ToArray();
        }

        // ---- finding and primitives -----------------------------------------------------------

        // Active objects only; "a/b/c" matches an object c whose parent is b whose parent is a
        // (a leading '/' requires a to be a root).
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            bool rooted = name[0] == '/';
            string[] parts = name.Trim('/').Split('/');
            string last = parts[parts.Length - 1];
            int slots = RegistrySlotCount;
            for (int i = 0; i < slots; i++)
            {
                if (!(RegistrySlot(i) is GameObject go) || go.m_destroyed || !go.m_activeInHierarchy || go.m_name != last)
                {
                    continue;
                }
                Transform t = go.m_transform;
                bool match = true;
                for (int p = parts.Length - 2; p >= 0; p--)
                {
                    t = t.m_parent;
                    if ((object)t == null || t.m_gameObject.m_name != parts[p])
                    {
                        match = false;
                        break;
                    }
                }
                if (match && rooted && (object)t.m_parent != null)
                {
                    match = false;
                }
                if (match)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject FindWithTag(string tag)
        {
            int slots = RegistrySlotCount;
            for (int i = 0; i < slots; i++)
            {
                if (RegistrySlot(i) is GameObject go && !go.m_destroyed && go.m_activeInHierarchy && go.m_tag == tag)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            int slots = RegistrySlotCount;
            for (int i = 0; i < slots; i++)
            {
                if (RegistrySlot(i) is GameObject go && !go.m_destroyed && go.m_activeInHierarchy && go.m_tag == tag)
                {
                    list.Add(go);
                }
            }
            return list.ToArray();
        }

        // Cube: MeshFilter + MeshRenderer + BoxCollider of size 1. The presentation types (MeshFilter,
        // MeshRenderer, Mesh) are looked up by name so the core builds on its own.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Primitives.AddVisual(go, type);
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    Primitives.AddMeshCollider(go);
                    break;
            }
            return go;
        }

        // ---- destruction ----------------------------------------------------------------------

        internal override void DestroyNow()
        {
            if (m_destroyed || m_beingDestroyed)
            {
                return;
            }
            m_beingDestroyed = true;
            // OnDisable for everything that is live, then OnDestroy, children after their parent.
            DisableTree();
            DestroyTree();
            Transform parent = m_transform.m_parent;
            if ((object)parent != null)
            {
                parent.m_children.Remove(m_transform);
            }
        }

        void DisableTree()
        {
            m_beingDestroyed = true;
            if (!m_activeInHierarchy)
            {
                return;
            }
            m_activeInHierarchy = false;
            foreach (Component c in m_components.ToArray())
            {
                c.OnHierarchyDeactivated();
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.m_gameObject.DisableTree();
            }
        }

        void DestroyTree()
        {
            m_beingDestroyed = true;
            foreach (Component c in m_components.ToArray())
            {
                c.DestroyFromGameObject();
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                GameObject go = child.m_gameObject;
                if (!go.m_destroyed)
                {
                    go.DestroyTree();
                }
            }
            MarkDestroyed();
        }
    }
}
