/*
 * Assigns bit offsets to struct members using an alignment provider. Members that already carry an
 * offset keep it and are emitted first in offset order; the rest are appended after them, largest
 * alignment first, each rounded up to its alignment. Results are produced lazily, so each
 * enumeration redoes the work.
 */
using System.Collections.Generic;
using System.Linq;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Memory.Layout
{
    internal class MemoryLayouter : IMemoryLayouter
    {
        [NotNull]
        private IAlignmentProvider AlignmentProvider { get; }

        public MemoryLayouter([NotNull] IAlignmentProvider alignmentProvider)
        {
            AlignmentProvider = alignmentProvider;
        }

        public IEnumerable<IMC7plusTypeMember> Layout(ICollection<IMC7plusTypeMember> members)
        {
            var membersInStruct = members
                .Where(m => m.RelativeBitOffset.HasValue)
                .OrderBy(m => m.RelativeBitOffset);

            uint bitSizeOfLastExplicitLayoutMember = 0;
            uint relativeBitOffset = 0;
            foreach (var member in membersInStruct)
            {
                uint bitSize = AlignmentProvider.GetBitSize(member.Type);
                var laidOutMember = new MC7plusTypeMember(member.FullyQualifiedName, member.Type, member.RelativeBitOffset, bitSize, member.DefaultInitializer);
                relativeBitOffset = member.RelativeBitOffset.Value;
                // Uses the provider's size, as laid out above, so the free area starts after the
                // member as placed.
                bitSizeOfLastExplicitLayoutMember = bitSize;
                yield return laidOutMember;
            }

            // The free area starts at the highest explicit offset plus that member's size, or at 0
            // when no member has an explicit offset.
            relativeBitOffset += bitSizeOfLastExplicitLayoutMember;
            // Sorting by descending alignment keeps padding low; OrderByDescending is stable, so
            // equal alignments keep their input order.
            var sortedMembers = members
                .Where(m => !m.RelativeBitOffset.HasValue)
                .OrderByDescending(m => AlignmentProvider.GetAlignment(m.Type));

            foreach (var member in sortedMembers)
            {
                // With classic rules and a start of 8, a 32-bit member aligns to 16 and spans 16
                // to 48, then an 8-bit member goes at 48.
                relativeBitOffset = GetAlignedOffset(member.Type, relativeBitOffset);
                uint bitSize = AlignmentProvider.GetBitSize(member.Type);
                var laidOutMember = new MC7plusTypeMember(member.FullyQualifiedName, member.Type, relativeBitOffset, bitSize, member.DefaultInitializer);
                relativeBitOffset += bitSize;
                yield return laidOutMember;
            }
        }

        public uint GetAlignedOffset(IMC7plusType type, uint unalignedOffset)
        {
            return AlignmentProvider.GetAlignedOffset(type, unalignedOffset);
        }
    }
}
