using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AX.Simatic.DebugInfo.DebugInfo;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Memory.Layout;
using JetBrains.Annotations;
using Siemens.Simatic.Lang;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.MC7plus;
using ExternalLocation = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Location;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern
{
    /// <summary>
    /// Interface type seen as a pointer-sized reference whose vtable and base interfaces are filled
    /// in after creation, so it can be referred to before its body exists.
    /// </summary>
    internal class MC7plusInterfaceDescriptor : IMC7plusType
    {
        private MC7plusInterfaceDescriptor(in FullyQualifiedName name, uint hashValue)
        {
            HashValue = hashValue;
            Name = name;
        }

        /// <summary>
        /// Returns a new <see cref="MC7plusInterfaceDescriptor"/>.
        /// </summary>
        /// <param name="name">The name of the type.</param>
        /// <param name="hashValue">The type hash value.</param>
        [PublicAPI]
        public static MC7plusInterfaceDescriptor New(in FullyQualifiedName name, uint hashValue)
        {
            return new MC7plusInterfaceDescriptor(in name, hashValue);
        }

        /// <summary>
        /// Set once by the interface builder before SetBody replaces it with the collected
        /// secondary interfaces.
        /// </summary>
        public IReadOnlyList<MC7plusInterfaceDescriptor> BaseInterfaces { get; set; }

        /// <summary>
        /// Gets the hash value of the type.
        /// </summary>
        public uint HashValue { get; }

        /// <summary>
        /// Gets the VTable type of this interface.
        /// </summary>
        public VTableType VTable { get; private set; }

        #region IType

        #region IMC7plusType

        /// <summary>
        /// A variable of interface type starts as a null reference.
        /// </summary>
        IMemoryInitializer IMC7plusType.DefaultInitializer => ConstInitializer.Of(Constant.NewNull());
        public DebugInfoRef TypeDebugInfoRef { get; set; }
        public PlusType AdditivePlusType => PlusType.Signed;
        public bool IsImmediateCodable => false;
        public PlusType PlusType => PlusType.Reference;
        public bool IsAnyBit => false;
        public bool IsAnyReal => false;
        public bool IsAnyInt => false;
        public bool IsAnyChar => false;
        public bool IsComplex => true;
        public PlusType UnorderedPlusType => PlusType.Signed;
        public PlusType OrderedPlusType => PlusType.Signed;
        /// <summary>
        /// Only a reference is stored, so the size is that of a pointer whatever the vtable holds.
        /// </summary>
        public uint BitSize => MC7plusInitializer.PointerBitSize;
        /// <summary>
        /// No storage of its own is laid out for the descriptor type.
        /// </summary>
        public Location Location => Location.Unallocated;

        #endregion

        #region IType

        public FullyQualifiedName Name { get; }
        IInitializer IType.DefaultInitializer => ConstInitializer.Of(Constant.NewNull());

        #endregion

        #endregion

        /// <summary>
        /// Sets the vtable and the base interfaces.
        /// </summary>
        /// <param name="typeSystem">The <see cref="IMC7plusTypeSystem"/>.</param>
        /// <param name="vTable">The vtable type.</param>
        /// <param name="baseInterfaces">The list of base interfaces.</param>
        internal void SetBody([NotNull] IMC7plusTypeSystem typeSystem, [NotNull] VTableType vTable, [ItemNotNull] [NotNull] IEnumerable<MC7plusInterfaceDescriptor> baseInterfaces)
        {
            if (typeSystem == null)
            {
                throw new ArgumentNullException(nameof(typeSystem));
            }

            // VTable stays null until this runs; baseInterfaces is copied into an array so later
            // changes to the source do not show.
            VTable = vTable ?? throw new ArgumentNullException(nameof(vTable));
            BaseInterfaces = baseInterfaces.ToArray();
        }
    }
}
