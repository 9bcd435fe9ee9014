/*
 * Initializes a persistent reference in memory by writing its block number, area and bit offset
 * into the layout of MC7plusPersRefType. The linker symbol is taken from the referenced pointer's
 * address, and the constructor throws if there is none. LinkSymbol(uint) supplies the block number
 * that GetInitialBytes requires. LinkSymbol(LinkableAllocation) rebases the reference onto a
 * concrete allocation and takes its symbol, but does not set the block number.
 */
using System;
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder
{
    internal class ReferenceInitializer : IMemoryInitializer
    {
        /// <summary>
        /// Null until LinkSymbol(uint) runs; while it is null, GetInitialBytes throws.
        /// </summary>
        private uint? BlockNumber { get; set; }

        public LinkerSymbol Symbol { get; private set; }

        [NotNull] public Pointer Reference { get; private set; }

        public ReferenceInitializer([NotNull] Pointer reference)
        {
            if (reference.Address.Symbol is not { } symbol)
            {
                throw new BuilderException("No linker symbol in reference initializer.");
            }

            Symbol = symbol;
            Reference = reference;
        }

        public void LinkSymbol(uint blockNumber) { BlockNumber = blockNumber; }
        /// <summary>
        /// The new reference is the allocation pointer advanced first by the old address offset and
        /// then by the old relative offset. The symbol becomes the allocation's symbol, or the
        /// default value when the allocation has none.
        /// </summary>
        public void LinkSymbol([NotNull] LinkableAllocation memoryDefinition)
        {
            Pointer allocationPointer = memoryDefinition.Allocation;
            Pointer pointerAtOffset = allocationPointer.AddOff(Reference.Address.Offset, Reference.Type);
            Reference = pointerAtOffset.AddOff(new Offset(Reference.RelativeOffset), Reference.Type);
            Symbol = memoryDefinition.Allocation.Address.Symbol.GetValueOrDefault();
        }

        public IEnumerable<IMemoryInitializer> GetContainedInitializers() => Array.Empty<IMemoryInitializer>();

        /// <summary>
        /// Returns three entries, each at baseOffset plus its field's relative bit offset. The
        /// block number is written as 16 bits, the area as a byte widened to 16 bits and the
        /// address offset as a 32-bit bit count, all in the host's BitConverter byte order.
        /// </summary>
        public virtual IReadOnlyCollection<(Offset offset, byte[] initialBytes)>
            GetInitialBytes(in Offset baseOffset)
        {
            if (BlockNumber is null)
            {
                throw new BuilderException($"Unlinked symbol {Symbol} in reference initializer.");
            }

            return new[]
            {
                (new Offset(baseOffset.OffsetBits + 
                            MC7plusPersRefType.BlockNumber.RelativeBitOffset!.Value),
                    BitConverter.GetBytes((ushort)BlockNumber.Value)),
                (new Offset(baseOffset.OffsetBits + 
                            MC7plusPersRefType.Area.RelativeBitOffset!.Value),
                    BitConverter.GetBytes((short)(byte)Reference.Address.Area)),
                (new Offset(baseOffset.OffsetBits + 
                            MC7plusPersRefType.Offset.RelativeBitOffset!.Value),
                    BitConverter.GetBytes((uint)Reference.Address.Offset.OffsetBits))
            };
        }
    }
}
