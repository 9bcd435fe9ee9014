/*
 * Writes implementing functions into the vtable slots of each interface descriptor instance whose
 * descriptor is the given interface type. The list of instances is supplied once at construction
 * and is only read. Instances are matched by reference identity, and each match receives every
 * (index, function) pair.
 */
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem
{
    /// <summary>
    /// Binds the implementing functions to the vtables of the interface descriptor instances.
    /// </summary>
    internal sealed class InterfaceImplementationResolver : IImplementationResolver
    {
        [NotNull]
        private IReadOnlyList<InterfaceDescriptorInstance> InterfaceDescriptorInstances { get; }

        public InterfaceImplementationResolver([NotNull] IReadOnlyList<InterfaceDescriptorInstance> interfaceDescriptorInstances)
        {
            InterfaceDescriptorInstances = interfaceDescriptorInstances;
        }

        /// <inheritdoc />
        public void BindImplementations(IType interfaceType, IEnumerable<(int, IFunction)> implementations)
        {
            foreach (var instance in InterfaceDescriptorInstances.Where(i => ReferenceEquals(i.Descriptor, interfaceType)))
            {
                // The implementations sequence is enumerated again for every matching instance, so
                // a one-shot sequence would only bind the first match. A later pair with the same
                // index overwrites an earlier one.
                foreach (var (index, function) in implementations)
                {
                    // The explicit cast throws InvalidCastException for any function that does not
                    // implement IMC7plusFunction.
                    instance.VTable.VirtualFunctions[index] = (IMC7plusFunction) function;
                }
            }
        }
    }
}
