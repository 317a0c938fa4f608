// Stand-in for Valheim's heightmap terrain: the ground of the stand-in world. It is flat at
// BaseHeight; each Dig lowers it by a smooth bowl (a negative depth raises a mound), as a pickaxe
// or a hoe would. StandInTerrain is its collider on the "terrain" layer: a Collider whose Raycast
// and bounds follow the height function, so physics rays and ZoneSystem find the ground.
using System.Collections.Generic;
using UnityEngine;

public static class StandInGround
{
    public const float BaseHeight = 40f;

    public struct Bowl
    {
        public float X, Z, Radius, Depth;
    }

    private static readonly List<Bowl> s_bowls = new List<Bowl>();
    private static float s_min = BaseHeight;
    private static float s_max = BaseHeight;

    public static float MinHeight { get { return s_min; } }
    public static float MaxHeight { get { return s_max; } }

    public static float Height(float x, float z)
    {
        float h = BaseHeight;
        for (int i = 0; i < s_bowls.Count; i++)
        {
            Bowl b = s_bowls[i];
            float dx = x - b.X, dz = z - b.Z;
            float d2 = dx * dx + dz * dz;
            if (d2 >= b.Radius * b.Radius) continue;
            // cosine falloff: full depth in the middle, level with the ground (and flat) at the rim
            float t = Mathf.Sqrt(d2) / b.Radius;
            h -= b.Depth * 0.5f * (1f + Mathf.Cos(Mathf.PI * t));
        }
        return h;
    }

    public static Vector3 Normal(float x, float z)
    {
        const float e = 0.05f;
        float dx = (Height(x + e, z) - Height(x - e, z)) / (2f * e);
        float dz = (Height(x, z + e) - Height(x, z - e)) / (2f * e);
        return new Vector3(-dx, 1f, -dz).normalized;
    }

    public static void Dig(float x, float z, float radius, float depth)
    {
        if (!(radius > 0f) || depth == 0f) return;
        s_bowls.Add(new Bowl { X = x, Z = z, Radius = radius, Depth = depth });
        Bounds();
    }

    public static List<Bowl> Save() { return new List<Bowl>(s_bowls); }

    public static void Load(List<Bowl> bowls)
    {
        s_bowls.Clear();
        if (bowls != null) s_bowls.AddRange(bowls);
        Bounds();
    }

    // The lowest and highest the ground can be, for the collider's bounds and ray clipping.
    private static void Bounds()
    {
        s_min = BaseHeight;
        s_max = BaseHeight;
        foreach (Bowl b in s_bowls)
        {
            if (b.Depth > 0f) s_min -= b.Depth;
            else s_max -= b.Depth;
        }
    }
}

public class StandInTerrain : Collider
{
    // Rays longer than this are cut (the world is a few km wide at most).
    private const float MaxRay = 5000f;
    private const float Step = 0.2f;

    public override Bounds bounds
    {
        get
        {
            float lo = StandInGround.MinHeight - 1f, hi = StandInGround.MaxHeight + 1f;
            return new Bounds(new Vector3(0f, (lo + hi) * 0.5f, 0f), new Vector3(20000f, hi - lo, 20000f));
        }
    }

    // A hit where the ray passes from above the ground to below it.
    public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default(RaycastHit);
        if (!enabled || !gameObject.activeInHierarchy) return false;
        Vector3 o = ray.origin, d = ray.direction.normalized;
        float max = float.IsInfinity(maxDistance) || maxDistance > MaxRay ? MaxRay : maxDistance;
        if (max <= 0f) return false;

        // Straight down: the ground under the origin.
        if (Mathf.Abs(d.x) < 1e-6f && Mathf.Abs(d.z) < 1e-6f)
        {
            if (d.y >= 0f) return false;
            float h = StandInGround.Height(o.x, o.z);
            if (o.y < h || o.y - h > max) return false;
            return Hit(ref hitInfo, new Vector3(o.x, h, o.z), o.y - h);
        }

        // Only the part of the ray between the lowest and highest ground can hit.
        float lo = StandInGround.MinHeight - 0.01f, hi = StandInGround.MaxHeight + 0.01f;
        float t0 = 0f, t1 = max;
        if (Mathf.Abs(d.y) < 1e-6f)
        {
            if (o.y < lo || o.y > hi) return false;
        }
        else
        {
            float ta = (hi - o.y) / d.y, tb = (lo - o.y) / d.y;
            t0 = Mathf.Max(t0, Mathf.Min(ta, tb));
            t1 = Mathf.Min(t1, Mathf.Max(ta, tb));
            if (t0 > t1) return false;
        }

        float prevT = t0;
        float prevF = Above(o, d, prevT);
        for (float t = t0 + Step; ; t += Step)
        {
            if (t > t1) t = t1;
            float f = Above(o, d, t);
            if (prevF >= 0f && f < 0f)
            {
                // bisect the crossing
                float a = prevT, b = t;
                for (int i = 0; i < 24; i++)
                {
                    float m = (a + b) * 0.5f;
                    if (Above(o, d, m) >= 0f) a = m; else b = m;
                }
                return Hit(ref hitInfo, o + d * b, b);
            }
            prevT = t;
            prevF = f;
            if (t >= t1) return false;
        }
    }

    // A box overlaps the ground where its lowest point dips below the ground under it (the ground
    // is sampled at the box's centre and corners).
    public override bool StandInOverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
    {
        if (!enabled || !gameObject.activeInHierarchy) return false;
        float lowest = float.MaxValue, minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            var corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
            Vector3 w = center + orientation * corner;
            lowest = Mathf.Min(lowest, w.y);
            minX = Mathf.Min(minX, w.x); maxX = Mathf.Max(maxX, w.x);
            minZ = Mathf.Min(minZ, w.z); maxZ = Mathf.Max(maxZ, w.z);
        }
        float ground = Mathf.Max(StandInGround.Height(center.x, center.z),
            Mathf.Max(Mathf.Max(StandInGround.Height(minX, minZ), StandInGround.Height(maxX, minZ)),
                Mathf.Max(StandInGround.Height(minX, maxZ), StandInGround.Height(maxX, maxZ))));
        return lowest <= ground;
    }

    public override bool StandInOverlapSphere(Vector3 center, float radius)
    {
        if (!enabled || !gameObject.activeInHierarchy) return false;
        return center.y - radius <= StandInGround.Height(center.x, center.z);
    }

    private static float Above(Vector3 o, Vector3 d, float t)
    {
        Vector3 p = o + d * t;
        return p.y - StandInGround.Height(p.x, p.z);
    }

    private bool Hit(ref RaycastHit hitInfo, Vector3 point, float distance)
    {
        hitInfo.point = point;
        hitInfo.normal = StandInGround.Normal(point.x, point.z);
        hitInfo.distance = distance;
        hitInfo.collider = this;
        return true;
    }
}
