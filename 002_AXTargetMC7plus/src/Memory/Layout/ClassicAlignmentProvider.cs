/*
 * Alignment rules for classic memory: structs, arrays and strings align to 16 bits, other types to
 * their own size capped at 16, sizes are the types' own, and pointer or persistent-reference types
 * cannot be allocated.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;

namespace AX.Target.MC7plus.Memory.Layout
{
    internal class ClassicAlignmentProvider : AlignmentProviderBase
    {
        public override IMC7plusType GetAllocatedType(IMC7plusType type)
        {
            if (type is MC7plusPersRefType || type is MC7plusPointerType)
            {
                throw new BuilderException("Cannot allocate persistent reference type in classic memory.");
            }

            return type;
        }

        public override uint GetAlignment(IMC7plusType type)
        {
            if (type is IMC7plusStruct ||
                type is IMC7plusArray ||
                type is IMC7plusString)
            {
                return 16U;
            }

            // A 1-bit type aligns to 1, an 8-bit type to 8 and a 32-bit type to 16.
            return type.BitSize >= 16U ? 16U : type.BitSize;
        }

        public override uint GetBitSize(IMC7plusType type)
        {
            return type.BitSize;
        }
    }
}
