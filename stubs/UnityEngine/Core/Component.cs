// Stand-in for Unity's UnityEngine.Component and Behaviour: a part of a GameObject (name, tag,
// transform and the GetComponent family forwarded to it); Behaviour adds `enabled`.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        // Engine state of MonoBehaviours. It lives here, above the fields Instantiate copies
        // (the copy stops at Component), so a clone starts fresh.
        internal bool m_awakeCalled;
        internal bool m_started;
        internal bool m_live;
        internal bool m_inLists;
        internal bool m_pendingStart;
        internal bool m_destroyCalled;
        internal MessageTable m_messages;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return (object)m_gameObject != null ? m_gameObject.m_transform : null; } }

        internal override string GetNameInternal()
        {
            return (object)m_gameObject != null ? m_gameObject.m_name : m_name;
        }

        internal override void SetNameInternal(string value)
        {
            if ((object)m_gameObject != null)
            {
                m_gameObject.name = value;
            }
            else
            {
                m_name = value ?? "";
            }
        }

        public string tag
        {
            get { return m_gameObject.tag; }
            set { m_gameObject.tag = value; }
        }

        public bool CompareTag(string tag) { return m_gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return m_gameObject.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { m_gameObject.GetComponents(results); }
        public Component[] GetComponents(Type type) { return m_gameObject.GetComponents(type); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return m_gameObject.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { m_gameObject.GetComponentsInChildren(includeInactive, result); }
        public void GetComponentsInChildren<T>(List<T> result) { m_gameObject.GetComponentsInChildren(false, result); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return m_gameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_gameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type, bool includeInactive = false) { return m_gameObject.GetComponentInParent(type, includeInactive); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInParent<T>(includeInactive); }

        // ---- engine hooks ---------------------------------------------------------------------

        // After the component is attached to its GameObject (AddComponent or a clone).
        internal virtual void OnAttach()
        {
        }

        internal virtual void OnHierarchyActivated()
        {
        }

        internal virtual void OnHierarchyDeactivated()
        {
        }

        // Messages before the component dies (MonoBehaviour: OnDisable, OnDestroy).
        internal virtual void BeforeDestroy()
        {
        }

        internal void DestroyFromGameObject()
        {
            if (m_destroyed)
            {
                return;
            }
            BeforeDestroy();
            MarkDestroyed();
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            if (this is Transform)
            {
                StandInEngine.Log("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if ((object)m_gameObject == null || m_gameObject.m_beingDestroyed)
            {
                BeforeDestroy();
                MarkDestroyed();
                return;
            }
            BeforeDestroy();
            MarkDestroyed();
            m_gameObject.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                OnEnabledChanged();
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_enabled && (object)m_gameObject != null && m_gameObject.m_activeInHierarchy && !m_destroyed; }
        }

        internal virtual void OnEnabledChanged()
        {
        }
    }
}
