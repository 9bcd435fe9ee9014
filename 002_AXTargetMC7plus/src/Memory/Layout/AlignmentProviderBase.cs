/*
 * Shared base for alignment rules: subclasses define size, allocated type and alignment per type,
 * and this base rounds an offset up to the next multiple of that alignment.
 */
using AX.Target.MC7plus.Builder.TypeSystem;

namespace AX.Target.MC7plus.Memory.Layout
{
    internal abstract class AlignmentProviderBase : IAlignmentProvider
    {
        public abstract uint GetBitSize(IMC7plusType type);
        public abstract IMC7plusType GetAllocatedType(IMC7plusType type);

        public uint GetAlignedOffset(IMC7plusType type, uint unalignedOffset)
        {
            uint alignment = GetAlignment(type);
            uint alignedOffset = unalignedOffset;
            // With alignment 16, offset 40 has remainder 8 and becomes 48; an offset already on a
            // multiple is returned unchanged.
            if (alignedOffset % alignment != 0)
            {
                alignedOffset += alignment - alignedOffset % alignment;
            }

            return alignedOffset;
        }

        public abstract uint GetAlignment(IMC7plusType type);
    }
}
