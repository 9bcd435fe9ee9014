/*
 * Memory for class descriptors, interface descriptors and interface tables: each Allocate takes a
 * descriptor or table plus an instance name, and the Get methods return instances paired with
 * their names, plus the vtables.
 */
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace AX.Target.MC7plus.Memory {
    internal interface IDescriptorMemory {
        [NotNull]
        Pointer Allocate([NotNull] MC7plusClassDescriptor descriptor, [NotNull] string instanceName);

        /// <summary>
        /// Unlike the other two overloads, this one also takes the interface table type and returns
        /// an InterfaceDescriptorInstance instead of a Pointer.
        /// </summary>
        [NotNull]
        InterfaceDescriptorInstance Allocate([NotNull] MC7plusInterfaceDescriptor descriptor, [NotNull] VTableType interfaceTable, [NotNull] string instanceName);

        [NotNull]
        Pointer Allocate([NotNull] MC7plusInterfaceTable interfaceTable, [NotNull] string instanceName);

        [NotNull]
        IEnumerable<(string name, Pointer instance)> GetClassDescriptorInstances();

        [NotNull]
        IEnumerable<(string name, InterfaceDescriptorInstance instance)> GetInterfaceDescriptorInstances();

        [NotNull]
        IEnumerable<(string name, Pointer instance)> GetInterfaceTableInstances();

        [NotNull]
        IEnumerable<VTableType> GetVTables();
    }
}
