// Stand-in for Unity's UnityEngine.Rigidbody: velocity and a simple integration step run by
// Physics after FixedUpdate (gravity, move, stop at non-trigger colliders of other objects).
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        internal Vector3 m_velocity;
        float m_mass = 1f;

        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        internal override void OnAttach()
        {
            Physics.Register(this);
        }

        public float mass
        {
            get { return m_mass; }
            set { m_mass = Math.Max(1E-07f, value); }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Vector3 linearVelocity
        {
            get { return m_velocity; }
            set { m_velocity = value; }
        }

        // One fixed step: gravity, then a move that stops at what it would hit.
        internal void Integrate(float dt)
        {
            Vector3 v = m_velocity;
            if (useGravity)
            {
                v += Physics.gravity * dt;
            }
            Transform tr = transform;
            Vector3 move = v * dt;
            if (move.sqrMagnitude > 1E-14f)
            {
                Vector3 p = tr.position;
                Vector3 n;
                float left;
                if (Physics.CastBody(this, p, move, out p, out n, out left))
                {
                    float into = Vector3.Dot(v, n);
                    if (into < 0f)
                    {
                        v -= n * into;
                    }
                    // Slide what is left of the move along the surface, once.
                    Vector3 slide = Vector3.ProjectOnPlane(move, n).normalized * left;
                    if (slide.sqrMagnitude > 1E-12f && Physics.CastBody(this, p, slide, out p, out n, out left))
                    {
                        into = Vector3.Dot(v, n);
                        if (into < 0f)
                        {
                            v -= n * into;
                        }
                    }
                }
                tr.position = p;
            }
            m_velocity = v;
        }
    }
}
