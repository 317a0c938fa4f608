// Stand-in for Unity's UnityEngine.MonoBehaviour: the script base class. Gets its messages from the
// frame loop (StandInEngine), runs coroutines and InvokeRepeating by method name.
using System;
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal MessageTable Messages
        {
            get
            {
                if (m_messages == null)
                {
                    m_messages = MessageTable.For(GetType());
                }
                return m_messages;
            }
        }

        // ---- lifecycle ------------------------------------------------------------------------

        internal override void OnHierarchyActivated()
        {
            if (!m_awakeCalled)
            {
                m_awakeCalled = true;
                StandInEngine.Call(this, Messages.Awake);
                if (m_destroyed || (object)m_gameObject == null || !m_gameObject.m_activeInHierarchy)
                {
                    return;
                }
            }
            RefreshLive();
        }

        internal override void OnHierarchyDeactivated()
        {
            RefreshLive();
            Scheduler.StopAllCoroutines(this);
        }

        internal override void OnEnabledChanged()
        {
            RefreshLive();
        }

        // Live = enabled, awake, in an active hierarchy: gets OnEnable and the per-frame messages.
        internal void RefreshLive()
        {
            bool want = m_enabled && !m_destroyed && m_awakeCalled && (object)m_gameObject != null
                && m_gameObject.m_activeInHierarchy && !m_gameObject.m_beingDestroyed;
            if (want == m_live)
            {
                return;
            }
            m_live = want;
            if (want)
            {
                StandInEngine.RegisterLive(this);
                StandInEngine.Call(this, Messages.OnEnable);
            }
            else
            {
                StandInEngine.MarkListsDirty();
                StandInEngine.Call(this, Messages.OnDisable);
            }
        }

        internal override void BeforeDestroy()
        {
            if (m_live)
            {
                m_live = false;
                StandInEngine.MarkListsDirty();
                StandInEngine.Call(this, Messages.OnDisable);
            }
            Scheduler.StopAllCoroutines(this);
            Scheduler.CancelInvoke(this, null);
            if (m_awakeCalled && !m_destroyCalled)
            {
                m_destroyCalled = true;
                StandInEngine.Call(this, Messages.OnDestroy);
            }
        }

        // ---- coroutines -----------------------------------------------------------------------

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (m_destroyed || (object)m_gameObject == null || !m_gameObject.m_activeInHierarchy)
            {
                StandInEngine.Log("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Scheduler.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            Scheduler.Stop(this, routine);
        }

        // ---- invokes --------------------------------------------------------------------------

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 1E-05f && repeatRate != 0f)
            {
                throw new UnityException("Invoke repeat rate has to be larger than 0.00001F)");
            }
            Scheduler.AddInvoke(this, methodName, time, repeatRate);
        }
    }
}
