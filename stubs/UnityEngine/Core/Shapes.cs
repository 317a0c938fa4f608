// Stand-in geometry for Unity's physics queries: oriented boxes (ray slab test, closest point,
// separating-axis overlap), ray vs sphere and ray vs capsule. Rays starting inside a shape miss it.
using System;

namespace UnityEngine
{
    internal struct Obb
    {
        public Vector3 Center;
        public Vector3 Axis0;
        public Vector3 Axis1;
        public Vector3 Axis2;
        public Vector3 Half;

        public Obb(Vector3 center, Quaternion rotation, Vector3 half)
        {
            Center = center;
            Axis0 = rotation * Vector3.right;
            Axis1 = rotation * Vector3.up;
            Axis2 = rotation * Vector3.forward;
            Half = half;
        }

        public static Obb FromBounds(Bounds b)
        {
            return new Obb(b.center, Quaternion.identity, b.extents);
        }

        Vector3 Axis(int i)
        {
            return i == 0 ? Axis0 : i == 1 ? Axis1 : Axis2;
        }

        public Bounds Aabb()
        {
            var e = new Vector3(
                Math.Abs(Axis0.x) * Half.x + Math.Abs(Axis1.x) * Half.y + Math.Abs(Axis2.x) * Half.z,
                Math.Abs(Axis0.y) * Half.x + Math.Abs(Axis1.y) * Half.y + Math.Abs(Axis2.y) * Half.z,
                Math.Abs(Axis0.z) * Half.x + Math.Abs(Axis1.z) * Half.y + Math.Abs(Axis2.z) * Half.z);
            return new Bounds(Center, e * 2f);
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = p - Center;
            Vector3 r = Center;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = Axis(i);
                float dist = Mathf.Clamp(Vector3.Dot(d, ax), -Half[i], Half[i]);
                r += ax * dist;
            }
            return r;
        }

        // Slab test in the box frame, the box grown by `grow` on every side. Written out by hand:
        // it is the hot path of every ray query.
        public bool Ray(Vector3 origin, Vector3 dir, float grow, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.up;
            float rx = origin.x - Center.x, ry = origin.y - Center.y, rz = origin.z - Center.z;
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            int entryAxis = -1;
            float entrySign = 1f;
            if (!Slab(0, rx * Axis0.x + ry * Axis0.y + rz * Axis0.z, dir.x * Axis0.x + dir.y * Axis0.y + dir.z * Axis0.z, Half.x + grow, ref tMin, ref tMax, ref entryAxis, ref entrySign)
                || !Slab(1, rx * Axis1.x + ry * Axis1.y + rz * Axis1.z, dir.x * Axis1.x + dir.y * Axis1.y + dir.z * Axis1.z, Half.y + grow, ref tMin, ref tMax, ref entryAxis, ref entrySign)
                || !Slab(2, rx * Axis2.x + ry * Axis2.y + rz * Axis2.z, dir.x * Axis2.x + dir.y * Axis2.y + dir.z * Axis2.z, Half.z + grow, ref tMin, ref tMax, ref entryAxis, ref entrySign))
            {
                return false;
            }
            if (entryAxis < 0 || tMin < 0f || tMax < 0f)
            {
                // Parallel inside on every axis, or starting inside: no hit, as in Unity.
                return false;
            }
            t = tMin;
            normal = Axis(entryAxis) * entrySign;
            return true;
        }

        static bool Slab(int axis, float o, float d, float h, ref float tMin, ref float tMax, ref int entryAxis, ref float entrySign)
        {
            if (d < 1E-9f && d > -1E-9f)
            {
                return o >= -h && o <= h;
            }
            float t1 = (-h - o) / d;
            float t2 = (h - o) / d;
            float sign = -1f;
            if (t1 > t2)
            {
                float tmp = t1;
                t1 = t2;
                t2 = tmp;
                sign = 1f;
            }
            if (t1 > tMin)
            {
                tMin = t1;
                entryAxis = axis;
                entrySign = sign;
            }
            if (t2 < tMax)
            {
                tMax = t2;
            }
            return tMin <= tMax;
        }

        public static bool Overlap(Obb a, Obb b)
        {
            Vector3 d = b.Center - a.Center;
            for (int i = 0; i < 3; i++)
            {
                if (Separated(a, b, d, a.Axis(i)) || Separated(a, b, d, b.Axis(i)))
                {
                    return false;
                }
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Vector3 l = Vector3.Cross(a.Axis(i), b.Axis(j));
                    if (l.sqrMagnitude > 1E-8f && Separated(a, b, d, l))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        static bool Separated(Obb a, Obb b, Vector3 d, Vector3 l)
        {
            float ra = Math.Abs(Vector3.Dot(a.Axis0, l)) * a.Half.x + Math.Abs(Vector3.Dot(a.Axis1, l)) * a.Half.y + Math.Abs(Vector3.Dot(a.Axis2, l)) * a.Half.z;
            float rb = Math.Abs(Vector3.Dot(b.Axis0, l)) * b.Half.x + Math.Abs(Vector3.Dot(b.Axis1, l)) * b.Half.y + Math.Abs(Vector3.Dot(b.Axis2, l)) * b.Half.z;
            return Math.Abs(Vector3.Dot(d, l)) > ra + rb + 1E-6f;
        }
    }

    internal static class Shapes
    {
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f)
            {
                return false;
            }
            float disc = b * b - cc;
            if (disc < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1E-12f)
            {
                return a;
            }
            float s = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * s;
        }

        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = 0f;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= r * r)
            {
                return false;
            }
            float best = float.PositiveInfinity;
            if (RaySphere(o, d, a, r, out float ta))
            {
                best = ta;
            }
            if (RaySphere(o, d, b, r, out float tb) && tb < best)
            {
                best = tb;
            }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1E-6f)
            {
                Vector3 u = ab / len;
                Vector3 m = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u);
                Vector3 mp = m - u * Vector3.Dot(m, u);
                float A = Vector3.Dot(dp, dp);
                float B = Vector3.Dot(mp, dp);
                float C = Vector3.Dot(mp, mp) - r * r;
                if (A > 1E-12f)
                {
                    float disc = B * B - A * C;
                    if (disc >= 0f)
                    {
                        float tc = (-B - (float)Math.Sqrt(disc)) / A;
                        float s = Vector3.Dot(m + d * tc, u);
                        if (tc >= 0f && s >= 0f && s <= len && tc < best)
                        {
                            best = tc;
                        }
                    }
                }
            }
            if (float.IsPositiveInfinity(best))
            {
                return false;
            }
            t = best;
            return true;
        }
    }
}
