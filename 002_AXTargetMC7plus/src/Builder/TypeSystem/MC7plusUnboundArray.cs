/*
 * Describes an array whose dimension count and element type are known but whose bounds are not
 * stored, so it reports no fixed size, no plus type and an unknown location.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Memory.Initializer;
using DOL = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    internal class MC7plusUnboundArray : IMC7plusType
    {
        public MC7plusUnboundArray(in FullyQualifiedName name, int dimensionCount, [NotNull] IMC7plusType elementType,
            uint paddedBitSizeOfElementType)
        {
            Name = name;
            DimensionCount = dimensionCount;
            ElementType = elementType;
            // The padded element size is kept as given; nothing here checks it against
            // ElementType.BitSize.
            PaddedBitSizeOfElementType = paddedBitSizeOfElementType;
        }

        public FullyQualifiedName Name { get; }

        public int DimensionCount { get; }

        public uint PaddedBitSizeOfElementType { get; }

        [NotNull]
        public IMC7plusType ElementType { get; }

        public IMemoryInitializer DefaultInitializer => NullInitializer.Instance;

        public DebugInfoRef TypeDebugInfoRef { get; set; }

        #region IMC7plusType implementation

        public DOL.PlusType AdditivePlusType => DOL.PlusType.None;

        public bool IsImmediateCodable => false;

        public DOL.PlusType PlusType => DOL.PlusType.None;

        public bool IsAnyBit => false;

        public bool IsAnyReal
        {
            get { return false; }
        }

        public bool IsAnyInt
        {
            get { return false; }
        }

        public bool IsAnyChar
        {
            get { return false; }
        }

        /// <summary>
        /// The type counts as complex even though it has no plus type or location.
        /// </summary>
        public bool IsComplex
        {
            get { return true; }
        }

        public DOL.PlusType UnorderedPlusType => DOL.PlusType.None;

        public DOL.PlusType OrderedPlusType => DOL.PlusType.None;

        /// <summary>
        /// The size is reported as 0 because no bound or element count is stored in the type.
        /// </summary>
        public uint BitSize => 0U;

        public DOL.Location Location => DOL.Location.Unknown;

        /// <summary>
        /// The explicit IType implementation returns the same NullInitializer as the public
        /// property.
        /// </summary>
        IInitializer IType.DefaultInitializer => DefaultInitializer;

        #endregion
    }
}
