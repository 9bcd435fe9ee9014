/*
 * One member of a structured type: its name, qualified name, type, a settable default initializer,
 * its bit size and a bit offset relative to the container that may be absent.
 */
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem {
    internal interface IMC7plusTypeMember {
        [NotNull]
        string Name {get;}

        FullyQualifiedName FullyQualifiedName { get; }

        [NotNull]
        IMC7plusType Type {get;}

        [NotNull]
        IMemoryInitializer DefaultInitializer {get;set;}

        uint? RelativeBitOffset {get;}
        uint BitSize {get;}
    }
}
