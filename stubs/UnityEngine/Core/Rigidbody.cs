// Stand-in for Unity's UnityEngine.Rigidbody: velocity, forces and a simple integration step run by
// Physics after FixedUpdate (gravity, damping, move, stop at non-trigger colliders of other objects).
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        internal Vector3 m_velocity;
        internal Vector3 m_angularVelocity;
        float m_mass = 1f;

        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyConstraints constraints { get; set; }

        internal override void OnAttach()
        {
            Physics.Register(this);
        }

        public float mass
        {
            get { return m_mass; }
            set { m_mass = Math.Max(1E-07f, value); }
        }

        public float drag
        {
            get { return linearDamping; }
            set { linearDamping = value; }
        }

        public float angularDrag
        {
            get { return angularDamping; }
            set { angularDamping = value; }
        }

        public bool freezeRotation
        {
            get { return (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; }
            set
            {
                constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
            }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public Vector3 linearVelocity
        {
            get { return m_velocity; }
            set { m_velocity = value; }
        }

        public Vector3 velocity
        {
            get { return m_velocity; }
            set { m_velocity = value; }
        }

        public Vector3 angularVelocity
        {
            get { return m_angularVelocity; }
            set { m_angularVelocity = value; }
        }

        public Vector3 worldCenterOfMass { get { return transform.position; } }
        public Vector3 centerOfMass { get; set; }

        public void MovePosition(Vector3 position)
        {
            transform.position = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            transform.rotation = rot;
        }

        public void AddForce(Vector3 force)
        {
            AddForce(force, ForceMode.Force);
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            m_velocity += Change(force, mode);
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force)
        {
            AddForce(new Vector3(x, y, z), mode);
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            AddForce(transform.TransformDirection(force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            m_angularVelocity += Change(torque, mode);
        }

        // The velocity change one fixed step of this force gives.
        Vector3 Change(Vector3 f, ForceMode mode)
        {
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Acceleration: return f * dt;
                case ForceMode.Impulse: return f / m_mass;
                case ForceMode.VelocityChange: return f;
                default: return f * (dt / m_mass);
            }
        }

        public void Sleep()
        {
            m_velocity = Vector3.zero;
            m_angularVelocity = Vector3.zero;
        }

        public void WakeUp()
        {
        }

        public bool IsSleeping()
        {
            return m_velocity.sqrMagnitude < 1E-8f && m_angularVelocity.sqrMagnitude < 1E-8f;
        }

        // One fixed step: gravity, damping, constraints, then a move that stops at what it would hit.
        internal void Integrate(float dt)
        {
            Vector3 v = m_velocity;
            if (useGravity)
            {
                v += Physics.gravity * dt;
            }
            if (linearDamping > 0f)
            {
                v *= 1f / (1f + linearDamping * dt);
            }
            RigidbodyConstraints c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0)
            {
                v.x = 0f;
            }
            if ((c & RigidbodyConstraints.FreezePositionY) != 0)
            {
                v.y = 0f;
            }
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0)
            {
                v.z = 0f;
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

            Vector3 w = m_angularVelocity;
            if ((c & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation)
            {
                w = Vector3.zero;
            }
            if (w.sqrMagnitude > 1E-12f)
            {
                if (w.magnitude > maxAngularVelocity)
                {
                    w = w.normalized * maxAngularVelocity;
                }
                tr.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * tr.rotation;
                if (angularDamping > 0f)
                {
                    w *= 1f / (1f + angularDamping * dt);
                }
            }
            m_angularVelocity = w;
        }
    }
}
