// Stand-in for Unity.Collections (Allocator, FixedString32/64/128Bytes): plain C# strings with the
// byte capacity of the real types; a longer string is cut at a UTF-8 character boundary, as a player build does.
using System;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        private readonly string _value;

        /// <summary>
        /// Text longer than the capacity is always truncated here, with no error. The real type
        /// throws an ArgumentException when collection safety checks are on, as in the editor, and
        /// truncates only when they are off.
        /// </summary>
        public FixedString32Bytes(string source)
        {
            _value = FixedStringText.Fit(source, 29);
        }

        public static implicit operator FixedString32Bytes(string source) => new FixedString32Bytes(source);

        public override string ToString() => _value ?? string.Empty;
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        private readonly string _value;

        public FixedString64Bytes(string source)
        {
            _value = FixedStringText.Fit(source, 61);
        }

        public static implicit operator FixedString64Bytes(string source) => new FixedString64Bytes(source);

        public override string ToString() => _value ?? string.Empty;
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        private readonly string _value;

        public FixedString128Bytes(string source)
        {
            _value = FixedStringText.Fit(source, 125);
        }

        public static implicit operator FixedString128Bytes(string source) => new FixedString128Bytes(source);

        public override string ToString() => _value ?? string.Empty;
        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    internal static class FixedStringText
    {
        // Keeps whole characters while their UTF-8 bytes fit the capacity.
        internal static string Fit(string source, int capacity)
        {
            var kept = new StringBuilder();
            int bytes = 0;
            foreach (Rune rune in (source ?? string.Empty).EnumerateRunes())
            {
                bytes += rune.Utf8SequenceLength;
                if (bytes > capacity)
                {
                    break;
                }
                kept.Append(rune.ToString());
            }
            return kept.ToString();
        }
    }
}
