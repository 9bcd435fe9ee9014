/*
 * Provides the shared base for built-in struct types. It implements IMC7plusStruct by forwarding
 * name, layout, member lookup and type classification to a wrapped MC7plusStruct. All class and
 * interface related members return null, and VTableHolder is null unless overridden. Because
 * ClassDescriptor is null, ProtoClassDIBuilder.Build skips its hidden-member handling for these
 * types. Derived types set their layout once through the protected SetBody and may override
 * PlusType, BitSize and TypeDebugInfoRef.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using MC7plusPointer = AX.Target.MC7plus.Memory.Pointer;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern {
    
    internal abstract class PredeclaredStruct : IMC7plusStruct {
        /// <summary>
        /// Holds name, members, size and default initializer; almost every member of this wrapper
        /// reads from it.
        /// </summary>
        MC7plusStruct Impl { get; }

        /// <summary>
        /// Creates a fresh MC7plusStruct with the given name; its body stays unset until SetBody is
        /// called.
        /// </summary>
        protected PredeclaredStruct(in FullyQualifiedName name) : this(new MC7plusStruct(name)) {
        }

        protected PredeclaredStruct([NotNull] MC7plusStruct impl) {
            this.Impl = impl;
        }

        /// <summary>
        /// Predeclared structs have no base type.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        IMC7plusStruct IMC7plusStruct.BaseType => null;

        /// <summary>
        /// Returns null, not an empty list, so callers must handle null.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        System.Collections.Generic.IList<InterfaceDescriptorInstance> IMC7plusStruct.InterfaceDescriptorInstances => null;

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        IMC7plusTypeMember IMC7plusStruct.GetMember(string name) {
            return Impl.GetMember(name);
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        System.Collections.Generic.IReadOnlyList<IMC7plusTypeMember> IMC7plusStruct.Members => Impl.Members;

        /// <summary>
        /// Delegated to the wrapped struct.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        (IMC7plusTypeMember member, IMC7plusStruct declaringType) IMC7plusStruct.GetMemberRecursive(string name) {
            return Impl.GetMemberRecursive(name);
        }

        /// <summary>
        /// No class descriptor instance or class descriptor exists for these types; both properties
        /// return null.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        MC7plusPointer IMC7plusStruct.ClassDescriptorInstance => null;

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        MC7plusClassDescriptor IMC7plusStruct.ClassDescriptor => null;

        /// <summary>
        /// Interface lookups return null no matter what descriptor or implementing type is passed.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        InterfaceDescriptorInstance IMC7plusStruct.GetInterfaceDescriptorInstance(MC7plusInterfaceDescriptor descriptor, IMC7plusStruct implementingType) {
            return null;
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        IMC7plusTypeMember IMC7plusStruct.GetOffsetToInterfaceDescriptorInstance(InterfaceDescriptorInstance descriptorInstance) {
            return null;
        }

        public virtual IVTableHolder VTableHolder => null;

        /// <summary>
        /// Unlike the other interface members, this lookup is forwarded to the wrapped struct
        /// rather than returning null.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        IMC7plusTypeMember IMC7plusStruct.GetOffsetToInterfaceDescriptor(MC7plusInterfaceDescriptor descriptor) {
            return Impl.GetOffsetToInterfaceDescriptor(descriptor);
        }

        public FullyQualifiedName Name => Impl.Name;
        /// <summary>
        /// The protected setter writes through to the wrapped struct, so factories in derived types
        /// set the initializer there.
        /// </summary>
        public IMemoryInitializer DefaultInitializer {
            get => Impl.DefaultInitializer;
            protected set => Impl.DefaultInitializer = value;
        }

        /// <summary>
        /// Stored in this wrapper, not in the wrapped struct; MC7plusPersRefType overrides it with
        /// its own delegate.
        /// </summary>
        public virtual DebugInfoProto.DebugInfoRef TypeDebugInfoRef { get; set; }

        public PlusType AdditivePlusType => Impl.AdditivePlusType;

        public bool IsImmediateCodable => Impl.IsImmediateCodable;

        public virtual PlusType PlusType => Impl.PlusType;

        public bool IsAnyBit => Impl.IsAnyBit;

        public bool IsAnyReal => Impl.IsAnyReal;

        public bool IsAnyInt => Impl.IsAnyInt;

        public bool IsAnyChar => Impl.IsAnyChar;

        public bool IsComplex => Impl.IsComplex;

        public PlusType UnorderedPlusType => Impl.UnorderedPlusType;

        public PlusType OrderedPlusType => Impl.OrderedPlusType;

        /// <summary>
        /// Virtual so derived types can report a fixed size; MC7plusPersRefUnboundArrayType returns
        /// 544.
        /// </summary>
        public virtual uint BitSize => Impl.BitSize;

        public Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.Location Location => Impl.Location;

        IInitializer IType.DefaultInitializer => ((IType)Impl).DefaultInitializer;

        /// <summary>
        /// Lays out the member list and padded size in the wrapped struct; derived factories call
        /// it right after construction.
        /// </summary>
        protected void SetBody(System.Collections.Generic.IReadOnlyList<IMC7plusTypeMember> members, uint paddedBitSize) {
            Impl.SetBody(members, paddedBitSize);
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString() => Impl.Name.ToString();
    }
}
