// Stand-in for Unity's UnityEngine.Random: a seedable generator (System.Random underneath) with
// Unity's ranges (float Range inclusive, int Range max-exclusive) and insideUnitCircle.
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// This generator starts from seed 0 on every run, unlike Unity, which picks a different
        /// seed at each startup.
        /// </summary>
        static System.Random s_rng = new System.Random(0);

        public static void InitState(int seed)
        {
            s_rng = new System.Random(seed);
        }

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
    }
}
