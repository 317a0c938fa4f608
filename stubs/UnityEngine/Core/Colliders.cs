// Stand-in for Unity's UnityEngine.Collider, BoxCollider, SphereCollider, CapsuleCollider and
// MeshCollider: world-space shapes from the transform (position, rotation, lossy scale) with real
// ray, sphere-sweep and overlap maths. MeshCollider uses its mesh's bounds as a box. Subclasses in
// other stand-ins override Raycast/bounds (and may override the StandIn* sweep/overlap tests).
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public class Collider : Component
    {
        internal bool m_colliderEnabled = true;

        public bool enabled
        {
            get { return m_colliderEnabled; }
            set { m_colliderEnabled = value; }
        }

        public bool isTrigger { get; set; }

        internal override void OnAttach()
        {
            Physics.Register(this);
        }

        // World-space axis-aligned bounds.
        public virtual Bounds bounds
        {
            // These bounds, and those of the subclasses, ignore enabled and whether the GameObject
            // is active. Unity reports an empty box for a disabled collider or an inactive object.
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        // World space; a ray starting inside the shape does not hit it (as in Unity).
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Bounds b = bounds;
            if (b.Contains(ray.origin) || !b.IntersectRay(ray, out float d) || d > maxDistance)
            {
                return false;
            }
            Vector3 p = ray.GetPoint(d);
            hitInfo.point = p;
            hitInfo.distance = d;
            hitInfo.normal = AabbNormal(b, p);
            hitInfo.collider = this;
            return true;
        }

        // Sphere sweep (stand-in only). The default backs the ray hit off along the hit normal,
        // which is exact for a flat surface.
        public virtual bool StandInSphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance)
        {
            if (!Raycast(ray, out hitInfo, maxDistance + radius * 4f))
            {
                return false;
            }
            float cos = -Vector3.Dot(ray.direction, hitInfo.normal);
            if (cos < 0.05f)
            {
                cos = 0.05f;
            }
            float d = hitInfo.distance - radius / cos;
            if (d < 0f || d > maxDistance)
            {
                return false;
            }
            hitInfo.distance = d;
            return true;
        }

        // Overlap tests (stand-in only); the defaults use the world bounds.
        public virtual bool StandInOverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            Bounds b = bounds;
            return Obb.Overlap(Obb.FromBounds(b), new Obb(center, orientation, halfExtents));
        }

        public virtual bool StandInOverlapSphere(Vector3 center, float radius)
        {
            return bounds.SqrDistance(center) <= radius * radius;
        }

        // Bounds for the physics broad phase (box colliders answer from their cache).
        internal virtual Bounds QuickBounds()
        {
            return bounds;
        }

        static Vector3 AabbNormal(Bounds b, Vector3 p)
        {
            Vector3 rel = p - b.center;
            Vector3 e = b.extents;
            float bestGap = float.MaxValue;
            Vector3 n = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                float gap = e[i] - Math.Abs(rel[i]);
                if (gap < bestGap)
                {
                    bestGap = gap;
                    n = Vector3.zero;
                    n[i] = rel[i] >= 0f ? 1f : -1f;
                }
            }
            return n;
        }

        internal static float MaxAbs(Vector3 v)
        {
            return Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        }

        // Shared by box-shaped colliders: ray/sweep against an oriented box.
        internal bool RaycastBox(Obb box, Ray ray, float grow, float maxDistance, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            if (!box.Ray(ray.origin, ray.direction, grow, out float t, out Vector3 normal) || t > maxDistance)
            {
                return false;
            }
            Vector3 centre = ray.GetPoint(t);
            hitInfo.point = grow > 0f ? box.ClosestPoint(centre) : centre;
            hitInfo.normal = normal;
            hitInfo.distance = t;
            hitInfo.collider = this;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_center = Vector3.zero;
        Vector3 m_size = Vector3.one;

        // World box cached against the transform's world version.
        Obb m_box;
        Bounds m_aabb;
        int m_boxVersion = -1;

        public Vector3 center
        {
            get { return m_center; }
            set { m_center = value; m_boxVersion = -1; }
        }

        public Vector3 size
        {
            get { return m_size; }
            set { m_size = value; m_boxVersion = -1; }
        }

        internal Obb WorldBox()
        {
            Transform t = transform;
            t.EnsureWorld();
            if (t.m_version != m_boxVersion)
            {
                Vector3 half = Vector3.Scale(m_size, t.lossyScale) * 0.5f;
                m_box = new Obb(t.TransformPoint(m_center), t.rotation, new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)));
                m_aabb = m_box.Aabb();
                m_boxVersion = t.m_version;
            }
            return m_box;
        }

        public override Bounds bounds
        {
            get
            {
                WorldBox();
                return m_aabb;
            }
        }

        internal override Bounds QuickBounds()
        {
            WorldBox();
            return m_aabb;
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return RaycastBox(WorldBox(), ray, 0f, maxDistance, out hitInfo);
        }

        public override bool StandInSphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance)
        {
            return RaycastBox(WorldBox(), ray, radius, maxDistance, out hitInfo);
        }

        public override bool StandInOverlapBox(Vector3 c, Vector3 halfExtents, Quaternion orientation)
        {
            return Obb.Overlap(WorldBox(), new Obb(c, orientation, halfExtents));
        }

        public override bool StandInOverlapSphere(Vector3 c, float radius)
        {
            return (WorldBox().ClosestPoint(c) - c).sqrMagnitude <= radius * radius;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        void World(out Vector3 c, out float r)
        {
            Transform t = transform;
            c = t.TransformPoint(center);
            r = radius * MaxAbs(t.lossyScale);
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 c, out float r);
                return new Bounds(c, new Vector3(r, r, r) * 2f);
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return Sweep(ray, 0f, maxDistance, out hitInfo);
        }

        public override bool StandInSphereCast(Ray ray, float r, out RaycastHit hitInfo, float maxDistance)
        {
            return Sweep(ray, r, maxDistance, out hitInfo);
        }

        bool Sweep(Ray ray, float grow, float maxDistance, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            World(out Vector3 c, out float r);
            if (!Shapes.RaySphere(ray.origin, ray.direction, c, r + grow, out float t) || t > maxDistance)
            {
                return false;
            }
            Vector3 n = (ray.GetPoint(t) - c).normalized;
            hitInfo.point = c + n * r;
            hitInfo.normal = n;
            hitInfo.distance = t;
            hitInfo.collider = this;
            return true;
        }

        public override bool StandInOverlapBox(Vector3 boxCenter, Vector3 halfExtents, Quaternion orientation)
        {
            World(out Vector3 c, out float r);
            return (new Obb(boxCenter, orientation, halfExtents).ClosestPoint(c) - c).sqrMagnitude <= r * r;
        }

        public override bool StandInOverlapSphere(Vector3 p, float r2)
        {
            World(out Vector3 c, out float r);
            return (p - c).sqrMagnitude <= (r + r2) * (r + r2);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // 0 = X, 1 = Y, 2 = Z axis.
        public int direction { get; set; } = 1;

        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            float other = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i != direction)
                {
                    other = Math.Max(other, Math.Abs(s[i]));
                }
            }
            r = radius * other;
            float halfLine = Math.Max(0f, height * 0.5f * Math.Abs(s[direction]) - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 worldAxis = t.rotation * axis;
            a = c - worldAxis * halfLine;
            b = c + worldAxis * halfLine;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.zero);
                box.Encapsulate(b);
                box.Expand(r * 2f);
                return box;
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return Sweep(ray, 0f, maxDistance, out hitInfo);
        }

        public override bool StandInSphereCast(Ray ray, float r, out RaycastHit hitInfo, float maxDistance)
        {
            return Sweep(ray, r, maxDistance, out hitInfo);
        }

        bool Sweep(Ray ray, float grow, float maxDistance, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            World(out Vector3 a, out Vector3 b, out float r);
            if (!Shapes.RayCapsule(ray.origin, ray.direction, a, b, r + grow, out float t) || t > maxDistance)
            {
                return false;
            }
            Vector3 p = ray.GetPoint(t);
            Vector3 axisPoint = Shapes.ClosestOnSegment(a, b, p);
            Vector3 n = (p - axisPoint).normalized;
            hitInfo.point = axisPoint + n * r;
            hitInfo.normal = n;
            hitInfo.distance = t;
            hitInfo.collider = this;
            return true;
        }

        public override bool StandInOverlapSphere(Vector3 p, float r2)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return (Shapes.ClosestOnSegment(a, b, p) - p).sqrMagnitude <= (r + r2) * (r + r2);
        }

        // Capsule vs box: the capsule's own oriented box (close enough for the stand-ins).
        public override bool StandInOverlapBox(Vector3 c, Vector3 halfExtents, Quaternion orientation)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 half = new Vector3(r, r, r);
            half[direction] = (b - a).magnitude * 0.5f + r;
            return Obb.Overlap(new Obb((a + b) * 0.5f, transform.rotation, half), new Obb(c, orientation, halfExtents));
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        bool WorldBox(out Obb box)
        {
            Mesh m = sharedMesh;
            if (m == null)
            {
                box = default(Obb);
                return false;
            }
            Bounds b = m.bounds;
            Transform t = transform;
            Vector3 half = Vector3.Scale(b.extents, t.lossyScale);
            box = new Obb(t.TransformPoint(b.center), t.rotation, new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)));
            return true;
        }

        public override Bounds bounds
        {
            get { return WorldBox(out Obb box) ? box.Aabb() : new Bounds(transform.position, Vector3.zero); }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            return WorldBox(out Obb box) && RaycastBox(box, ray, 0f, maxDistance, out hitInfo);
        }

        public override bool StandInSphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            return WorldBox(out Obb box) && RaycastBox(box, ray, radius, maxDistance, out hitInfo);
        }

        public override bool StandInOverlapBox(Vector3 c, Vector3 halfExtents, Quaternion orientation)
        {
            return WorldBox(out Obb box) && Obb.Overlap(box, new Obb(c, orientation, halfExtents));
        }

        public override bool StandInOverlapSphere(Vector3 c, float radius)
        {
            return WorldBox(out Obb box) && (box.ClosestPoint(c) - c).sqrMagnitude <= radius * radius;
        }
    }
}
