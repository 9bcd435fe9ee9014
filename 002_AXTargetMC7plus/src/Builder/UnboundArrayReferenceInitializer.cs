/*
 * Produces the initial bytes of an unbound-array reference. It takes the bytes from
 * ReferenceInitializer and adds the bound array's dimension count and each dimension's lower and
 * upper bounds. Each value is placed at the base offset plus the bit offsets taken from the
 * MC7plusPersRefUnboundArrayType and MC7plusOneDimBounds layout members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder
{
    internal class UnboundArrayReferenceInitializer : ReferenceInitializer
    {
        /// <summary>
        /// Gets the <see cref="IMC7plusArray"/> that is bound by the denoted <see cref="Pointer"/>.
        /// </summary>
        [NotNull]
        private IMC7plusArray BoundArrayType { get; }

        public UnboundArrayReferenceInitializer([NotNull] Pointer pointer, [NotNull] IMC7plusArray boundArrayType)
            : base(pointer)
        {
            BoundArrayType = boundArrayType;
        }

        public override IReadOnlyCollection<(Offset, byte[])> GetInitialBytes(in Offset baseOffset)
        {
            // The pointer bytes from the base class come first; the array metadata is appended
            // after them.
            var byteList = base.GetInitialBytes(in baseOffset).ToList();

            byteList.Add((
                    new Offset(baseOffset.OffsetBits + MC7plusPersRefUnboundArrayType.DimensionCount.RelativeBitOffset.Value),
                    BitConverter.GetBytes(BoundArrayType.DimensionCount)
                )
            );

            for (var d = 0; d < BoundArrayType.DimensionCount; d++)
            {
                var boundsMemberType = MC7plusPersRefUnboundArrayType.GetBounds(d);
                var dimension = BoundArrayType[d];

                // The offset is the base offset plus the bounds entry for dimension d plus the
                // lower-bound field. For example, a dimension [1..3] writes 1 here and 3 in the
                // next entry.
                byteList.Add((
                        new Offset(baseOffset.OffsetBits + boundsMemberType.RelativeBitOffset.Value + MC7plusOneDimBounds.Lower.RelativeBitOffset.Value),
                        BitConverter.GetBytes(dimension.Lower)
                    )
                );

                byteList.Add((
                        new Offset(baseOffset.OffsetBits + boundsMemberType.RelativeBitOffset.Value + MC7plusOneDimBounds.Upper.RelativeBitOffset.Value),
                        BitConverter.GetBytes(dimension.Upper)
                    )
                );
            }

            return byteList;
        }
    }
}
