// Stand-in for Unity's UnityEngine.Random: a seedable generator (System.Random underneath) with
// Unity's ranges (float Range inclusive, int Range max-exclusive) and geometric samples.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_rng = new System.Random(0);

        public static void InitState(int seed)
        {
            s_rng = new System.Random(seed);
        }

        public static float value { get { return (float)s_rng.NextDouble(); } }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)s_rng.NextDouble() * (maxInclusive - minInclusive);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            return s_rng.Next(minInclusive, maxExclusive);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = s_rng.NextDouble() * Math.PI * 2.0;
                double radius = Math.Sqrt(s_rng.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                double z = s_rng.NextDouble() * 2.0 - 1.0;
                double angle = s_rng.NextDouble() * Math.PI * 2.0;
                double r = Math.Sqrt(1.0 - z * z);
                return new Vector3((float)(r * Math.Cos(angle)), (float)(r * Math.Sin(angle)), (float)z);
            }
        }

        public static Vector3 insideUnitSphere
        {
            get { return onUnitSphere * (float)Math.Pow(s_rng.NextDouble(), 1.0 / 3.0); }
        }

        public static Quaternion rotation
        {
            get
            {
                // Uniform random rotation (Shoemake).
                double u1 = s_rng.NextDouble(), u2 = s_rng.NextDouble() * Math.PI * 2.0, u3 = s_rng.NextDouble() * Math.PI * 2.0;
                double a = Math.Sqrt(1.0 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }

        public static Color ColorHSV()
        {
            return Color.HSVToRGB(value, value, value, true);
        }
    }
}
