// Stand-in for Unity's UnityEngine.Transform: local position/rotation/scale in a parent chain, world
// values computed through the parents, children in sibling order; re-parenting updates activation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform()
        {
        }

        // World data cached until a local value here or above changes. Invariant: a dirty
        // transform has only dirty descendants, so invalidation stops at the first dirty one.
        bool m_dirty = true;
        bool m_inverseDirty = true;
        Matrix4x4 m_localToWorld;
        Matrix4x4 m_worldToLocal;
        Quaternion m_worldRotation;
        Vector3 m_worldScale;
        static int s_worldVersion;

        // Bumped each time this transform's world data is recomputed (colliders cache on it).
        internal int m_version;

        internal void Invalidate()
        {
            if (m_dirty)
            {
                return;
            }
            m_dirty = true;
            m_inverseDirty = true;
            for (int i = 0; i < m_children.Count; i++)
            {
                m_children[i].Invalidate();
            }
        }

        internal void EnsureWorld()
        {
            if (!m_dirty)
            {
                return;
            }
            Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
            if ((object)m_parent == null)
            {
                m_localToWorld = local;
                m_worldRotation = m_localRotation;
                m_worldScale = m_localScale;
            }
            else
            {
                m_parent.EnsureWorld();
                m_localToWorld = m_parent.m_localToWorld * local;
                m_worldRotation = Quaternion.Normalize(m_parent.m_worldRotation * m_localRotation);
                m_worldScale = Vector3.Scale(m_parent.m_worldScale, m_localScale);
            }
            m_inverseDirty = true;
            m_version = ++s_worldVersion;
            m_dirty = false;
        }

        void EnsureInverse()
        {
            EnsureWorld();
            if (m_inverseDirty)
            {
                m_worldToLocal = m_localToWorld.inverse;
                m_inverseDirty = false;
            }
        }

        // ---- local values ---------------------------------------------------------------------

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; Invalidate(); }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = Quaternion.Normalize(value); Invalidate(); }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; Invalidate(); }
        }

        // ---- world values ---------------------------------------------------------------------

        public Vector3 position
        {
            get
            {
                EnsureWorld();
                return new Vector3(m_localToWorld.m03, m_localToWorld.m13, m_localToWorld.m23);
            }
            set
            {
                m_localPosition = (object)m_parent == null ? value : m_parent.InverseTransformPoint(value);
                Invalidate();
            }
        }

        public Quaternion rotation
        {
            get
            {
                EnsureWorld();
                return m_worldRotation;
            }
            set
            {
                Quaternion q = Quaternion.Normalize(value);
                m_localRotation = (object)m_parent == null ? q : Quaternion.Normalize(Quaternion.Inverse(m_parent.rotation) * q);
                Invalidate();
            }
        }

        /// <summary>
        /// Read-only in this stub, unlike Unity's eulerAngles, which can also be set.
        /// </summary>
        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
        }

        // Product of the scales up the chain (like Unity's, exact only without skew).
        public Vector3 lossyScale
        {
            get
            {
                EnsureWorld();
                return m_worldScale;
            }
        }

        /// <summary>
        /// Read-only in this stub, unlike Unity's forward, which can also be set to turn the
        /// transform.
        /// </summary>
        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                EnsureWorld();
                return m_localToWorld;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                EnsureInverse();
                return m_worldToLocal;
            }
        }

        // ---- conversions ----------------------------------------------------------------------

        public Vector3 TransformPoint(Vector3 p)
        {
            EnsureWorld();
            return m_localToWorld.MultiplyPoint3x4(p);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            EnsureInverse();
            return m_worldToLocal.MultiplyPoint3x4(p);
        }

        static Vector3 DivideScale(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        // ---- hierarchy ------------------------------------------------------------------------

        public Transform parent
        {
            // Read-only in this stub, unlike Unity's parent, which also has a setter. Re-parenting
            // here goes only through the two-argument SetParent.
            get { return m_parent; }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && parent.m_destroyed)
            {
                parent = null;
            }
            if (ReferenceEquals(parent, m_parent))
            {
                return;
            }
            if ((object)parent != null && parent.IsChildOf(this))
            {
                StandInEngine.Log("Cannot make '" + name + "' a child of its own descendant '" + parent.name + "'.");
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            GameObject oldRoot = root.m_gameObject;
            if ((object)m_parent != null)
            {
                m_parent.m_children.Remove(this);
            }
            m_parent = parent;
            Invalidate();
            if ((object)parent != null)
            {
                parent.m_children.Add(this);
            }
            else
            {
                // A detached object stays in the scene its old root was in.
                m_gameObject.m_dontDestroyOnLoad = oldRoot.m_dontDestroyOnLoad;
            }
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                m_localScale = (object)parent == null ? worldScale : DivideScale(worldScale, parent.lossyScale);
            }
            Invalidate();
            m_gameObject.RefreshActive();
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.m_parent != null)
                {
                    t = t.m_parent;
                }
                return t;
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.m_parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        // Over a snapshot, so callers may re-parent or destroy children while walking.
        public IEnumerator GetEnumerator()
        {
            return m_children.ToArray().GetEnumerator();
        }
    }
}
