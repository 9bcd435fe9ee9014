/*
 * Holds, for one implementing type and one interface, the interface descriptor, its vtable and the
 * pointer to the descriptor's instance, which interface table entries reference. The implementing
 * type, member name and class descriptor pointer are not set by the constructor and can be
 * assigned later.
 */
using System.Diagnostics;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern
{
    [DebuggerDisplay("{ImplementingType.Name} : {Descriptor.Name}")]
    internal class InterfaceDescriptorInstance
    {
        [NotNull]
        public MC7plusInterfaceDescriptor Descriptor { get; }

        [NotNull]
        public VTableType VTable { get; }

        [NotNull]
        public Pointer Instance { get; }

        public IMC7plusStruct ImplementingType { get; set; }

        public string MemberName { get; set; }

        public Pointer ClassDescriptorInstance { get; set; }

        public InterfaceDescriptorInstance([NotNull] MC7plusInterfaceDescriptor descriptor, [NotNull] VTableType vTable,
            [NotNull] Pointer instance)
        {
            Descriptor = descriptor;
            VTable = vTable;
            Instance = instance;
        }
    }
}
