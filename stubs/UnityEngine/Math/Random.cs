// Stand-in for UnityEngine's Random (Unity is not available here): a seeded xorshift128 generator with Unity's
// ranges (int max exclusive, float max inclusive). It starts from a fixed seed so that runs repeat; InitState reseeds.
namespace UnityEngine
{
    /// <summary>
    /// Shares one xorshift state: value scales Next's low 23 bits to [0, 1], the float Range and
    /// insideUnitSphere build on value, and the int Range takes Next modulo the span.
    /// </summary>
    public static class Random
    {
        static uint s0;
        static uint s1;
        static uint s2;
        static uint s3;

        static Random()
        {
            InitState(0);
        }

        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        public static float value => (Next() & 0x7FFFFF) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            long span = (long)maxExclusive - minInclusive;
            long step = Next() % (span < 0 ? -span : span);
            return (int)(span > 0 ? minInclusive + step : minInclusive - step);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }
    }
}
