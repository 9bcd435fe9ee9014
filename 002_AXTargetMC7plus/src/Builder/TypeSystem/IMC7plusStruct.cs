/*
 * Structured types for MC7plus with an optional base type, ordered members, class and interface
 * descriptor data and vtable access, plus a builder that adds members and returns the MC7plus
 * struct type.
 */
using System.Collections.Generic;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using JetBrains.Annotations;
using AX.Target.MC7plus.Memory;

namespace AX.Target.MC7plus.Builder.TypeSystem {
    internal interface IMC7plusStruct : IMC7plusType {
        /// <summary>
        /// May be null, so any walk up through base types must stop at null.
        /// </summary>
        [CanBeNull]
        IMC7plusStruct BaseType { get; }

        [CanBeNull]
        IList<InterfaceDescriptorInstance> InterfaceDescriptorInstances { get; }

        [NotNull]
        IReadOnlyList<IMC7plusTypeMember> Members { get; }

        /// <summary>
        /// May return null, so callers must handle a name with no member; GetMemberRecursive also
        /// returns the type that declares the member.
        /// </summary>
        [CanBeNull]
        IMC7plusTypeMember GetMember([NotNull] string name);

        (IMC7plusTypeMember member, IMC7plusStruct declaringType) GetMemberRecursive([NotNull] string name);

        /// <summary>
        /// The class descriptor instance, the class descriptor and the vtable holder are all
        /// nullable, so each must be checked before use.
        /// </summary>
        [CanBeNull]
        Pointer ClassDescriptorInstance { get; }

        [CanBeNull]
        MC7plusClassDescriptor ClassDescriptor { get; }

        [CanBeNull]
        IVTableHolder VTableHolder { get; }

        [CanBeNull]
        InterfaceDescriptorInstance GetInterfaceDescriptorInstance([NotNull] MC7plusInterfaceDescriptor descriptor, [NotNull] IMC7plusStruct implementingType);

        [CanBeNull]
        IMC7plusTypeMember GetOffsetToInterfaceDescriptorInstance([NotNull] InterfaceDescriptorInstance descriptorInstance);

        [CanBeNull]
        IMC7plusTypeMember GetOffsetToInterfaceDescriptor([NotNull] MC7plusInterfaceDescriptor descriptor);
    }

    internal interface IMC7plusStructTypeBuilder : IStructuredTypeBuilder {
        /// <summary>
        /// Re-declared with new so Build yields the MC7plus struct type rather than the base
        /// builder's result.
        /// </summary>
        new IMC7plusStruct Build();
        /// <summary>
        /// The initializer is optional; when it is null, the default initializer of the member's
        /// allocated type is used.
        /// </summary>
        new IMC7plusStructTypeBuilder AddMember(string name, IMC7plusType memberType, Memory.Initializer.IMemoryInitializer initializer = null);
    }
}
