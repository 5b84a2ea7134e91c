// Stand-in for Unity's Random (UnityEngine): plain C#, no engine; an own xorshift128 generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        // The generator's whole state; setting it back replays the same sequence.
        [Serializable]
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        private static State _state = Seeded(Environment.TickCount ^ (int)DateTime.UtcNow.Ticks);

        public static State state
        {
            get => _state;
            set => _state = value;
        }

        public static void InitState(int seed) => _state = Seeded(seed);

        private static State Seeded(int seed)
        {
            // Spread the seed over the four words (Knuth's multiplicative step).
            State s;
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            if ((s.s0 | s.s1 | s.s2 | s.s3) == 0u)
            {
                s.s3 = 1u;
            }
            return s;
        }

        private static uint NextUInt()
        {
            uint t = _state.s0 ^ (_state.s0 << 11);
            _state.s0 = _state.s1;
            _state.s1 = _state.s2;
            _state.s2 = _state.s3;
            _state.s3 = _state.s3 ^ (_state.s3 >> 19) ^ t ^ (t >> 8);
            return _state.s3;
        }

        // 0..1, both ends included.
        public static float value => (NextUInt() & 0x7FFFFFu) / 8388607f;

        // min..max, both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // min..max-1; min when max <= min.
        public static int Range(int minInclusive, int maxExclusive)
        {
            // Here a max below min also gives min. Unity gives min only when the two are equal,
            // and otherwise returns a value between them.
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            ulong span = (ulong)((long)maxExclusive - minInclusive);
            return (int)(minInclusive + (long)(NextUInt() % span));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0f, 2f * MathF.PI);
                float r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
                return new Vector3(r * MathF.Cos(angle), r * MathF.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * MathF.PI);
                float r = MathF.Sqrt(value);
                return new Vector2(r * MathF.Cos(angle), r * MathF.Sin(angle));
            }
        }

        // Uniformly spread rotation (Shoemake's method).
        public static Quaternion rotation
        {
            get
            {
                float u1 = value;
                float a = Range(0f, 2f * MathF.PI);
                float b = Range(0f, 2f * MathF.PI);
                float s1 = MathF.Sqrt(1f - u1);
                float s2 = MathF.Sqrt(u1);
                return new Quaternion(s1 * MathF.Sin(a), s1 * MathF.Cos(a), s2 * MathF.Sin(b), s2 * MathF.Cos(b));
            }
        }
    }
}
