/*
 * Lays out a collection of type members and returns them as an enumeration; it also aligns an
 * offset for a given type, as IAlignmentProvider does.
 */
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace AX.Target.MC7plus.Memory.Layout {
    internal interface IMemoryLayouter {
        /// <returns>All TypeMembers - after hiding of base class variables</returns>
        [NotNull, ItemNotNull]
        IEnumerable<IMC7plusTypeMember> Layout([NotNull, ItemNotNull]ICollection<IMC7plusTypeMember> members);

        uint GetAlignedOffset([NotNull] IMC7plusType type, uint unalignedOffset);
    }
}
