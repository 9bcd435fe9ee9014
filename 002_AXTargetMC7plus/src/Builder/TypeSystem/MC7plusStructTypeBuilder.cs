/*
 * Builds an MC7plus struct type in steps. Members are collected by name, and optional offset
 * attributes pin their bit offsets. Build lays the members out, fixes the padded size and default
 * initializer, then marks the builder finished, after which every call that checks that flag
 * throws. A nested class-descriptor builder turns the struct into a class: it adds a base or
 * descriptor-pointer member at offset 0, allocates class and interface descriptor instances in
 * descriptor memory, and adds reference members for interfaces implemented here. Its Build must
 * run before the struct's Build, since it adds members and sets the class descriptor that Build
 * uses for the instance byte size.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JetBrains.Annotations;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory.Layout;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Extensions;
using Attribute = AX.Target.Builder.Itf.Attribute;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    /// <summary>
    /// The explicit generic-interface members forward to the public MC7plus overloads, converting
    /// the type with AsMC7plusType and the initializer by cast.
    /// </summary>
    internal class MC7plusStructTypeBuilder : IMC7plusStructTypeBuilder
    {
        #region Properties

        [NotNull] private IMC7plusTypeSystem TypeSystem { get; }
        [NotNull] private IDescriptorMemory DescriptorMemory { get; }
        [NotNull] private IMemoryLayouter Layouter { get; }
        [NotNull] private IAlignmentProvider AlignmentProvider { get; }

        /// <summary>
        /// Created empty in the constructor and handed out by GetForwardDeclaration before its body
        /// exists, so other types can refer to it while it is still being built; SetBody fills it
        /// only in Build.
        /// </summary>
        [NotNull]
        private MC7plusStruct Struct { get; }

        /// <summary>
        /// Keyed by the unqualified member name; AddMember rejects a name already present, and
        /// AddMemberAttribute looks members up here, so a member must be added before its offset
        /// attribute.
        /// </summary>
        [NotNull]
        private IDictionary <string, IMC7plusTypeMember> Members { get; } =
            new Dictionary <string, IMC7plusTypeMember> ();

        /// <summary>
        /// Struct-level attributes; Build reads only "paddedbitsize" from it.
        /// </summary>
        private AttributeContainer structAttributes;

        /// <summary>
        /// Set at the end of Build; from then on CheckBuildingFinished throws.
        /// </summary>
        private bool finished;

        #endregion

        #region Constructor

        public MC7plusStructTypeBuilder([NotNull] IMC7plusTypeSystem typeSystem, in FullyQualifiedName name, [NotNull] IDescriptorMemory descriptorMemory,
                                        [NotNull] IMemoryLayouter layouter, [NotNull] IAlignmentProvider alignmentProvider)
        {
            Struct = new MC7plusStruct(name);
            TypeSystem = typeSystem;
            DescriptorMemory = descriptorMemory ?? throw new ArgumentNullException(nameof(descriptorMemory));
            Layouter = layouter ?? throw new ArgumentNullException(nameof(layouter));
            AlignmentProvider = alignmentProvider ?? throw new ArgumentNullException(nameof(alignmentProvider));
        }

        #endregion

        #region Interface IStructuredTypeBuilder

        IStructuredTypeBuilder IStructuredTypeBuilder.AddMember(string name, IType memberType, IInitializer defaultInitializer)
        {
            // A null initializer casts to null, and AddMember then falls back to the allocated
            // type's default initializer; an initializer that is not an IMemoryInitializer makes
            // the cast throw InvalidCastException.
            return AddMember(name, memberType.AsMC7plusType(), (IMemoryInitializer)defaultInitializer);
        }

        IType IStructuredTypeBuilder.Build()
        {
            return Build();
        }

        IStructuredTypeBuilder IStructuredTypeBuilder.AddAttribute(in Attribute attribute)
        {
            return AddAttribute(attribute);
        }

        IStructuredTypeBuilder IStructuredTypeBuilder.AddMemberAttribute(in Attribute attribute, string name)
        {
            return AddMemberAttribute(attribute, name);
        }

        public IStructuredTypeBuilder AddAttribute(in Attribute attribute)
        {
            CheckBuildingFinished();
            structAttributes.Add(attribute);
            return this;
        }

        #endregion

        #region Interface IMC7plusStructTypeBuilder

        public IClassDescriptorBuilder GetClassDescriptorBuilder()
        {
            CheckBuildingFinished();
            return new ClassDescriptorBuilder(this);
        }

        public IStructuredTypeBuilder AddStartMember(string name, IType memberType, IInitializer defaultInitializer = null)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (memberType == null)
                throw new ArgumentNullException(nameof(memberType));

            // The start member must be the very first one added, and it is pinned to bit offset 0
            // through an offset attribute.
            if (Members.Count > 0)
                throw new BuilderException($"{name} is not the first member in type {Struct.Name}.");

            ((IStructuredTypeBuilder)this).AddMember(name, memberType, defaultInitializer);
            return this.AddMemberAttribute(new Attribute("offset", "0"), name);
        }

        [NotNull]
        public IMC7plusStructTypeBuilder AddMember(string name, IMC7plusType memberType,
                                                   IMemoryInitializer initializer = null)
        {
            CheckBuildingFinished();

            if (Members.ContainsKey(name))
                throw new BuilderException($"Member with name {name} already exists at type {Struct.Name}");

            // The member is stored with the type the alignment provider allocates for the
            // requested type, so its bit size and fallback default initializer come from that
            // allocated type rather than from memberType.
            var type = AlignmentProvider.GetAllocatedType(memberType);

            // The member name is qualified with the struct name's parts.
            var member = new MC7plusTypeMember(new FullyQualifiedName(name, Struct.Name.Parts), type.AsMC7plusType(), null, type.BitSize, initializer ?? type.DefaultInitializer);
            Members[name] = member;

            return this;
        }

        public IStructuredTypeBuilder AddMemberAttribute(in Attribute attribute,  string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            CheckBuildingFinished();

            // Only offset member attribute for now
            (string attrName, string attrValue) = attribute;

            // Only a non-null "offset" attribute, matched case-insensitively, has an effect; any
            // other attribute is accepted and ignored. The value is a bit offset, and uint.Parse
            // throws on text that is not a non-negative whole number in range.
            if (attrValue != null && StringComparer.OrdinalIgnoreCase.Equals(attrName, "offset"))
            {
                if (!Members.TryGetValue(name, out var member))
                    throw new BuilderException($"Member {name} does not exists at type {Struct.Name}");

                ((MC7plusTypeMember)member).RelativeBitOffset = uint.Parse(attrValue);
            }

            return this;
        }

        public IType GetForwardDeclaration()
        {
            return Struct;
        }

        public IMC7plusStruct Build()
        {
            CheckBuildingFinished();

            // The layouter yields the members with their offsets; CalculatePaddedBitSize reads
            // RelativeBitOffset.Value of the last one, so that member needs an offset at this
            // point.
            IMC7plusTypeMember[] layoutedMembers = Layouter.Layout(Members.Values).ToArray();

            uint paddedBitSize;

            // If the struct has a 'paddedbitsize' attribute, we'll assume it is already calculated
            if (structAttributes.TryGet("paddedbitsize", out var paddedbitsizeAttr) && paddedbitsizeAttr.Value != null)
                paddedBitSize = uint.Parse(paddedbitsizeAttr.Value);
            else
                paddedBitSize = CalculatePaddedBitSize(layoutedMembers);

            Struct.SetBody(layoutedMembers, paddedBitSize);

            // This runs only when GetClassDescriptorBuilder().Build() has already set a class
            // descriptor. The byte size counts a started byte as a whole one, so for example 100
            // bits gives 13 bytes.
            Struct.ClassDescriptor?.InitializeInstanceByteSize(TypeSystem, (Struct.BitSize + 7) / 8);

            // No member overrides are passed, so the struct initializer is created from the
            // members' own defaults.
            Struct.DefaultInitializer = (IMemoryInitializer) TypeSystem.CreateStructuredTypeInitializer(Struct, Array.Empty <(FullyQualifiedName, IInitializer)>());

            // Set only after every step above succeeded, so an exception earlier leaves the
            // builder not marked finished.
            finished = true;
            return Struct;
        }

        #endregion

        #region Class ClassDescriptorBuilder

        /// <summary>
        /// Gathers a base class, implemented interfaces and a virtual function count, then in Build
        /// writes hidden members into the owning struct builder and allocates the descriptors.
        /// Every step calls CheckBuildingFinished, so it is usable only until the struct is built.
        /// </summary>
        private sealed class ClassDescriptorBuilder : IClassDescriptorBuilder
        {
            #region Properties

            [CanBeNull]
            private IMC7plusStruct BaseClass { get; set; }

            [NotNull]
            private MC7plusStructTypeBuilder StructBuilder { get; }

            [NotNull]
            private IMC7plusTypeSystem TypeSystem => StructBuilder.TypeSystem;

            [NotNull]
            private List <InterfaceLattice> InterfaceLattices { get; } = new List <InterfaceLattice> ();

            private int VirtualFunctionCount { get; set; }

            /// <summary>
            /// Used both as the class descriptor's type name and as the name of its allocated
            /// instance.
            /// </summary>
            [NotNull]
            private string ClassDescriptorTypeName => $"$CD_{StructBuilder.Struct.Name}";

            #endregion


            #region Constructor

            public ClassDescriptorBuilder([NotNull] MC7plusStructTypeBuilder structBuilder)
            {
                StructBuilder = structBuilder;
            }

            #endregion

            #region Interface IClassDescriptorBuilder

            /// <summary>
            /// Call before AddInterface, because AddInterface searches the base class to decide
            /// whether an interface descriptor member already exists there.
            /// </summary>
            public IClassDescriptorBuilder SetBaseClass(IType baseClass)
            {
                if (baseClass == null)
                    throw new ArgumentNullException(nameof(baseClass));
                if (!(baseClass is IMC7plusStruct baseStruct))
                    throw new BuilderException($"{baseClass} is no struct");

                StructBuilder.CheckBuildingFinished();

                BaseClass = baseStruct;
                return this;
            }

            public IImplementationResolver AddInterface(IType interfaceType)
            {
                if (interfaceType == null)
                    throw new ArgumentNullException(nameof(interfaceType));
                if (!(interfaceType is MC7plusInterfaceDescriptor descriptor))
                    throw new BuilderException($"{interfaceType.Name} is no valid interface");

                StructBuilder.CheckBuildingFinished();

                string memberName = $"$iDesc_{descriptor.Name}";
                // If the base class or one of its ancestors already has a "$iDesc_" member for
                // this interface, that struct is the implementing type and this struct gets no new
                // member for it. Otherwise this struct implements the interface itself.
                var (_, implementingStruct) = BaseClass?.GetMemberRecursive(memberName) ?? (null, null);

                IMC7plusStruct implementingType = implementingStruct ?? StructBuilder.Struct;
                InterfaceLattice lattice = new InterfaceLattice();

                void InstantiateInterfaceDescriptor(MC7plusInterfaceDescriptor currentDesc, string classMemberName)
                {
                    VTableType vTable = currentDesc.VTable;

                    // we need to instantiate a custom VTableType because the same interface can have different implementations in each implementing class
                    VTableType customVTable = VTableType.New(vTable.Name.LocalName, TypeSystem.UInt16, vTable.VirtualFunctions.Count);

                    // The instance is named by the member name qualified with the struct name, and
                    // it records its member name and implementing type for later use in
                    // AddInterfaceDescriptorMembers.
                    FullyQualifiedName fqName = new FullyQualifiedName(classMemberName, StructBuilder.Struct.Name.Parts);
                    InterfaceDescriptorInstance instance = StructBuilder.DescriptorMemory.Allocate(currentDesc, customVTable, fqName.ToString());
                    instance.ImplementingType = implementingType;
                    instance.MemberName = classMemberName;
                    lattice.AddMember(instance);
                }

                InstantiateInterfaceDescriptor(descriptor, memberName);

                foreach (MC7plusInterfaceDescriptor currentDesc in descriptor.MultiInheritanceLattice)
                {
                    memberName = $"$iDesc_{descriptor.Name}_{currentDesc.Name}";
                    InstantiateInterfaceDescriptor(currentDesc, memberName);
                }

                InterfaceLattices.Add(lattice);

                // The resolver gets the lattice's own instance list.
                return new InterfaceImplementationResolver(lattice.InterfaceDescriptorInstances);
            }

            /// <summary>
            /// The count is not validated here; BuildClassDescriptor uses it as the number of
            /// vtable entries.
            /// </summary>
            public IClassDescriptorBuilder SetVirtualFunctionCount(int count)
            {
                StructBuilder.CheckBuildingFinished();

                VirtualFunctionCount = count;
                return this;
            }

            IVirtualFunctionResolver IClassDescriptorBuilder.Build()
            {
                StructBuilder.CheckBuildingFinished();

                // The base type is set before the hidden members are added, and the descriptors
                // are then allocated and returned as a vtable resolver.
                StructBuilder.Struct.BaseType = BaseClass;
                return AddAndInstantiateDescriptors();
            }

            #endregion

            #region Operations

            private VTableResolver AddAndInstantiateDescriptors()
            {
                // Tracks the next free bit after the hidden start member, so interface reference
                // members are placed behind it. For example, a 64-bit base class makes them start
                // at the first aligned offset at or after 64.
                uint currentOffsetBits = 0;

                Pointer baseClassDescriptorInstance;

                if (BaseClass != null)
                {
                    // With a base class, the base is embedded whole at offset 0 as "$base";
                    // without one, a persistent byte pointer "$cd" takes offset 0 instead.
                    StructBuilder.AddMember("$base", BaseClass, BaseClass.DefaultInitializer);
                    StructBuilder.AddMemberAttribute(new Attribute("offset", "0"), "$base");
                    currentOffsetBits += BaseClass.BitSize;
                }
                else
                {
                    var byteRefType = TypeSystem.PersBytePtr;
                    StructBuilder.AddMember("$cd", byteRefType.AsMC7plusType(), byteRefType.DefaultInitializer);
                    StructBuilder.AddMemberAttribute(new Attribute("offset", "0"), "$cd");
                    currentOffsetBits += byteRefType.AsMC7plusType().BitSize;
                }

                // Null when there is no base class; otherwise it links this class descriptor to
                // the base's.
                baseClassDescriptorInstance = BaseClass?.ClassDescriptorInstance;

                MC7plusClassDescriptor classDescriptor = BuildClassDescriptor(baseClassDescriptorInstance);

                var classDescriptorInstance = StructBuilder.DescriptorMemory.Allocate(classDescriptor, ClassDescriptorTypeName);

                // Must run before BuildInterfaceTable, which reads the member offsets set here.
                AddInterfaceDescriptorMembers(ref currentOffsetBits, classDescriptorInstance);

                // An interface table is allocated only if AddInterface was called at least once.
                if (InterfaceLattices.Count > 0)
                {
                    MC7plusInterfaceTable interfaceTable = BuildInterfaceTable();
                    var interfaceTableInstance = StructBuilder.DescriptorMemory.Allocate(interfaceTable, interfaceTable.Name.ToString());
                    classDescriptor.InitializeInterfaceTableInstance(TypeSystem, interfaceTableInstance);
                }

                // The struct's Build later uses ClassDescriptor to set the instance byte size.
                StructBuilder.Struct.ClassDescriptorInstance = classDescriptorInstance;
                StructBuilder.Struct.ClassDescriptor = classDescriptor;

                return new VTableResolver(classDescriptor.VTable);
            }

            [NotNull]
            private MC7plusClassDescriptor BuildClassDescriptor([CanBeNull] Pointer baseClassDescriptorInstance)
            {
                // VTable
                FullyQualifiedName vTableName = StructBuilder.Struct.Name;
                // The vtable is named "$VTable_" plus the struct name, with UInt16 entries and
                // VirtualFunctionCount slots.
                VTableType vTable = VTableType.New($"$VTable_{vTableName}", TypeSystem.UInt16, VirtualFunctionCount);

                return MC7plusClassDescriptor.New(StructBuilder.TypeSystem, ClassDescriptorTypeName, vTable, baseClassDescriptorInstance);
            }

            private void AddInterfaceDescriptorMembers(ref uint offsetBits, [NotNull] Pointer classDescriptorInstance)
            {
                // Get interface descriptors
                InterfaceDescriptorInstance[] allInterfaceDescriptorInstances = InterfaceLattices.SelectMany(l => l.InterfaceDescriptorInstances).ToArray();

                // Every instance gets the class descriptor pointer, but only those implemented by
                // this struct add a reference member here; instances implemented by a base already
                // have their member in the base layout.
                foreach (InterfaceDescriptorInstance instance in allInterfaceDescriptorInstances)
                {
                    instance.ClassDescriptorInstance = classDescriptorInstance;

                    if (instance.ImplementingType != StructBuilder.Struct)
                        continue;

                    MC7plusPersRefType descriptorRefType;
                    string             memberName;

                    descriptorRefType = MC7plusPersRefType.New(instance.Descriptor);
                    memberName        = instance.MemberName;

                    StructBuilder.AddMember(memberName, descriptorRefType, new ReferenceInitializer(instance.Instance));

                    // The offset is first aligned for the reference type and then advanced by its
                    // static size. If alignment lifts 16 to 32, the member sits at 32 and the next
                    // one starts at 32 + StaticBitSize.
                    offsetBits = StructBuilder.Layouter.GetAlignedOffset(descriptorRefType, offsetBits);
                    StructBuilder.AddMemberAttribute(new Attribute("offset", offsetBits.ToString()), memberName);
                    offsetBits += MC7plusPersRefType.StaticBitSize;
                }

                // Holds all instances from every lattice, including those implemented by a base
                // class.
                StructBuilder.Struct.InterfaceDescriptorInstances = allInterfaceDescriptorInstances;
            }

            /// <summary>
            /// Recurses depth-first, so base interfaces in the single-inheritance chain get entries
            /// before the interface itself, and createdInterfaces stops duplicates. Every entry
            /// uses the offset of the instance passed in: if I2 extends I1 and the I2 instance sits
            /// at bit 64, the result is (64, id of I1) and then (64, id of I2).
            /// </summary>
            private void AddTableEntries(InterfaceDescriptorInstance descriptorInstance,
                                         MC7plusInterfaceDescriptor interfaceDescriptor,
                                         ICollection <MC7plusInterfaceDescriptor> createdInterfaces,
                                         List <(uint DispatchOffsetBits, uint InterfaceTypeId, InterfaceDescriptorInstance Instance)
                                         > interfaceTableEntries)
            {
                if (createdInterfaces.Contains(interfaceDescriptor))
                    return;

                foreach (MC7plusInterfaceDescriptor baseInterface in interfaceDescriptor.GetBaseInterfacesSingleInheritance())
                {
                    AddTableEntries(descriptorInstance, baseInterface, createdInterfaces, interfaceTableEntries);
                }

                uint offsetOfDescriptorInstance = GetOffsetToInterfaceDescriptorInstance(descriptorInstance);
                interfaceTableEntries.Add((offsetOfDescriptorInstance, interfaceDescriptor.TypeId, descriptorInstance));
                createdInterfaces.Add(interfaceDescriptor);
            }

            [NotNull]
            private MC7plusInterfaceTable BuildInterfaceTable()
            {
                List <(uint DispatchOffsetBits, uint InterfaceTypeId, InterfaceDescriptorInstance Instance)
                > interfaceTableEntries = new List <(uint, uint, InterfaceDescriptorInstance)> ();

                // get all interface descriptors that the object zu implement directly
                foreach (InterfaceLattice lattice in InterfaceLattices)
                {
                    // Reset for each lattice, so the same interface can get entries from more than
                    // one lattice.
                    HashSet <MC7plusInterfaceDescriptor> createdInterfaces = new HashSet <MC7plusInterfaceDescriptor> ();

                    foreach (InterfaceDescriptorInstance instance in lattice.InterfaceDescriptorInstances)
                    {
                        AddTableEntries(instance, instance.Descriptor, createdInterfaces, interfaceTableEntries);
                    }
                }

                return MC7plusInterfaceTable.New(TypeSystem, $"$ITbl_{StructBuilder.Struct.Name}", interfaceTableEntries);
            }

            /// <summary>
            /// For an interface implemented here, takes the first own member that is a field of
            /// that interface type; otherwise asks the base class. Throws if neither yields a
            /// member, and relies on the offset already being set.
            /// </summary>
            private uint GetOffsetToInterfaceDescriptorInstance([NotNull] InterfaceDescriptorInstance descriptorInstance)
            {
                IMC7plusTypeMember member = null;

                if (descriptorInstance.ImplementingType == StructBuilder.Struct)
                    member = StructBuilder.Members.Values.FirstOrDefault(m => m.IsFieldOfInterfaceType(descriptorInstance.Descriptor));

                else if (BaseClass != null)
                    member = BaseClass.GetOffsetToInterfaceDescriptorInstance(descriptorInstance);

                if (member == null)
                    throw new BuilderException($"Cannot get path to interface descriptor in {StructBuilder.Struct.Name}.");

                return member.RelativeBitOffset.Value;
            }

            #endregion

            #region Class InterfaceLattice

            /// <summary>
            /// Holds the instances from one AddInterface call: the requested interface first, then
            /// one for each of its multi-inheritance lattice entries.
            /// </summary>
            private class InterfaceLattice
            {
                [NotNull, ItemNotNull]
                public List <InterfaceDescriptorInstance> InterfaceDescriptorInstances { get; } =
                    new List <InterfaceDescriptorInstance> ();

                public void AddMember([NotNull] InterfaceDescriptorInstance member)
                {
                    InterfaceDescriptorInstances.Add(member);
                }
            }

            #endregion
        }

        #endregion

        #region Utility

        /// <summary>
        /// Uses the last member in the layouter's order, so the result leaves out any trailing
        /// alignment padding.
        /// </summary>
        private static uint CalculatePaddedBitSize([NotNull, ItemNotNull] IReadOnlyCollection <IMC7plusTypeMember> layoutedMembers)
        {
            if (layoutedMembers.Count == 0)
                return 0;

            var lastMember = layoutedMembers.Last();
            return lastMember.RelativeBitOffset.Value + lastMember.BitSize;
        }

        /// <summary>
        /// Guard called by every mutating operation, including those of the nested class descriptor
        /// builder.
        /// </summary>
        private void CheckBuildingFinished()
        {
            if (finished)
                throw new BuilderException("Type has already been built. TypeBuilder is invalid.");
        }

        #endregion
    }
}
