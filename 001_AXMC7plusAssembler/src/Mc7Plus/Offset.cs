/*
 * Stores a position as bytes plus bits. The bits constructor normalizes, so 29 becomes 3.5, while
 * (0, 9) is kept as given but still totals 9 bits.
 */
namespace AX.MC7plus.Assembler.Mc7Plus
{
	internal readonly struct Offset
	{
		public uint ByteOffset { get; }
		public uint BitOffset { get; }
		public uint OffsetBits => (ByteOffset * 8) + BitOffset;

		public Offset(uint byteOffset, uint bitOffset) : this() {
			ByteOffset = byteOffset;
			BitOffset = bitOffset;
		}

		public Offset(uint bits) : this() {
			ByteOffset = (uint)System.Math.DivRem(bits, 8, out var remainder);
			BitOffset = (uint)remainder;
		}

		public override string ToString() {
			return string.Format("{0}.{1}", ByteOffset, BitOffset);
		}
	}
}
