/*
 * Immutable description of a multi-dimensional array: its dimension list, its element type and the
 * padded element bit size given by the builder. Both the element count and the bit size are
 * products over all dimension counts. Only DefaultInitializer and TypeDebugInfoRef can be set
 * after construction.
 */
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Memory.Layout;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    /// <summary>
    /// Represents a multi-dimensional array.
    /// </summary>
    internal class MC7PlusArray : IMC7plusArray
    {
        /// <summary>
        /// Kept as passed in; MC7PlusArrayTypeBuilder passes a fresh array.
        /// </summary>
        private IReadOnlyList<Dimension> Dimensions { get; }

        public FullyQualifiedName Name { get; }

        public MC7PlusArray(FullyQualifiedName name, [NotNull] IReadOnlyList<Dimension> dimensions, [NotNull] IMC7plusType elementType, uint bitSizeOfElementType)
        {
            Name = name;
            Dimensions = dimensions;
            ElementType = elementType;
            PaddedBitSizeOfElementType = bitSizeOfElementType;
        }

        #region IType

        IInitializer IType.DefaultInitializer => DefaultInitializer;

        #endregion

        #region IType

        #region IMC7plusType

        public DebugInfoRef TypeDebugInfoRef { get; set; }
        public PlusType AdditivePlusType => PlusType.Undefined;
        /// <summary>
        /// Assigned by MC7PlusArrayTypeBuilder right after construction.
        /// </summary>
        public IMemoryInitializer DefaultInitializer { get; set; }
        public bool IsImmediateCodable => false;
        public PlusType PlusType => PlusType.Array;
        public bool IsAnyBit => false;
        public bool IsAnyReal => false;
        public bool IsAnyInt => false;
        public bool IsAnyChar => false;
        public bool IsComplex => true;
        public PlusType UnorderedPlusType => PlusType.Undefined;
        public PlusType OrderedPlusType => PlusType.Undefined;
        /// <summary>
        /// For example, dimensions [1..3] and [0..1] give 3 * 2 = 6 elements; with a padded element
        /// size of 16 bits that is 96 bits. Padding is counted for every element, including the
        /// last one.
        /// </summary>
        public uint BitSize => Dimensions.Aggregate(1U, (current, dimension) => current * dimension.Count) * PaddedBitSizeOfElementType;
        public Location Location => Location.Allocated;

        #endregion

        #endregion

        #region IMC7plusArray

        /// <summary>
        /// Gets the <see cref="Dimension"/> at the specified index.
        /// </summary>
        public Dimension this[int index] => Dimensions[index];

        /// <summary>
        /// Used with the indexer to walk the dimensions, as UnboundArrayReferenceInitializer does.
        /// </summary>
        public int DimensionCount => Dimensions.Count;

        /// <summary>
        /// Gets the <see cref="IMC7plusType"/> of the elements.
        /// </summary>
        public IMC7plusType ElementType { get; }

        /// <summary>
        /// Gets the size of an element of this array in bits with padding.
        /// </summary>
        public uint PaddedBitSizeOfElementType { get; }

        /// <summary>
        /// Gets the count of elements of this array.
        /// </summary>
        public uint CountOfElements => Dimensions.Aggregate(1U, (current, dimension) => current * dimension.Count);

        #endregion
    }
}
