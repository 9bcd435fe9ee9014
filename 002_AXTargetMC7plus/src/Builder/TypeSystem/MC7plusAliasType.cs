using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    /// <summary>
    /// Represents a type that is an alias to another <see cref="IMC7plusType"/>.
    /// </summary>
    internal class MC7plusAliasType : IMC7plusType
    {
        /// <summary>
        /// Every type property forwards to the aliased type, so an alias behaves exactly like it
        /// except for its name and debug info.
        /// </summary>
        public MC7plusAliasType(in FullyQualifiedName name, [NotNull] IMC7plusType aliasedType)
        {
            Name = name;
            AliasedType = aliasedType;
        }

        /// <summary>
        /// Gets the <see cref="IMC7plusType"/> that is aliased by this <see cref="IType"/>.
        /// </summary>
        [NotNull]
        public IMC7plusType AliasedType { get; }

        #region IType

        public FullyQualifiedName Name { get; }
        /// <summary>
        /// Both initializer views forward separately because the IType one is an explicit interface
        /// member.
        /// </summary>
        public IMemoryInitializer DefaultInitializer => AliasedType.DefaultInitializer;
        IInitializer IType.DefaultInitializer => ((IType) AliasedType).DefaultInitializer;

        #endregion

        #region IMC7plusType

        /// <summary>
        /// Debug info is kept per alias, not taken from the aliased type.
        /// </summary>
        public DebugInfoRef TypeDebugInfoRef { get; set; }
        public PlusType AdditivePlusType => AliasedType.AdditivePlusType;
        public bool IsImmediateCodable => AliasedType.IsImmediateCodable;
        public PlusType PlusType => AliasedType.PlusType;
        public bool IsAnyBit => AliasedType.IsAnyBit;
        public bool IsAnyReal => AliasedType.IsAnyReal;
        public bool IsAnyInt => AliasedType.IsAnyInt;
        public bool IsAnyChar => AliasedType.IsAnyChar;
        public bool IsComplex => AliasedType.IsComplex;
        public PlusType UnorderedPlusType => AliasedType.UnorderedPlusType;
        public PlusType OrderedPlusType => AliasedType.OrderedPlusType;

        /// <summary>
        /// Size and location follow the aliased type, so an alias adds no storage.
        /// </summary>
        public uint BitSize => AliasedType.BitSize;
        public Location Location => AliasedType.Location;

        #endregion
    }
}
