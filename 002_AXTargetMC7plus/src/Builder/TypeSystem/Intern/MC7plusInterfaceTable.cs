/*
 * Builds a one-dimensional array type with one interface table entry per given tuple and attaches
 * an array initializer that fills each element's descriptor offset, type information and reference
 * to the interface descriptor instance. It also records the entry count, which the class
 * descriptor reads to set its interface count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using DOL = Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern
{
    internal class MC7plusInterfaceTable : MC7PlusArray
    {
        [NotNull]
        public static MC7plusInterfaceTable New([NotNull] IMC7plusTypeSystem typeSystem, [NotNull] string name,
            [NotNull] IReadOnlyList<(uint descriptorOffset, uint typeInfo, InterfaceDescriptorInstance descriptorInstance)> entries)
        {
            var elementType = typeSystem.InterfaceTableEntryType;
            // Indices run from 0 to Count − 1, so three entries give bounds 0..2 and an empty list
            // gives 0..−1.
            var dimension = new Dimension(0, entries.Count - 1);
            var arrayType = new MC7plusInterfaceTable(name, new[] {dimension}, elementType, elementType.BitSize);

            // Each tuple becomes a structured initializer keyed by the entry members' fully
            // qualified names, with the offset and type values stored as the raw bytes of their
            // uint values.
            IInitializer initializer = typeSystem.CreateArrayInitializer(arrayType, 
                from e in entries select typeSystem.CreateStructuredTypeInitializer(elementType, new (FullyQualifiedName fullyQualifiedName, IInitializer initializer)[]
                {
                    (elementType.DescriptorOffset.FullyQualifiedName, typeSystem.CreateScalarInitializer(elementType.DescriptorOffset.Type, BitConverter.GetBytes(e.descriptorOffset))),
                    (elementType.TypeInfo.FullyQualifiedName, typeSystem.CreateScalarInitializer(elementType.TypeInfo.Type, BitConverter.GetBytes(e.typeInfo))),
                    (elementType.DescriptorInstance.FullyQualifiedName, typeSystem.CreateReferenceInitializer(elementType.DescriptorInstance.Type, e.descriptorInstance.Instance))
                })
            );

            arrayType.DefaultInitializer = (IMemoryInitializer)initializer;
            // The count is narrowed to a 16-bit short, matching the 16-bit interface count field
            // of the class descriptor, and it is set only here through the private setter.
            arrayType.EntryCount = (short)entries.Count;

            return arrayType;
        }

        private MC7plusInterfaceTable([NotNull] string name, [NotNull] IReadOnlyList<Dimension> dimensions,
            [NotNull] IMC7plusType elementType, uint bitSizeOfElementType) :
            base(new FullyQualifiedName(name, null), dimensions, elementType, bitSizeOfElementType)
        {
        }

        public short EntryCount { get; private set; }
    }
}
