// Stand-in for Unity's engine: UnityEngine.Random, a seeded xorshift128 generator; the same seed gives the same numbers.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal int s0, s1, s2, s3;
        }

        static State s_state;

        /// <summary>
        /// Seeds with 0 when the class is first used, so every run draws the same numbers; Unity
        /// seeds its generator with a varying value at startup.
        /// </summary>
        static Random() { InitState(0); }

        public static State state { get => s_state; set => s_state = value; }

        public static void InitState(int seed)
        {
            unchecked
            {
                s_state.s0 = seed;
                s_state.s1 = s_state.s0 * 1812433253 + 1;
                s_state.s2 = s_state.s1 * 1812433253 + 1;
                s_state.s3 = s_state.s2 * 1812433253 + 1;
            }
        }

        static uint Next()
        {
            uint t = (uint)s_state.s0, w = (uint)s_state.s3;
            t ^= t << 11;
            s_state.s0 = s_state.s1; s_state.s1 = s_state.s2; s_state.s2 = s_state.s3;
            w = w ^ (w >> 19) ^ t ^ (t >> 8);
            s_state.s3 = (int)w;
            return w;
        }

        // From 0 to 1, both included.
        public static float value => (Next() & 0x7FFFFF) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // The upper end is left out.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            long span = Math.Abs((long)maxExclusive - minInclusive);
            long step = Next() % span;
            return (int)(maxExclusive > minInclusive ? minInclusive + step : minInclusive - step);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI, r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(angle), r * Mathf.Sin(angle));
            }
        }
    }
}
