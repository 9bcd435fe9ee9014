/*
 * Writes and reads integers in big-endian order at the start of a span. The span must be at least
 * as long as the value, or BinaryPrimitives throws.
 */
using System;
using System.Buffers.Binary;

namespace AX.Target.MC7plus.Writer.BlockSignature
{
    internal static class BytePacker
    {
        /// <summary>
        /// Reads the first 8 bytes in host byte order and writes them big-endian. On a
        /// little-endian host the bytes 01 02 ... 08 come out as 08 07 ... 01, and UnPackBytes
        /// reverses that step.
        /// </summary>
        public static void Pack(ReadOnlySpan<byte> value, Span<byte> buffer)
        {
            Pack(BitConverter.ToInt64(value.ToArray(), 0), buffer);
        }

        public static byte[] UnPackBytes(ReadOnlySpan<byte> value)
        {
            var result = UnPack64(value);
            return BitConverter.GetBytes(result);
        }


        public static void Pack(long value, Span<byte> buffer)
        {
            BinaryPrimitives.WriteInt64BigEndian(buffer, value);
        }

        public static long UnPack64(ReadOnlySpan<byte> buffer)
        {
            return BinaryPrimitives.ReadInt64BigEndian(buffer);
        }

        public static void Pack(ushort value, Span<byte> buffer)
        {
            BinaryPrimitives.WriteUInt16BigEndian(buffer, value);
        }

        public static ushort UnPack16(ReadOnlySpan<byte> buffer)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(buffer);
        }

        public static void Pack(uint value, Span<byte> buffer)
        {
            BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        }
    }
}
