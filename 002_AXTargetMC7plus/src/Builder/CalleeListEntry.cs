/*
 * Describes one callee as an immutable value: its linker symbol, block type, callee-list index,
 * signature bytes with a CRC taken from them, an optional allocated number and an extern flag.
 * Entries are made only through NewIntern and NewExtern, which decide the block type and the
 * IsExternMemory flag.
 */
using System;
using System.Diagnostics;
using System.Linq;
using AX.Target.MC7plus.Writer.BlockSignature;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder
{
    [DebuggerDisplay("{Index}:{LinkerSymbol}, {BlockType}, {Crc}")]
    internal readonly struct CalleeListEntry : IEquatable<CalleeListEntry>
    {
        public LinkerSymbol LinkerSymbol { get; }
        public BlockType BlockType { get; }
        public uint Index { get; }

        [NotNull]
        public byte[] Signature { get; }

        public uint Crc { get; }
        public ushort? AllocatedNumber { get; }
        public bool IsExternMemory { get; }

        CalleeListEntry(in LinkerSymbol linkerSymbol, BlockType blockType, uint index, [NotNull] byte[] signature,
            bool isExternMemory, ushort? allocatedNumber = null
        )
        {
            LinkerSymbol = linkerSymbol;
            BlockType = blockType;
            Index = index;
            Signature = signature;
            // Computed once here from the signature bytes through CRCProvider.
            Crc = CRCProvider.GetCRC(Signature);
            AllocatedNumber = allocatedNumber;
            IsExternMemory = isExternMemory;
        }

        public static CalleeListEntry NewIntern(in LinkerSymbol linkerSymbol, BlockType blockType, uint index,
            [NotNull] byte[] signature, ushort? allocatedNumber = null
        )
        {
            return new(linkerSymbol, blockType, index, signature, false, allocatedNumber);
        }

        public static CalleeListEntry NewExtern(in LinkerSymbol linkerSymbol, uint index)
        {
            // Extern entries carry BlockType.Undef. They all share one static array of eight zero
            // bytes as their signature.
            return new(linkerSymbol, BlockType.Undef, index, EightBytes0, true);
        }

        /// <summary>
        /// Crc, AllocatedNumber and IsExternMemory are not compared, and the signature is compared
        /// by content.
        /// </summary>
        public bool Equals(CalleeListEntry other)
        {
            return LinkerSymbol.Equals(other.LinkerSymbol) &&
                BlockType == other.BlockType &&
                Index == other.Index &&
                Signature.SequenceEqual(other.Signature);
        }

        public override bool Equals(object obj)
        {
            return obj is CalleeListEntry entry && Equals(entry);
        }

        /// <summary>
        /// Hashing only the symbol stays consistent with Equals, since entries that compare equal
        /// always have equal symbols.
        /// </summary>
        public override int GetHashCode() => LinkerSymbol.GetHashCode();

        [NotNull]
        static byte[] EightBytes0 { get; } = new byte[8];
    }
}
