// Stand-in for the host compiler's interface assembly (namespace AX.Target.Builder.Itf).
using System;

namespace AX.Target.Builder.Itf
{
    /// <summary>A bit offset.</summary>
    public readonly struct Offset : IEquatable<Offset>
    {
        public Offset(ulong offsetBits)
        {
            OffsetBits = offsetBits;
        }

        public ulong OffsetBits { get; }

        /// <summary>The whole bytes of the offset.</summary>
        public uint Bytes => (uint)(OffsetBits / 8);

        /// <summary>The bits beyond <see cref="Bytes"/> (0..7).</summary>
        public uint Bits => (uint)(OffsetBits % 8);

        public bool Equals(Offset other) => OffsetBits == other.OffsetBits;

        public override bool Equals(object obj) => obj is Offset other && Equals(other);

        public override int GetHashCode() => OffsetBits.GetHashCode();

        public override string ToString() => $"{Bytes}.{Bits}";

        public static implicit operator Offset(ulong offsetBits) => new Offset(offsetBits);
    }
}
