// Stand-in for Unity's UnityEngine.Physics: ray casts, sphere casts and overlap queries against the
// live colliders (enabled, in an active hierarchy, layer mask, trigger rule), and the rigidbody step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        static readonly Vector3 s_defaultGravity = new Vector3(0f, -9.81f, 0f);
        static readonly List<Collider> s_colliders = new List<Collider>();
        static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        static readonly List<RaycastHit> s_hits = new List<RaycastHit>();
        static readonly List<Collider> s_found = new List<Collider>();

        public static Vector3 gravity { get; set; } = s_defaultGravity;
        public static bool queriesHitTriggers { get; set; } = true;
        internal static void Register(Collider c)
        {
            s_colliders.Add(c);
        }

        internal static void Register(Rigidbody rb)
        {
            s_bodies.Add(rb);
        }

        internal static void Compact()
        {
            s_colliders.RemoveAll(c => c.m_destroyed);
            s_bodies.RemoveAll(b => b.m_destroyed);
        }

        internal static void Reset()
        {
            s_colliders.Clear();
            s_bodies.Clear();
            gravity = s_defaultGravity;
            queriesHitTriggers = true;
        }

        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.m_destroyed || !c.m_colliderEnabled)
            {
                return false;
            }
            GameObject go = c.m_gameObject;
            if ((object)go == null || !go.m_activeInHierarchy || ((1 << go.layer) & layerMask) == 0)
            {
                return false;
            }
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)))
            {
                return false;
            }
            return true;
        }

        // Broad phase: the box around a finite cast; colliders whose bounds miss it are skipped.
        static bool SegmentBox(Vector3 origin, Vector3 dir, float radius, float maxDistance, out Vector3 lo, out Vector3 hi)
        {
            lo = hi = origin;
            if (float.IsInfinity(maxDistance) || maxDistance > 1E+6f)
            {
                return false;
            }
            Vector3 end = origin + dir * maxDistance;
            float pad = radius + 0.001f;
            lo = new Vector3(Math.Min(origin.x, end.x) - pad, Math.Min(origin.y, end.y) - pad, Math.Min(origin.z, end.z) - pad);
            hi = new Vector3(Math.Max(origin.x, end.x) + pad, Math.Max(origin.y, end.y) + pad, Math.Max(origin.z, end.z) + pad);
            return true;
        }

        static bool Outside(Collider c, Vector3 lo, Vector3 hi)
        {
            Bounds b = c.QuickBounds();
            Vector3 bc = b.center;
            Vector3 be = b.extents;
            return bc.x + be.x < lo.x || bc.x - be.x > hi.x || bc.y + be.y < lo.y || bc.y - be.y > hi.y || bc.z + be.z < lo.z || bc.z - be.z > hi.z;
        }

        static bool Cast(Collider c, Ray ray, float radius, float maxDistance, out RaycastHit hit)
        {
            bool got = radius > 0f ? c.StandInSphereCast(ray, radius, out hit, maxDistance) : c.Raycast(ray, out hit, maxDistance);
            if (got && (object)hit.collider == null)
            {
                hit.collider = c;
            }
            return got && hit.distance <= maxDistance;
        }

        // ---- nearest hit ----------------------------------------------------------------------

        static bool Nearest(Vector3 origin, Vector3 direction, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default(RaycastHit);
            if (direction.sqrMagnitude < 1E-12f || maxDistance < 0f || float.IsNaN(maxDistance))
            {
                return false;
            }
            var ray = new Ray(origin, direction);
            bool prune = SegmentBox(ray.origin, ray.direction, radius, maxDistance, out Vector3 lo, out Vector3 hi);
            bool any = false;
            float best = float.PositiveInfinity;
            for (int i = 0; i < s_colliders.Count; i++)
            {
                Collider c = s_colliders[i];
                if (Passes(c, layerMask, q) && !(prune && Outside(c, lo, hi)) && Cast(c, ray, radius, maxDistance, out RaycastHit h) && h.distance < best)
                {
                    best = h.distance;
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        static int AllHits(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, List<RaycastHit> into)
        {
            into.Clear();
            if (direction.sqrMagnitude < 1E-12f || maxDistance < 0f || float.IsNaN(maxDistance))
            {
                return 0;
            }
            var ray = new Ray(origin, direction);
            bool prune = SegmentBox(ray.origin, ray.direction, radius, maxDistance, out Vector3 lo, out Vector3 hi);
            for (int i = 0; i < s_colliders.Count; i++)
            {
                Collider c = s_colliders[i];
                if (!Passes(c, layerMask, q) || (prune && Outside(c, lo, hi)))
                {
                    continue;
                }
                if (Cast(c, ray, radius, maxDistance, out RaycastHit h))
                {
                    into.Add(h);
                }
                else if (radius > 0f && c.StandInOverlapSphere(ray.origin, radius))
                {
                    // Sweeps report what the sphere overlaps at the start: distance 0, point zero,
                    // normal against the sweep (Unity's SphereCastAll/NonAlloc rule).
                    var start = new RaycastHit();
                    start.collider = c;
                    start.normal = -ray.direction;
                    into.Add(start);
                }
            }
            return into.Count;
        }

        static int CopyHits(RaycastHit[] results)
        {
            int n = Math.Min(results.Length, s_hits.Count);
            for (int i = 0; i < n; i++)
            {
                results[i] = s_hits[i];
            }
            return n;
        }

        // ---- Raycast --------------------------------------------------------------------------

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(origin, direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(ray.origin, ray.direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            AllHits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, s_hits);
            return s_hits.ToArray();
        }

        // Unsorted, as in Unity.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            AllHits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, s_hits);
            return CopyHits(results);
        }

        // ---- SphereCast -----------------------------------------------------------------------

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            AllHits(origin, direction, Math.Max(radius, 0f), maxDistance, layerMask, queryTriggerInteraction, s_hits);
            return CopyHits(results);
        }

        // ---- overlaps -------------------------------------------------------------------------

        static int OverlapBoxList(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            s_found.Clear();
            Vector3 half = new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z));
            for (int i = 0; i < s_colliders.Count; i++)
            {
                Collider c = s_colliders[i];
                if (Passes(c, layerMask, q) && c.StandInOverlapBox(center, half, orientation))
                {
                    s_found.Add(c);
                }
            }
            return s_found.Count;
        }

        static int CopyFound(Collider[] results)
        {
            int n = Math.Min(results.Length, s_found.Count);
            for (int i = 0; i < n; i++)
            {
                results[i] = s_found[i];
            }
            return n;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            OverlapBoxList(center, halfExtents, orientation, mask, queryTriggerInteraction);
            return CopyFound(results);
        }

        // ---- rigidbody step -------------------------------------------------------------------

        // After the FixedUpdate messages: each non-kinematic body in an active hierarchy integrates.
        internal static void Simulate(float dt)
        {
            int n = s_bodies.Count;
            for (int i = 0; i < n; i++)
            {
                Rigidbody rb = s_bodies[i];
                if (rb.m_destroyed || rb.isKinematic || (object)rb.m_gameObject == null || !rb.m_gameObject.m_activeInHierarchy)
                {
                    continue;
                }
                try
                {
                    // This step only applies gravity, moves the position and stops or slides at
                    // surfaces; mass is never read. Unity's step also turns bodies and pushes
                    // other bodies on contact. Here, a body that runs into another body's collider
                    // just stops.
                    rb.Integrate(dt);
                }
                catch (Exception e)
                {
                    StandInEngine.LogException(e);
                }
            }
        }

        const float Skin = 0.02f;
        const float Lift = 0.001f;

        // Moves a body's origin by `move` unless a non-trigger collider outside its own hierarchy is in
        // the way; then stops just off the surface and reports the normal and the distance left.
        internal static bool CastBody(Rigidbody rb, Vector3 from, Vector3 move, out Vector3 to, out Vector3 normal, out float left)
        {
            float len = move.magnitude;
            Vector3 dir = move / len;
            normal = Vector3.up;
            left = 0f;
            // The body is swept as one ray from its origin, not as the shapes of its colliders, so
            // it stops only when its origin would reach a surface. In Unity, the body's own
            // colliders collide. The AllLayers mask also means Unity's layer collision matrix is
            // not consulted here.
            var ray = new Ray(from - dir * Skin, dir);
            SegmentBox(ray.origin, dir, 0f, len + Skin, out Vector3 lo, out Vector3 hi);
            Transform own = rb.transform;
            float best = float.PositiveInfinity;
            RaycastHit bestHit = default(RaycastHit);
            for (int i = 0; i < s_colliders.Count; i++)
            {
                Collider c = s_colliders[i];
                if (!Passes(c, AllLayers, QueryTriggerInteraction.Ignore) || Outside(c, lo, hi) || c.m_gameObject.m_transform.IsChildOf(own))
                {
                    continue;
                }
                if (c.Raycast(ray, out RaycastHit h, len + Skin) && h.distance < best)
                {
                    best = h.distance;
                    bestHit = h;
                }
            }
            if (float.IsPositiveInfinity(best))
            {
                to = from + move;
                return false;
            }
            normal = bestHit.normal.sqrMagnitude > 1E-6f ? bestHit.normal.normalized : -dir;
            float travelled = Math.Max(0f, best - Skin);
            left = Math.Max(0f, len - travelled);
            to = bestHit.point + normal * Lift;
            return true;
        }
    }
}
