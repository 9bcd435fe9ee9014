/*
 * Builds the record that describes a class: a reference to the base class descriptor, the instance
 * byte size, the interface count, a reference to the interface table and the class's vtable, each
 * at a fixed bit offset. New creates the layout and a default initializer. The instance byte size
 * and the interface table are filled in later by the two Initialize methods, which replace member
 * initializers in place. The member accessors look up each member by name on every call.
 */
using System;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using DOL = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern
{
    internal partial class MC7plusClassDescriptor : PredeclaredStruct, IVTableHolder
    {
        private MC7plusClassDescriptor(string name, VTableType vTable) : base(name) => VTable = vTable;

        [NotNull]
        public static MC7plusClassDescriptor New([NotNull] IMC7plusTypeSystem typeSystem, [NotNull] string name,
            [NotNull] VTableType vTable, [CanBeNull] Pointer baseClassDescriptorInstance)
        {
            var cd = new MC7plusClassDescriptor(name, vTable);
            uint bitOffset = 0;
            // Without a base class, the base reference keeps the pointer type's default
            // initializer; otherwise it is initialized to reference the given base descriptor
            // instance.
            var baseCdInit = typeSystem.PersBytePtr.DefaultInitializer;
            if (baseClassDescriptorInstance != null)
                baseCdInit = (IMemoryInitializer)typeSystem.CreateReferenceInitializer(typeSystem.PersBytePtr, baseClassDescriptorInstance);
            var baseCdMember = new MC7plusTypeMember("$base_cd",
                typeSystem.PersBytePtr, 0 * 32 + bitOffset, MC7plusPersRefType.StaticBitSize, baseCdInit);
            bitOffset += baseCdMember.BitSize;

            var instanceByteSizeMember = new MC7plusTypeMember("$inst_byte_size",
                typeSystem.UInt32, bitOffset, typeSystem.UInt32.BitSize, typeSystem.UInt32.DefaultInitializer);
            bitOffset += instanceByteSizeMember.BitSize;

            var numInterfacesMember = new MC7plusTypeMember("$num_itf",
                typeSystem.UInt16, bitOffset, typeSystem.UInt16.BitSize, typeSystem.UInt16.DefaultInitializer);
            // The interface table always starts at bit 256, whatever the sizes of the three
            // leading members, so any bits between the end of the interface count and bit 256
            // belong to no member.
            bitOffset = 8 * 32;

            var interfaceTableMember = new MC7plusTypeMember("$itf_table",
                typeSystem.PersBytePtr, bitOffset, MC7plusPersRefType.StaticBitSize, typeSystem.PersBytePtr.DefaultInitializer);
            bitOffset += interfaceTableMember.BitSize;

            var vTableMember = new MC7plusTypeMember("$vTable",
                vTable, bitOffset, vTable.BitSize, vTable.DefaultInitializer);
            // The end of the vtable member becomes the descriptor's total bit size.
            bitOffset += vTableMember.BitSize;

            cd.SetBody(new[] 
            { 
                baseCdMember, instanceByteSizeMember, numInterfacesMember, interfaceTableMember, vTableMember 
            }, bitOffset);
            // The initializer is built with no explicit member overrides;
            // InitializeInterfaceTableInstance rebuilds it the same way after it replaces member
            // initializers.
            cd.DefaultInitializer = (IMemoryInitializer)typeSystem.CreateStructuredTypeInitializer(cd, Array.Empty<(FullyQualifiedName fullyQualifiedName, IInitializer initializer)>());
            return cd;
        }

        public void InitializeInstanceByteSize([NotNull] IMC7plusTypeSystem typeSystem, uint instanceByteSize)
        {
            // The size is stored as the raw bytes of the 32-bit unsigned value; this method does
            // not rebuild the descriptor's own DefaultInitializer.
            InstanceByteSizeMember.DefaultInitializer =
                (IMemoryInitializer)typeSystem.CreateScalarInitializer(InstanceByteSizeMember.Type, BitConverter.GetBytes(instanceByteSize));
        }

        public void InitializeInterfaceTableInstance([NotNull] IMC7plusTypeSystem typeSystem, [NotNull] Pointer interfaceTableInstance)
        {
            // The pointer's type must be an MC7plusInterfaceTable, or the cast throws
            // InvalidCastException. EntryCount is a short, so GetBytes yields two bytes, which
            // matches the 16-bit interface count member.
            var interfaceTable = (MC7plusInterfaceTable)interfaceTableInstance.Type;
            NumInterfacesMember.DefaultInitializer = (IMemoryInitializer)typeSystem.CreateScalarInitializer(NumInterfacesMember.Type,
                BitConverter.GetBytes(interfaceTable.EntryCount));
            InterfaceTableMember.DefaultInitializer = (IMemoryInitializer)typeSystem.CreateReferenceInitializer(
                typeSystem.PersBytePtr, interfaceTableInstance);

            DefaultInitializer = (IMemoryInitializer)typeSystem.CreateStructuredTypeInitializer(this, Array.Empty<(FullyQualifiedName fullyQualifiedName, IInitializer initializer)>());
        }

        public override IVTableHolder VTableHolder => this;

        public IMC7plusType Type => this;

        public VTableType VTable { get; }

        public IMC7plusTypeMember BaseClassDescriptorMember =>
            ((IMC7plusStruct)this).GetMember("$base_cd");

        public IMC7plusTypeMember InstanceByteSizeMember =>
            ((IMC7plusStruct)this).GetMember("$inst_byte_size");

        public IMC7plusTypeMember NumInterfacesMember =>
            ((IMC7plusStruct)this).GetMember("$num_itf");

        public IMC7plusTypeMember InterfaceTableMember =>
            ((IMC7plusStruct)this).GetMember("$itf_table");

        public IMC7plusTypeMember VTableMember =>
            ((IMC7plusStruct)this).GetMember("$vTable");
    }
}
