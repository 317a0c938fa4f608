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

        // Clone path: no activation yet (the cloner activates the finished hierarchy).
        internal GameObject(string name, bool inactiveShell)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            AttachNew(m_transform);
            m_activeInHierarchy = false;
        }

        public Transform transform { get { return m_transform; } }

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
            // Any non-empty string is taken as the tag here, whereas Unity throws for a tag that
            // is not defined in the project.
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
            // RequireComponent attributes on the new type are not applied here, whereas Unity's
            // AddComponent also adds the components they name.
            AttachNew(c);
            if (m_activeInHierarchy)
            {
                c.OnHierarchyActivated();
            }
            return c;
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

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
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

        // ---- primitives -----------------------------------------------------------------------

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
