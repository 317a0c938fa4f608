// Stand-in for Unity's UnityEngine.Component and Behaviour: a part of a GameObject (name,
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
        /// <summary>
        /// Without an owning GameObject this stub gives null, while in Unity every component
        /// belongs to a GameObject.
        /// </summary>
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

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(false); }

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

        internal virtual void OnEnabledChanged()
        {
        }
    }
}
