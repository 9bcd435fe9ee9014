/*
 * Holds the fields of a call signature and converts them to and from a fixed 56-byte big-endian
 * layout. The layout is a 4-byte header holding the interface size 52, then an 8-byte function
 * signature, then 22 ushort counts in declaration order. GetSignaturePacked and Unpack walk the
 * same offsets, so a field that is added or moved must change both methods in step, along with
 * SizeOf.InterfacePart. LibraryFunctionReader reads the "sig" bytes of a library function through
 * Unpack.
 */
using System;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.BlockSignature
{
    /// <summary>
    /// The <see cref="CallSignatureData" /> converted to bitfields as used in the C-definition in the include files.
    /// </summary>
    internal struct CallSignatureData
    {
        private static class SizeOf
        {
            /// <summary>
            /// Bytes after the 4-byte header: 8 for the function signature plus 22 ushort fields of
            /// 2 bytes each, so 8 + 44 = 52.
            /// </summary>
            public const uint InterfacePart = 52;
            /// <summary>
            /// Total packed length, 4 + 52 = 56, used both for the buffer size and for the length
            /// check in Unpack.
            /// </summary>
            public const int Signature = sizeof(int) + (int) InterfacePart;
        }

        /// <summary>
        /// Packed as 8 bytes: a shorter array makes BitConverter.ToInt64 in BytePacker throw, and
        /// any bytes beyond the first 8 are ignored.
        /// </summary>
        public byte[] FunctionSignature { get; set; }
        public UInt16 FrameLength { get; set; }
        public UInt16 MethodCount { get; set; }
        public UInt16 BlockBitCount { get; set; }
        public UInt16 BlockSlot8Count { get; set; }
        public UInt16 BlockSlot16Count { get; set; }
        public UInt16 BlockSlot32Count { get; set; }
        public UInt16 BlockSlot64Count { get; set; }
        public UInt16 BlockSlotRealCount { get; set; }
        public UInt16 BlockNativePointerCount { get; set; }
        public UInt16 NenaLocalArea { get; set; }
        public UInt16 LocalBitCount { get; set; }
        public UInt16 LocalSlot8Count { get; set; }
        public UInt16 LocalSlot16Count { get; set; }
        public UInt16 LocalSlot32Count { get; set; }
        public UInt16 LocalSlot64Count { get; set; }
        public UInt16 LocalSlotRealCount { get; set; }
        public UInt16 LocalNativePointerCount { get; set; }
        public UInt16 ClassicLocalArea { get; set; }
        public UInt16 ClassicInstanceSize { get; set; }
        public UInt16 ReturnedPointerCount { get; set; }
        public UInt16 BlockSlotReal32Count { get; set; }
        public UInt16 BlockSlotReal64Count { get; set; }

        /// <summary>
        /// Convert the bitfields to a byte array used as the call signature.
        /// </summary>
        [NotNull]
        public byte[] GetSignaturePacked()
        {
            // Offsets are: header at 0, FunctionSignature at 4, FrameLength at 12, then each later
            // field 2 bytes further on, ending with BlockSlotReal64Count at 54.
            var buffer = new byte[SizeOf.Signature];
            var span = buffer.AsSpan();
            var i = 0;
            // The header is the constant 52, not a field, so it is written here and skipped when
            // unpacking.
            BytePacker.Pack(SizeOf.InterfacePart, span.Slice(i, 4));
            // Each i += n first steps past the field just written, so n is that field's size; here
            // i moves from 0 to 4.
            BytePacker.Pack(FunctionSignature, span.Slice(i += 4, 8));
            BytePacker.Pack(FrameLength, span.Slice(i += 8, 2));
            BytePacker.Pack(MethodCount, span.Slice(i += 2, 2));
            BytePacker.Pack(BlockBitCount, span.Slice(i += 2, 2));
            BytePacker.Pack(BlockSlot8Count, span.Slice(i += 2, 2));
            BytePacker.Pack(BlockSlot16Count, span.Slice(i += 2, 2));
            BytePacker.Pack(BlockSlot32Count, span.Slice(i += 2, 2));
            BytePacker.Pack(BlockSlot64Count, span.Slice(i += 2, 2));
            BytePacker.Pack(BlockSlotRealCount, span.Slice(i += 2, 2));
            BytePacker.Pack(BlockNativePointerCount, span.Slice(i += 2, 2));
            BytePacker.Pack(NenaLocalArea, span.Slice(i += 2, 2));
            BytePacker.Pack(LocalBitCount, span.Slice(i += 2, 2));
            BytePacker.Pack(LocalSlot8Count, span.Slice(i += 2, 2));
            BytePacker.Pack(LocalSlot16Count, span.Slice(i += 2, 2));
            BytePacker.Pack(LocalSlot32Count, span.Slice(i += 2, 2));
            BytePacker.Pack(LocalSlot64Count, span.Slice(i += 2, 2));
            BytePacker.Pack(LocalSlotRealCount, span.Slice(i += 2, 2));
            BytePacker.Pack(LocalNativePointerCount, span.Slice(i += 2, 2));
            BytePacker.Pack(ClassicLocalArea, span.Slice(i += 2, 2));
            BytePacker.Pack(ClassicInstanceSize, span.Slice(i += 2, 2));
            BytePacker.Pack(ReturnedPointerCount, span.Slice(i += 2, 2));
            BytePacker.Pack(BlockSlotReal32Count, span.Slice(i += 2, 2));
            // The last field uses i + 2 without storing it, since no slice follows; 54 + 2 ends
            // exactly at 56.
            BytePacker.Pack(BlockSlotReal64Count, span.Slice(i + 2, 2));
            return buffer;
        }

        /// <summary>
        /// Unpack the signature from <paramref name="bytes" />.
        /// </summary>
        /// <param name="bytes">Must be exactly 56 bytes long</param>
        /// <returns>The call signature.</returns>
        public static CallSignatureData Unpack(ReadOnlySpan<byte> bytes)
        {
            // This check keeps every slice below inside the span.
            if (bytes.Length != SizeOf.Signature)
                throw new ArgumentException("Invalid call signature.");

            // Starting at 4 skips the header without checking that it holds 52. The offsets then
            // match GetSignaturePacked, and FunctionSignature comes back as 8 bytes in host order
            // through UnPackBytes.
            var i = 4;
            return new CallSignatureData
                   {
                       FunctionSignature = BytePacker.UnPackBytes(bytes.Slice(i, 8)),
                       FrameLength = BytePacker.UnPack16(bytes.Slice(i += 8, 2)),
                       MethodCount = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       BlockBitCount = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       BlockSlot8Count = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       BlockSlot16Count = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       BlockSlot32Count = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       BlockSlot64Count = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       BlockSlotRealCount = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       BlockNativePointerCount = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       NenaLocalArea = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       LocalBitCount = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       LocalSlot8Count = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       LocalSlot16Count = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       LocalSlot32Count = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       LocalSlot64Count = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       LocalSlotRealCount = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       LocalNativePointerCount = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       ClassicLocalArea = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       ClassicInstanceSize = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       ReturnedPointerCount = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       BlockSlotReal32Count = BytePacker.UnPack16(bytes.Slice(i += 2, 2)),
                       BlockSlotReal64Count = BytePacker.UnPack16(bytes.Slice(i + 2, 2))
                   };
        }
    }
}
