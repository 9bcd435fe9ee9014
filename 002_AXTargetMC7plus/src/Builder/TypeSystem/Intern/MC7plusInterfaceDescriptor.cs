/*
 * Describes an interface type as a predeclared struct made of a class-descriptor pointer followed
 * by a vtable, together with the interface's inheritance data. New creates a shell holding only a
 * name and a type id, so it can be referenced before its layout exists. SetBody must run before
 * VTable, DefaultInitializer or the member accessors are meaningful. BaseInterfaces keeps the
 * direct bases in order: the first one forms a single-inheritance chain, and the other reachable
 * bases form the lattice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern
{
    internal class MC7plusInterfaceDescriptor : PredeclaredStruct, IVTableHolder
    {
        [NotNull]
        public static MC7plusInterfaceDescriptor New(in FullyQualifiedName name, uint typeId) =>
            new MC7plusInterfaceDescriptor(in name, typeId);

        [NotNull, ItemNotNull]
        public IReadOnlyList<MC7plusInterfaceDescriptor> BaseInterfaces { get; set; } = Array.Empty<MC7plusInterfaceDescriptor>();

        [NotNull, ItemNotNull]
        public IReadOnlyList<MC7plusInterfaceDescriptor> MultiInheritanceLattice { get; private set; } =
            Array.Empty<MC7plusInterfaceDescriptor>();

        private MC7plusInterfaceDescriptor(in FullyQualifiedName name, uint typeId) : base(in name)
        {
            TypeId = typeId;
        }

        public void SetBody([NotNull] IMC7plusTypeSystem typeSystem, [NotNull] VTableType vTable,
            [NotNull, ItemNotNull] IReadOnlyList<MC7plusInterfaceDescriptor> inheritanceLattice)
        {
            VTable = vTable;

            // Layout: "$cd" starts at bit 0 and takes one persistent-reference width, "$vTable"
            // starts right after it, and the struct size is the sum of the two.
            SetBody(new[]
            {
                new MC7plusTypeMember("$cd", typeSystem.PersBytePtr, 0, MC7plusPersRefType.StaticBitSize, typeSystem.PersBytePtr.DefaultInitializer),
                new MC7plusTypeMember("$vTable", vTable, MC7plusPersRefType.StaticBitSize, vTable.BitSize, vTable.DefaultInitializer),
            }, MC7plusPersRefType.StaticBitSize + vTable.BitSize);

            MultiInheritanceLattice = inheritanceLattice;
            // Built last, from the struct whose members were just set, with no member overrides.
            DefaultInitializer = (IMemoryInitializer)typeSystem.CreateStructuredTypeInitializer(this, Array.Empty<(FullyQualifiedName fullyQualifiedName, IInitializer initializer)>());
        }

        public uint TypeId { get; }

        /// <summary>
        /// Four 4-byte units per entry, with one entry more than the lattice holds. For example, 2
        /// lattice members give (1 + 2) * 4 * 4 = 48 bytes.
        /// </summary>
        public uint GrantLengthOfInheritanceLatticeBytes => (uint)((1 + MultiInheritanceLattice.Count) * 4 * 4);

        /// <summary>
        /// Returns a 1-based position, so 0 is never returned. This matches the extra entry counted
        /// in GrantLengthOfInheritanceLatticeBytes. Returns null for a descriptor that is not in
        /// the lattice, including this descriptor itself.
        /// </summary>
        public int? GetRelativeIndexOfInheritanceLatticeMember([NotNull] MC7plusInterfaceDescriptor latticeMember)
        {
            for (int i = 0; i < MultiInheritanceLattice.Count; ++i)
            {
                if (ReferenceEquals(latticeMember, MultiInheritanceLattice[i]))
                    return i + 1;
            }

            return null;
        }

        /// <summary>
        /// Follows only the first base at each level, lazily and nearest first. For example, if A
        /// has bases [B, C] and B has [D], the result is B, D.
        /// </summary>
        public IEnumerable<MC7plusInterfaceDescriptor> GetBaseInterfacesSingleInheritance()
        {
            if (BaseInterfaces.Count == 0)
                yield break;

            var singleInheritanceBase = BaseInterfaces[0];
            yield return singleInheritanceBase;

            foreach (var next in singleInheritanceBase.GetBaseInterfacesSingleInheritance())
                yield return next;
        }

        public bool IsDerivedFrom([NotNull] MC7plusInterfaceDescriptor other)
        {
            // Searches every base transitively by reference, so it returns false when other is
            // this descriptor itself.
            return BaseInterfaces.Any(baseInterface => ReferenceEquals(baseInterface, other) || baseInterface.IsDerivedFrom(other));
        }

        public override IVTableHolder VTableHolder => this;

        public IMC7plusType Type => this;

        public VTableType VTable { get; private set; }

        [NotNull]
        public IMC7plusTypeMember ClassDescriptorMember => ((IMC7plusStruct)this).GetMember("$cd");

        public IMC7plusTypeMember VTableMember => ((IMC7plusStruct)this).GetMember("$vTable");
    }
}
