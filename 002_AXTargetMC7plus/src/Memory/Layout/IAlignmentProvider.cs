/*
 * Layout queries per type: the type actually allocated, its alignment, an offset aligned for it
 * and its bit size.
 */
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Memory.Layout {
    internal interface IAlignmentProvider {
        [NotNull]
        IMC7plusType GetAllocatedType([NotNull] IMC7plusType type);
        uint GetAlignment([NotNull] IMC7plusType type);
        uint GetAlignedOffset([NotNull] IMC7plusType type, uint unalignedOffset);
        uint GetBitSize([NotNull]IMC7plusType type);
    }
}
