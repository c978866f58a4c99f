// Stand-in for UnityEngine's Random: a seedable xorshift128 generator with Unity's ranges
// (Range(int, int) excludes max, Range(float, float) and value include both ends).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static uint s0;
        private static uint s1;
        private static uint s2;
        private static uint s3;

        static Random()
        {
            InitState(Environment.TickCount);
        }

        /// <summary>Restarts the sequence from seed (the same seed gives the same numbers).</summary>
        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        /// <summary>A random float in [0, 1], both ends included.</summary>
        public static float value
        {
            get { return (NextUInt() & 0x7FFFFFu) / 8388607f; }
        }

        /// <summary>A random float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        /// <summary>
        /// A random int in [minInclusive, maxExclusive); min when both are equal; with max below
        /// min, a value in (maxExclusive, minInclusive].
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (maxExclusive > minInclusive)
            {
                uint span = (uint)((long)maxExclusive - minInclusive);
                return (int)(minInclusive + (long)(NextUInt() % span));
            }
            uint backSpan = (uint)((long)minInclusive - maxExclusive);
            return (int)(minInclusive - (long)(NextUInt() % backSpan));
        }

        private static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }
    }
}
