/*
 * Lays out class descriptors, interface descriptors and interface tables in an injected memory,
 * each under a caller-supplied instance name. Every allocation is also recorded in its own
 * insertion-ordered list. The vtables passed with class and interface descriptors are collected in
 * one shared list, so later consumers can walk all descriptors and their tables in allocation
 * order. The getters hand out the live lists, so they reflect every allocation made up to the
 * moment they are enumerated.
 */
using System.Collections.Generic;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Memory.Layout;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Memory
{
    internal class DescriptorMemory : IDescriptorMemory
    {
        [NotNull]
        private IMemory Memory { get; }

        [NotNull]
        private List<(string name, Pointer pointer)> ClassDescriptorInstances { get; } = new List<(string, Pointer)>();

        [NotNull]
        private List<(string name, InterfaceDescriptorInstance descriptor)> InterfaceDescriptorInstances { get; } =
            new List<(string name, InterfaceDescriptorInstance descriptor)>();

        [NotNull]
        private List<(string name, Pointer pointer)> InterfaceTableInstances { get; } = new List<(string, Pointer)>();

        [NotNull]
        private List<VTableType> VTables { get; } = new List<VTableType>();

        public DescriptorMemory([NotNull] IMemory memory)
        {
            Memory = memory;
        }

        /// <summary>
        /// Allocates the descriptor in the backing memory, records the descriptor's own vtable and
        /// the name/pointer pair, and returns the pointer.
        /// </summary>
        public Pointer Allocate(MC7plusClassDescriptor descriptor, string instanceName)
        {
            var classDescriptor =
                Memory.Allocate(instanceName, descriptor);
            VTables.Add(descriptor.VTable);
            ClassDescriptorInstances.Add((instanceName, classDescriptor));
            return classDescriptor;
        }

        /// <summary>
        /// Uses the supplied interface table, not one from the descriptor, as the vtable recorded
        /// for this instance. The returned instance bundles descriptor, table and pointer.
        /// </summary>
        public InterfaceDescriptorInstance Allocate(MC7plusInterfaceDescriptor descriptor, VTableType interfaceTable,
            string instanceName)
        {
            var interfaceDescriptor =
                Memory.Allocate(instanceName, descriptor);

            var instance = new InterfaceDescriptorInstance(descriptor, interfaceTable, interfaceDescriptor);

            VTables.Add(interfaceTable);
            InterfaceDescriptorInstances.Add((instanceName, instance));

            return instance;
        }

        /// <summary>
        /// Unlike the two descriptor overloads, this records no vtable.
        /// </summary>
        public Pointer Allocate(MC7plusInterfaceTable interfaceTable, string instanceName)
        {
            var interfaceTableDescriptor =
                Memory.Allocate(instanceName, interfaceTable);

            InterfaceTableInstances.Add((instanceName, interfaceTableDescriptor));

            return interfaceTableDescriptor;
        }

        public IEnumerable<(string name, Pointer instance)> GetClassDescriptorInstances() =>
            ClassDescriptorInstances;

        public IEnumerable<(string name, InterfaceDescriptorInstance instance)> GetInterfaceDescriptorInstances() =>
            InterfaceDescriptorInstances;

        public IEnumerable<(string name, Pointer instance)> GetInterfaceTableInstances() =>
            InterfaceTableInstances;

        /// <summary>
        /// Holds class-descriptor and interface vtables interleaved in the order their allocations
        /// happened.
        /// </summary>
        public IEnumerable<VTableType> GetVTables() => VTables;
    }
}
